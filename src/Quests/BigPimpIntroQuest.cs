namespace bigpimpin.Quests;

using System;
using HarmonyLib;
using ScheduleOne.UI.Compass;
using MelonLoader;
using UnityEngine;
using S1API.Quests;
using S1API.Quests.Identifiers;
using S1API.Utils;
using System.Reflection;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.World;
using System.Collections;

/// <summary>
/// Names the quest identifier, using the same string as Title.
/// </summary>
[QuestName("Big Pimp's Offer")]
internal sealed class BigPimpIntroQuestId : IQuestIdentifier { }

internal sealed class BigPimpIntroQuest : S1API.Quests.Quest
{
    protected override string Title => "Big Pimp's Offer";
    protected override string Description => "Some weird looking - tiny - pimp called \"Big Pimp\" hit you up. Hear him out and see what the deal is.";

    //Quest Accepted Automatically when quest is started
    protected override bool AutoBegin => true;

    // External icon, loaded from embedded resource at property access.
    private static Sprite? _cachedIcon;
    /// <summary>
    /// Loaded on first access and cached after that.
    /// </summary>
    protected override Sprite? QuestIcon => GetCachedIcon();

    /// <summary>
    /// Real-time seconds between meeting-position re-asserts in TickMarkerSuppression.
    /// </summary>
    private const float POI_REAPPLY_INTERVAL_SEC = 2f;
    /// <summary>
    /// Squared distance. 0.25 means positions up to 0.5 units apart count as matching.
    /// </summary>
    private const float SCAN_POSITION_MATCH_SQR = 0.25f;
    /// <summary>
    /// Frames after RefreshMapPois during which the compass element is hidden again.
    /// </summary>
    private const int POST_WAKEUP_HIDE_FRAMES = 12;

    private float _lastPoiReapplyTime;
    private bool _postQuestPoiCleared;

    /// <summary>
    /// Reflection on a non-public field of S1API's QuestEntry. Null if the field is absent, which
    /// the callers handle.
    /// </summary>
    private static readonly FieldInfo _s1QuestEntryField =
        typeof(QuestEntry).GetField("S1QuestEntry", BindingFlags.Instance | BindingFlags.NonPublic);

    // Quest entries

    // Uncle Nelson quest entries

    public QuestEntry EntryNelsonCall { get; private set; }
    public QuestEntry EntryMeetBigPimp { get; private set; }
    public QuestEntry EntryRead { get; private set; }
    public QuestEntry EntryReply { get; private set; }
    public QuestEntry EntryBuy { get; private set; }


    // pimpin quest reminder (final entry)
    public QuestEntry EntryFinalStep { get; private set; }
    /// <summary>
    /// Same object as EntryFinalStep, not a separate entry.
    /// </summary>
    public QuestEntry EntryFirstHandover => EntryFinalStep;   // legacy alias for existing save/data paths

    // Entries are added in a specific startup order.

    public BigPimpIntroQuest()
    {
        // Nelson call then meet Big Pimp
        EntryNelsonCall = AddEntry(
       "Answer Uncle Nelson's payphone call");

        // Entries are added in constructor order, from the payphone call to the final step.
        EntryMeetBigPimp = AddEntry(
       "Go to the meeting behind Midnight Suites");

        EntryRead = AddEntry(
       "Read Big Pimp's message");

        EntryReply = AddEntry(
       "Reply to Big Pimp");

        EntryBuy = AddEntry(
       "Buy the brothel");

        // pimpin quest reminder
        EntryFinalStep = AddEntry(
        "Buy Street, Madam, Executive, then Presidential for Midnight Suites & keep the DeadDrop (or talk to an Escort) supplied with coke baggies. Upgrade your pimp status to buy more hoes.");

        // Clear the vanilla POI markers on all entries.
        SuppressVanillaPoiMarkers();

        // Log when the final step completes.
        EntryFinalStep.OnComplete += OnFinalStepComplete;

        // Mark that the quest instance exists.
        BigPimpinIntro.QuestInstanceCreated = true;
        // QuestInstanceCreated is set just before this, after the entries, the suppression and the
        // completion handler are in place.
        MelonLoader.MelonLogger.Msg("[bigpimpin] BigPimpIntroQuest constructed.");
    }

    /// <summary>
    /// Kept as a hook for callers; the vanilla marker is never shown
    /// (see SuppressVanillaPoiMarkers).
    /// </summary>
    public void EnsureBigPimpPoi() => SuppressVanillaPoiMarkers();

    /// <summary>
    /// Clears the vanilla quest-entry POIs. ClearPOI() can be re-asserted
    /// late by the game until the quest completes, so callers re-run this while active.
    /// </summary>
    public void SuppressVanillaPoiMarkers() => SuppressVanillaPoiMarkersExcept(keep: null);

