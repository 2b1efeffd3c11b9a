// The phone and the journal: texts and reply buttons of any conversation, calls, quests, contacts;
// and meeting an NPC (`know`), as the player meets people in the game.
using ScheduleOne.Calling;
using ScheduleOne.DevUtilities;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;
using ScheduleOne.Map;
using ScheduleOne.Quests;
using ScheduleOne.ScriptableObjects;
using ScheduleOne.UI.Compass;
using ScheduleOne.UI.Phone;
using ScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;
using NPC = ScheduleOne.NPCs.NPC;

namespace BigPimpinHost;

public partial class HostSession
{
    /// <summary>
    /// The static callbacks are assigned with =, so each replaces any earlier handler. From then on
    /// every message, offered button and call stage prints as it happens, whichever command caused
    /// it.
    /// </summary>
    private void RegisterIntro()
    {
        MSGConversation.onAnyMessageSent = (c, m) =>
            Print(m.sender == Message.ESenderType.Other ? $"{c.contactName}: {m.text}" : $"me -> {c.contactName}: {m.text}");
        MSGConversation.onAnyButtonOffered = (c, text) => Print($"button [{c.contactName}]: {text}");
        CallManager.onCallQueued = call => Print($"call ringing: {CallerName(call)}");
        CallManager.onCallStage = (call, stage) => Print($"call {CallerName(call)}: {stage.Text}");
        CallManager.onCallEnded = call => Print($"call ended: {CallerName(call)}");

        Register("texts", a =>
        {
            // FindConversation throws when nothing matches, and Execute prints the failure.
            var c = FindConversation(a[0]);
            // The conversation is opened so it is the app's current one while its history is read.
            // ClosePhone afterwards closes it again.
            OpenConversation(c);
            Print($"conversation {c.contactName}:");
            foreach (var m in c.messageHistory)
                Print(m.sender == Message.ESenderType.Other ? $"  {c.contactName}: {m.text}" : $"  me: {m.text}");
            foreach (var s in c.Sendables) Print($"  button: {s.Text}");
            foreach (var r in c.currentResponses) Print($"  button: {r.text}");
            ClosePhone();
        });
        Register("reply", a =>
        {
            var c = FindConversation(a[0]);
            // Everything after the conversation argument is the button text, so multi-word labels
            // work.
            string text = string.Join(" ", a.Skip(1));
            // Both lists are matched by case-insensitive prefix. If both have a match, the
            // sendable wins. With no text at all, the first button of either list matches.
            var sendable = c.Sendables.FirstOrDefault(s => s.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            var response = c.currentResponses.FirstOrDefault(r => r.text.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (sendable == null && response == null) { Print($"no button '{text}' in {c.contactName}"); return; }
            // The conversation is made current before the choice. After the phone is closed, one
            // frame runs so any messages that follow are printed by the callbacks.
            OpenConversation(c);
            if (sendable != null) c.SendableChosen(sendable);
            else c.ResponseChosen(response);
            ClosePhone();
            RunFrames(FrameTime);
        });
        Register("quests", a =>
        {
            // Contracts are quests too, but they are skipped here; `contracts` lists them.
            foreach (var q in Quest.Quests.Where(q => q != null && q is not Contract))
            {
                Print($"quest '{q.GetQuestTitle()}' {q.State}");
                foreach (var e in q.Entries) Print($"  row '{e.Title}' {e.State}");
            }
        });
        Register("answer", a =>
        {
            var calls = PlayerSingleton<CallManager>.Instance;
            // Answering needs a queued call. Without one, the command only prints and nothing
            // changes.
            if (calls == null || calls.QueuedCallData == null) { Print("no call ringing"); return; }
            calls.AnswerCall();
            RunFrames(FrameTime);
        });
        Register("know", a =>
        {
            NPC npc = FindNpc(a[0]);
            if (npc == null) { Print("no NPC " + a[0]); return; }
            // Unlocks the relation with the DirectApproach unlock type, as if the player had
            // walked up to the NPC.
            npc.RelationData.Unlock(ScheduleOne.NPCs.Relation.NPCRelationData.EUnlockType.DirectApproach);
            Print($"you know {npc.FullName}");
        });
        Register("contacts", a =>
        {
            // The player opens the phone on the Messages app, reads the list, and closes it.
            var phone = PlayerSingleton<Phone>.Instance;
            var app = PlayerSingleton<MessagesApp>.Instance;
            // The phone is opened before the app. The 0.3 s wait is three frames, so the list can
            // lay out its entries.
            phone.SetIsOpen(true);
            app.SetOpen(true);
            RunFrames(0.3f);
            // Only conversations with messages or an existing entry are listed. ToList takes the
            // list before the loop calls EnsureUIExists on each conversation.
            foreach (var c in MessagesApp.Conversations.Where(c => c.messageHistory.Count > 0 || c.entry != null).ToList())
            {
                c.EnsureUIExists();
                // Entries that are hidden, or whose object is inactive, are left out of the
                // printout.
                if (!c.EntryVisible || !c.entry.gameObject.activeSelf) continue;
                string category = c.Categories.Count > 0 ? string.Join("/", c.Categories) : "none";
                // The badge is the text of the entry's "Category/Label" child, or "" when that
                // child or its Text is missing. The icon counts as "set" only when an Image with a
                // sprite exists.
                string badge = c.entry.Find("Category/Label")?.GetComponent<Text>()?.text ?? "";
                var icon = c.entry.Find("IconMask/Icon")?.GetComponent<Image>();
                Print($"contact {c.contactName} category {category} badge '{badge}' icon {(icon != null && icon.sprite != null ? "set" : "none")}"
                    + (c.read ? "" : " unread"));
            }
            ClosePhone();
        });
        MainSceneBuilder.Extras.Add(() =>
        {
            // The map's NPC marker prefab, and the compass reading from the player's view.
            var prefab = new GameObject("NPCPoI_Prefab").AddComponent<NPCPoI>();
            // The prefab is a disabled NPCPoI on a fresh GameObject, assigned again on every scene
            // build. The compass then reads from the local player's transform.
            prefab.enabled = false;
            NetworkSingleton<NPCManager>.Instance.NPCPoIPrefab = prefab;
            Singleton<CompassManager>.Instance.cam = ScheduleOne.PlayerScripts.Player.Local.transform;
        });
        // The marker part appears only when some NPCPoI under the NPC is enabled and active in the
        // hierarchy. Its text comes from the first enabled one.
        NpcDetails.Add(npc => npc.GetComponentsInChildren<NPCPoI>().Any(p => p.enabled && p.gameObject.activeInHierarchy)
            ? "map marker '" + npc.GetComponentsInChildren<NPCPoI>().First(p => p.enabled).MainText + "'" : null);
    }

    // The player opens the phone's Messages app on a conversation, and later puts the phone away.
    private static void OpenConversation(MSGConversation c)
    {
        // The phone is opened before the Messages app, and the app before the conversation is set;
        // ClosePhone undoes these steps in reverse.
        PlayerSingleton<Phone>.Instance.SetIsOpen(true);
        PlayerSingleton<MessagesApp>.Instance.SetOpen(true);
        PlayerSingleton<MessagesApp>.Instance.SetCurrentConversation(c);
    }

    private static void ClosePhone()
    {
        // The current conversation is closed and cleared first, then the app, then the phone, so
        // the next OpenConversation starts from a closed state.
        var app = PlayerSingleton<MessagesApp>.Instance;
        app.currentConversation?.SetOpen(false);
        app.currentConversation = null;
        app.SetOpen(false);
        PlayerSingleton<Phone>.Instance.SetIsOpen(false);
    }

    /// <summary>
    /// Uses the call asset's own name when the call has no caller ID.
    /// </summary>
    private static string CallerName(PhoneCallData call) => call.CallerID != null ? call.CallerID.Name : call.name;

    // A conversation by its NPC's id, or by the start of the contact's name.
    private static MSGConversation FindConversation(string who)
    {
        // An exact NPC ID with a conversation wins. Otherwise underscores become spaces, so
        // "officer_green" is tried as "officer green" against the start of each contact name. The
        // first match in MessagesApp.Conversations is used.
        var npc = NPCManager.GetNPC(who);
        if (npc != null && npc.MSGConversation != null) return npc.MSGConversation;
        string name = who.Replace('_', ' ');
        return MessagesApp.Conversations.FirstOrDefault(c => c.contactName != null && c.contactName.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("no conversation with " + who);
    }
}
