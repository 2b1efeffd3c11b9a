using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.Messaging;
using bigpimpin.Net;

namespace bigpimpin.Helper;

/// <summary>
/// Walk-up contract gossip (host only). Each accepted escort contract is counted once per contract
/// handle, but only for tiers that already have a completed deal
/// (<see cref="PostDateStatusReporter.HasCompletedDeal"/>). Every Nth counted contract sends a
/// gossip line from <see cref="EscortReminderTexts"/> to the pimp chat.
/// </summary>
internal static class EscortWalkUpReporter
{
    /// <summary>Every Nth counted walk-up contract gets a gossip line.</summary>
    private const int WalkUpEveryNContracts = 10;

    /// <summary>Walk-up CONTRACT counter — one tick per contract handle stamped via
    /// <see cref="NotifyContractAccepted"/>. Resets on fresh-save reset.</summary>
    private static int _contractCounter;

    /// <summary>
    /// Called right after a contract is accepted. The contract handle is the dedup boundary:
    /// each handle is counted at most once.
    /// </summary>
    public static void NotifyContractAccepted(EscortTier tier, int contractHandle, string customerName)
    {
        try
        {
            // A handle of 0 is treated as no contract and is never recorded.
            if (contractHandle == 0) return;
            // Co-op: only the host sends this message. Single-player: IsHost is also true.
            if (!NetworkHelper.IsHost) return;

            // The handle is recorded before the tier check, so a contract accepted before the
            // tier's first completed date is never counted later.
            if (!_seen.Add(contractHandle)) return;

            // No completed deal with this tier yet: nothing to say.
            if (!PostDateStatusReporter.HasCompletedDeal(tier)) return;

            // One counter for all tiers: the 10th, 20th, and so on counted contract sends.
            _contractCounter++;
            if (_contractCounter % WalkUpEveryNContracts != 0) return;

            var gossip = EscortReminderTexts.WalkUpGossip(tier, customerName);
            // An empty gossip line still uses up that counter turn.
            if (string.IsNullOrWhiteSpace(gossip)) return;
            BigPimpMessaging.SendPimpMessageExternal(gossip);
        }
        catch { /* walk-up notify must never break enforcement */ }
    }

    /// <summary>Reset the per-handle set and the contract counter on a fresh save.</summary>
    public static void ResetForNewGame()
    {
        _seen.Clear();
        _contractCounter = 0;
    }

    /// <summary>Contract handles already counted — one contract = one tick.</summary>
    private static readonly HashSet<int> _seen = new();
}
