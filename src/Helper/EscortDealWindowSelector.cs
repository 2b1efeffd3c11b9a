/*
 * Chooses which deal window an escort deal should use. PickNext reads the current game hour, aims
 * MinLeadHours ahead and maps that hour to a window through WindowForDesiredStart. For Street and
 * Madam tiers with sleep enabled, it checks the window's start and end hours against the
 * configured sleep span. If they collide, it moves the deal to the first window at or after the
 * wake hour. A missing TimeManager or any exception falls back to Night.
 */
using bigpimpin.Brothel;

namespace bigpimpin.Helper
{
    internal static class EscortDealWindowSelector
    {
        /// <summary>
        /// Hours added to the current hour before a window is chosen, wrapping past midnight: hour
        /// 23 gives desired hour 1.
        /// </summary>
        public const int MinLeadHours = 2;

        public static ScheduleOne.Economy.EDealWindow PickNext(EscortTier? tier = null)
        {
            try
            {
                var tm = ScheduleOne.DevUtilities.NetworkSingleton<ScheduleOne.GameTime.TimeManager>.Instance;
                if (tm == null)
                    return ScheduleOne.Economy.EDealWindow.Night;
                // CurrentTime is divided by 100 to get the hour, so 1430 yields 14; the modulo
                // keeps the result within 0 to 23.
                int currentHour = (tm.CurrentTime / 100) % 24;
                int desiredHour = (currentHour + MinLeadHours) % 24;

                // Example: at hour 3 the desired hour is 5, which gives Morning; at hour 21 it is
                // 23, which gives LateNight.
                var pick = WindowForDesiredStart(desiredHour);

                if (tier.HasValue && (tier.Value == EscortTier.Street || tier.Value == EscortTier.Madam)
                    && ModConfig.EscortSleepEnabled)
                {
                    int wake = ClampHour(ModConfig.EscortSleepUntilHour);
                    int sleep = ClampHour(ModConfig.EscortSleepFromHour);
                    int pickStart = StartHourOf(pick);
                    int pickEnd   = EndHourOf(pick);
                    bool collides;
                    // Same-day span, such as 1 to 5: the window collides only if it lies wholly
                    // inside the span.
                    if (sleep < wake)
                    {
                        collides = pickStart >= sleep && pickEnd <= wake;
                    }
                    else if (sleep > wake)
                    {
                        // Span wrapping midnight, e.g. sleep 22 and wake 6: LateNight (0 to 6)
                        // collides through the early-morning test, so at hour 21 the pick moves
                        // from LateNight to Morning.
                        bool lateNight = pickStart >= sleep && pickEnd <= 24;
                        bool earlyMorning = pickStart >= 0 && pickEnd <= wake;
                        collides = lateNight || earlyMorning;
                    }
                    else
                    {
                        // Equal sleep and wake hours mean there is no sleep span, so the pick
                        // stays as it is.
                        collides = false;
                    }

                    if (collides)
                    {
                        var bumped = WindowOnOrAfter(wake);
                        BPLog.Trace("deal",
                            $"sleep-bump tier={tier.Value} currentHour={currentHour:00} " +
                            $"sleep=[{sleep:00}..{wake:00}) {pick}({pickStart:00}-{pickEnd:00})->{bumped}({StartHourOf(bumped):00})");
                        pick = bumped;
                    }
                }

                return pick;
            }
            catch
            {
                return ScheduleOne.Economy.EDealWindow.Night;
            }
        }

        /// <summary>
        /// Thresholds are inclusive: 6 still maps to Morning, 7 to Afternoon, and anything above 18
        /// to LateNight.
        /// </summary>
        internal static ScheduleOne.Economy.EDealWindow WindowForDesiredStart(int desired)
        {
            if (desired <= 6)  return ScheduleOne.Economy.EDealWindow.Morning;
            if (desired <= 12) return ScheduleOne.Economy.EDealWindow.Afternoon;
            if (desired <= 18) return ScheduleOne.Economy.EDealWindow.Night;
            return ScheduleOne.Economy.EDealWindow.LateNight;
        }

        private static int StartHourOf(ScheduleOne.Economy.EDealWindow w)
        {
            switch (w)
            {
                case ScheduleOne.Economy.EDealWindow.Morning:   return 6;
                case ScheduleOne.Economy.EDealWindow.Afternoon: return 12;
                case ScheduleOne.Economy.EDealWindow.Night:     return 18;
                case ScheduleOne.Economy.EDealWindow.LateNight: return 0;
            }
            return 18;
        }

        private static int EndHourOf(ScheduleOne.Economy.EDealWindow w)
        {
            switch (w)
            {
                case ScheduleOne.Economy.EDealWindow.Morning:   return 12;
                case ScheduleOne.Economy.EDealWindow.Afternoon: return 18;
                case ScheduleOne.Economy.EDealWindow.Night:     return 24;
                case ScheduleOne.Economy.EDealWindow.LateNight: return 6;
            }
            return 24;
        }

        /// <summary>
        /// Uses the same thresholds as WindowForDesiredStart; with wake 6 it returns Morning.
        /// </summary>
        private static ScheduleOne.Economy.EDealWindow WindowOnOrAfter(int hour)
        {
            if (hour <= 6)  return ScheduleOne.Economy.EDealWindow.Morning;
            if (hour <= 12) return ScheduleOne.Economy.EDealWindow.Afternoon;
            if (hour <= 18) return ScheduleOne.Economy.EDealWindow.Night;
            return ScheduleOne.Economy.EDealWindow.LateNight;
        }

        private static int ClampHour(int h)
        {
            if (h < 0) return 0;
            if (h > 23) return 23;
            return h;
        }
    }
}
