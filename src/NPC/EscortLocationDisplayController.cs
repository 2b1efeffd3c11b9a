/*
 * Keeps showroom escorts displayed at each location's tier stand points, holding at most one slot
 * lease per "location:tier" key in _active. Update runs Refresh every ten seconds. Refresh walks
 * every definition's tiers, collects the keys that should be shown, then releases leases whose
 * keys are no longer wanted and hides slots that hold no lease and are not busy. When a key asks
 * for a door respawn after waking, after a suppression window or during the first reveal, that
 * tier spawns at the brothel door and a coroutine walks it to its stand. Release, detach and
 * reserve take an escort out of the display, and a later Refresh shows it again if its key is
 * still wanted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bigpimpin.Brothel;
using ScheduleOne.NPCs;
using bigpimpin.Helper;
using MelonLoader;
using UnityEngine;

namespace bigpimpin.NPC
{
    internal static class EscortLocationDisplayController
    {
        /// <summary>
        /// Starts at zero, so the first Update call refreshes at once.
        /// </summary>
        private static float _refreshTimer = 0f;
        private const float RefreshInterval = 10f;
        private static readonly Dictionary<string, DisplayLeaseState> _active =
            new Dictionary<string, DisplayLeaseState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys whose next show should start at the door; the next show attempt for the key
        /// consumes the entry.
        /// </summary>
        private static readonly HashSet<string> _doorRespawnRequested =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys that have already logged a suppressed or failed show, so the trace is written once
        /// until a show succeeds.
        /// </summary>
        private static readonly HashSet<string> _quietShowAtNullKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys that were asleep at the last refresh, used to catch the moments a tier falls asleep
        /// and wakes up.
        /// </summary>
        private static readonly HashSet<string> _wasSleepingLastTick =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Realtime deadlines per key; until one passes, RefreshDefinition keeps that tier
        /// released.
        /// </summary>
        private static readonly Dictionary<string, float> _respawnSuppressedUntil =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public static void RequestDoorRespawn(string locationId, EscortTier tier)
        {
            if (string.IsNullOrWhiteSpace(locationId)) return;
            _doorRespawnRequested.Add(BuildKey(locationId, tier));
        }

        /// <summary>
        /// Hides the tier until the deadline, then marks it for a door walk. Example: a delay of 30
        /// at realtime 100 keeps it hidden until 130, and the first refresh after that spawns it at
        /// the door. Realtime is used, so time scale does not stretch the wait.
        /// </summary>
        public static void SuppressDoorRespawnFor(string locationId, EscortTier tier, double delaySeconds)
        {
            if (string.IsNullOrWhiteSpace(locationId)) return;
            string key = BuildKey(locationId, tier);
            if (delaySeconds < 0) delaySeconds = 0;
            _respawnSuppressedUntil[key] = Time.realtimeSinceStartup + (float)delaySeconds;
            _doorRespawnRequested.Add(key);
        }

        /// <summary>
        /// Expired entries are removed here, when checked, rather than on a timer.
        /// </summary>
        private static bool IsRespawnSuppressed(string key)
        {
            if (_respawnSuppressedUntil.TryGetValue(key, out float until))
            {
                if (Time.realtimeSinceStartup < until) return true;
                _respawnSuppressedUntil.Remove(key);
            }
            return false;
        }

        /// <summary>
        /// Escort ids compare case-sensitively, unlike keys. The first matching entry decides, even
        /// when its lease has already been released.
        /// </summary>
        public static bool IsSlotHeldByController(string escortId)
        {
            if (string.IsNullOrWhiteSpace(escortId)) return false;
            foreach (var kvp in _active)
            {
                var state = kvp.Value;
                if (state == null) continue;
                if (string.Equals(state.EscortId, escortId, StringComparison.Ordinal))
                    return state.Lease != null && !state.Lease.Released;
            }
            return false;
        }
        public static void Update(float deltaTime)
        {
            // When the timer hits zero it resets to a full 10 seconds and any overshoot is
            // dropped, so refreshes are at least ten seconds apart.
            _refreshTimer -= deltaTime;
            if (_refreshTimer > 0f) return;
            _refreshTimer = RefreshInterval;
            Refresh();
        }

        public static void Refresh()
        {
            try
            {
                EscortNPCRegistry.EnsureSlots();
                // Until the registry is ready nothing is shown, released or parked.
                if (!EscortNPCRegistry.IsReady()) return;

                var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var definitions = EscortLocations.GetDisplayDefinitions();
                for (int i = 0; i < definitions.Count; i++)
                    RefreshDefinition(definitions[i], desired);
                ReleaseStale(desired);
                // Runs after ReleaseStale, so slots freed in this pass are hidden in the same
                // pass.
                ParkUndisplayedSlots();
            }
            catch (Exception e)
            {
                BPLog.DebugWarn("[bigpimpin] EscortLocationDisplayController.Refresh: " + e.Message);
            }
        }

        private static void ParkUndisplayedSlots()
        {
            try
            {
                var slots = EscortNPCRegistry.AllSlots;
                if (slots == null) return;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    // Only slots with an initial tier can map to a display key. A busy or walk
                    // check that throws does not skip the slot; it goes on to be hidden.
                    if (slot == null || !slot.InitialTier.HasValue) continue;
                    var tier = slot.InitialTier.Value;
                    string key = BuildKey(slot.LocationId, tier);
                    if (_active.ContainsKey(key)) continue;
                    try { if (bigpimpin.Clients.EscortContractService.IsTierBusy(tier)) continue; } catch { }
                    try { if (bigpimpin.Patches.EscortContractPatches.IsSlotInPostHandoverWalk(slot)) continue; } catch { }
                    if (slot.IsHidden()) continue;
                    BPLog.Trace("spawn", $"park undisplayed slot tier={tier} loc='{slot.LocationId}' -> hidden (not leased, not busy)");
                    slot.HideAtHiddenPosition();
                }
            }
            catch (Exception e) { BPLog.DebugWarn("[bigpimpin] ParkUndisplayedSlots: " + e.Message); }
        }

        public static void ReleaseEscort(EscortInstance escort)
        {
            if (escort == null || string.IsNullOrEmpty(escort.Id)) return;
            foreach (var kvp in _active)
            {
                var state = kvp.Value;
                if (state == null) continue;
                if (string.Equals(state.EscortId, escort.Id, StringComparison.Ordinal))
                {
                    BPLog.Trace("spawn", $"ReleaseEscort escort='{escort.Name}' id='{escort.Id}' (lease released)");
                    EscortNPCRegistry.ReleaseLease(state.Lease);
                    // Returning right after Remove means the foreach never continues over the
                    // changed dictionary.
                    _active.Remove(kvp.Key);
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike ReleaseEscort, this does not release the lease. The caller now owns it and is
        /// responsible for releasing it.
        /// </summary>
        public static EscortSlotLease DetachLease(EscortInstance escort)
        {
            if (escort == null || string.IsNullOrEmpty(escort.Id)) return null;
            foreach (var kvp in _active)
            {
                var state = kvp.Value;
                if (state == null) continue;
                if (string.Equals(state.EscortId, escort.Id, StringComparison.Ordinal))
                {
                    var lease = state.Lease;
                    try { lease?.Slot?.EndSmokingIdle(); } catch { }
                    BPLog.Trace("spawn", $"DetachLease escort='{escort.Name}' id='{escort.Id}' (caller takes ownership, controller will re-acquire)");
                    _active.Remove(kvp.Key);
                    return lease;
                }
            }
            return null;
        }

        /// <summary>
        /// Only _active is cleared; the door, sleep and suppression sets keep their entries.
        /// </summary>
        public static void HideAll()
        {
            foreach (var kvp in _active)
            {
                try { EscortNPCRegistry.ReleaseLease(kvp.Value?.Lease); }
                catch { }
            }
            _active.Clear();
        }

        private static void RefreshDefinition(LocationDisplayDefinition definition, HashSet<string> desiredKeys)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.LocationId)) return;

            var tiers = definition.Tiers;
            if (tiers == null) return;
            for (int idx = 0; idx < tiers.Count; idx++)
            {
                var tier = tiers[idx];
                var escort = ShowroomEscorts.Get(definition.LocationId, tier.Tier);
                string key = BuildKey(definition.LocationId, tier.Tier);

                if (bigpimpin.Brothel.EscortStockManager.HasLeftPermanently(definition.LocationId, tier.Tier))
                {
                    ReleaseKey(key);
                    continue;
                }

                if (!EscortDealerUnlocks.IsUnlocked(tier.Tier))
                {
                    ReleaseKey(key);
                    continue;
                }

                bool sleeping = EscortSleepSchedule.IsSleeping(tier.Tier);
                if (sleeping)
                {
                    if (_wasSleepingLastTick.Add(key))
                        BPLog.Trace("sleep", $"sleep-start despawn tier={tier.Tier} loc='{definition.LocationId}'");
                    ReleaseKey(key);
                    continue;
                }

                // Waking arms a door walk. This happens before the suppression check, so a tier
                // that wakes during a suppression window still walks in from the door once it
                // ends.
                if (_wasSleepingLastTick.Remove(key))
                {
                    _doorRespawnRequested.Add(key);
                    BPLog.Trace("sleep", $"wake-up door-walk armed tier={tier.Tier} loc='{definition.LocationId}'");
                }

                if (IsRespawnSuppressed(key))
                {
                    ReleaseKey(key);
                    continue;
                }

                desiredKeys.Add(key);

                if (escort == null)
                {
                    ReleaseKey(key);
                    continue;
                }

                if (!EscortShowroomReveal.ShouldShowEscorts())
                {
                    ReleaseKey(key);
                    continue;
                }

                // The same escort still on a live lease is left alone. A different escort for the
                // key falls through and is swapped.
                if (_active.TryGetValue(key, out var existing) && existing != null && existing.Lease != null && !existing.Lease.Released
                    && string.Equals(existing.EscortId, escort.Id, StringComparison.Ordinal))
                {
                    continue;
                }

                // A busy Executive or Presidential tier keeps whatever lease it has and stays
                // desired, so ReleaseStale does not drop it.
                if ((tier.Tier == EscortTier.Executive || tier.Tier == EscortTier.Presidential)
                    && bigpimpin.Clients.EscortContractService.IsTierBusy(tier.Tier))
                {
                    if (_quietShowAtNullKeys.Add(key))
                        BPLog.Trace("spawn", $"mobile-contract re-acquire suppressed tier={tier.Tier} loc='{definition.LocationId}' (escort owned by contract walk)");
                    continue;
                }

                // Clears a released lease, or the previous escort's lease, before the new ShowAt
                // call.
                ReleaseKey(key);

                bool firstShow = EscortShowroomReveal.IsInitialRevealActive();
                bool respawnAfterDoor = _doorRespawnRequested.Remove(key);
                bool useDoorSpawn = firstShow || respawnAfterDoor;
                Vector3 spawnPos = tier.Position;
                if (useDoorSpawn)
                {
                    // If no approach point can be found the stand is used, but useDoorSpawn stays
                    // true, so the walk coroutine still runs and ends with the freeze and idle.
                    try { spawnPos = bigpimpin.Helper.BrothelDoorHelper.GetApproachPoint(); }
                    catch { spawnPos = tier.Position; }
                }
                var lease = EscortNPCRegistry.ShowAt(escort, spawnPos, tier.Yaw, definition.LocationId, smokingIdle: true);
                // A null lease is simply retried on the next refresh.
                if (lease == null)
                {
                    if (_quietShowAtNullKeys.Add(key))
                        BPLog.Trace("spawn", $"ShowAt returned NULL escort='{escort.Name}' tier={tier.Tier} loc='{definition.LocationId}' pos={spawnPos} (slot busy, retries silent)");
                    continue;
                }
                _quietShowAtNullKeys.Remove(key);

                if (useDoorSpawn)
                {
                    BPLog.Trace("reveal", $"showroom reveal walk escort='{escort.Name}' tier={tier.Tier} from={spawnPos} to={tier.Position}");
                    MelonCoroutines.Start(WalkLeaseToStand(lease, tier.Position));
                }
                else
                {
                    BPLog.Trace("spawn", $"ShowAt escort='{escort.Name}' tier={tier.Tier} loc='{definition.LocationId}' stand={tier.Position} yaw={tier.Yaw:0}°");
                }
                _active[key] = new DisplayLeaseState { Lease = lease, EscortId = escort.Id };
            }
        }

        /// <summary>
        /// Returns null when the location has no showroom escort, because ReleaseEscort ignores
        /// null.
        /// </summary>
        public static EscortInstance ReserveForHandover(string locationId, EscortTier tier)
        {
            var escort = ShowroomEscorts.Get(locationId, tier);
            ReleaseEscort(escort);
            return escort;
        }

        /// <summary>
        /// Waits up to 3 seconds of frame time for the slot NPC to exist, then walks it to the
        /// stand for at most 15 seconds. The walk ends on arrival or timeout, and either way the
        /// NPC is frozen and idles. Releasing the lease during the walk stops it without freezing.
        /// </summary>
        private static System.Collections.IEnumerator WalkLeaseToStand(EscortSlotLease lease, Vector3 standPos)
        {
            float setupWait = 0f;
            while (setupWait < 3f)
            {
                if (lease == null || lease.Released) yield break;
                var npcReady = EscortNPCRegistry.TryGetSlotNPC(lease);
                if (npcReady != null && npcReady.transform != null)
                {
                    break;
                }
                setupWait += Time.deltaTime;
                yield return null;
            }
            var escortNpc = EscortNPCRegistry.TryGetSlotNPC(lease);
            if (escortNpc == null || escortNpc.transform == null) yield break;

            try { lease.Slot?.PrepareForWalk(); }
            catch { }

            try
            {
                if (escortNpc.Movement != null)
                {
                    try { escortNpc.Movement.enabled = true; } catch { }
                    try { escortNpc.Movement.SetAgentEnabled(true); } catch { }
                    try { escortNpc.Movement.ResumeMovement(); } catch { }
                    try { escortNpc.Movement.SetDestination(standPos); } catch { }
                }
            }
            catch { }

            float elapsed = 0f;
            float reissueTimer = 0f;
            while (elapsed < 15f)
            {
                if (lease == null || lease.Released) yield break;
                if (escortNpc == null || escortNpc.transform == null) yield break;
                var d = escortNpc.transform.position - standPos;
                // Height is ignored, so a height gap between the door point and the stand cannot
                // keep the NPC from counting as arrived within 1.4 m (squared, 1.96).
                d.y = 0f;
                if (d.sqrMagnitude <= 1.4f * 1.4f)
                {
                    BPLog.Trace("reveal", $"reveal walk arrived escort='{lease.EscortId}' stand={standPos} elapsed={elapsed:0.0}s");
                    break;
                }
                elapsed += Time.deltaTime;
                reissueTimer += Time.deltaTime;
                // The destination is sent again every 1.5 seconds in case the agent dropped it.
                if (reissueTimer >= 1.5f)
                {
                    reissueTimer = 0f;
                    try { escortNpc.Movement?.SetDestination(standPos); } catch { }
                }
                yield return null;
            }
            try { lease.Slot?.FreezeForShowroom(); } catch { }
            try { lease.Slot?.BeginSmokingIdle(); } catch { }
        }

        private static void ReleaseStale(HashSet<string> desiredKeys)
        {
            // Keys are gathered first because ReleaseKey removes entries from _active.
            var remove = new List<string>();
            foreach (var kvp in _active)
            {
                if (!desiredKeys.Contains(kvp.Key))
                    remove.Add(kvp.Key);
            }
            for (int i = 0; i < remove.Count; i++)
                ReleaseKey(remove[i]);
        }

        private static void ReleaseKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            if (!_active.TryGetValue(key, out var state)) return;
            // A release that throws still has its entry removed below.
            try { EscortNPCRegistry.ReleaseLease(state?.Lease); }
            catch { }
            _active.Remove(key);
        }

        private static string BuildKey(string locationId, EscortTier tier)
        {
            // Example: "MidnightSuites:Street". Every collection keyed by this compares
            // case-insensitively.
            return locationId + ":" + tier.ToString();
        }

        private sealed class DisplayLeaseState
        {
            public EscortSlotLease Lease;
            public string EscortId;
        }
    }
}
