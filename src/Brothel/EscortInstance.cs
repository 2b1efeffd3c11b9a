/*
 * Holds one escort's roster data: a generated id, a name, a tier, two income factors and the
 * assignment state. GetIncomeMultiplier combines the tier's base factor from EscortTierHelper with
 * both factors.
 */
using System;

namespace bigpimpin.Brothel
{
    /// <summary>
    /// Safe data class for escort roster - contains ONLY primitive types.
    /// </summary>
    [Serializable]
    public class EscortInstance
    {
        public string Id;
        public string Name;
        public EscortTier Tier;
        public float Loyalty;       // Affects income (0.0-1.0)
        public float Efficiency;    // Affects income (0.0-1.0)
        public bool Assigned;       // Is this escort working?
        public string AssignedBrothelId;

        public EscortInstance()
        {
            // Each constructor call generates a new Guid string, so every new instance gets its
            // own Id.
            Id = Guid.NewGuid().ToString();
            Name = "Unknown";
            Tier = EscortTier.Street;
            Loyalty = 1.0f;
            Efficiency = 1.0f;
            Assigned = false;
            // An empty string, not null, marks that no brothel is assigned.
            AssignedBrothelId = string.Empty;
        }

        public EscortInstance(string name, EscortTier tier)
        {
            Id = Guid.NewGuid().ToString();
            Name = name;
            Tier = tier;
            Loyalty = 1.0f;
            Efficiency = 1.0f;
            Assigned = false;
            AssignedBrothelId = string.Empty;
        }

        public float GetIncomeMultiplier()
        {
            // Example: Madam (1.5) with Efficiency 0.8 and Loyalty 0.5 gives 1.5 * 0.8 * 0.5 =
            // 0.6. At the default factors of 1.0 the result equals the tier factor.
            return EscortTierHelper.GetIncomeMultiplier(Tier) * Efficiency * Loyalty;
        }
    }
}
