/*
 * Drives the Big Pimp intro flow and its map marker. BigPimpMapPoiController polls about once a
 * second. Once the Nelson call, the meeting text or the intro is done, it keeps one POI on the Big
 * Pimp NPC and forces that NPC's mugshot and the marker icon to the cached sprite. BigPimpinIntro
 * keeps static progress flags and a Stage value, creates the intro quest once Nelson's call is
 * queued or finished, and completes journal rows on the quest found by GUID and on any quest found
 * by name. The $15k purchase sets IntroCompleted, which starts onboarding and a save push.
 */
using MelonLoader;
using UnityEngine;
using System;
using ScheduleOne.DevUtilities;
using ScheduleOne.Map;
using ScheduleOne.NPCs;
using S1API.Quests;
using Constants = S1API.Quests.Constants;
using bigpimpin.Messaging;
using bigpimpin.Quests;
using bigpimpin.NPC;
using bigpimpin.Products;

namespace bigpimpin.Helper
{
    // ==================== MAP POI CONTROLLER ====================
    /// <summary>
    /// Persistent map POI for Big Pimp. Vanilla TrackingMarkerOnMap() on quest intro
    /// creates a duplicate map marker and keeps it after completion — this keeps one.
    /// </summary>
    internal static class BigPimpMapPoiController
    {
        /// <summary>
        /// This is the number of seconds between polling passes. At about 0.0167 seconds per frame,
        /// the body runs roughly every 60 frames.
        /// </summary>
        private const float Interval = 1f;
        /// <summary>
        /// The same child name is used to label a new POI and to find one already on the NPC. After
        /// a reload, the existing marker is adopted instead of a second one being created.
        /// </summary>
        private const string PoiName = "BigPimpin_PimpMapPOI";

        /// <summary>
        /// The countdown starts at zero, so the first Update call runs the body at once.
        /// </summary>
        private static float _timer;
        private static NPCPoI _poi;
        private static bool _iconApplied;
        private static bool _loggedCreate;

        /// <summary>
        /// Dropping the cached POI and zeroing the timer makes the next Update search the NPC again
        /// at once. _loggedCreate is left as it is.
        /// </summary>
        public static void ResetForSceneReload()
        {
            _poi = null;
            _iconApplied = false;
            _timer = 0f;
        }

        public static void Update(float dt)
        {
            try
            {
                _timer -= dt;
                if (_timer > 0f) return;
                _timer = Interval;

                // If reading the three progress flags throws, the marker is treated as hidden for
                // this pass.
                bool visible = false;
                try
                {
                    visible = PayphoneQuestStartController.NelsonCallCompleted ||
                              PayphoneQuestStartController.MeetingSmsSent ||
                              BigPimpinIntro.IntroCompleted;
                }
                catch { }

                // This runs on every visible pass before the POI check, so the NPC mugshot is
                // corrected even while no POI exists yet.
                if (visible)
                    EnforcePimpMugshot();

                // With no POI cached, nothing is toggled this pass; a POI is created or adopted
                // only when visible. Toggling and icon work wait until the next pass.
                if (_poi == null)
                {
                    _iconApplied = false;
                    if (visible)
                        TryCreate();
                    return;
                }

                // Enabled is written only when it differs. An adopted POI arrives disabled, so the
                // next visible pass turns it on here.
                if (_poi.enabled != visible)
                {
                    _poi.enabled = visible;
                    _iconApplied = false;
                }

                // The icon is retried on every visible pass, because TryApplyIcon quits quietly
                // until the POI's UI is set up.
                if (visible)
                    TryApplyIcon();
            }
            catch (Exception e)
            {
                BPLog.DebugWarn($"[bigpimpin][map] BigPimpMapPoiController: {e.Message}");
            }
        }

