using System;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Economy;
using ScheduleOne.Persistence.Loaders;

namespace bigpimpin.Patches
{
    /// <summary>
    /// Swallows exceptions thrown by Customer.UpdateDealAttendance,
    /// logging the first one with the customer's name.
    /// </summary>
    [HarmonyPatch(typeof(Customer), "UpdateDealAttendance")]
    internal static class Patch_Customer_UpdateDealAttendance_Safety
    {
        private static bool _logged;

        [HarmonyFinalizer]
        private static Exception Finalizer(Customer __instance, Exception __exception)
        {
            if (__exception == null) return null;

            if (!_logged)
            {
                _logged = true;
                string npcName = null;
                // The name lookup is guarded so that logging itself cannot throw out of the
                // finalizer.
                try { npcName = __instance?.NPC?.FullName ?? "<unknown>"; } catch { npcName = "<unresolvable>"; }
                MelonLogger.Warning("[bigpimpin] Customer.UpdateDealAttendance threw (suppressed once-logged) - customer=" + npcName + " " + __exception.GetType().Name + ": " + __exception.Message);
            }
            // Fail open: suppress rather than rethrow.
            return null;
        }
    }

    /// <summary>
    /// Swallows exceptions thrown by QuestsLoader.Load, logging the
    /// first one with the load path.
    /// </summary>
    [HarmonyPatch(typeof(QuestsLoader), "Load")]
    internal static class Patch_QuestsLoader_Load_Safety
    {
        private static bool _logged;

        [HarmonyFinalizer]
        private static Exception Finalizer(string mainPath, Exception __exception)
        {
            if (__exception == null) return null;

            if (!_logged)
            {
                _logged = true;
                MelonLogger.Warning("[bigpimpin] QuestsLoader.Load threw (suppressed once-logged) - path='" + (mainPath ?? "<null>") + "' " + __exception.GetType().Name + ": " + __exception.Message);
            }
            // Fail open: suppress rather than rethrow.
            return null;
        }
    }
}
