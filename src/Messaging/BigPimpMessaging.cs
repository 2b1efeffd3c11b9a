/*
 * Drives the phone SMS thread with the Big Pimp NPC and the escort conversations: scripted
 * messages, reply buttons (sendables) and their handlers for the intro purchase, tier recruitment,
 * re-hires, status and blackmail leverage. Update's counters treat each call as a frame. Each call
 * retries queued escort texts and restamps list badges. It then either registers buttons after a
 * chain of frame-count gates, or re-patches the entry when the messages app reopens. All state
 * sits in static fields, and a button's text is the key used to find, deduplicate and remove it.
 * Only the host creates buttons and takes payment; clients receive text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.NPC;
using S1API.Quests.Constants;
using ScheduleOne.DevUtilities;
using ScheduleOne.Messaging;
using ScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;
using GameCompat = bigpimpin.Compat.GameCompat;

namespace bigpimpin.Messaging
{
    public static class BigPimpMessaging
    {
        public static string BigPimpNpcId = "big_pimp";

        /// <summary>
        /// Once true, Update stops trying to register and only re-patches the entry on reopen;
        /// Initialize and StartIntroAfterPayphoneMeeting clear it again.
        /// </summary>
        private static bool _buttonsRegistered;
        /// <summary>
        /// Guards the one-time seeding of the first message in TryRegisterButtons; it is set before
        /// the seeding runs, so a failure there is not retried.
        /// </summary>
        private static bool _initialized;
        private static bool _loggedMessagesAppNotReady;
        private static bool _loggedConversationUiDeferred;
        private static bool _loggedUnlockDeferred;
        private static bool _loggedUnlockAttempt;

        private static Action _browseAction;
        private static Action _il2cppBrowseAction;

        /// <summary>
        /// Handler storage for the "No" button, which RegisterRecruitmentButtons keeps attached
        /// only while _hasPendingOffer is set.
        /// </summary>
        private static Action _noAction;
        private static Action _il2cppNoAction;

        private const string BtnBlackmailYes = "Use the favor";
        private const string BtnBlackmailNo = "Hold it for now";

        private const string BtnBlackmail = "Blackmail leverage";
        private static Action _blackmailListAction;
        private static Action _il2cppBlackmailListAction;

        private const string BtnStatus = "What's my status?";
        private static Action _statusAction;
        private static Action _il2cppStatusAction;

        /// <summary>
        /// Handlers and texts of the "Use leverage: …" buttons currently attached, added in pairs;
        /// ClearLeverageButtons removes the buttons by these texts and then empties both lists.
        /// </summary>
        private static readonly List<Action> _leverageActions = new List<Action>();
        private static readonly List<string> _leverageButtonTexts = new List<string>();

        /// <summary>
        /// Same pairing for the "Bring … back" re-hire buttons, emptied by ClearRehireButtons.
        /// </summary>
        private static readonly List<Action> _rehireActions = new List<Action>();
        private static readonly List<string> _rehireButtonTexts = new List<string>();

        /// <summary>
        /// Tiers whose recruitment offer SMS has already gone out, so RegisterRecruitmentButtons
        /// sends each offer once; NotifyTierLeftReoffer removes a tier to allow the offer again.
        /// </summary>
        private static readonly HashSet<Brothel.EscortTier> _offerSentTiers = new HashSet<Brothel.EscortTier>();

        private const string BtnRecruitNo = "Nah, hold off on her";

        /// <summary>
        /// Tier whose Yes/No buttons are live, plus the exact yes-button text, which embeds the
        /// price; null when no offer is pending. A change of tier is what triggers a new offer SMS.
        /// </summary>
        private static EscortTier? _pendingRecruitTier;
        private static string _pendingRecruitButtonText;
        private static Action _recruitYesAction;
        private static Action _il2cppRecruitYesAction;
        private static Action _recruitNoAction;
        private static Action _il2cppRecruitNoAction;

        private static Action _introSignUpAction;
        private static Action _il2cppIntroSignUpAction;
        private static Action _introTakeItAction;
        private static Action _il2cppIntroTakeItAction;
        private static Action _introBuyAction;
        private static Action _il2cppIntroBuyAction;

        private const string IntroBtnSignUp = "Yeah, sign me up";
        private const string IntroBtnTakeIt = "I'm in";
        private const string IntroBtnBuy = "Buy the brothel";

        /// <summary>
        /// Ladder order used when sweeping every tier's yes-button text and when listing re-hire
        /// buttons.
        /// </summary>
        private static readonly bigpimpin.Brothel.EscortTier[] _offerTiers = new[]
        {
            bigpimpin.Brothel.EscortTier.Street,
            bigpimpin.Brothel.EscortTier.Madam,
            bigpimpin.Brothel.EscortTier.Executive,
            bigpimpin.Brothel.EscortTier.Presidential,
        };

        /// <summary>
        /// Pending-offer state, cleared as a group by ClearPendingOffer; while _hasPendingOffer is
        /// true RegisterRecruitmentButtons keeps a "No" button attached.
        /// </summary>
        private static bool _hasPendingOffer;
        private static bool _counterOfferActive;
        private static int _pendingOriginalCost;
        private static int _pendingCounterCost;
        /// <summary>
        /// One quantity per entry, four in all, all zeroed by ClearPendingOffer.
        /// </summary>
        private static readonly int[] _pendingOfferQtys = new int[4]; 
        private static int _negotiationRound;

        private const int MaxNegotiationRounds = 4;
        private static readonly System.Random _rng = new System.Random();


        /// <summary>
        /// Cached after a successful scene search. Unity's overloaded != treats a destroyed object
        /// as null, so a destroyed app leads to a fresh search.
        /// </summary>
        private static MessagesApp _cachedMessagesApp;
        /// <summary>
        /// Call counter shared by TryGetMessagesAppExists and TryGetActiveMessagesApp; the scene
        /// search runs only when it reaches a multiple of FRESH_CONVERSATION_GRACE_FRAMES.
        /// </summary>
        private static int _messagesAppLookupFrames;
        /// <summary>
        /// Whether the messages app was active on the previous TryReapplyOnReopen call; used to
        /// detect the call on which it opens.
        /// </summary>
        private static bool _wasMessagesActiveLastFrame;
        private static int _reapplyFrames;
        private const int REAPPLY_GRACE_FRAMES = 30;
        /// <summary>
        /// Consecutive registration calls with the messages app found and the phone closed;
        /// registration waits for FIRST_REGISTRATION_GRACE_FRAMES of them.
        /// </summary>
        private static int _firstActivationFrames;
        private const int FIRST_REGISTRATION_GRACE_FRAMES = 30;

        /// <summary>
        /// Calls since the Big Pimp conversation was last seen as non-null; TryRegisterButtons
        /// resets it to 0 while the conversation is null.
        /// </summary>
        private static int _conversationFirstSeenFrames;
        private const int FRESH_CONVERSATION_GRACE_FRAMES = 60;

        // Periodically re-stamps "H" on known escort conversation entries,
        // independent of the registration gates. No-op once the badge
        // text is already "H".
        private static float _hookerBadgeTimer;
        private const float HookerBadgeIntervalSec = 3f;

        /// <summary>
        /// Counts of calls that found no conversation and no NPC respectively; Initialize resets
        /// both.
        /// </summary>
        private static int _nullConvFrames = 0;
        private static int _nullNpcFrames = 0;

        /// <summary>
        /// How long a queued escort SMS waits for its conversation before it
        /// falls back to the Big Pimp thread.
        /// </summary>
        private const float PENDING_SMS_TIMEOUT = 60f;

        /// <summary>
        /// An escort SMS waiting for its conversation to exist; Deadline is measured in
        /// Time.realtimeSinceStartup seconds.
        /// </summary>
        private struct PendingEscortSms
        {
            public EscortTier Tier;
            public string Text;
            public float Deadline;
        }

        /// <summary>
        /// Queue drained by TickPendingEscortSms at most once per PENDING_SMS_RETRY_INTERVAL
        /// seconds, tracked by _pendingSmsRetryAt.
        /// </summary>
        private static readonly List<PendingEscortSms> _pendingEscortSms = new List<PendingEscortSms>();
        private const float PENDING_SMS_RETRY_INTERVAL = 1f;
        private static float _pendingSmsRetryAt;

        // ------------------------------------------------------------------
        // Intro kickoff: resets the registration state, puts the intro at
        // the sign-up stage and sends the welcome SMS with its buttons.
        // ------------------------------------------------------------------
        public static void StartIntroAfterPayphoneMeeting()
        {
            try
            {
                // Clearing the registration flags, the pending recruit tier and the offered set
                // makes the recruitment flow start over after the intro.
                _initialized = false;
                _buttonsRegistered = false;
                _pendingRecruitTier = null;
                _pendingRecruitButtonText = null;
                _offerSentTiers.Clear();

                // The intro is forced back to its first stage before any button is attached, so
                // RegisterIntroButtons picks the sign-up button.
                BigPimpinIntro.CurrentStage = BigPimpinIntro.Stage.AwaitSignUp;

                var conv = ResolveConversation();
                if (conv != null)
                {
                    // Sends the welcome only if the history doesn't already hold it, so a repeated
                    // kickoff doesn't duplicate it.
                    EnsureQuestOneWelcome(conv);
                    // Clients don't create sendables.
                    if (!IsClientPeer()) RegisterIntroButtons(conv);
                    // On a client, where no buttons are created, both flags are set so Update
                    // moves on to the reopen patch. A host without the sender interface yet made
                    // no button, so Update keeps retrying registration.
                    _initialized = true;
                    _buttonsRegistered = IsClientPeer() || conv.senderInterface != null;
                }
                else
                {
                    // Conversation doesn't exist yet; run the regular
                    // registration attempt instead.
                    TryRegisterButtons();
                }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error(
                    "[bigpimpin] StartIntroAfterPayphoneMeeting: " + ex.Message);
            }
        }

        private static int IntroBrothelPrice
        {
            // Read each call so a changed setting is honoured immediately.
            get => ModConfig.PriceBrothel;
        }
        /// <summary>
        /// Dollar sign plus the price with the current culture's group separators; for example,
        /// 25000 gives "$25,000" under an en-US culture.
        /// </summary>
        private static string FormatBrothelPrice()
            => "$" + IntroBrothelPrice.ToString("N0");

        /// <summary>
        /// Resets the frame-gate counters, the cached app, the log flags and the pending offer, so
        /// registration restarts from scratch. Queued escort SMS, the offered tiers and the pending
        /// recruit tier are left as they are.
        /// </summary>
        public static void Initialize()
        {
            _initialized = false;
            _buttonsRegistered = false;
            ClearPendingOffer();
            _cachedMessagesApp = null;
            _messagesAppLookupFrames = 0;
            _wasMessagesActiveLastFrame = false;
            _reapplyFrames = 0;
            _firstActivationFrames = 0;
            _conversationFirstSeenFrames = 0;
            _nullConvFrames = 0;
            _nullNpcFrames = 0;
            _loggedMessagesAppNotReady = false;
            _loggedConversationUiDeferred = false;
            _loggedUnlockDeferred = false;
            _loggedUnlockAttempt = false;
        }

        /// <summary>
        /// Runs the badge pass at most once every HookerBadgeIntervalSec. The timer starts at 0, so
        /// the first call runs right away. Each slot has its own try, so one failing slot doesn't
        /// stop the rest.
        /// </summary>
        private static void TickHookerBadges()
        {
            try
            {
                // Unscaled delta time keeps the interval independent of Time.timeScale.
                _hookerBadgeTimer -= Time.unscaledDeltaTime;
                if (_hookerBadgeTimer > 0f) return;
                _hookerBadgeTimer = HookerBadgeIntervalSec;

                var slots = NPC.EscortNPCRegistry.AllSlots;
                if (slots == null) return;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (slot == null) continue;
                    try
                    {
                        var npc = slot.gameObject?.GetComponent<ScheduleOne.NPCs.NPC>();
                        var conv = npc?.MSGConversation;
                        if (conv != null) ApplyHookerBadge(conv);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The pending escort SMS and badge passes run on every call, whatever the state. After
        /// them exactly one phase runs: registration until _buttonsRegistered is set, and the
        /// reapply-on-reopen check afterwards.
        /// </summary>
        public static void Update()
        {
            // Retry queued escort SMS independently of the registration gates.
            try { TickPendingEscortSms(); } catch { }

            TickHookerBadges();

            if (_buttonsRegistered)
            {
                TryReapplyOnReopen();
            }
            else TryRegisterButtons();
        }

        /// <summary>
        /// Same as the two-argument overload with no owner name.
        /// </summary>
        public static void SendBlackmailUnlock(BlackmailTargetClass targetClass)
        {
            SendBlackmailUnlock(targetClass, null);
        }

        /// <summary>
        /// Announces newly unlocked leverage and rebuilds its buttons. With an owner name the
        /// target reads "Owner (Display name)"; without one it is just the display name. Nothing
        /// happens when the Big Pimp conversation doesn't exist yet.
        /// </summary>
        public static void SendBlackmailUnlock(BlackmailTargetClass targetClass, string ownerName)
        {
            try
            {
                var conv = ResolveConversation();
                if (conv == null) return;
                string targetName = string.IsNullOrWhiteSpace(ownerName)
                    ? BlackmailManager.GetDisplayName(targetClass)
                    : $"{ownerName} ({BlackmailManager.GetDisplayName(targetClass)})";
                SendPimpMessage(conv, $"Yo, that {targetName} date gave us leverage. We can press it for {BlackmailManager.GetRewardText(targetClass)}. " +
                    $"Each favor fires on its own — pick below or hit '{BtnBlackmail}' any time.");

                // Removing the tracked buttons first keeps the tracking lists in step with what is
                // attached before new buttons are added.
                ClearLeverageButtons(conv);
                RegisterLeverageButtons(conv);
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] SendBlackmailUnlock: " + ex.Message);
            }
        }

        /// <summary>
        /// One registration attempt per call, passing a chain of gates that each return early: the
        /// NPC resolves; the conversation exists, otherwise the contact is unlocked; the
        /// conversation has been seen for 60 calls; the messages app is found; the phone has been
        /// closed for 30 consecutive calls; the intro meeting is done; the UI and sender interface
        /// exist. Past the gates it makes the entry visible, seeds the first message once, attaches
        /// intro or recruitment buttons and marks registration done. Exceptions are swallowed, so
        /// the next call simply retries.
        /// </summary>
        private static void TryRegisterButtons()
        {
            try
            {
                // Captured once at the start, so the whole attempt uses one reading of the intro
                // state.
                bool introNotDone = !BigPimpinIntro.IsActivated();

                bool meetingDone = PayphoneQuestStartController.MeetingSmsSent;

                var npc = BigPimpNPC.ResolveGameNpc();
                if (npc == null)
                {
                    _nullNpcFrames++;
                    if (_nullNpcFrames % 600 == 0)
                    {
                    }
                    return;
                }
                if (npc.MSGConversation == null)
                {
                    _nullConvFrames++;
                    _conversationFirstSeenFrames = 0;

                    // While the intro is pending and the meeting SMS hasn't been sent, a missing
                    // conversation is left alone.
                    if (introNotDone && !meetingDone) return;

                    if (!TryGetMessagesAppExists())
                    {
                        if (!_loggedUnlockDeferred) _loggedUnlockDeferred = true;
                        return;
                    }

                    try
                    {
                        var relData = npc.RelationData;
                        if (relData != null && !relData.Unlocked)
                        {
                            if (!_loggedUnlockAttempt) _loggedUnlockAttempt = true;
                            // If the contact is still locked, it is unlocked with the
                            // Recommendation type. Failures are ignored and the next call tries
                            // again until the conversation appears.
                            relData.Unlock(ScheduleOne.NPCs.Relation.NPCRelationData.EUnlockType.Recommendation, false);
                        }
                    }
                    catch { }

                    if (_nullConvFrames < 1200) return;
                    // int.MinValue instead of 0 so the counter never wraps
                    // back into this branch.
                    _nullConvFrames = int.MinValue;
                    return;
                }

                var conversation = npc.MSGConversation;

                // Example: the conversation appears on call N, giving a count of 1; the gate below
                // first passes on call N+59, when the count reaches 60.
                _conversationFirstSeenFrames++;
                if (_conversationFirstSeenFrames < FRESH_CONVERSATION_GRACE_FRAMES) return;

                if (!TryGetMessagesAppExists())
                {
                    // The 30-call wait restarts from zero once the app appears.
                    _firstActivationFrames = 0;
                    if (!_loggedMessagesAppNotReady)
                    {
                        _loggedMessagesAppNotReady = true;
                    }
                    return;
                }

                // Buttons are never attached while the phone is open, and an open phone restarts
                // the 30-call wait.
                if (IsPhoneOpen())
                {
                    _firstActivationFrames = 0;
                    return;
                }

                // The cache is non-null here because TryGetMessagesAppExists has just returned
                // true.
                var messagesApp = _cachedMessagesApp;
                _loggedMessagesAppNotReady = false;

                _firstActivationFrames++;
                if (_firstActivationFrames < FIRST_REGISTRATION_GRACE_FRAMES) return;

                // Rereads MeetingSmsSent rather than using the earlier snapshot. With the intro
                // pending and no meeting SMS yet, only the quest is started and registration keeps
                // waiting.
                if (introNotDone && !PayphoneQuestStartController.MeetingSmsSent)
                {
                    BigPimpinIntro.EnsureQuestStarted();
                    return;
                }

                // Best-effort: make sure the conversation UI exists before
                // checking the sender interface.
                try { conversation.EnsureUIExists(); } catch { }

                // TryCreateSendableMessage returns null without a sender interface, so
                // registration waits for it rather than adding nothing.
                if (conversation.senderInterface == null) return;

                EnsureConversationVisible(messagesApp, conversation);

                var sendables = conversation.Sendables;
                if (sendables == null) return;

                // Runs on every attempt, before any new button is added.
                CleanupLegacyTierButtons(sendables);

                if (!_initialized)
                {
                    // Set first, so seeding happens once even if a later step throws.
                    _initialized = true;

                    // The first message is seeded only into an empty history. An existing history
                    // instead advances the intro stage to what its messages imply, never moving it
                    // back.
                    bool seedWelcome = true;
                    try
                    {
                        var hist = conversation.messageHistory;
                        if (hist != null && hist.Count > 0) seedWelcome = false;
                    }
                    catch { }

                    if (introNotDone)
                    {
                        if (seedWelcome)
                        {
                            EnsureQuestOneWelcome(conversation);
                        }
                        else
                        {
                            var inferred = BigPimpMessaging.ResolveStageFromHistory(conversation);
                            if (inferred > BigPimpinIntro.CurrentStage)
                                BigPimpinIntro.CurrentStage = inferred;
                        }
                    }
                    else if (seedWelcome)
                    {
                        SendPimpMessage(conversation,
                            "You got the spot now. Hit me up when you want ladies to fill it!");
                    }
                }

                if (introNotDone)
                {
                    // Clients don't create sendables.
                    if (!IsClientPeer()) RegisterIntroButtons(conversation);
                }
                else
                {
                    RegisterRecruitmentButtons(conversation);
                }

                // From the next call on, Update hands over to TryReapplyOnReopen.
                _buttonsRegistered = true;
                BigPimpinIntro.EnsureQuestStarted();
            }
            catch (Exception ex)
            {
                if (ex.Message != null && !ex.Message.Contains("null"))
                {
                }
            }
        }

        /// <summary>
        /// Returns true at once when the app is cached. Otherwise it searches the scene only on
        /// every 60th uncached call: calls 1–59 return false without searching, and call 60 runs
        /// FindObjectOfType.
        /// </summary>
        private static bool TryGetMessagesAppExists()
        {
            if (_cachedMessagesApp != null) return true;

            _messagesAppLookupFrames++;
            if (_messagesAppLookupFrames % FRESH_CONVERSATION_GRACE_FRAMES != 0) return false;

            _cachedMessagesApp = UnityEngine.Object.FindObjectOfType<MessagesApp>();
            return _cachedMessagesApp != null;
        }

        /// <summary>
        /// True only while the phone singleton exists and is open and its active app is this
        /// messages app's GameObject; any exception reads as false.
        /// </summary>
        private static bool IsMessagesAppActive(MessagesApp messagesApp)
        {
            if (messagesApp == null) return false;

            try
            {
                if (!PlayerSingleton<ScheduleOne.UI.Phone.Phone>.InstanceExists) return false;
                var phone = PlayerSingleton<ScheduleOne.UI.Phone.Phone>.Instance;
                if (phone == null || !phone.IsOpen) return false;
            }
            catch { return false; }

            var activeApp = ScheduleOne.UI.Phone.Phone.ActiveApp;
            if (activeApp == null) return false;
            return activeApp == messagesApp.gameObject;
        }

        /// <summary>
        /// Same throttled search as TryGetMessagesAppExists, sharing its counter, but it succeeds
        /// only when the app is also the active one on an open phone. An app that is found but
        /// inactive stays cached, and messagesApp is set even though the method returns false.
        /// </summary>
        private static bool TryGetActiveMessagesApp(out MessagesApp messagesApp)
        {
            messagesApp = null;

            if (_cachedMessagesApp == null)
            {
                _messagesAppLookupFrames++;
                if (_messagesAppLookupFrames % FRESH_CONVERSATION_GRACE_FRAMES != 0) return false;

                _cachedMessagesApp = UnityEngine.Object.FindObjectOfType<MessagesApp>();
                if (_cachedMessagesApp == null) return false;
            }

            messagesApp = _cachedMessagesApp;
            return IsMessagesAppActive(messagesApp);
        }

        /// <summary>
        /// Open state of the player's phone; false when there is no phone instance or reading it
        /// throws. It decides both registration timing and whether sent messages notify.
        /// </summary>
        private static bool IsPhoneOpen()
        {
            try
            {
                if (!PlayerSingleton<ScheduleOne.UI.Phone.Phone>.InstanceExists)
                    return false;
                var phone = PlayerSingleton<ScheduleOne.UI.Phone.Phone>.Instance;
                return phone != null && phone.IsOpen;
            }
            catch { return false; }
        }

        /// <summary>
        /// Full patch, including moving the entry within the list.
        /// </summary>
        private static void PatchConversationEntry(MessagesApp messagesApp, MSGConversation conversation)
        {
            PatchConversationEntry(messagesApp, conversation, true);
        }

        /// <summary>
        /// Best-effort patch of the Big Pimp conversation entry. Each step has its own try, so one
        /// failure doesn't skip the rest. It files the conversation under Supplier, marks it known
        /// and visible, optionally repositions it, refreshes the preview, stops it from being
        /// hidden and relabels its category letter.
        /// </summary>
        private static void PatchConversationEntry(MessagesApp messagesApp, MSGConversation conversation, bool repositionEntry)
        {
            try
            {
                conversation.SetCategories(new List<ScheduleOne.Messaging.EConversationCategory>
                {
                    ScheduleOne.Messaging.EConversationCategory.Supplier
                });
            }
            catch { }

            try
            {
                // Looked up by reflection; if the method isn't present, GetMethod returns null and
                // the call is skipped.
                var setIsKnown = typeof(MSGConversation).GetMethod("SetIsKnown");
                setIsKnown?.Invoke(conversation, new object[] { true });
            }
            catch { }

            try
            {
                conversation.SetEntryVisibility(true);
            }
            catch { }

            if (repositionEntry)
            {
                try
                {
                    // After moving to the top, the entry is placed directly below the
                    // albert_hoover NPC's entry. If that entry doesn't exist, it goes below the
                    // lowest-placed other Supplier entry.
                    conversation.MoveToTop();

                    var ourEntry = conversation.entry;
                    if (ourEntry != null)
                    {
                        // -1 means no anchor was found, so the entry stays at the top.
                        int cartelBottom = -1;

                        var cartelNpc = ScheduleOne.NPCs.NPCManager.GetNPC("albert_hoover");
                        var cartelEntry = cartelNpc?.MSGConversation?.entry;
                        if (cartelEntry != null)
                        {
                            cartelBottom = cartelEntry.GetSiblingIndex();
                        }
                        else
                        {
                            var allConvs = MessagesApp.Conversations;
                            if (allConvs != null)
                            {
                                for (int i = 0; i < allConvs.Count; i++)
                                {
                                    var c = allConvs[i];
                                    if (c == null || bigpimpin.Compat.GameCompat.SameInstance(c, conversation)) continue;
                                    if (c.entry == null) continue;
                                    bool isSupplier = false;
                                    try
                                    {
                                        var cats = c.Categories;
                                        if (cats != null)
                                        {
                                            for (int j = 0; j < cats.Count; j++)
                                            {
                                                if (cats[j] == ScheduleOne.Messaging.EConversationCategory.Supplier)
                                                {
                                                    isSupplier = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                    if (!isSupplier) continue;
                                    // Example: other Supplier entries at sibling indices 1 and 4
                                    // give cartelBottom 4, so the entry moves to index 5.
                                    int sib = c.entry.GetSiblingIndex();
                                    if (sib > cartelBottom) cartelBottom = sib;
                                }
                            }
                        }

                        if (cartelBottom >= 0) ourEntry.SetSiblingIndex(cartelBottom + 1);
                    }
                }
                catch { }
            }

            try
            {
                conversation.RefreshPreviewText();
            }
            catch { }

            try
            {
                var npcNow = BigPimpNPC.ResolveGameNpc();
                // Flags the NPC data so the conversation can't be hidden; this uses the NPC
                // resolved now rather than the conversation passed in.
                if (npcNow != null) npcNow.NPCData.Messaging.ConversationCanBeHidden = false;
            }
            catch { }

            try
            {
                var entry = conversation.entry;
                if (entry != null)
                {
                    // Use the category color from the messages app when
                    // available, otherwise a fixed red.
                    var supplierColor = new UnityEngine.Color(0.82f, 0.27f, 0.27f);
                    try
                    {
                        if (messagesApp != null)
                        {
                            var info = messagesApp.GetCategoryInfo(ScheduleOne.Messaging.EConversationCategory.Supplier);
                            if (info != null) supplierColor = info.Color;
                        }
                    }
                    catch { }

                    // Includes inactive children. Every text showing exactly "C" or "D" becomes
                    // "S" in the Supplier color; unlike ApplyHookerBadge there is no trimming and
                    // no stop after the first match.
                    var texts = entry.GetComponentsInChildren<UnityEngine.UI.Text>(true);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        var t = texts[i];
                        if (t == null) continue;
                        if (t.text == "C" || t.text == "D")
                        {
                            t.text = "S";
                            t.color = supplierColor;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-patches the entry after the messages app becomes active, without repositioning it.
        /// The first active call only records the transition; the patch then runs on the 1st and
        /// the REAPPLY_GRACE_FRAMES-th calls after it. Example: the app opens on call F, patches
        /// run on F+1 and F+30, and nothing more happens until the app is closed and opened again.
        /// </summary>
        private static void TryReapplyOnReopen()
        {
            try
            {
                if (!TryGetActiveMessagesApp(out var messagesApp))
                {
                    _wasMessagesActiveLastFrame = false;
                    _reapplyFrames = 0;
                    return;
                }

                if (!_wasMessagesActiveLastFrame)
                {
                    _wasMessagesActiveLastFrame = true;
                    _reapplyFrames = 0;
                    return;
                }

                _reapplyFrames++;
                if (_reapplyFrames != 1 && _reapplyFrames != REAPPLY_GRACE_FRAMES) return;

                var npc = BigPimpNPC.ResolveGameNpc();
                if (npc == null) return;
                var conv = npc.MSGConversation;
                if (conv == null) return;

                PatchConversationEntry(messagesApp, conv, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Patches the entry with repositioning; skipped when either argument is null.
        /// </summary>
        private static void EnsureConversationVisible(MessagesApp messagesApp, MSGConversation conversation)
        {
            if (conversation == null) return;
            if (messagesApp == null) return;

            PatchConversationEntry(messagesApp, conversation);

            try
            {
                if (!_loggedConversationUiDeferred)
                {
                    _loggedConversationUiDeferred = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Attaches a button unless one with the same text already exists, so repeated calls add it
        /// only once. The handler is stored before creation. When creation fails, the handler is
        /// kept but not wired, and a later call retries.
        /// </summary>
        private static void RegisterOfferButton(MSGConversation conversation, string text, ref Action actionStore, ref Action il2cppActionStore, Action handler)
        {
            if (HasSendable(conversation, text)) return;
            actionStore = handler;
            var sendable = TryCreateSendableMessage(conversation, text, text);
            if (sendable == null) return;
            il2cppActionStore = actionStore;
            sendable.onSent = il2cppActionStore;
        }

        /// <summary>
        /// Exact text match against the current sendables. A null conversation, a null list or any
        /// exception gives false, which lets callers go ahead and create the button.
        /// </summary>
        private static bool HasSendable(MSGConversation conversation, string text)
        {
            try
            {
                var sendables = conversation?.Sendables;
                if (sendables == null) return false;
                for (int i = 0; i < sendables.Count; i++)
                {
                    var sendable = sendables[i];
                    if (sendable?.Text == text) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Always resets the intro to AwaitSignUp. The welcome is sent only if no incoming message
        /// already starts with its opening sentence, so calling this twice doesn't duplicate the
        /// text.
        /// </summary>
        private static void EnsureQuestOneWelcome(MSGConversation conversation)
        {
            if (conversation == null) return;

            BigPimpinIntro.CurrentStage = BigPimpinIntro.Stage.AwaitSignUp;
            if (ConversationContainsOtherMessage(conversation, "Nelson gave me your number."))
            {
                return;
            }

            SendPimpMessage(conversation,
                "Nelson gave me your number. … I got a brothel for " +
                FormatBrothelPrice() + ", you in?");
        }

        /// <summary>
        /// True if any message from the other party starts with the prefix, compared ordinally; the
        /// player's own messages, empty texts and a blank prefix never match.
        /// </summary>
        private static bool ConversationContainsOtherMessage(MSGConversation conversation, string prefix)
        {
            try
            {
                var history = conversation?.messageHistory;
                if (history == null || string.IsNullOrWhiteSpace(prefix)) return false;
                for (int i = 0; i < history.Count; i++)
                {
                    var message = history[i];
                    if (message == null || message.sender != ScheduleOne.Messaging.Message.ESenderType.Other) continue;
                    if (string.IsNullOrEmpty(message.text)) continue;
                    if (message.text.StartsWith(prefix, StringComparison.Ordinal)) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Zeroes every quantity and clears the offer flags, costs and round counter together.
        /// </summary>
        private static void ClearPendingOffer()
        {
            for (int i = 0; i < _pendingOfferQtys.Length; i++)
                _pendingOfferQtys[i] = 0;
            _hasPendingOffer = false;
            _counterOfferActive = false;
            _pendingOriginalCost = 0;
            _pendingCounterCost = 0;
            _negotiationRound = 0;
        }

        // Sweep out any leftover "Order Street / Madam / Executive /
        // Presidential" sendables from older conversations.
        private static void CleanupLegacyTierButtons(List<ScheduleOne.Messaging.SendableMessage> sendables)
        {
            if (sendables == null) return;
            try
            {
                // Iterates backwards so RemoveAt doesn't shift unvisited items. Matching is loose:
                // any text that starts with "Order " and contains one of the four tier names. Only
                // the list changes; the sender UI isn't refreshed here.
                for (int i = sendables.Count - 1; i >= 0; i--)
                {
                    var s = sendables[i];
                    if (s == null || s.Text == null) continue;
                    var t = s.Text;
                    if (t.StartsWith("Order ") &&
                        (t.Contains("Street") || t.Contains("Madam") || t.Contains("Executive") || t.Contains("Presidential")))
                    {
                        sendables.RemoveAt(i);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Big Pimp's conversation, or null when the NPC or the conversation is missing or
        /// resolving throws.
        /// </summary>
        private static MSGConversation ResolveConversation()
        {
            try
            {
                return BigPimpNPC.ResolveGameNpc()?.MSGConversation;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the post-intro button set. It strips old texts first. On the host, with the
        /// intro activated and tiers left to hire, it offers the next tier. Once activated it adds
        /// the Status and Blackmail buttons, and the No button follows _hasPendingOffer. Called
        /// after purchases and refusals so the set reflects the new state.
        /// </summary>
        private static void RegisterRecruitmentButtons(MSGConversation conversation)
        {
            if (conversation == null) return;
            try
            {
                // Strip obsolete sendables from old conversations.
                RemoveRecruitmentSendables(conversation, BtnBlackmailYes, BtnBlackmailNo, IntroBtnSignUp, IntroBtnTakeIt, IntroBtnBuy,
                    "Deal", "[Counter-offer]", "No", "I'm looking for some workers", "I'm looking for some hoes");

                // The pending tier's buttons are removed here and re-added below, so a changed
                // price or tier never leaves a stale button behind.
                RemoveRecruitTierButtons(conversation);

                // Offer the next tier that hasn't been hired yet. The offer
                // SMS is sent once per tier; the Yes/No buttons are
                // re-attached each time.
                if (BigPimpinIntro.IsActivated()
                    && !NPC.EscortDealerUnlocks.AreAllUnlocked()
                    && !IsClientPeer())
                {
                    var nextTier = GetNextRecruitTier();
                    int price = ModConfig.GetRecruitmentCost(nextTier);
                    // Example: Street was pending and has just been hired, so nextTier is Madam
                    // and changedTier is true. Add returns true the first time, so the Madam offer
                    // SMS goes out once. Later calls with Madam still pending skip the SMS and
                    // only re-attach the buttons.
                    bool changedTier = !_pendingRecruitTier.HasValue || _pendingRecruitTier.Value != nextTier;
                    if (changedTier)
                    {
                        if (_offerSentTiers.Add(nextTier))
                        {
                            // Tiers that left permanently get the re-hire
                            // wording; fresh hires use the standard offer.
                            bool reHire = false;
                            // An exception here is treated as the tier not having left.
                            try { reHire = bigpimpin.Brothel.EscortStockManager.HasLeftPermanently("MidnightSuites", nextTier); }
                            catch { }
                            SendPimpMessage(conversation, reHire
                                ? EscortReminderTexts.ReHireOffer(nextTier, price)
                                : BuildRecruitOfferText(nextTier, price));
                        }
                        _pendingRecruitTier = nextTier;
                        // The yes text embeds the price, so it is rebuilt on every tier change;
                        // the removal sweep later needs the exact same text to find the button.
                        _pendingRecruitButtonText = BigPimpMessaging.BuildRecruitYesButtonText(nextTier, price);
                    }

                    RegisterSimpleButton(conversation, _pendingRecruitButtonText, ref _recruitYesAction, ref _il2cppRecruitYesAction, HandleRecruitYes);
                    RegisterSimpleButton(conversation, BtnRecruitNo, ref _recruitNoAction, ref _il2cppRecruitNoAction, HandleRecruitNo);
                }

                if (BigPimpinIntro.IsActivated())
                {
                    RegisterSimpleButton(conversation, BtnStatus, ref _statusAction, ref _il2cppStatusAction, HandleStatus);
                    RegisterSimpleButton(conversation, BtnBlackmail, ref _blackmailListAction, ref _il2cppBlackmailListAction, HandleBlackmailList);
                }

                if (_hasPendingOffer)
                {
                    RegisterOfferButton(conversation, "No", ref _noAction, ref _il2cppNoAction, HandleNo);
                }
                else
                {
                    // With no pending offer, any leftover "No" button is removed.
                    RemoveRecruitmentSendables(conversation, "No");
                }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] RegisterRecruitmentButtons: " + ex.Message);
            }
        }

        /// <summary>
        /// Same behaviour as RegisterOfferButton: one button per text, and the handler is wired
        /// only if the sendable was created.
        /// </summary>
        private static void RegisterSimpleButton(MSGConversation conversation, string text, ref Action actionStore, ref Action il2cppActionStore, Action handler)
        {
            if (HasSendable(conversation, text)) return;
            actionStore = handler;
            var sendable = TryCreateSendableMessage(conversation, text, text);
            if (sendable == null) return;
            il2cppActionStore = actionStore;
            sendable.onSent = il2cppActionStore;
        }

        /// <summary>
        /// Offer SMS text per tier, with the price formatted with group separators; any other tier
        /// value gets the generic wording.
        /// </summary>
        private static string BuildRecruitOfferText(EscortTier tier, int price)
        {
            switch (tier)
            {
                case EscortTier.Street:
                    return $"Aight, time to get you started. I got a Street hoe ready to grind — corners, quick turns, low overhead. " +
                        $"She'll run you ${price:N0} cash up front. You in?";
                case EscortTier.Madam:
                    return $"Step up time. The Madam tier is for clients with taste — sassier game, better cash per date. " +
                        $"She's ${price:N0} to bring on. You wanna add her to the roster?";
                case EscortTier.Executive:
                    return $"Big league now. Executive hoe works the suits — polished, professional, premium prices. " +
                        $"Recruitment runs ${price:N0}. You in for it?";
                case EscortTier.Presidential:
                    return $"Top of the food chain. Presidential is who the mayor and the heavy hitters book. " +
                        $"She don't come cheap — ${price:N0} to lock her in. Last tier i can offer ma man. You ready?";
                default:
                    return $"I got a new hoe for the roster. ${price:N0} to bring her on. You in?";
            }
        }

        /// <summary>
        /// Host-only purchase of the pending tier. Without a pending tier it just rebuilds the
        /// buttons. A blocked tier gets a reason, and the pending state is cleared and rebuilt.
        /// Otherwise it checks and charges the cash, unlocks and saves the tier, then rebuilds so
        /// the next tier is offered. The buttons stay when cash is short or the charge fails, so
        /// the player can tap again.
        /// </summary>
        private static void HandleRecruitYes()
        {
            try
            {
                if (IsClientPeer()) return;
                var conv = ResolveConversation();
                if (conv == null) return;

                if (!_pendingRecruitTier.HasValue)
                {
                    RegisterRecruitmentButtons(conv);
                    return;
                }

                var tier = _pendingRecruitTier.Value;
                if (!NPC.EscortDealerUnlocks.CanUnlock(tier))
                {
                    string block = NPC.EscortDealerUnlocks.GetUnlockBlockReason(tier);
                    string reason = !string.IsNullOrEmpty(block)
                        ? $"Hold up — you gotta reach {block} status first. Keep them dates comin'."
                        : "Hold up — that tier ain't on the table yet. Work the previous one first.";
                    SendPimpMessage(conv, reason);
                    _pendingRecruitTier = null;
                    _pendingRecruitButtonText = null;
                    RemoveRecruitTierButtons(conv);
                    RegisterRecruitmentButtons(conv);
                    return;
                }

                int price = ModConfig.GetRecruitmentCost(tier);
                // Example: a price of 5,000 with 3,200 on hand sends the shortfall text with both
                // amounts and leaves the offer in place.
                int cash = ClientSystem.GetCash();
                if (cash < price)
                {
                    SendPimpMessage(conv, $"You ain't got the ${price:N0} on you. Come back when you do. (${cash:N0} cash on hand.)");
                    return;
                }
                if (!ClientSystem.RemoveCash(price))
                {
                    SendPimpMessage(conv, "Money didn't go through. Try again.");
                    return;
                }

                // The buttons are removed while _pendingRecruitButtonText still holds the old
                // text, because the sweep reads it.
                RemoveRecruitTierButtons(conv);
                SendPimpMessage(conv, "Done. " + Brothel.EscortTierHelper.GetDisplayName(tier) + " hoe is yours. She'll hit you up.");
                NPC.EscortDealerUnlocks.UnlockAndSave(tier);

                _pendingRecruitTier = null;
                _pendingRecruitButtonText = null;

                RegisterRecruitmentButtons(conv);
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleRecruitYes: " + ex.Message);
            }
        }

        /// <summary>
        /// Declines the current offer by removing its buttons and clearing the pending tier. The
        /// tier stays in _offerSentTiers, so the next rebuild re-attaches Yes/No for it without
        /// resending the offer SMS.
        /// </summary>
        private static void HandleRecruitNo()
        {
            try
            {
                var conv = ResolveConversation();
                if (conv == null) return;
                RemoveRecruitTierButtons(conv);
                SendPimpMessage(conv, "Aight, your call. Hit me up when you're ready to expand the roster.");
                _pendingRecruitTier = null;
                _pendingRecruitButtonText = null;
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleRecruitNo: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears all pending-offer state; the reply is sent only if an offer was actually pending.
        /// </summary>
        private static void HandleNo()
        {
            try
            {
                bool hadOffer = _hasPendingOffer;
                ClearPendingOffer();
                if (hadOffer) SendPimpMessage(ResolveConversation(), "Aight. Walk away then.");
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleNo: " + ex.Message);
            }
        }

        /// <summary>
        /// Wipes a tier from the "already offered" set so the next recruitment
        /// pass re-sends the offer for it.
        /// </summary>
        public static void NotifyTierLeftReoffer(EscortTier tier)
            => NotifyTierLeftReoffer(tier, false);

        /// <summary>
        /// Variant that optionally sends a re-hire offer SMS right after
        /// wiping the offered set.
        /// </summary>
        public static void NotifyTierLeftReoffer(EscortTier tier, bool announceOffer)
        {
            try
            {
                // Clearing the pending tier makes RegisterRecruitmentButtons treat the next tier
                // as changed.
                _offerSentTiers.Remove(tier);
                _pendingRecruitTier = null;
                _pendingRecruitButtonText = null;

                // When announcing, the tier is added back after the SMS, so the rebuild below
                // doesn't send a second offer for the same tier.
                if (announceOffer && !IsClientPeer())
                {
                    try
                    {
                        int price = ModConfig.GetRecruitmentCost(tier);
                        SendPimpMessageExternal(EscortReminderTexts.ReHireOffer(tier, price));
                        _offerSentTiers.Add(tier);
                    }
                    catch { }
                }

                try
                {
                    // Rebuilding here re-attaches the offer buttons right away.
                    var conv = ResolveConversation();
                    if (conv != null) RegisterRecruitmentButtons(conv);
                }
                catch { }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[bigpimpin] NotifyTierLeftReoffer: " + ex.Message);
            }
        }

        // First tier in the ladder (Street -> Madam -> Executive ->
        // Presidential) that hasn't been hired yet. Falls back to Presidential;
        // callers check AreAllUnlocked() first.
        private static EscortTier GetNextRecruitTier()
        {
            // Example: with Street and Madam unlocked but not Executive, this returns Executive.
            if (!NPC.EscortDealerUnlocks.IsUnlocked(EscortTier.Street)) return EscortTier.Street;
            if (!NPC.EscortDealerUnlocks.IsUnlocked(EscortTier.Madam)) return EscortTier.Madam;
            if (!NPC.EscortDealerUnlocks.IsUnlocked(EscortTier.Executive)) return EscortTier.Executive;
            return EscortTier.Presidential;
        }

        private static string BuildRecruitYesButtonText(EscortTier tier, int price)
            => $"Yeah I'm down for ${price:N0}";

        /// <summary>
        /// Collects the texts to sweep: the pending yes text, the No text, and the yes text at each
        /// tier's current price. Duplicate entries are harmless because matching stops at the first
        /// hit.
        /// </summary>
        private static void RemoveRecruitTierButtons(MSGConversation conversation)
        {
            var texts = new List<string>(6);
            if (!string.IsNullOrEmpty(_pendingRecruitButtonText)) texts.Add(_pendingRecruitButtonText);
            texts.Add(BtnRecruitNo);
            // Also sweep the yes-button text of every tier so none linger.
            for (int i = 0; i < _offerTiers.Length; i++)
            {
                int price = ModConfig.GetRecruitmentCost(_offerTiers[i]);
                texts.Add(BuildRecruitYesButtonText(_offerTiers[i], price));
            }
            RemoveRecruitmentSendables(conversation, texts.ToArray());
        }

        /// <summary>
        /// Removes every sendable whose text equals any of the given texts (ordinal), iterating
        /// backwards so indices stay valid. The UI is refreshed only when something was removed. It
        /// receives the full list so matching bubbles are destroyed too. A null conversation or an
        /// empty list does nothing.
        /// </summary>
        private static void RemoveRecruitmentSendables(MSGConversation conversation, params string[] texts)
        {
            if (conversation == null || texts == null || texts.Length == 0) return;
            bool changed = false;
            try
            {
                var sendables = conversation.Sendables;
                if (sendables == null) return;
                for (int i = sendables.Count - 1; i >= 0; i--)
                {
                    var sendable = sendables[i];
                    string text = sendable?.Text;
                    if (string.IsNullOrEmpty(text)) continue;

                    for (int t = 0; t < texts.Length; t++)
                    {
                        if (string.Equals(text, texts[t], StringComparison.Ordinal))
                        {
                            sendables.RemoveAt(i);
                            changed = true;
                            break;
                        }
                    }
                }
            }
            catch { }
            if (changed) RefreshSenderInterface(conversation, texts);
        }

        /// <summary>
        /// Sends the progression report, rebuilds the re-hire buttons, then sends a second SMS
        /// summarising leverage. Example: three items with one active give "1 favor(s) live, 2
        /// held"; no items at all give the hint about which tiers earn leverage.
        /// </summary>
        private static void HandleStatus()
        {
            try
            {
                var conv = ResolveConversation();
                if (conv == null) return;
                SendPimpMessage(conv, PimpProgressionManager.GetStatusReport());
                // Also offer re-hire buttons for tiers that left permanently.
                ClearRehireButtons(conv);
                RegisterRehireButtons(conv);

                // Also summarize the blackmail leverage.
                try
                {
                    var leverage = BlackmailManager.GetUnlockedLeverage();
                    int inactiveCount = 0;
                    int activeCount = 0;
                    if (leverage != null)
                    {
                        for (int i = 0; i < leverage.Count; i++)
                        {
                            if (leverage[i] == null) continue;
                            if (leverage[i].IsActive) activeCount++;
                            else inactiveCount++;
                        }
                    }
                    if (inactiveCount + activeCount > 0)
                    {
                        SendPimpMessage(conv,
                            $"Blackmail: {activeCount} favor(s) live, {inactiveCount} held. Hit '{BtnBlackmail}' to play them one by one.");
                    }
                    else
                    {
                        SendPimpMessage(conv,
                            "No blackmail leverage yet. Date the right clients — Madam works business owners, " +
                            "Executive works cops, Presidential works the mayor/priest/Dan the hardware guy.");
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleStatus: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists all unlocked leverage in one SMS and adds a button for each item still held.
        /// Clients get an explanation instead of buttons.
        /// </summary>
        private static void HandleBlackmailList()
        {
            try
            {
                var conv = ResolveConversation();
                if (conv == null) return;

                // Leverage is held by the host; clients get an explanation
                // instead of buttons.
                if (IsClientPeer())
                {
                    SendPimpMessage(conv,
                        "Leverage runs through the boss — the host holds the dirt and plays the cards for the whole gang.");
                    return;
                }

                var unlocked = BlackmailManager.GetUnlockedLeverage();

                // Wipe previously-rendered leverage buttons so repeated
                // taps don't pile up duplicates.
                ClearLeverageButtons(conv);

                if (unlocked == null || unlocked.Count == 0)
                {
                    SendPimpMessage(conv,
                        "No blackmail leverage yet. Date the right clients — Madam works business owners, " +
                        "Executive works cops, Presidential works the mayor/priest/Dan the hardware guy.");
                    return;
                }

                // One SMS lists everything; one button per held item.
                var sb = new System.Text.StringBuilder("Leverage on the books: ");
                for (int i = 0; i < unlocked.Count; i++)
                {
                    var li = unlocked[i];
                    if (i > 0) sb.Append("; ");
                    sb.Append(li.DisplayName).Append(" (")
                      .Append(li.IsActive ? "ACTIVE" : "held").Append(')');
                }
                SendPimpMessage(conv, sb.ToString());

                // Zero means no new button was added, which is reported as all leverage being
                // live.
                int rendered = RegisterLeverageButtons(conv);
                if (rendered == 0)
                {
                    SendPimpMessage(conv, "All your leverage is already live.");
                }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleBlackmailList: " + ex.Message);
            }
        }

        /// <summary>
        /// Host-only. Adds a "Use leverage: &lt;name&gt;" button for each unlocked item that isn't
        /// active yet and has no button, records its text and handler, and returns how many it
        /// added. Null items, existing buttons and failed creations are skipped and not counted.
        /// </summary>
        private static int RegisterLeverageButtons(MSGConversation conv)
        {
            int rendered = 0;
            try
            {
                // Clients never create sendables.
                if (conv == null || IsClientPeer()) return 0;
                var unlocked = BlackmailManager.GetUnlockedLeverage();
                if (unlocked == null) return 0;
                for (int i = 0; i < unlocked.Count; i++)
                {
                    var info = unlocked[i];
                    if (info == null || info.IsActive) continue;
                    string text = "Use leverage: " + info.DisplayName;
                    if (HasSendable(conv, text)) continue;
                    // Per-iteration copies are bound into the lambda, so each button activates its
                    // own item and removes its own text.
                    var captured = info;
                    var capturedText = text;
                    Action handler = () => HandleActivateLeverage(captured, capturedText);
                    var sendable = TryCreateSendableMessage(conv, text, text);
                    if (sendable == null) continue;
                    sendable.onSent = handler;
                    _leverageActions.Add(handler);
                    _leverageButtonTexts.Add(text);
                    rendered++;
                }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] RegisterLeverageButtons: " + ex.Message);
            }
            return rendered;
        }

        /// <summary>
        /// Activates the item first, then removes only this button and confirms. The save is pushed
        /// even when the conversation is gone. The tracking lists keep the text until the next
        /// ClearLeverageButtons.
        /// </summary>
        private static void HandleActivateLeverage(BlackmailManager.LeverageInfo info, string buttonText)
        {
            try
            {
                BlackmailManager.ActivateLeverage(info);
                var conv = ResolveConversation();
                if (conv != null)
                {
                    RemoveRecruitmentSendables(conv, buttonText);
                    SendPimpMessage(conv,
                        $"Done. {info.DisplayName} leverage is live now: {info.RewardText}.");
                }
                // Persist immediately.
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleActivateLeverage: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the tracked buttons if there are any, then empties both lists even if removal
        /// threw, so old texts never carry over.
        /// </summary>
        private static void ClearLeverageButtons(MSGConversation conv)
        {
            try
            {
                if (conv != null && _leverageButtonTexts.Count > 0)
                    RemoveRecruitmentSendables(conv, _leverageButtonTexts.ToArray());
            }
            catch { }
            _leverageButtonTexts.Clear();
            _leverageActions.Clear();
        }

        /// <summary>
        /// Attaches a "Bring X back" button for every locked tier whose
        /// EscortStockManager.HasLeftPermanently flag is set, at the full
        /// recruitment price.
        /// </summary>
        private static void RegisterRehireButtons(MSGConversation conv)
        {
            // Runs only on the host and only after the intro is activated.
            try
            {
                if (conv == null) return;
                if (IsClientPeer()) return;
                if (!BigPimpinIntro.IsActivated()) return;

                foreach (var tier in _offerTiers)
                {
                    // Already-unlocked tiers are skipped, and a failed HasLeftPermanently check
                    // counts as not having left.
                    if (NPC.EscortDealerUnlocks.IsUnlocked(tier)) continue;

                    bool staged = false;
                    try
                    {
                        staged = bigpimpin.Brothel.EscortStockManager.HasLeftPermanently("MidnightSuites", tier);
                    }
                    catch { }
                    if (!staged) continue;

                    int cost = ModConfig.GetRecruitmentCost(tier);
                    string name = ShowroomEscorts.GetName(tier);
                    // The text carries the name and the price; matching an existing sendable by
                    // this text prevents duplicates.
                    var text = $"Bring {name} back (${cost:N0})";
                    if (HasSendable(conv, text)) continue;

                    var captured = tier;
                    var capturedText = text;
                    Action handler = () => HandleRehireBuy(captured, capturedText);
                    var sendable = TryCreateSendableMessage(conv, text, text);
                    if (sendable == null) continue;
                    sendable.onSent = handler;
                    _rehireActions.Add(handler);
                    _rehireButtonTexts.Add(text);
                }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] RegisterRehireButtons: " + ex.Message);
            }
        }

        /// <summary>
        /// Host-only re-hire of a tier that left. An already-unlocked tier just clears the re-hire
        /// buttons. A blocked tier gets only a reason, and a short or failed payment leaves the
        /// buttons for another try. On success it unlocks and saves the tier, clears the re-hire
        /// buttons, drops any pending recruit offer and rebuilds so the next unhired tier is
        /// offered.
        /// </summary>
        private static void HandleRehireBuy(EscortTier tier, string buttonText)
        {
            try
            {
                if (IsClientPeer()) return;
                var conv = ResolveConversation();
                if (conv == null) return;

                if (NPC.EscortDealerUnlocks.IsUnlocked(tier))
                {
                    ClearRehireButtons(conv);
                    return;
                }

                if (!NPC.EscortDealerUnlocks.CanUnlock(tier))
                {
                    string block = NPC.EscortDealerUnlocks.GetUnlockBlockReason(tier);
                    string reason = !string.IsNullOrEmpty(block)
                        ? $"Hold up — you gotta reach {block} status first. Keep them dates comin'."
                        : "Hold up — that tier ain't on the table yet. Work the previous one first.";
                    SendPimpMessage(conv, reason);
                    return;
                }

                int cost = ModConfig.GetRecruitmentCost(tier);
                int cash = ClientSystem.GetCash();
                if (cash < cost)
                {
                    SendPimpMessage(conv, $"You ain't got the ${cost:N0} on you. Come back when you do. (${cash:N0} cash on hand.)");
                    return;
                }
                if (!ClientSystem.RemoveCash(cost))
                {
                    SendPimpMessage(conv, "Money didn't go through. Try again.");
                    return;
                }

                string name = ShowroomEscorts.GetName(tier);
                SendPimpMessage(conv, $"Deal. {name} is back on your roster — she'll hit you up.");

                NPC.EscortDealerUnlocks.UnlockAndSave(tier);
                ClearRehireButtons(conv);

                // Also clear any pending recruit buttons so the player isn't
                // offered a duplicate for the same tier.
                RemoveRecruitTierButtons(conv);
                _pendingRecruitTier = null;
                _pendingRecruitButtonText = null;
                RegisterRecruitmentButtons(conv);
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleRehireBuy: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the tracked re-hire buttons, then empties both lists even if removal threw.
        /// </summary>
        private static void ClearRehireButtons(MSGConversation conv)
        {
            try
            {
                if (conv != null && _rehireButtonTexts.Count > 0)
                    RemoveRecruitmentSendables(conv, _rehireButtonTexts.ToArray());
            }
            catch { }
            _rehireButtonTexts.Clear();
            _rehireActions.Clear();
        }

        /// <summary>
        /// Sends on the Big Pimp thread; does nothing if that conversation doesn't exist or sending
        /// throws.
        /// </summary>
        public static void SendPimpMessageExternal(string text)
        {
            try
            {
                var conv = ResolveConversation();
                if (conv != null) SendPimpMessage(conv, text);
            }
            catch { }
        }

        /// <summary>
        /// Like SendPimpMessageExternal, but sends through Uncle Nelson's
        /// conversation when it can be found, falling back to the Big Pimp
        /// thread otherwise.
        /// </summary>
        public static void SendUncleNelsonMessageExternal(string text)
        {
            try
            {
                MSGConversation conv = null;

                // Preferred path: NPCManager registry.
                try
                {
                    var npc = ScheduleOne.NPCs.NPCManager.GetNPC("uncle_nelson");
                    conv = npc?.MSGConversation;
                }
                catch { }

                if (conv == null)
                {
                    // Fallback: find the live scene instance.
                    try
                    {
                        var nelson = UnityEngine.Object.FindObjectOfType<ScheduleOne.NPCs.CharacterClasses.UncleNelson>();
                        conv = nelson?.MSGConversation;
                    }
                    catch { }
                }

                if (conv != null)
                {
                    // Uses the same incoming-message sender as Big Pimp, so the line appears from
                    // Nelson in this conversation.
                    SendPimpMessage(conv, text);
                }
                else
                {
                    // Fall through to Big Pimp so the line still reaches
                    // the player.
                    SendPimpMessageExternal(text);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends an SMS from the escort of the given tier. If her conversation
        /// isn't available yet, the message is queued and retried until
        /// PENDING_SMS_TIMEOUT, then sent through the Big Pimp thread.
        /// </summary>
        public static void SendEscortMessageExternal(EscortTier tier, string text)
        {
            try
            {
                // Sent at once when the conversation resolves, which also renames it. Otherwise
                // the SMS is queued with a deadline PENDING_SMS_TIMEOUT seconds of real time
                // ahead.
                var conv = ResolveEscortConversation(tier);
                if (conv != null)
                {
                    SendPimpMessage(conv, text);
                    return;
                }

                _pendingEscortSms.Add(new PendingEscortSms
                {
                    Tier = tier,
                    Text = text,
                    Deadline = Time.realtimeSinceStartup + PENDING_SMS_TIMEOUT,
                });
            }
            catch { }
        }

        /// <summary>
        /// Walks the queue at most once per second of real time. Each entry is sent when its
        /// conversation resolves, or forwarded to Big Pimp with an "escorts: " prefix once its
        /// deadline has passed; otherwise it stays queued. Example: queued at 100 s with a deadline
        /// of 160 s. If the conversation appears at 130.5 s, the entry goes out on the first pass
        /// after that; otherwise the first pass after 160 s forwards it.
        /// </summary>
        private static void TickPendingEscortSms()
        {
            if (_pendingEscortSms.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            if (now < _pendingSmsRetryAt) return;
            _pendingSmsRetryAt = now + PENDING_SMS_RETRY_INTERVAL;

            for (int i = 0; i < _pendingEscortSms.Count; i++)
            {
                var p = _pendingEscortSms[i];
                MSGConversation conv = null;
                try { conv = ResolveEscortConversation(p.Tier); }
                catch { }

                if (conv != null)
                {
                    try { SendPimpMessage(conv, p.Text); }
                    catch { }
                    // Stepping i back keeps the loop on the item that has shifted into this index.
                    _pendingEscortSms.RemoveAt(i);
                    i--;
                }
                else if (now > p.Deadline)
                {
                    // Give up: fall back to the Big Pimp thread so the SMS is
                    // never lost entirely.
                    try { SendPimpMessageExternal("escorts: " + p.Text); }
                    catch { }
                    _pendingEscortSms.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Finds the escort slot with this tier at MidnightSuites and returns
        /// its NPC's MSGConversation, trying the NPC registry as a fallback.
        /// </summary>
        private static MSGConversation ResolveEscortConversation(EscortTier tier)
        {
            try
            {
                var all = NPC.EscortNPCRegistry.AllSlots;
                if (all == null) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    var slot = all[i];
                    // Only slots whose initial tier matches and whose location is MidnightSuites,
                    // ignoring case, are considered; the first slot with a reachable conversation
                    // wins.
                    if (slot == null || slot.InitialTier != tier) continue;
                    if (!string.Equals(slot.LocationId, "MidnightSuites",
                            StringComparison.OrdinalIgnoreCase)) continue;

                    var npc = slot.gameObject?.GetComponent<ScheduleOne.NPCs.NPC>();
                    if (npc?.MSGConversation != null)
                    {
                        // Each successful resolve also re-applies the canonical name, category and
                        // badge.
                        ApplyEscortConversationName(npc.MSGConversation, tier);
                        return npc.MSGConversation;
                    }
                    // Registry fallback.
                    try
                    {
                        var reg = ScheduleOne.NPCs.NPCManager.GetNPC(slot.Id);
                        if (reg?.MSGConversation != null)
                        {
                            ApplyEscortConversationName(reg.MSGConversation, tier);
                            return reg.MSGConversation;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Sets the contact name to the tier's canonical first name, plus the last name when there
        /// is one. It files the conversation under Dealer unless it is already there, then badges
        /// it and refreshes the preview. A blank name stops it before anything changes.
        /// </summary>
        private static void ApplyEscortConversationName(MSGConversation conversation, EscortTier tier)
        {
            try
            {
                if (conversation == null) return;
                var canon = Brothel.EscortManager.GetCanonicalNameForTier(tier);
                string first = canon.Item1;
                string last = canon.Item2;
                string fullName = string.IsNullOrWhiteSpace(last)
                    ? first
                    : first + " " + last;
                if (string.IsNullOrWhiteSpace(fullName)) return;

                conversation.contactName = fullName;

                try
                {
                    bool hasHooker = false;
                    var categories = conversation.Categories;
                    if (categories != null)
                    {
                        for (int i = 0; i < categories.Count; i++)
                            if (categories[i] == ScheduleOne.Messaging.EConversationCategory.Dealer)
                            {
                                hasHooker = true;
                                break;
                            }
                    }
                    // The conversation is given a list holding only Dealer.
                    if (!hasHooker)
                        conversation.SetCategories(new List<ScheduleOne.Messaging.EConversationCategory>
                        {
                            ScheduleOne.Messaging.EConversationCategory.Dealer,
                        });
                }
                catch { }

                ApplyHookerBadge(conversation);
                conversation.RefreshPreviewText();
            }
            catch { }
        }

        // Relabel the conversation-list entry's category letter ("C", "D"
        // or "S") with an "H" badge and tint its frame.
        private static void ApplyHookerBadge(MSGConversation conversation)
        {
            try
            {
                var entry = conversation?.entry;
                if (entry == null) return;
                var texts = entry.GetComponentsInChildren<UnityEngine.UI.Text>(true);
                if (texts == null) return;
                for (int i = 0; i < texts.Length; i++)
                {
                    var t = texts[i];
                    if (t == null) continue;
                    // The text is trimmed before comparing, and only the first matching label is
                    // changed; its parent's Image, if any, is tinted with a fixed color.
                    string cur = t.text != null ? t.text.Trim() : "";
                    if (cur == "C" || cur == "D" || cur == "S")
                    {
                        t.text = "H";
                        try
                        {
                            var frame = t.transform.parent != null
                                ? t.transform.parent.GetComponent<UnityEngine.UI.Image>()
                                : null;
                            if (frame != null) frame.color = new UnityEngine.Color(0.85f, 0.25f, 0.55f);
                        }
                        catch { }
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds an incoming message (sender Other) to any conversation; the Nelson and escort texts
        /// also go through it. A notification is requested only while the phone is closed. The
        /// other Message and SendMessage arguments are fixed values passed as they stand.
        /// </summary>
        private static void SendPimpMessage(MSGConversation conversation, string text)
        {
            if (conversation == null) return;
            try
            {
                var message = new ScheduleOne.Messaging.Message(
                    text,
                    ScheduleOne.Messaging.Message.ESenderType.Other,
                    false,
                    -1
                );
                bool notify = !IsPhoneOpen();
                conversation.SendMessage(message, notify, false);
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] SendMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// Infers the furthest intro stage from incoming messages by their opening words. It starts
        /// at AwaitSignUp and only moves forward by enum order. Example: a history holding the
        /// welcome and then "Good shit. Buy when you got the…" yields AwaitBuy. An empty history or
        /// an exception yields AwaitSignUp.
        /// </summary>
        internal static BigPimpinIntro.Stage ResolveStageFromHistory(MSGConversation conv)
        {
            var current = BigPimpinIntro.Stage.AwaitSignUp;
            try
            {
                if (conv == null) return current;
                var history = conv.messageHistory;
                if (history == null || history.Count == 0) return current;

                var inferred = current;

                for (int i = 0; i < history.Count; i++)
                {
                    var msg = history[i];
                    if (msg == null) continue;
                    if (msg.sender != ScheduleOne.Messaging.Message.ESenderType.Other) continue;
                    var txt = msg.text;
                    if (string.IsNullOrEmpty(txt)) continue;

                    var step = inferred;

                    if (txt.StartsWith("Good shit. Buy when you got the", StringComparison.Ordinal))
                        step = BigPimpinIntro.Stage.AwaitBuy;
                    else if (txt.StartsWith("Aight, I got a clean", StringComparison.Ordinal))
                        step = BigPimpinIntro.Stage.AwaitTakeIt;
                    else if (txt.StartsWith("Nelson gave me your number.", StringComparison.Ordinal))
                        step = BigPimpinIntro.Stage.AwaitSignUp;

                    if (step > inferred) inferred = step;
                }

                return inferred;
            }
            catch
            {
                return current;
            }
        }

        /// <summary>
        /// First removes the buttons of other stages, then adds only the current stage's button;
        /// nothing is added once the intro is completed, and AwaitFirstHandover has no button.
        /// </summary>
        private static void RegisterIntroButtons(MSGConversation conversation)
        {
            CleanupIntroButtonsForCurrentStage(conversation);

            if (BigPimpinIntro.IntroCompleted || BigPimpinIntro.CurrentStage == BigPimpinIntro.Stage.Completed) return;
            switch (BigPimpinIntro.CurrentStage)
            {
                case BigPimpinIntro.Stage.AwaitSignUp:
                    RegisterIntroButton(conversation, IntroBtnSignUp, ref _introSignUpAction, ref _il2cppIntroSignUpAction, HandleIntroSignUp);
                    break;
                case BigPimpinIntro.Stage.AwaitTakeIt:
                    RegisterIntroButton(conversation, IntroBtnTakeIt, ref _introTakeItAction, ref _il2cppIntroTakeItAction, HandleIntroTakeIt);
                    break;
                case BigPimpinIntro.Stage.AwaitBuy:
                    RegisterIntroButton(conversation, IntroBtnBuy, ref _introBuyAction, ref _il2cppIntroBuyAction, HandleIntroBuy);
                    break;
            }
        }

        /// <summary>
        /// Same behaviour as RegisterOfferButton, used for the intro buttons.
        /// </summary>
        private static void RegisterIntroButton(MSGConversation conversation, string text, ref Action actionStore, ref Action il2cppActionStore, Action handler)
        {
            if (HasSendable(conversation, text)) return;
            actionStore = handler;
            var sendable = TryCreateSendableMessage(conversation, text, text);
            if (sendable == null) return;
            il2cppActionStore = actionStore;
            sendable.onSent = il2cppActionStore;
        }

        /// <summary>
        /// Leaves only the current stage's button; AwaitFirstHandover and Completed remove all
        /// three.
        /// </summary>
        private static void CleanupIntroButtonsForCurrentStage(MSGConversation conversation)
        {
            if (conversation == null) return;
            switch (BigPimpinIntro.CurrentStage)
            {
                case BigPimpinIntro.Stage.AwaitSignUp:
                    RemoveIntroSendables(conversation, IntroBtnTakeIt, IntroBtnBuy);
                    break;
                case BigPimpinIntro.Stage.AwaitTakeIt:
                    RemoveIntroSendables(conversation, IntroBtnSignUp, IntroBtnBuy);
                    break;
                case BigPimpinIntro.Stage.AwaitBuy:
                    RemoveIntroSendables(conversation, IntroBtnSignUp, IntroBtnTakeIt);
                    break;
                case BigPimpinIntro.Stage.AwaitFirstHandover:
                case BigPimpinIntro.Stage.Completed:
                    RemoveIntroSendables(conversation, IntroBtnSignUp, IntroBtnTakeIt, IntroBtnBuy);
                    break;
            }
        }

        /// <summary>
        /// Same removal and refresh as RemoveRecruitmentSendables, applied to intro button texts.
        /// </summary>
        private static void RemoveIntroSendables(MSGConversation conversation, params string[] texts)
        {
            if (conversation == null || texts == null || texts.Length == 0) return;
            bool changed = false;
            try
            {
                var sendables = conversation.Sendables;
                if (sendables == null) return;
                for (int i = sendables.Count - 1; i >= 0; i--)
                {
                    var sendable = sendables[i];
                    string text = sendable?.Text;
                    if (string.IsNullOrEmpty(text)) continue;

                    for (int t = 0; t < texts.Length; t++)
                    {
                        if (string.Equals(text, texts[t], StringComparison.Ordinal))
                        {
                            sendables.RemoveAt(i);
                            changed = true;
                            break;
                        }
                    }
                }
            }
            catch { }
            if (!changed) return;
            RefreshSenderInterface(conversation, texts);
        }

        /// <summary>
        /// Brings the on-screen reply area in line with the trimmed list. It clears responses,
        /// destroys the response UI and the bubbles for the removed texts, and asks the sender
        /// interface to rebuild. If the sender interface's object is active, it is toggled off and
        /// on, so Unity runs OnDisable and OnEnable on it.
        /// </summary>
        private static void RefreshSenderInterface(MSGConversation conversation, params string[] removedTexts)
        {
            try { conversation?.ClearResponses(false); } catch { }
            HardClearResponseUi(conversation);
            HardRemoveSenderBubbles(conversation, removedTexts);
            try
            {
                if (conversation == null) return;
                conversation.senderInterface?.UpdateSendables();
            }
            catch { }
            try
            {
                var go = conversation != null ? conversation.senderInterface?.gameObject : null;
                if (go != null && go.activeSelf)
                {
                    go.SetActive(false);
                    go.SetActive(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Hides the response container, destroys every tracked response rect and every child of
        /// the container, and clears the tracking lists. Unity's Destroy completes at the end of
        /// the frame, so the objects disappear after this call returns.
        /// </summary>
        private static void HardClearResponseUi(MSGConversation conversation)
        {
            if (conversation == null) return;
            try { conversation.SetResponseContainerVisible(false); } catch { }

            try
            {
                var rects = conversation.responseRects;
                if (rects != null)
                {
                    for (int i = rects.Count - 1; i >= 0; i--)
                    {
                        var rect = rects[i];
                        if (rect != null && rect.gameObject != null)
                            UnityEngine.Object.Destroy(rect.gameObject);
                    }
                    rects.Clear();
                }
            }
            catch { }

            try { conversation.currentResponses?.Clear(); } catch { }

            try
            {
                var container = conversation.responseContainer;
                if (container != null)
                {
                    for (int i = container.childCount - 1; i >= 0; i--)
                    {
                        var child = container.GetChild(i);
                        if (child != null && child.gameObject != null)
                            UnityEngine.Object.Destroy(child.gameObject);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Iterating backwards, this drops null bubbles. A bubble whose text exactly matches a
        /// removed text is taken out of the map, destroyed and dropped from the list. The
        /// selectable list is cleared entirely afterwards.
        /// </summary>
        private static void HardRemoveSenderBubbles(MSGConversation conversation, params string[] removedTexts)
        {
            var senderInterface = conversation?.senderInterface;
            if (senderInterface == null) return;

            try
            {
                var bubbles = senderInterface.sendableBubbles;
                if (bubbles != null)
                {
                    for (int i = bubbles.Count - 1; i >= 0; i--)
                    {
                        var bubble = bubbles[i];
                        if (bubble == null)
                        {
                            bubbles.RemoveAt(i);
                            continue;
                        }

                        string text = null;
                        try { text = bubble.text; } catch { }
                        if (!ShouldRemoveSenderBubble(text, removedTexts)) continue;

                        try { senderInterface.sendableMap?.Remove(bubble); } catch { }
                        try { if (bubble.gameObject != null) UnityEngine.Object.Destroy(bubble.gameObject); } catch { }
                        bubbles.RemoveAt(i);
                    }
                }
            }
            catch { }

            try { senderInterface.bubbleUISelectables?.Clear(); } catch { }
        }

        /// <summary>
        /// Blank bubble text never matches; the comparison is ordinal.
        /// </summary>
        private static bool ShouldRemoveSenderBubble(string text, string[] removedTexts)
        {
            if (string.IsNullOrWhiteSpace(text) || removedTexts == null) return false;
            for (int i = 0; i < removedTexts.Length; i++)
            {
                if (string.Equals(text, removedTexts[i], StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// True if this process is a client peer (not the host). Clients never
        /// create sendables or run the purchase handlers.
        /// </summary>
        private static bool IsClientPeer()
        {
            try
            {
                // Either signal makes this a client; an exception reads as host (false).
                if (Net.ModNet.IsClientPeer) return true;
                if (!NetworkHelper.IsHost) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Host-only. Outside AwaitSignUp it only tidies the buttons. Otherwise it completes the
        /// quest's read and reply entries if still open, records both intro steps, jumps straight
        /// to AwaitBuy, swaps the buttons and sends the buy prompt. That prompt is one of the
        /// prefixes ResolveStageFromHistory reads.
        /// </summary>
        private static void HandleIntroSignUp()
        {
            try
            {
                if (IsClientPeer()) return;
                var conv = ResolveConversation();
                if (conv == null) return;
                if (BigPimpinIntro.CurrentStage != BigPimpinIntro.Stage.AwaitSignUp)
                {
                    CleanupIntroButtonsForCurrentStage(conv);
                    return;
                }

                try
                {
                    var impl = S1API.Quests.QuestManager.GetQuestByGuid("bigpimpin.intro") as bigpimpin.Quests.BigPimpIntroQuest;
                    if (impl?.EntryRead != null && impl.EntryRead.State != S1API.Quests.Constants.QuestState.Completed)
                        impl.EntryRead.Complete();
                }
                catch { }
                BigPimpinIntro.CompleteReadStep();

                try
                {
                    var impl = S1API.Quests.QuestManager.GetQuestByGuid("bigpimpin.intro") as bigpimpin.Quests.BigPimpIntroQuest;
                    if (impl?.EntryReply != null && impl.EntryReply.State != S1API.Quests.Constants.QuestState.Completed)
                        impl.EntryReply.Complete();
                }
                catch { }
                BigPimpinIntro.CompleteReplyStep();

                BigPimpinIntro.CurrentStage = BigPimpinIntro.Stage.AwaitBuy;
                RemoveIntroSendables(conv, IntroBtnSignUp, IntroBtnTakeIt, IntroBtnBuy);
                SendPimpMessage(conv,
                    "Good shit. Buy when you got the " + FormatBrothelPrice() + " on you and the spot is yours.");
                RegisterIntroButton(conv, IntroBtnBuy, ref _introBuyAction, ref _il2cppIntroBuyAction, HandleIntroBuy);
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleIntroSignUp: " + ex.Message);
            }
        }

        /// <summary>
        /// Same as sign-up but starting from the AwaitTakeIt stage, completing only the reply entry
        /// and step.
        /// </summary>
        private static void HandleIntroTakeIt()
        {
            try
            {
                if (IsClientPeer()) return;
                var conv = ResolveConversation();
                if (conv == null) return;
                if (BigPimpinIntro.CurrentStage != BigPimpinIntro.Stage.AwaitTakeIt)
                {
                    CleanupIntroButtonsForCurrentStage(conv);
                    return;
                }

                try
                {
                    var impl = S1API.Quests.QuestManager.GetQuestByGuid("bigpimpin.intro") as bigpimpin.Quests.BigPimpIntroQuest;
                    if (impl?.EntryReply != null && impl.EntryReply.State != S1API.Quests.Constants.QuestState.Completed)
                        impl.EntryReply.Complete();
                }
                catch { }
                BigPimpinIntro.CompleteReplyStep();

                BigPimpinIntro.CurrentStage = BigPimpinIntro.Stage.AwaitBuy;
                RemoveIntroSendables(conv, IntroBtnSignUp, IntroBtnTakeIt);
                SendPimpMessage(conv,
                    "Good shit. Buy when you got the " + FormatBrothelPrice() + " on you and the spot is yours.");
                RegisterIntroButton(conv, IntroBtnBuy, ref _introBuyAction, ref _il2cppIntroBuyAction, HandleIntroBuy);
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleIntroTakeIt: " + ex.Message);
            }
        }

        /// <summary>
        /// Host-only brothel purchase. It guards against charging twice and requires AwaitBuy, then
        /// checks and takes the cash. It then activates, registers products and schedules a refresh
        /// for the next frame, removes the intro buttons, and builds the recruitment buttons.
        /// </summary>
        private static void HandleIntroBuy()
        {
            try
            {
                if (IsClientPeer()) return;
                var conv = ResolveConversation();
                if (conv == null) return;

                // Idempotency check: if the intro is already completed, just
                // clean up the button and return without charging again.
                if (BigPimpinIntro.IntroCompleted || BigPimpinIntro.CurrentStage == BigPimpinIntro.Stage.Completed)
                {
                    RemoveIntroSendables(conv, IntroBtnBuy);
                    RegisterRecruitmentButtons(conv);
                    return;
                }

                if (BigPimpinIntro.CurrentStage != BigPimpinIntro.Stage.AwaitBuy)
                {
                    CleanupIntroButtonsForCurrentStage(conv);
                    return;
                }

                // Example: a price of 25,000 with 10,000 on hand sends the shortfall text and
                // keeps the Buy button attached.
                int cash = ClientSystem.GetCash();
                if (cash < IntroBrothelPrice)
                {
                    SendPimpMessage(conv,
                        "You ain't got the " + FormatBrothelPrice() + " on you. Come back when you do. ($" + cash.ToString("N0") + " cash on hand.)");
                    return;
                }
                if (!ClientSystem.RemoveCash(IntroBrothelPrice))
                {
                    SendPimpMessage(conv, "Money didn't go through. Try again.");
                    return;
                }

                BigPimpinIntro.CompleteQuestAndActivate();
                bigpimpin.Products.EscortProductRegistry.RegisterAll();
                // The product manager refresh runs one frame after RegisterAll, through
                // RefreshNextFrame.
                MelonLoader.MelonCoroutines.Start(RefreshNextFrame());
                RemoveIntroSendables(conv, IntroBtnSignUp, IntroBtnTakeIt, IntroBtnBuy);
                SendPimpMessage(conv,
                    "Good shit. Go check it out the location. I'll be standing inside when you get there.");
                // Recruitment buttons are built right after the purchase, within the same call.
                RegisterRecruitmentButtons(conv);
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Error("[bigpimpin] HandleIntroBuy: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Sendable creation
        // ------------------------------------------------------------------
        private static ScheduleOne.Messaging.SendableMessage TryCreateSendableMessage(
            MSGConversation conversation, string text, string context)
        {
            // Returns null without a sender interface or when creation throws; every caller treats
            // null as the button not being attached this time.
            if (conversation == null || conversation.senderInterface == null)
                return null;

            try
            {
                return conversation.CreateSendableMessage(text);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Coroutine: yield return null resumes on the next frame, then the product manager refresh
        /// is requested.
        /// </summary>
        private static System.Collections.IEnumerator RefreshNextFrame()
        {
            yield return null;
            bigpimpin.Products.EscortProductRegistry.RequestProductManagerRefresh();
        }
    }
}
