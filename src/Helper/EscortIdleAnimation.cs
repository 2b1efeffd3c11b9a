/*
 * Keeps one idle animation per escort slot, starting and stopping it through the Smoking, Drinking
 * and ItemHolding actions of the S1API NPC looked up by slot id. A variant is chosen by tier
 * weights or by point-of-interest type, and the shared _active map records which variant actually
 * started so End knows which action to stop. BeginRandom and BeginForPoi End the previous variant
 * before starting a new one. Failures are logged and swallowed, and when an action cannot start,
 * Begin falls back toward a plain pose.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using S1API.Entities;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Backend for "escort hangs out between dates" idle poses. Knows how to Begin/End each variant
    /// per slot and tracks which one is active.
    /// </summary>
    internal static class EscortIdleAnimation
    {
        /// <summary>
        /// Pose needs no NPC action; each of the other three maps to one S1API action, with Phone
        /// using ItemHolding.
        /// </summary>
        public enum IdleVariant
        {
            Pose,
            Smoke,
            Drink,
            Phone
        }

        private static readonly Random _rng = new Random();
        /// <summary>
        /// Slot id to the variant that really started, which after a fallback can differ from the
        /// one requested; a slot absent here has nothing to stop.
        /// </summary>
        private static readonly Dictionary<string, IdleVariant> _active = new Dictionary<string, IdleVariant>(StringComparer.Ordinal);

        /// <summary>
        /// Weighted by tier: Street and Madam mostly smoke, Executive and Presidential mostly use
        /// the phone; otherwise a plain pose.
        /// </summary>
        public static IdleVariant PickRandomVariant(EscortTier? tier)
        {
            // roll is 0..99, so "roll < 70" is a 70% chance; a roll of 72 gives Phone for
            // Executive (72 < 75) but Pose for Street.
            int roll = _rng.Next(0, 100);
            // A null tier becomes the enum's zero value and is switched on like any other; values
            // outside the four named tiers get a 50/50 smoke-or-pose split.
            switch (tier.GetValueOrDefault())
            {
                case EscortTier.Street:       return roll < 70 ? IdleVariant.Smoke : IdleVariant.Pose;
                case EscortTier.Madam:        return roll < 50 ? IdleVariant.Smoke : IdleVariant.Pose;
                case EscortTier.Executive:    return roll < 75 ? IdleVariant.Phone : IdleVariant.Pose;
                case EscortTier.Presidential: return roll < 90 ? IdleVariant.Phone : IdleVariant.Pose;
                default:                      return roll < 50 ? IdleVariant.Smoke : IdleVariant.Pose;
            }
        }

        public static void BeginRandom(string slotId, EscortTier? tier)
        {
            if (string.IsNullOrWhiteSpace(slotId)) return;
            // Stops the previous variant first so its S1API action is not left running under the
            // new one.
            End(slotId);
            Begin(slotId, PickRandomVariant(tier));
        }

        public static void BeginForPoi(string slotId, EscortPOIType poiType, EscortTier? tier)
        {
            if (string.IsNullOrWhiteSpace(slotId)) return;
            IdleVariant v;
            // The point-of-interest type overrides the tier: ATM means phone, property-crime and
            // RU18 patron spots mean drinking; tier only matters for the remaining types.
            switch (poiType)
            {
                case EscortPOIType.ATM:
                    v = IdleVariant.Phone;
                    break;
                case EscortPOIType.PropertyCrime:
                case EscortPOIType.RU18Patron:
                    v = IdleVariant.Drink;
                    break;
                default:
                    v = PickRandomVariant(tier);
                    break;
            }
            End(slotId);
            Begin(slotId, v);
        }

        public static void Begin(string slotId, IdleVariant variant)
        {
            if (string.IsNullOrWhiteSpace(slotId)) return;
            try
            {
                switch (variant)
                {
                    case IdleVariant.Smoke:
                        // A smoke that fails to start leaves no entry, so IsActive reports false
                        // for that slot afterwards.
                        if (TryBeginSmoke(slotId)) _active[slotId] = IdleVariant.Smoke;
                        break;
                    case IdleVariant.Pose:
                        _active[slotId] = IdleVariant.Pose;
                        break;
                    case IdleVariant.Drink:
                        // Drink falls back to smoke and then to a plain pose, so a Drink request
                        // always records some variant.
                        if (TryBeginDrink(slotId)) _active[slotId] = IdleVariant.Drink;
                        else if (TryBeginSmoke(slotId)) _active[slotId] = IdleVariant.Smoke;
                        else _active[slotId] = IdleVariant.Pose;
                        break;
                    case IdleVariant.Phone:
                        // Phone falls back straight to a plain pose.
                        if (TryBeginPhone(slotId)) _active[slotId] = IdleVariant.Phone;
                        else _active[slotId] = IdleVariant.Pose;
                        break;
                }
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("idle", $"Begin failed slot='{slotId}' variant={variant}: {ex.Message}");
            }
        }

        public static void End(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId)) return;
            try
            {
                // The entry is removed before the action is stopped, so even if stopping throws
                // the slot is no longer tracked.
                if (!_active.TryGetValue(slotId, out IdleVariant prev)) return;
                _active.Remove(slotId);
                switch (prev)
                {
                    case IdleVariant.Smoke: TryEndSmoke(slotId); break;
                    case IdleVariant.Drink: TryEndDrink(slotId); break;
                    case IdleVariant.Phone: TryEndPhone(slotId); break;
                    case IdleVariant.Pose: /* nothing to clean up */ break;
                }
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("idle", $"End failed slot='{slotId}': {ex.Message}");
            }
        }

        /// <summary>
        /// True for any tracked variant, including Pose, which runs no NPC action.
        /// </summary>
        public static bool IsActive(string slotId) =>
            !string.IsNullOrWhiteSpace(slotId) && _active.ContainsKey(slotId);

        // ------------------------------------------------------------------
        // Per-variant Begin/End via the Smoking, Drinking and ItemHolding
        // actions of S1API.Entities.NPC. The phone variant uses ItemHolding.
        // ------------------------------------------------------------------

        private static bool TryBeginSmoke(string slotId)
        {
            try
            {
                var apiNpc = S1API.Entities.NPC.Get(slotId);
                if (apiNpc?.Smoking == null) return false;
                // Success is reported once Begin returns without throwing; unlike drink and phone,
                // IsActive is not read back afterwards.
                if (apiNpc.Smoking.IsActive) return true; // already running — treat as success
                apiNpc.Smoking.Begin();
                return true;
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("idle", $"smoke begin failed slot='{slotId}': {ex.Message}");
                // A false result sends a Drink request on to the plain pose, while a direct Smoke
                // request records nothing.
                return false;
            }
        }

        private static void TryEndSmoke(string slotId)
        {
            try
            {
                var apiNpc = S1API.Entities.NPC.Get(slotId);
                if (apiNpc?.Smoking == null) return;
                // End is only called on an action that is currently running.
                if (!apiNpc.Smoking.IsActive) return;
                apiNpc.Smoking.End();
            }
            catch (Exception ex) { BPLog.TraceWarn("idle", $"smoke end failed slot='{slotId}': {ex.Message}"); }
        }

        private static bool TryBeginDrink(string slotId)
        {
            try
            {
                var apiNpc = S1API.Entities.NPC.Get(slotId);
                if (apiNpc?.Drinking == null) return false;
                if (apiNpc.Drinking.IsActive) return true;
                apiNpc.Drinking.Begin();
                // If the action did not start, report failure so the caller can pick a different variant.
                return apiNpc.Drinking.IsActive;
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("idle", $"drink begin failed slot='{slotId}': {ex.Message}");
                return false;
            }
        }

        private static void TryEndDrink(string slotId)
        {
            try
            {
                var apiNpc = S1API.Entities.NPC.Get(slotId);
                if (apiNpc?.Drinking == null) return;
                if (!apiNpc.Drinking.IsActive) return;
                apiNpc.Drinking.End();
            }
            catch (Exception ex) { BPLog.TraceWarn("idle", $"drink end failed slot='{slotId}': {ex.Message}"); }
        }

        private static bool TryBeginPhone(string slotId)
        {
            try
            {
                var apiNpc = S1API.Entities.NPC.Get(slotId);
                // A missing NPC or ItemHolding action returns false, which makes Begin record Pose
                // instead of Phone.
                if (apiNpc?.ItemHolding == null) return false;
                if (apiNpc.ItemHolding.IsActive) return true;
                apiNpc.ItemHolding.Begin();
                // If the action did not start, report failure so the caller can pick a different variant.
                return apiNpc.ItemHolding.IsActive;
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("idle", $"phone begin failed slot='{slotId}': {ex.Message}");
                return false;
            }
        }

        private static void TryEndPhone(string slotId)
        {
            try
            {
                var apiNpc = S1API.Entities.NPC.Get(slotId);
                if (apiNpc?.ItemHolding == null) return;
                if (!apiNpc.ItemHolding.IsActive) return;
                apiNpc.ItemHolding.End();
            }
            catch (Exception ex) { BPLog.TraceWarn("idle", $"phone end failed slot='{slotId}': {ex.Message}"); }
        }
    }
}
