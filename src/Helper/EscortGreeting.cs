using System;
using System.Collections;
using MelonLoader;
using ScheduleOne.Economy;
using ScheduleOne.NPCs;
using UnityEngine;
using bigpimpin.Brothel;
using bigpimpin.NPC;
using S1API.Entities;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Short scripted pose after payment: the escort turns to face the customer, then either holds
    /// a pose or smokes for a few seconds (S1API <c>Smoking.Begin/End</c>). Cosmetic only.
    /// </summary>
    internal static class EscortGreeting
    {
        private const float DurationSeconds = 4.0f;
        private const float FaceTurnDurationSeconds = 0.8f;

        /// <summary>
        /// With no customer the escort does not turn. With no tier, the default tier's weights
        /// apply.
        /// </summary>
        public static void Play(bigpimpin.NPC.EscortSlotLease lease)
        {
            Play(lease, null, null);
        }

        /// <summary>
        /// Starts the greeting coroutine. <paramref name="customer"/> + <paramref name="tier"/> are
        /// optional: without a customer the escort does not turn; without a tier the default tier's
        /// variant weights decide whether she smokes.
        /// </summary>
        public static void Play(bigpimpin.NPC.EscortSlotLease lease, ScheduleOne.Economy.Customer customer, bigpimpin.Brothel.EscortTier? tier)
        {
            if (lease == null || lease.Released || lease.Slot == null)
            {
                BPLog.TraceWarn("greeting", "Play skipped: lease null/released/no slot");
                return;
            }
            string slotId = null;
            // A throwing or blank Slot.Id aborts the greeting.
            try { slotId = lease.Slot.Id; } catch { }
            if (string.IsNullOrWhiteSpace(slotId))
            {
                BPLog.TraceWarn("greeting", "Play skipped: empty slotId");
                return;
            }

            // A null tier becomes default(EscortTier), the enum member with value zero.
            EscortTier effectiveTier = tier.GetValueOrDefault();
            EscortIdleAnimation.IdleVariant variant = EscortIdleAnimation.PickRandomVariant(effectiveTier);
            // Only Smoke changes the sequence. Phone, Drink and Pose all play the plain facing
            // pose.
            bool useSmoking = variant == EscortIdleAnimation.IdleVariant.Smoke;
            BPLog.Trace("greeting",
                $"Play start slot='{slotId}' tier={effectiveTier} duration={DurationSeconds:0.0}s variant={variant}");

            try
            {
                MelonCoroutines.Start(PlayCoroutine(slotId, customer, useSmoking));
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("greeting", $"Play coroutine start failed slot='{slotId}': {ex.Message}");
            }
        }

        /// <summary>
        /// The escort is looked up by slotId at each facing step rather than held. The smoking path
        /// also totals 0.8 + 4.0 = 4.8s.
        /// </summary>
        private static IEnumerator PlayCoroutine(string slotId, ScheduleOne.Economy.Customer customer, bool useSmoking)
        {
            FaceCustomer(slotId, customer);
            yield return new WaitForSeconds(FaceTurnDurationSeconds);

            // Non-smoking pose: face the customer again midway so any rotation that happened while
            // waiting is corrected. Total: 0.8 + 2 + 2 = ~4.8s.
            if (!useSmoking)
            {
                yield return new WaitForSeconds(2.0f);
                FaceCustomer(slotId, customer);
                yield return new WaitForSeconds(2.0f);
                BPLog.Trace("greeting", $"non-smoking pose done slot='{slotId}'");
                yield break;
            }

            S1API.Entities.NPC apiNpc = null;
            try { apiNpc = S1API.Entities.NPC.Get(slotId); } catch { }
            if (apiNpc?.Smoking == null)
            {
                BPLog.TraceWarn("greeting", $"Smoking action not available slot='{slotId}' (S1API NPC or Smoking==null)");
                yield break;
            }

            // Leaves an existing smoke alone, so this greeting never ends a smoke it did not
            // start.
            if (apiNpc.Smoking.IsActive)
            {
                BPLog.Trace("greeting", $"Smoking already active slot='{slotId}' skipping");
                yield break;
            }

            bool started = false;
            try
            {
                apiNpc.Smoking.Begin();
                started = true;
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("greeting", $"Begin() failed slot='{slotId}': {ex.Message}");
            }

            // End() is only reached when Begin() returned without throwing.
            if (!started) yield break;

            BPLog.Trace(
                "greeting",
                $"Smoking Begin() OK slot='{slotId}' waiting {DurationSeconds:0.0}s");

            yield return new WaitForSeconds(DurationSeconds);

            try
            {
                apiNpc.Smoking.End();
                BPLog.Trace("greeting", $"Smoking End() OK slot='{slotId}'");
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("greeting", $"End() failed slot='{slotId}': {ex.Message}");
            }
        }

        /// <summary>
        /// Rotate the escort body to face the customer, ignoring height difference.
        /// </summary>
        private static void FaceCustomer(string slotId, Customer customer)
        {
            try
            {
                if (customer?.NPC?.transform == null) return;
                var escort = NPCManager.GetNPC(slotId);
                if (escort == null || escort.transform == null) return;

                Vector3 dir = customer.NPC.transform.position - escort.transform.position;
                // Flattening the height keeps the escort upright when the customer stands higher
                // or lower.
                dir.y = 0f;
                // Below 0.1 units apart the direction is degenerate, so the current rotation is
                // kept.
                if (dir.sqrMagnitude < 0.01f) return;

                escort.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
            }
            catch { /* best effort; pose still plays without facing */ }
        }
    }
}
