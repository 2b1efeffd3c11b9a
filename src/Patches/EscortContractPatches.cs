using System;
using System.Collections;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Clients;
using bigpimpin.Helper;
using bigpimpin.NPC;
using bigpimpin.Products;
using bigpimpin.World;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Doors;
using ScheduleOne.Dialogue;
using ScheduleOne.AvatarFramework.Animation;
using ScheduleOne.Economy;
using ScheduleOne.ItemFramework;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Actions;
using ScheduleOne.NPCs.Behaviour;
using ScheduleOne.NPCs.Schedules;
using ScheduleOne.Product;
using ScheduleOne.Quests;
using ScheduleOne.UI.Handover;
using UnityEngine;

namespace bigpimpin.Patches;

using NPC = ScheduleOne.NPCs.NPC;

/// <summary>
/// Service-layer hooks routing BigPimpin escort contracts through our own NPC pool instead of
/// the vanilla dealer flow. Escort contracts offered to dealers that can't serve the date
/// product are blocked, and the vanilla handover screen is replaced by our own handover.
/// </summary>
internal static class EscortContractPatches
{
    private static bool _loggedDealerBlock;
    private static bool _loggedLocationPatch;
    private static bool _loggedNotifySuppressed;
    private static bool _loggedPreemptiveWalkFailed;
    private static bool _loggedReactionSwallow;
    private static bool _loggedAutoAcceptFailed;
    private static int _pairCleanupId;
    private const float BrothelCentricEscortRadius = 1.2f;
    private const float CustomerHomeEscortRadius = 1.6f;
    private const float SUPPRESSED_CUSTOMER_TIMEOUT = 360f;
    private static float _watchdogTimer;

    private static readonly Dictionary<string, DynamicDeliveryTarget> _dynamicDeliveryTargets =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<int, PreemptiveWalkState> _preemptiveWalkLeases = new();

    private sealed class DynamicDeliveryTarget
    {
        public string Guid;
        public DeliveryLocation Location;
    }

    // Tracks escorts that are currently walking out post-handover. Keyed by escort.Id so a new
    // customer's preemptive walk can find the still-leased NPC instead of creating a new one.
    private static readonly Dictionary<string, EscortSlotLease> _escortInPostHandoverWalk =
        new(StringComparer.Ordinal);

    // Set of leases whose post-handover walk was cancelled-and-handed-to-followup. The
    // originator coroutine checks this set after wait and skips its own ReleaseLease call.
    private static readonly HashSet<EscortSlotLease> _leasesHandedToFollowup = new();

    // Defensive: dedupe in-flight handovers so we don't fire our payout/cleanup more than once
    // for the same contract.
    private static readonly HashSet<int> _handledContracts = new();

    private static readonly Dictionary<int, SuppressedCustomer> _suppressedCustomers = new();
    private static bool _loggedCounterOfferEnabled;
    private static bool _loggedRenderMessageSwallow;

    private sealed class PreemptiveWalkState
    {
        public EscortSlotLease Lease;
        public Vector3 MobileTarget;
        public EscortInstance Escort;
    }

    /// <summary>
    /// Called from several offer and accept hooks. Repeated calls keep the same location GUID and
    /// only fill empty fields, so calling it more than once is harmless.
    /// </summary>
    internal static void PrepareEscortContract(ContractInfo info, Customer customer = null)
    {
        ForcePimpDoorLocation(info, customer);
        EnsureEscortContractShape(info);

        // Idempotent — first call after scene load creates all showroom DeliveryLocations across the map.
        try
        {
            EscortNPCRegistry.EnsureAll();
        }
        catch
        {
            // Will retry on next lazy NPC spawn.
        }
    }

