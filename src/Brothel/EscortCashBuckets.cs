/*
 * Keeps a cash pile for each tier on the host until the player collects it, and sends one reminder
 * text per pile when it reaches a configured threshold. Accrue adds to a tier and checks the
 * reminder, while Collect pays the whole pile as cash and re-arms the reminder. Save and load pass
 * both maps through EscortCashBucketEntry records.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Helper;
using bigpimpin.Messaging;
using bigpimpin.NPC;
using MelonLoader;

namespace bigpimpin.Brothel
{
    /// <summary>
    /// Save record; Tier holds the enum as an int so LoadFromSave can skip values the enum does not
    /// define.
    /// </summary>
    [Serializable]
    public class EscortCashBucketEntry
    {
        public int Tier;
        public int Pending;
        public bool ReminderSent;

        public EscortCashBucketEntry() { }

        public EscortCashBucketEntry(EscortTier tier, int pending, bool reminderSent)
        {
            Tier = (int)tier;
            Pending = pending;
            ReminderSent = reminderSent;
        }
    }

    public static class EscortCashBuckets
    {
        /// <summary>
        /// Maps each tier to its unpaid amount; a missing key reads as 0 through GetPending.
        /// </summary>
        private static readonly Dictionary<EscortTier, int> _pending = new Dictionary<EscortTier, int>();
        /// <summary>
        /// Maps each tier to whether the threshold reminder went out since the last Collect.
        /// </summary>
        private static readonly Dictionary<EscortTier, bool> _reminderSent = new Dictionary<EscortTier, bool>();

        public static bool IsActive
        {
            get { return ModConfig.GetActivePayout() == ModConfig.PayoutMethod.CollectAtDealer; }
        }

        /// <summary>
        /// Gives the same answer for every tier; the argument is not read.
        /// </summary>
        public static bool IsActiveFor(EscortTier tier) => IsActive;

        public static int GetPending(EscortTier tier)
        {
            int v;
            return _pending.TryGetValue(tier, out v) ? v : 0;
        }

        public static void Accrue(EscortTier tier, int amount, string note)
        {
            if (amount <= 0) return;
            if (!NetworkHelper.IsHost) return;

            // E.g. pending 400 plus 250 stores 650, and the reminder check sees 650.
            int next = GetPending(tier) + amount;
            _pending[tier] = next;

            BPLog.Debug($"[bigpimpin] EscortCashBuckets accrued ${amount} for {tier} ({note}); pending=${next}");

            TryFireReminder(tier, next);
        }

        public static int Collect(EscortTier tier)
        {
            if (!NetworkHelper.IsHost) return 0;

            int amount = GetPending(tier);
            if (amount <= 0) return 0;

            // The pile is emptied and the reminder re-armed before paying. If AddCash throws, the
            // error is logged and the amount is still returned as collected.
            _pending[tier] = 0;
            _reminderSent[tier] = false;

            try
            {
                ClientSystem.AddCash(amount);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[bigpimpin] EscortCashBuckets.Collect AddCash failed: " + ex.Message);
            }

            BPLog.Debug($"[bigpimpin] EscortCashBuckets collected ${amount} from {tier}");
            return amount;
        }

        public static void Reset()
        {
            _pending.Clear();
            _reminderSent.Clear();
        }

        public static List<EscortCashBucketEntry> SnapshotForSave()
        {
            var list = new List<EscortCashBucketEntry>();
            // Only keys of _pending are written, so a reminder flag without a pending entry is not
            // saved.
            foreach (KeyValuePair<EscortTier, int> kv in _pending)
            {
                bool sent = _reminderSent.TryGetValue(kv.Key, out bool s) ? s : false;
                list.Add(new EscortCashBucketEntry(kv.Key, kv.Value, sent));
            }
            return list;
        }

        public static void LoadFromSave(List<EscortCashBucketEntry> entries)
        {
            _pending.Clear();
            _reminderSent.Clear();
            if (entries == null) return;

            foreach (var e in entries)
            {
                if (e == null) continue;
                if (!Enum.IsDefined(typeof(EscortTier), e.Tier)) continue;
                EscortTier tier = (EscortTier)e.Tier;
                // Only positive amounts and true flags are stored, so a tier saved with 0 pending
                // loads as absent.
                if (e.Pending > 0) _pending[tier] = e.Pending;
                if (e.ReminderSent) _reminderSent[tier] = true;
            }
        }

        /// <summary>
        /// With a threshold of 1000, pending 900 sends nothing, while 1100 sends once and sets the
        /// flag. Later accruals stay quiet until Collect clears it. A threshold of 0 or less
        /// disables reminders.
        /// </summary>
        private static void TryFireReminder(EscortTier tier, int pending)
        {
            try
            {
                if (!ModConfig.CashReminderEnabled) return;

                int threshold = ModConfig.CashCollectionThreshold;
                if (threshold <= 0) return;
                if (pending < threshold) return;

                bool already = _reminderSent.TryGetValue(tier, out bool v) ? v : false;
                if (already) return;

                // The flag is set before sending, so a failed send is logged and not retried.
                _reminderSent[tier] = true;

                string body = EscortReminderTexts.CashCollect(tier, pending);
                BigPimpMessaging.SendEscortMessageExternal(tier, body);
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[bigpimpin] EscortCashBuckets.TryFireReminder failed: " + ex.Message);
            }
        }
    }
}
