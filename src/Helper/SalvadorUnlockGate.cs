/*
 * Decides whether the Salvador NPC counts as unlocked, looking him up in the scene first and then
 * in the NPC registry. He counts as unlocked when he is known, mutually known or has deliveries
 * enabled. A waiting debug line is logged once, until ResetForSceneReload clears the latch.
 */
using System;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.CharacterClasses;
using UnityEngine;

namespace bigpimpin.Helper
{
    internal static class SalvadorUnlockGate
    {
        private static bool _loggedWaiting;

        public static bool IsUnlocked()
        {
            try
            {
                var salvador = UnityEngine.Object.FindObjectOfType<Salvador>();
                if (salvador == null)
                    salvador = ResolveSalvadorFromRegistry();
                // If no Salvador can be found at all, the gate is open.
                if (salvador == null)
                    return true;

                // Each check has its own try so a failure in one still lets the next one run.
                try
                {
                    if (salvador.RelationData != null &&
                        (salvador.RelationData.IsKnown() || salvador.RelationData.IsMutuallyKnown()))
                        return true;
                }
                catch { }

                // Cast the resolved Salvador to its Supplier base.
                try
                {
                    var supplier = bigpimpin.Compat.GameCompat.TryCast<ScheduleOne.Economy.Supplier>(salvador);
                    if (supplier != null)
                    {
                        if (supplier.DeliveriesEnabled)
                            return true;
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Outer failures are logged and fall through to the locked result.
                BPLog.DebugWarn("[bigpimpin] Salvador unlock gate check failed: " + ex.Message);
            }

            if (!_loggedWaiting)
            {
                _loggedWaiting = true;
                BPLog.Debug("[bigpimpin] Waiting for Salvador Moreno unlock before Uncle Nelson payphone call.");
            }
            return false;
        }

        private static Salvador ResolveSalvadorFromRegistry()
        {
            // Ids are tried in this order, and the first that casts to Salvador is used; a lookup
            // error moves on to the next id.
            var npcIds = new[] { "salvador", "salvador_moreno", "Salvador", "Salvador Moreno" };
            for (int i = 0; i < npcIds.Length; i++)
            {
                try
                {
                    var npc = NPCManager.GetNPC(npcIds[i]);
                    var salvador = (object)npc != null
                        ? bigpimpin.Compat.GameCompat.TryCast<Salvador>(npc)
                        : null;
                    if (salvador != null)
                        return salvador;
                }
                catch { }
            }
            return null;
        }

        public static void ResetForSceneReload()
        {
            _loggedWaiting = false;
        }
    }
}
