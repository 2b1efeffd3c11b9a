/*
 * Tracks which of the four escort dealer tiers are unlocked in one shared set, and keeps it in
 * line with progression, saves and the network. Tiers unlock in the fixed order Street, Madam,
 * Executive, Presidential, each needing the previous tier and a pimp level of 1, 2 or 3, and all
 * of them only after the intro is activated. A local unlock runs side effects (save, product
 * visibility, door respawn, stock reset, intro message) and tells the intro; a network bitmask
 * applies the same side effects without those checks. The set is saved as tier names and rebuilt
 * from them on load.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using bigpimpin.Messaging;
using bigpimpin.Products;

namespace bigpimpin.NPC;

internal static class EscortDealerUnlocks
{
    private static readonly HashSet<EscortTier> _unlocked = new HashSet<EscortTier>();

    /// <summary>
    /// Fixed order used when building and applying the bitmask; it covers every tier that BitFor
    /// maps to a bit.
    /// </summary>
    private static readonly EscortTier[] AllTiers =
    {
        EscortTier.Street,
        EscortTier.Madam,
        EscortTier.Executive,
        EscortTier.Presidential,
    };

    public static bool IsUnlocked(EscortTier tier)
    {
        return _unlocked.Contains(tier);
    }

    public static bool AreAllUnlocked()
    {
        return IsUnlocked(EscortTier.Street)
            && IsUnlocked(EscortTier.Madam)
            && IsUnlocked(EscortTier.Executive)
            && IsUnlocked(EscortTier.Presidential);
    }

    public static bool CanUnlock(EscortTier tier)
    {
        if (!BigPimpinIntro.IsActivated()) return false;

        switch (tier)
        {
            case EscortTier.Street:
                return true;

            case EscortTier.Madam:
                return IsUnlocked(EscortTier.Street) && HasPimpLevel(1);

            case EscortTier.Executive:
                return IsUnlocked(EscortTier.Madam) && HasPimpLevel(2);

            case EscortTier.Presidential:
                return IsUnlocked(EscortTier.Executive) && HasPimpLevel(3);

            default:
                return false;
        }
    }

    /// <summary>
    /// If the level can't be read the check passes, so a failure there never blocks an unlock by
    /// itself.
    /// </summary>
    private static bool HasPimpLevel(int required)
    {
        try { return PimpProgressionManager.Level >= required; }
        catch { return true; }
    }

    /// <summary>
    /// Gives the rank name only when the previous tier is unlocked but the level is too low, e.g.
    /// Madam with Street unlocked at level 0 gives "Hustla". Street, a locked previous tier or a
    /// met level all give null.
    /// </summary>
    public static string GetUnlockBlockReason(EscortTier tier)
    {
        try
        {
            switch (tier)
            {
                case EscortTier.Madam:
                    if (IsUnlocked(EscortTier.Street) && !HasPimpLevel(1)) return "Hustla";
                    break;
                case EscortTier.Executive:
                    if (IsUnlocked(EscortTier.Madam) && !HasPimpLevel(2)) return "Mack Daddy";
                    break;
                case EscortTier.Presidential:
                    if (IsUnlocked(EscortTier.Executive) && !HasPimpLevel(3)) return "Big Pimp";
                    break;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// HashSet.Add returns false for a tier that is already unlocked, so repeat calls report false
    /// and callers skip the side effects.
    /// </summary>
    public static bool Unlock(EscortTier tier)
    {
        if (!CanUnlock(tier)) return false;
        return _unlocked.Add(tier);
    }

    public static void UnlockAndSave(EscortTier tier)
    {
        if (Unlock(tier))
        {
            ApplyUnlockSideEffects(tier);
            BigPimpinIntro.OnEscortDealerUnlocked();
        }
    }

    /// <summary>
    /// Each step is isolated so one failing doesn't stop the rest; the door and stock calls always
    /// use the MidnightSuites location.
    /// </summary>
    private static void ApplyUnlockSideEffects(EscortTier tier)
    {
        try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
        try { EscortProductRegistry.RefreshVisibility(); } catch { }
        try { EscortLocationDisplayController.RequestDoorRespawn("MidnightSuites", tier); } catch { }
        try { EscortStockManager.ResetAfterReRecruit("MidnightSuites", tier); } catch { }
        try { BigPimpMessaging.SendEscortMessageExternal(tier, EscortReminderTexts.RecruitmentIntro(tier)); } catch { }
    }

    private static int BitFor(EscortTier tier)
    {
        switch (tier)
        {
            case EscortTier.Street:       return 1 << 0;
            case EscortTier.Madam:        return 1 << 1;
            case EscortTier.Executive:    return 1 << 2;
            case EscortTier.Presidential: return 1 << 3;
            default:                      return 0;
        }
    }

    /// <summary>
    /// Street and Madam unlocked gives 1 | 2 = 3; all four give 15.
    /// </summary>
    public static int GetUnlockedBitmask()
    {
        int m = 0;
        foreach (EscortTier t in AllTiers)
            if (_unlocked.Contains(t)) m |= BitFor(t);
        return m;
    }

    /// <summary>
    /// Compares each tier's bit with local state: mask 5 unlocks Street and Executive if they are
    /// missing and locks Madam and Presidential if they are held. These unlocks bypass CanUnlock
    /// and don't notify the intro.
    /// </summary>
    public static void ApplyUnlockedBitmaskFromNetwork(int mask)
    {
        foreach (EscortTier t in AllTiers)
        {
            bool want = (mask & BitFor(t)) != 0;
            bool have = _unlocked.Contains(t);
            if (want && !have) ForceUnlockFromNetwork(t);
            else if (!want && have) LockAndSave(t);
        }
    }

    private static void ForceUnlockFromNetwork(EscortTier tier)
    {
        if (_unlocked.Add(tier))
            ApplyUnlockSideEffects(tier);
    }

    public static bool Lock(EscortTier tier)
    {
        return _unlocked.Remove(tier);
    }

    /// <summary>
    /// Locking saves and refreshes product visibility only; no door, stock or message steps run.
    /// </summary>
    public static void LockAndSave(EscortTier tier)
    {
        if (Lock(tier))
        {
            try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            try { EscortProductRegistry.RefreshVisibility(); } catch { }
        }
    }

    /// <summary>
    /// Street has no predecessor and returns null.
    /// </summary>
    public static EscortTier? GetPreviousTier(EscortTier tier)
    {
        switch (tier)
        {
            case EscortTier.Madam:        return EscortTier.Street;
            case EscortTier.Executive:    return EscortTier.Madam;
            case EscortTier.Presidential: return EscortTier.Executive;
            default:                      return null;
        }
    }

    /// <summary>
    /// Order follows set enumeration, which isn't tied to tier order.
    /// </summary>
    public static List<string> GetUnlockedForSave()
    {
        var list = new List<string>();
        foreach (EscortTier t in _unlocked)
            list.Add(t.ToString());
        return list;
    }

    /// <summary>
    /// Starts from an empty set; a null list leaves every tier locked, and names that don't parse
    /// are skipped.
    /// </summary>
    public static void LoadFromSave(List<string> tiers)
    {
        _unlocked.Clear();
        if (tiers == null) return;
        for (int i = 0; i < tiers.Count; i++)
        {
            if (Enum.TryParse(tiers[i], out EscortTier t))
                _unlocked.Add(t);
        }
    }

    public static void ResetForNewSave()
    {
        _unlocked.Clear();
    }
}
