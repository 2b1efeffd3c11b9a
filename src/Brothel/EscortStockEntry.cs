/*
 * Serializable escort state per location and tier: a stock amount plus the counters, flags and
 * levels saved with it.
 */
using System;

namespace bigpimpin.Brothel
{
    [Serializable]
    public class EscortStockEntry
    {
        public string LocationId;
        public int Tier;
        public float Stock;
        public int EmptySinceDay;
        public bool WarnedLow;
        public bool SentEmptyReminder;
        public int EscalationStage;
        public bool LeftPermanently;
        public bool Intimidated;
        public int PunchCountTotal;
        public int ConsecutivePunches;
        public int MotivationLevel;
        public bool SupaHoe;

        public EscortStockEntry()
        {
            // EmptySinceDay starts at -1 rather than 0; every other assignment here repeats the
            // field default.
            EmptySinceDay = -1;
            EscalationStage = 0;
            LeftPermanently = false;
            Intimidated = false;
            PunchCountTotal = 0;
            ConsecutivePunches = 0;
            MotivationLevel = 0;
            SupaHoe = false;
        }
    }
}
