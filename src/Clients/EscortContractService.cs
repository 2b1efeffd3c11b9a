/*
 * Periodically offers escort contracts to unlocked customers and tracks which escort and payment
 * each open contract is bound to. Once Initialize has run and the intro is activated, Update
 * advances any pending save restore and then counts down to TryOfferContract. TryOfferContract
 * picks a random available showroom tier, a matching customer and a randomized payment, and passes
 * them to OfferEscortContract. The customer-to-escort map is the shared state: it marks tiers and
 * escorts busy, lets the handover watcher find a customer's escort, and is snapshotted for saves.
 * After a load, saved entries go back through OfferEscortContract.
 */
using System;
using System.Collections.Generic;
using ScheduleOne.Economy;
using ScheduleOne.Product;
using ScheduleOne.Quests;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.NPC;
using bigpimpin.Patches;
using bigpimpin.Products;
using bigpimpin.World;
using UnityEngine;

namespace bigpimpin.Clients
{
    public static class EscortContractService
    {
        private static readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Maps a customer NPC ID to the escort their open contract is bound to, with keys compared
        /// case-insensitively. An entry makes that customer ineligible for new offers and makes
        /// that escort's tier busy.
        /// </summary>
        private static readonly Dictionary<string, EscortInstance> _customerToEscort =
            new Dictionary<string, EscortInstance>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps a customer NPC ID to the agreed payment and is kept alongside _customerToEscort so
        /// saves can store it. A missing entry is saved as 0.
        /// </summary>
        private static readonly Dictionary<string, int> _customerToPayment =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static readonly List<EscortContractSaveEntry> _pendingRestore = new List<EscortContractSaveEntry>();
        /// <summary>
        /// Seconds left before the restore starts. A value of -1 means no restore is pending, and 0
        /// means the restore is running.
        /// </summary>
        private static float _restoreInitialDelay = -1f;
        /// <summary>
        /// All timers are in seconds of Update deltaTime. ActiveUnlockedCap also serves as the
        /// restore timeout.
        /// </summary>
        private const float MinInterval = 180f;
        private const float MaxInterval = 360f;
        private const float HardFloor = 60f;
        private const float ActiveUnlockedCap = 45f;

        /// <summary>
        /// Seconds until the next offer attempt, as set by ScheduleNext.
        /// </summary>
        private static float _countdown;
        /// <summary>
        /// Guards Initialize so the first schedule happens only once. ResetForSceneReload leaves
        /// this flag set.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Showroom and delivery location key used for every offer, stock, cooldown and eligibility
        /// check.
        /// </summary>
        private const string ActiveShowroomLocation = "MidnightSuites";

        /// <summary>
        /// Counts down only after the initial delay has ended. When it runs out, any entries not
        /// yet restored are dropped.
        /// </summary>
        private static float _restoreTimeout;
        /// <summary>
        /// Seconds until the next ProcessPendingRestore attempt, reset to 2 after each attempt.
        /// </summary>
        private static float _restoreThrottle;

        public static EscortInstance GetEscortForCustomer(string customerNpcId)
        {
            if (string.IsNullOrWhiteSpace(customerNpcId)) return null;
            return _customerToEscort.TryGetValue(customerNpcId, out EscortInstance value) ? value : null;
        }

        public static bool HasActiveEscortContracts()
        {
            return _customerToEscort.Count > 0;
        }

        public static void ClearEscortForCustomer(string customerNpcId)
        {
            if (string.IsNullOrWhiteSpace(customerNpcId)) return;
            _customerToEscort.Remove(customerNpcId);
            _customerToPayment.Remove(customerNpcId);
        }

