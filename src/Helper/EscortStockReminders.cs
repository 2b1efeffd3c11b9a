/*
 * Turns escort stock events into player-facing messages and, for departures, into changes to
 * dealer-unlock state. EnsureWired subscribes one handler to each EscortStockManager event. Each
 * handler casts the raw tier number to EscortTier, takes text from EscortReminderTexts and sends
 * it as the escort or as the pimp. The departure handlers lock the tier, refresh the location
 * display, re-offer the tier and push a save, all on the host. Every handler catches and logs its
 * own exceptions, so a failing message never propagates back into the event source.
 */
using System;
using bigpimpin.Brothel;
using bigpimpin.Messaging;
using bigpimpin.NPC;
using bigpimpin.Net;
using ScheduleOne.DevUtilities;
using ScheduleOne.UI;
using UnityEngine;

namespace bigpimpin.Helper
{
    internal static class EscortStockReminders
    {
        /// <summary>
        /// Guards against subscribing twice, which would send every message twice. It is set before
        /// subscribing, and nothing in this class clears it, so the subscriptions last for the
        /// process.
        /// </summary>
        private static bool _wired;

        public static void EnsureWired()
        {
            if (_wired) return;
            _wired = true;
            EscortStockManager.OnLowStock                 += HandleLow;
            EscortStockManager.OnEmptyAfterFullDay        += HandleEmpty;
            EscortStockManager.OnEscalationReminder       += HandleEscalation;
            EscortStockManager.OnPermanentLeave           += HandlePermanentLeave;
            EscortStockManager.OnPunchDialogue            += HandlePunchDialogue;
            EscortStockManager.OnMotivationLevelUp        += HandleMotivationLevelUp;
            EscortStockManager.OnSupaHoeUnlocked          += HandleSupaHoeUnlocked;
            EscortStockManager.OnPunchedAway              += HandlePunchedAway;
        }

        private static void HandlePunchDialogue(string locationId, int tierInt, int hitNumber, EscortStockEntry entry)
        {
            try
            {
                var tier = (EscortTier)tierInt;
                BigPimpMessaging.SendEscortMessageExternal(tier, EscortReminderTexts.PunchDialogue(tier, hitNumber));
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockReminders.HandlePunchDialogue: " + ex.Message); }
        }

        private static void HandleMotivationLevelUp(string locationId, int tierInt, int level, EscortStockEntry entry)
        {
            try
            {
                var tier = (EscortTier)tierInt;
                BigPimpMessaging.SendPimpMessageExternal(EscortReminderTexts.MotivationLevelUp(tier, level));
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockReminders.HandleMotivationLevelUp: " + ex.Message); }
        }

        private static void HandleSupaHoeUnlocked(string locationId, int tierInt, EscortStockEntry entry)
        {
            try
            {
                var tier = (EscortTier)tierInt;
                // The notification has its own try, so a missing manager or a notification failure
                // still lets the escort message and the save below run.
                try
                {
                    var nm = Singleton<NotificationsManager>.Instance;
                    if (nm != null)
                    {
                        Sprite icon = null;
                        // A missing icon leaves null, and the notification is still sent.
                        try { icon = BigPimpNPC.GetCachedIconSprite(); } catch { }
                        nm.SendNotification(
                            "SUPA HOE UNLOCKED",
                            ShowroomEscorts.GetName(tier) + " is a Supa Hoe now — no coke needed, never leaves.",
                            icon,
                            8f);
                    }
                }
                catch { }
                BigPimpMessaging.SendEscortMessageExternal(tier, EscortReminderTexts.SupaHoeUnlocked(tier));
                // Pushes a save right after the messages; a null Instance skips it.
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockReminders.HandleSupaHoeUnlocked: " + ex.Message); }
        }

        private static void HandlePunchedAway(string locationId, int tierInt, EscortStockEntry entry)
        {
            try
            {
                var tier = (EscortTier)tierInt;

                // Clients and non-host peers only show the messages and forward the event through
                // PunchNetSync. They skip locking, the re-offer and the save.
                if (ModNet.IsClientPeer || !NetworkHelper.IsHost)
                {
                    // The hit number passed is LeaveConsecutiveThreshold, so the escort says the
                    // line for the final punch.
                    BigPimpMessaging.SendEscortMessageExternal(tier, EscortReminderTexts.PunchDialogue(tier, EscortStockManager.LeaveConsecutiveThreshold));
                    BigPimpMessaging.SendPimpMessageExternal(EscortReminderTexts.PunchedAwayPimpAck(tier));
                    try { PunchNetSync.NotifyPunchedAway(tier); } catch { }
                    return;
                }

                // The lock comes before the display refresh and the save, so both run after the
                // tier state has changed.
                EscortDealerUnlocks.LockAndSave(tier);
                EscortLocationDisplayController.Refresh();
                BigPimpMessaging.SendEscortMessageExternal(tier, EscortReminderTexts.PunchDialogue(tier, EscortStockManager.LeaveConsecutiveThreshold));
                BigPimpMessaging.SendPimpMessageExternal(EscortReminderTexts.PunchedAwayPimpAck(tier));
                BigPimpMessaging.NotifyTierLeftReoffer(tier);
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockReminders.HandlePunchedAway: " + ex.Message); }
        }

        private static void HandleLow(string locationId, int tierInt, EscortStockEntry entry)
        {
            try
            {
                var tier = (EscortTier)tierInt;
                var locName = ResolveLocationDisplay(locationId);
                BigPimpMessaging.SendEscortMessageExternal(tier, EscortReminderTexts.Low(tier, locName));
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockReminders.HandleLow: " + ex.Message); }
        }

        private static void HandleEmpty(string locationId, int tierInt, EscortStockEntry entry)
        {
        }

        private static void HandleEscalation(string locationId, int tierInt, int stage, EscortStockEntry entry)
        {
            try
            {
                var tier = (EscortTier)tierInt;
                var locName = ResolveLocationDisplay(locationId);
                BigPimpMessaging.SendEscortMessageExternal(
                    tier,
                    EscortReminderTexts.EscalationNight(tier, stage, locName));
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockReminders.HandleEscalation: " + ex.Message); }
        }

        private static void HandlePermanentLeave(string locationId, int tierInt, EscortStockEntry entry)
        {
            try
            {
                var tier = (EscortTier)tierInt;
                // Unlike a punch-away, a permanent leave does nothing on clients: no goodbye or
                // other message is shown there.
                if (ModNet.IsClientPeer || !NetworkHelper.IsHost)
                    return;
                EscortDealerUnlocks.LockAndSave(tier);
                EscortLocationDisplayController.Refresh();
                BigPimpMessaging.SendEscortMessageExternal(
                    tier,
                    EscortReminderTexts.PermanentLeaveEscortGoodbye(tier));
                // Passes announceOffer: true, unlike the punched-away re-offer, which uses the
                // default.
                BigPimpMessaging.NotifyTierLeftReoffer(tier, announceOffer: true);
                // The save push is guarded on its own, so a save failure is not logged as a leave
                // failure.
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortStockReminders.HandlePermanentLeave: " + ex.Message); }
        }

        /// <summary>
        /// Null or empty ids read as "your spot". Only MidnightSuites is given a spaced name; any
        /// other id is shown as it stands.
        /// </summary>
        private static string ResolveLocationDisplay(string locationId)
        {
            if (string.IsNullOrEmpty(locationId)) return "your spot";
            switch (locationId)
            {
                case "MidnightSuites": return "Midnight Suites";
                default:               return locationId;
            }
        }
    }
}
