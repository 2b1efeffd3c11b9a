// Stand-in for MelonLoader's mod loading (MelonLoader.dll): loads a mod assembly, applies its Harmony patch classes and forwards the host's scene and frame events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    public static partial class Loader
    {
        public static List<MelonMod> Mods { get; } = new List<MelonMod>();

        public static MelonMod Load(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                Console.Out.WriteLine("[MelonLoader] [ERROR] No MelonInfoAttribute found in " + asm.GetName().Name);
                return null;
            }
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            var harmony = new HarmonyLib.Harmony(asm.GetName().Name);
            Mods.Add(mod);

            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            int applied = 0, failed = 0;
            foreach (var type in types.Where(t => t.IsDefined(typeof(HarmonyPatch), false)))
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                    applied++;
                }
                catch (Exception ex)
                {
                    failed++;
                    MelonLogger.Write(asm, "[WARNING] ", "Patch class " + type.FullName + " failed: " + ex.Message
                        + (ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : ""));
                }
            }
            MelonLogger.Write(asm, "", "Applied " + applied + " patch classes, " + failed + " failed");

            Call(mod, m => m.OnInitializeMelon(), "OnInitializeMelon");
            return mod;
        }

        public static void SceneLoaded(int buildIndex, string sceneName)
        {
            foreach (var mod in Mods.ToArray()) Call(mod, m => m.OnSceneWasLoaded(buildIndex, sceneName), "OnSceneWasLoaded");
        }

        public static void Update()
        {
            foreach (var mod in Mods.ToArray()) Call(mod, m => m.OnUpdate(), "OnUpdate");
        }

        // Application quit: the preferences are saved (as MelonLoader does on exit).
        public static void Quit() => MelonPreferences.Save();

        // An exception in a mod callback is logged, as MelonLoader does, and does not stop the host.
        private static void Call(MelonMod mod, Action<MelonMod> callback, string what)
        {
            try { callback(mod); }
            catch (Exception ex) { MelonLogger.Write(mod.GetType().Assembly, "[ERROR] ", what + " threw: " + ex); }
        }

        // Log prefix: the name of the mod whose assembly logs; otherwise the last loaded mod (patched methods log from dynamic code).
        internal static string NameFor(Assembly caller)
        {
            var mod = Mods.FindLast(m => m.GetType().Assembly == caller) ?? Mods.LastOrDefault();
            return mod?.Info.Name;
        }
    }
}
