/*
 * Maps each EscortTier to an income multiplier, a recruitment cost and a display name, and rolls a
 * weighted random tier. Any tier value outside the four cases falls back to the Street values:
 * 1.0, 2000 and "Street".
 */
using System;
using MelonLoader;

namespace bigpimpin.Brothel
{
    /// <summary>
    /// Income multipliers, recruitment costs, random rolls and display names
    /// for the 4 escort tiers.
    /// </summary>
    public static class EscortTierHelper
    {
        public static float GetIncomeMultiplier(EscortTier tier)
        {
            switch (tier)
            {
                case EscortTier.Street:       return 1.0f;
                case EscortTier.Madam:        return 1.5f;
                case EscortTier.Executive:    return 2.5f;
                case EscortTier.Presidential: return 4.0f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Costs rise by 1000 per tier, from 2000 for Street to 5000 for Presidential.
        /// </summary>
        public static int GetRecruitmentCost(EscortTier tier)
        {
            switch (tier)
            {
                case EscortTier.Street:       return 2000;
                case EscortTier.Madam:        return 3000;
                case EscortTier.Executive:    return 4000;
                case EscortTier.Presidential: return 5000;
                default: return 2000;
            }
        }

        public static EscortTier GetRandomTier(System.Random rng)
        {
            // Next(0, 100) returns 0 to 99, so the thresholds give Street 60% (0–59), Madam 25%
            // (60–84), Executive 12% (85–96) and Presidential 3% (97–99).
            int roll = rng.Next(0, 100);
            if (roll < 60) return EscortTier.Street;
            if (roll < 85) return EscortTier.Madam;
            if (roll < 97) return EscortTier.Executive;
            return EscortTier.Presidential;
        }

        public static string GetDisplayName(EscortTier tier)
        {
            switch (tier)
            {
                case EscortTier.Street:       return "Street";
                case EscortTier.Madam:        return "Madam";
                case EscortTier.Executive:    return "Executive";
                case EscortTier.Presidential: return "Presidential";
                default:                      return "Street";
            }
        }
    }
}
