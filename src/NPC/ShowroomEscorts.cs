/*
 * Hands out one cached EscortInstance per location and tier, so repeated Get calls for the same
 * pair return the same object, unassigned and with no brothel. IsShowroom recognizes these
 * instances by the key prefix that Get writes into Id. Names come from a switch on the tier alone.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;

namespace bigpimpin.NPC
{
    internal static class ShowroomEscorts
    {
        /// <summary>
        /// Keys compare case-insensitively, so location IDs that differ only in letter case share
        /// one instance; entries are added but never removed.
        /// </summary>
        private static readonly Dictionary<string, EscortInstance> _byKey =
            new Dictionary<string, EscortInstance>(StringComparer.OrdinalIgnoreCase);

        public static EscortInstance Get(string locationId, EscortTier tier)
        {
            // The enum concatenates as its name: location "A" with tier Street gives
            // "display:A:Street". The same key becomes the instance Id, which is what IsShowroom
            // checks.
            string key = "display:" + locationId + ":" + tier;
            EscortInstance instance;
            if (_byKey.TryGetValue(key, out instance)) return instance;

            instance = new EscortInstance(BuildName(locationId, tier), tier)
            {
                Id = key,
                Assigned = false,
                AssignedBrothelId = string.Empty
            };
            _byKey[key] = instance;
            return instance;
        }

        public static bool IsShowroom(EscortInstance escort)
        {
            if (escort == null || string.IsNullOrEmpty(escort.Id)) return false;
            return escort.Id.StartsWith("display:", System.StringComparison.Ordinal);
        }

        public static string GetName(EscortTier tier)
        {
            return BuildName(null, tier);
        }

        private static string BuildName(string locationId, EscortTier tier)
        {
            switch (tier)
            {
                case EscortTier.Street: return "Shay Shay";
                case EscortTier.Madam: return "Amber Sinclair";
                case EscortTier.Executive: return "Mercedes Diamond";
                case EscortTier.Presidential: return "Evangeline Vanderdam";
                // Tiers without a case fall back to the enum name. The result depends only on the
                // tier, which is why GetName can pass a null location.
                default: return tier.ToString();
            }
        }
    }
}
