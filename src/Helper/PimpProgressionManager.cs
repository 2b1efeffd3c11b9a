using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using bigpimpin.Brothel;
using bigpimpin.Messaging;
using bigpimpin.NPC;
using ScheduleOne.DevUtilities;
using ScheduleOne.UI;
using UnityEngine;

namespace bigpimpin.Helper;

/// <summary>
/// Single source of truth for the player's earned "level" — the pimp's status, derived from
/// completed dates.
///
/// Levels (each level = <see cref="PointsPerLevel"/> date points):
///   0  Playa
///   1  Hustla
///   2  Mack Daddy
///   3  Big Pimp — Uncle Nelson sends word and the original big pimp departs his spot on the map.
///
/// Crossing a threshold shows a screen banner and plays the matching announcer line locally;
/// when the line can't be played the banner plays its own sound instead.
///
/// Co-op: only the host awards points; peers receive the totals through <see cref="ApplyNetworkState"/>.
/// </summary>
internal static class PimpProgressionManager
{
    /// <summary>Date points per level. 40 → Hustla 40, Mack Daddy 80, Big Pimp 120 (4 levels).</summary>
    public const int PointsPerLevel = 40;

    /// <summary>Max level index (Big Pimp) — the top of the collapsed ladder.</summary>
    public const int MaxLevel = 3;

    /// <summary>
    /// Raw date points with no upper cap: they keep counting past 120 while Level stays clamped at
    /// MaxLevel.
    /// </summary>
    private static int _points;
    /// <summary>Highest level whose unlock has been announced (banner + audio).</summary>
    private static int _maxAnnouncedLevel = -1;
    /// <summary>Whether the original big pimp has departed (set when Big Pimp is reached).</summary>
    private static bool _bigPimpDeparted;
    /// <summary>True once <see cref="ApplyNetworkState"/> has run at least once on this peer this session.</summary>
    private static bool _netSeeded;

    /// <summary>Completed dates per escort tier.</summary>
    private static readonly Dictionary<EscortTier, int> _datesByTier = new();

    public static int Points => _points;
    /// <summary>
    /// Derived on every read rather than stored, so anything that changes _points changes Level
    /// with it.
    /// </summary>
    public static int Level => LevelForPoints(_points);
    public static bool IsBigPimpDeparted => _bigPimpDeparted;
    /// <summary>Completed-date count for one tier.</summary>
    public static int GetDates(EscortTier tier) => _datesByTier.TryGetValue(tier, out var v) ? v : 0;

    /// <summary>Points still needed to reach the next level, or 0 if already Big Pimp.</summary>
    public static int PointsToNextLevel()
    {
        var level = Level;
        if (level >= MaxLevel) return 0;
        // Example: 95 points is level 2, so 3 * 40 - 95 = 25 points to go.
        return (level + 1) * PointsPerLevel - _points;
    }

    public static int LevelForPoints(int pts)
    {
        // Integer division floors: 39 is level 0, 119 is level 2, 120 is level 3, and 500 gives
        // 12, which is clamped to 3 below.
        var lvl = pts <= 0 ? 0 : pts / PointsPerLevel;
        if (lvl < 0) lvl = 0;
        if (lvl > MaxLevel) lvl = MaxLevel;
        return lvl;
    }

    /// <summary>
    /// Any index outside 0–3 falls back to the Playa name.
    /// </summary>
    public static string LevelName(int lvl) => lvl switch
    {
        0 => "Playa",
        1 => "Hustla",
        2 => "Mack Daddy",
        3 => "Big Pimp",
        _ => "Playa",
    };

    private static string AnnouncerText(int lvl) => lvl switch
    {
        0 => "PLAAAAAAAAAAAYA",
        1 => "HUSTLAAAAA",
        2 => "MACK DAAADDDYYY",
        3 => "BIG PIMP",
        _ => LevelName(lvl).ToUpperInvariant(),
    };

    /// <summary>Base filename (no extension) of the spoken level-up line.</summary>
    private static string? AudioFile(int lvl) => lvl switch
    {
        0 => "playa",
        1 => "hustla",
        2 => "mackdaddy",
        3 => "bigpimp",
        _ => null,
    };

    // ---------------------------------------------------------------
    // Date-completion award (the ONLY source of pimp points now)
    // ---------------------------------------------------------------

    public static void AwardDatePoints(int multiplier) => AwardDatePoints(multiplier, null);

