using System;
using MelonLoader;
using UnityEngine;
using ScheduleOne.AvatarFramework.Animation;
using ScheduleOne.Core.Equipping.Framework;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Other;
using ScheduleOne.NPCs.Schedules;
using bigpimpin.Brothel;
using bigpimpin.Compat;
using bigpimpin.Helper;

namespace bigpimpin.NPC
{
    /// <summary>
    /// Wires the cigarette EquippableData into every escort slot's vanilla
    /// SmokeCigarette component.
    ///
    /// The source (any vanilla NPC in the scene with a SmokeCigarette) keeps
    /// its own asset reference; we only rebind _cigarette (and, per slot,
    /// _npc) on the slot's SmokeCigarette to point at the source's asset and
    /// the slot NPC.
    ///
    /// The bootstrap runs once per scene load via a retrying coroutine, and
    /// the cigarette asset reference is cached statically for later slot
    /// wiring within the same load.
    /// </summary>
    internal static class EscortSmokingBootstrap
    {
        /// <summary>
        /// _running blocks a second coroutine while one is in flight. _wired blocks any restart
        /// after a successful pass.
        /// </summary>
        private static bool _running;
        private static bool _wired;
        private static EquippableData _cachedDonor;

        // Static-only registries persist across scene reloads; clear them
        // on every scene load so back-to-back loads don't skip the bootstrap
        // coroutine and don't hand a torn-down donor reference to the new slots.
        internal static void ResetForSceneReload()
        {
            _running = false;
            _wired = false;
            _cachedDonor = null;
        }

        internal static void EnsureStarted()
        {
            if (_running || _wired) return;
            _running = true;
            try
            {
                MelonCoroutines.Start(WireCoroutine());
            }
            catch (Exception ex)
            {
                // The flag is cleared so a later EnsureStarted can try again.
                _running = false;
                BPLog.DebugWarn($"[bigpimpin] SmokingBootstrap start: {ex.Message}");
            }
        }

        // Vanilla NPCs may not have their cigarette set up yet on the first
        // scan, so we retry every 0.5 s for up to 15 s. Once a wiring pass
        // succeeds we set _wired so later calls don't restart the coroutine.
        //
        // Escorts must not act as cigarette donors.
        private static System.Collections.IEnumerator WireCoroutine()
        {
            // Elapsed time counts scheduled waits, not real time, so this allows 30 attempts. On
            // timeout _running is cleared, so a later EnsureStarted starts over.
            float elapsed = 0f;
            const float timeoutSec = 15f;
            while (elapsed < timeoutSec)
            {
                if (TryWireOnce())
                {
                    _wired = true;
                    _running = false;
                    yield break;
                }
                elapsed += 0.5f;
                yield return new UnityEngine.WaitForSeconds(0.5f);
            }
            _running = false;
            BPLog.DebugWarn($"[bigpimpin] SmokingBootstrap: timed out — cigarette equippable could not be sourced from any vanilla NPC.");
        }

