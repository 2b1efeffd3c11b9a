/*
 * Plays the "meet the big pimp" clip once. It fires when the player comes within 8 units of the
 * Big Pimp spawn point, after either the payphone call or the intro has completed, and only while
 * he has not departed. Update is called with a frame delta but runs its real checks only every
 * half second. A successful play sets Played and pushes save data. A failed play latches off
 * further attempts until ResetForNewSave clears both flags and the throttle.
 */
namespace bigpimpin.Helper;

internal static class MeetPimpAudioController
{
    private const float TriggerRadius = 8f;
    private const float CheckInterval = 0.5f;

    private static float _timer;
    private static bool _failedThisSession;

    public static bool Played { get; set; }

    public static void Update(float dt)
    {
        try
        {
            if (Played || _failedThisSession) return;

            // This is a countdown throttle. With _timer at 0 the first call does the check and
            // reloads 0.5 s, so at 60 fps roughly every 30th call does the work.
            _timer -= dt;
            if (_timer > 0f) return;
            _timer = CheckInterval;

            // Either completion path is enough; the clip stays silent only while both are still
            // false.
            if (!PayphoneQuestStartController.NelsonCallCompleted && !BigPimpinIntro.IntroCompleted) return;

            if (PimpProgressionManager.IsBigPimpDeparted) return;

            var player = ScheduleOne.PlayerScripts.Player.Local;
            if (player == null || player.transform == null) return;

            var bigPimpPos = bigpimpin.World.WorldPositions.GetBigPimpSpawnPosition();
            var sqrDist = (player.transform.position - bigPimpPos).sqrMagnitude;
            // Squared distances skip the square root. The radius 8 squared is 64, so a player 7.5
            // away (56.25) triggers and one 8.1 away (65.61) does not.
            if (sqrDist > TriggerRadius * TriggerRadius) return;

            if (ModAudioPlayer.Play(ModAudioPlayer.MeetPimpBaseName))
            {
                Played = true;
                // A failed save push is ignored, so it cannot undo Played or count as a failed
                // play.
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
                BPLog.Debug("[bigpimpin][audio] 'meet the big pimp' one-shot played.");
            }
            else
            {
                // Without this latch a missing clip would be retried and re-logged every half
                // second.
                _failedThisSession = true;
                BPLog.DebugWarn("[bigpimpin][audio] meet-pimp clip unavailable — one-shot skipped this session.");
            }
        }
        catch (System.Exception ex) { BPLog.DebugWarn($"[bigpimpin][audio] MeetPimpAudioController: {ex.Message}"); }
    }

    /// <summary>
    /// Clearing _timer makes the first Update after a reset check at once instead of waiting out
    /// the interval.
    /// </summary>
    public static void ResetForNewSave()
    {
        Played = false;
        _timer = 0f;
        _failedThisSession = false;
    }
}
