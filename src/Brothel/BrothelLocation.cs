/*
 * Holds one brothel's slot data and the ids of the escorts assigned to it. Every assign, remove
 * and resync keeps each escort's Assigned flag and AssignedBrothelId in step with that id list.
 * Escorts are stored by id and looked up through EscortManager whenever income or sync needs them,
 * so ids that no longer resolve are skipped rather than causing a failure.
 */
using System;
using System.Collections.Generic;

namespace bigpimpin.Brothel
{
    [Serializable]
    public class BrothelLocation
    {
        public string Id;
        public string Name;
        public int Capacity;
        public float BaseRate;

        // Pre-upgrade slot count. 0 in older saves; BrothelManager.SyncAfterLoad
        // fills it from Capacity.
        public int BaseCapacity;

        // 0..3 — number of capacity expansions purchased. Effective Capacity = BaseCapacity + GetCapacityBonus.
        public int CapacityUpgradeLevel;

        public List<string> AssignedEscortIds = new List<string>();

        /// <summary>
        /// New locations start with BaseCapacity equal to capacity and no upgrades, so Capacity and
        /// BaseCapacity only diverge once an upgrade level is bought or applied on load.
        /// </summary>
        public BrothelLocation(string id, string name, int capacity, float baseRate)
        {
            Id = id;
            Name = name;
            Capacity = capacity;
            BaseCapacity = capacity;
            BaseRate = baseRate;
            CapacityUpgradeLevel = 0;
        }

        public int GetAssignedCount()
        {
            if (AssignedEscortIds == null) return 0;
            return AssignedEscortIds.Count;
        }

        public bool AssignEscort(EscortInstance escort)
        {
            if (escort == null) return false;
            if (AssignedEscortIds == null) AssignedEscortIds = new List<string>();
            // Refuses once the list already holds Capacity ids; with Capacity 14 the fifteenth
            // assign returns false and leaves the escort untouched.
            if (!(AssignedEscortIds.Count < Capacity)) return false;
            // A repeat assign of the same escort returns false, so this method adds an id at most
            // once.
            if (AssignedEscortIds.Contains(escort.Id)) return false;

            AssignedEscortIds.Add(escort.Id);
            escort.Assigned = true;
            escort.AssignedBrothelId = this.Id;
            return true;
        }

        public bool RemoveEscort(EscortInstance escort)
        {
            if (escort == null) return false;
            if (AssignedEscortIds == null) return false;
            if (!AssignedEscortIds.Contains(escort.Id)) return false;

            AssignedEscortIds.Remove(escort.Id);
            escort.Assigned = false;
            escort.AssignedBrothelId = null;
            return true;
        }

        public float CalculateIncome()
        {
            if (AssignedEscortIds == null) return 0f;
            if (AssignedEscortIds.Count == 0) return 0f;

            float totalMultiplier = 0f;
            int validEscortCount = 0;

            foreach (string escortId in AssignedEscortIds)
            {
                EscortInstance escort = EscortManager.GetEscortById(escortId);
                if (escort == null) continue;

                totalMultiplier += EscortTierHelper.GetIncomeMultiplier(escort.Tier);
                validEscortCount++;
            }

            if (validEscortCount == 0) return 0f;

            // Count times the average equals BaseRate times the sum of the multipliers. For
            // example, BaseRate 40 with multipliers 1.0 and 1.5 gives an average of 1.25, and 40 ×
            // 2 × 1.25 = 100. Ids that don't resolve count toward neither total.
            float averageMultiplier = totalMultiplier / validEscortCount;
            return BaseRate * validEscortCount * averageMultiplier;
        }

        /// <summary>
        /// Rebuilds the id list with only the ids EscortManager still resolves, and re-stamps each
        /// found escort as assigned to this location so the escort-side fields match the list
        /// again.
        /// </summary>
        public void SyncAssignedEscorts()
        {
            if (AssignedEscortIds == null) return;

            List<string> validIds = new List<string>();
            foreach (string escortId in AssignedEscortIds)
            {
                EscortInstance escort = EscortManager.GetEscortById(escortId);
                if (escort == null) continue;

                escort.Assigned = true;
                escort.AssignedBrothelId = this.Id;
                validIds.Add(escortId);
            }

            AssignedEscortIds = validIds;
        }
    }
}
