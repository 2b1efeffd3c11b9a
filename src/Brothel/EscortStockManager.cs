using System;
using System.Collections.Generic;
using bigpimpin.Helper;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using Object = UnityEngine.Object;

namespace bigpimpin.Brothel
{
    /// <summary>
    /// Runtime singleton holding the per-(Location, Tier) stock state.
    /// Stock is counted in Baggies and drains by 1 Baggie per ingame day.
    ///
    /// State model:
    ///   AVAILABLE  = Stock > 0, or Intimidated, or SupaHoe (never after leaving permanently)
    ///   EMPTY      = Stock == 0 (awaits resupply)
    ///   INTIMIDATED= no stock consumption and no reminders.
    /// Reminder cascade (counted in ingame days since the stock ran out):
    ///   1 day : missed bag reminder
    ///   each further day: next escalation stage
    ///   stage 3: escort leaves permanently
    /// </summary>
    public static class EscortStockManager
    {
        /// <summary>
        /// One Baggie covers one in-game day, so a stock of 2.5 lasts 3600 minutes.
        /// </summary>
        public const float MinutesPerBaggie = 1440f;     // 1 Baggie / day
        /// <summary>
        /// 0.25 Baggie is 360 minutes, so the low-stock warning fires with six in-game hours or
        /// less left.
        /// </summary>
        public const float LowThresholdBaggies = 0.25f;
        public const float MaxStockBaggies = 30f;
        /// <summary>
        /// Compared against PunchCountTotal, which keeps counting across punch streaks.
        /// </summary>
        public const int SupaHoePunchThreshold = 30;
        /// <summary>
        /// Compared against ConsecutivePunches; the fourth punch in a row ends the escort unless it
        /// also reaches the Supa Hoe threshold.
        /// </summary>
        public const int LeaveConsecutiveThreshold = 4;

        // ── Baggie-interaction event bus ─────────────────────────────
        public static event Action<string, int, EscortStockEntry> OnLowStock;
        public static event Action<string, int, EscortStockEntry> OnEmptyAfterFullDay;
        public static event Action<string, int, int, EscortStockEntry> OnEscalationReminder;
        public static event Action<string, int, EscortStockEntry> OnPermanentLeave;

        // ── Interaction event bus ────────────────────────────────────
        public static event Action<string, int, int, EscortStockEntry> OnPunchDialogue;     // (location, tier, consecutivePunches, e)
        public static event Action<string, int, int, EscortStockEntry> OnMotivationLevelUp; // every 3 consecutive punches, new level
        public static event Action<string, int, EscortStockEntry> OnSupaHoeUnlocked;        // reached via total punches
        public static event Action<string, int, EscortStockEntry> OnPunchedAway;            // knockout or too many consecutive punches

        /// <summary>
        /// Null and empty location ids share a key. The dictionary ignores case, so "A|1" and "a|1"
        /// are the same entry.
        /// </summary>
        public static string MakeKey(string locationId, int tier) => (locationId ?? string.Empty) + "|" + tier;

        /// <summary>
        /// Creates an entry with zero stock. The next advancing Tick stamps EmptySinceDay on it, so
        /// a new entry enters the reminder cascade unless Baggies are added first.
        /// </summary>
        public static EscortStockEntry GetOrCreate(string locationId, EscortTier tier)
        {
            string k = MakeKey(locationId, (int)tier);
            if (!_entries.TryGetValue(k, out var e))
            {
                e = new EscortStockEntry
                {
                    LocationId = locationId,
                    Tier       = (int)tier,
                    Stock      = 0f,
                    EmptySinceDay = -1
                };
                _entries[k] = e;
            }
            return e;
        }

        /// <summary>
        /// Read-only lookup that never creates an entry, so queries cannot start a cascade for a
        /// location that was never stocked.
        /// </summary>
        public static EscortStockEntry Peek(string locationId, EscortTier tier)
        {
            _entries.TryGetValue(MakeKey(locationId, (int)tier), out var e);
            return e;
        }

        /// <summary>
        /// Lazy availability query: does not mutate any state. Callers (income,
        /// AI loops) can invoke this on every recompute without affecting the
        /// reminder cascade — that lives exclusively in the game-clock Tick.
        /// </summary>
        public static bool IsAvailable(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            if (e == null) return false;
            if (e.LeftPermanently) return false;
            // Intimidation is checked before stock, so an intimidated escort counts as available
            // at zero stock.
            if (e.Intimidated) return true;     // intimidation forces availability
            if (e.SupaHoe)     return true;     // Supa Hoe is always available
            return e.Stock > 0f;
        }

