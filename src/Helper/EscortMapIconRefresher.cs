using System.Collections;
using System.Reflection;
using MelonLoader;
using ScheduleOne.NPCs;
using UnityEngine;
using S1API.Entities;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Forces a re-push of the escort's mugshot to its map POI icon once the mugshot is available.
    /// </summary>
    internal static class EscortMapIconRefresher
    {
        private const float PollTimeoutSeconds = 10f;
        private const float PollIntervalSeconds = 0.5f;

        private static MethodInfo _updatePoiIconsMethod;
        private static bool _methodLookupDone;

        /// <summary>
        /// Runs the lookup once. A failed lookup caches null and is not retried.
        /// </summary>
        private static MethodInfo ResolveUpdatePoiIcons()
        {
            if (_methodLookupDone) return _updatePoiIconsMethod;
            _methodLookupDone = true;
            try
            {
                // Looked up by name across static members of any visibility. An overload makes
                // GetMethod throw, which leaves null.
                _updatePoiIconsMethod = typeof(NPCAppearance).GetMethod(
                    "UpdatePoiIcons",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            }
            catch { _updatePoiIconsMethod = null; }
            return _updatePoiIconsMethod;
        }

        /// <summary>
        /// Fires a short coroutine that waits for <c>NPC.MugshotSprite</c> to become
        /// non-null then invokes <c>NPCAppearance.UpdatePoiIcons(npc, sprite)</c> via reflection.
        /// </summary>
        public static void Schedule(ScheduleOne.NPCs.NPC npc)
        {
            if (npc == null) return;
            try { MelonCoroutines.Start(PollAndRefresh(npc)); }
            catch { /* best effort */ }
        }

        private static IEnumerator PollAndRefresh(ScheduleOne.NPCs.NPC npc)
        {
            float elapsed = 0f;
            // 10s at 0.5s steps gives at most 20 checks. elapsed adds the nominal interval, and
            // WaitForSeconds follows the game time scale.
            while (elapsed < PollTimeoutSeconds)
            {
                // Stops polling once the NPC reference compares equal to null.
                if (npc == null) yield break;

                Sprite sprite = null;
                try { sprite = npc.MugshotSprite; }
                catch { /* accessors may be lazy on some NPCs */ }

                if (sprite != null)
                {
                    PushToPoi(npc, sprite);
                    yield break;
                }

                yield return new WaitForSeconds(PollIntervalSeconds);
                elapsed += PollIntervalSeconds;
            }
        }

        private static void PushToPoi(ScheduleOne.NPCs.NPC npc, Sprite sprite)
        {
            var m = ResolveUpdatePoiIcons();
            if (m == null) return;
            // Static method, so the target is null. Arguments are passed as (npc, sprite).
            try { m.Invoke(null, new object[] { npc, sprite }); }
            catch { /* best effort */ }
        }
    }
}
