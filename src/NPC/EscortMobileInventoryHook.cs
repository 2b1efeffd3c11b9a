/*
 * Attaches an interaction handler to each escort slot that has a tier and belongs to the
 * MidnightSuites location, so talking to that NPC opens its inventory. Tick scans the registry's
 * slots and calls EnsureWired. EnsureWired sets up the NPC's dialogue interactable and records the
 * slot id in _wired, so each id is hooked once while repeated Ticks retry the rest.
 * ResetForSceneReload clears that record so the next Tick hooks the newly loaded NPCs. On
 * interaction, HandleInteract lets pending cash collection go first before it opens the inventory.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Compat;
using bigpimpin.Helper;
using ScheduleOne.Interaction;
using ScheduleOne.NPCs;
namespace bigpimpin.NPC
{
    /// <summary>
    /// Wires MidnightSuites escorts into the <see cref="EscortClientInteraction"/> dialogue path and
    /// opens <see cref="EscortInventoryManager"/> (escort backpack + wallet) on interact.
    /// </summary>
    internal static class EscortMobileInventoryHook
    {
        private const string StockLocationId = "MidnightSuites";

        public static void Tick()
        {
            try
            {
                // Any exception during the scan is swallowed, and the remaining slots wait for the
                // next call.
                var slots = EscortNPCRegistry.AllSlots;
                if (slots == null)
                    return;
                for (var i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (slot == null)
                        continue;
                    if (IsManagedSlot(slot))
                        EnsureWired(slot);
                }
            }
            catch { /* best-effort */ }
        }

        public static void ResetForSceneReload()
        {
            // Clears the once-only record so ids wired in the previous scene are hooked again on
            // their new NPC objects.
            _wired.Clear();
            EscortClientInteraction.ResetForSceneReload();
        }

        /// <summary>
        /// Holds the ids that already have a listener, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> _wired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static void EnsureWired(EscortSlotBase slot)
        {
            if (slot == null) return;
            string id;
            try { id = slot.ID; } catch { return; }
            if (string.IsNullOrWhiteSpace(id)) return;
            if (!IsManagedSlot(slot)) return;
            // Stops a second listener being added for the same id, which would run HandleInteract
            // twice for one interaction.
            if (_wired.Contains(id)) return;

            try
            {
                var npcObj = NPCManager.GetNPC(id);
                if (npcObj == null) return;
                var interactable = EscortClientInteraction.ResolveDialogueInteractable(npcObj.gameObject, id);
                if (interactable == null) return;
                EscortClientInteraction.PrepareForClient(id, interactable);
                // Each setter has its own try, so one failing call does not stop the listener from
                // being added.
                try { interactable.SetMessage("Talk"); } catch { }
                try { interactable.SetInteractableState(InteractableObject.EInteractableState.Default); } catch { }
                try { interactable.SetInteractionType(InteractableObject.EInteractionType.Default); } catch { }
                Action a = () => HandleInteract(slot);
                interactable.onInteractStart.AddListener(GameCompat.ToUnityAction(a));
                // The id is recorded only after the listener is attached, so any earlier return or
                // exception leaves the slot to be retried on a later Tick.
                _wired.Add(id);
                BPLog.Debug($"[bigpimpin] EscortMobileInventoryHook: wired '{id}' tier={slot.InitialTier}");
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] EscortMobileInventoryHook.EnsureWired: " + ex.Message);
            }
        }

        private static void HandleInteract(EscortSlotBase slot)
        {
            try
            {
                if (slot == null || !slot.InitialTier.HasValue) return;
                var tier = slot.InitialTier.Value;
                try
                {
                    // While this tier has pending cash above zero, the interaction is left to cash
                    // collection and the inventory stays closed. If the check itself throws, the
                    // code goes on to open the inventory.
                    if (EscortCashBuckets.IsActiveFor(tier)
                        && EscortCashBuckets.GetPending(tier) > 0)
                    {
                        BPLog.Debug($"[bigpimpin] EscortMobileInventoryHook: skip open, cash collect has priority for {tier}");
                        return;
                    }
                }
                catch { }
                EscortInventoryManager.Open(slot);
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] EscortMobileInventoryHook.HandleInteract: " + ex.Message);
            }
        }

        /// <summary>
        /// A failure while reading the slot counts as unmanaged rather than throwing.
        /// </summary>
        private static bool IsManagedSlot(EscortSlotBase slot)
        {
            try
            {
                return slot.InitialTier.HasValue
                    && string.Equals(slot.LocationId, StockLocationId, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
