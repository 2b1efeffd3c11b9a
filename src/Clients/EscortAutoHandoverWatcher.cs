/*
 * Runs a host-side check about once per second that completes escort contracts when the customer
 * reaches the delivery stand point. Update counts down a timer and calls Tick. Tick walks the
 * unlocked customers and keeps those whose current contract holds an escort product and who are
 * awaiting delivery. It then measures their horizontal distance to the stand point. A hit pays out
 * through DailyPayoutManager, runs the no-cash handover and records the contract's hash code so it
 * is not handed over twice. Tiers with customer-home routing also need their escort's slot near
 * the stand point, which IsAssignedEscortAtDeliveryPoint checks.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.NPC;
using bigpimpin.Patches;
using bigpimpin.World;
using ScheduleOne.Economy;
using UnityEngine;

namespace bigpimpin.Clients
{
    internal static class EscortAutoHandoverWatcher
    {
        /// <summary>
        /// Seconds between ticks. Update sets _timer back to this value instead of adding it, so a
        /// long frame never queues several ticks, and Tick runs at most once per Update call.
        /// </summary>
        private const float TickInterval = 1f;
        /// <summary>
        /// Horizontal distance in metres, used for both the customer and the escort slot. The
        /// checks compare squared distances against 2 * 2 = 4.
        /// </summary>
        private const float ArrivalRadius = 2f;

        private static float _timer;
        /// <summary>
        /// Realtime (realtimeSinceStartup) before which no 'awaiting escort' trace is written. It
        /// is shared by all customers, so there is at most one such trace every 3 s.
        /// </summary>
        private static float _nextAwaitLog;
        /// <summary>
        /// Hash codes of contracts already traced as sleep-suppressed, so that trace appears once
        /// per contract while it waits.
        /// </summary>
        private static readonly HashSet<int> _loggedAwaitEscort = new HashSet<int>();
        /// <summary>
        /// Hash codes of contracts already handed over, which Tick skips. A hash code of 0 is never
        /// stored, so such contracts get no repeat guard.
        /// </summary>
        private static readonly HashSet<int> _processedContracts = new HashSet<int>();

        /// <summary>
        /// Each clear sits in its own try, so a failure in one does not skip the others. Setting
        /// _timer to 0 makes the next Update tick at once.
        /// </summary>
        public static void ResetForSceneReload()
        {
            try { _processedContracts.Clear(); } catch { }
            try { _loggedAwaitEscort.Clear(); } catch { }
            try { BrothelDoorHelper.ResetForNewGame(); } catch { }
            _timer = 0f;
        }

        public static void Update(float deltaTime)
        {
            _timer -= deltaTime;
            if (_timer > 0f) return;
            _timer = TickInterval;

            try { Tick(); }
            catch (Exception) { /* never let a tick exception kill the watcher */ }
        }

        private static void Tick()
        {
            // Only the host drives handovers, and nothing runs while EscortContractService holds
            // no customer-to-escort mapping.
            if (!NetworkHelper.IsHost) return;
            if (!EscortContractService.HasActiveEscortContracts()) return;

            List<Customer> customers = Customer.UnlockedCustomers;
            if (customers == null || customers.Count == 0) return;

            for (int i = 0; i < customers.Count; i++)
            {
                Customer customer;
                // Each game property read is wrapped, so one failing customer is skipped instead
                // of ending the whole loop.
                try { customer = customers[i]; }
                catch { continue; }
                if (customer == null) continue;

                ScheduleOne.Quests.Contract contract = null;
                try { contract = customer.CurrentContract; } catch { }
                if (contract == null) continue;
                if (!EscortContractPatches.ContainsEscortProductPublic(contract.ProductList)) continue;

                bool awaiting = false;
                try { awaiting = customer.IsAwaitingDelivery; } catch { }
                if (!awaiting) continue;

                int hashCode;
                try { hashCode = contract.GetHashCode(); } catch { hashCode = 0; }
                if (hashCode != 0 && _processedContracts.Contains(hashCode)) continue;

                ScheduleOne.NPCs.NPC gameNpc = null;
                try { gameNpc = customer.NPC; } catch { }
                if (gameNpc == null || gameNpc.transform == null) continue;

                string locationId = EscortLocations.GetLocationIdForRegion(gameNpc.Region);
                Vector3 standPos;
                // The contract's own delivery position wins. Otherwise the stand point of the
                // delivery location mapped from the customer's region is used, and a customer with
                // neither is skipped this tick.
                if (EscortContractPatches.TryResolveContractDeliveryPosition(contract, customer, out Vector3 contractStand))
                {
                    standPos = contractStand;
                }
                else
                {
                    DeliveryLocation deliveryLocation = BrothelDeliveryLocations.GetInstance(locationId);
                    if (deliveryLocation == null || deliveryLocation.CustomerStandPoint == null) continue;
                    standPos = deliveryLocation.CustomerStandPoint.position;
                }

                // Only x and z count, so a height difference does not block arrival. Example: dx
                // 1.5 and dz 1.2 give 2.25 + 1.44 = 3.69, which is within 4, so it is a hit.
                Vector3 customerPos = gameNpc.transform.position;
                float dx = customerPos.x - standPos.x;
                float dz = customerPos.z - standPos.z;
                float distSq = (dx * dx) + (dz * dz);
                if (distSq > ArrivalRadius * ArrivalRadius) continue;

                EscortContractPatches.TryGetContractTierExternal(contract, out EscortTier contractTier);

                // A sleeping tier is skipped without marking the contract processed, so the
                // handover can happen on a later tick.
                if (EscortSleepSchedule.IsSleeping(contractTier))
                {
                    if (hashCode != 0 && _loggedAwaitEscort.Add(hashCode))
                    {
                        BPLog.Trace("radius", $"sleep-suppress handover tier={contractTier} customer='{gameNpc.FullName}' (escort schlaeft bis wakeHour)");
                    }
                    continue;
                }

                // For tiers routed to the customer's home, the customer's arrival alone is not
                // enough: the escort slot for the mapped escort's tier must also be within the
                // radius.
                if (EscortContractPatches.UsesCustomerHomeRoutingExternal(contractTier))
                {
                    if (!IsAssignedEscortAtDeliveryPoint(customer, standPos, out string awaitReason))
                    {
                        float nowAwait = UnityEngine.Time.realtimeSinceStartup;
                        if (nowAwait >= _nextAwaitLog)
                        {
                            _nextAwaitLog = nowAwait + 3f;
                            BPLog.Trace("radius", $"awaiting escort arrival tier={contractTier} customer='{gameNpc.FullName}' stand={standPos} customer={customerPos} dist={Math.Sqrt(distSq):0.00}m reason={awaitReason}");
                        }
                        continue;
                    }
                }

                BPLog.Trace("radius", $"arrival hit customer='{gameNpc.FullName}' loc='{locationId}' stand={standPos} dist={Math.Sqrt(distSq):0.00}m radius={ArrivalRadius:0.0}m -> handover");

                // Payment is rounded to whole units and dispatched before the handover. A zero or
                // unreadable payment dispatches nothing.
                int payment = 0;
                try { payment = (int)Math.Round(contract.Payment); } catch { }
                if (payment > 0)
                {
                    EscortTier payoutTier = EscortTier.Street;
                    EscortContractPatches.TryGetContractTierExternal(contract, out payoutTier);
                    DailyPayoutManager.DispatchPayout(payment, $"auto-{locationId}", payoutTier);
                }

                // A handover exception is only traced. The contract is still recorded below, so
                // the payout is not dispatched again on the next tick.
                try { EscortContractPatches.RunEscortHandoverNoCash(contract, customer); }
                catch (Exception ex) { BPLog.TraceWarn("handover", $"RunEscortHandoverNoCash exception customer='{gameNpc.FullName}' loc='{locationId}': {ex.Message}"); }

                if (hashCode != 0) _processedContracts.Add(hashCode);
            }
        }

        /// <summary>
        /// Looks up the escort that EscortContractService mapped to this customer and checks
        /// whether a slot of that escort's tier stands within ArrivalRadius of standPos. The first
        /// slot whose InitialTier matches, which is registered and whose position can be read
        /// decides the result. The reason string explains a false result for the await trace.
        /// </summary>
        private static bool IsAssignedEscortAtDeliveryPoint(Customer customer, Vector3 standPos, out string reason)
        {
            reason = "unknown";
            try
            {
                string customerNpcId = null;
                try { customerNpcId = customer?.NPC?.ID; }
                catch { }

                if (string.IsNullOrEmpty(customerNpcId))
                {
                    reason = "no-customer-id";
                    return false;
                }

                EscortInstance contractEscort = EscortContractService.GetEscortForCustomer(customerNpcId);
                if (contractEscort == null)
                {
                    reason = "no-escort-mapping";
                    return false;
                }

                IReadOnlyList<EscortSlotBase> slots = EscortNPCRegistry.AllSlots;
                if (slots == null) { reason = "no-slots"; return false; }

                for (int i = 0; i < slots.Count; i++)
                {
                    EscortSlotBase slot = slots[i];
                    if (slot == null) continue;
                    if (!slot.InitialTier.HasValue) continue;
                    if (slot.InitialTier.Value != contractEscort.Tier) continue;
                    if (!slot.IsRegistered()) continue;

                    if (!slot.TryGetPosition(out Vector3 slotPos)) continue;

                    float dx = slotPos.x - standPos.x;
                    float dz = slotPos.z - standPos.z;
                    float distSq = (dx * dx) + (dz * dz);

                    bool hit = distSq <= ArrivalRadius * ArrivalRadius;
                    reason = hit
                        ? "ok"
                        : $"slot-too-far slot={slotPos} dist={Math.Sqrt(distSq):0.00}m";
                    return hit;
                }

                reason = $"no-registered-slot tier={contractEscort.Tier}";
                return false;
            }
            catch (Exception ex)
            {
                reason = $"exception:{ex.Message}";
                return false;
            }
        }
    }
}
