using System.Collections.Generic;
using S1API.Entities;
using UnityEngine;

namespace bigpimpin.Brothel
{
    /// <summary>
    /// Static lookups for escorts. The roster calls return nothing.
    /// </summary>
    internal static class EscortManager
    {
        // Canonical escort name for each tier.
        public static (string first, string last) GetCanonicalNameForTier(EscortTier tier)
        {
            switch (tier)
            {
                case EscortTier.Street:
                    return ("Shay", "Shay");
                case EscortTier.Madam:
                    return ("Amber", "Sinclair");
                case EscortTier.Executive:
                    return ("Mercedes", "Diamond");
                case EscortTier.Presidential:
                    return ("Evangeline", "Vanderdam");
                default:
                    return ("Escort", string.Empty);
            }
        }

        // ── Compat stubs ────────────────────────────────────────────────
        // Other modules call into EscortManager.* for escort lookup.
        // The escort roster is always empty; these stubs return empty
        // results so callers keep working.

        public static IEnumerable<EscortInstance> AllEscorts => _empty;
        public static IEnumerable<EscortInstance> UnassignedEscorts => _empty;
        public static void Initialize() { }
        public static EscortInstance GetEscortById(string id) => null;
        public static List<EscortInstance> GetAllForSave() => new List<EscortInstance>();
        public static void LoadFromSave(List<EscortInstance> data) { }

        private static readonly List<EscortInstance> _empty = new List<EscortInstance>();
    }
}
