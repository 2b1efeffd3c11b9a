using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Messaging;
using bigpimpin.Net;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using UnityEngine;

namespace bigpimpin.Helper;

/// <summary>
/// Post-date status announcer (host only). After the first completed date with a tier on an in-game
/// day, sends that escort's status message: the day's deal total, plus an out-of-stock note when the
/// tier's stock at the location is depleted. Every Nth completed customer (any tier) also gets a
/// gossip line appended (see <see cref="EscortReminderTexts"/>).
///
/// Single-player also qualifies (the host code path runs locally).
/// </summary>
internal static class PostDateStatusReporter
{
    /// <summary>Every Nth COMPLETED customer (any tier) gets a gossip line appended to the
    /// post-date report.</summary>
    private const int GossipEveryNCustomers = 10;
    /// <summary>
    /// Counts completed customers across all tiers. It only grows until ResetForNewGame.
    /// </summary>
    private static int _customerCounter;

    /// <summary>
    /// Called after a date has actually completed. Host gate is enforced here.
    /// <paramref name="amount"/> is added to the tier's day total; non-positive amounts are ignored.
    /// </summary>
    public static void Report(EscortTier tier, int amount, string locationId)
    {
        try
        {
            // Non-positive amounts skip everything: no day total, no gossip tick and no
            // completed-deal mark.
            if (amount <= 0) return;
            // Co-op: the HOST owns the rep/stock state. Single-player also qualifies (the host path
            // runs locally).
            if (!NetworkHelper.IsHost) return;

            // Day 0 when time is unavailable. The -1 default for LastReportedDay still makes the
            // first report go out.
            int day = GetCurrentDayOrZero();

            // Per-tier completed-deal counter for the current in-game day. Resets when the day changes.
            TierState state;
            if (!_states.TryGetValue(tier, out state))
            {
                state = new TierState();
                _states[tier] = state;
            }
            // Only the tier's first completed date of each day sends a message. Later dates that
            // day only add to DayTotal.
            bool dayRolled = state.LastReportedDay != day;
            if (dayRolled) state.DayTotal = 0;
            state.DayTotal += amount;
            // Marked even when no message goes out, which opens the walk-up gossip gate for this
            // tier.
            _tiersWithCompletedDeal.Add(tier);

            // Gossip rotation ticks per COMPLETED customer.
            _customerCounter++;
            // Gossip is appended only when this date is also the tier's first of the day.
            // Otherwise the due turn sends nothing and the counter moves on.
            bool gossipDue = _customerCounter % GossipEveryNCustomers == 0;

            if (!dayRolled) return;             // already reported this tier today

            state.LastReportedDay = day;

            bool outOfStock = false;
            try
            {
                outOfStock = EscortStockManager.GetStock(locationId, tier) < 1f;
            }
            catch { outOfStock = false; }

            // Because this runs only on the day's first report, DayTotal equals amount at this
            // point.
            var text = EscortReminderTexts.EscortStatus(tier, amount, state.DayTotal, outOfStock);
            if (gossipDue)
            {
                var gossip = EscortReminderTexts.EscortGossip(tier);
                if (!string.IsNullOrWhiteSpace(gossip)) text = text + " " + gossip;
            }
            BigPimpMessaging.SendEscortMessageExternal(tier, text);
        }
        catch { /* never let a status send break the payout path */ }
    }

    /// <summary>
    /// Reset the per-tier counters AND the customer (gossip) rotation on a fresh save so the
    /// reply doesn't carry over from a previous run.
    /// </summary>
    public static void ResetForNewGame()
    {
        _states.Clear();
        _tiersWithCompletedDeal.Clear();
        _customerCounter = 0;
    }

    /// <summary>True once at least one deal with the tier has been completed — the gate
    /// <see cref="EscortWalkUpReporter"/> checks before sending anything.</summary>
    public static bool HasCompletedDeal(EscortTier tier) => _tiersWithCompletedDeal.Contains(tier);

    private static int GetCurrentDayOrZero()
    {
        try
        {
            var tm = NetworkSingleton<TimeManager>.Instance;
            return tm != null ? tm.ElapsedDays : 0;
        }
        catch { return 0; }
    }

    private sealed class TierState
    {
        public int DayTotal;
        /// <summary>
        /// -1 so that day 0 also counts as a new day.
        /// </summary>
        public int LastReportedDay = -1;
    }

    private static readonly Dictionary<EscortTier, TierState> _states = new();

    /// <summary>Tiers with ≥1 completed deal; cleared with the rest of the per-save state.</summary>
    private static readonly HashSet<EscortTier> _tiersWithCompletedDeal = new();
}
