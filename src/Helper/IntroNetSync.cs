/*
 * Keeps the intro quest's progress flags aligned across a multiplayer lobby by polling at most
 * once per Interval of accumulated deltaTime. The host folds its flags into one stage number with
 * ComputeHostStage and writes it to lobby data. Clients read that number and raise each local flag
 * up to it, calling the same controller methods the host would. Clients also publish how far they
 * got as member data, and the host reads the highest of those through ReadMaxPeerStage so that a
 * client who got ahead pulls the host forward before the host recomputes its stage.
 */
using System;
using System.Collections.Generic;
using bigpimpin.NPC;
using bigpimpin.Net;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Intro handoff sync. Keeps each client's intro-quest state in step with
    /// the host.
    ///
    /// HOST pushes the authoritative stage through lobby-data key
    /// "bigpimpin.introStage" (value = int stage:
    /// 0 none → 1 Nelson call queued → 2 call completed → 3 meeting SMS sent →
    /// 4 intro DONE → 5 first handover done), and CLIENTS mirror the local
    /// flags each poll. Members report back through the member key
    /// "bigpimpin.introPeer" (their stage: 0/2/3), which lets the host adopt a
    /// stage a client reached first.
    /// </summary>
    internal static class IntroNetSync
    {
        /// <summary>
        /// Holds the stage as a decimal string; clients parse it with int.TryParse, so an unset or
        /// malformed value reads as 0 and ends the client pass.
        /// </summary>
        private const string IntroStageKey = "bigpimpin.introStage";        // lobby-wide, host-written
        /// <summary>
        /// Clients only ever write 0, 2 or 3 here, and the host uses the maximum across all
        /// members.
        /// </summary>
        private const string IntroPeerKey = "bigpimpin.introPeer";          // member, int stage confirmed by that peer
        /// <summary>
        /// Seconds between passes; _timer counts down from it.
        /// </summary>
        private const float Interval = 1f;

        /// <summary>
        /// Starts at 0, so the first Tick call does a full pass at once.
        /// </summary>
        private static float _timer;
        /// <summary>
        /// -1 never equals a reported stage, so the first client pass always tries to publish; it
        /// only changes after a successful write, so a failed write is retried on the next pass.
        /// </summary>
        private static int _lastPeerSent = -1;

        /// <summary>
        /// Host's current stage, derived from the live singletons.
        ///   0 none / intro not in progress
        ///   1 Nelson call queued
        ///   2 call completed
        ///   3 pimp meeting SMS sent
        ///   4 intro DONE
        ///   5 first handover done
        /// </summary>
        private static int ComputeHostStage()
        {
            // The checks run in ascending order and each one overwrites stage, so the result is
            // the highest flag that is set even if lower ones are clear; e.g. IntroCompleted true
            // with MeetingSmsSent false still yields 4.
            int stage = 0;
            if (PayphoneQuestStartController.NelsonCallQueued) stage = 1;
            if (PayphoneQuestStartController.NelsonCallCompleted) stage = 2;
            if (PayphoneQuestStartController.MeetingSmsSent) stage = 3;
            if (BigPimpinIntro.IntroCompleted) stage = 4;
            if (BigPimpinIntro.FirstHandoverDone) stage = 5;
            return stage;
        }

        public static void Tick(float deltaTime)
        {
            try
            {
                // The timer is reset to Interval rather than incremented by it, so a deltaTime of
                // 5 still produces only one pass; with 0.016 per call, a pass runs about every 62
                // calls.
                _timer -= deltaTime;
                if (_timer > 0f) return;
                _timer = Interval;

                if (!ModNet.IsMultiplayer) return;

                if (ModNet.IsHost)
                {
                    // Adopt stages a client reached first, before computing the stage.
                    if (PayphoneQuestStartController.NelsonCallQueued && !PayphoneQuestStartController.MeetingSmsSent
                        && !BigPimpinIntro.IntroCompleted)
                    {
                        // Adoption only happens while the call is queued and neither the meeting
                        // SMS nor the intro is done; outside that window, peer reports are
                        // ignored.
                        int peerMax = ReadMaxPeerStage();
                        // A peer at 2 has completed the call; marking it here also stops a call
                        // still ringing on the host.
                        if (peerMax >= 2 && !PayphoneQuestStartController.NelsonCallCompleted)
                        {
                            BPLog.Debug("[bigpimpin][net] intro: a client answered the Nelson call first — adopting.");
                            try { PayphoneQuestStartController.MarkCallCompleted(); } catch { }
                            try { PayphoneQuestStartController.ClearLocalNelsonCallIfRinging(); } catch { }
                        }
                        // This runs after the call adoption, so a peer at 3 moves the host through
                        // both steps in one pass, since 3 meets both >= 2 and >= 3.
                        if (peerMax >= 3 && !PayphoneQuestStartController.MeetingSmsSent)
                        {
                            BPLog.Debug("[bigpimpin][net] intro: a client reached the pimp meeting first — adopting.");
                            try { PayphoneQuestStartController.TriggerMeetingSms(); } catch { }
                        }
                    }

                    // Computed after adoption so that flags just set are published in the same
                    // pass.
                    int stage = ComputeHostStage();
                    // Stage 0 is never written, so the lobby key keeps whatever value was last
                    // published.
                    if (stage <= 0) return;
                    string val = stage.ToString();
                    if (ModNet.GetState(IntroStageKey) != val)
                        ModNet.SetState(IntroStageKey, val);   // host writes lobby-wide
                    return;
                }

                // ---- Client path ----
                int hostStage = 0;
                int.TryParse(ModNet.GetState(IntroStageKey), out hostStage);
                // Because of this return, the client only reports its own stage below once the
                // host has published a nonzero stage.
                if (hostStage <= 0) return;   // host says intro not in progress

                // Mirror each stage flag locally.
                if (hostStage >= 1)
                {
                    // The flag is only set when clear, but EnsureQuestStarted runs on every pass
                    // at stage 1 or above.
                    if (!PayphoneQuestStartController.NelsonCallQueued) PayphoneQuestStartController.NelsonCallQueued = true;
                    try { BigPimpinIntro.EnsureQuestStarted(); } catch { }
                }
                // Stage 1: make our own payphone ring so this player can answer too.
                if (hostStage == 1) { try { PayphoneQuestStartController.EnsureClientNelsonCallRinging(); } catch { } }
                // Steps apply cumulatively: a client that first sees host stage 4 runs the steps
                // for 2, 3 and 4 in order within one pass, each in its own try so that one failing
                // step does not block the next.
                if (hostStage >= 2 && !PayphoneQuestStartController.NelsonCallCompleted) { try { PayphoneQuestStartController.MarkCallCompleted(); } catch { } try { PayphoneQuestStartController.ClearLocalNelsonCallIfRinging(); } catch { } }
                if (hostStage >= 3 && !PayphoneQuestStartController.MeetingSmsSent) { try { PayphoneQuestStartController.TriggerMeetingSms(); } catch { } }
                if (hostStage >= 4 && !BigPimpinIntro.IntroCompleted) { try { BigPimpinIntro.MarkCompletedAndActivate(); } catch { } }
                // Stage 5 = first handover done: mirror it once.
                if (hostStage >= 5 && !BigPimpinIntro.FirstHandoverDone)
                {
                    try { BigPimpinIntro.CompleteFirstHandoverStep(); } catch { }
                }

                // Report own stage up to the host (only 0/2/3), published only when it changes.
                try
                {
                    // Built like ComputeHostStage, with the highest flag winning, but only the two
                    // stages the host can adopt are reported.
                    int my = 0;
                    if (PayphoneQuestStartController.NelsonCallCompleted) my = 2;
                    if (PayphoneQuestStartController.MeetingSmsSent) my = 3;
                    if (my != _lastPeerSent)
                    {
                        // Because _lastPeerSent only moves on success, an unchanged stage is not
                        // rewritten every second, but a write that failed is.
                        if (SteamNetSync.SetMyMemberData(IntroPeerKey, my.ToString()))
                            _lastPeerSent = my;
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // An exception ends only this pass; the timer was already reset, so the next
                // attempt comes one Interval later.
                BPLog.DebugWarn($"[bigpimpin][net] IntroNetSync.Tick ex: {ex.Message}");
            }
        }

        /// <summary>Max stage any member has confirmed</summary>
        private static int ReadMaxPeerStage()
        {
            // Stays 0 when no member has reported, when the read throws, or when every value is
            // unparsable or not positive.
            int best = 0;
            try
            {
                List<KeyValuePair<string, string>> all = SteamNetSync.GetAllMemberData(IntroPeerKey);
                for (int i = 0; i < all.Count; i++)
                {
                    int value;
                    // Non-numeric values are skipped without ending the scan.
                    if (int.TryParse(all[i].Value, out value) && value > best) best = value;
                }
            }
            catch { }
            return best;
        }
    }
}
