/*
 * Registers the mod's MelonLoader preferences in five categories and exposes each one as a typed
 * static property or a per-tier lookup. Until Initialize has run, or when an entry failed to
 * register, each getter falls back to its DEF_ constant or a literal default. CreateMigrated
 * builds every entry outside the general category and copies over a value a user had stored under
 * the same id in the general category. Payout is configured as four independent switches, which
 * GetActivePayout resolves by fixed priority. Reset_All_Hookers works as a momentary switch that
 * the code handling the reset turns off through ClearResetAllHookers.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;

namespace bigpimpin.Helper;

public static class ModConfig
{
    /// <summary>
    /// This is the result type of GetActivePayout. The config stores it not as one enum entry but
    /// as four separate boolean switches.
    /// </summary>
    public enum PayoutMethod
    {
        Immediate,
        BankBalance,
        DeadDrop,
        CollectAtDealer,
    }

    /// <summary>
    /// Category identifiers name the sections in the preferences file. Values saved under an
    /// identifier are not read once it changes.
    /// </summary>
    private const string CATEGORY_GENERAL = "BigPimpin";

    private const string CATEGORY_PRICES = "BigPimpin_Prices";

    private const string CATEGORY_PAYOUT = "BigPimpin_Payout";

    private const string CATEGORY_ESCORTS = "BigPimpin_Escorts";

    private const string CATEGORY_BLACKMAIL = "BigPimpin_Blackmail";

    /// <summary>
    /// These ids double as the display names of the two entries.
    /// </summary>
    private const string ENTRY_DEBUG = "Debug";
    private const string ENTRY_MOD = "Mod";

    /// <summary>
    /// Prices in dollars. The recruitment defaults rise by 1000 per tier, from Street 2000 to
    /// Presidential 5000.
    /// </summary>
    private const int DEF_PRICE_BROTHEL = 15_000;
    private const int DEF_RECRUIT_STREET = 2_000;
    private const int DEF_RECRUIT_MADAM = 3_000;
    private const int DEF_RECRUIT_EXEC = 4_000;
    private const int DEF_RECRUIT_PRES = 5_000;

    /// <summary>
    /// Real-time seconds per tier. Each Supa Hoe default below is shorter than the matching base
    /// cooldown, for example Street 20 against 60.
    /// </summary>
    private const double DEF_CD_STREET = 60.0;
    private const double DEF_CD_MADAM = 90.0;
    private const double DEF_CD_EXEC = 120.0;
    private const double DEF_CD_PRES = 180.0;
    private const double DEF_CD_STREET_SUPAHOE = 20.0;
    private const double DEF_CD_MADAM_SUPAHOE = 40.0;
    private const double DEF_CD_EXEC_SUPAHOE = 60.0;
    private const double DEF_CD_PRES_SUPAHOE = 90.0;
    /// <summary>
    /// A percentage, read as-is by BlackmailBusinessDiscountPercent.
    /// </summary>
    private const int    DEF_BLACKMAIL_DISCOUNT = 10;

    private const int DEF_DAN_DISCOUNT_PERCENT = 50;
    private const int DEF_PRIEST_TITHE_AMOUNT = 500;
    private const int DEF_CASH_THRESHOLD = 1_000;
    private const bool DEF_PRES_REQUIRES_MIX = false;
    private const bool DEF_CASH_REMINDER_ENABLED = true;
    private const double DEF_DOORCYCLE_BUFFER = 20.0;
    private const bool DEF_ESCORT_SLEEP_ENABLED = false;
    /// <summary>
    /// With these defaults the sleep window runs from 07:00 up to 14:00.
    /// </summary>
    private const int DEF_ESCORT_SLEEP_UNTIL_HOUR = 14;
    private const int DEF_ESCORT_SLEEP_FROM_HOUR = 7;

    private const bool DEF_ESCORT_DEALS_AUTO_UNTRACK = false;

    /// <summary>
    /// Only the collect switch defaults on, so a fresh config resolves to CollectAtDealer.
    /// </summary>
    private const bool DEF_PAYOUT_IMMEDIATE = false;
    private const bool DEF_PAYOUT_BANK = false;
    private const bool DEF_PAYOUT_DEADDROP = false;
    private const bool DEF_PAYOUT_COLLECT = true;

    /// <summary>
    /// CreateMigrated reads legacy values from _catGeneral, so that category has to exist before
    /// any migrated entry is built.
    /// </summary>
    private static MelonLoader.MelonPreferences_Category? _catGeneral;
    private static MelonLoader.MelonPreferences_Category? _catPrices;
    private static MelonLoader.MelonPreferences_Category? _catPayout;
    private static MelonLoader.MelonPreferences_Category? _catEscorts;
    private static MelonLoader.MelonPreferences_Category? _catBlackmail;

    private static MelonLoader.MelonPreferences_Entry<bool>? _debugEntry;
    private static MelonLoader.MelonPreferences_Entry<bool>? _modEnabledEntry;
    private static MelonLoader.MelonPreferences_Entry<bool>? _muteTattooShopMusicEntry;

    private static MelonLoader.MelonPreferences_Entry<int>? _priceBrothel;

    private static MelonLoader.MelonPreferences_Entry<int>? _recruitStreet;
    private static MelonLoader.MelonPreferences_Entry<int>? _recruitMadam;
    private static MelonLoader.MelonPreferences_Entry<int>? _recruitExec;
    private static MelonLoader.MelonPreferences_Entry<int>? _recruitPres;

    private static MelonLoader.MelonPreferences_Entry<double>? _cdStreet;
    private static MelonLoader.MelonPreferences_Entry<double>? _cdMadam;
    private static MelonLoader.MelonPreferences_Entry<double>? _cdExec;
    private static MelonLoader.MelonPreferences_Entry<double>? _cdPres;

    private static MelonLoader.MelonPreferences_Entry<double>? _cdStreetSupa;
    private static MelonLoader.MelonPreferences_Entry<double>? _cdMadamSupa;
    private static MelonLoader.MelonPreferences_Entry<double>? _cdExecSupa;
    private static MelonLoader.MelonPreferences_Entry<double>? _cdPresSupa;

    private static MelonLoader.MelonPreferences_Entry<int>? _blackmailDiscount;
    private static MelonLoader.MelonPreferences_Entry<int>? _cashThreshold;

    private static MelonLoader.MelonPreferences_Entry<bool>? _presRequiresMix;

    private static MelonLoader.MelonPreferences_Entry<bool>? _cashReminderEnabled;

    private static MelonLoader.MelonPreferences_Entry<double>? _doorCycleBuffer;

    private static MelonLoader.MelonPreferences_Entry<bool>? _escortSleepEnabled;
    private static MelonLoader.MelonPreferences_Entry<int>? _escortSleepUntilHour;
    private static MelonLoader.MelonPreferences_Entry<int>? _escortSleepFromHour;

    private static MelonLoader.MelonPreferences_Entry<bool>? _escortDealsAutoUntrack;

    private static MelonLoader.MelonPreferences_Entry<bool>? _payoutImmediate;
    private static MelonLoader.MelonPreferences_Entry<bool>? _payoutBank;
    private static MelonLoader.MelonPreferences_Entry<bool>? _payoutDeadDrop;
    private static MelonLoader.MelonPreferences_Entry<bool>? _payoutCollect;

    private static MelonLoader.MelonPreferences_Entry<bool>? _resetAllHookers;

    private static MelonLoader.MelonPreferences_Entry<int>? _danDiscountPercent;
    private static MelonLoader.MelonPreferences_Entry<int>? _priestTitheAmount;

    /// <summary>
    /// Set only after every entry is created. An exception midway leaves it false, so a later
    /// Initialize call runs the whole setup again.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Properties read the entry's live Value on every access; nothing is cached here, so runtime
    /// changes are seen on the next read.
    /// </summary>
    public static bool Debug => _debugEntry?.Value ?? false;

    /// <summary>
    /// Falls back to true, the same as the entry's default, so the music is muted even before
    /// Initialize.
    /// </summary>
    public static bool MuteTattooShopMusic => _muteTattooShopMusicEntry?.Value ?? true;

    /// <summary>
    /// The mod counts as enabled when the entry is missing.
    /// </summary>
    public static bool ModEnabled => _modEnabledEntry?.Value ?? true;

    public static int PriceBrothel => _priceBrothel?.Value ?? DEF_PRICE_BROTHEL;

    /// <summary>
    /// Street and any tier not listed share the last arm. With defaults, Madam costs 3000 and
    /// anything unlisted costs 2000.
    /// </summary>
    public static int GetRecruitmentCost(EscortTier tier) => tier switch
    {
        EscortTier.Madam => _recruitMadam?.Value ?? DEF_RECRUIT_MADAM,
        EscortTier.Executive => _recruitExec?.Value ?? DEF_RECRUIT_EXEC,
        EscortTier.Presidential => _recruitPres?.Value ?? DEF_RECRUIT_PRES,
        _ => _recruitStreet?.Value ?? DEF_RECRUIT_STREET
    };

    /// <summary>
    /// Same shape as the recruitment lookup. With defaults an Executive waits 120 s and Street or
    /// any unlisted tier waits 60 s.
    /// </summary>
    public static double GetCooldownSeconds(EscortTier tier) => tier switch
    {
        EscortTier.Madam => _cdMadam?.Value ?? DEF_CD_MADAM,
        EscortTier.Executive => _cdExec?.Value ?? DEF_CD_EXEC,
        EscortTier.Presidential => _cdPres?.Value ?? DEF_CD_PRES,
        _ => _cdStreet?.Value ?? DEF_CD_STREET,
    };

    /// <summary>
    /// Separate per-tier values used in place of the base cooldowns; the defaults run 20, 40, 60
    /// and 90 s from Street to Presidential.
    /// </summary>
    public static double GetSupaHoeCooldownSeconds(EscortTier tier) => tier switch
    {
        EscortTier.Madam => _cdMadamSupa?.Value ?? DEF_CD_MADAM_SUPAHOE,
        EscortTier.Executive => _cdExecSupa?.Value ?? DEF_CD_EXEC_SUPAHOE,
        EscortTier.Presidential => _cdPresSupa?.Value ?? DEF_CD_PRES_SUPAHOE,
        _ => _cdStreetSupa?.Value ?? DEF_CD_STREET_SUPAHOE,
    };

    /// <summary>
    /// Read without any range check. Per the entry description, the same percent becomes a
    /// surcharge at the pawn shop.
    /// </summary>
    public static int BlackmailBusinessDiscountPercent => _blackmailDiscount?.Value ?? DEF_BLACKMAIL_DISCOUNT;

    /// <summary>
    /// Stays true from the moment the user sets it until ClearResetAllHookers runs, so every check
    /// in between sees the request.
    /// </summary>
    public static bool ResetAllHookersRequested => _resetAllHookers?.Value ?? false;

    public static void ClearResetAllHookers()
    {
        // An exception here is ignored and the switch stays on, so the reset would be seen again
        // on the next check.
        try { if (_resetAllHookers != null) _resetAllHookers.Value = false; } catch { }
    }

    /// <summary>
    /// Percent, default 50, read without clamping.
    /// </summary>
    public static int DanHardwareDiscountPercent => _danDiscountPercent?.Value ?? DEF_DAN_DISCOUNT_PERCENT;
    /// <summary>
    /// Dollar amount per week, default 500.
    /// </summary>
    public static int PriestTitheAmount => _priestTitheAmount?.Value ?? DEF_PRIEST_TITHE_AMOUNT;

    /// <summary>
    /// Pending cash per tier at or above this value, 1000 by default, triggers the pickup reminder
    /// per the entry description.
    /// </summary>
    public static int CashCollectionThreshold => _cashThreshold?.Value ?? DEF_CASH_THRESHOLD;

    /// <summary>
    /// Defaults to false, so pure Heavenly cocaine is accepted unless the user turns the option on.
    /// </summary>
    public static bool PresidentialRequiresMixedHeavenly => _presRequiresMix?.Value ?? DEF_PRES_REQUIRES_MIX;

    public static bool CashReminderEnabled => _cashReminderEnabled?.Value ?? DEF_CASH_REMINDER_ENABLED;

    /// <summary>
    /// Extra seconds added to the tier cooldown before a customer respawns. With defaults a Street
    /// customer returns after 60 + 20 = 80 s.
    /// </summary>
    public static double CustomerDoorCycleBufferSec => _doorCycleBuffer?.Value ?? DEF_DOORCYCLE_BUFFER;

    /// <summary>
    /// Off by default, so Street and Madam escorts stay awake unless the user enables the window.
    /// </summary>
    public static bool EscortSleepEnabled => _escortSleepEnabled?.Value ?? DEF_ESCORT_SLEEP_ENABLED;

    public static int EscortSleepUntilHour => _escortSleepUntilHour?.Value ?? DEF_ESCORT_SLEEP_UNTIL_HOUR;

    /// <summary>
    /// Together with EscortSleepUntilHour this forms the half-open window [from, until). With 7 and
    /// 14, hour 7 is asleep and hour 14 is awake.
    /// </summary>
    public static int EscortSleepFromHour => _escortSleepFromHour?.Value ?? DEF_ESCORT_SLEEP_FROM_HOUR;

    /// <summary>
    /// Off by default; when on, escort deals are untracked in the Journal, though they still
    /// complete and pay.
    /// </summary>
    public static bool EscortDealsAutoUntrack => _escortDealsAutoUntrack?.Value ?? DEF_ESCORT_DEALS_AUTO_UNTRACK;

    /// <summary>
    /// Priority is collect, dead drop, bank, then immediate, and the first switch that is on wins.
    /// With collect and bank both on the result is CollectAtDealer. With all four off the result is
    /// Immediate.
    /// </summary>
    public static PayoutMethod GetActivePayout()
    {
        if (_payoutCollect?.Value ?? DEF_PAYOUT_COLLECT) return PayoutMethod.CollectAtDealer;
        if (_payoutDeadDrop?.Value ?? DEF_PAYOUT_DEADDROP) return PayoutMethod.DeadDrop;
        if (_payoutBank?.Value ?? DEF_PAYOUT_BANK) return PayoutMethod.BankBalance;
        if (_payoutImmediate?.Value ?? DEF_PAYOUT_IMMEDIATE) return PayoutMethod.Immediate;
        return PayoutMethod.Immediate;
    }

    public static void Initialize()
    {
        // Repeat calls return at once, so entries are never registered twice.
        if (_initialized) return;

        try
        {
            // Categories are created before any entry; the general one has to exist before the
            // first CreateMigrated call.
            _catGeneral = MelonLoader.MelonPreferences.CreateCategory(CATEGORY_GENERAL, "Big Pimpin - General");
            _catPrices = MelonLoader.MelonPreferences.CreateCategory(CATEGORY_PRICES, "Big Pimpin - Prices");
            _catPayout = MelonLoader.MelonPreferences.CreateCategory(CATEGORY_PAYOUT, "Big Pimpin - Payout & Cash");
            _catEscorts = MelonLoader.MelonPreferences.CreateCategory(CATEGORY_ESCORTS, "Big Pimpin - Escorts & Dates");
            _catBlackmail = MelonLoader.MelonPreferences.CreateCategory(CATEGORY_BLACKMAIL, "Big Pimpin - Blackmail");

            // General entries are created directly. CreateMigrated deletes its id from the general
            // category after reading it, so it would delete entries that live there.
            _modEnabledEntry = _catGeneral.CreateEntry<bool>(ENTRY_MOD, true, ENTRY_MOD,
                "Enables the BigPimpin mod entirely (runtime + hooks).");
            // Off by default, so non-essential debug logging stays quiet.
            _debugEntry = _catGeneral.CreateEntry<bool>(ENTRY_DEBUG, false, ENTRY_DEBUG,
                "Enables non-essential debug logs (GLB / S1API / UI / messaging / patches).");
            _muteTattooShopMusicEntry = _catGeneral.CreateEntry<bool>(
                "Mute_Tattoo_Shop_Music", true, "Mute Tattoo Shop Music",
                "Mutes the music playing inside the tattoo parlour next door to the brothel, so the "
                + "Big Pimpin ambient is the only music there. This targets exactly one named audio "
                + "source and never touches the game's own music system - the rest of the soundtrack "
                + "keeps playing everywhere, at any distance.");
            // Removes the obsolete entry from the general category; any error is ignored.
            try { _catGeneral.DeleteEntry("Mute_Vanilla_Music"); } catch { }

            // Created directly in the general category for the same reason as the entries above.
            // Its default is off, so the reset runs only after the user turns it on.
            _resetAllHookers = _catGeneral.CreateEntry<bool>("Reset_All_Hookers", false,
                "Reset All Hookers (set ON to trigger)",
                "Momentary switch: set ON to reset all hooker punch/Supa-Hoe stats, clear stuck "
                + "leave-flags and pimp progression (the Big Pimp returns to his spot so you can "
                + "play through again). Resets itself to OFF after running.");

            // legacy boss-mode dump toggle: removed
            try { _catGeneral.DeleteEntry("Auto_Night_Dump_Enabled"); } catch { }

            // Each entry from here on goes through CreateMigrated, which carries over a value
            // stored under the same id in the general category.
            _priceBrothel = CreateMigrated(_catPrices, "Price_Brothel_BigPimpHouse", DEF_PRICE_BROTHEL,
                "Brothel purchase price ($)", "One-time purchase price for the brothel via the Big Pimp SMS.");

            // These four supply the values GetRecruitmentCost returns per tier.
            _recruitStreet = CreateMigrated(_catPrices, "Price_Recruit_Street", DEF_RECRUIT_STREET,
                "Recruitment price Street ($)", null);
            _recruitMadam = CreateMigrated(_catPrices, "Price_Recruit_Madam", DEF_RECRUIT_MADAM,
                "Recruitment price Madam ($)", null);
            _recruitExec = CreateMigrated(_catPrices, "Price_Recruit_Executive", DEF_RECRUIT_EXEC,
                "Recruitment price Executive ($)", null);
            _recruitPres = CreateMigrated(_catPrices, "Price_Recruit_Presidential", DEF_RECRUIT_PRES,
                "Recruitment price Presidential ($)", null);

            // The four payout switches are independent. Turning one on does not turn the others
            // off; GetActivePayout decides between them.
            _payoutCollect = CreateMigrated(_catPayout, "Payout_CollectAtDealer", DEF_PAYOUT_COLLECT,
                "Payout: Collect at dealer (default)",
                "When ON, income accumulates per tier and the player collects it in person from the "
                + "matching escort dealer (press E, no dialog). Priority over all other payout methods.");
            _payoutDeadDrop = CreateMigrated(_catPayout, "Payout_DeadDrop", DEF_PAYOUT_DEADDROP,
                "Payout: Dead drop",
                "When ON, the contract payment is dropped immediately into the intro-quest dead drop "
                + "(alley behind the tattoo shop) for the player to pick up.");
            _payoutBank = CreateMigrated(_catPayout, "Payout_BankBalance", DEF_PAYOUT_BANK,
                "Payout: Bank balance",
                "When ON, the contract payment is added to the player's bank balance immediately on "
                + "date completion (no sleep delay).");
            _payoutImmediate = CreateMigrated(_catPayout, "Payout_Immediate", DEF_PAYOUT_IMMEDIATE,
                "Payout: Immediate cash",
                "When ON, the contract payment is added to the player's cash wallet immediately on date completion.");

            // Per its description, the reminder fires once per crossing and re-arms after pickup.
            _cashReminderEnabled = CreateMigrated(_catPayout, "Cash_Reminder_Enabled", DEF_CASH_REMINDER_ENABLED,
                "Enable cash-pickup reminder SMS",
                "When true, a one-shot reminder SMS fires once a tier's pending cash crosses the threshold. "
                + "The latch re-arms after pickup.");
            _cashThreshold = CreateMigrated(_catPayout, "Cash_Collection_Threshold", DEF_CASH_THRESHOLD,
                "Cash collection threshold ($)",
                "Once a tier's accumulated pending cash reaches this value, the escort fires a one-shot "
                + "pickup reminder. Mirrors vanilla Dealer.CASH_REMINDER_THRESHOLD (1000).");

            // These four supply GetCooldownSeconds; the next four supply
            // GetSupaHoeCooldownSeconds.
            _cdStreet = CreateMigrated(_catEscorts, "Cooldown_Street_Sec", DEF_CD_STREET,
                "Cooldown Street (seconds, realtime)", null);
            _cdMadam = CreateMigrated(_catEscorts, "Cooldown_Madam_Sec", DEF_CD_MADAM,
                "Cooldown Madam (seconds, realtime)", null);
            _cdExec = CreateMigrated(_catEscorts, "Cooldown_Executive_Sec", DEF_CD_EXEC,
                "Cooldown Executive (seconds, realtime)", null);
            _cdPres = CreateMigrated(_catEscorts, "Cooldown_Presidential_Sec", DEF_CD_PRES,
                "Cooldown Presidential (seconds, realtime)", null);

            _cdStreetSupa = CreateMigrated(_catEscorts, "Cooldown_Street_SupaHoe_Sec", DEF_CD_STREET_SUPAHOE,
                "Supa Hoe cooldown Street (seconds)", null);
            _cdMadamSupa = CreateMigrated(_catEscorts, "Cooldown_Madam_SupaHoe_Sec", DEF_CD_MADAM_SUPAHOE,
                "Supa Hoe cooldown Madam (seconds)", null);
            _cdExecSupa = CreateMigrated(_catEscorts, "Cooldown_Executive_SupaHoe_Sec", DEF_CD_EXEC_SUPAHOE,
                "Supa Hoe cooldown Executive (seconds)", null);
            _cdPresSupa = CreateMigrated(_catEscorts, "Cooldown_Presidential_SupaHoe_Sec", DEF_CD_PRES_SUPAHOE,
                "Supa Hoe cooldown Presidential (seconds)", null);

            // Zero is a valid value and means the customer respawns right after the tier cooldown.
            _doorCycleBuffer = CreateMigrated(_catEscorts, "Customer_DoorCycle_Buffer_Sec", DEF_DOORCYCLE_BUFFER,
                "Customer door-cycle buffer (seconds, realtime)",
                "Street/Madam customers despawn behind the brothel door after the door opens and respawn "
                + "at the approach point after GetCooldownSeconds(tier) + this buffer. 0 = respawn "
                + "immediately after the tier cooldown.");

            _presRequiresMix = CreateMigrated(_catEscorts, "Presidential_Requires_MixedHeavenly", DEF_PRES_REQUIRES_MIX,
                "Presidential requires mixed Heavenly cocaine",
                "When true, the Presidential stock only accepts coke baggies that have gained at least one "
                + "extra property through the mix process. When false, pure Heavenly cocaine is accepted.");

            _escortSleepEnabled = CreateMigrated(_catEscorts, "Escort_Sleep_Enabled", DEF_ESCORT_SLEEP_ENABLED,
                "Street/Madam sleep window enabled",
                "When true, Street and Madam escorts are hidden from the showroom and reject date requests "
                + "until Escort_Sleep_Until_Hour. Executive/Presidential are exempt.");

            // The hour range 0..23 is given only in the display name; nothing here enforces it.
            _escortSleepFromHour = CreateMigrated(_catEscorts, "Escort_Sleep_From_Hour", DEF_ESCORT_SLEEP_FROM_HOUR,
                "Sleep-window start (game hour 0..23)",
                "Game hour at which Street/Madam start sleeping (inclusive, despawn into brothel). Default 7 = "
                + "sleep at day-begin (after 4-7 AM session-load wechsel). Together with Escort_Sleep_Until_Hour "
                + "the window is [from..until). Night-shift: work UntilHour..FromHour next-day.");

            _escortSleepUntilHour = CreateMigrated(_catEscorts, "Escort_Sleep_Until_Hour", DEF_ESCORT_SLEEP_UNTIL_HOUR,
                "Sleep-window end (game hour 0..23)",
                "Game hour at which Street/Madam wake up and come out of the brothel door (NavMesh walk to "
                + "standpoint). 14 = wake at 14:00. Value is clamped to 0..23.");

            _escortDealsAutoUntrack = CreateMigrated(_catEscorts, "Escort_Deals_Auto_Untrack", DEF_ESCORT_DEALS_AUTO_UNTRACK,
                "Auto-untrack escort deals in Journal",
                "When ON, every escort 'pimp deal' contract is automatically un-tracked in the phone "
                + "Journal the moment it begins (removed from the HUD task tracker + compass, greyed in the "
                + "Journal list) — also for each new deal that arrives. Does not change the deal; it still "
                + "completes and pays out normally. Default OFF.");

            // The three blackmail settings share a category. The two special entries are a percent
            // and a weekly dollar amount.
            _blackmailDiscount = CreateMigrated(_catBlackmail, "Blackmail_Business_Discount_Percent", DEF_BLACKMAIL_DISCOUNT,
                "Blackmail business discount (%)",
                "Percent discount a successfully blackmailed business owner grants. At the pawn shop the same "
                + "percent is applied as a SURCHARGE on your payout instead.");

            _danDiscountPercent = CreateMigrated(_catBlackmail, "Blackmail_Dan_Hardware_Discount_Percent", DEF_DAN_DISCOUNT_PERCENT,
                "Special: Dan Samwell hardware discount (%)",
                "Presidential-tier special blackmail: discount granted at Dan Samwell's hardware store.");
            _priestTitheAmount = CreateMigrated(_catBlackmail, "Blackmail_Priest_Tithe_Per_Week", DEF_PRIEST_TITHE_AMOUNT,
                "Special: Priest weekly tithe cut ($)",
                "Presidential-tier special blackmail: weekly cash cut you receive once Walter Cussler (the priest) is blackmailed.");

            // Saves once so newly registered entries and migrated values are written out. A failed
            // save is ignored and does not stop initialization.
            try { MelonLoader.MelonPreferences.Save(); } catch { }
            _initialized = true;
        }
        catch (Exception ex)
        {
            // Entries created before the exception stay usable. The rest remain null, and their
            // getters return defaults.
            MelonLoader.MelonLogger.Error($"[bigpimpin] ModConfig.Initialize failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the entry in its target category, then re-creates the same id temporarily in the
    /// general category. That loads any value stored there, or def if there is none. The temporary
    /// entry is deleted again, and the old value is copied over under the condition checked below.
    /// </summary>
    private static MelonLoader.MelonPreferences_Entry<T>? CreateMigrated<T>(
        MelonLoader.MelonPreferences_Category cat, string id, T def, string displayName, string? description)
    {
        MelonLoader.MelonPreferences_Entry<T>? entry = null;
        try { entry = cat.CreateEntry(id, def, displayName, description); }
        catch (Exception ex)
        {
            MelonLoader.MelonLogger.Warning($"[bigpimpin] config entry '{id}' failed: {ex.Message}");
            // A null return leaves the setting on its DEF_ constant through the property's null
            // fallback.
            return null;
        }

        // Migration is best-effort: any error here is swallowed and the entry keeps the value it
        // loaded.
        try
        {
            // Without the general category there is nothing to migrate from.
            if (_catGeneral == null) return entry;
            var oldVal = _catGeneral.CreateEntry(id, def, displayName, description).Value;
            _catGeneral.DeleteEntry(id);
            // The value is copied only when the old one differs from the default and the new entry
            // still holds the default, so a value already customised in the new category wins.
            // Example: general holds 20000 for Price_Brothel_BigPimpHouse and the new entry reads
            // 15000, so it becomes 20000.
            if (!EqualityComparer<T>.Default.Equals(oldVal, def) && EqualityComparer<T>.Default.Equals(entry.Value, def))
            {
                entry.Value = oldVal;
                MelonLoader.MelonLogger.Msg($"[bigpimpin] config migrated: {id} -> [{cat.Identifier}]");
            }
        }
        catch { }

        return entry;
    }
}
