using System;
using System.Collections.Generic;
using bigpimpin.NPC;
using ScheduleOne.Economy;
using UnityEngine;
using UnityEngine.AI;

namespace bigpimpin.World
{
    /// <summary>
    /// Registers a custom <see cref="DeliveryLocation"/> for each escort brothel so delivery employees
    /// can target each venue. Location IDs and placement live in
    /// <see cref="NPC.EscortLocations"/>.
    /// </summary>
    internal static class BrothelDeliveryLocations
    {
        /// <summary>
        /// Keyed by LocationId, ignoring case; entries live for the whole process because their
        /// roots are DontDestroyOnLoad.
        /// </summary>
        private static readonly Dictionary<string, Entry> _byLocationId =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public string LocationId;
            public string Guid;
            public DeliveryLocation Instance;
        }

        /// <summary>
        /// Ensures a custom delivery location exists for every definition in
        /// <see cref="NPC.EscortLocations.GetDisplayDefinitions"/>.
        /// </summary>
        public static bool TryEnsureAll()
        {
            // Attempts every definition even after a failure; returns true only if all of them
            // succeeded.
            bool allOk = true;
            var defs = EscortLocations.GetDisplayDefinitions();
            for (int i = 0; i < defs.Count; i++)
            {
                if (!TryEnsure(defs[i])) allOk = false;
            }
            return allOk;
        }

        /// <summary>
        /// Re-applies the registered GUIDs onto the <c>DeliveryLocation</c> instances, e.g. after a save load.
        /// </summary>
        public static void ReassertRegistrations()
        {
            foreach (var kvp in _byLocationId)
            {
                var entry = kvp.Value;
                if (entry == null || entry.Instance == null) continue;
                if (string.IsNullOrEmpty(entry.Guid)) continue;
                try
                {
                    entry.Instance.SetGUID(new Guid(entry.Guid));
                }
                catch { /* best-effort */ }
            }
        }

        /// <summary>Stable GUID for a brothel <c>LocationId</c>, or null if not registered.</summary>
        public static string GetGuid(string locationId)
        {
            if (string.IsNullOrWhiteSpace(locationId)) return null;
            return _byLocationId.TryGetValue(locationId, out var e) ? e.Guid : null;
        }

        /// <summary>The registered <see cref="DeliveryLocation"/>, or null if not ensured yet.</summary>
        public static DeliveryLocation GetInstance(string locationId)
        {
            if (string.IsNullOrWhiteSpace(locationId)) return null;
            return _byLocationId.TryGetValue(locationId, out var e) ? e.Instance : null;
        }

        private static bool TryEnsure(LocationDisplayDefinition def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.LocationId)) return false;
            // Unity's null check means an entry whose component was destroyed is rebuilt rather
            // than reused.
            if (_byLocationId.TryGetValue(def.LocationId, out var existing) &&
                existing.Instance != null)
                return true;

            try
            {
                // The GUID depends only on LocationId, so the same venue gets the same GUID in
                // every session.
                string staticSeed = "bp-deliverylocation-" + def.LocationId;
                Guid g = new Guid(StableGuidBytes(staticSeed));
                string guidStr = g.ToString();

                GameObject root = new GameObject("BigPimp_DeliveryLocation_" + def.LocationId);
                // MidnightSuites uses the fixed brothel door position; other brothels keep their
                // authored door positions. The CustomerStandPoint sits two units in front of it.
                Vector3 delivPos = string.Equals(def.LocationId, EscortLocations.MidnightSuites, StringComparison.OrdinalIgnoreCase)
                    ? WorldPositions.GetBrothelDoorPosition()
                    : def.DoorPosition;
                // Snapped so the location lies on walkable ground that delivery staff can path to.
                Vector3 deliverySnap = SnapToNavMesh(delivPos);
                root.transform.position = deliverySnap;
                root.transform.rotation = Quaternion.identity;
                UnityEngine.Object.DontDestroyOnLoad(root);

                GameObject standPointGo = new GameObject("CustomerStandPoint");
                standPointGo.transform.SetParent(root.transform, false);
                // The stand point is 2 units out along the first tier's yaw; e.g. yaw 90 puts it 2
                // units along +x. With no tiers it uses yaw 0, which is +z.
                float standYaw = (def.Tiers != null && def.Tiers.Count > 0) ? def.Tiers[0].Yaw : 0f;
                Vector3 standForward = Quaternion.Euler(0, standYaw, 0) * Vector3.forward;
                Vector3 standTarget = SnapToNavMesh(deliverySnap + standForward * 2.0f);
                standPointGo.transform.position = standTarget;
                // After snapping, both points can land in the same place, and LookRotation needs a
                // non-zero direction, so standForward is used when they are within 0.1 units
                // (squared 0.01).
                Vector3 lookDir = (deliverySnap - standTarget).sqrMagnitude > 0.01f
                    ? (deliverySnap - standTarget).normalized
                    : standForward;
                standPointGo.transform.rotation = Quaternion.LookRotation(lookDir, Vector3.up);

                DeliveryLocation dl = root.AddComponent<DeliveryLocation>();
                dl.LocationName = "Big Pimp - " + def.LocationId;
                dl.LocationDescription = "Pickup point at " + def.LocationId + ".";
                // StaticGUID holds the seed string, while SetGUID receives the Guid derived from
                // it.
                dl.StaticGUID = staticSeed;
                dl.CustomerStandPoint = standPointGo.transform;

                try { dl.SetGUID(g); } catch { /* best-effort */ }

                // The entry is registered only after setup succeeds; an earlier exception leaves
                // no entry, so the next TryEnsureAll tries again.
                _byLocationId[def.LocationId] = new Entry
                {
                    LocationId = def.LocationId,
                    Guid = guidStr,
                    Instance = dl
                };

                try { S1API.Map.DeliveryLocation.GetAll(); } catch { }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The hash depends only on the characters, unlike string.GetHashCode, which is not
        /// guaranteed stable between runs; int overflow wraps, since arithmetic is unchecked by
        /// default.
        /// </summary>
        private static byte[] StableGuidBytes(string seed)
        {
            var result = new byte[16];
            int h = 17;
            for (int i = 0; i < seed.Length; i++) h = h * 31 + seed[i];
            var rnd = new System.Random(h);
            rnd.NextBytes(result);
            return result;
        }

        /// <summary>
        /// Sample <paramref name="worldPos"/> onto the navmesh with a small upward bias. Falls back
        /// to the input unchanged when no navmesh sits within the search radius.
        /// </summary>
        private static Vector3 SnapToNavMesh(Vector3 worldPos)
        {
            try
            {
                // Searching from 2 units up with radius 8 covers about 6 below to 10 above the
                // input, so a point slightly under the ground still finds the surface.
                if (NavMesh.SamplePosition(worldPos + Vector3.up * 2.0f, out var hit, 8.0f, NavMesh.AllAreas))
                    return hit.position;
            }
            catch { }
            return worldPos;
        }
    }
}