        // ── Beat Down intimidation controls ────────────────────────────
        public static bool MarkIntimidated(string locationId, EscortTier tier)
        {
            var e = GetOrCreate(locationId, tier);
            if (e.LeftPermanently) return false;
            if (e.Intimidated)     return false;
            e.Intimidated         = true;
            e.EmptySinceDay       = -1;
            e.WarnedLow           = false;
            e.SentEmptyReminder   = false;
            e.EscalationStage     = 0;
            return true;
        }

        public static bool IsIntimidated(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            return e != null && e.Intimidated;
        }

        public static bool IsSupaHoe(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            return e != null && e.SupaHoe;
        }

        public static int GetPimpPointMultiplier(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            if (e == null) return 1;
            // Total punches 0–9 give 1, 10–19 give 2, and 20 or more (or Supa Hoe) give 3.
            if (e.SupaHoe || e.PunchCountTotal >= 20) return 3;
            if (e.PunchCountTotal >= 10) return 2;
            return 1;
        }

        public static float GetCooldownReductionProgress(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            if (e == null) return 0f;
            if (e.SupaHoe) return 1f;
            // Total punches divided by 30, clamped to [0,1]; 15 punches give 0.5.
            float p = e.PunchCountTotal / (float)SupaHoePunchThreshold;
            return p < 0 ? 0 : (p > 1 ? 1 : p);  // clamp [0,1]
        }

        /// <summary>
        /// Punch handling:
        ///   knockout                         : PUNCHED AWAY
        ///   total punches reach the threshold: SUPAHOE (further punches only counted)
        ///   4 consecutive punches            : PUNCHED AWAY
        ///   otherwise                        : punch dialogue, motivation level up every 3 consecutive punches
        /// </summary>
        public static void RegisterPunch(string locationId, EscortTier tier, bool causedKnockout)
        {
            try
            {
                var e = GetOrCreate(locationId, tier);
                if (e.LeftPermanently) return;

                // A Supa Hoe only counts punches. Knockouts and streaks have no effect on her.
                if (e.SupaHoe)
                {
                    e.PunchCountTotal++;
                    return;
                }

                // A knockout is checked before counting, so it ends the escort even one punch
                // short of the Supa Hoe threshold.
                if (causedKnockout)
                {
                    PunchAway(locationId, tier, e);
                    return;
                }

                e.PunchCountTotal++;
                e.ConsecutivePunches++;

                // The unlock is checked before the streak limit, so the 30th punch unlocks even
                // when it would be the fourth in a row.
                if (e.PunchCountTotal >= SupaHoePunchThreshold)
                {
                    e.SupaHoe             = true;
                    e.ConsecutivePunches  = 0;
                    e.LeftPermanently     = false;
                    e.EscalationStage     = 0;
                    e.EmptySinceDay       = -1;
                    try { OnSupaHoeUnlocked?.Invoke(locationId, (int)tier, e); }
                    catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] OnSupaHoeUnlocked: " + ex.Message); }
                    return;
                }

                if (e.ConsecutivePunches >= LeaveConsecutiveThreshold)
                {
                    PunchAway(locationId, tier, e);
                    return;
                }

                try { OnPunchDialogue?.Invoke(locationId, (int)tier, e.ConsecutivePunches, e); }
                catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] OnPunchDialogue: " + ex.Message); }

