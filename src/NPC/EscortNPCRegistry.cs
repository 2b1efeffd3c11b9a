/*
 * Keeps a fixed pool of four pre-built escort NPC slots, indexed by location id, and lends them to
 * escort instances as leases. A caller gets a lease from AcquireLease, ShowAt or ShowNear.
 * Placement then runs either at once or from a coroutine that polls each frame until the slot's
 * NPC is registered. The first placement applies the look, name and position. The Released and
 * PlacementApplied flags on each lease are shared by callers and the coroutines they start, and
 * every deferred step checks Released. So once ReleaseLease, HideAll or a scene reset has let go
 * of a lease, its pending work stops touching the slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using MelonLoader;
using ScheduleOne.NPCs;
using UnityEngine;

namespace bigpimpin.NPC
{
    /// <summary>
    /// Shared slot pool for the originally created escort NPCs.
    /// </summary>
    public static class EscortNPCRegistry
    {
        /// <summary>
        /// Master list in insertion order; with no location filter, AcquireLease hands out the
        /// first free matching slot in this order.
        /// </summary>
        private static readonly List<EscortSlotBase> _slots = new List<EscortSlotBase>();
        /// <summary>
        /// Case-insensitive index from location id to slots; slots with a blank LocationId are left
        /// out, so they can only be reached through an unfiltered acquire.
        /// </summary>
        private static readonly Dictionary<string, List<EscortSlotBase>> _slotsByLocation =
            new Dictionary<string, List<EscortSlotBase>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds at most one lease per slot; a released lease left here counts as free and is
        /// overwritten by the next acquire.
        /// </summary>
        private static readonly Dictionary<EscortSlotBase, EscortSlotLease> _activeBySlot =
            new Dictionary<EscortSlotBase, EscortSlotLease>();
        /// <summary>
        /// Collects location ids that had no slots when asked for; cleared on scene reset.
        /// </summary>
        private static readonly HashSet<string> _warnedMissingLocations =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rotating counter for the ShowNear offset; only its value modulo 3 is used.
        /// </summary>
        private static int _spreadIndex;
        /// <summary>
        /// Increments before each use, so the first token is 1; scene resets do not clear it, so
        /// tokens stay distinct across reloads.
        /// </summary>
        private static int _nextLeaseToken;

        /// <summary>
        /// Both collections must be non-empty, so if no slot had a location id this is false even
        /// though slots exist.
        /// </summary>
        internal static bool IsReady() => _slots.Count > 0 && _slotsByLocation.Count > 0;

        public static void EnsureSlots()
        {
            // Makes the call idempotent: once any slot exists nothing is rebuilt, which is why
            // ResetForSceneReload clears the list before calling this.
            if (_slots.Count > 0) return;

            try
            {
                _slots.Add(new EscortMidnightStreetNPC());
                _slots.Add(new EscortMidnightMadamNPC());
                _slots.Add(new EscortMidnightExecutiveNPC());
                _slots.Add(new EscortMidnightPresidentialNPC());
                // The index is rebuilt from scratch so it only ever refers to the slot objects
                // just created.
                _slotsByLocation.Clear();

                for (int i = 0; i < _slots.Count; i++)
                {
                    EscortSlotBase slot = _slots[i];
                    if (slot == null) continue;
                    string locationId = slot.LocationId;
                    if (string.IsNullOrWhiteSpace(locationId)) continue;

                    // Slots that share a location id end up in one list in insertion order, and
                    // that order is their acquire priority.
                    if (!_slotsByLocation.TryGetValue(locationId, out List<EscortSlotBase> locationSlots))
                    {
                        locationSlots = new List<EscortSlotBase>();
                        _slotsByLocation[locationId] = locationSlots;
                    }
                    locationSlots.Add(slot);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Alias for EnsureSlots().
        /// </summary>
        public static void EnsureAll()
        {
            EnsureSlots();
        }

        public static IReadOnlyList<EscortSlotBase> AllSlots => _slots;

        public static void ResetForSceneReload()
        {
            _slots.Clear();
            _slotsByLocation.Clear();
            // Leases of the old scene are marked released, so their coroutines and later releases
            // leave the slots that new leases take alone.
            foreach (EscortSlotLease lease in _activeBySlot.Values)
                if (lease != null) lease.Released = true;
            _activeBySlot.Clear();
            _warnedMissingLocations.Clear();
            _spreadIndex = 0;
            EnsureSlots();
        }

        /// <summary>
        /// Acquire the next free personality slot without moving it yet.
        /// If locationId is supplied, only original slots for that map area are considered.
        /// </summary>
        internal static EscortSlotLease AcquireLease(EscortInstance escort, string locationId)
        {
            // A lease records the escort id, so an escort without one cannot hold a slot.
            if (escort == null || string.IsNullOrEmpty(escort.Id)) return null;

            EnsureSlots();

            List<EscortSlotBase> pool;
            // A blank location searches every slot; a location with no slots returns null and does
            // not fall back to the full pool.
            if (string.IsNullOrWhiteSpace(locationId))
            {
                pool = _slots;
            }
            else if (!_slotsByLocation.TryGetValue(locationId, out pool) || pool == null || pool.Count == 0)
            {
                _warnedMissingLocations.Add(locationId);
                return null;
            }

            for (int i = 0; i < pool.Count; i++)
            {
                EscortSlotBase slot = pool[i];
                if (slot == null) continue;
                // A slot with an InitialTier only serves escorts of that exact tier; a slot
                // without one accepts any tier.
                if (slot.InitialTier.HasValue && slot.InitialTier.Value != escort.Tier) continue;
                // A slot is busy only while its recorded lease exists and is not released.
                if (_activeBySlot.TryGetValue(slot, out EscortSlotLease activeLease) &&
                    activeLease != null && !activeLease.Released)
                    continue;

                // PlacementApplied starts false so the first apply sets the look, name and
                // position.
                EscortSlotLease lease = new EscortSlotLease
                {
                    Slot = slot,
                    EscortId = escort.Id,
                    LocationId = locationId,
                    Token = ++_nextLeaseToken,
                    Released = false,
                    PlacementApplied = false
                };

                _activeBySlot[slot] = lease;
                return lease;
            }

            // Reached when every candidate is busy or fails the tier check.
            return null;
        }

        /// <summary>Physical spawn: lease an original character and move it to a concrete position.</summary>
        internal static EscortSlotLease ShowAt(EscortInstance escort, Vector3 worldPos, float yaw, string locationId, bool smokingIdle)
        {
            EscortSlotLease lease = AcquireLease(escort, locationId);
            if (lease == null) return null;

            SplitName(escort, out string first, out string last);

            // Waits up to 600 frames for the NPC to register; smokingIdle doubles as the snap
            // flag, so showroom idles are snapped into place.
            MelonCoroutines.Start(
                ApplyAndTeleportWhenReady(lease, escort, first, last, worldPos, yaw, smokingIdle, 600, smokingIdle));

            return lease;
        }

        /// <summary>
        /// Places a held escort that has not been placed yet; already placed escorts are left where they are.
        /// </summary>
        internal static void RefreshPlacement(EscortSlotLease lease, EscortInstance escort, Vector3 worldPos, float yaw, bool smokingIdle)
        {
            // Does nothing for released or incomplete leases, so a stale handle cannot move a slot
            // that was given away.
            if (lease == null || lease.Released || lease.Slot == null || escort == null) return;

            if (lease.PlacementApplied)
            {
                // Do not move an already-placed idle escort during normal rechecks.
            }
            else
            {
                SplitName(escort, out string first, out string last);
                // A registered NPC is placed this frame; otherwise a shorter 120-frame poll is
                // started.
                if (lease.Slot.IsRegistered())
                {
                    ApplyAndTeleportNow(lease, escort, first, last, worldPos, yaw, smokingIdle, smokingIdle);
                }
                else
                {
                    MelonCoroutines.Start(
                        ApplyAndTeleportWhenReady(lease, escort, first, last, worldPos, yaw, smokingIdle, 120, smokingIdle));
                }
            }
        }

        public static void ReleaseLease(EscortSlotLease lease)
        {
            // Repeated releases are no-ops, so the slot is only hidden and renamed once.
            if (lease == null || lease.Released) return;
            // Set first so any pending placement coroutine for this lease bails out instead of
            // showing the slot again.
            lease.Released = true;

            EscortSlotBase slot = lease.Slot;
            if (slot != null)
            {
                // Reset BEFORE hiding
                try { slot.EndSmokingIdle(); }
                catch { }

                try
                {
                    Vector3 hidden = slot.HideAtHiddenPosition();
                    slot.ResetName();
                    BPLog.Trace("spawn",
                        $"ReleaseLease slot='{slot.Id}' escort='{lease.EscortId}' hidden={hidden}");
                }
                catch (Exception ex)
                {
                    BPLog.TraceWarn("spawn",
                        $"ReleaseLease exception slot='{slot.Id}' escort='{lease.EscortId}': {ex.Message}");
                }

                // Removes the mapping only while it still points at this lease, so a different
                // lease recorded for the slot is kept.
                if (_activeBySlot.TryGetValue(slot, out EscortSlotLease active) && ReferenceEquals(active, lease))
                    _activeBySlot.Remove(slot);
            }
        }

        public static ScheduleOne.NPCs.NPC TryGetSlotNPC(EscortSlotLease lease)
        {
            // A released lease gives null even though the slot's NPC still exists.
            if (lease == null || lease.Released || lease.Slot == null) return null;
            try { return NPCManager.GetNPC(lease.Slot.Id); }
            catch { return null; }
        }

        public static bool TryResolveEscortSlot(string npcId, out string locationId, out EscortTier tier)
        {
            locationId = null;
            // On failure the outputs stay null and Street.
            tier = EscortTier.Street;

            if (string.IsNullOrWhiteSpace(npcId)) return false;

            for (int i = 0; i < _slots.Count; i++)
            {
                EscortSlotBase slot = _slots[i];
                if (slot != null && string.Equals(slot.Id, npcId, StringComparison.OrdinalIgnoreCase))
                {
                    locationId = slot.LocationId;
                    // A slot without an InitialTier reports the default EscortTier value.
                    tier = slot.InitialTier ?? default;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Convenience for replicated visitors: anchor here, face this transform.</summary>
        public static EscortSlotLease ShowNear(EscortInstance escort, Vector3 anchorPos, Vector3 facingTarget,
            string locationId = null)
        {
            EscortSlotLease lease = AcquireLease(escort, locationId);
            if (lease == null) return null;

            // Offset along world X: counter values 0, 1, 2, 3 give 1.2, 1.8, 2.4 and then 1.2
            // again, so consecutive visitors do not stack.
            Vector3 spread = new Vector3(1.2f + ((_spreadIndex++ % 3) * 0.6f), 0f, 0f);
            Vector3 targetPos = anchorPos + spread;

            // The direction is flattened to the horizontal plane so the yaw ignores height; closer
            // than about 0.03 units horizontally, the yaw falls back to 180 degrees.
            Vector3 toPlayer = facingTarget - targetPos;
            toPlayer.y = 0f;
            float yaw = toPlayer.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(toPlayer).eulerAngles.y
                : 180f;

            SplitName(escort, out string first, out string last);
            // Snaps to the target, and smokingIdle keeps its default false, so no showroom
            // schedule is started.
            MelonCoroutines.Start(
                ApplyAndTeleportWhenReady(lease, escort, first, last, targetPos, yaw, true, 600));
            BPLog.Trace("spawn",
                $"ShowNear escort='{escort?.Name}' loc='{locationId}' anchor={anchorPos} target={targetPos} facing={facingTarget} yaw={yaw:0}°");

            return lease;
        }

        public static void HideAll()
        {
            // Every slot is hidden whether leased or not; a failure on one slot does not stop the
            // others.
            for (int i = 0; i < _slots.Count; i++)
            {
                EscortSlotBase slot = _slots[i];
                if (slot == null)
                {
                    continue;
                }

                try
                {
                    slot.HideAtHiddenPosition();
                    slot.ResetName();
                }
                catch
                {
                }
            }

            // Marking leases released makes their pending coroutines stop, and later ReleaseLease
            // calls on them become no-ops.
            foreach (KeyValuePair<EscortSlotBase, EscortSlotLease> kv in _activeBySlot)
            {
                if (kv.Value != null)
                {
                    kv.Value.Released = true;
                }
            }
            _activeBySlot.Clear();
        }

        private static void SplitName(EscortInstance escort, out string first, out string last)
        {
            // Only the first two space-separated words are used: "Jane Marie Roe" gives Jane and
            // Marie, "Cher" gives Cher and Doe, and "Ann  Lee" with a double space gives Ann and
            // Doe because the second part is empty.
            string name = string.IsNullOrWhiteSpace(escort?.Name) ? "Escort Doe" : escort.Name;
            string[] parts = name.Split(' ');
            first = (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0])) ? parts[0] : "Escort";
            last = (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1])) ? parts[1] : "Doe";
        }

        private static IEnumerator ApplyAndTeleportWhenReady(
            EscortSlotLease lease,
            EscortInstance escort,
            string first,
            string last,
            Vector3 target,
            float yaw,
            bool snap,
            int retries,
            bool smokingIdle = false)
        {
            // Polls once per frame; if the NPC never registers within the retries, it gives up
            // silently and the lease stays held but unplaced.
            for (int i = 0; i < retries; i++)
            {
                EscortSlotBase slot = lease?.Slot;
                if (slot != null && slot.IsRegistered())
                {
                    ApplyAndTeleportNow(lease, escort, first, last, target, yaw, snap, smokingIdle);
                    yield break;
                }
                yield return null;
            }
        }

        private static void ApplyAndTeleportNow(
            EscortSlotLease lease,
            EscortInstance escort,
            string first,
            string last,
            Vector3 target,
            float yaw,
            bool snap,
            bool smokingIdle)
        {
            EscortSlotBase slot = lease != null ? lease.Slot : null;
            // Released leases are skipped, so a late coroutine cannot re-show a slot given back to
            // the pool.
            if (slot == null || lease.Released) return;

            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(slot.Id);
                if (npc != null && npc.gameObject != null)
                {
                    // An inactive GameObject is reactivated, and visibility is forced on for a
                    // first placement or after a reactivation.
                    bool wasInactive = !npc.gameObject.activeSelf;
                    if (wasInactive)
                        npc.gameObject.SetActive(true);

                    if (!lease.PlacementApplied || wasInactive)
                    {
                        try { npc.SetVisible(true, false); } catch { }
                    }
                }
            }
            catch { }

            // Look and name are applied only on the first placement; a repeat call moves nothing
            // but still overwrites LastTeleportPos and LastTeleportYaw with the requested values.
            if (!lease.PlacementApplied)
            {
                slot.ApplyEscortLook(escort);
                slot.ApplyName(first, last);
            }

            Vector3 finalPos = target;

            if (!lease.PlacementApplied)
            {
                // TeleportTo can adjust the requested position, and the adjusted value is what
                // gets stored as LastTeleportPos.
                slot.TeleportTo(target, yaw, snap, out finalPos);

                BPLog.Trace("spawn",
                    $"TeleportTo slot='{slot.Id}' escort='{escort?.Name}' requested={target} applied={finalPos} yaw={yaw:0}° snap={snap} smokingIdle={smokingIdle}");

                if (smokingIdle)
                {
                    // Started only on the first placement, so each lease gets at most one showroom
                    // activation from here.
                    MelonCoroutines.Start(DelayedActivateShowroomSchedule(lease, target, yaw));
                }
            }

            lease.PlacementApplied = true;
            lease.LastTeleportPos = finalPos;
            lease.LastTeleportYaw = yaw;
        }

        private static IEnumerator DelayedActivateShowroomSchedule(EscortSlotLease lease, Vector3 target, float yaw)
        {
            // After one second the slot is snapped to the target again before its schedule and
            // smoking idle start.
            yield return new WaitForSeconds(1f);

            // If the lease was released during the wait, the slot is left alone.
            if (lease == null || lease.Released || lease.Slot == null) yield break;

            try
            {
                lease.Slot.TeleportTo(target, yaw, true, out _);
            }
            catch (Exception)
            {
            }

            // Each step has its own try block, so a failed teleport or schedule activation still
            // lets the smoking idle begin.
            try { lease.Slot.ActivateShowroomSchedule(); } catch (Exception) { }

            try
            {
                lease.Slot.BeginSmokingIdle();
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("idle", $"BeginSmokingIdle (showroom) failed slot='{lease?.Slot?.Id}': {ex.Message}");
            }
        }
    }
}
