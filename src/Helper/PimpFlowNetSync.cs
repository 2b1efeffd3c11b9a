/*
 * Mirrors the host's pimp progression, dealer unlock mask and a shared earnings total to clients,
 * once per second after the intro is complete. On the host, BuildHostPayload snapshots progression
 * and unlocks into a pipe-separated string, and Tick writes it to lobby data when it differs. On a
 * client, Tick reads that string and ApplyClientPayload parses it and hands the numbers to the
 * progression and unlock managers. The optional seventh field feeds CreditEarnedDelta, which keeps
 * a baseline in static fields and pays the client only the growth since the last value it saw;
 * ResetEarnedBaseline drops that baseline.
 */
using System;
using System.Collections.Generic;
using bigpimpin.NPC;
using bigpimpin.Net;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Cross-client pimp-flow state sync.
    ///
    /// HOST writes a compact lobby-data state blob at <see cref="Key"/> through
    /// ModNet.SetState, only when its content changed (or the lobby copy
    /// differs). Clients poll, decode and apply it via
    /// PimpProgressionManager.ApplyNetworkState and
    /// EscortDealerUnlocks.ApplyUnlockedBitmaskFromNetwork, and credit any
    /// positive movement of the host-reported coop earned total to the local
    /// player.
    ///
    /// Multiplayer only, and only after the intro is completed.
    /// </summary>
    internal static class PimpFlowNetSync
    {
        /// <summary>
        /// Holds the pipe-separated payload built by BuildHostPayload.
        /// </summary>
        private const string Key = "bigpimpin.pimpFlow";   // lobby-wide, host-written
        private const float Interval = 1f;

        /// <summary>
        /// Starts at 0, so the first eligible Tick runs a pass at once.
        /// </summary>
        private static float _timer;
        private static string _lastSent;   // host-side content-change skip (don't re-write identical blobs)
                                           // Client coop-earned mirror: _lastEarnedSeen = last host-reported total.
                                           // The first decode only sets the baseline (no retro credit); subsequent
                                           // positive movement of the host's total is credited.
        private static long _lastEarnedSeen;
        /// <summary>
        /// False until the first earnings value is decoded; ResetEarnedBaseline clears it again.
        /// </summary>
        private static bool _earnedBaselineSet;

        public static void Tick(float deltaTime)
        {
            try
            {
                // Reset to Interval rather than incremented, so a long frame still yields only one
                // pass.
                _timer -= deltaTime;
                if (_timer > 0f) return;
                _timer = Interval;

                if (!ModNet.IsMultiplayer) return;
                // Gate to post-intro.
                if (!BigPimpinIntro.IntroCompleted) return;

                if (ModNet.IsHost)
                {
                    string payload = BuildHostPayload();
                    // null means the snapshot threw; nothing is written and _lastSent keeps its
                    // old value.
                    if (payload == null) return;
                    // Host-side CONTENT-CHANGE skip; the GetState comparison also catches a
                    // lobby-side copy that no longer matches.
                    if (payload != _lastSent || ModNet.GetState(Key) != payload)
                    {
                        // With both conditions checked, an unchanged payload costs one GetState
                        // read per pass and no write.
                        ModNet.SetState(Key, payload);
                        _lastSent = payload;
                    }
                }
                else
                {
                    string payload = ModNet.GetState(Key);
                    // A missing or empty value means the host has not written yet, and no local
                    // state is touched.
                    if (string.IsNullOrEmpty(payload)) return;
                    ApplyClientPayload(payload);
                }
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin][net] PimpFlowNetSync.Tick ex: {ex.Message}");
            }
        }

        /// <summary>
        /// Compact host-side snapshot: unlocked bucket bitmask + points + the four
        /// per-tier date counts. Format: "unlocked|points|street|madam|exec|presi", followed by
        /// "|coopEarned" unless running on a dedicated server.
        /// </summary>
        private static string BuildHostPayload()
        {
            try
            {
                int unlocked = EscortDealerUnlocks.GetUnlockedBitmask();
                int points; int maxAnnouncedLevel; bool departed; List<int> datesByTier;
                PimpProgressionManager.SnapshotForSave(out points, out maxAnnouncedLevel, out departed, out datesByTier);
                // Missing tiers default to 0, so a short list still yields six core fields; e.g.
                // the list {5, 2} gives street 5, madam 2, exec 0 and presi 0.
                int streetDates = (datesByTier != null && datesByTier.Count > 0) ? datesByTier[0] : 0;
                int madamDates = (datesByTier != null && datesByTier.Count > 1) ? datesByTier[1] : 0;
                int execDates = (datesByTier != null && datesByTier.Count > 2) ? datesByTier[2] : 0;
                int presiDates = (datesByTier != null && datesByTier.Count > 3) ? datesByTier[3] : 0;
                string core = $"{unlocked}|{points}|{streetDates}|{madamDates}|{execDates}|{presiDates}";
                // Without the seventh field, clients never reach CreditEarnedDelta.
                if (NetworkHelper.IsDedicatedServer) return core;
                // E.g. mask 3, 120 points, tier counts 5, 2, 0, 0 and an earned total of 4500 give
                // "3|120|5|2|0|0|4500".
                return core + "|" + ClientSystem.CoopEarnedTotal;
            }
            catch { return null; }
        }

        /// <summary>Client-side: decode and mirror host state.</summary>
        private static void ApplyClientPayload(string payload)
        {
            // Expected: "unlocked|points|street|madam|exec|presi" + optional "|coopEarned".
            string[] parts = payload.Split('|');
            // Fewer than six fields abort the whole apply; fields after the seventh are ignored.
            if (parts.Length < 6) return;

            int unlocked;
            // Only the unlock mask is strict; the other fields fall back to 0 when unparsable, so
            // a malformed points field applies 0 points instead of skipping the payload.
            if (!int.TryParse(parts[0], out unlocked)) return;
            int points, streetDates, madamDates, execDates, presiDates;
            int.TryParse(parts[1], out points);
            int.TryParse(parts[2], out streetDates);
            int.TryParse(parts[3], out madamDates);
            int.TryParse(parts[4], out execDates);
            int.TryParse(parts[5], out presiDates);
            // Host values are passed as they stand, with no diffing here, and progression is
            // applied before unlocks.
            PimpProgressionManager.ApplyNetworkState(points, streetDates, madamDates, execDates, presiDates);
            EscortDealerUnlocks.ApplyUnlockedBitmaskFromNetwork(unlocked);

            // Coop earned mirror — host-reported running total, client credits the positive delta since
            // last seen (see CreditEarnedDelta for the baseline logic).
            long earned;
            // Six-field payloads skip crediting, and a seventh field that does not parse as a long
            // is ignored.
            if (parts.Length >= 7 && long.TryParse(parts[6], out earned))
            {
                CreditEarnedDelta(earned);
            }
        }

        /// <summary>
        /// Forget the coop-earned baseline: the next earned payload re-baselines without crediting.
        /// </summary>
        public static void ResetEarnedBaseline()
        {
            // After this, the next decoded total only becomes the baseline, so any growth before
            // that point is never paid.
            _earnedBaselineSet = false;
            _lastEarnedSeen = 0L;
        }

        /// <summary>Credit the positive delta of the host's earned total to the local player.</summary>
        private static void CreditEarnedDelta(long earned)
        {
            try
            {
                // A drop also re-baselines: if the host total falls from 9000 to 500, nothing is
                // paid, and a later 800 pays 300.
                if (!_earnedBaselineSet || earned < _lastEarnedSeen)
                {
                    // First-ever baseline or a regressed total: take current value as "already seen"
                    // without crediting.
                    _lastEarnedSeen = earned;
                    _earnedBaselineSet = true;
                    return;
                }
                // Equal totals fall through with no change.
                if (earned > _lastEarnedSeen)
                {
                    long delta = earned - _lastEarnedSeen;
                    _lastEarnedSeen = earned;
                    // Trace: with a baseline of 1000, a host report of 1250 pays 250 as cash and
                    // makes 1250 the baseline. A delta of int.MaxValue or more is not paid,
                    // although the baseline has already moved to the new total.
                    if (delta > 0 && delta < int.MaxValue) ClientSystem.AddCash((int)delta);
                }
            }
            catch { }
        }

    }
}
