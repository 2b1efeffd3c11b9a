using bigpimpin.Brothel;

namespace bigpimpin.Helper
{
    internal static class EscortSleepSchedule
    {
        /// <summary>
        /// Only Street and Madam tiers sleep. With sleep 22 and wake 6 the window wraps midnight:
        /// hours 22, 23 and 0 to 5 are asleep, and 6 is awake. Equal hours turn sleep off.
        /// </summary>
        public static bool IsSleeping(EscortTier tier)
        {
            if (!ModConfig.EscortSleepEnabled)
                return false;
            if (tier != EscortTier.Street && tier != EscortTier.Madam)
                return false;

            int wake = ClampHour(ModConfig.EscortSleepUntilHour);
            int sleep = ClampHour(ModConfig.EscortSleepFromHour);
            if (sleep == wake)
                return false;

            if (!TryGetCurrentHour(out int now))
                return false;

            if (sleep < wake)
                return now >= sleep && now < wake;
            return now >= sleep || now < wake;
        }

        private static bool TryGetCurrentHour(out int hour)
        {
            hour = 0;
            try
            {
                var tm = ScheduleOne.DevUtilities.NetworkSingleton<ScheduleOne.GameTime.TimeManager>.Instance;
                if (tm == null)
                    return false;
                // CurrentTime is read as HHMM, so 2330 gives hour 23.
                hour = (tm.CurrentTime / 100) % 24;
                return true;
            }
            catch { return false; }
        }

        private static int ClampHour(int h)
        {
            if (h < 0) return 0;
            if (h > 23) return 23;
            return h;
        }
    }
}
