/*
 * Sets escort-service prices by tier and simulates a customer haggle. It draws a random budget
 * around the tier's base price, computes a deal chance that falls as the asking price rises
 * against that budget, and rolls against that chance. One shared Random drives both the budget and
 * the roll.
 */
using System;
using bigpimpin.Brothel;

namespace bigpimpin.Economy
{
    public static class EscortProduct
    {
        public const string ProductID = "escort_service";
        public const string ProductName = "Escort Service";

        public static int GetBasePrice(EscortTier tier)
        {
            switch (tier)
            {
                case EscortTier.Street: return 80;
                case EscortTier.Madam: return 150;
                case EscortTier.Executive: return 300;
                case EscortTier.Presidential: return 600;
                // Unknown tiers are priced like Street.
                default: return 80;
            }
        }

        public static int GetMinPrice(EscortTier tier)
        {
            // Integer halves and doubles of the base: Madam at 150 gives a range of 75 to 300.
            return GetBasePrice(tier) / 2;
        }

        public static int GetMaxPrice(EscortTier tier)
        {
            return GetBasePrice(tier) * 2;
        }

        /// <summary>
        /// Customer budget = tier base × random(0.7–1.4).
        /// </summary>
        public static int GenerateCustomerBudget(EscortTier tier)
        {
            int basePrice = GetBasePrice(tier);
            // The multiplier lies in [0.7, 1.4) and the product is truncated, so Madam budgets run
            // from 105 up to just under 210.
            float budgetMult = 0.7f + (float)_rng.NextDouble() * (1.4f - 0.7f);
            return (int)(basePrice * budgetMult);
        }

        /// <summary>
        /// Deal success probability: 1 − (asking / budget − 0.5), clamped to 0.05–0.95.
        /// </summary>
        public static float CalculateDealProbability(int askingPrice, int customerBudget)
        {
            if (customerBudget <= 0) return 0f;

            float ratio = (float)askingPrice / customerBudget;

            // Asking half the budget gives 1.0, clamped to 0.95; asking the full budget gives 0.5;
            // asking double gives −0.5, clamped to 0.05.
            float probability = 1f - (ratio - 0.5f);

            return Math.Max(0.05f, Math.Min(0.95f, probability));
        }

        /// <summary>
        /// Random roll against the given deal probability.
        /// </summary>
        public static bool RollDealSuccess(float probability)
        {
            // NextDouble is below 1, so a probability of 1 or more always succeeds, and 0 succeeds
            // only on an exact 0 roll.
            return (float)_rng.NextDouble() <= probability;
        }

        public static int CalculateEffectivePrice(int basePrice, EscortInstance escort)
        {
            if (escort == null)
                return basePrice;

            float multiplier = escort.GetIncomeMultiplier();
            // Scaled by the escort's multiplier and truncated toward zero; a null escort gets the
            // base price unchanged.
            return (int)(basePrice * multiplier);
        }

        private static readonly Random _rng = new Random();
    }
}
