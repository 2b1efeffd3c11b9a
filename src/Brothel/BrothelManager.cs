/*
 * Owns the static list of brothel locations and the timer that pays them out. Update adds frame
 * time, and every 60 seconds GenerateIncome sums each location's payout and credits it as whole
 * cash unless the host check reports a non-host. Assign and remove calls resolve ids to a
 * BrothelLocation and an EscortInstance, then defer to the location's own methods. On load,
 * LoadFromSave replaces the list and re-adds any missing default. SyncAfterLoad, run afterwards,
 * backfills BaseCapacity, recomputes Capacity from the upgrade level and re-links escorts.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Economy;
using bigpimpin.Helper;
using MelonLoader;
using UnityEngine;

namespace bigpimpin.Brothel
{
    public static class BrothelManager
    {
        public static List<BrothelLocation> Locations = new List<BrothelLocation>();

        private static float _tickTimer = 0f;
        private const float TickInterval = 60f; // Every 60 seconds

        /// <summary>
        /// Seeds defaults only into an empty list; once any location exists, including after a
        /// load, this does nothing.
        /// </summary>
        public static void Initialize()
        {
            if (Locations.Count > 0)
                return;

            EnsureDefaultLocations();
        }

        /// <summary>
        /// Merges missing default locations into the live list, keeping saved
        /// ones untouched.
        /// </summary>
        private static void EnsureDefaultLocations()
        {
            // Matches by Id, so a saved location with a default's id keeps its saved capacity,
            // rate and escorts, and the fresh default is dropped.
            foreach (var def in GetDefaultLocations())
            {
                if (GetLocationById(def.Id) != null)
                    continue;
                Locations.Add(def);
            }
        }

        private static IEnumerable<BrothelLocation> GetDefaultLocations()
        {
            yield return new BrothelLocation("midnight_suites", "Midnight Suites", 14, 40f);
        }

        public static void Update(float deltaTime)
        {
            _tickTimer += deltaTime;

            if (_tickTimer >= TickInterval)
            {
                // The timer returns to zero instead of keeping the overshoot, so a frame taking it
                // from 59.9 to 60.2 starts the next minute at 0.
                _tickTimer = 0f;
                GenerateIncome();
            }
        }

        public static void GenerateIncome()
        {
            // If the host check itself throws, the exception is swallowed and income is generated
            // as if this were the host.
            try { if (!NetworkHelper.IsHost) return; } catch { }
            float totalIncome = 0f;
            foreach (var location in Locations)
            {
                if (location == null) continue;
                try
                {
                    // A failing location is logged and skipped so the others still pay.
                    totalIncome += GenerateIncomeForLocation(location);
                }
                catch (Exception ex)
                {
                    BPLog.DebugWarn("[bigpimpin] GenerateIncome location error: " + ex.Message);
                }
            }
            if (totalIncome > 0f)
            {
                // The float total is rounded once, after all locations are summed, and nothing is
                // added when the total is zero.
                ClientSystem.AddCash(Mathf.RoundToInt(totalIncome));
            }
        }

        private static float GenerateIncomeForLocation(BrothelLocation location)
        {
            if (location == null) return 0f;
            if (location.AssignedEscortIds == null || location.AssignedEscortIds.Count == 0)
                return 0f;

            float totalIncome = 0f;
            foreach (string escortId in location.AssignedEscortIds)
            {
                EscortInstance escort = EscortManager.GetEscortById(escortId);
                if (escort == null) continue;
                // Each escort that resolves earns a flat BaseRate with no tier multiplier, unlike
                // CalculateIncome; three found escorts at rate 40 yield 120.
                totalIncome += location.BaseRate;
            }
            return totalIncome;
        }

        public static float GetTotalIncomePerHour()
        {
            float total = 0f;
            foreach (var location in Locations)
            {
                if (location == null) continue;
                // Sums each location's tier-weighted CalculateIncome; a location that throws
                // contributes nothing.
                try { total += location.CalculateIncome(); }
                catch { }
            }
            return total;
        }

        /// <summary>
        /// Recomputed on every read.
        /// </summary>
        public static float TotalIncomePerHour => GetTotalIncomePerHour();

        public static BrothelLocation GetLocationById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var location in Locations)
            {
                if (location == null) continue;
                // Ordinal, case-sensitive match; the first location with the id wins, and null or
                // empty ids return null.
                if (string.Equals(location.Id, id, StringComparison.Ordinal))
                    return location;
            }
            return null;
        }

        public static bool AssignEscort(string brothelId, EscortInstance escort)
        {
            if (escort == null) return false;
            BrothelLocation location = GetLocationById(brothelId);
            if (location == null) return false;
            return location.AssignEscort(escort);
        }

        public static bool RemoveEscort(string brothelId, string escortId)
        {
            BrothelLocation location = GetLocationById(brothelId);
            if (location == null) return false;

            EscortInstance escort = EscortManager.GetEscortById(escortId);
            if (escort == null) return false;

            return location.RemoveEscort(escort);
        }

        /// <summary>
        /// Same result as AssignEscort, but takes the escort id first and the location id second.
        /// </summary>
        public static bool AssignEscortToBrothel(string escortId, string locationId)
        {
            EscortInstance escort = EscortManager.GetEscortById(escortId);
            BrothelLocation location = GetLocationById(locationId);
            if (escort == null || location == null) return false;
            return location.AssignEscort(escort);
        }

        public static bool RemoveEscortFromBrothel(string escortId)
        {
            EscortInstance escort = EscortManager.GetEscortById(escortId);
            if (escort == null) return false;

            // Stops at the first location whose list held the escort.
            foreach (var location in Locations)
            {
                if (location == null) continue;
                if (location.RemoveEscort(escort))
                    return true;
            }
            return false;
        }

        public static List<BrothelLocation> GetAllForSave()
        {
            // A new list holding the same BrothelLocation objects: the saver can't add or remove
            // entries in Locations, but it does see the live objects.
            return new List<BrothelLocation>(Locations);
        }

        public static void LoadFromSave(List<BrothelLocation> data)
        {
            Locations.Clear();
            if (data != null)
            {
                foreach (var location in data)
                {
                    if (location != null)
                        Locations.Add(location);
                }
            }

            // Re-adds any default location the save lacked.
            EnsureDefaultLocations();
        }

        public static void SyncAfterLoad()
        {
            foreach (var location in Locations)
            {
                if (location == null) continue;
                // BaseCapacity 0 marks an older save, so the saved Capacity becomes the base. For
                // example, 14 becomes the base, and Capacity is then rebuilt as 14 plus the bonus
                // for the saved upgrade level.
                if (location.BaseCapacity == 0) location.BaseCapacity = location.Capacity;
                location.Capacity = location.BaseCapacity + BrothelUpgrades.GetCapacityBonus(location.CapacityUpgradeLevel);

                // Each location syncs inside its own try so one bad list doesn't stop the rest.
                try { location.SyncAssignedEscorts(); }
                catch (Exception ex)
                {
                    BPLog.DebugWarn("[bigpimpin] SyncAfterLoad error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Pay to expand a brothel's escort capacity by one upgrade level.
        /// </summary>
        public static bool PurchaseCapacityUpgrade(string brothelId)
        {
            BrothelLocation location = GetLocationById(brothelId);
            if (location == null) return false;
            if (location.CapacityUpgradeLevel >= BrothelUpgrades.MaxLevel) return false;

            int cost = BrothelUpgrades.GetUpgradeCost(location.CapacityUpgradeLevel);
            // Payment happens before the level changes, so a non-positive cost or a failed
            // RemoveCash leaves the location untouched.
            if (cost <= 0) return false;
            if (!ClientSystem.RemoveCash(cost)) return false;

            location.CapacityUpgradeLevel++;
            location.Capacity = location.BaseCapacity + BrothelUpgrades.GetCapacityBonus(location.CapacityUpgradeLevel);

            BPLog.Debug($"[bigpimpin] Capacity upgrade: {location.Name} → Lv {location.CapacityUpgradeLevel} ({location.Capacity} slots)");
            return true;
        }
    }
}
