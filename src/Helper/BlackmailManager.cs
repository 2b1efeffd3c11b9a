/*
 * Tracks which blackmail leverage the player has earned over escort clients and which of it is
 * switched on, then turns active leverage into game effects. A finished escort date passes through
 * TryClassify, which matches the client NPC against name and id substrings for the date's tier,
 * and unlocks either a per-class entry in _state or a per-business entry in _businessState before
 * sending messages and pushing a save. Active entries drive shop price factors, police-search and
 * curfew blocks, and a weekly tithe ticked by elapsed day. Both dictionaries are static and shared
 * by every caller; LoadFromSave replaces them wholesale and SnapshotForSave flattens them back
 * into save entries. Shops are identified by reflection, by finding a member whose type name
 * contains "ShopInterface" and reading its ShopName and ShopCode.
 */
using System;
using System.Collections.Generic;
using bigpimpin;
using bigpimpin.Brothel;
using bigpimpin.Messaging;
using ScheduleOne.Economy;
using ScheduleOne.NPCs;

namespace bigpimpin.Helper
{
    using NPC = ScheduleOne.NPCs.NPC;

    /// <summary>
    /// All state is static, so it lasts for the whole process and is wiped and rebuilt only by
    /// LoadFromSave.
    /// </summary>
    internal static class BlackmailManager
    {
        /// <summary>
        /// Canonical business keys; they are already trimmed and lowercase, so they equal the
        /// output of NormalizeBusinessKey and can serve as switch labels in BusinessDisplayName.
        /// </summary>
        public const string BusinessConstruction = "thompson_construction";
        public const string BusinessMotelOffice = "motel_office";
        public const string BusinessPawnShop = "pawn_shop";
        public const string BusinessChineseRestaurant = "chinese_restaurant";
        public const string BusinessJerrysTent = "jerrys_tent";
        public const string BusinessWestGasMart = "west_gas_mart";
        public const string BusinessBarbershop = "barbershop";
        public const string BusinessBleuballsBoutique = "bleuballs_boutique";
        public const string BusinessTownHall = "town_hall";
        public const string BusinessRealEstate = "real_estate";
        public const string BusinessDanHardware = "dan_hardware";