        private static bool TryWireOnce()
        {
            try
            {
                var comps = UnityEngine.Object.FindObjectsOfType<SmokeCigarette>(true);
                if (comps == null || comps.Length == 0) return false;

                EquippableData donor = null;
                // Counts every non-escort component scanned, including those without a cigarette.
                int donorSeen = 0;

                // First pass: find a valid donor (vanilla NPC only).
                foreach (var sc in comps)
                {
                    if (sc == null) continue;
                    ScheduleOne.NPCs.NPC sourceNpc = null;
                    try { sourceNpc = sc._npc; } catch { }
                    // A component with no _npc is treated as non-escort here and may donate.
                    bool isEscort = sourceNpc != null && IsOwnSlotNpc(sourceNpc);
                    if (isEscort) continue;
                    donorSeen++;

                    EquippableData cigRef = null;
                    try { cigRef = sc._cigarette; } catch { }
                    if (cigRef == null) continue;
                    donor = cigRef;
                    break;
                }

                if (donor == null)
                {
                    // No vanilla NPC currently available — try again later.
                    return false;
                }

                // The donor is cached even if no slots are found below, so TryWireSlot can reuse
                // it.
                _cachedDonor = donor;

                // Second pass: wire every escort SmokeCigarette whose
                // _cigarette is missing or differs from the donor.
                int rewired = 0;
                int slotsSeen = 0;
                int rebound = 0;
                foreach (var sc in comps)
                {
                    if (sc == null) continue;
                    ScheduleOne.NPCs.NPC sourceNpc = null;
                    try { sourceNpc = sc._npc; } catch { }
                    if (sourceNpc == null || !IsOwnSlotNpc(sourceNpc)) continue;
                    slotsSeen++;

                    bool touched = false;
                    EquippableData scCig = null;
                    try { scCig = sc._cigarette; } catch { }

                    // Only components with no cigarette, or a different asset instance, are
                    // rewritten. Already-wired slots are counted but left alone.
                    if (scCig == null || !GameCompat.SameInstance(scCig, donor))
                    {
                        try { sc._cigarette = donor; touched = true; }
                        catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin] SmokingBootstrap: set _cigarette failed: {ex.Message}"); }
                    }

                    if (touched) rewired++;
                }

                // With no escort components yet, this returns false so the coroutine keeps
                // retrying until slots exist.
                if (slotsSeen == 0)
                {
                    return false;
                }
                BPLog.Debug($"[bigpimpin] SmokingBootstrap: cigarette wired on {rewired}/{slotsSeen} escort slots " +
                             $"(donors seen={donorSeen}, slot-cigs already wired={slotsSeen - rewired}, npc-rebound={rebound}).");
                return true;
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] SmokingBootstrap.TryWireOnce: {ex.Message}");
                return false;
            }
        }

        // Wires a single slot's SmokeCigarette to the donor cigarette and
        // the slot NPC, sourcing the donor first if none is cached yet.
        internal static bool TryWireSlot(ScheduleOne.NPCs.NPC slotNpc)
        {
            if (slotNpc == null) return false;
            try
            {
                // Source the cigarette EquippableData from any vanilla NPC
                // currently instantiated. Cache it so consecutive slot
                // wirings don't re-scan.
                if (_cachedDonor == null)
                {
                    var donors = UnityEngine.Object.FindObjectsOfType<SmokeCigarette>(true);
                    if (donors != null)
                    {
                        foreach (var sc in donors)
                        {
                            if (sc == null) continue;
                            ScheduleOne.NPCs.NPC src = null;
                            try { src = sc._npc; } catch { }
                            // Unlike the first pass in TryWireOnce, components without an NPC are
                            // skipped as donors here.
                            if (src == null) continue;
                            if (IsOwnSlotNpc(src)) continue;
                            EquippableData cig = null;
                            try { cig = sc._cigarette; } catch { }
                            if (cig != null)
                            {
                                _cachedDonor = cig;
                                break;
                            }
                        }
                    }
                }
                if (_cachedDonor == null) return false;

                SmokeCigarette comp = null;
                try { comp = slotNpc.gameObject?.GetComponentInChildren<SmokeCigarette>(true); }
                catch { }
                if (comp == null) return false;

                try { comp._cigarette = _cachedDonor; } catch { }
                // _npc is rebound to the slot so the component acts on this slot NPC.
                try { comp._npc = slotNpc; } catch { }

                // Post-set read-back: confirm both fields actually landed.
                bool cigOk = false, npcOk = false;
                // The read-back only confirms the fields are non-null, not which instances they
                // hold.
                try { cigOk = comp._cigarette != null; }
                catch { }
                try { npcOk = comp._npc != null; }
                catch { }

                if (!cigOk || !npcOk)
                {
                    BPLog.DebugWarn($"[bigpimpin] SmokingBootstrap.TryWireSlot: post-set verify failed " +
                                     $"(cig={cigOk}, npc={npcOk}) on slot '{slotNpc?.ID}'.");
                }
                return cigOk && npcOk;
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] SmokingBootstrap.TryWireSlot: {ex.Message}");
                return false;
            }
        }

        private static bool IsOwnSlotNpc(ScheduleOne.NPCs.NPC npc)
        {
            if (npc == null) return false;
            string id = null;
            try { id = npc.ID; } catch { }
            if (string.IsNullOrEmpty(id)) return false;
            // Any NPC whose ID has this prefix, in any case, counts as a slot. NPCs with empty or
            // unreadable IDs never do.
            return id.StartsWith("bp_escort_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
