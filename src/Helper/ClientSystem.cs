/*
 * Routes escort payouts and wallet checks through the game's MoneyManager singleton. On a
 * dedicated server, payouts skip the local manager and go to the ServerPayoutBroadcast delegate.
 * Otherwise they go to cash or to an online transaction, and each one that succeeds raises
 * CoopEarnedTotal. Removing cash and reading the balance fail soft, returning false or zero when
 * the manager is missing or throws.
 */
using System;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using FishNet;
using ScheduleOne.AvatarFramework;
using ScheduleOne.AvatarFramework.Equipping;
using ScheduleOne.ItemFramework;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using ScheduleOne.Money;
using ScheduleOne.Persistence;
using ScheduleOne.PlayerScripts.Health;
using ScheduleOne.UI;
using ScheduleOne.UI.Handover;
using ScheduleOne.NPCs;
using bigpimpin.NPC;
using S1API.Entities;

namespace bigpimpin.Helper
{
    public static class ClientSystem
    {
        public static void Initialize()
        {
            BPLog.Debug("[bigpimpin] ClientSystem initialized");
        }

        /// <summary>Co-op client cash payout (server pays host via RPC).</summary>
        public static Action<int, bool, string> ServerPayoutBroadcast;

        /// <summary>Tracks money pulled into your wallet from escort income (co-op client display stat).</summary>
        public static long CoopEarnedTotal;

        internal static void TrackCoopEarned(int amount)
        {
            try
            {
                // The total only grows when the ModNet peer is not flagged as a client. An
                // exception while checking is swallowed, so bookkeeping never interrupts a payout
                // that has already been made.
                if (!bigpimpin.Net.ModNet.IsClientPeer)
                    CoopEarnedTotal += amount;
            }
            catch { }
        }

        public static void AddCash(int amount)
        {
            // Zero and negative amounts are ignored rather than turned into deductions.
            if (amount <= 0) return;

            if (NetworkHelper.IsDedicatedServer)
            {
                // The bool is false here for cash and true in AddOnlineBalance, so the receiver
                // can tell the two payout kinds apart. This path does not update CoopEarnedTotal.
                try { ServerPayoutBroadcast?.Invoke(amount, false, "Big Pimp Escort"); } catch { }
                return;
            }

            try
            {
                var mm = NetworkSingleton<MoneyManager>.Instance;
                if (mm == null) return;
                mm.ChangeCashBalance((float)amount, false, false);
                TrackCoopEarned(amount);
            }
            catch (Exception e)
            {
                BPLog.DebugWarn($"[bigpimpin] AddCash skipped: {e.Message}");
            }
        }

        /// <summary>Pay via Sleep Tight Bank (online). On a dedicated server the payout is broadcast instead.</summary>
        public static void AddOnlineBalance(int amount, string note = "Big Pimp Escort")
        {
            if (amount <= 0) return;

            if (NetworkHelper.IsDedicatedServer)
            {
                try { ServerPayoutBroadcast?.Invoke(amount, true, note); } catch { }
                return;
            }

            try
            {
                var mm = NetworkSingleton<MoneyManager>.Instance;
                if (mm == null) return;
                mm.CreateOnlineTransaction(note, (float)amount, 1f, note);
                TrackCoopEarned(amount);
            }
            catch (Exception e)
            {
                BPLog.DebugWarn($"[bigpimpin] AddOnlineBalance skipped: {e.Message}");
            }
        }

        public static bool RemoveCash(int amount)
        {
            if (amount <= 0) return false;
            try
            {
                var mm = NetworkSingleton<MoneyManager>.Instance;
                if (mm == null) return false;
                // The balance is checked before debiting, so the wallet never goes below zero. For
                // example, with 40 in cash, RemoveCash(50) returns false and changes nothing.
                if (mm.cashBalance < amount) return false;
                mm.ChangeCashBalance((float)(-amount), false, false);
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Error($"[bigpimpin] RemoveCash failed: {e}");
                return false;
            }
        }

        public static int GetCash()
        {
            try
            {
                var mm = NetworkSingleton<MoneyManager>.Instance;
                if (mm == null) return 0;
                // The cast truncates the float balance toward zero, so 12.75 reads as 12.
                return (int)mm.cashBalance;
            }
            catch
            {
                return 0;
            }
        }
    }
}