        /// <summary>
        /// Per-class leverage. The BusinessOwner entry here is only an umbrella flag, set whenever
        /// any business unlocks; the per-shop detail lives in _businessState.
        /// </summary>
        private static readonly Dictionary<BlackmailTargetClass, BlackmailSaveEntry> _state =
            new Dictionary<BlackmailTargetClass, BlackmailSaveEntry>();
        /// <summary>
        /// Per-business leverage keyed by normalized business key; the comparer ignores case,
        /// although keys are lowercased on the way in anyway.
        /// </summary>
        private static readonly Dictionary<string, BlackmailSaveEntry> _businessState =
            new Dictionary<string, BlackmailSaveEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Street never qualifies; Madam qualifies only business owners, Executive only cops, and
        /// Presidential checks mayor, then priest, then business owner. Any exception yields false.
        /// targetClass is set to BusinessOwner even on a false return, so callers must check the
        /// result first.
        /// </summary>
        public static bool TryClassify(Customer customer, EscortTier tier, out BlackmailTargetClass targetClass)
        {
            targetClass = BlackmailTargetClass.BusinessOwner;

            try
            {
                if (tier == EscortTier.Street)
                    return false;

                NPC npc = customer?.NPC;
                if (npc == null)
                    return false;

                // The discarded key only proves the NPC maps to some business;
                // OnEscortDateCompleted resolves it again to get the key itself.
                if (tier == EscortTier.Madam && TryResolveBusinessKey(npc, out _))
                {
                    targetClass = BlackmailTargetClass.BusinessOwner;
                    return true;
                }

                if (tier == EscortTier.Executive && IsCop(npc))
                {
                    targetClass = BlackmailTargetClass.Cop;
                    return true;
                }

                // Order matters here: the town-hall needles include the mayor's name, so that NPC
                // counts as Mayor on a Presidential date but as a BusinessOwner (town_hall) on a
                // Madam date.
                if (tier == EscortTier.Presidential)
                {
                    if (IsMayor(npc))
                    {
                        targetClass = BlackmailTargetClass.Mayor;
                        return true;
                    }

                    if (IsPriest(npc))
                    {
                        targetClass = BlackmailTargetClass.Priest;
                        return true;
                    }

                    if (TryResolveBusinessKey(npc, out _))
                    {
                        targetClass = BlackmailTargetClass.BusinessOwner;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Unlocks leverage once per target: each business unlocks separately, while for the other
        /// classes a later date after unlock returns early with no messages. Unlocking sets only
        /// Unlocked; nothing becomes Active until Activate or ActivateBusiness runs.
        /// </summary>
        public static void OnEscortDateCompleted(Customer customer, EscortTier tier)
        {
            try
            {
                BlackmailTargetClass targetClass;
                if (!TryClassify(customer, tier, out targetClass))
                    return;

                string businessKey = null;
                if (targetClass == BlackmailTargetClass.BusinessOwner)
                {
                    // If the key cannot be resolved a second time, nothing is unlocked even though
                    // classification succeeded.
                    if (!TryResolveBusinessKey(customer?.NPC, out businessKey))
                        return;

                    if (IsBusinessUnlocked(businessKey))
                        return;
                }
                else if (IsUnlocked(targetClass))
                {
                    return;
                }

                // SetBusinessUnlocked also marks the BusinessOwner umbrella entry in _state as
                // unlocked.
                if (targetClass == BlackmailTargetClass.BusinessOwner)
                    SetBusinessUnlocked(businessKey, true);
                else
                    SetUnlocked(targetClass, true);
                // The name is read under its own guard so a throwing NPC getter still lets the
                // notices go out, with a null name.
                string unlockedNpcName = null;
                try
                {
                    unlockedNpcName = customer?.NPC?.FullName;
                }
                catch
                {
                }

                // The unlock is already recorded in memory before any message; the lore message
                // and the save push each sit in their own try, so a failure in one does not stop
                // the next.
                BigPimpMessaging.SendBlackmailUnlock(targetClass, unlockedNpcName);
                try
                {
                    BigPimpMessaging.SendEscortMessageExternal(
                        tier, EscortReminderTexts.BlackmailLore(tier, targetClass, unlockedNpcName));
                }
                catch
                {
                }

                try
                {
                    // Skipped when no save instance exists; the unlocked state then stays in
                    // memory only until something else saves it.
                    BigPimpinSaveData.Instance?.PushNow();
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same unlock as a normal date, gated by IsEligibleDealerDate; every failure is swallowed.
        /// </summary>
        public static void OnEscortDealerDateCompleted(Customer customer, EscortTier tier, string locationId, EscortInstance escort)
        {
            try
            {
                if (!IsEligibleDealerDate(tier, locationId, escort))
                    return;

                OnEscortDateCompleted(customer, tier);
            }
            catch
            {
            }
        }

        /// <summary>
        /// False when no entry exists for the class.
        /// </summary>
        public static bool IsUnlocked(BlackmailTargetClass targetClass)
        {
            BlackmailSaveEntry entry;
            return _state.TryGetValue(targetClass, out entry) && entry.Unlocked;
        }

        public static bool IsActive(BlackmailTargetClass targetClass)
        {
            BlackmailSaveEntry entry;
            return _state.TryGetValue(targetClass, out entry) && entry.Active;
        }

        /// <summary>
        /// Expects a normalized key as produced by TryResolveBusinessKey; the comparer ignores case
        /// but not surrounding whitespace. Blank keys return false.
        /// </summary>
        public static bool IsBusinessActive(string businessKey)
        {
            if (string.IsNullOrWhiteSpace(businessKey))
                return false;

            BlackmailSaveEntry entry;
            return _businessState.TryGetValue(businessKey, out entry) && entry.Active;
        }

        /// <summary>
        /// For BusinessOwner, Active is copied from Unlocked for every business, then the umbrella
        /// entry is set unlocked and active. Other classes are set unlocked and active and saved,
        /// and Mayor additionally runs the curfew patch helper.
        /// </summary>
        public static void Activate(BlackmailTargetClass targetClass)
        {
            if (targetClass == BlackmailTargetClass.BusinessOwner)
            {
                // Example: {pawn_shop unlocked, barbershop locked but active} ends as pawn_shop
                // active, barbershop inactive. Assigning through kv.Value works because entries
                // are reference objects, and since only values change the enumeration stays valid.
                foreach (KeyValuePair<string, BlackmailSaveEntry> kv in _businessState)
                    kv.Value.Active = kv.Value.Unlocked;

                SetUnlocked(targetClass, true);
                BlackmailSaveEntry entry = GetOrCreate(targetClass);
                entry.Active = true;
                try
                {
                    BigPimpinSaveData.Instance?.PushNow();
                }
                catch
                {
                }
            }
            else
            {
                SetUnlocked(targetClass, true);
                BlackmailSaveEntry entry = GetOrCreate(targetClass);
                entry.Active = true;
                try
                {
                    BigPimpinSaveData.Instance?.PushNow();
                }
                catch
                {
                }

                // The helper runs after the save push, so a failure in it leaves Mayor leverage
                // active and saved.
                if (targetClass == BlackmailTargetClass.Mayor)
                {
                    try
                    {
                        bigpimpin.Patches.BlackmailRewardPatches.LiftStandingCurfewAndCheckpoints();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns fresh copies, so the caller's list cannot change live state. Class entries carry
        /// a null BusinessKey; business entries carry TargetClass BusinessOwner plus their key,
        /// which LoadFromSave uses to route them back.
        /// </summary>
        public static List<BlackmailSaveEntry> SnapshotForSave()
        {
            List<BlackmailSaveEntry> list = new List<BlackmailSaveEntry>();
            foreach (KeyValuePair<BlackmailTargetClass, BlackmailSaveEntry> kv in _state)
            {
                list.Add(new BlackmailSaveEntry
                {
                    TargetClass = (int)kv.Key,
                    BusinessKey = null,
                    Unlocked = kv.Value.Unlocked,
                    Active = kv.Value.Active
                });
            }

            foreach (KeyValuePair<string, BlackmailSaveEntry> kv in _businessState)
            {
                list.Add(new BlackmailSaveEntry
                {
                    TargetClass = (int)BlackmailTargetClass.BusinessOwner,
                    BusinessKey = kv.Key,
                    Unlocked = kv.Value.Unlocked,
                    Active = kv.Value.Active
                });
            }

            return list;
        }

        /// <summary>
        /// Replaces all state. Null entries and TargetClass values not defined in the enum are
        /// skipped, and a later entry for the same class or key overwrites an earlier one.
        /// </summary>
        public static void LoadFromSave(List<BlackmailSaveEntry> entries)
        {
            _state.Clear();
            _businessState.Clear();
            // The tithe cursor starts again from the loaded day on the first tick.
            _lastTitheDay = -1;
            // The tithe cursor is reset before this check, so even a null list restarts the weekly
            // count.
            if (entries == null)
                return;

            for (int i = 0; i < entries.Count; i++)
            {
                BlackmailSaveEntry entry = entries[i];
                if (entry == null)
                    continue;

                // Example: a saved TargetClass of 99, not a member of the enum, is dropped rather
                // than cast.
                if (!Enum.IsDefined(typeof(BlackmailTargetClass), entry.TargetClass))
                    continue;

                BlackmailTargetClass targetClass = (BlackmailTargetClass)entry.TargetClass;
                // A BusinessOwner entry with a key goes to _businessState; one without a key is
                // the umbrella entry and goes to _state.
                if (targetClass == BlackmailTargetClass.BusinessOwner && !string.IsNullOrWhiteSpace(entry.BusinessKey))
                {
                    _businessState[NormalizeBusinessKey(entry.BusinessKey)] = new BlackmailSaveEntry
                    {
                        TargetClass = entry.TargetClass,
                        BusinessKey = NormalizeBusinessKey(entry.BusinessKey),
                        Unlocked = entry.Unlocked,
                        Active = entry.Active
                    };
                }
                else
                {
                    _state[targetClass] = new BlackmailSaveEntry
                    {
                        TargetClass = entry.TargetClass,
                        BusinessKey = null,
                        Unlocked = entry.Unlocked,
                        Active = entry.Active
                    };
                }
            }
        }

        /// <summary>
        /// Discounts need the business to be Active, not just Unlocked.
        /// </summary>
        public static bool ShouldApplyBusinessDiscount(NPC npc)
        {
            string businessKey;
            return TryResolveBusinessKey(npc, out businessKey) && IsBusinessActive(businessKey);
        }

        public static bool ShouldApplyBusinessDiscountForContext(object context)
        {
            string businessKey;
            return TryResolveBusinessKey(context, out businessKey) && IsBusinessActive(businessKey);
        }

        /// <summary>
        /// Returns a price multiplier where 1 means no discount. The hardware business uses its own
        /// percent setting and every other business shares one. Example: 25 gives 0.75; 150 is
        /// clamped to 100 and gives 0; -10 is clamped to 0 and gives 1. Any exception also gives 1.
        /// </summary>
        public static float GetDiscountFactorForContext(object context)
        {
            try
            {
                string businessKey;
                if (!TryResolveBusinessKey(context, out businessKey) || !IsBusinessActive(businessKey))
                    return 1f;

                int percent = string.Equals(businessKey, BusinessDanHardware, StringComparison.OrdinalIgnoreCase)
                    ? ModConfig.DanHardwareDiscountPercent
                    : ModConfig.BlackmailBusinessDiscountPercent;

                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;

                return 1f - (percent / 100f);
            }
            catch
            {
                return 1f;
            }
        }

        // ------------------------------------------------------------------
        // Mayor + Priest blackmail payoffs
        // ------------------------------------------------------------------

        public static bool IsPriestTitheActive()
        {
            // Tithe depends only on the Priest class entry being Active.
            return IsActive(BlackmailTargetClass.Priest);
        }

        // Weekly tithe: while Priest leverage is active, the host pays the
        // player a cut once per in-game week. _lastTitheDay tracks the day the
        // last cut was paid; initialised lazily on the first tick after load.
        private static int _lastTitheDay = -1;

        /// <summary>
        /// elapsedDays is a running day count. Trace: active with cursor -1, a tick on day 10 sets
        /// the cursor to 10 without paying; day 16 (difference 6) pays nothing; day 17 (difference
        /// 7) moves the cursor to 17 and pays.
        /// </summary>
        public static void TickWeeklyTithe(int elapsedDays)
        {
            try
            {
                // While inactive the cursor follows the current day, so leverage turned on around
                // day 30 first pays on day 37 at the earliest.
                if (!IsPriestTitheActive())
                {
                    // Leverage not active — reset so the first cut after
                    // re-activation waits a full week.
                    _lastTitheDay = elapsedDays;
                    return;
                }

                if (_lastTitheDay < 0)
                {
                    _lastTitheDay = elapsedDays;
                    return;
                }

                // Missed weeks do not pile up: a jump from day 17 to day 40 pays once and moves
                // the cursor to 40.
                if (elapsedDays - _lastTitheDay < 7)
                    return;

                // The cursor advances before the host and amount checks, so on non-hosts, or with
                // an amount of 0 or less, weeks pass without any payment.
                _lastTitheDay = elapsedDays;

                if (!NetworkHelper.IsHost)
                    return;

                int amount = ModConfig.PriestTitheAmount;
                if (amount <= 0)
                    return;

                try
                {
                    // The balance is added before the message is sent, so a messaging failure does
                    // not undo the payment.
                    ClientSystem.AddOnlineBalance(amount, "Big Pimp - priest tithe cut");
                }
                catch
                {
                }

                try
                {
                    BigPimpMessaging.SendPimpMessageExternal(
                        $"The good Father came through again — ${amount} tithe cut just hit the books. Bless that man.");
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        // Debug helper ------------------------------------------------------

        public static string DiagnoseDiscountForContext(object context)
        {
            // Returns a readable reason that follows the same checks as
            // GetDiscountFactorForContext, in order: no context, no matching key, key not
            // unlocked, unlocked but inactive, then active.
            try
            {
                if (context == null)
                    return "context=null";

                string businessKey;
                if (!TryResolveBusinessKey(context, out businessKey))
                {
                    // Appends the shop name and code when a shop interface is found, to show what
                    // text the key matching actually saw.
                    string shopInfo = string.Empty;
                    try
                    {
                        string sn, sc;
                        if (TryGetShopIdentity(context, out sn, out sc))
                            shopInfo = " shopName='" + sn + "' shopCode='" + sc + "'";
                    }
                    catch
                    {
                    }

                    return "no-business-key (ctx=" + context.GetType().Name + shopInfo + ")";
                }

                if (string.IsNullOrWhiteSpace(businessKey))
                    return "business-key=empty";

                if (!IsBusinessUnlocked(businessKey))
                    return "business='" + businessKey + "' not-unlocked";

                // Unlocked but inactive means the leverage was earned but never switched on, or
                // was switched off by Activate(BusinessOwner) copying Unlocked.
                if (!IsBusinessActive(businessKey))
                    return "business='" + businessKey + "' unlocked but not-active (toggle off)";

                return "business='" + businessKey + "' active -> discount";
            }
            catch (Exception ex)
            {
                return "diag-error: " + ex.Message;
            }
        }

        /// <summary>
        /// Needs Cop leverage active and the given NPC itself to match the cop names.
        /// </summary>
        public static bool ShouldBlockPoliceSearch(NPC npc)
        {
            return IsActive(BlackmailTargetClass.Cop) && npc != null && IsCop(npc);
        }

        /// <summary>
        /// Depends only on Mayor leverage being Active.
        /// </summary>
        public static bool ShouldBlockCurfew()
        {
            return IsActive(BlackmailTargetClass.Mayor);
        }

        /// <summary>
        /// Unknown enum values fall back to their enum name.
        /// </summary>
        public static string GetDisplayName(BlackmailTargetClass targetClass)
        {
            switch (targetClass)
            {
                case BlackmailTargetClass.BusinessOwner:
                    return "Business Owner";
                case BlackmailTargetClass.Cop:
                    return "Cop";
                case BlackmailTargetClass.Mayor:
                    return "Mayor";
                case BlackmailTargetClass.Priest:
                    return "Priest";
                default:
                    return targetClass.ToString();
            }
        }

        /// <summary>
        /// Unknown classes get the generic "leverage".
        /// </summary>
        public static string GetRewardText(BlackmailTargetClass targetClass)
        {
            switch (targetClass)
            {
                case BlackmailTargetClass.BusinessOwner:
                    return "shop discounts";
                case BlackmailTargetClass.Cop:
                    return "no bust searches";
                case BlackmailTargetClass.Mayor:
                    return "no curfew";
                case BlackmailTargetClass.Priest:
                    return "a weekly tithe cut";
                default:
                    return "leverage";
            }
        }

        // ------------------------------------------------------------------
        // Leverage management listing
        // ------------------------------------------------------------------

        public sealed class LeverageInfo
        {
            /// <summary>
            /// A non-blank BusinessKey marks a per-shop row; ActivateLeverage routes on it, so
            /// class rows must leave it null.
            /// </summary>
            public string BusinessKey;
            public BlackmailTargetClass TargetClass;
            public string DisplayName;
            public string RewardText;
            public bool IsActive;
        }

        /// <summary>
        /// Lists class rows first, leaving out the BusinessOwner umbrella because each business
        /// gets its own row, then one row per unlocked business. Order within each group follows
        /// dictionary enumeration, and an exception returns whatever was collected so far.
        /// </summary>
        public static List<LeverageInfo> GetUnlockedLeverage()
        {
            List<LeverageInfo> list = new List<LeverageInfo>();
            try
            {
                foreach (KeyValuePair<BlackmailTargetClass, BlackmailSaveEntry> kv in _state)
                {
                    if (kv.Key == BlackmailTargetClass.BusinessOwner)
                        continue;

                    if (kv.Value == null || !kv.Value.Unlocked)
                        continue;

                    list.Add(new LeverageInfo
                    {
                        BusinessKey = null,
                        TargetClass = kv.Key,
                        DisplayName = GetDisplayName(kv.Key),
                        RewardText = GetRewardText(kv.Key),
                        IsActive = kv.Value.Active
                    });
                }

                foreach (KeyValuePair<string, BlackmailSaveEntry> kv in _businessState)
                {
                    if (kv.Value == null || !kv.Value.Unlocked)
                        continue;

                    list.Add(new LeverageInfo
                    {
                        BusinessKey = kv.Key,
                        TargetClass = BlackmailTargetClass.BusinessOwner,
                        DisplayName = BusinessDisplayName(kv.Key),
                        RewardText = string.Equals(kv.Key, BusinessDanHardware, StringComparison.OrdinalIgnoreCase)
                            ? "50% hardware discount"
                            : "store discount",
                        IsActive = kv.Value.Active
                    });
                }
            }
            catch
            {
            }

            return list;
        }

        /// <summary>
        /// Unlocks and activates one business and flags the umbrella unlocked; other businesses and
        /// the umbrella's Active flag are left unchanged. Blank keys are ignored.
        /// </summary>
        public static void ActivateBusiness(string businessKey)
        {
            businessKey = NormalizeBusinessKey(businessKey);
            if (string.IsNullOrWhiteSpace(businessKey))
                return;

            BlackmailSaveEntry entry = GetOrCreateBusiness(businessKey);
            entry.Unlocked = true;
            entry.Active = true;
            SetUnlocked(BlackmailTargetClass.BusinessOwner, true);
            try
            {
                BigPimpinSaveData.Instance?.PushNow();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null info is ignored.
        /// </summary>
        public static void ActivateLeverage(LeverageInfo info)
        {
            if (info == null)
                return;

            if (!string.IsNullOrWhiteSpace(info.BusinessKey))
                ActivateBusiness(info.BusinessKey);
            else
                Activate(info.TargetClass);
        }

        /// <summary>
        /// Switches on the normalized key but returns the key as given when it is not one of the
        /// known businesses.
        /// </summary>
        private static string BusinessDisplayName(string key)
        {
            switch (NormalizeBusinessKey(key))
            {
                case BusinessConstruction:
                    return "Thompson Construction";
                case BusinessMotelOffice:
                    return "Motel Office";
                case BusinessPawnShop:
                    return "Pawn Shop";
                case BusinessChineseRestaurant:
                    return "Chinese Restaurant";
                case BusinessJerrysTent:
                    return "Jerry's Tent";
                case BusinessWestGasMart:
                    return "West Gas Mart";
                case BusinessBarbershop:
                    return "Barbershop";
                case BusinessBleuballsBoutique:
                    return "Bleuballs Boutique";
                case BusinessTownHall:
                    return "Town Hall";
                case BusinessRealEstate:
                    return "Real Estate";
                case BusinessDanHardware:
                    return "Dan's Hardware";
                default:
                    return key;
            }
        }

        /// <summary>
        /// Requires a non-Street tier, location id MidnightSuites in any case, a dealer unlock for
        /// that tier, and either no escort instance or one of the same tier.
        /// </summary>
        private static bool IsEligibleDealerDate(EscortTier tier, string locationId, EscortInstance escort)
        {
            if (tier == EscortTier.Street)
                return false;

            if (!string.Equals(locationId, "MidnightSuites", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!bigpimpin.NPC.EscortDealerUnlocks.IsUnlocked(tier))
                return false;

            return escort == null || escort.Tier == tier;
        }

        /// <summary>
        /// Creates the entry if needed; Active is left as it was.
        /// </summary>
        private static void SetUnlocked(BlackmailTargetClass targetClass, bool unlocked)
        {
            BlackmailSaveEntry entry = GetOrCreate(targetClass);
            entry.Unlocked = unlocked;
        }

        /// <summary>
        /// New entries start locked and inactive and are stored at once, so later calls return the
        /// same object.
        /// </summary>
        private static BlackmailSaveEntry GetOrCreate(BlackmailTargetClass targetClass)
        {
            BlackmailSaveEntry entry;
            if (_state.TryGetValue(targetClass, out entry))
                return entry;

            entry = new BlackmailSaveEntry
            {
                TargetClass = (int)targetClass,
                Unlocked = false,
                Active = false
            };
            _state[targetClass] = entry;
            return entry;
        }

        private static bool IsBusinessOwner(NPC npc)
        {
            string businessKey;
            return TryResolveBusinessKey(npc, out businessKey);
        }

        /// <summary>
        /// Substring match on the NPC key, so the generic needles "police" and "officer" match any
        /// NPC whose id or names contain them; "officer" already covers every "officerX" id listed.
        /// </summary>
        public static bool IsCop(NPC npc)
        {
            string key = BuildNpcKey(npc);
            return ContainsAny(
                key,
                "keith_wagner", "keith wagner",
                "chris_sullivan", "chris sullivan",
                "officergreen", "officerhoward", "officerlopez", "officerdavis",
                "officermurphy", "officerjackson", "officerlee", "officerbailey",
                "officercooper", "officeroakley", "police", "officer");
        }

        /// <summary>
        /// Same substring rule; "mayor" matches any id or name that contains it.
        /// </summary>
        public static bool IsMayor(NPC npc)
        {
            string key = BuildNpcKey(npc);
            return ContainsAny(key,
                "tobias_wentworth",
                "tobias wentworth",
                "mayor");
        }

        /// <summary>
        /// Same substring rule, matching the named NPC or any key that contains the clergy words.
        /// </summary>
        public static bool IsPriest(NPC npc)
        {
            string key = BuildNpcKey(npc);
            return ContainsAny(key,
                "walter_cussler",
                "walter cussler",
                "priest",
                "pastor",
                "reverend");
        }

        /// <summary>
        /// Mayor maps to Presidential, cop to Executive, business owner to Madam, anything else or
        /// null to Street. The mayor check comes before the business check, so the town-hall mayor
        /// maps to Presidential; priests have no tier of their own here and fall through to the
        /// business check or Street.
        /// </summary>
        public static EscortTier GetPreferredTier(NPC npc)
        {
            try
            {
                if (npc == null)
                    return EscortTier.Street;

                if (IsMayor(npc))
                    return EscortTier.Presidential;

                if (IsCop(npc))
                    return EscortTier.Executive;

                string businessKey;
                if (TryResolveBusinessKey(npc, out businessKey))
                    return EscortTier.Madam;
            }
            catch
            {
            }

            return EscortTier.Street;
        }

        /// <summary>
        /// The first matching group in this fixed order wins, and matching is by substring, so a
        /// short needle also matches inside longer words. Example: a key containing "pawnshop"
        /// yields pawn_shop; a key containing both "barber" and "hardware" yields barbershop,
        /// because that group is checked first.
        /// </summary>
        public static bool TryResolveBusinessKey(object source, out string businessKey)
        {
            businessKey = null;
            string key = BuildObjectKey(source);
            if (string.IsNullOrWhiteSpace(key))
                return false;

            if (ContainsAny(
                key,
                "sam_thompson", "sam thompson", "thompson construction", "construction demo", "construction & demo"))
                businessKey = BusinessConstruction;
            else if (ContainsAny(
                key,
                "donna_martin", "donna martin", "motel office"))
                businessKey = BusinessMotelOffice;
            else if (ContainsAny(
                key,
                "mick_lubbin", "mick lubbin", "pawn shop", "pawnshop"))
                businessKey = BusinessPawnShop;
            else if (ContainsAny(
                key,
                "ming", "mrs ming", "mrs. ming", "chinese restaurant"))
                businessKey = BusinessChineseRestaurant;
            else if (ContainsAny(
                key,
                "jerry_montero", "jerry montero", "jerry's tent", "jerrys tent"))
                businessKey = BusinessJerrysTent;
            else if (ContainsAny(
                key,
                "charles_rowland", "charles rowland", "west gas", "gas mart", "gas-mart", "western gas"))
                businessKey = BusinessWestGasMart;
            else if (ContainsAny(
                key,
                "anna_chesterfield", "anna chesterfield", "barbershop", "barber"))
                businessKey = BusinessBarbershop;
            else if (ContainsAny(
                key,
                "alison_knight", "alison knight", "herbert_bleuball", "herbert bleuball", "bleuball", "boutique"))
                businessKey = BusinessBleuballsBoutique;
            else if (ContainsAny(
                key,
                "jen_heard", "jen heard", "town hall", "townhall", "tobias_wentworth", "tobias wentworth"))
                businessKey = BusinessTownHall;
            else if (ContainsAny(
                key,
                "ray_hoffman", "ray hoffman", "real estate", "realtor"))
                businessKey = BusinessRealEstate;
            else if (ContainsAny(
                key,
                "dan_samwell", "dan samwell", "hardware"))
                businessKey = BusinessDanHardware;

            // Stays null when no group matched, so the return value is false.
            businessKey = NormalizeBusinessKey(businessKey);
            return !string.IsNullOrWhiteSpace(businessKey);
        }

        private static bool IsBusinessUnlocked(string businessKey)
        {
            businessKey = NormalizeBusinessKey(businessKey);
            BlackmailSaveEntry entry;
            return _businessState.TryGetValue(businessKey, out entry) && entry.Unlocked;
        }

        private static void SetBusinessUnlocked(string businessKey, bool unlocked)
        {
            BlackmailSaveEntry entry = GetOrCreateBusiness(businessKey);
            entry.Unlocked = unlocked;
            SetUnlocked(BlackmailTargetClass.BusinessOwner, true);
        }

        private static BlackmailSaveEntry GetOrCreateBusiness(string businessKey)
        {
            businessKey = NormalizeBusinessKey(businessKey);
            BlackmailSaveEntry entry;
            if (_businessState.TryGetValue(businessKey, out entry))
                return entry;

            entry = new BlackmailSaveEntry
            {
                TargetClass = (int)BlackmailTargetClass.BusinessOwner,
                BusinessKey = businessKey,
                Unlocked = false,
                Active = false
            };
            _businessState[businessKey] = entry;
            return entry;
        }

        private static string NormalizeBusinessKey(string businessKey)
        {
            return string.IsNullOrWhiteSpace(businessKey) ? null : businessKey.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// NPCs use their name key. Other objects use their type full name, short name, ToString
        /// text and, if reachable, shop name and code. The result is lowercased because every
        /// needle is lowercase.
        /// </summary>
        private static string BuildObjectKey(object source)
        {
            if (source == null)
                return string.Empty;

            NPC npc = source as NPC;
            if (npc != null)
                return BuildNpcKey(npc);

            // Example: a context whose shop interface has ShopName "Pawn Shop" gives a key
            // containing "pawn shop", which resolves to pawn_shop.
            string key = source.GetType().FullName + " " + source.GetType().Name;
            try
            {
                key = key + " " + source.ToString();
            }
            catch
            {
            }

            // A shop interface reachable from the source carries
            // "ShopName"/"ShopCode", which identify the business.
            try
            {
                object resolved = ResolveShopInterface(source, 0);
                if (resolved != null)
                {
                    string shopName = ReadMemberString(resolved, "ShopName");
                    string shopCode = ReadMemberString(resolved, "ShopCode");
                    key = key + " " + shopName + " " + shopCode + " " + resolved.GetType().Name;
                }
            }
            catch
            {
            }

            return key.ToLowerInvariant();
        }

        /// <summary>
        /// True when either the name or the code is non-blank; both outs stay null when no shop
        /// interface is found.
        /// </summary>
        public static bool TryGetShopIdentity(object source, out string shopName, out string shopCode)
        {
            shopName = null;
            shopCode = null;
            try
            {
                object resolved = ResolveShopInterface(source, 0);
                if (resolved == null)
                    return false;

                shopName = ReadMemberString(resolved, "ShopName");
                shopCode = ReadMemberString(resolved, "ShopCode");
                return !string.IsNullOrWhiteSpace(shopName) || !string.IsNullOrWhiteSpace(shopCode);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Search order: the source itself if its type name contains "ShopInterface", then a member
        /// named "Shop", then the first non-null instance field, then the first readable property,
        /// each accepted only if its declared type name contains "ShopInterface". GetFields with
        /// NonPublic does not return private fields declared on base types.
        /// </summary>
        private static object ResolveShopInterface(object source, int depth)
        {
            if (source == null || depth > 2)
                return null;

            try
            {
                string typeName = source.GetType().Name ?? string.Empty;
                if (typeName.IndexOf("ShopInterface", StringComparison.OrdinalIgnoreCase) >= 0)
                    return source;

                object child = ReadMember(source, "Shop");
                if (child != null)
                {
                    string childType = child.GetType().Name ?? string.Empty;
                    if (childType.IndexOf("ShopInterface", StringComparison.OrdinalIgnoreCase) >= 0)
                        return child;
                }

                Type sourceType = source.GetType();
                System.Reflection.FieldInfo[] fields = sourceType.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    string fieldType = fields[i].FieldType?.Name ?? string.Empty;
                    if (fieldType.IndexOf("ShopInterface", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    object value = fields[i].GetValue(source);
                    if (value != null)
                        return value;
                }

                System.Reflection.PropertyInfo[] props = sourceType.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                for (int i = 0; i < props.Length; i++)
                {
                    if (!props[i].CanRead)
                        continue;

                    string propType = props[i].PropertyType?.Name ?? string.Empty;
                    if (propType.IndexOf("ShopInterface", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    object value = props[i].GetValue(source, null);
                    if (value != null)
                        return value;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A property wins over a field of the same name. A throwing getter or an ambiguous lookup
        /// is caught, and the field lookup is then tried.
        /// </summary>
        private static object ReadMember(object obj, string name)
        {
            if (obj == null)
                return null;

            Type t = obj.GetType();
            try
            {
                System.Reflection.PropertyInfo pi = t.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (pi != null && pi.CanRead)
                    return pi.GetValue(obj, null);
            }
            catch
            {
            }

            try
            {
                System.Reflection.FieldInfo fi = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (fi != null)
                    return fi.GetValue(obj);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Values that are not strings come back as null because of the as cast.
        /// </summary>
        private static string ReadMemberString(object obj, string name)
        {
            try
            {
                return ReadMember(obj, name) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Joins id, first, last and full name with spaces and lowercases them; each getter is
        /// guarded so a throwing one adds an empty string. Example: first "Ann", last "Lee", full
        /// "Ann Lee" gives "&lt;id&gt; ann lee ann lee", so "ann lee" and "ann_lee" style needles
        /// can both match.
        /// </summary>
        private static string BuildNpcKey(NPC npc)
        {
            if (npc == null)
                return string.Empty;

            string id = SafeString(delegate { return npc.ID; });
            string first = SafeString(delegate { return npc.FirstName; });
            string last = SafeString(delegate { return npc.LastName; });
            string full = SafeString(delegate { return npc.FullName; });

            return (id + " " + first + " " + last + " " + full).ToLowerInvariant();
        }

        private static string SafeString(Func<string> getter)
        {
            try
            {
                return getter.Invoke() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// string.Contains is ordinal and case-sensitive, which is why keys are lowercased before
        /// matching. Blank needles are skipped, and a blank value never matches.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            for (int i = 0; i < needles.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(needles[i]) && value.Contains(needles[i]))
                    return true;
            }

            return false;
        }
    }
}