        private static void TryCreate()
        {
            try
            {
                // If the cached NPC is null or its GameObject is gone, this falls back to a lookup
                // by the "big_pimp" id.
                ScheduleOne.NPCs.NPC npc = bigpimpin.NPC.BigPimpNPC.CachedGameNpc;
                if (npc == null || npc.gameObject == null)
                {
                    try { npc = NPCManager.GetNPC("big_pimp"); } catch { }
                }

                if (npc == null || npc.gameObject == null)
                    return;

                // Adopt POI left on the NPC by intro quest before $15k.
                try
                {
                    // A POI found under PoiName on the NPC is taken over instead of instantiating
                    // another, so the map shows a single Big Pimp marker.
                    Transform existingTf = npc.transform.Find(PoiName);
                    if (existingTf != null)
                    {
                        NPCPoI existing = existingTf.GetComponent<NPCPoI>();
                        if (existing != null)
                        {
                            // The adopted POI is left disabled. Update's visibility check then
                            // enables it on its next pass, so the show or hide decision stays in
                            // one place.
                            existing.enabled = false;
                            _poi = existing;
                            _iconApplied = false;
                            BPLog.Debug("[bigpimpin][map] adopted existing Big Pimp map POI after reload.");
                            return;
                        }
                    }
                }
                catch { }

                NPCManager npcManager = NetworkSingleton<NPCManager>.Instance;
                // Returning without caching anything lets the next polling pass try again.
                if (npcManager == null || npcManager.NPCPoIPrefab == null)
                    return;

                // Parenting the POI to the NPC makes it follow the NPC and lets transform.Find
                // locate it by PoiName later.
                NPCPoI poi = UnityEngine.Object.Instantiate<NPCPoI>(npcManager.NPCPoIPrefab, npc.transform);
                poi.gameObject.name = PoiName;
                poi.SetMainText("Big Pimp");
                poi.SetNPC(npc);
                poi.transform.localPosition = Vector3.zero;
                poi.enabled = true;
                _poi = poi;

                if (!_loggedCreate)
                {
                    _loggedCreate = true;
                    BPLog.Debug("[bigpimpin][map] persistent Big Pimp map POI created.");
                }
            }
            catch (Exception e)
            {
                BPLog.DebugWarn($"[bigpimpin][map] create Big Pimp POI failed: {e.Message}");
            }
        }

        /// <summary>Intro quest SetPOI(NPCPoI.Name) can replace map mugshot with Nelson.</summary>
        private static void EnforcePimpMugshot()
        {
            try
            {
                Sprite sprite = BigPimpNPC.GetCachedIconSprite();
                if (sprite == null) return;

                ScheduleOne.NPCs.NPC npc = bigpimpin.NPC.BigPimpNPC.CachedGameNpc;
                if (npc == null || npc.gameObject == null) return;

                // Writing only on a mismatch makes repeated passes no-ops once the sprites agree.
                if (npc.MugshotSprite != sprite)
                    npc.NPCData.Appearance.Mugshot = sprite;
            }
            catch { }
        }

        private static void TryApplyIcon()
        {
            try
            {
                // Until UISetup is true there is no icon hierarchy to edit, so the pass ends and
                // Update retries a second later.
                if (_poi == null || !_poi.UISetup) return;

                Sprite sprite = null;
                try { sprite = BigPimpNPC.GetCachedIconSprite(); } catch { }
                if (sprite == null) return;

                // The icon Image sits at Outline/Icon under IconContainer. If any link in that
                // path is missing, the method ends without changes.
                Transform iconTransform = _poi.IconContainer != null ? _poi.IconContainer.Find("Outline/Icon") : null;
                UnityEngine.UI.Image iconImg = iconTransform != null ? iconTransform.GetComponent<UnityEngine.UI.Image>() : null;
                if (iconImg == null) return;

                if (iconImg.sprite != sprite)
                    iconImg.sprite = sprite;

                _iconApplied = true;
            }
            catch { }
        }
    }

    // ==================== INTRO STATE MACHINE (SERVER + CLIENTS) ====================
    internal static class BigPimpinIntro
    {
        /// <summary>
        /// Used to create the intro quest and to look it up. The code also searches by the name
        /// "Big Pimp's Offer".
        /// </summary>
        public const string QuestGuid = "bigpimpin.intro";

        /// <summary>
        /// Once true, EnsureQuestStarted and MarkCompletedAndActivate return early, and the map POI
        /// counts as visible.
        /// </summary>
        public static bool IntroCompleted { get; set; } = false;

        /// <summary>
        /// Set when EnsureQuestStarted finds an existing intro quest by GUID or by name. While it
        /// is true, that method creates no new quest.
        /// </summary>
        public static bool QuestInstanceCreated { get; set; } = false;

        public static bool FirstHandoverDone { get; set; } = false;

        /// <summary>Record that the intro splash overlay has been shown on the host (co-op: show once).</summary>
        public static bool IntroOverlayShown { get; set; } = false;

