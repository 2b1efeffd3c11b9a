using System;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.UI.Phone.ContactsApp;

namespace bigpimpin.Patches
{
    /// <summary>
    /// Swallows exceptions thrown by ContactsApp.Update (for example
    /// when the region dictionaries are not populated yet), logging the first one.
    /// </summary>
    [HarmonyPatch(typeof(ContactsApp), "Update")]
    internal static class Patch_ContactsApp_Update_Safety
    {
        private static bool _logged;

        /// <summary>
        /// Returning null from a Harmony finalizer swallows the exception. Only the first is logged
        /// per session; later ones are silent.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;

            if (!_logged)
            {
                _logged = true;
                MelonLogger.Warning("[bigpimpin] ContactsApp.Update threw (suppressed once-logged, S1API populates RegionDict via deferred Start) - " + __exception.GetType().Name + ": " + __exception.Message);
            }
            // Fail open: suppress rather than rethrow.
            return null;
        }
    }
}