    private static bool ContainsEscortProduct(ContractInfo info)
    {
        try
        {
            List<ProductList.Entry> entries = info?.Products?.entries;
            if (entries == null) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                ProductList.Entry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }

                if (EscortProductRegistry.TryResolveTier(entry.ProductID, out _)) return true;
            }
        }
        catch
        {
            // Defensive — never let escort detection crash vanilla quest logic
        }

        return false;
    }

    private static bool TryGetEscortProductId(ContractInfo info, out string productId)
    {
        productId = null;

        try
        {
            List<ProductList.Entry> entries = info?.Products?.entries;
            if (entries == null) return false;

            for (int i = 0; i < entries.Count; i++)
            {
                ProductList.Entry entry = entries[i];
                if (entry == null) continue;
                if (!EscortProductRegistry.TryResolveTier(entry.ProductID, out _)) continue;

                productId = entry.ProductID;
                return true;
            }
        }
        catch
        {
            // Defensive — never let dealer eligibility crash vanilla quest logic
        }

        return false;
    }

    private static bool IsBigPimpinEscortDealer(Dealer dealer, ContractInfo info)
    {
        if (dealer == null || !TryGetEscortProductId(info, out string productId)) return false;

        try
        {
            // Looks for the slot on the dealer, then in its children (inactive included), then in
            // its parents.
            EscortSlotBase slot = dealer.GetComponent<global::bigpimpin.NPC.EscortSlotBase>() ??
                                  dealer.GetComponentInChildren<global::bigpimpin.NPC.EscortSlotBase>(true) ??
                                  dealer.GetComponentInParent<global::bigpimpin.NPC.EscortSlotBase>();
            return slot != null && slot.CanDealDateProduct(productId);
        }
        catch
        {
            return false;
        }
    }

    private static bool ContainsEscortProduct(ProductList list)
    {
        try
        {
            List<ProductList.Entry> entries = list?.entries;
            if (entries == null) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                ProductList.Entry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }

                if (EscortProductRegistry.TryResolveTier(entry.ProductID, out _)) return true;
            }
        }
        catch
        {
        }

        return false;
    }

    internal static bool ContainsEscortProductPublic(ProductList list)
    {
        return ContainsEscortProduct(list);
    }

    private static bool IsEscortTierUnlocked(ContractInfo info)
    {
        // Defensive: if the product isn't an escort (or the lookup fails), allow the offer.
        // If we can't determine the tier, fail OPEN  do not block escort dates because of a lookup error.
        try
        {
            // Contracts without an escort product always pass.
            if (info == null || !ContainsEscortProduct(info)) return true;
            if (!TryGetContractTier(info, out EscortTier tier)) return true;
            return EscortDealerUnlocks.IsUnlocked(tier);
        }
        catch
        {
            return true;
        }
    }

    private static void ForcePimpDoorLocation(ContractInfo info, Customer customer)
    {
        if (info == null || !ContainsEscortProduct(info)) return;

        // Point the contract's delivery location at the brothel entrance for this customer's
        // region, or at a per-customer date target for tiers that meet the customer directly.
        string destinationLocationId = ResolveLocationIdForCustomer(customer);
        string locationGuid;
        DeliveryLocation loc;
        if (TryGetContractTier(info, out EscortTier routingTier) &&
            UsesCustomerHomeRouting(routingTier) &&
            TryGetOrCreateCustomerDeliveryTarget(customer, routingTier, out DynamicDeliveryTarget target))
        {
            locationGuid = target.Guid;
            loc = target.Location;
            destinationLocationId = destinationLocationId + ":" + routingTier;
        }
        else
        {
            BrothelDeliveryLocations.TryEnsureAll(); // idempotent
            locationGuid = BrothelDeliveryLocations.GetGuid(destinationLocationId);
            loc = BrothelDeliveryLocations.GetInstance(destinationLocationId);
        }

        if (string.IsNullOrWhiteSpace(locationGuid)) return;

        // Compared case-insensitively, so a GUID differing only in case is left as it is.
        bool alreadySet = string.Equals(info.DeliveryLocationGUID, locationGuid, StringComparison.OrdinalIgnoreCase);
        if (!alreadySet) info.DeliveryLocationGUID = locationGuid;

        // Also try to set the actual DeliveryLocation reference so vanilla reads .Position directly
        // instead of doing a GUID lookup that might miss.
        try
        {
            // Only filled when empty; an existing location reference is kept.
            if (loc != null && info.DeliveryLocation == null) info.DeliveryLocation = loc;
        }
        catch (Exception)
        {
        }

        if (!_loggedLocationPatch)
        {
            _loggedLocationPatch = true;
        }
    }

    internal static string ResolveLocationIdForCustomer(Customer customer)
    {
        try
        {
            NPC npc = customer?.NPC;
            // Default location for a missing customer or a failed region lookup.
            if (npc == null) return EscortLocations.MidnightSuites;

            return EscortLocations.GetLocationIdForRegion(npc.Region);
        }
        catch
        {
            return EscortLocations.MidnightSuites;
        }
    }

    /// <summary>
    /// Returns the tier of the first escort entry. On failure the out value is Street.
    /// </summary>
    private static bool TryGetContractTier(ContractInfo info, out EscortTier tier)
    {
        tier = EscortTier.Street;

        try
        {
            List<ProductList.Entry> entries = info?.Products?.entries;
            if (entries == null) return false;

            for (int i = 0; i < entries.Count; i++)
            {
                ProductList.Entry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }

                if (EscortProductRegistry.TryResolveTier(entry.ProductID, out tier)) return true;
            }
        }
        catch
        {
            // Defensive — never let tier resolution crash callers
        }

        return false;
    }

    /// <summary>
    /// Returns true iff the showroom has an escort of the tier this contract requires who is
    /// awake, in stock and off cooldown. Used at the two offer chokepoints (Customer.OfferContract
    /// and Customer.NotifyPlayerOfContract) to refuse the date when nobody can take it.
    ///
    /// Defensive — never throws. If we can't determine the tier or location, we return true
    /// so vanilla quest flow keeps working.
    /// </summary>
    private static bool IsEscortTierStocked(Customer customer, ContractInfo info)
    {
        try
        {
            if (info == null || !ContainsEscortProduct(info)) return true;
            if (!TryGetContractTier(info, out EscortTier tier)) return true;
            // Refusal order: tier asleep, out of stock at this location, then the showroom escort
            // on cooldown.
            if (EscortSleepSchedule.IsSleeping(tier)) return false;

            string locationId = ResolveLocationIdForCustomer(customer);
            if (!EscortStockManager.IsAvailable(locationId, tier)) return false;
            EscortInstance escort = ShowroomEscorts.Get(locationId, tier);
            if (!EscortCooldownManager.CanSellNow(escort)) return false;
            return true;
        }
        catch
        {
            return true;
        }
    }

    private static void EnsureEscortContractShape(ContractInfo info)
    {
        if (info == null || !ContainsEscortProduct(info)) return;

        try
        {
            info.Products ??= new ProductList();
            info.DeliveryWindow ??= new QuestWindowConfig
            {
                IsEnabled = false,
                WindowStartTime = 0,
                WindowEndTime = 0
            };

            // A non-positive expiry is replaced by 600.
            if (info.ExpiresAfter <= 0) info.ExpiresAfter = 600;
        }
        catch (Exception)
        {
            // Keep vanilla going if defensive contract normalization fails.
        }
    }

    internal static void RunEscortHandover(Contract contract, Customer customer)
    {
        RunEscortHandoverCore(contract, customer, suppressCashPayout: false);
    }

    internal static void RunEscortHandoverNoCash(Contract contract, Customer customer)
    {
        RunEscortHandoverCore(contract, customer, suppressCashPayout: true);
    }

    internal static bool TryGetContractTierExternal(Contract contract, out EscortTier tier)
    {
        return TryGetContractTier(contract, out tier);
    }

    internal static bool TryResolveContractDeliveryPosition(Contract contract, Customer customer, out Vector3 position)
    {
        position = Vector3.zero;

        try
        {
            // Customer-home tiers try the cached target, then create one, then fall back to the
            // location sale target.
            if (contract == null || !ContainsEscortProduct(contract.ProductList)) return false;
            if (!TryGetContractTier(contract, out EscortTier tier)) return false;

            if (UsesCustomerHomeRouting(tier))
            {
                if (customer?.NPC != null)
                {
                    string npcId = string.IsNullOrWhiteSpace(customer.NPC.ID)
                        ? customer.NPC.GetHashCode().ToString()
                        : customer.NPC.ID;
                    string key = npcId + ":" + tier;
                    if (_dynamicDeliveryTargets.TryGetValue(key, out DynamicDeliveryTarget target) &&
                        target?.Location != null &&
                        target.Location.CustomerStandPoint != null)
                    {
                        position = target.Location.CustomerStandPoint.position;
                        // Zero means not found.
                        return position != Vector3.zero;
                    }

                    if (TryGetOrCreateCustomerDeliveryTarget(customer, tier,
                            out DynamicDeliveryTarget createdTarget) &&
                        createdTarget?.Location != null &&
                        createdTarget.Location.CustomerStandPoint != null)
                    {
                        position = createdTarget.Location.CustomerStandPoint.position;
                        return position != Vector3.zero;
                    }
                }
            }

            string locationId = ResolveLocationIdForCustomer(customer);
            position = ResolveEscortSaleTarget(customer, tier, locationId);
            return position != Vector3.zero;
        }
        catch
        {
            position = Vector3.zero;
            return false;
        }
    }

    /// <summary>
    /// Shared core for the two handover patches. The only behavioural difference between them is
    /// whether the escort's own cash payout fires: the full variant dispatches it, the no-cash
    /// variant skips it. Everything else (sale bookkeeping, PP, blackmail, the status report,
    /// NPC choreography, cleanup) is shared.
    /// </summary>
    private static void RunEscortHandoverCore(Contract contract, Customer customer, bool suppressCashPayout)
    {
        if (contract == null) return;

        // Defensive idempotency: even if we somehow get re-entered for the same contract
        // instance, only fire handover logic once.
        int contractKey;
        try
        {
            contractKey = contract.GetHashCode();
        }
        catch
        {
            contractKey = 0;
        }

        // A hash of 0, which is also the value used when GetHashCode throws, skips the dedupe
        // entirely. Nothing in this class removes keys, so any other contract instance runs the
        // handover at most once for the life of the process.
        if (contractKey != 0 && !_handledContracts.Add(contractKey)) return;

        // Capture financial/payout state BEFORE the client's post-date choreography can clear the
        // contract and its product list.
        float contractPayment = 0f;
        try
        {
            contractPayment = contract.Payment;
        }
        catch
        {
            contractPayment = 0f;
        }

        try
        {
            string customerName = null;
            try
            {
                customerName = customer?.NPC?.FullName;
            }
            catch
            {
            }

            BPLog.Trace("handover", "RunEscortHandoverCore enter customer='" + customerName +
                                    "' payment=" + contractPayment.ToString("0") +
                                    " suppressCash=" + suppressCashPayout);
        }
        catch
        {
        }

        // Per-tier payout, through the payout method the settings choose.
        if (!suppressCashPayout &&
            contractPayment > 0f &&
            TryGetContractTier(contract, out EscortTier payoutTier))
        {
            DailyPayoutManager.DispatchPayout(
                (int)Math.Round(contractPayment),
                "handover",
                payoutTier);
            // Once the per-tier payout is dispatched the flag is forced on, so the later
            // CompleteVirtualEscortHandover finalizes with a payment of 0 and the fee is not paid
            suppressCashPayout = true;
        }

        // Capture escort + lease before the handover choreography starts. A preemptive walk
        // armed at contract acceptance already holds the escort the customer was shown.
        EscortInstance escort = null;
        EscortSlotLease lease = null;

        string handoverLocIdOuter = ResolveLocationIdForCustomer(customer);
        // If the tier can't be resolved the out value stays Street, a brothel tier, so the
        // handover takes the brothel-door path.
        TryGetContractTier(contract, out EscortTier handoverContractTier);
        bool usesMobileHandover = UsesCustomerHomeRouting(handoverContractTier);
        Vector3 handoverTargetPos = Vector3.zero;

        // A walk armed at acceptance, or handed over from the previous customer's walk-back, is
        // consumed here. When one exists its lease, target and escort are used as they are and the
        // walk setup below is skipped.
        bool hasPreemptiveWalk = TryConsumePreemptiveWalk(contract, out EscortSlotLease preemptLease,
            out Vector3 preemptTarget, out EscortInstance preemptEscort);
        if (hasPreemptiveWalk)
        {
            lease = preemptLease;
            handoverTargetPos = preemptTarget;
            escort = preemptEscort;
        }

        try
        {
            string customerNpcId = customer?.NPC?.ID;
            // Escort source order: the preemptive walk, then the customer's registered mapping,
            // then the showroom escort for the customer's location and tier.
            escort ??= EscortContractService.GetEscortForCustomer(customerNpcId);
            escort ??= PickEscortForContract(contract, customer);
            if (escort != null)
            {
                // This mapping is what TryFindFollowupCustomerFor and RefreshDeliveryLocationName
                // read. ClearEscortMapping removes it after cleanup.
                EscortContractService.RegisterEscortForCustomer(customerNpcId, escort);
            }

            if (escort != null && !hasPreemptiveWalk)
            {
                try
                {
                    Vector3 saleTarget = ResolveEscortSaleTarget(customer, handoverContractTier, handoverLocIdOuter);
                    Vector3 startPos = saleTarget;
                    Vector3 customerPos;
                    // startPos is only used by the brothel fallback spawn below, when there is no
                    // distinct approach point.
                    if (TryGetCustomerPosition(customer, out customerPos))
                        startPos = customerPos;
                    else if (EscortLocations.TryGetDefinition(handoverLocIdOuter, out LocationDisplayDefinition customerLocDef))
                        startPos = customerLocDef.DoorPosition;

                    if (usesMobileHandover)
                    {
                        handoverTargetPos = saleTarget;
                        // The display controller's sit-slot lease for the claimed escort.
                        lease = EscortLocationDisplayController.DetachLease(escort);
                        if (lease == null || lease.Released)
                        {
                            // Defensive: if the display lease isn't there for some reason, mint our own
                            // lease so dialogue + walk still work for the handover.
                            EscortLocationDisplayController.ReleaseEscort(escort);
                            Vector3 fallbackSpawn = ResolveMobileEscortStartPosition(handoverLocIdOuter, handoverContractTier);
                            lease = EscortNPCRegistry.ShowNear(escort, fallbackSpawn, saleTarget, handoverLocIdOuter);
                        }

                        StartMobileEscortWalk(lease, saleTarget);
                    }
                    else
                    {
                        handoverTargetPos = saleTarget;
                        // The display controller's sit-slot lease for the claimed escort.
                        lease = EscortLocationDisplayController.DetachLease(escort);
                        if (lease == null || lease.Released)
                        {
                            // Defensive: if the display lease isn't there for some reason, mint our own
                            // lease so dialogue + walk still work for the handover.
                            EscortLocationDisplayController.ReleaseEscort(escort);
                            Vector3 brothelOutside = Vector3.zero;
                            try { brothelOutside = BrothelDoorHelper.GetApproachPoint(); } catch { }
                            // With no approach point, or one equal to the target, the escort is
                            // shown at the sale target itself and no walk is started.
                            if (brothelOutside == Vector3.zero || brothelOutside == saleTarget)
                            {
                                lease = EscortNPCRegistry.ShowNear(escort, saleTarget, startPos, handoverLocIdOuter);
                            }
                            else
                            {
                                try { BrothelDoorHelper.TryOpenForNPC(EDoorSide.Interior); } catch { }
                                lease = EscortNPCRegistry.ShowNear(escort, brothelOutside, saleTarget, handoverLocIdOuter);
                                StartMobileEscortWalk(lease, saleTarget);
                            }
                        }
                        else
                        {
                            StartMobileEscortWalk(lease, saleTarget);
                        }
                    }
                }
                catch (Exception)
                {
                    // BrothelDoor walk-to-target setup failed — finalizer in Patch_NPCSignal_WalkToLocation_WalkCallback
                    // will swallow the NRE so the date still resolves.
                }
            }
        }
        catch (Exception)
        {
            // Don't block the rest of the payout if escort setup fails
        }

        // Vector3.zero means "no target" throughout this class. Without a target or a live lease
        // there is nothing to wait for, so bookkeeping runs at once instead of after the arrival
        // wait.
        if (handoverTargetPos != Vector3.zero && lease != null && !lease.Released)
        {
            ScheduleMobileHandoverCompletion(customer, contract, suppressCashPayout, lease, escort,
                handoverContractTier, handoverLocIdOuter, contractPayment, handoverTargetPos);
        }
        else
            FinishEscortHandoverAfterVisuals(customer, contract, suppressCashPayout, lease, escort,
                handoverContractTier, handoverLocIdOuter, contractPayment);
    }

    /// <summary>
    /// Post-handover bookkeeping and choreography. Brothel-side dates walk customer and escort to
    /// the brothel door; customer-home dates go straight to the deferred cleanup.
    /// </summary>
    private static void FinishEscortHandoverAfterVisuals(Customer customer, Contract contract, bool suppressCashPayout,
        EscortSlotLease lease, EscortInstance escort, EscortTier contractTier, string handoverLocIdOuter, float payment)
    {
        try
        {
            // The reaction runs as its own coroutine, so the bookkeeping below happens in the same
            // frame rather than after the 2.5 s crouch.
            PlayCustomerHandoverReaction(customer, lease);
        }
        catch
        {
        }

        try
        {
            EscortInstance saleEscort = escort;
            // Without a captured escort, the sale is recorded on the showroom escort for the
            // contract's first escort tier at this location, or Street if no tier resolves.
            if (saleEscort == null)
            {
                EscortTier saleTier = EscortTier.Street;
                try
                {
                    List<ProductList.Entry> entries = contract?.ProductList?.entries;
                    if (entries != null)
                    {
                        for (int i = 0; i < entries.Count; i++)
                        {
                            ProductList.Entry entry = entries[i];
                            if (entry == null) continue;
                            if (EscortProductRegistry.TryResolveTier(entry.ProductID, out EscortTier tier))
                            {
                                saleTier = tier;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }

                saleEscort = ShowroomEscorts.Get(handoverLocIdOuter, saleTier);
            }

            // Record the sale on the escort that closed it so subsequent dates back off.
            EscortCooldownManager.MarkSale(saleEscort);
        }
        catch
        {
        }

        // Pimp Points: award location-aware PP for this date, unless the escort at this
        // location and tier has left permanently.
        try
        {
            // Pimp points and the streak reset are skipped once the escort at this location and
            // tier has left permanently. The multiplier is read first but only used when she
            // hasn't.
            int ppMult = EscortStockManager.GetPimpPointMultiplier(handoverLocIdOuter, contractTier);
            bool retiredNow = EscortStockManager.HasLeftPermanently(handoverLocIdOuter, contractTier);
            if (!retiredNow)
            {
                PimpProgressionManager.AwardDatePoints(ppMult, contractTier);
                // Reset the loss streak after the date is finalized,
                // not just when the customer accepts the offer.
                EscortStockManager.NotifyDateCompletedResetStreak(handoverLocIdOuter, contractTier);
            }
        }
        catch
        {
        }

        try
        {
            BlackmailManager.OnEscortDealerDateCompleted(customer, contractTier, handoverLocIdOuter, escort);
        }
        catch
        {
        }

        try
        {
            // Shares the permanent-departure guard and is skipped for a fee of zero or less.
            // Example: a fee of 249.6 is reported as 250.
            if (payment > 0f &&
                !EscortStockManager.HasLeftPermanently(handoverLocIdOuter, contractTier))
            {
                // "Missed income from integer rounding ($1-2/date)" is an
                // accepted trade-off — the fee stays an `int` player-facing
                // quantity.
                PostDateStatusReporter.Report(contractTier, (int)Math.Round(payment), handoverLocIdOuter);
            }
        }
        catch
        {
        }

        // Close the customer's dialogue so the player isn't left in the dialogue panel.
        try
        {
            var dialogueForEnd = customer?.NPC?.DialogueHandler;
            if (dialogueForEnd != null) dialogueForEnd.EndDialogue();
        }
        catch
        {
        }

        // Customer-home tiers have no brothel-door walk; everything else walks customer and
        // escort to the brothel door before the deferred completion runs.
        if (UsesCustomerHomeRouting(contractTier))
        {
            ScheduleShowroomDoorDespawn(customer, contract, lease, suppressCashPayout, escort, contractTier);
        }
        else
        {
            try
            {
                MelonLoader.MelonCoroutines.Start(
                    WalkCustomerEscortToDoorAndComplete(customer, contract, lease, suppressCashPayout, contractTier));
            }
            catch
            {
                // If the door-walk coroutine can't start, the contract is completed at once and
                // the generic cleanup still hides and cycles the customer.
                try { CompleteVirtualEscortHandover(customer, contract, suppressCashPayout); } catch { }
                ScheduleShowroomDoorDespawn(customer, contract, lease, suppressCashPayout, escort, contractTier);
            }
        }
    }

    private static void ScheduleMobileHandoverCompletion(Customer customer, Contract contract, bool suppressCashPayout,
        EscortSlotLease lease, EscortInstance escort, EscortTier contractTier, string handoverLocIdOuter,
        float payment, Vector3 target)
    {
        try
        {
            MelonLoader.MelonCoroutines.Start(MobileHandoverCompletionAfterArrival(
                customer, contract, suppressCashPayout, lease, escort, contractTier, handoverLocIdOuter,
                payment, target));
        }
        catch
        {
            FinishEscortHandoverAfterVisuals(customer, contract, suppressCashPayout, lease, escort,
                contractTier, handoverLocIdOuter, payment);
        }
    }

    private static System.Collections.IEnumerator MobileHandoverCompletionAfterArrival(
        Customer customer,
        Contract contract,
        bool suppressCashPayout,
        EscortSlotLease lease,
        EscortInstance escort,
        EscortTier contractTier,
        string handoverLocIdOuter,
        float payment,
        Vector3 target)
    {
        // Waits at most 12 s of frame time for the escort to come within 1.8 m (horizontal) of the
        // target, re-sending the destination once a second. Bookkeeping then runs whether or not
        // she arrived; a released lease ends the wait early.
        float elapsed = 0f;
        float reissueTimer = 0f;

        while (elapsed < 12f)
        {
            if (lease == null || lease.Released)
            {
                break;
            }

            ScheduleOne.NPCs.NPC escortNpc = null;
            try
            {
                escortNpc = EscortNPCRegistry.TryGetSlotNPC(lease);
            }
            catch
            {
            }

            if (IsNear(escortNpc, target, 1.8f))
            {
                break;
            }

            elapsed += Time.deltaTime;
            reissueTimer += Time.deltaTime;
            if (reissueTimer >= 1f)
            {
                reissueTimer = 0f;
                try
                {
                    escortNpc?.Movement?.SetDestination(target);
                }
                catch
                {
                }
            }

            yield return null;
        }

        FinishEscortHandoverAfterVisuals(customer, contract, suppressCashPayout, lease, escort,
            contractTier, handoverLocIdOuter, payment);
    }

    private static EscortInstance PickEscortForContract(Contract contract)
    {
        return PickEscortForContract(contract, null);
    }

    private static EscortInstance PickEscortForContract(Contract contract, Customer customer)
    {
        EscortTier tier = EscortTier.Street;
        try
        {
            List<ProductList.Entry> entries = contract?.ProductList?.entries;
            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    ProductList.Entry entry = entries[i];
                    if (entry == null)
                    {
                        continue;
                    }

                    if (EscortProductRegistry.TryResolveTier(entry.ProductID, out EscortTier resolved))
                    {
                        tier = resolved;
                        break;
                    }
                }
            }
        }
        catch
        {
        }

        string locationId = ResolveLocationIdForCustomer(customer);
        return ShowroomEscorts.Get(locationId, tier);
    }

    /// <summary>
    /// Commits the contract through vanilla's server-side handover without opening the handover
    /// screen. Falls back to completing the contract directly if that fails.
    /// </summary>
    /// <param name="suppressCashPayout">When true, the handover is committed with no payment.</param>
    private static void CompleteVirtualEscortHandover(Customer customer, Contract contract, bool suppressCashPayout = false)
    {
        List<ItemInstance> items = new List<ItemInstance>();

        try
        {
            if (customer != null)
            {
                // Use the contract's quoted fee.
                float paymentAmount = 0f;
                try
                {
                    paymentAmount = contract?.Payment ?? 0f;
                }
                catch
                {
                }

                // With the flag set the handover finalizes with no payment, even though the quote
                // above was read.
                if (suppressCashPayout) paymentAmount = 0f;

                // Finalize the deal server-side as if the handover screen had been confirmed.
                customer.ProcessHandoverServerSide(
                    ScheduleOne.UI.Handover.HandoverScreen.EHandoverOutcome.Finalized,
                    items,
                    true,
                    paymentAmount,
                    contract?.ProductList,
                    1f,
                    null);
                // The fallback below runs only when there is no customer or the server-side
                // handover throws.
                return;
            }
        }
        catch (Exception)
        {
            // Fall through to contract-level cleanup below.
        }

        // Fallback path: contract still exists, just notify it paid out. Safe no-op if vanilla already moved on.
        try
        {
            contract.SubmitPayment(0f);
        }
        catch (Exception)
        {
        }

        try
        {
            contract.Complete();
        }
        catch (Exception)
        {
        }

        try
        {
            customer?.SetIsAwaitingDelivery(false);
            customer?.CurrentContractEnded(EQuestState.Completed);
        }
        catch
        {
        }
    }

    private static void ForceCompleteEscortContract(Customer customer, Contract contract)
    {
        if (contract == null) return;

        bool stillActive = false;
        try
        {
            stillActive = contract.State == EQuestState.Active;
        }
        catch
        {
        }

        // Only an Active contract is completed, so repeated cleanup calls don't complete it twice.
        if (!stillActive) return;

        try
        {
            contract.SubmitPayment(0f);
        }
        catch (Exception)
        {
        }

        try
        {
            contract.Complete();
        }
        catch (Exception)
        {
        }

        try
        {
            customer?.SetIsAwaitingDelivery(false);
        }
        catch
        {
        }

        try
        {
            customer?.CurrentContractEnded(EQuestState.Completed);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts the deferred cleanup coroutine for a finished date. Customer-home dates complete
    /// the contract and walk the escort back; brothel dates hide the customer, walk the escort
    /// toward the door and cycle the customer back in after the tier cooldown.
    /// </summary>
    private static void ScheduleShowroomDoorDespawn(Customer customer, Contract contract,
        EscortSlotLease lease, bool suppressCashPayout, EscortInstance escort, EscortTier contractTier)
    {
        try
        {
            // Incremented ids are shared with the door-walk path and only tag the log lines of one
            // cleanup run.
            int cleanupId = ++_pairCleanupId;
            // Snapshot customer NPC ref so the coroutine can talk to it even if
            // Vanilla destroys the Customer wrapper later.
            NPC customerNpc = null;
            try
            {
                customerNpc = customer?.NPC;
            }
            catch
            {
            }

            _ = MelonLoader.MelonCoroutines.Start(
                ShowroomDoorDespawnAfter(cleanupId, customer, customerNpc, contract, lease, suppressCashPayout,
                    escort, contractTier));
        }
        catch (Exception)
        {
            // If the coroutine never starts nothing else releases the lease, so it is released
            // here.
            try
            {
                EscortNPCRegistry.ReleaseLease(lease);
            }
            catch
            {
            }
        }
    }

    private static IEnumerator ShowroomDoorDespawnAfter(int cleanupId, Customer customer, NPC customerNpc,
        Contract contract, EscortSlotLease lease, bool suppressCashPayout, EscortInstance escort,
        EscortTier contractTier)
    {
        yield return new WaitForSeconds(1.25f);

        string locationId = ResolveLocationIdForCustomer(customer);
        Vector3 door;
        if (EscortLocations.TryGetDefinition(locationId, out LocationDisplayDefinition def))
            door = def.DoorPosition;
        else
            door = WorldPositions.ResolveDealDespawnDoorPosition();

        // When the tier can't be resolved, neither flag is set. The brothel path below then hides
        // the customer and completes the contract but does not cycle her back out, so only the
        // restore watchdog re-enables her.
        bool cycleCustomer = false;
        EscortTier cycleTier = EscortTier.Street;
        bool customerHome = false;
        try
        {
            if (TryGetContractTier(contract, out EscortTier tier))
            {
                if (!UsesCustomerHomeRouting(tier))
                {
                    cycleCustomer = true;
                    cycleTier = tier;
                }
                else
                {
                    customerHome = true;
                }
            }
        }
        catch
        {
        }

        if (customerHome)
        {
            yield return new WaitForSeconds(0.5f);

            try
            {
                CompleteVirtualEscortHandover(customer, contract, suppressCashPayout);
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("handover", "CompleteVirtualEscortHandover (deferred): " + ex.Message);
            }

            // ForceCompleteEscortContract only acts while the contract is still Active, so it does
            // nothing when the handover above already finalized it.
            try { ForceCompleteEscortContract(customer, contract); } catch { }
            try { customer?.SetIsAwaitingDelivery(false); } catch { }
            ClearEscortMapping(customer);

            Vector3 brothelStand = ResolveMobileEscortStartPosition(locationId, contractTier);
            BPLog.Trace("handover", "cleanup #" + cleanupId + " customer-home walk-back start tier=" +
                                    contractTier + " brothel=" + brothelStand);

            yield return WalkEscortAwayAfterCustomerHomeDate(lease, escort, brothelStand);

            // If the walk-back ended at a follow-up customer, that customer's preemptive walk now
            // owns the lease. Releasing it here would pull the escort away before the next
            // handover. Remove both reads and clears the hand-off marker.
            bool handedToFollowup = false;
            try { handedToFollowup = _leasesHandedToFollowup.Remove(lease); } catch { }

            if (handedToFollowup)
            {
                BPLog.Trace("handover", "cleanup #" + cleanupId +
                                        " lease handed to followup customer — skipping release");
            }
            else
            {
                try { EscortNPCRegistry.ReleaseLease(lease); } catch { }
            }

            BPLog.Trace("handover", "cleanup #" + cleanupId + " customer-home walk-back done customer='" +
                                    customer?.NPC?.FullName + "'");
            yield break;
        }

        try
        {
            if (customerNpc != null)
            {
                SuppressCustomerRoutines(customerNpc);
                try { customer?.SetIsAwaitingDelivery(false); } catch { }
                try { customerNpc.Movement?.Stop(); } catch { }
            }
        }
        catch
        {
        }

        // The offset is along world Z, not the door's facing. A door at (10, 0, 5) parks the
        // customer at (10, 0, 6.1).
        Vector3 parkInside = door + new Vector3(0f, 0f, 1.1f);
        try { HideCustomerAtInterior(customerNpc, parkInside); } catch { }

        yield return ReturnShowroomEscortTowardDoorAfterSale(lease, door);

        // The lease is released only after the walk toward the door (up to 8 s), so the escort
        // stays shown while she walks.
        try { EscortNPCRegistry.ReleaseLease(lease); } catch { }
        try { ForceCompleteEscortContract(customer, contract); } catch { }
        ClearEscortMapping(customer);

        if (!cycleCustomer || customerNpc == null) yield break;

        // Let the customer back out of the brothel once the tier cooldown has passed.
        double doorCycleDelay;
        try
        {
            doorCycleDelay = ModConfig.GetCooldownSeconds(cycleTier) + ModConfig.CustomerDoorCycleBufferSec;
        }
        catch
        {
            doorCycleDelay = 30d;
        }

        // Delay = tier cooldown + CustomerDoorCycleBufferSec, 30 s if config throws, and never
        // under 1 s. Example: a 120 s cooldown with a 15 s buffer brings the customer back after
        // 135 s.
        if (doorCycleDelay < 1d) doorCycleDelay = 1d;

        yield return new WaitForSeconds((float)doorCycleDelay);

        Vector3 respawnAt;
        try { respawnAt = BrothelDoorHelper.GetApproachPoint(); } catch { respawnAt = door; }
        try { BrothelDoorHelper.TryOpenForNPC(EDoorSide.Interior); } catch { }
        try { RespawnCustomerAtDoor(customerNpc, respawnAt); } catch { }
    }

    /// <summary>
    /// Walks customer and escort side by side to the brothel door, then hides the customer inside,
    /// releases the escort, completes the contract and cycles the customer back out after the
    /// tier cooldown.
    /// </summary>
    private static IEnumerator WalkCustomerEscortToDoorAndComplete(Customer customer, Contract contract,
        EscortSlotLease lease, bool suppressCashPayout, EscortTier contractTier)
    {
        BPLog.Trace("door", "WalkCustomerEscortToDoor begin customer='" + customer?.NPC?.FullName +
                            "' tier=" + contractTier);

        yield return new WaitForSeconds(0.5f);

        NPC customerNpc = null;
        try { customerNpc = customer?.NPC; } catch { }

        NPC escortNpc = null;
        try { escortNpc = EscortNPCRegistry.TryGetSlotNPC(lease); } catch { }

        // A customer without a live NPC can't walk, so the contract is completed directly and the
        // generic cleanup takes over, with no escort passed.
        if (customerNpc == null || customerNpc.gameObject == null || customerNpc.transform == null)
        {
            try { CompleteVirtualEscortHandover(customer, contract, suppressCashPayout); } catch { }
            ScheduleShowroomDoorDespawn(customer, contract, lease, suppressCashPayout, null, contractTier);
            yield break;
        }

        Vector3 approach;
        try { approach = BrothelDoorHelper.GetApproachPoint(); } catch { approach = WorldPositions.GetBrothelDoorPosition(); }

        // Stand the pair either side of the approach point, along the door's right axis.
        Vector3 customerSpot = approach;
        Vector3 escortSpot = approach;
        try
        {
            if (BrothelDoorHelper.TryGetController(out DoorController doorController) &&
                doorController != null && doorController.transform != null)
            {
                Vector3 side = doorController.transform.right;
                side.y = 0f;
                // A door axis that flattens to under 0.1 m (0.01 squared) leaves both on the
                // approach point. Otherwise each stands 0.4 m from it, 0.8 m apart.
                if (side.sqrMagnitude > 0.01f)
                {
                    side = side.normalized;
                    customerSpot = approach + side * 0.4f;
                    escortSpot = approach - side * 0.4f;
                }
            }
        }
        catch
        {
        }

        // Suppression comes before the walk so her schedule doesn't override the destination
        // issued next. It also starts her 360 s watchdog deadline.
        try { SuppressCustomerRoutines(customerNpc); } catch { }

        try { ResumeAndWalkTo(customerNpc, customerSpot); } catch { }
        try { lease?.Slot?.PrepareForWalk(); } catch { }
        try
        {
            if (escortNpc != null) ResumeAndWalkTo(escortNpc, escortSpot);
        }
        catch
        {
        }

        float elapsed = 0f;
        float reissueTimer = 0f;
        // Both walks get at most 12 s in total, with destinations re-sent every 1 s to whoever
        // hasn't arrived. After the timeout the sequence continues regardless.
        while (elapsed < 12f)
        {
            bool customerArrived = IsNear(customerNpc, customerSpot, 0.7f);
            // A missing escort NPC counts as arrived, so the wait then depends on the customer
            // alone.
            bool escortArrived = escortNpc == null || IsNear(escortNpc, escortSpot, 0.7f);
            if (customerArrived && escortArrived) break;

            elapsed += Time.deltaTime;
            reissueTimer += Time.deltaTime;
            if (reissueTimer >= 1f)
            {
                reissueTimer = 0f;
                if (!customerArrived)
                {
                    try { customerNpc.Movement?.SetDestination(customerSpot); } catch { }
                }

                if (!escortArrived && escortNpc != null)
                {
                    try { escortNpc.Movement?.SetDestination(escortSpot); } catch { }
                }
            }

            yield return null;
        }

        bool customerAtDoor = IsNear(customerNpc, customerSpot, 0.7f);
        bool escortAtDoor = escortNpc == null || IsNear(escortNpc, escortSpot, 0.7f);
        BPLog.Trace("door", "WalkCustomerEscortToDoor arrived customer=" + customerAtDoor + " escort=" +
                            escortAtDoor + " elapsed=" + elapsed.ToString("0.0") + "s approach=" + approach);

        try
        {
            BrothelDoorHelper.TryOpenForNPC(EDoorSide.Exterior);
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("door", "TryOpenForNPC(Exterior) exception: " + ex.Message);
        }

        yield return new WaitForSeconds(0.8f);

        int cleanupId = ++_pairCleanupId;
        string locationId = ResolveLocationIdForCustomer(customer);
        Vector3 door;
        if (EscortLocations.TryGetDefinition(locationId, out LocationDisplayDefinition def))
            door = def.DoorPosition;
        else
            door = WorldPositions.ResolveDealDespawnDoorPosition();

        try
        {
            // Calling this again overwrites the watchdog entry, so her 360 s deadline restarts
            // from now.
            SuppressCustomerRoutines(customerNpc);
            try { customer?.SetIsAwaitingDelivery(false); } catch { }
            try { customerNpc.Movement?.Stop(); } catch { }
        }
        catch
        {
        }

        Vector3 parkInside = door + new Vector3(0f, 0f, 1.1f);
        try
        {
            HideCustomerAtInterior(customerNpc, parkInside);
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("door", "cleanup #" + cleanupId + " customer hide: " + ex.Message);
        }

        double doorCycleDelay;
        try
        {
            doorCycleDelay = ModConfig.GetCooldownSeconds(contractTier) + ModConfig.CustomerDoorCycleBufferSec;
        }
        catch
        {
            doorCycleDelay = 30d;
        }

        if (doorCycleDelay < 1d) doorCycleDelay = 1d;

        // Uses the same delay for which the customer stays hidden at this location and tier.
        try { EscortLocationDisplayController.SuppressDoorRespawnFor(locationId, contractTier, doorCycleDelay); } catch { }

        try
        {
            // On this path the lease is released before the contract is completed. The
            // customer-home path completes first and releases after the walk-back.
            EscortNPCRegistry.ReleaseLease(lease);
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("door", "cleanup #" + cleanupId + " escort release: " + ex.Message);
        }

        BPLog.Trace("handover", "door-gate fulfilled cleanup #" + cleanupId +
                                " -> CompleteVirtualEscortHandover (door-cycle delay=" +
                                doorCycleDelay.ToString("0") + "s)");

        try
        {
            CompleteVirtualEscortHandover(customer, contract, suppressCashPayout);
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("handover", "CompleteVirtualEscortHandover (deferred): " + ex.Message);
        }

        try { ForceCompleteEscortContract(customer, contract); } catch { }
        ClearEscortMapping(customer);

        // The customer stays hidden for the whole delay and reappears at the approach point only
        // afterwards.
        yield return new WaitForSeconds((float)doorCycleDelay);

        Vector3 respawnAt;
        try { respawnAt = BrothelDoorHelper.GetApproachPoint(); } catch { respawnAt = door; }
        try { BrothelDoorHelper.TryOpenForNPC(EDoorSide.Interior); } catch { }

        try
        {
            RespawnCustomerAtDoor(customerNpc, respawnAt);
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("door", "Door-cycle respawn #" + cleanupId + " failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns off the customer's schedule, behaviour and actions so vanilla doesn't pull her away
    /// while we choreograph her, and registers her with the restore watchdog.
    /// </summary>
    private static void SuppressCustomerRoutines(NPC customerNpc)
    {
        try
        {
            NPCScheduleManager schedule =
                customerNpc.gameObject?.GetComponentInChildren<NPCScheduleManager>(true);
            if (schedule != null)
            {
                try { schedule.DisableSchedule(); } catch { }
                // RespawnCustomerAtDoor undoes both steps with EnableSchedule and enabled = true.
                schedule.enabled = false;
            }
        }
        catch
        {
        }

        try
        {
            if (customerNpc.Behaviour != null) customerNpc.Behaviour.enabled = false;
        }
        catch
        {
        }

        // Tracking runs even when a component lookup above failed, so the watchdog always gets a
        // deadline for a live NPC.
        TrackSuppressedCustomer(customerNpc);

        try
        {
            NPCActions actions = customerNpc.gameObject?.GetComponent<NPCActions>();
            if (actions != null) actions.enabled = false;
        }
        catch
        {
        }
    }

    private static void ResumeAndWalkTo(NPC npc, Vector3 destination)
    {
        // Without a Movement component, no walk is issued.
        if (npc.Movement == null) return;

        try { npc.Movement.enabled = true; } catch { }
        try { npc.Movement.SetAgentEnabled(true); } catch { }
        try { npc.Movement.ResumeMovement(); } catch { }
        try { npc.Movement.SetDestination(destination); } catch { }
    }

    private static void ClearEscortMapping(Customer customer)
    {
        try
        {
            string npcId = customer?.NPC?.ID;
            if (!string.IsNullOrWhiteSpace(npcId)) EscortContractService.ClearEscortForCustomer(npcId);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tracks a customer we've disabled with the wall-clock restore watchdog. The map is
    /// instance-id keyed so the entry can be checked even after the customer NPC is destroyed.
    /// </summary>
    private sealed class SuppressedCustomer
    {
        public NPC Npc;
        /// <summary>
        /// Deadline in Time.realtimeSinceStartup seconds, which keeps counting regardless of time
        /// scale.
        /// </summary>
        public float Deadline;
    }

    /// <summary>
    /// Records a customer suppression with a wall-clock deadline so the watchdog can
    /// restore her even if every other path fails. Re-calling for the same NPC just updates
    /// the deadline (last action wins — we want the latest disable timer).
    /// </summary>
    private static void TrackSuppressedCustomer(NPC customerNpc)
    {
        try
        {
            if (customerNpc == null || customerNpc.gameObject == null) return;
            int id = customerNpc.gameObject.GetInstanceID();
            // Example: suppressed at realtime 100 s gives a deadline of 460 s.
            _suppressedCustomers[id] = new SuppressedCustomer
            {
                Npc = customerNpc,
                Deadline = Time.realtimeSinceStartup + SUPPRESSED_CUSTOMER_TIMEOUT
            };
        }
        catch
        {
        }
    }

    private static void UntrackSuppressedCustomer(NPC customerNpc)
    {
        try
        {
            if (customerNpc == null || customerNpc.gameObject == null) return;
            _suppressedCustomers.Remove(customerNpc.gameObject.GetInstanceID());
        }
        catch
        {
        }
    }

    /// <summary>Tick function called from the mod's main Update. Restores any customer who's
    /// been suppressed for longer than SUPPRESSED_CUSTOMER_TIMEOUT seconds (should never
    /// happen in practice — the regular despawn coroutines always re-enable their customer).
    /// Throttled to once every 5s so the per-frame cost is zero in the happy path.</summary>
    public static void TickCustomerRestoreWatchdog(float dt)
    {
        try
        {
            if (_suppressedCustomers.Count == 0) return;
            _watchdogTimer -= dt;
            if (_watchdogTimer > 0f) return;
            // Checks run at most once per 5 s of accumulated dt, so a restore can lag its deadline
            // by up to about that much. Example: a 460 s deadline may fire near 465 s.
            _watchdogTimer = 5f;

            float now = Time.realtimeSinceStartup;
            List<int> stale = null;
            // Iterates over a copy because RespawnCustomerAtDoor removes the entry through
            // UntrackSuppressedCustomer. Changing the dictionary while enumerating it directly
            // would throw, and the outer catch would then abandon the whole tick.
            foreach (KeyValuePair<int, SuppressedCustomer> kv in
                     new List<KeyValuePair<int, SuppressedCustomer>>(_suppressedCustomers))
            {
                SuppressedCustomer entry = kv.Value;
                // Entries whose NPC is gone are dropped without any respawn.
                if (entry == null || entry.Npc == null || entry.Npc.gameObject == null)
                {
                    if (stale == null) stale = new List<int>();
                    stale.Add(kv.Key);
                    continue;
                }

                if (now < entry.Deadline) continue;

                // Past the deadline — restore her regardless of where her cleanup coroutine
                // is. We do the minimum-risk version of RespawnCustomerAtDoor: re-enable the
                // managers and behavior at the brothel approach point.
                try
                {
                    Vector3 respawnAt;
                    try
                    {
                        respawnAt = BrothelDoorHelper.GetApproachPoint();
                    }
                    catch
                    {
                        // With no approach point, she is restored where she stands.
                        respawnAt = entry.Npc.transform.position;
                    }

                    RespawnCustomerAtDoor(entry.Npc, respawnAt);
                    BPLog.DebugWarn("[bigpimpin] customer restore watchdog fired " +
                                    "(suppressed > " + SUPPRESSED_CUSTOMER_TIMEOUT + "s) — vanilla systems re-enabled.");
                }
                catch
                {
                }

                if (stale == null) stale = new List<int>();
                // Past-deadline entries are removed whether or not the restore threw, so each
                // suppression fires the watchdog at most once.
                stale.Add(kv.Key);
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++) _suppressedCustomers.Remove(stale[i]);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Full respawn for customers we previously disabled activeSelf on. Re-enables the
    /// GameObject, warps her to the given spot near the brothel entrance, flips
    /// agent/NavMesh back on, resumes scheduling — so normal Vanilla customer behavior
    /// takes over again. Safe to call multiple times (idempotent).
    /// </summary>
    private static void RespawnCustomerAtDoor(NPC customerNpc, Vector3 respawnAt)
    {
        if (customerNpc == null || customerNpc.gameObject == null || customerNpc.transform == null) return;

        // Always untrack on a (potential) successful respawn — once we re-enable her,
        // Vanilla owns her state again and the watchdog has nothing to do.
        UntrackSuppressedCustomer(customerNpc);

        try
        {
            customerNpc.gameObject.SetActive(true);
        }
        catch
        {
        }

        try
        {
            // The transform is set as well as warped, so the position still changes when Movement
            // is missing or Warp throws.
            customerNpc.transform.position = respawnAt;
        }
        catch
        {
        }

        try
        {
            customerNpc.Movement?.Warp(respawnAt);
        }
        catch
        {
        }

        try
        {
            customerNpc.SetVisible(true);
        }
        catch
        {
        }

        try
        {
            if (customerNpc.Movement != null)
            {
                try { customerNpc.Movement.enabled = true; } catch { }
                try { customerNpc.Movement.SetAgentEnabled(true); } catch { }
                try { customerNpc.Movement.ResumeMovement(); } catch { }
            }
        }
        catch
        {
        }

        try
        {
            var actions = customerNpc.gameObject.GetComponent<NPCActions>();
            if (actions != null) actions.enabled = true;
        }
        catch
        {
        }

        try
        {
            if (customerNpc.Behaviour != null) customerNpc.Behaviour.enabled = true;
        }
        catch
        {
        }

        try
        {
            ScheduleOne.NPCs.NPCScheduleManager mgr =
                customerNpc.gameObject.GetComponentInChildren<ScheduleOne.NPCs.NPCScheduleManager>(true);
            if (mgr != null)
            {
                mgr.enabled = true;
                try { mgr.EnableSchedule(); } catch { }
            }
        }
        catch
        {
        }
    }

    private static IEnumerator ReturnShowroomEscortTowardDoorAfterSale(EscortSlotLease lease, Vector3 door)
    {
        // A released lease means the escort is no longer ours to walk.
        if (lease == null || lease.Released) yield break;

        ScheduleOne.NPCs.NPC escortNpc = null;
        try
        {
            escortNpc = EscortNPCRegistry.TryGetSlotNPC(lease);
        }
        catch
        {
        }

        if (escortNpc == null || escortNpc.transform == null) yield break;

        // Drop any stale NavMesh path from the walk that just ended.
        try
        {
            lease.Slot?.PrepareForWalk();
        }
        catch
        {
        }

        // Walks for at most 8 s, stopping within CustomerHomeEscortRadius (1.6 m) of the door or
        // when the lease is released. The destination is re-sent every 1 s.
        EscortNavMeshSafety.ActivateAndWalk(escortNpc, door, 5f);

        float elapsed = 0f;
        float reissueTimer = 0f;
        while (elapsed < 8f)
        {
            if (lease.Released || IsNear(escortNpc, door, CustomerHomeEscortRadius))
                yield break;

            elapsed += Time.deltaTime;
            reissueTimer += Time.deltaTime;

            if (reissueTimer >= 1f)
            {
                reissueTimer = 0f;
                try
                {
                    escortNpc.Movement?.SetDestination(door);
                }
                catch
                {
                }
            }

            yield return null;
        }
    }

    private static IEnumerator WalkEscortAwayAfterCustomerHomeDate(EscortSlotLease lease,
        EscortInstance escort, Vector3 brothelStand)
    {
        if (lease == null || lease.Released) yield break;

        ScheduleOne.NPCs.NPC escortNpc = null;
        try
        {
            escortNpc = EscortNPCRegistry.TryGetSlotNPC(lease);
        }
        catch
        {
        }

        if (escortNpc == null || escortNpc.transform == null) yield break;

        // Track this escort as "in post-handover walk" so a new customer's preemptive walk
        // can detect it and reuse the still-leased NPC instead of spawning a new one. We key by
        // escort.Id (lifetime ID) to survive NPC reparenting/destruction.
        string escortKey = escort?.Id;
        // Set before the try so the finally clears it on every exit: early yield breaks, arrival,
        // follow-up hand-off and timeout.
        if (!string.IsNullOrWhiteSpace(escortKey)) _escortInPostHandoverWalk[escortKey] = lease;
        try
        {
            try
            {
                lease.Slot?.PrepareForWalk();
            }
            catch
            {
            }

            // Walk back toward the brothel stand.
            EscortNavMeshSafety.ActivateAndWalk(escortNpc, brothelStand, 5f);

            float elapsed = 0f;
            float reissueTimer = 0f;
            float pollTimer = 0f;
            Vector3 lastProgressPos = escortNpc.transform.position;
            float lastProgressAt = 0f;
            Vector3 currentTarget = brothelStand;
            Customer followupCustomer = null;
            // Only used to suppress the timeout warning after a follow-up hand-off.
            bool reachedFollowup = false;
            // 240s ceiling for long routes; stuck-detection (moved<0.5m for >6s) handles
            // legitimately stuck NPCs.
            while (elapsed < 240f)
            {
                if (lease.Released) yield break;

                // Every 1.5s, scan for a new awaiting-delivery customer whose mapped escort
                // is THIS one. If found, repoint walk destination at followup customer's position
                // and arm the preemptive-walk state so the followup handover's TryConsumePreemptiveWalk
                // reuses this exact lease (no visible brothel round-trip between customers).
                pollTimer += Time.deltaTime;
                if (pollTimer >= 1.5f)
                {
                    pollTimer = 0f;
                    Customer nextCustomer = TryFindFollowupCustomerFor(escort);
                    // A customer already being followed is not re-targeted. A different matching
                    // customer switches the target.
                    if (nextCustomer != null && nextCustomer != followupCustomer)
                    {
                        followupCustomer = nextCustomer;
                        Vector3 fTarget = ResolveEscortSaleTarget(nextCustomer,
                            escort?.Tier ?? EscortTier.Presidential,
                            ResolveLocationIdForCustomer(nextCustomer));
                        // Zero means no target could be resolved, so the walk keeps its current
                        // destination.
                        if (fTarget != Vector3.zero)
                        {
                            currentTarget = fTarget;
                            BPLog.Trace("handover", "walk-away followup detected escort='" +
                                escort?.Name + "' newCustomer='" + nextCustomer?.NPC?.FullName +
                                "' target=" + currentTarget);
                            try { escortNpc.Movement?.SetDestination(currentTarget); } catch { }
                            // Progress tracking is reset so the new route gets the full 6 s before
                            // a stall reissue.
                            lastProgressPos = escortNpc.transform.position;
                            lastProgressAt = elapsed;
                        }
                    }
                }

                if (IsNear(escortNpc, currentTarget, 1.8f))
                {
                    if (followupCustomer != null)
                    {
                        BPLog.Trace("handover", "walk-away arrived at followup customer='" +
                            followupCustomer?.NPC?.FullName + "' elapsed=" + elapsed.ToString("0.0") + "s");
                        // Arm preemptive walk state: the followup's handover will pick this up
                        // via TryConsumePreemptiveWalk and use the existing lease.
                        ArmPreemptiveWalkFor(followupCustomer, lease, currentTarget, escort);
                        // Marks the lease so ShowroomDoorDespawnAfter skips its own ReleaseLease
                        // for it.
                        try { _leasesHandedToFollowup.Add(lease); } catch { }
                        reachedFollowup = true;
                        yield break;
                    }

                    BPLog.Trace("handover", "walk-away arrived at brothel escort='" +
                        escort?.Name + "' stand=" + brothelStand + " elapsed=" + elapsed.ToString("0.0") + "s");
                    yield break;
                }

                elapsed += Time.deltaTime;
                reissueTimer += Time.deltaTime;

                // 6s stuck-detection gives slow walkers time to make it across multiple
                // waypoints before we reissue the destination.
                try
                {
                    // A stall reissue needs under 0.5 m of movement for more than 6 s and at least
                    // 2 s since the last reissue. Because it resets lastProgressAt, a stuck escort
                    // is re-sent roughly every 6 s.
                    float moved = Vector3.Distance(escortNpc.transform.position, lastProgressPos);
                    if (moved >= 0.5f)
                    {
                        lastProgressPos = escortNpc.transform.position;
                        lastProgressAt = elapsed;
                    }
                    else if (elapsed - lastProgressAt > 6f && reissueTimer >= 2f)
                    {
                        reissueTimer = 0f;
                        lastProgressAt = elapsed;
                        try { escortNpc.Movement?.SetDestination(currentTarget); } catch { }
                        BPLog.Trace("handover",
                            "walk-away stall reissue escort='" + escort?.Name + "' pos=" + escortNpc.transform.position);
                    }
                }
                catch
                {
                }

                yield return null;
            }

            // On timeout the lease is left for the caller to release.
            if (!reachedFollowup) BPLog.TraceWarn("handover", "walk-away timeout escort='" + escort?.Name +
                                          "' (releasing anyway)");
        }
        finally
        {
            // Clear the in-post-handover-walk flag so a future preemptive walk for a fresh
            // customer can pick up a new lease.
            if (!string.IsNullOrWhiteSpace(escortKey))
            {
                try { _escortInPostHandoverWalk.Remove(escortKey); } catch { }
            }
        }
    }

    /// <summary>
    /// Returns true iff this escort is currently in the post-handover walk-back state
    /// with a live lease, so a new customer's preemptive walk can reuse that lease.
    /// </summary>
    private static bool IsEscortInPostHandoverWalk(EscortInstance escort, out EscortSlotLease existingLease)
    {
        existingLease = null;
        if (escort == null || string.IsNullOrWhiteSpace(escort.Id)) return false;
        return _escortInPostHandoverWalk.TryGetValue(escort.Id, out existingLease) &&
               existingLease != null && !existingLease.Released;
    }

    /// <summary>
    /// Returns true iff the given slot has an active post-handover-walk lease.
    /// </summary>
    public static bool IsSlotInPostHandoverWalk(global::bigpimpin.NPC.EscortSlotBase slot)
    {
        if (slot == null) return false;
        try
        {
            foreach (KeyValuePair<string, EscortSlotLease> kvp in _escortInPostHandoverWalk)
            {
                EscortSlotLease lease = kvp.Value;
                if (lease == null || lease.Released) continue;
                if (ReferenceEquals(lease.Slot, slot)) return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Scans scene Customer instances for an awaiting-delivery customer whose mapped
    /// escort is the given one. Returns null if none is found.
    /// </summary>
    private static Customer TryFindFollowupCustomerFor(EscortInstance escort)
    {
        try
        {
            if (escort == null || string.IsNullOrWhiteSpace(escort.Id)) return null;

            // Scans every Customer in the scene once per 1.5 s poll and returns the first match in
            // array order.
            Customer[] all = UnityEngine.Object.FindObjectsOfType<Customer>();
            if (all == null) return null;

            for (int i = 0; i < all.Length; i++)
            {
                Customer c = all[i];
                if (c == null) continue;

                string npcId = null;
                try { npcId = c.NPC?.ID; } catch { }
                if (string.IsNullOrWhiteSpace(npcId)) continue;

                EscortInstance mapped = EscortContractService.GetEscortForCustomer(npcId);
                if (mapped == null) continue;
                if (!string.Equals(mapped.Id, escort.Id, StringComparison.Ordinal)) continue;

                bool awaiting = false;
                try { awaiting = c.IsAwaitingDelivery; } catch { }
                // Only customers still awaiting delivery count. NotifyPlayerOfContract sets this
                // on auto-accept, and cleanup clears it.
                if (!awaiting) continue;

                return c;
            }
        }
        catch
        {
        }
        return null;
    }

    private static void ArmPreemptiveWalkFor(Customer customer, EscortSlotLease lease, Vector3 target,
        EscortInstance escort)
    {
        try
        {
            if (customer?.CurrentContract == null) return;
            int key = 0;
            try { key = customer.CurrentContract.GetHashCode(); } catch { }
            // A hash of 0 is rejected, matching TryConsumePreemptiveWalk, which never looks it up.
            if (key == 0) return;

            _preemptiveWalkLeases[key] = new PreemptiveWalkState
            {
                Lease = lease,
                MobileTarget = target,
                Escort = escort
            };
        }
        catch
        {
        }
    }

    private static bool IsNear(NPC npc, Vector3 target, float maxDistance)
    {
        try
        {
            if (npc == null || npc.transform == null) return false;
            Vector3 delta = npc.transform.position - target;
            delta.y = 0f;
            // Horizontal distance only. Example: 1.8 m is compared as 3.24 against the squared
            // offset.
            return delta.sqrMagnitude <= maxDistance * maxDistance;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetContractTier(Contract contract, out EscortTier tier)
    {
        tier = EscortTier.Street;

        try
        {
            List<ProductList.Entry> entries = contract?.ProductList?.entries;
            if (entries == null) return false;

            for (int i = 0; i < entries.Count; i++)
            {
                ProductList.Entry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }

                if (EscortProductRegistry.TryResolveTier(entry.ProductID, out tier)) return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static string FormatVector(Vector3 value)
    {
        return "(" + value.x.ToString("F1") + "," + value.y.ToString("F1") + "," + value.z.ToString("F1") + ")";
    }

    /// <summary>Executive and Presidential dates meet the customer where she is; other tiers sell at the brothel.</summary>
    private static bool UsesCustomerHomeRouting(EscortTier tier)
    {
        // Routing rule shared by every path in this class.
        return tier == EscortTier.Executive || tier == EscortTier.Presidential;
    }

    internal static bool UsesCustomerHomeRoutingExternal(EscortTier tier)
    {
        return UsesCustomerHomeRouting(tier);
    }

    /// <summary>
    /// Picks the deal window for an escort contract, taking the contract's tier into account
    /// when it can be resolved.
    /// </summary>
    private static EDealWindow ResolveCurrentDealWindow(ContractInfo info = null)
    {
        // An unresolved tier leaves null, so PickNext chooses without a tier.
        EscortTier? tier = null;
        if (info != null && TryGetContractTier(info, out EscortTier t)) tier = t;

        return EscortDealWindowSelector.PickNext(tier);
    }

    /// <summary>EDealWindow → vanilla DeliveryWindowStartTime (HHMM, 24-hour game clock).</summary>
    private static int WindowStartHHMM(EDealWindow w)
    {
        switch (w)
        {
            // Times in HHMM. Example: Night runs 1800 to 2400, i.e. 18:00 to midnight; LateNight
            // runs 0000 to 0600.
            case EDealWindow.Morning: return 600;
            case EDealWindow.Afternoon: return 1200;
            case EDealWindow.Night: return 1800;
            case EDealWindow.LateNight: return 0;
            // Unknown windows fall back to Night's times.
            default: return 1800;
        }
    }

    /// <summary>EDealWindow → vanilla DeliveryWindowEndTime (HHMM, 24-hour game clock).</summary>
    private static int WindowEndHHMM(EDealWindow w)
    {
        switch (w)
        {
            case EDealWindow.Morning: return 1200;
            case EDealWindow.Afternoon: return 1800;
            case EDealWindow.Night: return 2400;
            case EDealWindow.LateNight: return 600;
            default: return 2400;
        }
    }

    private static Vector3 ResolveMobileEscortStartPosition(string locationId, EscortTier tier)
    {
        try
        {
            // Order: the tier's stand point, then the location door, then the brothel delivery
            // stand, then the global handoff position.
            if (EscortLocations.TryGetDefinition(locationId, out LocationDisplayDefinition def) && def?.Tiers != null)
            {
                for (int i = 0; i < def.Tiers.Count; i++)
                {
                    TierStandPoint point = def.Tiers[i];
                    if (point != null && point.Tier == tier) return point.Position;
                }

                return def.DoorPosition;
            }

            DeliveryLocation loc = BrothelDeliveryLocations.GetInstance(locationId);
            if (loc != null && loc.CustomerStandPoint != null) return loc.CustomerStandPoint.position;
        }
        catch
        {
        }

        return WorldPositions.GetDealHandoffPosition();
    }

    private static void StartMobileEscortWalk(EscortSlotLease lease, Vector3 target)
    {
        BPLog.Trace("navmesh", "StartMobileEscortWalk escort='" + lease?.EscortId + "' target=" + target);
        try
        {
            MelonLoader.MelonCoroutines.Start(StartMobileEscortWalkWhenReady(lease, target));
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("navmesh", "StartMobileEscortWalk start failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Fires the escort's walk to the sale target as soon as the contract is accepted, giving her
    /// a head start before the handover. Idempotent via the _preemptiveWalkLeases guard: the
    /// later handover consumes the in-flight lease instead of setting up a new walk.
    /// </summary>
    internal static void StartEscortPreemptiveWalk(Contract contract, Customer customer)
    {
        if (contract == null || customer == null) return;
        int cKey = 0;
        try { cKey = contract.GetHashCode(); } catch { }
        if (cKey == 0) return;
        // A walk is already armed for this contract, so a second call leaves it as it is.
        if (_preemptiveWalkLeases.ContainsKey(cKey)) return;

        try
        {
            // Resolve escort + target WITHOUT disturbing the customer (no warp, no hide).
            if (!TryGetContractTier(contract, out EscortTier tier)) return;
            // Only customer-home tiers walk ahead of time. Brothel tiers get their walk at
            // handover.
            if (!UsesCustomerHomeRouting(tier)) return;

            string custNpcId = null;
            try { custNpcId = customer.NPC?.ID; } catch { }
            if (string.IsNullOrEmpty(custNpcId)) return;

            EscortInstance escort = EscortContractService.GetEscortForCustomer(custNpcId);
            // Defensive: if the cached mapping has a different tier than the contract demands,
            // it's stale  drop it and re-pick the right tier.
            if (escort != null && escort.Tier != tier)
            {
                BPLog.TraceWarn("handover",
                    "stale escort mapping: customer='" + custNpcId +
                    "' cached=" + escort.Name + "(" + escort.Tier + ") contractTier=" + tier +
                    " -> repicking");
                escort = null;
            }
            escort ??= PickEscortForContract(contract, customer);
            if (escort == null) return;
            EscortContractService.RegisterEscortForCustomer(custNpcId, escort);

            string locId = ResolveLocationIdForCustomer(customer);
            Vector3 queuePos = ResolveEscortSaleTarget(customer, tier, locId);
            // Zero means no target, so nothing is armed.
            if (queuePos == Vector3.zero) return;

            // If this escort is still finishing a previous customer's walk-back, reuse
            // her existing lease. Eliminates the visible "brothel → customer home → brothel
            // → customer home" flicker between back-to-back customers.
            if (IsEscortInPostHandoverWalk(escort, out EscortSlotLease reuseLease))
            {
                // A reused lease gets no new walk here. The walk-back coroutine redirects her when
                // it next polls for a follow-up customer.
                _preemptiveWalkLeases[cKey] = new PreemptiveWalkState
                {
                    Lease = reuseLease,
                    MobileTarget = queuePos,
                    Escort = escort
                };
                BPLog.Trace("handover",
                    "preemptive walk armed (followup) tier=" + tier + " escort='" + escort?.Name +
                    "' loc='" + locId + "' target=" + queuePos + " customer='" + custNpcId +
                    "' (reusing existing lease from post-handover walk)");
                return;
            }

            EscortSlotLease lease = EscortLocationDisplayController.DetachLease(escort);
            if (lease == null || lease.Released)
            {
                EscortLocationDisplayController.ReleaseEscort(escort);
                Vector3 fallbackSpawn = ResolveMobileEscortStartPosition(locId, tier);
                lease = EscortNPCRegistry.ShowNear(escort, fallbackSpawn, queuePos, locId);
            }

            // State is armed only with a live lease. Otherwise the handover builds its own walk.
            if (lease != null && !lease.Released) StartMobileEscortWalk(lease, queuePos);

            if (lease != null && !lease.Released)
            {
                _preemptiveWalkLeases[cKey] = new PreemptiveWalkState
                {
                    Lease = lease,
                    MobileTarget = queuePos,
                    Escort = escort
                };
                BPLog.Trace("handover",
                    "preemptive walk armed tier=" + tier + " escort='" + escort?.Name +
                    "' loc='" + locId + "' target=" + queuePos + " customer='" + custNpcId + "'");
            }
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("handover", "StartEscortPreemptiveWalk exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Consumes any existing preemptive-walk lease for the given contract. Returns the lease and
    /// the target stored at preempt-time so callers can skip the walk setup branch.
    /// </summary>
    internal static bool TryConsumePreemptiveWalk(Contract contract, out EscortSlotLease lease,
        out Vector3 mobileTarget, out EscortInstance escort)
    {
        lease = null;
        mobileTarget = Vector3.zero;
        escort = null;
        if (contract == null) return false;
        int cKey;
        try { cKey = contract.GetHashCode(); } catch { return false; }
        if (cKey == 0) return false;
        if (!_preemptiveWalkLeases.TryGetValue(cKey, out PreemptiveWalkState state) || state == null) return false;
        // The entry is removed before the lease is checked, so a stored state is consumed at most
        // once, even when its lease was released in the meantime.
        _preemptiveWalkLeases.Remove(cKey);
        if (state.Lease == null || state.Lease.Released) return false;
        lease = state.Lease;
        mobileTarget = state.MobileTarget;
        escort = state.Escort;
        return true;
    }

    private static void PlayCustomerHandoverReaction(Customer customer, EscortSlotLease lease)
    {
        try
        {
            MelonLoader.MelonCoroutines.Start(PlayCustomerHandoverReactionCoroutine(customer, lease));
        }
        catch
        {
        }
    }

    private static IEnumerator PlayCustomerHandoverReactionCoroutine(Customer customer, EscortSlotLease lease)
    {
        NPC customerNpc = null;
        try
        {
            customerNpc = customer?.NPC;
        }
        catch
        {
        }

        if (customerNpc == null || customerNpc.gameObject == null || customerNpc.transform == null) yield break;

        NPC escortNpc = null;
        try
        {
            escortNpc = EscortNPCRegistry.TryGetSlotNPC(lease);
        }
        catch
        {
        }

        try
        {
            customerNpc.Movement?.Stop();
        }
        catch
        {
        }

        try
        {
            if (escortNpc != null && escortNpc.transform != null)
            {
                Vector3 look = escortNpc.transform.position - customerNpc.transform.position;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f)
                    customerNpc.transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
            }
        }
        catch
        {
        }

        AvatarAnimation crouchAnim = null;
        try
        {
            crouchAnim = customerNpc.gameObject.GetComponentInChildren<AvatarAnimation>(true);
            if (crouchAnim != null) crouchAnim.SetCrouched(true);
        }
        catch
        {
            crouchAnim = null;
        }

        // The crouch is held for 2.5 s, then released.
        yield return new WaitForSeconds(2.5f);

        try
        {
            if (crouchAnim != null) crouchAnim.SetCrouched(false);
        }
        catch
        {
        }
    }

    private static IEnumerator StartMobileEscortWalkWhenReady(EscortSlotLease lease, Vector3 target)
    {
        // The lease-bound slot NPC may not be ready yet when the walk is requested. Wait up to
        // 8s for her to exist before issuing the walk.
        float elapsed = 0f;
        NPC escortNpc = null;
        while (elapsed < 8f)
        {
            if (lease == null || lease.Released) yield break;
            try
            {
                escortNpc = EscortNPCRegistry.TryGetSlotNPC(lease);
            }
            catch
            {
            }

            if (escortNpc != null && escortNpc.gameObject != null && escortNpc.transform != null)
            {
                break;
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        // Gives up without a walk after 8 s; the lease is left as it is.
        if (escortNpc == null || escortNpc.gameObject == null || escortNpc.transform == null) yield break;

        try
        {
            // Schedule a deferred map-icon force-refresh so the marker reflects her new pose.
            EscortMapIconRefresher.Schedule(escortNpc);
        }
        catch
        {
        }

        // Drop any stale NavMesh path from a previous walk so the first walk to the
        // queue position uses a fresh path.
        try
        {
            lease.Slot?.PrepareForWalk();
        }
        catch
        {
        }

        EscortNavMeshSafety.ActivateAndWalk(escortNpc, target, 5f);

        try
        {
            lease.Slot?.BeginSmokingIdle();
        }
        catch
        {
        }

        // Watchdog: re-issue the destination while she is idle and not yet arrived.
        yield return RepathContractWalkUntilArrived(lease, target);
    }

    /// <summary>
    /// Re-issues the walk every 1.5s while the NPC is idle and far from target.
    /// Stops when the NPC is within 2m OR after 120s timeout.
    /// Defensive: silently exits if NPC was destroyed mid-walk.
    /// </summary>
    private static IEnumerator RepathContractWalkUntilArrived(EscortSlotLease lease, Vector3 target)
    {
        float elapsed = 0f;
        while (elapsed < 120f)
        {
            yield return new WaitForSeconds(1.5f);
            // elapsed counts 1.5 s steps, so there are at most 80 checks in 120 s.
            elapsed += 1.5f;

            if (lease == null || lease.Released) yield break;

            NPC npc = null;
            try
            {
                npc = EscortNPCRegistry.TryGetSlotNPC(lease);
            }
            catch
            {
            }

            if (npc == null || npc.transform == null) yield break;

            Vector3 pos = npc.transform.position;
            float dx = pos.x - target.x;
            float dz = pos.z - target.z;
            // Example: dx 1.2 and dz 1.6 give 2.0 m, which counts as arrived.
            float horiz = Mathf.Sqrt(dx * dx + dz * dz);

            // Within 2m counts as arrived.
            if (horiz <= 2f) yield break;

            // Still too far — check NavMeshAgent state and re-issue if idle.
            bool moving = false;
            try
            {
                moving = npc.Movement != null && npc.Movement.IsMoving;
            }
            catch
            {
            }

            // Only re-issued while the agent reports it is not moving.
            if (!moving && npc.Movement != null)
            {
                EscortNavMeshSafety.ActivateAndWalk(npc, target, 5f);
                BPLog.Trace("navmesh", "contract walk re-issue escort='" + lease?.EscortId +
                                      "' target=" + target + " dist=" + horiz.ToString("0.0") +
                                      "m (was idle)");
            }
        }
    }

    private static bool TryGetOrCreateCustomerDeliveryTarget(Customer customer, EscortTier tier,
        out DynamicDeliveryTarget target)
    {
        target = null;

        try
        {
            NPC npc = customer?.NPC;
            if (npc == null || npc.transform == null) return false;

            // An NPC without an ID is keyed by its hash, the same fallback
            // TryResolveContractDeliveryPosition uses.
            string npcId = string.IsNullOrWhiteSpace(npc.ID) ? npc.GetHashCode().ToString() : npc.ID;
            // Key "npcId:tier", compared case-insensitively by _dynamicDeliveryTargets.
            string key = npcId + ":" + tier;
            if (_dynamicDeliveryTargets.TryGetValue(key, out DynamicDeliveryTarget existing) && existing?.Location != null)
            {
                // A cached target is renamed and placed beside the customer again, since she may
                // have moved since its last date. It leaves the cache meanwhile, so
                // ResolveEscortSaleTarget does not return its old stand point.
                RefreshDeliveryLocationName(existing.Location, npcId, tier);
                _dynamicDeliveryTargets.Remove(key);
                UpdateDynamicDeliveryTarget(existing.Location, customer, tier);
                _dynamicDeliveryTargets[key] = existing;
                target = existing;
                return true;
            }

            // The seed depends only on customer and tier, so the same pair always yields the same
            // GUID.
            string seed = "bp-customer-date-" + key;
            Guid guid = new Guid(StableGuidBytes(seed));
            GameObject go = new GameObject("BigPimp_DateDelivery_" + key.Replace(':', '_'));
            // Kept across scene loads so the cached target stays valid.
            UnityEngine.Object.DontDestroyOnLoad(go);

            GameObject stand = new GameObject("CustomerStandPoint");
            stand.transform.SetParent(go.transform, false);

            DeliveryLocation loc = go.AddComponent<DeliveryLocation>();
            loc.LocationDescription = "Date pickup near the customer.";
            loc.StaticGUID = seed;
            loc.CustomerStandPoint = stand.transform;

            try
            {
                loc.SetGUID(guid);
            }
            catch
            {
            }

            RefreshDeliveryLocationName(loc, npcId, tier);
            // This runs before the target is stored in the cache, so ResolveEscortSaleTarget
            // cannot find a cached stand point yet. It places the target 1.4 m to the customer's
            // right instead.
            UpdateDynamicDeliveryTarget(loc, customer, tier);

            target = new DynamicDeliveryTarget
            {
                Guid = guid.ToString(),
                Location = loc
            };
            _dynamicDeliveryTargets[key] = target;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void RefreshDeliveryLocationName(DeliveryLocation loc, string npcId, EscortTier tier)
    {
        try
        {
            if (loc == null) return;

            string escortName = null;
            try
            {
                EscortInstance escort = EscortContractService.GetEscortForCustomer(npcId);
                if (escort != null && !string.IsNullOrWhiteSpace(escort.Name)) escortName = escort.Name;
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(escortName))
            {
                if (string.IsNullOrWhiteSpace(loc.LocationName))
                {
                    string tierName = null;
                    try
                    {
                        tierName = ShowroomEscorts.GetName(tier);
                    }
                    catch
                    {
                    }
                    loc.LocationName = !string.IsNullOrWhiteSpace(tierName)
                        ? tierName
                        : ("Big Pimp Date - " + tier);
                }
                return;
            }

            loc.LocationName = escortName;
        }
        catch
        {
        }
    }

    private static void UpdateDynamicDeliveryTarget(DeliveryLocation loc, Customer customer, EscortTier tier)
    {
        try
        {
            if (loc == null || loc.CustomerStandPoint == null) return;

            Vector3 target = ResolveEscortSaleTarget(customer, tier, ResolveLocationIdForCustomer(customer));
            loc.transform.position = target;
            loc.CustomerStandPoint.position = target;

            Vector3 customerPos;
            if (TryGetCustomerPosition(customer, out customerPos))
            {
                Vector3 look = customerPos - target;
                look.y = 0f;
                if (look.sqrMagnitude > 0.01f)
                    loc.CustomerStandPoint.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
            }
        }
        catch
        {
        }
    }

    private static byte[] StableGuidBytes(string seed)
    {
        const int length = 16;
        byte[] bytes = new byte[length];
        int hash = 17;
        // The hash wraps on overflow (unchecked by default). Example: seed "ab" gives 17*31+97 =
        // 624, then 624*31+98 = 19442. The same seed always gives the same System.Random bytes.
        for (int i = 0; i < seed.Length; i++) hash = hash * 31 + seed[i];
        var random = new System.Random(hash);
        random.NextBytes(bytes);
        return bytes;
    }

    private static Vector3 ResolveEscortSaleTarget(Customer customer, EscortTier tier, string locationId)
    {
        // Customer-home order: cached per-customer stand point, then 1.4 m beside the customer.
        // Otherwise, and as fallback: the brothel stand point, then the location door, then the
        // global handoff position.
        if (UsesCustomerHomeRouting(tier))
        {
            try
            {
                NPC npcForId = customer?.NPC;
                string idKey = npcForId != null && !string.IsNullOrWhiteSpace(npcForId.ID)
                    ? npcForId.ID
                    : null;
                if (!string.IsNullOrEmpty(idKey))
                {
                    string dynKey = idKey + ":" + tier;
                    if (_dynamicDeliveryTargets.TryGetValue(dynKey, out DynamicDeliveryTarget dyn) &&
                        dyn?.Location?.CustomerStandPoint != null)
                    {
                        return dyn.Location.CustomerStandPoint.position;
                    }
                }
            }
            catch
            {
            }

            Vector3 customerPos;
            Vector3 custPos = TryGetCustomerPosition(customer, out customerPos) ? customerPos : Vector3.zero;
            // A customer at exactly the origin is treated as having no position.
            if (custPos != Vector3.zero) return OffsetFromCustomer(customer, custPos, 1.4f);
        }

        if (!string.IsNullOrWhiteSpace(locationId))
        {
            DeliveryLocation loc = BrothelDeliveryLocations.GetInstance(locationId);
            if (loc != null && loc.CustomerStandPoint != null) return loc.CustomerStandPoint.position;
            if (EscortLocations.TryGetDefinition(locationId, out LocationDisplayDefinition def))
            {
                return def.DoorPosition;
            }
        }

        return WorldPositions.GetDealHandoffPosition();
    }

    private static bool TryGetCustomerPosition(Customer customer, out Vector3 position)
    {
        position = Vector3.zero;

        try
        {
            NPC npc = customer?.NPC;
            if (npc == null || npc.transform == null) return false;

            position = npc.transform.position;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static Vector3 OffsetFromCustomer(Customer customer, Vector3 customerPos, float distance)
    {
        try
        {
            Transform customerTransform = customer?.NPC != null ? customer.NPC.transform : null;
            if (customerTransform != null)
            {
                Vector3 right = customerTransform.right;
                right.y = 0f;
                // Uses her horizontal right axis. If that is degenerate, world +X is used, for
                // example 1.4 m along X.
                if (right.sqrMagnitude > 0.001f) return customerPos + right.normalized * distance;
            }
        }
        catch
        {
        }

        return customerPos + Vector3.right * distance;
    }

    /// <summary>
    /// Stops the customer NPC, warps her to the given parking spot inside the brothel and hides
    /// her. If the warp fails, her transform is moved directly.
    /// </summary>
    private static void HideCustomerAtInterior(NPC customerNpc, Vector3 fallbackInside)
    {
        if (customerNpc == null || customerNpc.gameObject == null || customerNpc.transform == null) return;

        try
        {
            customerNpc.Movement?.Stop();
        }
        catch
        {
        }

        // Warp to the brothel park first so she visibly exits the street when she disappears.
        try
        {
            // If Warp throws, the transform is moved directly.
            customerNpc.Movement?.Warp(fallbackInside);
        }
        catch
        {
            customerNpc.transform.position = fallbackInside;
        }

        try
        {
            customerNpc.SetVisible(false);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(Customer), "OfferContractToDealer")]
    internal static class Patch_Customer_OfferContractToDealer
    {
        [HarmonyPrefix]
        private static bool Prefix(ContractInfo info, Dealer dealer)
        {
            if (!ContainsEscortProduct(info)) return true;

            if (IsBigPimpinEscortDealer(dealer, info))
            {
                // No customer is passed here, so the location falls back to "MidnightSuites".
                // Customer-home tiers can't build a per-customer target without a customer NPC, so
                // they get the brothel location GUID on this path.
                PrepareEscortContract(info);
                return true;
            }

            if (!_loggedDealerBlock)
            {
                _loggedDealerBlock = true;
            }

            // Returning false skips vanilla, so escort contracts never reach a dealer whose slot
            // can't serve the date product.
            return false;
        }
    }

    [HarmonyPatch(typeof(Customer), "OfferContract")]
    internal static class Patch_Customer_OfferContract
    {
        [HarmonyPrefix]
        private static bool Prefix(Customer __instance, ContractInfo info)
        {
            // Returning false drops the offer entirely. Both checks pass non-escort contracts
            // through.
            if (!IsEscortTierUnlocked(info)) return false;
            if (!IsEscortTierStocked(__instance, info)) return false;

            PrepareEscortContract(info, __instance);
            return true;
        }
    }

    [HarmonyPatch(typeof(Customer), "NotifyPlayerOfContract")]
    internal static class Patch_Customer_NotifyPlayerOfContract
    {
        [HarmonyPrefix]
        private static bool Prefix(Customer __instance, ContractInfo contract)
        {
            if (!IsEscortTierUnlocked(contract)) return false;
            if (!IsEscortTierStocked(__instance, contract)) return false;

            PrepareEscortContract(contract, __instance);
            // Non-escort contracts go on to vanilla unchanged.
            if (!ContainsEscortProduct(contract)) return true;

            // Escort contracts are accepted automatically in a tier-appropriate deal window.
            EDealWindow dealWindow = ResolveCurrentDealWindow(contract);
            try
            {
                contract.DeliveryWindow = new QuestWindowConfig
                {
                    IsEnabled = true,
                    WindowStartTime = WindowStartHHMM(dealWindow),
                    WindowEndTime = WindowEndHHMM(dealWindow)
                };
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("contract", "DeliveryWindow set failed: " + ex.Message);
            }

            Contract accepted = null;
            try
            {
                // Only the first failure is logged; the flow continues either way.
                accepted = __instance.ContractAccepted(dealWindow, true, null);
            }
            catch (Exception ex)
            {
                if (!_loggedAutoAcceptFailed)
                {
                    _loggedAutoAcceptFailed = true;
                    MelonLogger.Warning("ContractAccepted(" + dealWindow + ") failed for escort contract (" +
                                        __instance?.NPC?.FullName + "): " + ex.Message +
                                        " (further warnings suppressed)");
                }
            }

            try
            {
                __instance.SetIsAwaitingDelivery(true);
            }
            catch
            {
            }

            try
            {
                if (__instance.CurrentContract == null && accepted != null) __instance.CurrentContract = accepted;
            }
            catch
            {
            }

            try
            {
                Contract active = accepted ?? __instance.CurrentContract;
                if (active != null && ContainsEscortProduct(active.ProductList))
                    StartEscortPreemptiveWalk(active, __instance);
            }
            catch (Exception ex)
            {
                if (!_loggedPreemptiveWalkFailed)
                {
                    _loggedPreemptiveWalkFailed = true;
                    MelonLogger.Warning("StartEscortPreemptiveWalk failed for customer '" +
                                        (__instance?.NPC?.FullName ?? "?") + "': " + ex.Message +
                                        " (further warnings suppressed)");
                }
            }

            try
            {
                if (TryGetContractTier(contract, out EscortTier tier))
                {
                    int contractKey = 0;
                    try { contractKey = contract.GetHashCode(); } catch { }

                    string customerName = null;
                    try { customerName = __instance?.NPC?.FullName; } catch { }

                    EscortWalkUpReporter.NotifyContractAccepted(tier, contractKey, customerName);
                }
            }
            catch
            {
            }

            // For escort contracts vanilla's notification never runs; the contract was accepted
            // above instead.
            return false;
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(ContractInfo contract, Exception __exception)
        {
            // Returning null from a Harmony finalizer swallows the exception. Here that happens
            // only for escort contracts.
            if (__exception == null) return null;
            if (contract != null && ContainsEscortProduct(contract))
            {
                if (!_loggedNotifySuppressed)
                {
                    _loggedNotifySuppressed = true;
                }

                return null;
            }

            return __exception;
        }
    }

    [HarmonyPatch(typeof(Customer), "PlayContractAcceptedReaction")]
    internal static class Patch_Customer_PlayContractAcceptedReaction
    {
        [HarmonyPrefix]
        private static void Prefix(Customer __instance)
        {
            try
            {
                ContractInfo info = __instance?.OfferedContractInfo;
                if (info != null && ContainsEscortProduct(info)) PrepareEscortContract(info, __instance);
            }
            catch
            {
            }
        }

        [HarmonyFinalizer]
        private static Exception Finalizer(Customer __instance, Exception __exception)
        {
            if (__exception == null) return null;

            try
            {
                Contract contract = __instance?.CurrentContract;
                if (contract != null && ContainsEscortProduct(contract.ProductList))
                {
                    if (!_loggedReactionSwallow)
                    {
                        _loggedReactionSwallow = true;
                    }

                    return null;
                }
            }
            catch
            {
            }

            return __exception;
        }
    }

    [HarmonyPatch(typeof(Customer), "CounterOfferClicked")]
    internal static class Patch_Customer_CounterOfferClicked
    {
        [HarmonyPrefix]
        private static void Prefix(Customer __instance)
        {
            try
            {
                ContractInfo info = __instance?.OfferedContractInfo;
                if (info == null || !ContainsEscortProduct(info)) return;

                PrepareEscortContract(info, __instance);
                if (!_loggedCounterOfferEnabled)
                {
                    _loggedCounterOfferEnabled = true;
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(MSGConversation), "RenderMessage")]
    internal static class Patch_MSGConversation_RenderMessage
    {
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;

            if (!_loggedRenderMessageSwallow)
            {
                _loggedRenderMessageSwallow = true;
            }

            // Returning null suppresses any exception from RenderMessage, whatever the
            // conversation.
            return null;
        }
    }

    [HarmonyPatch(typeof(HandoverScreen), "Open")]
    internal static class Patch_HandoverScreen_Open
    {
        [HarmonyPrefix]
        private static bool Prefix(Contract contract, Customer customer, HandoverScreen.EMode mode,
            Action<HandoverScreen.EHandoverOutcome, List<ItemInstance>, float> callback)
        {
            try
            {
                if (contract == null) return true;
                if (!ContainsEscortProduct(contract.ProductList)) return true;

                // Report a finalized handover to the caller without showing the screen.
                if (callback != null)
                {
                    try
                    {
                        List<ItemInstance> items = new List<ItemInstance>();
                        // The caller is told the handover was Finalized, with no items and no
                        // fee (RunEscortHandover pays it out), and the screen never opens.
                        callback(HandoverScreen.EHandoverOutcome.Finalized, items, 0f);
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Warning("Patch_HandoverScreen_Open: callback invoke failed: " + ex.Message);
                    }
                }

                RunEscortHandover(contract, customer);
                return false;
            }
            catch (Exception)
            {
                // If anything above throws, the vanilla screen opens as normal.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(NPCSignal_WalkToLocation), "WalkCallback")]
    internal static class Patch_NPCSignal_WalkToLocation_WalkCallback
    {
        private static bool _loggedOnce;

        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;

            if (!_loggedOnce)
            {
                _loggedOnce = true;
            }

            // Swallows every WalkCallback exception; RunEscortHandoverCore's walk-setup catch
            // relies on this.
            return null;
        }
    }

    [HarmonyPatch(typeof(ProductList), "GetCommaSeperatedString")]
    internal static class Patch_ProductList_HideEscortQuantity
    {
        [HarmonyPostfix]
        private static void Postfix(ProductList __instance, ref string __result)
        {
            try
            {
                List<ProductList.Entry> entries = __instance?.entries;
                if (entries == null || string.IsNullOrEmpty(__result)) return;

                for (int i = 0; i < entries.Count; i++)
                {
                    ProductList.Entry entry = entries[i];
                    if (entry == null) continue;
                    if (!EscortProductRegistry.TryResolveTier(entry.ProductID, out _)) continue;

                    string productName = null;
                    try
                    {
                        ProductDefinition definition =
                            EscortProductRegistry.Get(EscortProductRegistry.ResolveTier(entry.ProductID));
                        if (definition != null) productName = definition.Name;
                    }
                    catch
                    {
                    }

                    if (string.IsNullOrEmpty(productName)) continue;

                    // Escorts aren't counted: "1x Name" reads as just "Name".
                    string quantityLabel = entry.Quantity + "x " + productName;
                    // Example: Quantity 1 turns "1x Name" into "Name". Replace rewrites every
                    // occurrence.
                    if (__result.Contains(quantityLabel)) __result = __result.Replace(quantityLabel, productName);
                }
            }
            catch
            {
            }
        }
    }
}