    /// <summary>
    /// Award pimp points (a completed date = <paramref name="multiplier"/> points, clamped to 1–3) and check
    /// for level-ups. When <paramref name="tier"/> is supplied, also increment that tier's per-tier counter.
    /// </summary>
    public static void AwardDatePoints(int multiplier, EscortTier? tier)
    {
        // Awarding runs in the date payout path, so any failure is logged and swallowed instead of
        // thrown to the caller.
        try
        {
            // Co-op CLIENT: the host owns the progress world-save. The host awards points where the
            // date completes and pushes the derived totals to us, so we don't also award here (that
            // would double-count and push stale values back). Single-player / host run the block below.
            if (Net.ModNet.IsClientPeer) return;

            // Example: 0 or a negative multiplier awards 1 point, and 5 awards 3.
            if (multiplier < 1) multiplier = 1;
            if (multiplier > 3) multiplier = 3;

            // Per-tier count of completed dates.
            if (tier.HasValue)
            {
                // A missing tier leaves existing at 0, so the first date stores 1.
                _datesByTier.TryGetValue(tier.Value, out var existing);
                _datesByTier[tier.Value] = existing + 1;
            }

            // Read before adding so a crossing is detected. Example: 38 + 3 = 41 moves level 0 to
            // level 1.
            var beforeLevel = Level;
            _points += multiplier;
            var afterLevel = Level;

            BPLog.Trace("pimp", $"date point +{multiplier} -> points={_points} level={afterLevel} ({LevelName(afterLevel)})");

            // EnsureAnnounced also skips levels already announced, so re-crossing a threshold
            // after a load does not replay it.
            if (afterLevel > beforeLevel)
                EnsureAnnounced(afterLevel);

            // Saved after every award, even when the level did not change.
            PushSave();
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("pimp", $"AwardDatePoints ex: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------
    // Network apply
    // ---------------------------------------------------------------

    /// <summary>
    /// Apply host-supplied progress values without re-awarding. Updates local state, drives the same
    /// level-up announcement pipeline as the host and reconciles the Big Pimp NPC visibility with the
    /// new level.
    /// </summary>
    public static void ApplyNetworkState(
        int points,
        int streetDates, int madamDates, int execDates, int presiDates)
    {
        try
        {
            if (points < 0) points = 0;
            // Must be read before _points is overwritten, or the level-up comparison below would
            // always see equal levels.
            var beforeLevel = Level;
            _points = points;
            // Counters are replaced, not added to: the host's totals are authoritative.
            _datesByTier[EscortTier.Street] = streetDates < 0 ? 0 : streetDates;
            _datesByTier[EscortTier.Madam] = madamDates < 0 ? 0 : madamDates;
            _datesByTier[EscortTier.Executive] = execDates < 0 ? 0 : execDates;
            _datesByTier[EscortTier.Presidential] = presiDates < 0 ? 0 : presiDates;

            // Re-derive the Big Pimp NPC's departed state from the pushed level. If the host pushes a
            // LOWER level than what we had, unhide the NPC.
            var newLevel = Level;
            var shouldDepart = newLevel >= MaxLevel;
            if (shouldDepart && !_bigPimpDeparted)
            {
                _bigPimpDeparted = true;
                try { BigPimpNPC.SetVisible(false); } catch { }
            }
            else if (!shouldDepart && _bigPimpDeparted)
            {
                _bigPimpDeparted = false;
                try { BigPimpNPC.SetVisible(true); } catch { }
            }
            // After ResetNetworkSeed, the first push only records the level. The branches below
            // are skipped for that push.
            if (!_netSeeded)
            {
                // Join seed: show the player's CURRENT level, don't replay 'Welcome, Playa!' (they
                // already know their own level). Only levels EARNED from now on announce on a peer.
                _netSeeded = true;
                _maxAnnouncedLevel = newLevel;
            }
            else if (newLevel > beforeLevel)
            {
                // A downgrade lowers _maxAnnouncedLevel in the branch below, so climbing back up
                // announces those levels again.
                EnsureAnnounced(newLevel);
            }
            else if (newLevel < _maxAnnouncedLevel)
            {
                // The level went down. Track the lowered rank, but don't announce a downgrade.
                _maxAnnouncedLevel = newLevel;
            }

            // Saved here as well, so a peer's save reflects the host's totals.
            PushSave();
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("pimp", $"ApplyNetworkState ex: {ex.Message}");
        }
    }

    /// <summary>
    /// Re-seed the "already announced" level from the current level on the next
    /// <see cref="ApplyNetworkState"/> push, WITHOUT resetting the displayed level or _points.
    /// A peer joining a co-op host calls this so it doesn't play back
    /// the 'Welcome, Playa!' ladder; only
    /// levels earned AFTER joining announce with the voice.
    /// </summary>
    public static void ResetNetworkSeed()
    {
        // Only clears the flag. Points, counters and the announced level are left as they are.
        _netSeeded = false;
    }

    /// <summary>
    /// A fresh new game always starts at Playa. Without this explicit announcement,
    /// the level is correctly Playa but the welcome banner/voice can be skipped because
    /// the first network apply is treated as an info seed.
    /// </summary>
    public static void EnsurePlayaReached()
    {
        try
        {
            // This is a no-op when _maxAnnouncedLevel is already 0 or higher, as it is after
            // ResetProgress. It plays only from the -1 state that ResetForNewSave leaves.
            EnsureAnnounced(0);
            PushSave();
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("pimp", $"EnsurePlayaReached ex: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------
    // Level-up announcement
    // ---------------------------------------------------------------

    /// <summary>Announce every level from the highest already-announced up to <paramref name="level"/>,
    /// in order, so a jump that crosses more than one threshold still plays each unlock.</summary>
    private static void EnsureAnnounced(int level)
    {
        if (level <= _maxAnnouncedLevel) return;
        // Example: with max announced 0 and level 3, this announces 1, 2 and 3 in order. Level 3
        // also triggers the Big Pimp departure.
        for (var l = _maxAnnouncedLevel + 1; l <= level; l++)
            AnnounceLevel(l);
        // AnnounceLevel swallows its own errors, so one failed announcement neither stops the
        // later ones nor leaves this value behind.
        _maxAnnouncedLevel = level;
    }

    private static void AnnounceLevel(int lvl)
    {
        try
        {
            bool audioPlayed = false;
            try
            {
                // A throw from the player counts as not played, so the banner falls back to its
                // own sound.
                audioPlayed = ModAudioPlayer.Play(AudioFile(lvl), 1.0f);
            }
            catch
            {
            }

            // The banner sound is requested only when the voice line did not play, so at most one
            // of the two is asked for.
            ShowBanner(lvl, playSound: !audioPlayed);
            BPLog.Trace("pimp", $"level up announced: {lvl} ({LevelName(lvl)}) audio={audioPlayed}");

            if (lvl >= MaxLevel)
                OnBigPimpReached();
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("pimp", $"AnnounceLevel({lvl}) ex: {ex.Message}");
        }
    }

    private static void ShowBanner(int lvl, bool playSound)
    {
        try
        {
            var nm = NotificationsManager.Instance;
            // Without a notifications manager there is no banner and no fallback sound. The level
            // is still recorded as announced.
            if (nm == null) return;
            Sprite? icon = null;
            try { icon = BigPimpNPC.GetCachedIconSprite(); } catch { }
            var header = AnnouncerText(lvl);
            var body = lvl == 0
                ? "You're a Playa now. Go stack that paper."
                : $"Pimp rank up — you a {LevelName(lvl)} now.";
            nm.SendNotification(header, body, icon, 8f, playSound);
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("pimp", $"ShowBanner ex: {ex.Message}");
        }
    }

    /// <summary>Reaching Big Pimp: Uncle Nelson sends his congratulations and the original big pimp
    /// leaves his spot.</summary>
    private static void OnBigPimpReached()
    {
        try
        {
            // Sent in its own try so a messaging failure does not stop the departure below.
            BigPimpMessaging.SendUncleNelsonMessageExternal(
                "Damn nephew... you really did it. You the Big Pimp now, the whole game respects your name. " +
                "My buddy's work is done — he's ridin' off into the sunset. The empire is yours. Make me proud.");
        }
        catch { }

        _bigPimpDeparted = true;
        try { BigPimpNPC.SetVisible(false); } catch { }
        BPLog.Trace("pimp", "BIG PIMP reached — original pimp departed his spot.");
    }

    // ---------------------------------------------------------------
    // Status report
    // ---------------------------------------------------------------

    /// <summary>
    /// One-line human-readable pimp status: the current level with points and the points still
    /// needed for the next one, plus the per-tier date counters.
    /// </summary>
    public static string GetStatusReport()
    {
        try
        {
            var lvl = Level;
            // Example: 95 pts gives "You're a Mack Daddy (95 pts, 25 more to Big Pimp)."
            string levelLine = lvl < MaxLevel
                ? $"You're a {LevelName(lvl)} ({_points} pts, {PointsToNextLevel()} more to {LevelName(lvl + 1)})."
                : $"You're the BIG PIMP now — top of the game ({_points} pts).";
            return levelLine +
                $" Dates so far — Street {GetDates(EscortTier.Street)}, Madam {GetDates(EscortTier.Madam)}, " +
                $"Executive {GetDates(EscortTier.Executive)}, Presidential {GetDates(EscortTier.Presidential)}.";
        }
        catch
        {
            return "Status unavailable.";
        }
    }

    // ---------------------------------------------------------------
    // Save / load
    // ---------------------------------------------------------------

    public static void SnapshotForSave(out int points, out int maxAnnouncedLevel, out bool departed,
        out List<int> datesByTier)
    {
        // The tier order here (Street, Madam, Executive, Presidential) must match the order array
        // in LoadDatesFromSave.
        points = _points;
        maxAnnouncedLevel = _maxAnnouncedLevel;
        departed = _bigPimpDeparted;
        datesByTier = new List<int>
        {
            GetDates(EscortTier.Street),
            GetDates(EscortTier.Madam),
            GetDates(EscortTier.Executive),
            GetDates(EscortTier.Presidential),
        };
    }

    /// <summary>Replace the per-tier date counters from a save payload (snapshot order = <see cref="SnapshotForSave"/>).</summary>
    public static void LoadDatesFromSave(List<int>? datesByTier)
    {
        // Cleared first, so tiers missing from the payload read as 0.
        _datesByTier.Clear();
        if (datesByTier == null) return;
        var order = new[] { EscortTier.Street, EscortTier.Madam, EscortTier.Executive, EscortTier.Presidential };
        // A shorter list leaves the remaining tiers at 0 and extra entries are ignored.
        // Non-positive values are not stored, which reads the same as 0.
        for (int i = 0; i < order.Length && i < datesByTier.Count; i++)
            if (datesByTier[i] > 0) _datesByTier[order[i]] = datesByTier[i];
    }

    public static void LoadFromSave(int points, int maxAnnouncedLevel, bool departed,
        bool introCompleted)
    {
        try
        {
            // The saved announced level is raised to the current level. Example: saved 1 with 90
            // points (level 2) loads as 2, so loading never replays levels already reached.
            _points = points < 0 ? 0 : points;
            // Taken from the save as is, not re-derived from points.
            _bigPimpDeparted = departed;
            // -1 sentinel = "this save never announced yet". If the intro is already completed,
            // treat the current level as announced; otherwise keep -1 so the Playa welcome still plays.
            if (maxAnnouncedLevel < 0)
                _maxAnnouncedLevel = introCompleted ? LevelForPoints(_points) : -1;
            else
                _maxAnnouncedLevel = Math.Max(maxAnnouncedLevel, LevelForPoints(_points));
            // Only hides the NPC. A save with departed false does not call SetVisible(true).
            if (_bigPimpDeparted)
            {
                try { BigPimpNPC.SetVisible(false); } catch { }
            }
            BPLog.Trace("pimp", $"loaded: points={_points} level={Level} maxAnn={_maxAnnouncedLevel} departed={_bigPimpDeparted}");
        }
        catch (Exception ex)
        {
            BPLog.TraceWarn("pimp", $"LoadFromSave ex: {ex.Message}");
        }
    }

    /// <summary>Reset progress to Playa (e.g. new game). Hero/dates handled separately by the caller.</summary>
    public static void ResetProgress()
    {
        // Per-tier date counters are not touched here. The caller handles them.
        _points = 0;
        // Playa counts as already announced after a reset.
        _maxAnnouncedLevel = 0;
        // A new game brings the original big pimp back to his spot.
        if (_bigPimpDeparted)
        {
            _bigPimpDeparted = false;
            try { BigPimpNPC.SetVisible(true); } catch { }
        }
        // Unlike ResetForNewSave, this pushes the save immediately.
        PushSave();
        BPLog.Trace("pimp", "progression reset to Playa; big pimp returned to spot.");
    }

    /// <summary>Full local reset for a new save.</summary>
    public static void ResetForNewSave()
    {
        // No save push and no NPC visibility call here. The -1 lets a following EnsurePlayaReached
        // play the welcome.
        _points = 0;
        _maxAnnouncedLevel = -1;
        _bigPimpDeparted = false;
        // A new save is a complete reset, so the per-tier counters must also zero.
        _datesByTier.Clear();
    }

    private static void PushSave()
    {
        // Instance may be null when no save data exists, in which case nothing is pushed.
        try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
    }
}