                // Dialogue fires for streaks of 1 to 3. The level rises at 3, because 4 never gets
                // here.
                if (e.ConsecutivePunches > 0 && e.ConsecutivePunches % 3 == 0)
                {
                    e.MotivationLevel++;
                    try { OnMotivationLevelUp?.Invoke(locationId, (int)tier, e.MotivationLevel, e); }
                    catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] OnMotivationLevelUp: " + ex.Message); }
                }
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] RegisterPunch: " + ex.Message); }
        }

        private static void PunchAway(string locationId, EscortTier tier, EscortStockEntry e)
        {
            // Stage 3 matches the stage at which the empty-stock cascade makes an escort leave.
            e.PunchCountTotal = 0;
            e.ConsecutivePunches = 0;
            e.MotivationLevel = 0;
            e.SupaHoe = false;
            e.LeftPermanently = true;
            e.EscalationStage = 3;
            try { OnPunchedAway?.Invoke(locationId, (int)tier, e); }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] OnPunchedAway: " + ex.Message); }
        }

        /// <summary>
        /// Applies a punched-away state received over the network, unless the
        /// entry has already left or is a Supa Hoe, and pushes the save data.
        /// </summary>
        public static void ApplyPunchedAwayFromNetwork(string locationId, EscortTier tier)
        {
            try
            {
                var e = GetOrCreate(locationId, tier);
                if (e.LeftPermanently) return;
                if (e.SupaHoe)         return; // don't override a Supa Hoe
                BPLog.Debug($"[bigpimpin][net] punched-away from client applied: {tier}");
                PunchAway(locationId, tier, e);
                // A failed save push is ignored so the punched-away state that was just applied
                // still stands.
                try { BigPimpinSaveData.Instance?.PushNow(); }
                catch { }
            }
            catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin] ApplyPunchedAwayFromNetwork: {ex.Message}"); }
        }

        public static void NotifyDateCompletedResetStreak(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            if (e == null) return;
            e.ConsecutivePunches = 0;
        }

        /// <summary>
        /// Stock, the reminder cascade and LeftPermanently are left untouched.
        /// </summary>
        public static void ResetAllPunchStats()
        {
            foreach (var kv in _entries)
            {
                var e = kv.Value;
                e.PunchCountTotal = 0;
                e.ConsecutivePunches = 0;
                e.MotivationLevel = 0;
                e.SupaHoe = false;
                e.Intimidated = false;
            }
        }

        public static float GetStock(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            return e != null ? e.Stock : 0f;
        }

        /// <summary>
        /// Adds Baggies to the stock (capped at MaxStockBaggies) and resets the
        /// reminder cascade. Ignored for non-positive amounts and for escorts
        /// that have left permanently.
        /// </summary>
        public static void AddBaggies(string locationId, EscortTier tier, int amount)
        {
            // Stock is capped at 30, so adding 5 to 28 gives 30 and the excess is lost.
            if (amount <= 0) return;
            var e = GetOrCreate(locationId, tier);
            if (e.LeftPermanently) return;
            e.Stock             = Math.Min(MaxStockBaggies, e.Stock + amount);
            e.EmptySinceDay     = -1;
            e.WarnedLow         = false;
            e.SentEmptyReminder = false;
            e.EscalationStage   = 0;
        }

        /// <summary>
        /// Used by the payout preview's "Next Baggie in: Xd Yh" line: the
        /// remaining stock converted to ingame minutes.
        /// </summary>
        public static int GetRemainingMinutes(string locationId, EscortTier tier)
        {
            float shared = GetStock(locationId, tier);
            if (shared <= 0f) return 0;
            return (int)Math.Round(shared * MinutesPerBaggie);
        }

        public static string FormatRemaining(string locationId, EscortTier tier)
            => FormatRemainingFromMinutes(GetRemainingMinutes(locationId, tier));

        /// <summary>
        /// 1500 minutes gives "1d 1h", 1440 gives "1d", 59 gives "&lt;1h".
        /// </summary>
        public static string FormatRemainingFromMinutes(int minutes)
        {
            if (minutes <= 0) return "empty";
            int days = minutes / 1440;
            int hours = (minutes % 1440) / 60;
            if (days > 0 && hours > 0) return $"{days}d {hours}h";
            if (days > 0) return $"{days}d";
            if (hours > 0) return $"{hours}h";
            return "<1h";
        }

        /// <summary>Consumes stock by the ingame minutes elapsed since the last call.</summary>
        public static void Tick()
        {
            try
            {
                var tm = NetworkSingleton<TimeManager>.Instance;
                if (tm == null) return;
                int hhmm = tm.CurrentTime;
                int days = tm.ElapsedDays;
                // CurrentTime is hhmm, so 1430 becomes 14*60+30 = 870 minutes into the day.
                int minuteOfDay = (hhmm / 100) * 60 + (hhmm % 100);
                long worldMinute = (long)days * 1440L + minuteOfDay;

                // The first tick after a reset or load only records a baseline and consumes
                // nothing.
                if (_lastWorldMinute < 0) { _lastWorldMinute = worldMinute; return; }
                long dt = worldMinute - _lastWorldMinute;
                _lastWorldMinute = worldMinute;
                // If the clock has not advanced, or has gone back, nothing is consumed, but
                // day-based reminders are still checked.
                if (dt <= 0) { CheckEmptyReminders(days); return; }
                // A jump of several days consumes at most one Baggie. Reminders use the day count,
                // so they still escalate.
                if (dt > 1440) dt = 1440; // sanity clamp: at most one day per tick.

                // A 60-minute step consumes 60/1440, about 0.042 Baggie.
                float consumed = dt / MinutesPerBaggie;

                foreach (var kv in _entries)
                {
                    var e = kv.Value;
                    if (e.Intimidated) continue; // no stock consumption while intimidated
                    if (e.SupaHoe)     continue; // no stock consumption for a Supa Hoe
                    if (e.Stock <= 0f)
                    {
                        // The day is stamped once, when stock is first seen empty. Later ticks
                        // keep the original day.
                        if (e.EmptySinceDay < 0) e.EmptySinceDay = days;
                        continue;
                    }

                    e.Stock = Math.Max(0f, e.Stock - consumed);
                    // Warns once per refill, only while some stock remains, so stock that drains
                    // straight to zero never gets a low warning.
                    if (!e.WarnedLow && e.Stock > 0f && e.Stock <= LowThresholdBaggies)
                    {
                        e.WarnedLow = true;
                        try { OnLowStock?.Invoke(e.LocationId, e.Tier, e); }
                        catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStock OnLowStock: " + ex.Message); }
                    }
                    if (e.Stock <= 0f && e.EmptySinceDay < 0)
                    {
                        e.EmptySinceDay = days;
                    }
                }

                CheckEmptyReminders(days);
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockManager.Tick: " + ex.Message); }
        }

        /// <summary>
        /// Bag-empty reminder cascade (counted in ingame days):
        ///   - empty < 1 day  : silent
        ///   - empty >= 1 day : missed bag reminder (fires once)
        ///   - empty >= 2 days: sterner reminder
        ///   - empty >= 3 days: final reminder, then escort runs off for good
        /// </summary>
        private static void CheckEmptyReminders(int elapsedDays)
        {
            foreach (var kv in _entries)
            {
                var e = kv.Value;
                if (e.Stock > 0f) continue;
                if (e.EmptySinceDay < 0) continue;
                if (e.LeftPermanently) continue;
                if (e.Intimidated || e.SupaHoe) continue; // no reminders for intimidated escorts or a Supa Hoe

                int gap = elapsedDays - e.EmptySinceDay;
                if (gap < 0) continue;

                // Fires once, at the same pass in which stage 1 is reached.
                if (!e.SentEmptyReminder && gap >= 1)
                {
                    e.SentEmptyReminder = true;
                    try { OnEmptyAfterFullDay?.Invoke(e.LocationId, e.Tier, e); }
                    catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStock OnEmptyAfterFullDay: " + ex.Message); }
                }

                // A gap of 3 or more days runs stages 1, 2 and 3 in one pass, each raising its own
                // reminder before the leave.
                int targetStage = Math.Min(3, gap);
                while (e.EscalationStage < targetStage)
                {
                    e.EscalationStage++;
                    int lvl = e.EscalationStage;
                    try { OnEscalationReminder?.Invoke(e.LocationId, e.Tier, lvl, e); }
                    catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStock OnEscalationReminder: " + ex.Message); }

                    if (lvl >= 3 && !e.LeftPermanently)
                    {
                        e.LeftPermanently = true;
                        try { OnPermanentLeave?.Invoke(e.LocationId, e.Tier, e); }
                        catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStock OnPermanentLeave: " + ex.Message); }
                        // Leaving ends the cascade; CheckEmptyReminders skips the entry from then
                        // on.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Resets stock, reminder and punch state of an entry after the escort
        /// has been recruited again.
        /// </summary>
        public static void ResetAfterReRecruit(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            if (e == null) return;
            e.Stock               = 0f;
            e.EmptySinceDay       = -1;
            e.WarnedLow           = false;
            e.SentEmptyReminder   = false;
            e.EscalationStage     = 0;
            e.LeftPermanently     = false;
            e.PunchCountTotal     = 0;
            e.ConsecutivePunches  = 0;
            e.MotivationLevel     = 0;
            e.SupaHoe             = false;
        }

        public static bool HasLeftPermanently(string locationId, EscortTier tier)
        {
            var e = Peek(locationId, tier);
            return e != null && e.LeftPermanently;
        }

        /// <summary>
        /// The next Tick only records a baseline and consumes nothing.
        /// </summary>
        public static void ResetTickClock()
        {
            _lastWorldMinute = -1;
        }

        /// <summary>
        /// The list holds the same entry objects the manager keeps.
        /// </summary>
        public static List<EscortStockEntry> SnapshotForSave()
        {
            var list = new List<EscortStockEntry>(_entries.Count);
            foreach (var kv in _entries) list.Add(kv.Value);
            return list;
        }

        /// <summary>
        /// Entries without a location id are dropped, and a later entry with the same key replaces
        /// an earlier one.
        /// </summary>
        public static void LoadFromSave(List<EscortStockEntry> entries)
        {
            _entries.Clear();
            _lastWorldMinute = -1;
            if (entries == null) return;
            foreach (var e in entries)
            {
                if (e == null || string.IsNullOrEmpty(e.LocationId)) continue;
                _entries[MakeKey(e.LocationId, e.Tier)] = e;
            }
        }

        public static void ResetForNewGame()
        {
            _entries.Clear();
            _lastWorldMinute = -1;
        }

        private static readonly Dictionary<string, EscortStockEntry> _entries =
            new Dictionary<string, EscortStockEntry>(StringComparer.OrdinalIgnoreCase);
        private static long _lastWorldMinute = -1;
    }
}
