/*
 * Keeps a live record of the Executive and Presidential escorts at showroom locations, keyed by
 * escort Id. Update throttles Tick to once every TickInterval seconds. Tick walks the location
 * definitions and finds each escort's spawned NPC. It then creates or refreshes that escort's
 * entry with the stand's home pose and the NPC's current position, and drops entries not found in
 * this pass. Callers read entries through TryGet, ActiveExecAndPres and IsAtHome, so they see the
 * state as of the last tick.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.NPC;
using ScheduleOne.NPCs;
using UnityEngine;

namespace bigpimpin.Helper
{
    internal static class EscortTracker
    {
        internal sealed class TrackedEscort
        {
            public EscortInstance Escort;
            public EscortTier Tier;
            public string LocationId;
            public Vector3 HomePos;
            public float HomeYaw;
            public Vector3 LastWorldPos;
            /// <summary>
            /// Scaled Time.time of the last tick that found this escort's NPC.
            /// </summary>
            public float LastSeenAt;
        }

        private static readonly Dictionary<string, TrackedEscort> _tracked =
            new Dictionary<string, TrackedEscort>(StringComparer.Ordinal);

        private static float _tickTimer;
        private const float TickInterval = 0.5f;
        /// <summary>
        /// Horizontal distance, in world units, within which IsAtHome counts an escort as home.
        /// </summary>
        private const float HomeRadius = 2.0f;

        public static void ResetForSceneReload()
        {
            _tracked.Clear();
            _tickTimer = 0f;
        }

        public static IEnumerable<TrackedEscort> ActiveExecAndPres
        {
            // A live view of the dictionary's values, not a copy, so its contents change on the
            // next Tick.
            get { return _tracked.Values; }
        }

        public static bool TryGet(string escortId, out TrackedEscort entry)
        {
            if (string.IsNullOrEmpty(escortId)) { entry = null; return false; }
            return _tracked.TryGetValue(escortId, out entry);
        }

        public static bool IsAtHome(TrackedEscort entry)
        {
            if (entry == null) return false;
            // Height is ignored and squared lengths are compared. An offset of (1.5, 5, 1.5) has
            // squared length 4.5, which is above 4, so the escort is not home.
            Vector3 d = entry.LastWorldPos - entry.HomePos;
            d.y = 0f;
            return d.sqrMagnitude <= HomeRadius * HomeRadius;
        }

        public static void Update(float deltaTime)
        {
            // The timer starts at 0, so the first Update after a reset ticks at once. Later calls
            // tick each time 0.5 seconds of deltaTime have added up.
            _tickTimer -= deltaTime;
            if (_tickTimer > 0f)
                return;
            _tickTimer = TickInterval;

            try { Tick(); }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortTracker.Tick: " + ex.Message); }
        }

        private static void Tick()
        {
            float now = Time.time;
            var defs = EscortLocations.GetDisplayDefinitions();
            // No definitions means nothing can be tracked, so every entry is dropped.
            if (defs == null || defs.Count == 0)
            {
                _tracked.Clear();
                return;
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);

            for (int di = 0; di < defs.Count; di++)
            {
                var def = defs[di];
                if (def == null || def.Tiers == null) continue;

                for (int ti = 0; ti < def.Tiers.Count; ti++)
                {
                    var stand = def.Tiers[ti];
                    if (stand == null) continue;
                    if (stand.Tier != EscortTier.Executive && stand.Tier != EscortTier.Presidential)
                        continue;

                    EscortInstance escort = ShowroomEscorts.Get(def.LocationId, stand.Tier);
                    if (escort == null || string.IsNullOrEmpty(escort.Id)) continue;

                    ScheduleOne.NPCs.NPC npc = ResolveActiveNpc(def.LocationId, escort.Name);
                    if (npc == null || npc.transform == null) continue;

                    TrackedEscort entry;
                    // A new entry is created on first sighting. Otherwise the home pose, tier and
                    // location are refreshed, so changes to the stand definitions take effect.
                    if (!_tracked.TryGetValue(escort.Id, out entry))
                    {
                        entry = new TrackedEscort
                        {
                            Escort = escort,
                            Tier = stand.Tier,
                            LocationId = def.LocationId,
                            HomePos = stand.Position,
                            HomeYaw = stand.Yaw
                        };
                        _tracked[escort.Id] = entry;
                    }
                    else
                    {
                        entry.HomePos = stand.Position;
                        entry.HomeYaw = stand.Yaw;
                        entry.Tier = stand.Tier;
                        entry.LocationId = def.LocationId;
                    }

                    // If reading the position throws, the previous value is kept; for a new entry
                    // that is the zero vector.
                    try { entry.LastWorldPos = npc.transform.position; } catch { }
                    entry.LastSeenAt = now;
                    seen.Add(escort.Id);
                }
            }

            // Every id in seen is also a key in _tracked, so equal counts mean nothing is stale
            // and the scan is skipped. Keys are collected first because removing entries while
            // enumerating a Dictionary throws.
            if (_tracked.Count != seen.Count)
            {
                List<string> stale = null;
                foreach (var kv in _tracked)
                {
                    if (!seen.Contains(kv.Key))
                    {
                        if (stale == null) stale = new List<string>();
                        stale.Add(kv.Key);
                    }
                }
                if (stale != null)
                {
                    for (int i = 0; i < stale.Count; i++) _tracked.Remove(stale[i]);
                }
            }
        }

        private static ScheduleOne.NPCs.NPC ResolveActiveNpc(string locationId, string escortName)
        {
            try
            {
                var slots = EscortNPCRegistry.AllSlots;
                if (slots == null || string.IsNullOrEmpty(escortName)) return null;

                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (slot == null) continue;
                    // Slots match the location case-insensitively, but the escort name must be a
                    // case-sensitive substring of FullName. The first match in slot order wins.
                    if (!string.Equals(slot.LocationId, locationId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!slot.IsRegistered()) continue;

                    var npc = NPCManager.GetNPC(slot.Id);
                    if (npc == null) continue;

                    string full = null;
                    try { full = npc.FullName; } catch { }
                    if (string.IsNullOrEmpty(full)) continue;

                    if (full.IndexOf(escortName, StringComparison.Ordinal) >= 0)
                        return npc;
                }
            }
            catch { }
            return null;
        }
    }
}
