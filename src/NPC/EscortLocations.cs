/*
 * Defines where showroom escorts stand. A table of display definitions gives each location a door
 * position and four tier stand points on a line through the door, and a region map turns map
 * regions into location ids. BuildDef gets the line's direction by rotating Vector3.right by the
 * normalized yaw. Street and Presidential sit TierSpread on either side of the door, and Madam and
 * Executive sit at half that. Regions without a mapping fall back to MidnightSuites.
 */
using System;
using System.Collections.Generic;
using ScheduleOne.Map;
using UnityEngine;
using bigpimpin.Brothel;

namespace bigpimpin.NPC
{
    public static class EscortLocations
    {
        public const string MidnightSuites = "MidnightSuites";

        private static readonly Vector3 MidnightSuitesDoor = new Vector3(-129.7f, -3f, 74f);
        private const float TierSpread = 1.2f;

        private static LocationDisplayDefinition BuildDef(string locationId, string brothelId, Vector3 door, float yaw)
        {
            float d = NormalizeYaw(yaw);
            // With yaw 90 the direction is (0,0,-1). From the door at z 74 this gives Street z
            // 75.2, Madam 74.6, Executive 73.4 and Presidential 72.8, all facing yaw 90.
            Vector3 dir = Quaternion.Euler(0f, d, 0f) * Vector3.right;
            var tiers = new[]
            {
                new TierStandPoint(EscortTier.Street,      door + dir * -TierSpread, d),
                new TierStandPoint(EscortTier.Madam,       door + dir * -TierSpread * 0.5f, d),
                new TierStandPoint(EscortTier.Executive,   door + dir *  TierSpread * 0.5f, d),
                new TierStandPoint(EscortTier.Presidential,door + dir *  TierSpread, d),
            };
            return new LocationDisplayDefinition(locationId, brothelId, door, tiers);
        }

        private static float NormalizeYaw(float yaw)
        {
            // Example: -90 becomes 270 and 450 becomes 90.
            float r = yaw % 360f;
            if (r < 0f) r += 360f;
            return r;
        }

        /// <summary>
        /// Static fields initialize in textual order, so MidnightSuitesDoor must stay declared
        /// above this table or BuildDef would read a zero vector.
        /// </summary>
        private static readonly LocationDisplayDefinition[] DisplayDefinitions = new[]
        {
            BuildDef(MidnightSuites, "midnight_suites", MidnightSuitesDoor, 90f),
        };

        private static readonly Dictionary<EMapRegion, string> RegionToLocation =
            new Dictionary<EMapRegion, string>
            {
                { EMapRegion.Westville, MidnightSuites },
            };

        public static string GetLocationIdForRegion(EMapRegion region)
            => RegionToLocation.TryGetValue(region, out var id) ? id : MidnightSuites;

        /// <summary>Sucht die Display-Definition für eine LocationId.</summary>
        internal static bool TryGetDefinition(string locationId, out LocationDisplayDefinition def)
        {
            // Linear, case-insensitive scan; on a miss def is null.
            for (int i = 0; i < DisplayDefinitions.Length; i++)
            {
                if (string.Equals(DisplayDefinitions[i].LocationId, locationId, StringComparison.OrdinalIgnoreCase))
                {
                    def = DisplayDefinitions[i];
                    return true;
                }
            }
            def = null;
            return false;
        }

        internal static IReadOnlyList<LocationDisplayDefinition> GetDisplayDefinitions() => DisplayDefinitions;
    }

    internal sealed class LocationDisplayDefinition
    {
        public LocationDisplayDefinition(string locationId, string brothelId, Vector3 doorPosition, IReadOnlyList<TierStandPoint> tiers)
        {
            LocationId = locationId;
            BrothelId = brothelId;
            DoorPosition = doorPosition;
            // Null tiers become an empty list, so callers can loop over Tiers without a null
            // check.
            Tiers = tiers ?? Array.Empty<TierStandPoint>();
        }

        public string LocationId { get; }
        public string BrothelId { get; }
        public Vector3 DoorPosition { get; }
        public IReadOnlyList<TierStandPoint> Tiers { get; }
    }

    internal sealed class TierStandPoint
    {
        public TierStandPoint(EscortTier tier, Vector3 position, float yaw)
        {
            Tier = tier;
            Position = position;
            Yaw = yaw;
        }

        public EscortTier Tier { get; }
        public Vector3 Position { get; }
        public float Yaw { get; }
    }
}
