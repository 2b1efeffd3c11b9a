/*
 * Records when each escort, by id, last made a sale and answers whether its tier cooldown has
 * passed. The cooldown shrinks from the tier base toward a lower configured floor as a
 * MidnightSuites progress value rises. MarkSale stamps the current UTC time, and CanSellNow and
 * GetRemainingSeconds measure against that stamp.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Helper;
using bigpimpin.NPC;
using MelonLoader;

namespace bigpimpin.Brothel
{
    public static class EscortCooldownManager
    {
        /// <summary>
        /// Maps each escort id to the UTC ticks of its last sale; ids match ignoring case.
        /// </summary>
        private static readonly Dictionary<string, long> _lastSaleTicks =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public static double CooldownSeconds => ModConfig.GetCooldownSeconds(EscortTier.Street);

        public static double GetCooldownSeconds(EscortTier tier) =>
            ModConfig.GetCooldownSeconds(tier);

        /// <summary>
        /// With base 600, floor 120 and progress 0.5, the result is 600 - 480 * 0.5 = 360. The
        /// floor is clamped to the base so the reduction cannot lengthen the cooldown. Progress of
        /// 0 or less, or any exception, gives the base.
        /// </summary>
        public static double EffectiveCooldownSeconds(EscortTier tier)
        {
            double baseSec = ModConfig.GetCooldownSeconds(tier);
            try
            {
                float progress = EscortStockManager.GetCooldownReductionProgress(
                    EscortLocations.MidnightSuites, tier);
                if (progress <= 0f) return baseSec;
                double floor = ModConfig.GetSupaHoeCooldownSeconds(tier);
                if (floor > baseSec) floor = baseSec;
                return baseSec - (baseSec - floor) * progress;
            }
            catch { return baseSec; }
        }

        public static bool CanSellNow(EscortInstance escort)
        {
            // A null escort or an empty id is always allowed to sell.
            if (escort == null || string.IsNullOrEmpty(escort.Id)) return true;
            return CanSellNow(escort.Id, EffectiveCooldownSeconds(escort.Tier));
        }

        /// <summary>
        /// This id-only overload uses the Street cooldown without reduction.
        /// </summary>
        public static bool CanSellNow(string escortId) =>
            CanSellNow(escortId, GetCooldownSeconds(EscortTier.Street));

        private static bool CanSellNow(string escortId, double cooldownSeconds)
        {
            if (string.IsNullOrEmpty(escortId)) return true;
            long last;
            // No record, or a stored tick of 0 or less, counts as never sold.
            if (!_lastSaleTicks.TryGetValue(escortId, out last) || last <= 0)
                return true;

            try
            {
                // Ticks are read as UTC to match MarkSale; an invalid tick value throws and is
                // treated as sellable.
                DateTime lastTime = new DateTime(last, DateTimeKind.Utc);
                double elapsed = (DateTime.UtcNow - lastTime).TotalSeconds;
                return elapsed >= cooldownSeconds;
            }
            catch { return true; }
        }

        public static double GetRemainingSeconds(EscortInstance escort)
        {
            if (escort == null || string.IsNullOrEmpty(escort.Id)) return 0;
            long last;
            if (!_lastSaleTicks.TryGetValue(escort.Id, out last) || last <= 0)
                return 0;

            try
            {
                DateTime lastTime = new DateTime(last, DateTimeKind.Utc);
                double elapsed = (DateTime.UtcNow - lastTime).TotalSeconds;
                double remaining = EffectiveCooldownSeconds(escort.Tier) - elapsed;
                // Clamped at 0; e.g. a 360 s cooldown with 100 s elapsed leaves 260.
                return remaining > 0 ? remaining : 0;
            }
            catch { return 0; }
        }

        public static void MarkSale(EscortInstance escort)
        {
            if (escort == null || string.IsNullOrEmpty(escort.Id)) return;
            _lastSaleTicks[escort.Id] = DateTime.UtcNow.Ticks;
        }

        public static Dictionary<string, long> SnapshotForSave()
        {
            // Returns a copy, so changes to it leave the live map alone.
            return new Dictionary<string, long>(_lastSaleTicks, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces all entries; empty keys are dropped.
        /// </summary>
        public static void LoadFromSave(Dictionary<string, long> data)
        {
            _lastSaleTicks.Clear();
            if (data == null) return;
            foreach (var kv in data)
            {
                if (!string.IsNullOrEmpty(kv.Key))
                    _lastSaleTicks[kv.Key] = kv.Value;
            }
        }

        public static void ResetForNewGame()
        {
            _lastSaleTicks.Clear();
        }
    }
}
