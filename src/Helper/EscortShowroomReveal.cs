/*
 * Controls when the BigPimp model is shown and tracks a timed reveal phase.
 * ApplyInitialGlbVisibility hides the model once per scene load until the Nelson call is done,
 * unless the intro has completed. TriggerInitialReveal shows the model and starts a reveal phase
 * that IsInitialRevealActive reports until InitialRevealDurationSeconds pass. ResetForSceneReload
 * clears all three state fields.
 */
using System;
using bigpimpin.NPC;

namespace bigpimpin.Helper
{
    internal static class EscortShowroomReveal
    {
        private const float InitialRevealDurationSeconds = 12f;

        private static bool _initialRevealActive;
        /// <summary>
        /// Read from unscaledTime, so pausing or a changed time scale does not stretch the reveal
        /// phase.
        /// </summary>
        private static float _initialRevealStartedAt;
        private static bool _glbInitiallyHidden;

        public static void ResetForSceneReload()
        {
            _initialRevealActive = false;
            _initialRevealStartedAt = 0f;
            _glbInitiallyHidden = false;
        }

        public static bool ShouldShowEscorts()
        {
            try
            {
                return PayphoneQuestStartController.NelsonCallCompleted;
            }
            catch { return false; }
        }

        public static bool IsInitialRevealActive()
        {
            if (!_initialRevealActive)
                return false;
            // The phase ends lazily, on the first query after 12 seconds. That query logs the end
            // once and lets a later TriggerInitialReveal start a new phase.
            if (UnityEngine.Time.unscaledTime - _initialRevealStartedAt > InitialRevealDurationSeconds)
            {
                _initialRevealActive = false;
                BPLog.Trace("reveal", "initial reveal phase ended -> steady-state stand spawn");
                return false;
            }
            return true;
        }

        public static void TriggerInitialReveal()
        {
            try
            {
                // Repeat calls during an active phase neither restart the timer nor show the model
                // again.
                if (_initialRevealActive)
                    return;
                _initialRevealActive = true;
                _initialRevealStartedAt = UnityEngine.Time.unscaledTime;
                BPLog.Trace("reveal", $"initial reveal triggered (duration={InitialRevealDurationSeconds:0}s)");

                try { BigPimpNPC.SetVisible(true); }
                catch (Exception ex)
                {
                    BPLog.TraceWarn("reveal", "BigPimpNPC.SetVisible(true) failed: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("reveal", "TriggerInitialReveal exception: " + ex.Message);
            }
        }

        public static void ApplyInitialGlbVisibility()
        {
            try
            {
                if (BigPimpinIntro.IntroCompleted)
                    return;
                // _glbInitiallyHidden makes the hide run only once per scene load, even if this is
                // called every frame.
                if (!ShouldShowEscorts() && !_glbInitiallyHidden)
                {
                    _glbInitiallyHidden = true;
                    BigPimpNPC.SetVisible(false);
                    BPLog.Trace("reveal", "BigPimp GLB hidden (pre-Nelson-call gate)");
                }
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("reveal", "ApplyInitialGlbVisibility exception: " + ex.Message);
            }
        }
    }
}
