/*
 * Pays brothel money on the host in one of two ways. A running total can build up and be credited
 * to the bank when a day ends, or a single payout can be routed right away. Accrue grows the
 * total, OnDayEnded clears and pays it, and save, load and Reset work on the same field.
 * DispatchPayout uses the configured method, forced to cash on a dedicated server, and falls back
 * from the escort stash to the tattoo shop dead drop to plain cash.
 */
using System;
using bigpimpin.Helper;
using bigpimpin.NPC;
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.Money;

namespace bigpimpin.Brothel
{
    public static class DailyPayoutManager
    {
        /// <summary>
        /// Unpaid total, kept at zero or above by Accrue and LoadFromSave.
        /// </summary>
        private static int _pending;
        public static int Pending
        {
            get { return _pending; }
        }

        public static bool ShouldAccrue() => false;

        /// <summary>
        /// Zero and negative amounts are ignored, and note only reaches the debug log. No host
        /// check is made here.
        /// </summary>
        public static void Accrue(int amount, string note)
        {
            if (amount <= 0) return;
            _pending += amount;
            BPLog.Debug($"[bigpimpin] DailyPayout accrued ${amount} ({note}); pending=${_pending}");
        }

        public static void OnDayEnded()
        {
            if (_pending <= 0) return;
            // Off the host the total is left untouched rather than paid.
            if (!NetworkHelper.IsHost) return;
            int amount = _pending;
            // Cleared before crediting, so a repeated OnDayEnded finds nothing left to pay.
            _pending = 0;
            PayBank(amount);
        }

        public static int GetPendingForSave() => _pending;

        public static void LoadFromSave(int pending)
        {
            // Saved values of zero or less load as 0, e.g. -50 becomes 0 while 1200 stays 1200.
            _pending = pending > 0 ? pending : 0;
        }

        public static void Reset()
        {
            _pending = 0;
        }

        /// <summary>
        /// Pays one amount now, on the host only. Tier selects the escort stash and the SMS sender,
        /// and note is only logged.
        /// </summary>
        public static void DispatchPayout(int amount, string note, EscortTier tier)
        {
            if (amount <= 0) return;
            if (!NetworkHelper.IsHost) return;

            ModConfig.PayoutMethod method = ModConfig.GetActivePayout();
            try
            {
                // If the dedicated-server check throws, the configured method is kept.
                if (NetworkHelper.IsDedicatedServer)
                    method = ModConfig.PayoutMethod.Immediate;
            }
            catch { }

            switch (method)
            {
                case ModConfig.PayoutMethod.CollectAtDealer:
                    if (EscortInventoryManager.TryInsertCash(tier, amount))
                    {
                        // Co-op earnings are tracked only on the stash and dead-drop paths, not
                        // when paying cash.
                        try { ClientSystem.TrackCoopEarned(amount); } catch { }
                        return;
                    }
                    else
                    {
                        if (TryPayDeadDrop(amount))
                        {
                            try { ClientSystem.TrackCoopEarned(amount); } catch { }

                            // A failed stash-full SMS is logged and does not undo the dead-drop
                            // payment.
                            try
                            {
                                string body = EscortReminderTexts.StashFullDeadDrop(tier, amount);
                                Messaging.BigPimpMessaging.SendEscortMessageExternal(tier, body);
                            }
                            catch (Exception ex)
                            {
                                BPLog.DebugWarn("[bigpimpin] StashFullDeadDrop SMS failed: " + ex.Message);
                            }
                        }
                        else
                        {
                            PayCash(amount);
                            BPLog.DebugWarn($"[bigpimpin] DispatchPayout stash full + DeadDrop fallback -> Cash ${amount} ({note})");
                        }
                    }
                    break;

                case ModConfig.PayoutMethod.DeadDrop:
                    if (TryPayDeadDrop(amount))
                    {
                        try { ClientSystem.TrackCoopEarned(amount); } catch { }
                    }
                    else
                    {
                        PayCash(amount);
                        BPLog.DebugWarn($"[bigpimpin] DispatchPayout DeadDrop fallback -> Cash ${amount} ({note})");
                    }
                    break;

                case ModConfig.PayoutMethod.BankBalance:
                    PayBank(amount);
                    break;

                // Immediate, and any method value not listed above, pays cash.
                case ModConfig.PayoutMethod.Immediate:
                default:
                    PayCash(amount);
                    break;
            }
        }

        private static void PayBank(int amount)
        {
            ClientSystem.AddOnlineBalance(amount, "Big Pimp - daily take");
            BPLog.Debug($"[bigpimpin] DailyPayout -> Bank ${amount}");
        }

        private static void PayCash(int amount)
        {
            ClientSystem.AddCash(amount);
            BPLog.Debug($"[bigpimpin] DailyPayout -> Cash ${amount}");
        }

        /// <summary>
        /// Returns false, so the caller falls back, when the named drop, its storage, the
        /// MoneyManager or a cash item is missing, when the cash will not fit, or on any exception.
        /// Returns true only after InsertItem returns.
        /// </summary>
        private static bool TryPayDeadDrop(int amount)
        {
            try
            {
                DeadDrop drop = ResolveTattooShopDrop();
                if (drop == null) return false;

                ScheduleOne.Storage.WorldStorageEntity storage = drop.Storage;
                if (storage == null) return false;

                var mm = NetworkSingleton<MoneyManager>.Instance;
                if (mm == null) return false;

                ScheduleOne.ItemFramework.CashInstance cash = mm.GetCashInstance(amount);
                if (cash == null) return false;

                bool canFit = true;
                // If CanItemFit throws, the cash is assumed to fit and insertion is attempted
                // anyway.
                try { canFit = storage.CanItemFit(cash, 1); }
                catch { canFit = true; }

                if (!canFit) return false;

                storage.InsertItem(cash, true);
                BPLog.Debug($"[bigpimpin] DailyPayout -> DeadDrop ${amount}");
                return true;
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] DailyPayout DeadDrop failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scans every dead drop for a name equal to TattooShopDeadDropName, ignoring case. The
        /// first match wins, null entries and unreadable names are skipped, and any failure returns
        /// null.
        /// </summary>
        private static DeadDrop ResolveTattooShopDrop()
        {
            try
            {
                var all = DeadDrop.DeadDrops;
                if (all == null) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    DeadDrop d = all[i];
                    if (d == null) continue;
                    string dropName = null;
                    try { dropName = d.DeadDropName; } catch { dropName = null; }
                    if (string.Equals(dropName, World.WorldPositions.TattooShopDeadDropName,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return d;
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
