// The world around the escorts: the ATMs, vending machines and conversation spots of the scene, the
// vanilla NPCs' cigarettes, what `npcs` shows of a body (walking, idle and what idle), and the
// "Illegal Rave" mod, installed with `--rave` (loaded before the game starts, as installed mods are),
// whose rave `rave on|off` starts or ends.
using System.Reflection;
using ScheduleOne.Core.Equipping.Framework;
using ScheduleOne.Money;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Other;
using ScheduleOne.NPCs.Schedules;
using ScheduleOne.ObjectScripts;
using UnityEngine;
using UnityEngine.AI;
using NPC = ScheduleOne.NPCs.NPC;

namespace BigPimpinHost;

public partial class HostSession
{
    private static Assembly _raveMod;

    public static void InstallRaveMod() => _raveMod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "IllegalRave.dll"));

    private void RegisterWorld()
    {
        MainSceneBuilder.Extras.Add(() =>
        {
            var cigarette = ScriptableObject.CreateInstance<EquippableData>();
            cigarette.AssetPath = "Avatar/Equippables/Cigarette";
            foreach (var npc in NPCManager.NPCRegistry.Where(n => n != null && S1API.Entities.NPC.Get(n.ID) == null))
                npc.GetComponentInChildren<SmokeCigarette>(true)._cigarette = cigarette;
            MainSceneBuilder.Place("ATM Westville", new Vector3(-145f, -3f, 62f)).AddComponent<ATM>();
            MainSceneBuilder.Place("Vending Machine Westville", new Vector3(-118f, -3f, 84f)).AddComponent<VendingMachine>();
            MainSceneBuilder.Place("Conversation Westville", new Vector3(-138f, -3f, 92f)).AddComponent<ConversationLocation>();
            MainSceneBuilder.Place("ATM Downtown", new Vector3(30f, 0f, 0f)).AddComponent<ATM>();
        });
        NpcDetails.Add(npc =>
        {
            var agent = npc.GetComponent<NavMeshAgent>();
            if (agent != null && agent.velocity.sqrMagnitude > 0f) return "walking";
            var api = S1API.Entities.NPC.Get(npc.ID);
            if (api != null && api.Smoking.IsActive) return "idle smoking";
            if (api != null && api.Drinking.IsActive) return "idle drinking";
            if (api != null && api.ItemHolding.IsActive) return "idle on phone";
            return "idle";
        });
        Register("rave", a =>
        {
            bool on = a[0].Equals("on", StringComparison.OrdinalIgnoreCase);
            if (_raveMod == null) { Print("the Illegal Rave mod is not installed (start the host with --rave)"); return; }
            _raveMod.GetType("RaveConfig").GetField("DJLudapimpBooked").SetValue(null, on);
            _raveMod.GetType("RaveEventManager").GetMethod(on ? "StartRave" : "EndRave").Invoke(null, null);
            RunFrames(FrameTime);
            Print(on ? "rave on: Big Pimp booked as DJ" : "rave over");
        });
    }

    // What the player sees of an NPC's body: the model a mod put in its place, else its avatar.
    private static bool BodyShown(NPC npc)
    {
        Transform model = npc.transform.Find("BigPimpModel");
        return model != null ? model.gameObject.activeInHierarchy : npc.Avatar == null || npc.Avatar.gameObject.activeInHierarchy;
    }
}
