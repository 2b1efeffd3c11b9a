/*
 * Makes each escort NPC's talk prompt collect that tier's pending cash. Tick walks the registry's
 * slots and calls EnsureWired for those with a tier. EnsureWired finds the NPC and its dialogue
 * interactable, prepares and sets the prompt, and attaches a listener bound to the tier; the id
 * then goes into a shared set so it is wired only once. On interaction, HandleInteract either
 * forwards a collect request to the host or, on the host or in single player, empties the tier's
 * cash bucket and saves. ResetForSceneReload has to run on a scene change so new NPC objects get
 * wired again.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Compat;
using bigpimpin.Helper;
using bigpimpin.Net;
using ScheduleOne.Interaction;
using ScheduleOne.NPCs;
using UnityEngine;

namespace bigpimpin.NPC;

internal static class EscortDealerCollectHook
{
    /// <summary>
    /// Slot ids already wired, compared case-sensitively; cleared only by ResetForSceneReload.
    /// </summary>
    private static readonly HashSet<string> _wired = new HashSet<string>();

    public static void EnsureWired(EscortSlotBase slot)
    {
        if (slot == null) return;
        string id;
        EscortTier? tier;
        // Reading the id or tier can throw; any failure skips this slot until the next Tick tries
        // again.
        try
        {
            id = SafeSlotId(slot);
            tier = slot.InitialTier;
        }
        catch { return; }

        if (string.IsNullOrEmpty(id)) return;
        if (!tier.HasValue) return;
        if (_wired.Contains(id)) return;

        try
        {
            ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(id);
            // Returning before the id is added to _wired means a slot whose NPC or interactable
            // isn't available yet is retried on every Tick.
            if (npc == null) return;

            InteractableObject inter = EscortClientInteraction.ResolveDialogueInteractable(npc.gameObject, id);
            if (inter == null) return;

            EscortClientInteraction.PrepareForClient(id, inter);

            // Each setter has its own try, so one failing still lets the others and the listener
            // attachment run.
            try { inter.SetMessage("Talk"); } catch { }
            try { inter.SetInteractableState(InteractableObject.EInteractableState.Default); } catch { }
            try { inter.SetInteractionType(InteractableObject.EInteractionType.Key_Press); } catch { }

            // The tier is copied now, so a later change to the slot's tier doesn't change what
            // this listener collects.
            EscortTier capturedTier = tier.Value;
            Action action = () => HandleInteract(capturedTier);
            inter.onInteractStart.AddListener(GameCompat.ToUnityAction(action));

            _wired.Add(id);
            BPLog.Debug($"[bigpimpin] EscortDealerCollectHook: wired '{id}' tier={capturedTier}");
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] EscortDealerCollectHook.EnsureWired: {ex.Message}");
        }
    }

    public static void Tick()
    {
        try
        {
            IReadOnlyList<EscortSlotBase> slots = EscortNPCRegistry.AllSlots;
            if (slots == null) return;
            for (int i = 0; i < slots.Count; i++)
            {
                EscortSlotBase slot = slots[i];
                if (slot == null) continue;
                if (!slot.InitialTier.HasValue) continue;
                EnsureWired(slot);
            }
        }
        catch { }
    }

    public static void ResetForSceneReload()
    {
        _wired.Clear();
        EscortClientInteraction.ResetForSceneReload();
    }

    private static void HandleInteract(EscortTier tier)
    {
        try
        {
            // Client peers ask the host to collect; collection runs on the host or in single player.
            if (ModNet.IsClientPeer) { StashNetSync.RequestCollect(tier); return; }
            if (!EscortCashBuckets.IsActiveFor(tier)) return;

            // Nothing is saved when the bucket is empty or Collect returns 0; a save is pushed
            // only after a positive amount leaves the bucket.
            int pending = EscortCashBuckets.GetPending(tier);
            if (pending <= 0)
            {
                BPLog.Debug($"[bigpimpin] EscortDealerCollectHook: nothing to collect for {tier}");
                return;
            }

            int collected = EscortCashBuckets.Collect(tier);
            if (collected > 0)
            {
                BPLog.Debug($"[bigpimpin] EscortDealerCollectHook: collected ${collected} from {tier}");
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] EscortDealerCollectHook.HandleInteract: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null instead of throwing when reading ID fails, which EnsureWired treats like an
    /// empty id.
    /// </summary>
    private static string SafeSlotId(EscortSlotBase slot)
    {
        try { return slot.ID; } catch { }
        return null;
    }
}