    /// <summary>
    /// Syncs map POIs after quest POIs have been evaluated or std map-icon rebuilds wiped the POI UI.
    /// </summary>
    public void RefreshMapPois()
    {
        // A keep entry is spared from clearing. With null, every entry is cleared and the method
        // returns.
        QuestEntry? bigPimpEntry = GetBigPimpMapEntry();
        SuppressVanillaPoiMarkersExcept(keep: bigPimpEntry);
        if (bigPimpEntry == null) return;

        try
        {
            bigPimpEntry.POIPosition = WorldPositions.GetBigPimpMeetingPosition();
            HideVanillaCompassReticle(bigPimpEntry);
            MelonCoroutines.Start(HideVanillaCompassReticleLate(bigPimpEntry));
        }
        catch { }
    }

    /// <summary>
    /// Enforces SuppressVanillaPoiMarkersExcept on a short schedule - ClearPOI is
    /// often re-applied in late Update, leaving Pim on world/quest maps otherwise.
    /// </summary>
    public void TickMarkerSuppression()
    {
        try
        {
            QuestEntry? bigPimpEntry = GetBigPimpMapEntry();
            if (bigPimpEntry == null)
            {
                if (!_postQuestPoiCleared)
                {
                    _postQuestPoiCleared = true;
                    try { SuppressVanillaPoiMarkersExcept(keep: null); } catch { }
                }
                return;
            }

            _postQuestPoiCleared = false;
            HideVanillaCompassReticle(bigPimpEntry);

            // Unscaled time, so pause or time scaling does not stretch the interval.
            float now = Time.unscaledTime;
            if (now - _lastPoiReapplyTime >= POI_REAPPLY_INTERVAL_SEC)
            {
                _lastPoiReapplyTime = now;
                try
                {
                    var expected = WorldPositions.GetBigPimpMeetingPosition();
                    // Example: an offset of 0.5 gives 0.25, which is left as is. An offset of 0.6
                    // gives 0.36, which snaps the POI back.
                    if ((bigPimpEntry.POIPosition - expected).sqrMagnitude > SCAN_POSITION_MATCH_SQR)
                        bigPimpEntry.POIPosition = expected;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Re-suppresses vanilla PIM quest POIs, keeping <paramref name="keep"/> as the sole vanilla POI.
    /// </summary>
    private void SuppressVanillaPoiMarkersExcept(QuestEntry? keep)
    {
        // Compared by identity. Each clear has its own try so one failure does not skip the
        // others.
        try { if (!ReferenceEquals(EntryNelsonCall, keep)) EntryNelsonCall?.ClearPOI(); } catch { }
        try { if (!ReferenceEquals(EntryMeetBigPimp, keep)) EntryMeetBigPimp?.ClearPOI(); } catch { }
        try { if (!ReferenceEquals(EntryRead, keep)) EntryRead?.ClearPOI(); } catch { }
        try { if (!ReferenceEquals(EntryReply, keep)) EntryReply?.ClearPOI(); } catch { }
        try { if (!ReferenceEquals(EntryBuy, keep)) EntryBuy?.ClearPOI(); } catch { }
        try { if (!ReferenceEquals(EntryFinalStep, keep)) EntryFinalStep?.ClearPOI(); } catch { }
    }

    private QuestEntry? GetBigPimpMapEntry()
    {
        // Arrow for meetup suppresses vanilla PIM POIs only — our map marker owns navigation.
        return null;
    }

    private static IEnumerator HideVanillaCompassReticleLate(QuestEntry entry)
    {
        // Yields before each hide, so it covers the 12 frames after the immediate call.
        for (int i = 0; i < POST_WAKEUP_HIDE_FRAMES; i++)
        {
            yield return null;
            HideVanillaCompassReticle(entry);
        }
    }

    /// <summary>
    /// ClearPOI does not hide the leftover compass element, so hide it directly:
    /// element visibility, its rect's game object and its group alpha.
    /// </summary>
    private static void HideVanillaCompassReticle(QuestEntry entry)
    {
        try
        {
            ScheduleOne.Quests.QuestEntry? q = _s1QuestEntryField?.GetValue(entry) as ScheduleOne.Quests.QuestEntry;
            // Casting to object makes these plain reference checks, not any overloaded ==.
            CompassManager.Element? element = (object?)q != null ? q.compassElement : null;
            if ((object?)element == null)
                return;

            element.Visible = false;
            if (element.Rect != null && element.Rect.gameObject != null)
                element.Rect.gameObject.SetActive(false);
            if (element.Group != null)
                element.Group.alpha = 0f;
        }
        catch { }
    }
    // icon helpers

    private static Sprite? GetCachedIcon()
    {
        // Only a successful load is cached. After a failure the load is tried again on the next
        // access.
        if (_cachedIcon != null) return _cachedIcon;

        try
        {
            // Load from embedded resource (icon.png compiled as EmbeddedResource)
            _cachedIcon = ImageUtils.LoadImageFromResource(
                Assembly.GetExecutingAssembly(),
                "bigpimpin.assets.icon.png",
                100f,
                FilterMode.Bilinear);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[bigpimpin] QuestIcon load failed: {ex.Message}");
        }
        return _cachedIcon;
    }

    //Events
    private static void OnFinalStepComplete()
    {
        MelonLogger.Msg("[bigpimpin] BigPimpIntroQuest fully completed.");
    }
}
