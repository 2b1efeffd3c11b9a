/*
 * Counts and removes cocaine stacks from the player's inventory, from a storage entity's slots or
 * from a caller's slot list, and sorts cocaine baggies into escort tiers by quality.
 * Player-inventory methods fetch slots through GetAllSlots, while storage methods read
 * StorageEntity.ItemSlots; all walk the slots in list order and skip any slot or instance whose
 * read throws or is null. The item tests build on each other: IsCoke checks the exact definition
 * ID, IsCokeBaggie adds baggie packaging, TryGetBaggieQuality adds a quality read, and the tier
 * helpers map that quality to the tiers whose floor it meets. The tier scans share the static
 * _qualifyBuf list, so they must not run concurrently. Failures are logged and turned into false,
 * zero or partly filled results instead of being thrown.
 */
using S1API.Logging;
using MelonLoader;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ScheduleOne.PlayerScripts;
using ScheduleOne.ItemFramework;
using UnityEngine;
using ScheduleOne.DevUtilities;
using System;
using ScheduleOne.Product;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Holds no state apart from the shared tier buffer; every public method fetches its slots
    /// fresh on each call instead of caching them.
    /// </summary>
    public static class InventoryHelper
    {
        /// <summary>
        /// Compared case-insensitively in IsCokeBaggie and IsMixedCocaineBaggie; an item in any
        /// other packaging fails both tests.
        /// </summary>
        private const string BaggiePackagingId = "baggie";

        /// <summary>
        /// Takes amount units of exact-ID cocaine in any packaging, walking slots in list order,
        /// and returns true only when the full amount was taken.
        /// </summary>
        public static bool RemoveCoke(int amount)
        {
            // A zero or negative request returns false rather than true, so a caller cannot read
            // "nothing to remove" as success.
            if (amount <= 0) return false;

            try
            {
                var slots = GetAllSlots();
                if (slots == null) return false;

                // Counting first refuses a short inventory before any slot changes, so the loop
                // below only runs when it can bring remaining to zero.
                var cokeInInventory = CountCoke(slots);
                if (cokeInInventory < amount)
                {
                    BPLog.DebugWarn($"[bigpimpin] Not enough coke: have {cokeInInventory}, need {amount}");
                    return false;
                }

                int remaining = amount;
                for (int i = 0; i < slots.Count; i++)
                {
                    if (remaining <= 0) break;

                    ItemSlot slot;
                    // Each read sits in its own try, so one unreadable slot is skipped instead of
                    // ending the whole removal.
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (instance == null || !IsCoke(instance)) continue;

                    int qty = instance.Quantity;
                    if (qty <= 0) continue;

                    // With stacks of 3 and 5 and amount 6: the 3-stack is cleared (remaining 3),
                    // then the 5-stack is cut by 3 and keeps 2.
                    if (qty < remaining)
                    {
                        remaining -= qty;
                        slot.ClearStoredInstance(false);
                    }
                    else if (qty == remaining)
                    {
                        slot.ClearStoredInstance(false);
                        remaining = 0;
                    }
                    else
                    {
                        // Only a partial take changes the quantity in place and then calls
                        // ReplicateStoredInstance; emptied stacks are cleared instead.
                        slot.ChangeQuantity(-remaining, false);
                        slot.ReplicateStoredInstance();
                        remaining = 0;
                    }
                }

                // An exception part way through returns false from the catch, and slots already
                // cleared stay cleared.
                return remaining == 0;
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[bigpimpin] RemoveCoke failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Total of exact-ID cocaine across all player slots, whatever the packaging; 0 stands for
        /// both an empty inventory and a failed lookup.
        /// </summary>
        public static int GetCokeAmount()
        {
            try
            {
                var slots = GetAllSlots();
                if (slots == null)
                {
                    BPLog.DebugWarn("[bigpimpin] GetCokeAmount: no slots found");
                    return 0;
                }

                return CountCoke(slots);
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[bigpimpin] GetCokeAmount failed: {ex}");
                return 0;
            }
        }


        /// <summary>
        /// Writes one debug line per occupied slot; the index is the list position, so empty slots
        /// leave gaps in the numbering.
        /// </summary>
        public static void DebugLogAllItems()
        {
            try
            {
                var slots = GetAllSlots();
                if (slots == null)
                {
                    BPLog.Debug("[DEBUG] No slots found");
                    return;
                }

                BPLog.Debug($"[DEBUG] Inventory has {slots.Count} slots:");

                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (instance == null) continue;

                    // "unknown" marks a missing or unreadable definition, while "null" marks a
                    // definition whose ID or Name is null.
                    string id = "unknown";
                    string name = "unknown";
                    try
                    {
                        var definition = instance.Definition;
                        if (definition != null) { id = definition.ID ?? "null"; name = definition.Name ?? "null"; }
                    }
                    catch { }

                    BPLog.Debug($"[DEBUG] Slot {i}: ID='{id}' Name='{name}' Qty={instance.Quantity}");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[DEBUG] DebugLogAllItems failed: {ex}");
            }
        }

        /// <summary>
        /// Get ALL inventory slots.
        /// </summary>
        private static List<ItemSlot>? GetAllSlots()
        {
            try
            {
                // A null singleton, or any exception below, gives null, which every caller treats
                // as an empty inventory or a failed removal.
                var inventory = PlayerSingleton<PlayerInventory>.Instance;
                if (inventory == null)
                {
                    BPLog.DebugWarn("[bigpimpin] PlayerInventory.Instance is null");
                    return null;
                }

                return inventory.GetAllInventorySlots();
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] GetAllSlots failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sums Quantity over every IsCoke stack; slots that throw on access or hold nothing add 0.
        /// </summary>
        private static int CountCoke(List<ItemSlot> slots)
        {
            int total = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemSlot slot;
                try { slot = slots[i]; } catch { continue; }
                if (slot == null) continue;

                ItemInstance instance;
                try { instance = slot.ItemInstance; } catch { continue; }
                if (instance == null) continue;

                if (IsCoke(instance))
                    total += instance.Quantity;
            }
            return total;
        }

        // EXACT COKE ONLY - no bricks or other variants.
        private static readonly string CokeExactId = "cocaine";

        /// <summary>
        /// Matches only the exact ID, ignoring case, so "Cocaine" matches but items with any other
        /// ID do not; packaging is not looked at, and any exception means no match.
        /// </summary>
        private static bool IsCoke(ItemInstance item)
        {
            try
            {
                if (item == null) return false;

                var def = item.Definition;
                if (def == null) return false;

                string id = def.ID;
                if (!string.IsNullOrEmpty(id))
                {
                    return id.Equals(CokeExactId, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Count cocaine-in-baggie ItemInstances (excludes bricks and other coke packaging).
        /// </summary>
        public static int GetCokeBaggieCount()
        {
            try
            {
                var slots = GetAllSlots();
                if (slots == null) return 0;

                int total = 0;
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    // IsCokeBaggie returns false for a null instance, so no separate null check is
                    // needed here.
                    if (!IsCokeBaggie(instance)) continue;
                    // Quantities are summed, not stacks counted: two slots of 10 give 20.
                    total += instance.Quantity;
                }

                return total;
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] GetCokeBaggieCount: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Remove cocaine-in-baggie instances only (bricks untouched).
        /// </summary>
        public static bool RemoveCokeBaggies(int amount)
        {
            if (amount <= 0) return false;

            try
            {
                var slots = GetAllSlots();
                if (slots == null) return false;

                // GetCokeBaggieCount fetches the slots again on its own; a short total refuses the
                // whole removal before any slot changes.
                if (GetCokeBaggieCount() < amount) return false;

                int remaining = amount;
                for (int i = 0; i < slots.Count && remaining > 0; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (!IsCokeBaggie(instance)) continue;

                    int qty = instance.Quantity;
                    if (qty <= 0) continue;

                    // Unlike RemoveCoke, an equal quantity falls into this branch and clears the
                    // stack: with amount 4 and stacks of 4 and 6, the first is cleared and the
                    // loop stops.
                    if (qty <= remaining)
                    {
                        remaining -= qty;
                        slot.ClearStoredInstance(false);
                    }
                    else
                    {
                        slot.ChangeQuantity(-remaining, false);
                        slot.ReplicateStoredInstance();
                        remaining = 0;
                    }
                }

                return remaining == 0;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[bigpimpin] RemoveCokeBaggies: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Plain cocaine packed in a baggie.
        /// </summary>
        private static bool IsCokeBaggie(ItemInstance item)
        {
            try
            {
                if (item == null) return false;
                var def = item.Definition;
                if (def == null) return false;
                if (!string.Equals(def.ID, CokeExactId, StringComparison.OrdinalIgnoreCase)) return false;

                // Packaging is read through the ProductItemInstance cast, so an item that fails
                // the cast is rejected even when its ID is cocaine.
                ProductItemInstance? pi = Compat.GameCompat.TryCast<ProductItemInstance>(item);
                if (pi == null) return false;
                var packaging = pi.AppliedPackaging;
                if (packaging == null) return false;

                return string.Equals(packaging.ID, BaggiePackagingId, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same sum as GetCokeBaggieCount, taken over the given storage's slots; a null storage or
        /// slot list gives 0.
        /// </summary>
        public static int CountCokeBaggiesInStorage(ScheduleOne.Storage.StorageEntity storage)
        {
            if (storage == null) return 0;

            try
            {
                var slots = storage.ItemSlots;
                if (slots == null) return 0;

                int total = 0;
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (!IsCokeBaggie(instance)) continue;
                    total += instance.Quantity;
                }

                return total;
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] CountCokeBaggiesInStorage: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns how many baggies it actually took, which can be less than amount: no total is
        /// checked first, so a short storage gives up all its baggies instead of being left alone.
        /// </summary>
        public static int RemoveCokeBaggiesFromStorage(ScheduleOne.Storage.StorageEntity storage, int amount)
        {
            if (storage == null || amount <= 0) return 0;

            try
            {
                var slots = storage.ItemSlots;
                if (slots == null) return 0;

                int removed = 0;
                int remaining = amount;
                for (int i = 0; i < slots.Count && remaining > 0; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (!IsCokeBaggie(instance)) continue;

                    int qty = instance.Quantity;
                    if (qty <= 0) continue;

                    if (qty <= remaining)
                    {
                        remaining -= qty;
                        removed += qty;
                        slot.ClearStoredInstance(false);
                    }
                    else
                    {
                        slot.ChangeQuantity(-remaining, false);
                        slot.ReplicateStoredInstance();
                        // removed plus remaining equals amount after every step in both branches.
                        removed += remaining;
                        remaining = 0;
                    }
                }

                // On an exception the catch returns 0 even if some stacks were already cleared.
                return removed;
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[bigpimpin] RemoveCokeBaggiesFromStorage: " + ex);
                return 0;
            }
        }

        // ---- Quality tiering (cocaine-baggie hard-check floors) -------------

        /// <summary>
        /// Hard-check floors: each tier only ever consumes baggies of its base
        /// quality or higher — no downshifting.
        /// </summary>
        private static EQuality MinQualityForTier(Brothel.EscortTier tier)
        {
            // Street and any tier not listed fall to the Trash floor, which admits every quality.
            switch (tier)
            {
                case Brothel.EscortTier.Madam: return EQuality.Standard;
                case Brothel.EscortTier.Executive: return EQuality.Premium;
                case Brothel.EscortTier.Presidential: return EQuality.Heavenly;
                default: return EQuality.Trash;
            }
        }

        /// <summary>Qualities a tier's pantry may hold (floor and above).</summary>
        public static EQuality[] GetAcceptedQualities(Brothel.EscortTier tier)
        {
            // Example: Executive gives the floor Premium, so the result is Premium and Heavenly;
            // Street gives all five.
            EQuality min = MinQualityForTier(tier);
            EQuality[] all =
            {
                EQuality.Trash, EQuality.Poor, EQuality.Standard, EQuality.Premium, EQuality.Heavenly
            };

            var accepted = new List<EQuality>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                // The >= test compares EQuality's underlying values, so the result follows the
                // floor only as far as those values rise in the order listed above.
                if (all[i] >= min) accepted.Add(all[i]);
            }

            return accepted.ToArray();
        }

        /// <summary>
        /// Quality of a cocaine baggie. Standard is the default when the baggie
        /// carries no readable quality.
        /// </summary>
        private static bool TryGetBaggieQuality(ItemInstance item, out EQuality quality)
        {
            // The out value is set before any test, but callers read it only when true comes back;
            // a cocaine baggie that fails the QualityItemInstance cast returns false and is left
            // out of the quality path.
            quality = EQuality.Standard;
            if (!IsCokeBaggie(item)) return false;

            try
            {
                var qii = Compat.GameCompat.TryCast<QualityItemInstance>(item);
                if (qii == null) return false;
                quality = qii.Quality;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool MatchesTier(EQuality quality, Brothel.EscortTier tier)
        {
            // Rebuilds the accepted array on each call, so this equals quality >= the tier's
            // floor: Premium matches Street, Madam and Executive but not Presidential.
            EQuality[] accepted = GetAcceptedQualities(tier);
            for (int i = 0; i < accepted.Length; i++)
            {
                if (accepted[i] == quality) return true;
            }
            return false;
        }

        // Order: highest tier first. The buffer is reused each scan; callers
        // never store it.
        private static readonly Brothel.EscortTier[] _tiersDescending =
        {
            Brothel.EscortTier.Presidential,
            Brothel.EscortTier.Executive,
            Brothel.EscortTier.Madam,
            Brothel.EscortTier.Street
        };
        /// <summary>
        /// Capacity 4 fits the four entries of _tiersDescending, the most
        /// GetQualifyingTiersDescending can add.
        /// </summary>
        private static readonly List<Brothel.EscortTier> _qualifyBuf = new List<Brothel.EscortTier>(4);

        /// <summary>
        /// Fills result, highest tier first, with tiers that are unlocked, not flagged by IsSupaHoe
        /// for MidnightSuites, and whose floor the quality meets; Presidential is left out when
        /// presRequiresMix is set, because that tier then takes only mixed stock.
        /// </summary>
        private static void GetQualifyingTiersDescending(
            EQuality quality,
            bool presRequiresMix,
            List<Brothel.EscortTier> result)
        {
            // Clearing first lets the shared buffer be passed in again on every slot without
            // carrying tiers over from the last one.
            result.Clear();
            for (int i = 0; i < _tiersDescending.Length; i++)
            {
                Brothel.EscortTier tier = _tiersDescending[i];
                if (tier == Brothel.EscortTier.Presidential && presRequiresMix) continue;
                if (!NPC.EscortDealerUnlocks.IsUnlocked(tier)) continue;
                try
                {
                    // An exception from IsSupaHoe is ignored, so the tier stays eligible.
                    if (Brothel.EscortStockManager.IsSupaHoe("MidnightSuites", tier)) continue;
                }
                catch { }
                // Example: Heavenly with all tiers unlocked, none flagged and presRequiresMix off
                // gives Presidential, Executive, Madam, Street; Standard gives Madam, Street.
                if (MatchesTier(quality, tier)) result.Add(tier);
            }
        }

        /// <summary>
        /// Per-tier counter: each unit goes to the tier with the least stock.
        /// On ties, the earlier (higher) tier in the list wins.
        /// </summary>
        private static void DistributeByNeed(
            List<Brothel.EscortTier> tiers,
            int qty,
            Dictionary<Brothel.EscortTier, int> sink)
        {
            // sink must already hold a key for every tier passed in, since the += indexer throws
            // for a missing key; the storage drain seeds all four tiers.
            if (tiers == null || tiers.Count == 0 || qty <= 0) return;
            if (tiers.Count == 1)
            {
                sink[tiers[0]] += qty;
                return;
            }

            // Perceived stock is the manager's current MidnightSuites stock plus what this drain
            // has already assigned, so stacks earlier in the same scan count toward the balance; a
            // GetStock failure counts as 0.
            float[] perceived = new float[tiers.Count];
            for (int i = 0; i < tiers.Count; i++)
            {
                float pool = 0f;
                try
                {
                    pool = Brothel.EscortStockManager.GetStock(
                        "MidnightSuites",
                        tiers[i]);
                }
                catch { }
                if (sink.TryGetValue(tiers[i], out int cur))
                {
                    pool += cur;
                }
                perceived[i] = pool;
            }

            // Tiers Executive and Madam with perceived 4 and 2 and qty 3: units go to Madam (3),
            // Madam (4), then the 4–4 tie goes to Executive; result Executive +1, Madam +2.
            for (int n = 0; n < qty; n++)
            {
                int bestLine = 0;
                for (int i = 1; i < tiers.Count; i++)
                {
                    // Strict < keeps the earliest tier on a tie, which is the highest one because
                    // the list is built in descending order.
                    if (perceived[i] < perceived[bestLine]) bestLine = i;
                }
                sink[tiers[bestLine]] += 1;
                perceived[bestLine] += 1f;
            }
        }

        /// <summary>
        /// Cocaine-base mixed products in a baggie, but NOT pure cocaine.
        /// </summary>
        private static bool IsMixedCocaineBaggie(ItemInstance item)
        {
            try
            {
                if (item == null) return false;
                var def = item.Definition;
                if (def == null) return false;
                if (string.Equals(def.ID, CokeExactId, StringComparison.OrdinalIgnoreCase)) return false;  // pure cocaine handled by quality path

                // The instance must be a product with packaging and its definition a
                // ProductDefinition of drug type cocaine, so cocaine-base mixes are found by type
                // rather than by ID.
                ProductItemInstance? pi = Compat.GameCompat.TryCast<ProductItemInstance>(item);
                if (pi == null) return false;

                ProductDefinition? product = Compat.GameCompat.TryCast<ProductDefinition>(def);
                if (product == null) return false;
                if (product.DrugType != EDrugType.Cocaine) return false;  // cocaine-base pool only

                var packaging = pi.AppliedPackaging;
                if (packaging == null) return false;
                if (!string.Equals(packaging.ID, BaggiePackagingId, StringComparison.OrdinalIgnoreCase)) return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Presidential mix: Heavenly quality + at least one effect.</summary>
        private static bool IsPresidentialMixedHeavenly(ItemInstance item)
        {
            try
            {
                if (!IsMixedCocaineBaggie(item)) return false;
                var qii = Compat.GameCompat.TryCast<QualityItemInstance>(item);
                if (qii == null) return false;
                // Quality must be exactly Heavenly; a Premium mix is rejected.
                if (qii.Quality != EQuality.Heavenly) return false;

                // Effects come from the definition cast to PropertyItemDefinition; a failed cast,
                // null list or empty list rejects the item.
                var prop = Compat.GameCompat.TryCast<PropertyItemDefinition>(item.Definition);
                if (prop == null) return false;

                var effects = prop.Properties;
                if (effects == null) return false;
                return effects.Count >= 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Predicts the tier split without touching the storage: each qualifying stack is credited
        /// whole to its highest qualifying tier, while DrainCokeBaggiesByTierFromStorage spreads
        /// stacks by need, so the two maps can differ for the same contents.
        /// </summary>
        public static Dictionary<Brothel.EscortTier, int> CountCokeBaggiesByTierInStorage(
            ScheduleOne.Storage.StorageEntity storage)
        {
            // All four tiers start at 0 so callers can index any tier, and a null storage or an
            // exception still returns this full map.
            var counts = new Dictionary<Brothel.EscortTier, int>
            {
                { Brothel.EscortTier.Street, 0 },
                { Brothel.EscortTier.Madam, 0 },
                { Brothel.EscortTier.Executive, 0 },
                { Brothel.EscortTier.Presidential, 0 }
            };
            if (storage == null) return counts;

            try
            {
                var slots = storage.ItemSlots;
                if (slots == null) return counts;

                // Read once per scan so every slot is judged under the same setting.
                bool presRequiresMix = ModConfig.PresidentialRequiresMixedHeavenly;

                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance? instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (instance == null) continue;

                    int qty = instance.Quantity;
                    if (qty <= 0) continue;

                    // Baggies with a readable quality take the quality path; anything else is
                    // tested as a Presidential mix only when the mix setting is on.
                    if (TryGetBaggieQuality(instance, out EQuality quality))
                    {
                        GetQualifyingTiersDescending(quality, presRequiresMix, _qualifyBuf);
                        if (_qualifyBuf.Count > 0)
                        {
                            counts[_qualifyBuf[0]] += qty;  // highest qualifying tier first
                        }
                    }
                    else if (presRequiresMix && IsPresidentialMixedHeavenly(instance)
                        && NPC.EscortDealerUnlocks.IsUnlocked(Brothel.EscortTier.Presidential)
                        && !Brothel.EscortStockManager.IsSupaHoe("MidnightSuites", Brothel.EscortTier.Presidential))
                    {
                        // These unlock and IsSupaHoe checks sit outside any inner try, so an
                        // exception from them ends the scan in the outer catch with the counts
                        // gathered so far.
                        counts[Brothel.EscortTier.Presidential] += qty;
                    }
                }
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] CountCokeBaggiesByTierInStorage: " + ex.Message);
            }

            return counts;
        }

        /// <summary>
        /// Classifies stacks the same way as the count, but clears every stack it credits and
        /// splits quality-path stacks across qualifying tiers with DistributeByNeed; the map
        /// returned holds the units taken per tier.
        /// </summary>
        public static Dictionary<Brothel.EscortTier, int> DrainCokeBaggiesByTierFromStorage(
            ScheduleOne.Storage.StorageEntity storage)
        {
            var counts = new Dictionary<Brothel.EscortTier, int>
            {
                { Brothel.EscortTier.Street, 0 },
                { Brothel.EscortTier.Madam, 0 },
                { Brothel.EscortTier.Executive, 0 },
                { Brothel.EscortTier.Presidential, 0 }
            };
            if (storage == null) return counts;

            try
            {
                var slots = storage.ItemSlots;
                if (slots == null) return counts;

                bool presRequiresMix = ModConfig.PresidentialRequiresMixedHeavenly;

                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance? instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (instance == null) continue;

                    int qty = instance.Quantity;
                    if (qty <= 0) continue;

                    if (TryGetBaggieQuality(instance, out EQuality quality))
                    {
                        GetQualifyingTiersDescending(quality, presRequiresMix, _qualifyBuf);
                        if (_qualifyBuf.Count == 0) continue;  // no qualifying tier: leave it in the stash
                        // The shared buffer is passed in directly; DistributeByNeed only reads it,
                        // so it is not changed before the next slot refills it.
                        DistributeByNeed(_qualifyBuf, qty, counts);
                        // The credit comes before the clear and an exception from the clear is
                        // swallowed, so the returned counts include the stack either way.
                        try { slot.ClearStoredInstance(false); } catch { }
                    }
                    else if (presRequiresMix && IsPresidentialMixedHeavenly(instance)
                        && NPC.EscortDealerUnlocks.IsUnlocked(Brothel.EscortTier.Presidential)
                        && !Brothel.EscortStockManager.IsSupaHoe("MidnightSuites", Brothel.EscortTier.Presidential))
                    {
                        counts[Brothel.EscortTier.Presidential] += qty;
                        try { slot.ClearStoredInstance(false); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception the partly filled counts are still returned for the stacks
                // already handled.
                MelonLogger.Error("[bigpimpin] DrainCokeBaggiesByTierFromStorage: " + ex);
            }

            return counts;
        }

        /// <summary>
        /// Clears every matching stack in the player's inventory for one tier, with no amount
        /// limit, and returns the units taken; unlike the storage drain it does not check unlocks
        /// or IsSupaHoe.
        /// </summary>
        public static int DrainCokeBaggiesByTierFromPlayerInventory(Brothel.EscortTier tier)
        {
            try
            {
                var slots = GetAllSlots();
                if (slots == null) return 0;

                bool presRequiresMix = ModConfig.PresidentialRequiresMixedHeavenly;

                int drained = 0;
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot slot;
                    try { slot = slots[i]; } catch { continue; }
                    if (slot == null) continue;

                    ItemInstance? instance;
                    try { instance = slot.ItemInstance; } catch { continue; }
                    if (instance == null) continue;

                    int qty = instance.Quantity;
                    if (qty <= 0) continue;

                    bool matches = false;
                    // Example: a Premium baggie drained for Madam matches (floor Standard), but
                    // for Presidential it does not.
                    if (TryGetBaggieQuality(instance, out EQuality quality))
                    {
                        // With the mix setting on, quality-path baggies never match Presidential;
                        // with it off, the else branch is skipped and mixed items match no tier.
                        if (!(tier == Brothel.EscortTier.Presidential && presRequiresMix))
                        {
                            matches = MatchesTier(quality, tier);
                        }
                    }
                    else if (tier == Brothel.EscortTier.Presidential && presRequiresMix)
                    {
                        matches = IsPresidentialMixedHeavenly(instance);
                    }
                    if (!matches) continue;

                    // The total grows before the clear, and an exception from the clear is
                    // swallowed, so the stack is counted either way.
                    drained += qty;
                    try { slot.ClearStoredInstance(false); } catch { }
                }

                return drained;
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] DrainCokeBaggiesByTierFromPlayerInventory: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Same matching rules as DrainCokeBaggiesByTierFromPlayerInventory over a slot list the
        /// caller supplies; a null list gives 0.
        /// </summary>
        public static int DrainCokeBaggiesByTierFromSlots(List<ItemSlot> slots, Brothel.EscortTier tier)
        {
            try
            {
                if (slots == null) return 0;
                bool presRequiresMix = ModConfig.PresidentialRequiresMixedHeavenly;

                int drained = 0;
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot s;
                    try { s = slots[i]; } catch { continue; }
                    if (s == null) continue;

                    ItemInstance? inst;
                    try { inst = s.ItemInstance; } catch { continue; }
                    if (inst == null) continue;

                    int qty = inst.Quantity;
                    if (qty <= 0) continue;

                    bool matches = false;
                    if (TryGetBaggieQuality(inst, out EQuality quality))
                    {
                        if (!(tier == Brothel.EscortTier.Presidential && presRequiresMix))
                        {
                            matches = MatchesTier(quality, tier);
                        }
                    }
                    else if (tier == Brothel.EscortTier.Presidential && presRequiresMix)
                    {
                        matches = IsPresidentialMixedHeavenly(inst);
                    }
                    if (!matches) continue;

                    // Quantities add across all matching stacks: stacks of 5 and 7 return 12.
                    drained += qty;
                    try { s.ClearStoredInstance(false); } catch { }
                }

                return drained;
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] DrainCokeBaggiesByTierFromSlots: " + ex.Message);
                return 0;
            }
        }
    }
}
