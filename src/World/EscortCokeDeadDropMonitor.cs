/*
 * Polls one dead drop every two seconds on the host. It finds the drop once, by name or else by
 * nearness to the Midnight Suites door, and caches it for later ticks. When the drop's storage
 * holds tiered coke baggies and is closed, Tick drains them and credits each tier's count to the
 * Midnight Suites stock. It then messages the player with a per-tier breakdown, advances the intro
 * and pushes save data. All state lives in static fields, so ResetForSceneReload has to run on a
 * scene change to drop the cached DeadDrop and repeat the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.Messaging;
using bigpimpin.NPC;
using MelonLoader;
using S1API.Entities;
using S1API.Internal.Utils;
using S1API.Storage;
using ScheduleOne.AvatarFramework.Equipping;
using ScheduleOne.Economy;
using ScheduleOne.Map;
using ScheduleOne.Misc;
using ScheduleOne.NPCs;
using ScheduleOne.Storage;
using UnityEngine;

namespace bigpimpin.World
{
    /// <summary>
    /// Watches the escort coke dead drop and auto-loads whatever the player stuffs in. The drop is
    /// looked up by its name ("Alleyway behind Top Tattoo"), falling back to the registered dead drop
    /// with storage closest to the Midnight Suites anchor. Once the drop's storage is closed, any
    /// <see cref="EscortTier"/>-tagged baggies are pulled from it and passed to
    /// <see cref="EscortStockManager"/> under the Midnight Suites location, and a short confirmation
    /// message is pushed.
    /// </summary>
    internal static class EscortCokeDeadDropMonitor
    {
        /// <summary>
        /// Key used both for the stock ledger and for looking up the anchor door position.
        /// </summary>
        private const string StockLocationId = "MidnightSuites";
        private const float ScanIntervalSeconds = 2f;

        /// <summary>
        /// Once this is non-null, TryResolveDrop returns it without scanning DeadDrop.DeadDrops
        /// again.
        /// </summary>
        private static DeadDrop _drop;
        private static string _dropGuid;
        private static float _scanTimer;
        private static int _lastSeenBaggies;
        /// <summary>
        /// Limits the not-found warning to one log line per run of failed searches; cleared when a
        /// drop is found.
        /// </summary>
        private static bool _loggedMissingDrop;

        /// <summary>
        /// Clears every cached field, so the next Tick scans at once (the timer is zero) and
        /// resolves the drop afresh in the new scene.
        /// </summary>
        public static void ResetForSceneReload()
        {
            _drop = null;
            _dropGuid = null;
            _scanTimer = 0f;
            _lastSeenBaggies = 0;
            _loggedMissingDrop = false;
        }
 
        /// <summary>Called on Update. No-ops on any failure so a broken lookup can't jam the main loop.</summary>
        public static void Tick()
        {
            try
            {
                // Countdown throttle: at 60 fps about 120 frames pass between scans. The timer
                // resets before the host check, so non-hosts also wait the full interval.
                _scanTimer -= Time.deltaTime;
                if (_scanTimer > 0f) return;
                _scanTimer = ScanIntervalSeconds;
 
                // Non-host players return here, so only the host drains the storage and credits
                // stock.
                if (!NetworkHelper.IsHost) return;
                if (!TryResolveDrop(out DeadDrop drop)) return;

                var storage = drop.Storage;
                if (storage == null) return;

                var pending = InventoryHelper.CountCokeBaggiesByTierInStorage(storage);
                int total = 0;
                foreach (var kvp in pending) total += kvp.Value;
                // With an empty drop the recorded count is reset and nothing is drained.
                if (total <= 0)
                {
                    _lastSeenBaggies = 0;
                    return;
                }

                // Wait until the player has closed the storage before draining — opening
                // the drop's UI doesn't mean they've finished loading which tiers/counts
                // they want.
                bool isOpened = false;
                try { isOpened = storage.IsOpened; } catch { }
                // The count is recorded even while the UI is open, before the early return.
                _lastSeenBaggies = total;
                if (isOpened) return;

                // The drained counts are credited, not the earlier pending ones, and zero tiers
                // are skipped. For example, draining 3 of one tier and 2 of another adds both
                // entries and gives addedTotal 5.
                var drained = InventoryHelper.DrainCokeBaggiesByTierFromStorage(storage);
                int addedTotal = 0;
                foreach (var kvp in drained)
                {
                    if (kvp.Value <= 0) continue;
                    EscortStockManager.AddBaggies(StockLocationId, kvp.Key, kvp.Value);
                    addedTotal += kvp.Value;
                }

                // If nothing was credited, no message is sent, the intro step is not advanced and
                // no save is pushed.
                if (addedTotal <= 0) return;

                SendConfirmation(drained, addedTotal);
                // Each follow-up is wrapped on its own, so a failure in one does not stop the
                // other or undo the stock already added.
                try { BigPimpinIntro.CompleteFirstHandoverStep(); } catch { }
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] EscortCokeDeadDropMonitor.Tick: " + ex.Message);
            }
        }

        private static bool TryResolveDrop(out DeadDrop drop)
        {
            if (_drop != null)
            {
                drop = _drop;
                return true;
            }

            // A name match wins. The distance fallback is tried only when no drop with storage has
            // the tattoo-shop name.
            drop = FindTattooShopDropByName() ?? FindClosestDropToMidnightSuites();
            if (drop == null)
            {
                if (!_loggedMissingDrop)
                {
                    _loggedMissingDrop = true;
                    BPLog.DebugWarn("[bigpimpin] Escort coke DeadDrop not found yet; retrying.");
                }
                return false;
            }

            _drop = drop;
            _dropGuid = SafeGuid(drop);
            _loggedMissingDrop = false;

            try
            {
                // Relabels the drop's map marker. Failures are ignored because the drop is already
                // cached.
                if (drop.PoI != null) drop.PoI.SetMainText("Big Pimp Dead Drop");
            }
            catch { }

            BPLog.Debug($"[bigpimpin] Escort coke DeadDrop resolved: '{SafeName(drop)}' guid={_dropGuid} pos={drop.transform.position}");
            return true;
        }

        private static DeadDrop FindClosestDropToMidnightSuites()
        {
            var drops = DeadDrop.DeadDrops;
            if (drops == null || drops.Count == 0) return null;

            Vector3 anchor = GetMidnightSuitesAnchor();
            DeadDrop best = null;
            float bestDistSq = float.MaxValue;
            for (int i = 0; i < drops.Count; i++)
            {
                DeadDrop candidate;
                try { candidate = drops[i]; } catch { continue; }
                if (candidate == null || candidate.Storage == null) continue;
                // Squared distance keeps the ordering without a square root. The strict less-than
                // keeps the earliest drop on ties.
                float distSq = (candidate.transform.position - anchor).sqrMagnitude;
                if (distSq < bestDistSq)
                {
                    best = candidate;
                    bestDistSq = distSq;
                }
            }
            return best;
        }

        /// <summary>
        /// Locates the dead drop whose <see cref="DeadDrop.DeadDropName"/> is "Alleyway behind
        /// Top Tattoo" (case-insensitive). Returns the first such drop that has a storage rack.
        /// </summary>
        private static DeadDrop FindTattooShopDropByName()
        {
            var drops = DeadDrop.DeadDrops;
            if (drops == null || drops.Count == 0) return null;

            for (int i = 0; i < drops.Count; i++)
            {
                DeadDrop candidate;
                try { candidate = drops[i]; } catch { continue; }
                if (candidate == null || candidate.Storage == null) continue;

                string name;
                try { name = candidate.DeadDropName; } catch { name = null; }
                if (string.Equals(name, WorldPositions.TattooShopDeadDropName, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        private static Vector3 GetMidnightSuitesAnchor()
        {
            if (EscortLocations.TryGetDefinition(StockLocationId, out var def))
                return def.DoorPosition;
            // Fixed fallback position, used when no Midnight Suites definition is registered.
            return new Vector3(-130.6f, -3f, 79.5f);
        }

        private static void SendConfirmation(Dictionary<EscortTier, int> removedByTier, int total)
        {
            // Example: entries of 3 and 1 with total 4 give "4 coke baggies ... (3x <tier>, 1x
            // <tier>)". Zero entries are dropped, and an empty list omits the parentheses.
            string baggieWord = total == 1 ? "baggie" : "baggies";
            var parts = new List<string>();
            foreach (var kvp in removedByTier)
            {
                if (kvp.Value <= 0) continue;
                parts.Add($"{kvp.Value}x {kvp.Key}");
            }
            string breakdown = parts.Count > 0 ? $" ({string.Join(", ", parts)})" : string.Empty;
            BigPimpMessaging.SendPimpMessageExternal(
                $"Got the drop. {total} coke {baggieWord} added to the Midnight Suites showroom supply{breakdown}.");
        }

        private static string SafeName(DeadDrop drop)
        {
            // A null or throwing name falls back to "DeadDrop" so the log line still formats.
            try { return drop.DeadDropName ?? "DeadDrop"; } catch { return "DeadDrop"; }
        }

        private static string SafeGuid(DeadDrop drop)
        {
            // Returns an empty string when reading the GUID throws, so resolution still completes.
            try { return drop.GUID.ToString(); } catch { return string.Empty; }
        }
    }
}