        /// <summary>
        /// Overwrites any earlier mapping. A payment of 0 or less leaves the stored payment
        /// untouched, so an older amount can remain.
        /// </summary>
        public static void RegisterEscortForCustomer(string customerNpcId, EscortInstance escort, int payment = 0)
        {
            if (string.IsNullOrWhiteSpace(customerNpcId) || escort == null) return;
            _customerToEscort[customerNpcId] = escort;
            if (payment > 0) _customerToPayment[customerNpcId] = payment;
        }
        /// <summary>
        /// True when any mapped contract uses an escort with the same Id, compared
        /// case-sensitively. A null escort or a blank Id counts as free.
        /// </summary>
        public static bool IsEscortBusy(EscortInstance escort)
        {
            if (escort == null || string.IsNullOrWhiteSpace(escort.Id)) return false;
            try
            {
                foreach (KeyValuePair<string, EscortInstance> kv in _customerToEscort)
                {
                    EscortInstance locked = kv.Value;
                    if (locked == null) continue;
                    if (string.Equals(locked.Id, escort.Id, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A tier is busy while any mapped contract uses an escort of that tier, so
        /// TryOfferContract never offers a tier that already has an open contract.
        /// </summary>
        public static bool IsTierBusy(EscortTier tier)
        {
            try
            {
                foreach (KeyValuePair<string, EscortInstance> kv in _customerToEscort)
                {
                    EscortInstance locked = kv.Value;
                    if (locked == null) continue;
                    if (locked.Tier == tier)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            ScheduleNext(initial: true);
        }

        /// <summary>
        /// The restore tick runs before the countdown so pending saved contracts advance every
        /// frame. The finally block reschedules whether the offer was made, skipped or threw.
        /// </summary>
        public static void Update(float deltaTime)
        {
            if (!_initialized) return;
            if (!BigPimpinIntro.IsActivated()) return;
            TickContractRestore(deltaTime);
            _countdown -= deltaTime;
            if (_countdown > 0f) return;

            try
            {
                try { TryOfferContract(); }
                catch (Exception) { /* never let scheduling errors kill the loop */ }
            }
            finally
            {
                ScheduleNext(initial: false);
            }
        }

        /// <summary>
        /// Each step can bail out silently. Update reschedules either way, so a failed attempt only
        /// waits for the next interval.
        /// </summary>
        private static void TryOfferContract()
        {
            if (!NetworkHelper.IsHost) return;
            if (!BrothelDeliveryLocations.TryEnsureAll()) return;

            if (!TryPickAvailableShowroomEscort(out EscortInstance escort, out ProductDefinition product)) return;

            Customer customer = PickRandomUnlockedCustomer(escort.Tier);
            if (customer == null) return;

            if (!BigPimpinIntro.IsActivated()) return;

            // BasePrice is truncated to an int, and Next's upper bound is exclusive. With a base
            // of 100 the offset runs from -20 to 32, giving a payment of 80 to 132, never below 1.
            int baseline = (int)product.BasePrice;
            int payment = Math.Max(1, baseline + _rng.Next(-baseline / 5, baseline / 3));

            OfferEscortContract(customer, escort, product, payment);
        }

        /// <summary>
        /// Records the mapping before the offer so the tier is already busy, then checks the
        /// customer's current contract afterwards. Returns true whenever the offer call completed,
        /// even if the mapping was then cleared because the current contract holds no escort
        /// product.
        /// </summary>
        private static bool OfferEscortContract(Customer customer, EscortInstance escort, ProductDefinition product, int payment)
        {
            try
            {
                if (customer == null || escort == null || product == null) return false;
                if (!BigPimpinIntro.IsActivated()) return false;

                string deliveryGuid = BrothelDeliveryLocations.GetGuid(ActiveShowroomLocation);
                if (string.IsNullOrWhiteSpace(deliveryGuid)) return false;

                // Restored entries may carry any stored value, so payments are clamped to at least
                // 1.
                if (payment < 1) payment = 1;

                // The contract asks for a single Standard-quality unit of the escort product.
                ProductList productList = new ProductList();
                productList.entries.Add(new ProductList.Entry(
                    ((ScheduleOne.Core.Items.Framework.BaseItemDefinition)product).ID,
                    ScheduleOne.ItemFramework.EQuality.Standard,
                    1
                ));

                QuestWindowConfig window = new QuestWindowConfig
                {
                    IsEnabled = false,
                    WindowStartTime = 0,
                    WindowEndTime = 0
                };

                ContractInfo contractInfo = new ContractInfo(
                    payment,
                    productList,
                    deliveryGuid,
                    window,
                    true,
                    600,
                    0,
                    false
                );

                // A customer without an NPC ID still gets the offer but no mapping, so it does not
                // mark the tier busy.
                string customerId = customer?.NPC?.ID;
                if (!string.IsNullOrWhiteSpace(customerId))
                {
                    _customerToEscort[customerId] = escort;
                    _customerToPayment[customerId] = payment;
                }

                EscortContractPatches.PrepareEscortContract(contractInfo, customer);
                customer.OfferContract(contractInfo);
                // An offer the gate refused leaves the customer without a date: drop the mapping,
                // or the tier stays busy.
                if (!string.IsNullOrWhiteSpace(customerId) && !EscortContractPatches.ContainsEscortProductPublic(customer.CurrentContract?.ProductList))
                    ClearEscortForCustomer(customerId);
                return true;
            }
            catch
            {
                // A throw while the offer is prepared or sent leaves no date either: drop the
                // mapping it recorded, or the customer and tier stay busy.
                string failedId = customer?.NPC?.ID;
                if (!string.IsNullOrWhiteSpace(failedId) && _customerToEscort.TryGetValue(failedId, out EscortInstance mapped)
                    && mapped == escort && !EscortContractPatches.ContainsEscortProductPublic(customer.CurrentContract?.ProductList))
                    ClearEscortForCustomer(failedId);
                return false;
            }
        }

        /// <summary>
        /// Builds save entries from the live map. The tier is stored as its integer value and a
        /// missing payment as 0, which the restore replaces with the product's base price. Entries
        /// with a null escort or a blank key are left out.
        /// </summary>
        public static List<EscortContractSaveEntry> SnapshotActiveContractsForSave()
        {
            List<EscortContractSaveEntry> snapshot = new List<EscortContractSaveEntry>();
            try
            {
                foreach (KeyValuePair<string, EscortInstance> kv in _customerToEscort)
                {
                    EscortInstance escort = kv.Value;
                    if (escort == null || string.IsNullOrWhiteSpace(kv.Key)) continue;

                    int payment = _customerToPayment.TryGetValue(kv.Key, out int stored) ? stored : 0;
                    snapshot.Add(new EscortContractSaveEntry
                    {
                        CustomerNpcId = kv.Key,
                        Tier = (int)escort.Tier,
                        Payment = payment
                    });
                }
            }
            catch { }
            return snapshot;
        }

        /// <summary>
        /// Clears live and pending contract state but not _initialized. A countdown of 0 makes the
        /// next activated Update attempt an offer at once.
        /// </summary>
        public static void ResetForSceneReload()
        {
            try
            {
                _customerToEscort.Clear();
                _customerToPayment.Clear();
                _pendingRestore.Clear();
                _restoreInitialDelay = -1f;
                _restoreTimeout = 0f;
                _restoreThrottle = 0f;
                _countdown = 0f;
            }
            catch { }
        }

        /// <summary>
        /// Live state is cleared immediately. Saved entries are re-offered later: after an 8 s
        /// delay, then every 2 s for up to ActiveUnlockedCap seconds.
        /// </summary>
        public static void RestoreActiveContractsFromSave(List<EscortContractSaveEntry> entries)
        {
            _customerToEscort.Clear();
            _customerToPayment.Clear();
            _pendingRestore.Clear();

            if (entries != null)
            {
                for (int i = 0; i < entries.Count; i++)
                    if (entries[i] != null && !string.IsNullOrWhiteSpace(entries[i].CustomerNpcId))
                        _pendingRestore.Add(entries[i]);
            }

            if (_pendingRestore.Count > 0)
            {
                _restoreInitialDelay = 8f;
                _restoreTimeout = ActiveUnlockedCap;
                _restoreThrottle = 0f;
                // New offers wait the initial floor, so they cannot take a tier before its saved date is re-offered.
                ScheduleNext(initial: true);
            }
            else
            {
                _restoreInitialDelay = -1f;
            }
        }

        /// <summary>
        /// While _restoreInitialDelay is positive this only counts down. After that the timeout and
        /// throttle tick together, and because the throttle starts at 0 the first attempt runs on
        /// the first frame after the delay. Example: with an 8 s delay, attempts follow at about 0,
        /// 2, 4 s and so on, until 45 s pass or nothing is left.
        /// </summary>
        private static void TickContractRestore(float deltaTime)
        {
            if (_pendingRestore.Count == 0 || _restoreInitialDelay < 0f) return;

            if (_restoreInitialDelay > 0f)
            {
                // Stops at 0: below 0 would read as idle and the restore would never run.
                _restoreInitialDelay = Mathf.Max(0f, _restoreInitialDelay - deltaTime);
                return;
            }

            _restoreTimeout -= deltaTime;
            _restoreThrottle -= deltaTime;

            if (_restoreThrottle <= 0f)
            {
                _restoreThrottle = 2f;
                try { ProcessPendingRestore(); }
                catch { }
            }

            if (_restoreTimeout <= 0f || _pendingRestore.Count == 0)
            {
                _pendingRestore.Clear();
                _restoreInitialDelay = -1f;
            }
        }

        private static void ProcessPendingRestore()
        {
            if (_pendingRestore.Count == 0) return;
            // Clients never restore contracts, so their pending list is dropped for good.
            if (!NetworkHelper.IsHost)
            {
                _pendingRestore.Clear();
                _restoreInitialDelay = -1f;
                return;
            }

            // When the intro is not activated or the locations are not ready, entries stay for the
            // next attempt.
            if (!BigPimpinIntro.IsActivated()) return;
            if (!BrothelDeliveryLocations.TryEnsureAll()) return;

            // Walks backwards so RemoveAt does not shift entries that have not yet been visited.
            for (int i = _pendingRestore.Count - 1; i >= 0; i--)
            {
                EscortContractSaveEntry entry = _pendingRestore[i];
                if (entry == null || string.IsNullOrWhiteSpace(entry.CustomerNpcId))
                {
                    _pendingRestore.RemoveAt(i);
                    continue;
                }
                // A customer who already has a mapping is not offered a second contract.
                if (_customerToEscort.ContainsKey(entry.CustomerNpcId))
                {
                    _pendingRestore.RemoveAt(i);
                    continue;
                }

                EscortTier tier;
                try { tier = (EscortTier)entry.Tier; }
                catch { _pendingRestore.RemoveAt(i); continue; }

                // A tier that is no longer unlocked is dropped for good. A missing product,
                // showroom escort or customer below only skips the entry until the next attempt or
                // the timeout.
                if (!EscortDealerUnlocks.IsUnlocked(tier))
                {
                    _pendingRestore.RemoveAt(i);
                    continue;
                }

                ProductDefinition product = EscortProductRegistry.Get(tier);
                EscortInstance escort = ShowroomEscorts.Get(ActiveShowroomLocation, tier);
                if (product == null || escort == null) continue;

                Customer customer = FindUnlockedCustomerById(entry.CustomerNpcId);
                if (customer == null) continue;

                int payment = entry.Payment > 0 ? entry.Payment : (int)product.BasePrice;
                // Unlike TryOfferContract, this path makes no busy, stock or cooldown check for
                // the tier. A true result removes the entry even if the mapping was cleared
                // afterwards.
                if (OfferEscortContract(customer, escort, product, payment))
                {
                    BPLog.Trace("handover", $"restored date contract after load customer='{entry.CustomerNpcId}' tier={tier} payment={payment}");
                    _pendingRestore.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Matches NPC IDs case-insensitively, like the map keys, and returns null on any
        /// exception.
        /// </summary>
        private static Customer FindUnlockedCustomerById(string id)
        {
            try
            {
                List<Customer> all = Customer.UnlockedCustomers;
                if (all == null || string.IsNullOrWhiteSpace(id)) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    Customer c = all[i];
                    string cid = c?.NPC?.ID;
                    if (!string.IsNullOrWhiteSpace(cid) && string.Equals(cid, id, StringComparison.OrdinalIgnoreCase))
                        return c;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A tier qualifies when its product exists, is listed in ProductManager, is unlocked and
        /// passes IsTierAvailable. One qualifying tier is chosen uniformly, and its showroom escort
        /// and product are returned. Fails when no tier qualifies or either lookup yields null.
        /// </summary>
        private static bool TryPickAvailableShowroomEscort(out EscortInstance escort, out ProductDefinition product)
        {
            escort = null;
            product = null;

            List<EscortTier> available = new List<EscortTier>();
            foreach (KeyValuePair<EscortTier, ProductDefinition> kv in EscortProductRegistry.All)
            {
                EscortTier tier = kv.Key;
                ProductDefinition candidate = kv.Value;
                if (candidate == null) continue;
                if (!IsProductListed(candidate)) continue;
                if (!EscortDealerUnlocks.IsUnlocked(tier)) continue;
                if (!IsTierAvailable(tier)) continue;
                available.Add(tier);
            }

            if (available.Count == 0) return false;

            EscortTier picked = available[_rng.Next(available.Count)];
            escort = ShowroomEscorts.Get(ActiveShowroomLocation, picked);
            product = EscortProductRegistry.Get(picked);
            return escort != null && product != null;
        }

        private static bool IsProductListed(ProductDefinition product)
        {
            try
            {
                List<ProductDefinition> listed = ProductManager.ListedProducts;
                return listed != null && listed.Contains(product);
            }
            catch { return false; }
        }

        /// <summary>
        /// Available means not busy, in stock at the showroom and off cooldown. If any check
        /// throws, the tier counts as available.
        /// </summary>
        private static bool IsTierAvailable(EscortTier tier)
        {
            try
            {
                if (IsTierBusy(tier)) return false;
                if (!EscortStockManager.IsAvailable(ActiveShowroomLocation, tier)) return false;
                return EscortCooldownManager.CanSellNow(ShowroomEscorts.Get(ActiveShowroomLocation, tier));
            }
            catch { return true; }
        }

        /// <summary>
        /// Skips the big_pimp ID, customers who are already mapped and customers not eligible for
        /// the tier. Customers whose BlackmailManager preferred tier matches are chosen first.
        /// Example: with two preferred and five other customers, one of the two is picked.
        /// </summary>
        private static Customer PickRandomUnlockedCustomer(EscortTier tier)
        {
            try
            {
                List<Customer> all = Customer.UnlockedCustomers;
                if (all == null || all.Count == 0) return null;

                List<Customer> preferred = new List<Customer>();
                List<Customer> fallback = new List<Customer>();
                for (int i = 0; i < all.Count; i++)
                {
                    Customer c = all[i];
                    ScheduleOne.NPCs.NPC gameNpc = c?.NPC;
                    if (gameNpc == null) continue;
                    if (string.Equals(gameNpc.ID, "big_pimp", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(gameNpc.ID) && _customerToEscort.ContainsKey(gameNpc.ID)) continue;
                    if (!IsEligibleForTier(gameNpc, tier)) continue;

                    EscortTier customerTier = BlackmailManager.GetPreferredTier(gameNpc);
                    if (customerTier == tier) preferred.Add(c);
                    else fallback.Add(c);
                }

                List<Customer> pool = preferred.Count > 0 ? preferred : fallback;
                if (pool.Count == 0) return null;
                return pool[_rng.Next(pool.Count)];
            }
            catch { return null; }
        }

        /// <summary>
        /// Executive and Presidential go to any customer. Other tiers go only to customers whose
        /// region maps to the showroom location, and an exception counts as eligible.
        /// </summary>
        private static bool IsEligibleForTier(ScheduleOne.NPCs.NPC gameNpc, EscortTier tier)
        {
            try
            {
                if (gameNpc == null) return false;
                if (tier == EscortTier.Executive || tier == EscortTier.Presidential) return true;

                string locId = EscortLocations.GetLocationIdForRegion(gameNpc.Region);
                return string.Equals(locId, ActiveShowroomLocation, StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        private static string ResolveCustomerName(Customer customer)
        {
            try
            {
                string id = customer?.NPC?.ID;
                return string.IsNullOrWhiteSpace(id) ? "customer" : id;
            }
            catch { return "customer"; }
        }

        /// <summary>
        /// The base wait is uniform in [180, 360) s, so the 60 s floor never binds there. When the
        /// intro is active and some tier qualifies, the wait is capped at 45 s, and an initial
        /// schedule raises it back to 60 s. Example: t = 0.5 gives 270 s, capped to 45 s, or 60 s
        /// when initial.
        /// </summary>
        private static void ScheduleNext(bool initial)
        {
            float t = (float)_rng.NextDouble();
            float next = MinInterval + (MaxInterval - MinInterval) * t;
            next = Mathf.Max(HardFloor, next);

            if (BigPimpinIntro.IsActivated() && HasUnlockedListedTier())
            {
                next = Mathf.Min(next, ActiveUnlockedCap);
            }

            if (initial) next = Mathf.Max(next, HardFloor);
            _countdown = next;
        }

        /// <summary>
        /// Uses the same filter as TryPickAvailableShowroomEscort and stops at the first qualifying
        /// tier. Any exception gives false.
        /// </summary>
        private static bool HasUnlockedListedTier()
        {
            try
            {
                foreach (KeyValuePair<EscortTier, ProductDefinition> kv in EscortProductRegistry.All)
                {
                    EscortTier tier = kv.Key;
                    ProductDefinition candidate = kv.Value;
                    if (candidate == null) continue;
                    if (!EscortDealerUnlocks.IsUnlocked(tier)) continue;
                    if (!IsProductListed(candidate)) continue;
                    if (!IsTierAvailable(tier)) continue;
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