        /// <summary>Debounced after Nelson call ends — client must read <see cref="PayphoneQuestStartController.NelsonCallCompleted"/>.</summary>
        public static void CompleteNelsonCallStep()
        {
            try
            {
                // Read, reply and buy default to true in the private overload, so they are passed
                // as false here to complete only the call row.
                CompleteIntroQuestEntries(nelsonCall: true, read: false, reply: false, buy: false);
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"[bigpimpin] CompleteNelsonCallStep: {e.Message}");
            }
        }

        public static void CompleteNelsonMeetingStep()
        {
            try
            {
                // The call row is completed together with the meeting row, so reaching the meeting
                // always leaves both rows done.
                CompleteIntroQuestEntries(nelsonCall: true, nelsonMeeting: true, read: false, reply: false, buy: false);
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"[bigpimpin] CompleteNelsonMeetingStep: {e.Message}");
            }
        }

        public static bool IsActivated() => IntroCompleted;

        /// <summary>
        /// Starts at AwaitSignUp, and ResetForNewGame restores the same value.
        /// </summary>
        public static Stage CurrentStage { get; set; } = Stage.AwaitSignUp;

        /// <summary>
        /// Declaration order matters. TryCompleteDuplicateIntroQuestEntries compares stages with
        /// &gt; and ==, so AwaitNelsonCall ranks lowest and Completed highest.
        /// </summary>
        public enum Stage {
            AwaitNelsonCall,
            AwaitSignUp,
            AwaitTakeIt,
            AwaitBuy,
            AwaitFirstHandover,
            Completed
        }

        /// <summary>
        /// Restores every intro flag and the stage to their initial values. The payphone flags and
        /// the map POI are left alone.
        /// </summary>
        public static void ResetForNewGame()
        {
            IntroCompleted = false;
            CurrentStage = Stage.AwaitSignUp;
            IntroOverlayShown = false;
            FirstHandoverDone = false;
            QuestInstanceCreated = false;
        }

        /// <summary>Allows intro quest + map tracking after account cancel/rebind (not a fresh save reset).</summary>
        public static void ResetQuestInstanceFlag()
        {
            QuestInstanceCreated = false;
        }

        /// <summary>
        /// Create the journal thread on Nelson's call (required before SetQuestEntryState Active).
        /// </summary>
        public static void EnsureQuestStarted()
        {
            // No quest is created or reconciled once the intro is complete.
            if (IntroCompleted) return;

            try
            {
                // Do not use QuestManager.QuestExists("Big Pimp's Offer") here — MystiVerse AddQuest
                // is postfixed and visits every pack quest; our OnCreated -> CreateIntroQuest ->
                // EnsureQuestStarted re-enters and throws at QuestManager.cs:150 (name index).
                var existing = QuestManager.GetQuestByGuid(QuestGuid);
                // When a quest with the GUID already exists, it is reconciled instead of created:
                // vanilla markers are suppressed, POIs are refreshed, and finished steps are
                // replayed.
                if (existing != null)
                {
                    QuestInstanceCreated = true;
                    try { (existing as BigPimpIntroQuest)?.SuppressVanillaPoiMarkers(); } catch { }
                    try { (existing as BigPimpIntroQuest)?.RefreshMapPois(); } catch { }
                    try
                    {
                        // Call and meeting completion are replayed from the payphone flags, so a
                        // quest restored after a reload matches real progress. Rows that are
                        // already Completed are skipped.
                        if (PayphoneQuestStartController.NelsonCallCompleted)
                            CompleteNelsonCallStep();
                        if (PayphoneQuestStartController.MeetingSmsSent)
                            CompleteNelsonMeetingStep();
                    }
                    catch { }
                    return;
                }

                // If no quest matches the GUID but one matches the name, its rows are synced to
                // CurrentStage, and it counts as the existing instance.
                if (TryCompleteDuplicateIntroQuestEntries())
                {
                    QuestInstanceCreated = true;
                    return;
                }

                if (QuestInstanceCreated) return;
                // Creation waits for a queued or completed Nelson call. For example, on a fresh
                // save before the payphone rings, this returns without creating anything.
                if (!PayphoneQuestStartController.NelsonCallQueued &&
                    !PayphoneQuestStartController.NelsonCallCompleted) return;

                QuestManager.CreateQuest<BigPimpIntroQuest>(QuestGuid);
                MelonLogger.Msg("[bigpimpin] Intro quest created.");
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"[bigpimpin] EnsureQuestStarted failed: {e.Message}");
            }
        }

        public static void MarkCompletedAndActivate()
        {
            // Guards the activation so it runs once. Repeated purchase callbacks change nothing
            // after the first.
            if (IntroCompleted) return;

            IntroCompleted = true;
            CurrentStage = Stage.Completed;

            MelonLogger.Msg("[bigpimpin] Mod systems activated ($15k paid). Intro quest completed at brothel purchase.");

            // Each follow-up has its own try block, so a failure in one does not skip the rest.
            // The save push comes last so the stored data includes the completed state.
            try { PimpProgressionManager.EnsurePlayaReached(); } catch { }

            try { BeginPostPurchaseOnboarding(); }
            catch (Exception e) { MelonLogger.Warning($"[bigpimpin] Post-purchase onboarding failed: {e.Message}"); }
            try { EscortProductRegistry.RefreshVisibility(); }
            catch (Exception e) { MelonLogger.Warning($"[bigpimpin] RefreshVisibility on intro completion failed: {e.Message}"); }
            try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
        }

        /// <summary>Complete quest steps and queue the escort-dealer handover prompt (host).</summary>
        private static void BeginPostPurchaseOnboarding()
        {
            try
            {
                // All five earlier rows are completed before the first-handover row is begun
                // below.
                CompleteIntroQuestEntries(nelsonCall: true, nelsonMeeting: true, read: true, reply: true, buy: true);
            }
            catch { }

            try
            {
                var quest = (QuestManager.GetQuestByGuid(QuestGuid) as BigPimpIntroQuest)
                         ?? (QuestManager.GetQuestByName("Big Pimp's Offer") as BigPimpIntroQuest);
                var first = quest?.EntryFirstHandover;
                // The row is begun only from Inactive, so an active or completed first-handover
                // row is left as it is.
                if (first != null && first.State == Constants.QuestState.Inactive)
                    first.Begin();
            }
            catch { }

            BigPimpMessaging.SendPimpMessageExternal(
                "That brothel is yours now. Recruit the hoes in order: Street, Madam, Executive, Presidential. " +
                "Once they're working, keep the Midnight Suites dead drop supplied with coke baggies so they can keep selling dates.");
        }

        public static void CompleteQuestAndActivate()
        {
            try
            {
                // MarkCompletedAndActivate runs the same completion again during onboarding. Those
                // repeats do nothing, because completed rows are skipped.
                CompleteIntroQuestEntries(
                    nelsonCall: true,
                    nelsonMeeting: true,
                    read: true,
                    reply: true,
                    buy: true);
            }
            catch (Exception e) { MelonLogger.Warning($"[bigpimpin] CompleteQuestAndActivate: {e.Message}"); }

            MarkCompletedAndActivate();
        }

        public static void CompleteReadStep()
        {
            // Completes only the read row. Reply and buy are passed as false to override their
            // true defaults.
            try { CompleteIntroQuestEntries(read: true, reply: false, buy: false); }
            catch (Exception e) { MelonLogger.Warning($"[bigpimpin] CompleteReadStep: {e.Message}"); }
        }

        public static void CompleteReplyStep()
        {
            // Completes the read and reply rows. Buy is passed as false to override its true
            // default.
            try { CompleteIntroQuestEntries(read: true, reply: true, buy: false); }
            catch (Exception e) { MelonLogger.Warning($"[bigpimpin] CompleteReplyStep: {e.Message}"); }
        }

        public static void CompleteFirstHandoverStep()
        {
            try
            {
                // The earlier rows are completed too, so the journal stays consistent even if they
                // were skipped. Then the flag is set and saved.
                CompleteIntroQuestEntries(read: true, reply: true, buy: true, firstHandover: true);
                FirstHandoverDone = true;
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception e) { MelonLogger.Warning($"[bigpimpin] CompleteFirstHandoverStep: {e.Message}"); }
        }

        /// <summary>Call when the 4th dealer unlocks (host).</summary>
        public static void OnEscortDealerUnlocked()
        {
            try
            {
                // Called on each dealer unlock, it returns until EscortDealerUnlocks reports all
                // of them unlocked. Only then does it complete the rows through first handover.
                if (!EscortDealerUnlocks.AreAllUnlocked()) return;
                CompleteIntroQuestEntries(read: true, reply: true, buy: true, firstHandover: true);
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception e) { MelonLogger.Warning($"[bigpimpin] OnEscortDealerUnlocked: {e.Message}"); }
        }

        private static bool TryCompleteDuplicateIntroQuestEntries()
        {
            // Returns true whenever a quest with this name exists, even if no row changes.
            // EnsureQuestStarted then treats that quest as the instance.
            var quest = QuestManager.GetQuestByName("Big Pimp's Offer") as BigPimpIntroQuest;
            if (quest == null)
                return false;

            // Only complete journal rows for steps the player has actually done.
            if (quest.EntryRead != null && CurrentStage > Stage.AwaitSignUp)
                CompleteEntryIfNeeded(quest.EntryRead);
            if (quest.EntryReply != null && CurrentStage > Stage.AwaitTakeIt)
                CompleteEntryIfNeeded(quest.EntryReply);
            if (quest.EntryBuy != null && CurrentStage > Stage.AwaitBuy)
                CompleteEntryIfNeeded(quest.EntryBuy);
            // The first-handover row also needs every escort dealer unlocked, not only the
            // Completed stage.
            if (quest.EntryFirstHandover != null && CurrentStage == Stage.Completed && EscortDealerUnlocks.AreAllUnlocked())
                CompleteEntryIfNeeded(quest.EntryFirstHandover);

            return true;
        }

        private static void CompleteIntroQuestEntries(
            bool nelsonCall = false,
            bool nelsonMeeting = false,
            bool read = true,
            bool reply = true,
            bool buy = true,
            bool firstHandover = false)
        {
            // Both the GUID lookup and the name lookup are processed. If they return the same
            // quest, the second pass changes nothing, because completed rows are skipped.
            CompleteIntroQuestEntries(
                QuestManager.GetQuestByGuid(QuestGuid) as BigPimpIntroQuest,
                nelsonCall,
                nelsonMeeting,
                read,
                reply,
                buy,
                firstHandover);
            CompleteIntroQuestEntries(
                QuestManager.GetQuestByName("Big Pimp's Offer") as BigPimpIntroQuest,
                nelsonCall,
                nelsonMeeting,
                read,
                reply,
                buy,
                firstHandover);
        }

        private static void CompleteIntroQuestEntries(
            BigPimpIntroQuest quest,
            bool nelsonCall,
            bool nelsonMeeting,
            bool read,
            bool reply,
            bool buy,
            bool firstHandover)
        {
            // A missing quest is a no-op, which lets the caller pass both lookup results without
            // checking them.
            if (quest == null) return;

            if (nelsonCall && quest.EntryNelsonCall != null)
                CompleteEntryIfNeeded(quest.EntryNelsonCall);

            if (nelsonMeeting && quest.EntryMeetBigPimp != null)
                CompleteEntryIfNeeded(quest.EntryMeetBigPimp);

            if (read && quest.EntryRead != null)
                CompleteEntryIfNeeded(quest.EntryRead);

            if (reply && quest.EntryReply != null)
                CompleteEntryIfNeeded(quest.EntryReply);

            if (buy && quest.EntryBuy != null)
                CompleteEntryIfNeeded(quest.EntryBuy);

            if (firstHandover && quest.EntryFirstHandover != null)
                CompleteEntryIfNeeded(quest.EntryFirstHandover);

            // Map POIs are refreshed after any row change; errors here are ignored.
            try { quest.RefreshMapPois(); } catch { }
        }

        /// <summary>
        /// Only call on entries we have already .Begin()'d. Never bulk-complete on Begin —
        /// that jumps through Engaging dialogue prompts and pushes state to Bought/Completed.
        /// </summary>
        private static void CompleteEntryIfNeeded(QuestEntry entry)
        {
            // No null check is made here, so callers test the entry first. Skipping rows that are
            // already Completed makes repeated calls harmless.
            if (entry.State != Constants.QuestState.Completed)
                entry.Complete();
        }

        private static void BeginEntryIfNeeded(QuestEntry entry)
        {
            // Unlike CompleteEntryIfNeeded, this accepts null and swallows errors. It begins a row
            // only from Inactive.
            if (entry == null) return;
            try
            {
                if (entry.State == Constants.QuestState.Inactive)
                    entry.Begin();
            }
            catch { }
        }

        /// <summary>
        /// Start the Meeting Big Pimp journal row (journal + network UI).
        /// </summary>
        public static void BeginMeetingStepIfNeeded()
        {
            try
            {
                // The GUID lookup comes first, and the name lookup is the fallback.
                var quest = (QuestManager.GetQuestByGuid(QuestGuid) as BigPimpIntroQuest)
                         ?? (QuestManager.GetQuestByName("Big Pimp's Offer") as BigPimpIntroQuest);
                if (quest == null) return;

                BeginEntryIfNeeded(quest.EntryMeetBigPimp);
                try { quest.RefreshMapPois(); } catch { }
            }
            catch { }
        }
    }
}
