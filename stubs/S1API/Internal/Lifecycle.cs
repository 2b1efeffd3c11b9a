// Stand-in for the modding library's loading machinery: custom NPC creation on entering Main and the save/load of Saveables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using S1API.Internal.Abstraction;
using S1API.Internal.Patches;
using S1API.Internal.Utils;
using S1API.Logging;
using S1API.Saveables;
using ScheduleOne.NPCs;
using UnityEngine;
using GameNPC = ScheduleOne.NPCs.NPC;
using S1NPC = S1API.Entities.NPC;

namespace S1API.Internal
{
    public static partial class Lifecycle
    {
        private static readonly List<S1NPC> PendingCreated = new List<S1NPC>();
        private static LifecycleRunner _runner;

        // Host: call once each time the "Main" scene has loaded (after the mod's OnSceneWasLoaded).
        public static void OnMainSceneLoaded()
        {
            S1NPC.All.RemoveAll(n => n.S1NPC == null);
            foreach (var type in CustomNpcTypes())
            {
                if (S1NPC.All.Any(n => n.GetType() == type)) continue;
                try { Activator.CreateInstance(type, true); }
                catch (Exception ex) { Log.Warning($"Creating NPC {type.Name} failed: {(ex.InnerException ?? ex).Message}"); }
            }
            if (_runner == null) _runner = new GameObject("S1API_Lifecycle").AddComponent<LifecycleRunner>();
            ContactsAppPatches.Apply();
            FlushCreated();
        }

        public static List<Type> CustomNpcTypes() =>
            ReflectionUtils.GetDerivedClasses<S1NPC>().Where(t => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null).ToList();

        internal static GameNPC SpawnGameNpc(S1API.Entities.NPCPrefabBuilder builder, out bool isNew)
        {
            foreach (var existing in NPCManager.NPCRegistry)
            {
                if (existing != null && existing.ID == builder.Id) { isNew = false; return existing; }
            }
            var go = new GameObject(builder.FirstName + " " + builder.LastName);
            go.transform.position = builder.SpawnPosition;
            var body = new GameObject("Avatar");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<ScheduleOne.AvatarFramework.Avatar>();
            var npc = go.AddComponent<GameNPC>();
            npc.ID = builder.Id;
            npc.FirstName = builder.FirstName;
            npc.LastName = builder.LastName;
            npc.NPCData.Appearance.Mugshot = builder.Icon;
            if (!NPCManager.NPCRegistry.Contains(npc)) NPCManager.NPCRegistry.Add(npc);
            isNew = true;
            return npc;
        }

        // An NPC gets OnCreated once, when its game NPC was made: right away inside Main, else on entering Main.
        internal static void QueueCreated(S1NPC npc) => PendingCreated.Add(npc);

        internal static void FlushCreated()
        {
            if (_runner == null) return;
            while (PendingCreated.Count > 0)
            {
                var npc = PendingCreated[0];
                PendingCreated.RemoveAt(0);
                if (npc.S1NPC == null) continue;
                try { npc.RaiseCreated(); }
                catch (Exception ex) { Log.Warning($"OnCreated of {npc.ID} failed: {ex.Message}"); }
            }
        }

        // Host: call on saving the game; writes <folder>/Modded/Saveables/<Type>/<field>.json and the S1API quests.
        public static void SaveAll(string folder)
        {
            foreach (var saveable in Saveable.Registered.Values.ToList())
            {
                string dir = Path.Combine(folder, "Modded", "Saveables", saveable.GetType().Name);
                Directory.CreateDirectory(dir);
                foreach (var (field, name) in SaveableFields(saveable.GetType()))
                    File.WriteAllText(Path.Combine(dir, name + ".json"), JsonConvert.SerializeObject(field.GetValue(saveable), Formatting.Indented));
                try { saveable.RaiseSaved(); }
                catch (Exception ex) { Log.Warning($"OnSaved of {saveable.GetType().Name} failed: {ex.Message}"); }
            }
            S1API.Quests.QuestManager.SaveAll(Path.Combine(folder, "Modded", "Quests"));
        }

        // Host: call after loading a save (or starting a new game) in Main: restores quests, then each registered Saveable
        // gets its fields and OnLoaded, or OnCreated where the save has none.
        public static void LoadAll(string folder)
        {
            S1API.Quests.QuestManager.LoadAll(Path.Combine(folder ?? "", "Modded", "Quests"));
            foreach (var saveable in Saveable.Registered.Values.ToList())
            {
                string dir = folder == null ? null : Path.Combine(folder, "Modded", "Saveables", saveable.GetType().Name);
                try
                {
                    if (dir != null && Directory.Exists(dir))
                    {
                        foreach (var (field, name) in SaveableFields(saveable.GetType()))
                        {
                            string file = Path.Combine(dir, name + ".json");
                            if (File.Exists(file)) field.SetValue(saveable, JsonConvert.DeserializeObject(File.ReadAllText(file), field.FieldType));
                        }
                        saveable.RaiseLoaded();
                    }
                    else saveable.RaiseCreated();
                }
                catch (Exception ex) { Log.Warning($"Loading {saveable.GetType().Name} failed: {ex.Message}"); }
            }
        }

        private static IEnumerable<(FieldInfo, string)> SaveableFields(Type type)
        {
            for (; type != null && type != typeof(Saveable); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = field.GetCustomAttribute<SaveableField>();
                    if (attr != null) yield return (field, attr.SaveName);
                }
        }
    }

    public partial class LifecycleRunner : MonoBehaviour
    {
        private void Update() => Lifecycle.FlushCreated();
    }
}

namespace S1API.Internal.Utils
{
    public static partial class ReflectionUtils
    {
        public static List<Type> GetDerivedClasses<T>()
        {
            var result = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                catch { continue; }
                foreach (var type in types)
                    if (type != null && type.IsClass && !type.IsAbstract && typeof(T).IsAssignableFrom(type)) result.Add(type);
            }
            return result;
        }
    }
}
