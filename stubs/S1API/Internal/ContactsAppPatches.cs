// Stand-in for the modding library's patch of the game's Contacts app: its custom NPCs join the app's list when it starts.
using HarmonyLib;
using ScheduleOne.UI.Phone.ContactsApp;
using S1NPC = S1API.Entities.NPC;

namespace S1API.Internal.Patches
{
    public static partial class ContactsAppPatches
    {
        private static bool _applied;

        internal static void Apply()
        {
            if (_applied) return;
            _applied = true;
            new Harmony("S1API.ContactsApp").Patch(AccessTools.Method(typeof(ContactsApp), "Start"),
                postfix: new HarmonyMethod(typeof(ContactsAppPatches), nameof(Start_Postfix)));
        }

        public static bool HasCustomNpcTypes()
        {
            return Lifecycle.CustomNpcTypes().Count > 0;
        }

        public static void Start_Postfix(ContactsApp __instance)
        {
            if (!HasCustomNpcTypes()) return;
            foreach (var npc in S1NPC.All)
                if (npc.S1NPC != null && !__instance.ShownContacts.Contains(npc.S1NPC)) __instance.ShownContacts.Add(npc.S1NPC);
        }
    }
}
