using System;
using bigpimpin.NPC;
using UnityEngine;
using UnityEngine.AI;

namespace bigpimpin.World
{
    public static class WorldPositions
    {
        /// <summary>
        /// Offset (-1.4, 0, 1.2) from the dead drop, so the spawn follows the live drop once it is
        /// found; with the fallback position it is (-132.0, -3, 80.7).
        /// </summary>
        public static Vector3 GetBigPimpSpawnPosition()
        {
            return GetTattooShopDeadDropPosition() + new Vector3(-1.4f, 0f, 1.2f);
        }

        public static float GetBigPimpSpawnYaw()
        {
            return 270f;
        }

        /// <summary>
        /// Fallback position beside the Top Tattoo dead drop, used when the live dead drop cannot be found.
        /// </summary>
        private static readonly Vector3 TattooShopDeadDropPosition = new Vector3(-130.6f, -3f, 79.5f);

        /// <summary>Dead drop name of the Top Tattoo pickup.</summary>
        public const string TattooShopDeadDropName = "Alleyway behind Top Tattoo";

        private static bool _deadDropResolved;
        private static Vector3 _deadDropCached;

        /// <summary>
        /// Only a successful lookup is cached. Until the drop list is available, the fallback is
        /// returned and the lookup is retried on every call.
        /// </summary>
        public static Vector3 GetTattooShopDeadDropPosition()
        {
            if (_deadDropResolved) return _deadDropCached;
            if (TryGetTattooShopDeadDropPosition(out var found))
            {
                _deadDropCached = found;
                _deadDropResolved = true;
                return found;
            }

            return TattooShopDeadDropPosition;
        }

        /// <summary>
        /// Looks up the pickup position in the live dead drop list.
        /// </summary>
        public static bool TryGetTattooShopDeadDropPosition(out Vector3 position)
        {
            // Preset to the fallback so callers get a usable position even when this returns
            // false.
            position = TattooShopDeadDropPosition;
            try
            {
                var drops = ScheduleOne.Economy.DeadDrop.DeadDrops;
                if (drops == null || drops.Count == 0) return false;
                for (int i = 0; i < drops.Count; i++)
                {
                    ScheduleOne.Economy.DeadDrop drop;
                    try { drop = drops[i]; }
                    catch { continue; }
                    if (drop == null || drop.transform == null) continue;
                    string name;
                    try { name = drop.DeadDropName; }
                    catch { name = null; }
                    // Matches by display name, ignoring case; the first match wins.
                    if (!string.Equals(name, TattooShopDeadDropName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    position = drop.transform.position;
                    return true;
                }
            }
            catch { }

            return false;
        }

        public static Vector3 GetBigPimpMeetingPosition()
        {
            return GetTattooShopDeadDropPosition();
        }

        public static Vector3 GetEscortSpawnOffset()
        {
            return new Vector3(3f, 0f, 0f);
        }

        public static Vector3 GetCustomerSpawnOffset()
        {
            return new Vector3(-5f, 0f, 2f);
        }

        /// <summary>
        /// World position of the deal handoff point.
        /// </summary>
        public static Vector3 GetDealHandoffPosition() { return new Vector3(-2.2f, 1.1f, 96.6f); }

        /// <summary>
        /// World position the customer walks to at the end of the visit before despawning.
        /// </summary>
        public static Vector3 GetDealDespawnDoorPosition() { return new Vector3(-2.3f, 1.1f, 104.5f); }

        /// <summary>
        /// Despawn target for the current run; returns the fixed despawn door position.
        /// </summary>
        public static Vector3 ResolveDealDespawnDoorPosition()
        {
            return GetDealDespawnDoorPosition();
        }

        /// <summary>Offset of the escort from the handoff point.</summary>
        public static Vector3 GetHandoffEscortOffset() { return new Vector3(1.5f, 0f, 0f); }

        /// <summary>Offset of the customer from the handoff point.</summary>
        public static Vector3 GetHandoffCustomerOffset() { return new Vector3(-1.5f, 0f, 0.5f); }

        /// <summary>
        /// Returns the world position of the nearest navigable point in front of a door, scanning all
        /// StaticDoor instances within maxRadius. Used to align spawn points with actual door geometry
        /// regardless of map/entrance orientation.
        /// </summary>
        public static Vector3 FindNearestDoorAccessPoint(Vector3 origin, float maxRadius = 8f)
        {
            try
            {
                var doors = UnityEngine.Object.FindObjectsOfType<ScheduleOne.Doors.StaticDoor>();
                if (doors == null || doors.Length == 0) return origin;

                // Compares squared distances, so the default radius of 8 becomes 64; an access
                // point exactly at maxRadius is excluded because the test is strict.
                float best = maxRadius * maxRadius;
                Vector3 result = origin;
                bool found = false;

                foreach (var door in doors)
                {
                    if (door == null) continue;
                    var ap = door.AccessPoint;
                    if (ap == null) continue;
                    float d = (ap.position - origin).sqrMagnitude;
                    if (d < best) { best = d; result = ap.position; found = true; }
                }

                // Returns origin unchanged when no door is in range or on any error, so callers
                // always receive a usable point.
                return found ? result : origin;
            }
            catch { return origin; }
        }

        /// <summary>
        /// Returns the hardcoded exterior brothel door world position.
        /// </summary>
        public static Vector3 GetBrothelDoorPosition()
        {
            return BrothelDoorPosition;
        }

        private static readonly Vector3 BrothelDoorPosition = new Vector3(-131.4f, -3f, 80.5f);

        /// <summary>Clears the cached dead drop position so it is looked up again.</summary>
        public static void ResetDeadDropCache()
        {
            // The next GetTattooShopDeadDropPosition call searches the live list again, and the
            // spawn and meeting positions follow the result.
            _deadDropResolved = false;
        }
    }
}
