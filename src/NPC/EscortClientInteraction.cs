/*
 * On client peers only, strips the hover and interact-start listeners from an NPC's
 * InteractableObject, once per slot id. The _cleaned set remembers handled ids until
 * ResetForSceneReload empties it. ResolveDialogueInteractable returns the DialogueController's
 * IntObj if there is one. Otherwise it falls back to the first InteractableObject in the
 * hierarchy, searching inactive children too.
 */
using System.Collections.Generic;
using bigpimpin.Helper;
using bigpimpin.Net;
using ScheduleOne.Dialogue;
using ScheduleOne.Interaction;
using UnityEngine;
using UnityEngine.Events;

namespace bigpimpin.NPC
{
    internal static class EscortClientInteraction
    {
        private static readonly HashSet<string> _cleaned = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        public static void PrepareForClient(string slotId, InteractableObject intObj)
        {
            try
            {
                if (intObj == null || string.IsNullOrEmpty(slotId)) return;
                if (!ModNet.IsClientPeer) return;
                // The id is recorded before any listener is removed, so a repeat call for the same
                // slot does nothing, even if the first clearing threw.
                if (!_cleaned.Add(slotId)) return;

                // Each removal has its own try, so a failure on hover still lets the interact
                // listeners be cleared.
                try { intObj.onHovered.RemoveAllListeners(); } catch { }
                try { intObj.onInteractStart.RemoveAllListeners(); } catch { }

                BPLog.Debug($"[bigpimpin] EscortClientInteraction: vanilla listeners cleared on '{slotId}' (client)");
            }
            catch { }
        }

        public static void ResetForSceneReload() => _cleaned.Clear();

        public static InteractableObject ResolveDialogueInteractable(GameObject npcRoot, string slotId)
        {
            if (npcRoot == null) return null;
            try
            {
                var dialogue = npcRoot.GetComponentInChildren<DialogueController>(true);
                if (dialogue != null && dialogue.IntObj != null) return dialogue.IntObj;
            }
            catch { }
            try
            {
                var fallback = npcRoot.GetComponentInChildren<InteractableObject>(true);
                if (fallback != null)
                {
                    BPLog.DebugWarn($"[bigpimpin] ResolveDialogueInteractable: kein DialogueController an '{slotId ?? "?"}' — Rueckfall auf die erste InteractableObject-Komponente. Press-E kann dadurch wirkungslos bleiben.");
                }
                return fallback;
            }
            catch { return null; }
        }
    }
}
