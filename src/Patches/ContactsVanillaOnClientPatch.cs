using System;
using System.Reflection;
using HarmonyLib;
using bigpimpin.Helper;

namespace bigpimpin.Patches
{
    /// <summary>
    /// On clients, S1API's ContactsAppPatches.HasCustomNpcTypes reports false, so
    /// its custom contact types are only used on the host. The patch is skipped
    /// when the method is not present.
    /// </summary>
    [HarmonyPatch]
    internal static class ContactsVanillaOnClientPatch
    {
        private static MethodBase TargetMethod()
        {
            try
            {
                // Resolved by name, so no compile-time S1API type reference is needed. Null if
                // either lookup fails.
                Type type = AccessTools.TypeByName("S1API.Internal.Patches.ContactsAppPatches");
                return type == null ? null : AccessTools.Method(type, "HasCustomNpcTypes");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Harmony skips the patch when the target is absent.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(ref bool __result)
        {
            try
            {
                // On the host, the original result is kept.
                if (!NetworkHelper.IsHost) __result = false;
            }
            catch
            {
            }
        }
    }
}
