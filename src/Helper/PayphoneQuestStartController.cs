using System;
using System.Reflection;
using bigpimpin.Compat;
using bigpimpin.Messaging;
using bigpimpin.NPC;
using bigpimpin.World;
using ScheduleOne.Calling;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.CharacterClasses;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Quests;
using ScheduleOne.ScriptableObjects;
using UnityEngine;
using UnityEngine.Events;

namespace bigpimpin.Helper;

/// <summary>
/// Boots the mod quest from Uncle Nelson's payphone call (host only).
/// Queues the native incoming call, marks the call quest complete
/// when the player answers, then walks them to the meeting spot.
/// </summary>
internal static class PayphoneQuestStartController
{
    /// <summary>
    /// Counted down in TickIntervalSeconds steps only while the Salvador gate is open, so the call
    /// queues about 8 ticks after it opens.
    /// </summary>
    private const float StartupDelaySeconds = 8f;
    /// <summary>
    /// Compared squared against the player's distance: 4 becomes 16.
    /// </summary>
    private const float MeetingRadius = 4f;
    private const float TickIntervalSeconds = 1f;
    private const string NelsonFallbackSms = "Uncle Nelson left word: a man called Big Pimp can help you build something bigger. Meet him by the dead drop behind the brothel.";

    /// <summary>
    /// Zero until ResetForSceneReload sets it, so an Update before any reset queues on the first
    /// unlocked tick.
    /// </summary>
    private static float _startupDelay;
    private static float _tickTimer;
    /// <summary>
    /// Cached for the whole session and not cleared on scene reload. ClearLocalNelsonCallIfRinging
    /// matches against this exact instance.
    /// </summary>
    private static PhoneCallData? _callData;
    private static CallerID? _callerId;
    private static UnityAction? _completedAction;
    private static bool _fallbackMessageSent;
    private static bool _clientCallQueued;
    /// <summary>Host/SP: Nelson call already queued (survives save/load).</summary>
    public static bool NelsonCallQueued { get; set; }

    /// <summary>Nelson's payphone call has been answered (survives save/load).</summary>
    public static bool NelsonCallCompleted { get; set; }

    /// <summary>Follow-up meeting SMS has been sent (survives save/load).</summary>
    public static bool MeetingSmsSent { get; set; }

    /// <summary>True while the player is allowed to start the meeting-spot walk objective.</summary>
    public static bool IsMeetingObjectiveActive => NelsonCallCompleted && !MeetingSmsSent;

    /// <summary>Runtime reset between scenes without touching disk.</summary>
    public static void ResetForSceneReload()
    {
        // Only runtime timers and latches are reset here. The three persisted flags and the cached
        // call data are kept.
        _startupDelay = StartupDelaySeconds;
        _tickTimer = 0f;
        _fallbackMessageSent = false;
        _clientCallQueued = false;
        SalvadorUnlockGate.ResetForSceneReload();
    }

    /// <summary>New Game: clear all flags and runtime state.</summary>
    public static void ResetForNewSave()
    {
        NelsonCallQueued = false;
        NelsonCallCompleted = false;
        MeetingSmsSent = false;
        ResetForSceneReload();
    }

    /// <summary>Restore progression from per-save JSON (host only).</summary>
    public static void LoadFromSave(bool callQueued, bool callCompleted, bool meetingSmsSent)
    {
        NelsonCallQueued = callQueued;
        NelsonCallCompleted = callCompleted;
        MeetingSmsSent = meetingSmsSent;
        ResetForSceneReload();
    }

    /// <summary>
    /// Ticked every frame; the work runs once per <see cref="TickIntervalSeconds"/>.
    /// </summary>
    public static void Update(float deltaTime)
    {
        try
        {
            _tickTimer -= deltaTime;
            // _tickTimer starts at 0, so the first Update does work immediately.
            if (_tickTimer > 0f)
                return;

            // Reset to the full interval rather than carrying the overshoot, so a long frame never
            // causes catch-up ticks.
            _tickTimer = TickIntervalSeconds;

            // ---------------------------------------------------------
            // Co-op client: only watch for the walk to the meeting spot.
            // Host runs the full quest flow below.
            // ---------------------------------------------------------
            if (Net.ModNet.IsClientPeer || !NetworkHelper.IsHost)
            {
                if (!BigPimpinIntro.IsActivated() &&
                    NelsonCallCompleted &&
                    !MeetingSmsSent &&
                    IsPlayerAtMeetingPoint())
                {
                    TriggerMeetingSms();
                }

                return;
            }

            if (BigPimpinIntro.IsActivated() || MeetingSmsSent)
                return;

            if (!NelsonCallCompleted)
            {
                // The phone call waits until the Salvador unlock gate opens.
                if (!SalvadorUnlockGate.IsUnlocked())
                    return;

                // Decremented by the interval, not deltaTime, because this line runs once per
                // tick.
                _startupDelay -= TickIntervalSeconds;
                // Called on every tick after the delay runs out. EnsureNelsonCallQueued returns
                // early once NelsonCallQueued is set.
                if (_startupDelay <= 0f)
                    EnsureNelsonCallQueued();

                return;
            }

            if (IsPlayerAtMeetingPoint())
                TriggerMeetingSms();
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] PayphoneQuestStartController.Update: {ex.Message}");
        }
    }

    public static Vector3 GetMeetingPosition() => WorldPositions.GetBigPimpMeetingPosition();

    /// <summary>Host: the native payphone call to Nelson was answered.</summary>
    public static void MarkCallCompleted()
    {
        // Idempotent: the call's completed event and the SMS fallback can both reach this.
        if (NelsonCallCompleted)
            return;

        // Queued is latched too, so a load after answering never re-queues the call.
        NelsonCallCompleted = true;
        // Do not re-queue across saves. If the call was already answered,
        // the latched completed flag decides the quest/stage path on load.
        NelsonCallQueued = true;

        // Each step has its own try, so one failure does not skip the later steps or the save
        // push.
        try { BigPimpinIntro.EnsureQuestStarted(); } catch { }
        try { BigPimpinIntro.CompleteNelsonCallStep(); } catch { }
        try { BigPimpinIntro.BeginMeetingStepIfNeeded(); } catch { }

        // Reveal the escort showroom now that Uncle Nelson has pointed the player there.
        try { EscortShowroomReveal.TriggerInitialReveal(); } catch { }

        try { BigPimpinSaveData.Instance?.PushNow(); } catch { }

        BPLog.Debug("[bigpimpin] Uncle Nelson payphone call completed; meeting objective active.");
    }

    /// <summary>Host: player walked to the payphone area — send Big Pimp SMS.</summary>
    public static void TriggerMeetingSms()
    {
        if (MeetingSmsSent)
            return;

        MeetingSmsSent = true;
        // The earlier flags are latched as well, so a save taken now never re-queues the call or
        // reopens the meeting objective.
        NelsonCallCompleted = true;
        NelsonCallQueued = true;

        try { BigPimpinIntro.EnsureQuestStarted(); } catch { }
        try { BigPimpinIntro.CompleteNelsonMeetingStep(); } catch { }
        try { BigPimpMessaging.StartIntroAfterPayphoneMeeting(); } catch { }
        try { BigPimpinSaveData.Instance?.PushNow(); } catch { }

        BPLog.Debug("[bigpimpin] Payphone meeting reached; Big Pimp intro SMS started.");
    }

    /// <summary>
    /// Co-op CLIENT ONLY: ring Nelson's call locally as well. Mirrors <see cref="EnsureNelsonCallQueued"/>
    /// minus the host-side SMS fallback.
    /// </summary>
    public static void EnsureClientNelsonCallRinging()
    {
        if (_clientCallQueued || NelsonCallCompleted)
            return;

        // _clientCallQueued is set only on success, so a failed queue is retried on the next call.
        if (TryQueueNativePayphoneCall())
        {
            _clientCallQueued = true;
            BPLog.Debug("[bigpimpin] Uncle Nelson payphone call queued (co-op client mirror).");
        }
    }

    /// <summary>
    /// Co-op CLIENT ONLY: if our local CallManager is currently ringing OUR
    /// Nelson call data, clear it (another peer answered the call first).
    /// </summary>
    public static void ClearLocalNelsonCallIfRinging()
    {
        // Reset before the lookup, so even a failed lookup leaves the client mirror able to queue
        // again.
        _clientCallQueued = false;
        try
        {
            var cm = UnityEngine.Object.FindObjectOfType<CallManager>();
            if (cm == null || _callData == null)
                return;

            object? queued = null;
            try
            {
                // Looked up by name through reflection. If the property is absent, queued stays
                // null and nothing is cleared.
                var prop = cm.GetType().GetProperty(
                    "QueuedCallData",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                queued = prop?.GetValue(cm);
            }
            catch { }

            // Only our own cached call data is cleared. Any other queued call is left ringing.
            if (queued != null && queued.Equals(_callData))
            {
                cm.ClearQueuedCall();
                BPLog.Debug("[bigpimpin] local Nelson call cleared (another peer answered first).");
            }
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] ClearLocalNelsonCallIfRinging: {ex.Message}");
        }
    }

    private static void EnsureNelsonCallQueued()
    {
        if (NelsonCallQueued)
            return;

        if (TryQueueNativePayphoneCall())
        {
            NelsonCallQueued = true;
            try { BigPimpinIntro.EnsureQuestStarted(); } catch { }
            try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            BPLog.Debug("[bigpimpin] Uncle Nelson payphone call queued (host/SP).");
            return;
        }

        if (_fallbackMessageSent)
            return;

        // When the native call cannot be queued, the call is treated as answered and the text is
        // sent instead, so the quest still advances.
        _fallbackMessageSent = true;
        NelsonCallQueued = true;
        MarkCallCompleted();
        BigPimpMessaging.SendPimpMessageExternal(NelsonFallbackSms);
    }

    private static bool TryQueueNativePayphoneCall()
    {
        try
        {
            var callManager = UnityEngine.Object.FindObjectOfType<CallManager>();
            if (callManager == null)
                return false;

            var data = BuildCallData();
            if (data == null)
                return false;

            callManager.QueueCall(data);
            return true;
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] Queue Nelson payphone call failed: {ex.Message}");
            return false;
        }
    }

    private static PhoneCallData? BuildCallData()
    {
        // Reused so the same instance is matched later and the completed listener is added only
        // once.
        if (_callData != null)
            return _callData;

        var data = ScriptableObject.CreateInstance<PhoneCallData>();
        data.name = "BigPimpin_UncleNelson_Call";
        data.CallerID = BuildCallerId();

        var stages = GameCompat.RefArray<PhoneCallData.Stage>(3);
        stages[0] = BuildStage(
            "Yo nephew, a buddy of mine just got out of the joint and he owes me a favor…");
        stages[1] = BuildStage(
            "Go meet my little buddy behind the tattoo shop.");
        stages[2] = BuildStage(
            "Tell him I sent you. If he likes you, he'll text you the details.");
        data.Stages = stages;

        var onCompleted = new UnityEvent();
        _completedAction = MarkCallCompleted;
        onCompleted.AddListener(_completedAction);
        data.onCallCompleted = onCompleted;

        // Kept across scene loads to match the static cache that still refers to it.
        UnityEngine.Object.DontDestroyOnLoad(data);
        _callData = data;
        return _callData;
    }

    private static CallerID BuildCallerId()
    {
        if (_callerId != null)
            return _callerId;

        var caller = ScriptableObject.CreateInstance<CallerID>();
        caller.name = "BigPimpin_UncleNelson_CallerID";
        caller.Name = "Uncle Nelson";
        // The picture is optional. A failed lookup leaves the caller ID without one.
        try { caller.ProfilePicture = ResolveUncleNelsonMugshot(); } catch { }

        UnityEngine.Object.DontDestroyOnLoad(caller);
        _callerId = caller;
        return _callerId;
    }

    private static Sprite? ResolveUncleNelsonMugshot()
    {
        try
        {
            // The scene's UncleNelson component is tried first, then the NPC registry by id.
            var nelson = UnityEngine.Object.FindObjectOfType<UncleNelson>();
            if (nelson != null && nelson.MugshotSprite != null)
                return nelson.MugshotSprite;
        }
        catch { }

        try
        {
            var npc = NPCManager.GetNPC("uncle_nelson");
            if (npc != null && npc.MugshotSprite != null)
                return npc.MugshotSprite;
        }
        catch { }

        return null;
    }

    private static PhoneCallData.Stage BuildStage(string text)
    {
        return new PhoneCallData.Stage
        {
            Text = text,
            OnStartTriggers = GameCompat.RefArray<SystemTrigger>(0),
            OnDoneTriggers = GameCompat.RefArray<SystemTrigger>(0),
        };
    }

    private static bool IsPlayerAtMeetingPoint()
    {
        try
        {
            var player = Player.Local;
            if (player == null || player.transform == null)
                return false;

            var delta = player.transform.position - GetMeetingPosition();
            return delta.sqrMagnitude <= MeetingRadius * MeetingRadius;
        }
        catch
        {
            return false;
        }
    }
}
