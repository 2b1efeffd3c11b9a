/*
 * Harmony patches that change game behaviour for the mod's escort NPCs and escort products. Most
 * patches decide whether an object is an escort by resolving an NPC ID through
 * EscortNPCRegistry.TryResolveEscortSlot or a product ID through EscortProductRegistry. Prefixes
 * that return false skip the game method, postfixes rewrite results or add side effects, and two
 * loader hooks bracket save loading: escort product definitions are registered before
 * ProductManagerLoader.Load, and legacy escort NPC data is purged after NPCsLoader.Load. Nearly
 * every hook swallows its own exceptions, and static flags limit several log messages to one per
 * process.
 */
using bigpimpin.Brothel;
using bigpimpin.Compat;
using bigpimpin.Helper;
using bigpimpin.NPC;
using bigpimpin.Products;
using HarmonyLib;
using MelonLoader;
using Newtonsoft.Json.Linq;
using ScheduleOne.Economy;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;
using ScheduleOne.Quests;
using ScheduleOne.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace bigpimpin.Patches
{
    // Auto-untracks escort deals in the Journal when the config option is on.
    [HarmonyPatch(typeof(ScheduleOne.Quests.Quest), "Begin")]
    internal static class Patch_Quest_Begin_EscortDealUntrack
    {
        /// <summary>
        /// Set on the first auto-untrack so the debug line is written once per process, however
        /// many deals are untracked.
        /// </summary>
        private static bool _logged;

        /// <summary>
        /// Runs after Quest.Begin, so IsTracked already reflects the game's choice; only contracts
        /// that EscortContractPatches resolves to an escort tier are untracked, and any exception
        /// leaves the quest as it was.
        /// </summary>
        private static void Postfix(ScheduleOne.Quests.Quest __instance)
        {
            try
            {
                if (!bigpimpin.Helper.ModConfig.EscortDealsAutoUntrack) return;
                if (__instance == null || !__instance.IsTracked) return;
                // TryCast yields null for quests that are not contracts, so ordinary quests stop
                // here.
                var c = GameCompat.TryCast<ScheduleOne.Quests.Contract>(__instance);
                if (c == null) return;
                // The resolved tier is discarded; only whether the contract is an escort deal
                // matters.
                if (!EscortContractPatches.TryGetContractTierExternal(c, out _)) return;
                c.SetIsTracked(false);
                if (!_logged)
                {
                    _logged = true;
                    bigpimpin.Helper.BPLog.Debug("[bigpimpin] auto-untracked an escort deal in the Journal (config on).");
                }
            }
            catch { }
        }
    }

    // Escort slot NPCs take no damage.
    [HarmonyPatch(typeof(ScheduleOne.NPCs.NPCHealth))]
    internal static class EscortInvulnerabilityPatch
    {
        /// <summary>
        /// Looks up the NPC component on the same GameObject and resolves its ID; a missing
        /// component, a blank ID or any exception yields false, so the game method then runs
        /// normally.
        /// </summary>
        private static bool IsEscortSlot(ScheduleOne.NPCs.NPCHealth health)
        {
            try
            {
                var npc = health?.GetComponent<ScheduleOne.NPCs.NPC>();
                if (npc == null) return false;
                string id = npc.ID;
                if (string.IsNullOrWhiteSpace(id)) return false;
                string key; EscortTier tier;
                return bigpimpin.NPC.EscortNPCRegistry.TryResolveEscortSlot(id, out key, out tier);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returning false skips the game's TakeDamage for escort slots; if the check throws, the
        /// catch falls through to true and damage applies.
        /// </summary>
        [HarmonyPatch("TakeDamage"), HarmonyPrefix]
        public static bool Prefix_TakeDamage(ScheduleOne.NPCs.NPCHealth __instance)
        {
            // Harmony still runs postfixes when a prefix skips the original, so the slap postfix
            // further down is still called for these hits.
            try { if (IsEscortSlot(__instance)) return false; } catch { }
            return true;
        }

        // Blocks the knock-out side as well.
        [HarmonyPatch("KnockOut"), HarmonyPrefix]
        public static bool Prefix_KnockOut(ScheduleOne.NPCs.NPCHealth __instance)
        {
            try { if (IsEscortSlot(__instance)) return false; } catch { }
            return true;
        }
    }

    // Escort product icon replaces the vanilla icon.
    internal static class EscortProductIconPatch
    {
        /// <summary>
        /// Only the first failure is warned about, so a failure that repeats on every icon lookup
        /// cannot flood the log.
        /// </summary>
        private static bool _loggedFallback;

        /// <summary>
        /// Takes the sprite by ref and leaves it untouched unless the product ID resolves to a tier
        /// whose definition has a non-null Icon; an unknown ID keeps the vanilla sprite.
        /// </summary>
        private static void TryOverride(string productID, ref Sprite result)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(productID)) return;
                if (!EscortProductRegistry.TryResolveTier(productID, out var tier)) return;

                var def = EscortProductRegistry.Get(tier);
                if (def == null) return;

                Sprite escortIcon = def.Icon;
                if (escortIcon == null) return;

                // Already the escort icon, so there is nothing to assign.
                if (result == escortIcon) return;
                result = escortIcon;
            }
            catch (Exception e)
            {
                if (!_loggedFallback)
                {
                    _loggedFallback = true;
                    MelonLogger.Warning("[bigpimpin] Escort icon override failed for '" + productID + "': " + e.Message);
                }
            }
        }

        /// <summary>
        /// Postfix on GetIcon: every caller asking for an escort product's icon receives the escort
        /// sprite.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.Product.ProductIconManager), "GetIcon")]
        internal static class Patch_ProductIconManager_GetIcon
        {
            [HarmonyPostfix]
            private static void Postfix(string productID, ref Sprite __result)
            {
                EscortProductIconPatch.TryOverride(productID, ref __result);
            }
        }

        /// <summary>
        /// Harmony binds productID and __result by parameter name and return value, so this postfix
        /// depends on GenerateIcons having a productID parameter and returning a Sprite.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.Product.ProductIconManager), "GenerateIcons")]
        internal static class Patch_ProductIconManager_GenerateIcons
        {
            [HarmonyPostfix]
            private static void Postfix(string productID, ref Sprite __result)
            {
                EscortProductIconPatch.TryOverride(productID, ref __result);
            }
        }
    }

    // Escort products keep their own listed state; unlisted until the business is activated.
    [HarmonyPatch(typeof(ScheduleOne.UI.Phone.ProductManagerApp.ProductAppDetailPanel), "ListingToggled")]
    internal static class EscortProductListingToggledPatch
    {
        /// <summary>
        /// Re-entry flag, set only while UpdateListed runs; if that refresh raises ListingToggled
        /// again, the prefix skips the original and changes nothing.
        /// </summary>
        private static bool _updatingListed;

        /// <summary>
        /// Non-escort products return true and go through the game's own toggle. For escort
        /// products the original is always skipped, because their listed state is held in
        /// EscortProductRegistry.
        /// </summary>
        private static bool Prefix(ScheduleOne.UI.Phone.ProductManagerApp.ProductAppDetailPanel __instance)
        {
            if (_updatingListed) return false;

            ScheduleOne.Product.ProductDefinition activeProduct = null;
            try
            {
                activeProduct = __instance?.ActiveProduct;
            }
            catch { }

            if (!EscortProductRegistry.IsEscortProduct(activeProduct)) return true;

            // Before the business is activated, every toggle forces the product back to unlisted
            // and refreshes the panel to show that.
            if (!BigPimpinIntro.IsActivated())
            {
                EscortProductRegistry.SetListed(activeProduct, false);
                try
                {
                    try
                    {
                        _updatingListed = true;
                        __instance.UpdateListed();
                    }
                    catch { }
                }
                finally
                {
                    // Cleared in finally so that a failed refresh cannot leave later toggles
                    // permanently ignored.
                    _updatingListed = false;
                }
                return false;
            }

            try
            {
                // Flips the stored state: a listed product becomes unlisted and an unlisted one
                // becomes listed.
                var newState = !EscortProductRegistry.IsListed(activeProduct);
                EscortProductRegistry.SetListed(activeProduct, newState);
                try
                {
                    try
                    {
                        _updatingListed = true;
                        __instance.UpdateListed();
                    }
                    catch { }
                }
                finally
                {
                    _updatingListed = false;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }

    // EarlyRegister before game's ProductManagerLoader.
    [HarmonyPatch(typeof(ScheduleOne.Persistence.Loaders.ProductManagerLoader), "Load")]
    internal static class Patch_ProductManagerLoader_Load
    {
        /// <summary>
        /// Limits the early-register message to the first load in a session.
        /// </summary>
        private static bool _loggedEarlyRegister;

        /// <summary>
        /// Runs before the game reads saved product data, so escort definitions are registered by
        /// the time the loader looks for them; the counts taken around RegisterAll feed only the
        /// log line.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(string mainPath)
        {
            try
            {
                int before = EscortProductRegistry.All.Count;
                EscortProductRegistry.RegisterAll();
                int after = EscortProductRegistry.All.Count;
                if (!_loggedEarlyRegister)
                {
                    _loggedEarlyRegister = true;
                    MelonLogger.Msg("[bigpimpin] early Register before ProductManagerLoader.Load " +
                                    "(definitions: " + before + " -> " + after + "; path='" + mainPath + "')");
                }
            }
            catch (Exception e)
            {
                // A failure is logged and loading continues without the early registration.
                MelonLogger.Warning("[bigpimpin] early Register failed (fail-open): " + e.Message);
            }
        }
    }

    // Purge legacy escort NPC IDs from the save folders and the NPC registry.
    [HarmonyPatch(typeof(ScheduleOne.Persistence.Loaders.NPCsLoader), "Load")]
    internal static class Patch_NPCsLoader_Load_LegacyCleanup
    {
        /// <summary>
        /// Runs after the game has loaded NPCs, so the registry already holds any legacy escorts to
        /// purge.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(string mainPath)
        {
            try { Run(mainPath); }
            catch (Exception e)
            {
                MelonLogger.Warning("[bigpimpin] legacy cleanup failed (fail-open): " + e.Message);
            }
        }

        /// <summary>
        /// Matched case-insensitively against the start of save folder names and NPC IDs.
        /// </summary>
        private static readonly string[] LegacyPrefixes =
        {
            "bp_escort_velvet_",
            "bp_escort_harbor_",
            "bp_escort_slot_",
        };

        /// <summary>
        /// Clears disk data first, then in-memory NPCs, and logs only when at least one item was
        /// removed.
        /// </summary>
        private static void Run(string mainPath)
        {
            int foldersRemoved = PurgeLegacySaveFolders(mainPath);
            int registryRemoved = PurgeLegacyRegistryEntries();
            if (foldersRemoved > 0 || registryRemoved > 0)
            {
                MelonLogger.Msg("[bigpimpin] legacy escort cleanup — " +
                                "disk folders removed: " + foldersRemoved + ", " +
                                "registry entries removed: " + registryRemoved + ".");
            }
        }

        /// <summary>
        /// Deletes each direct subfolder of mainPath/NPCs whose name has a legacy prefix. A folder
        /// named BP_ESCORT_HARBOR_2 matches because the comparison ignores case. A deletion that
        /// fails is logged and skipped, so the count covers only successful deletes.
        /// </summary>
        private static int PurgeLegacySaveFolders(string mainPath)
        {
            int removed = 0;
            try
            {
                // Blank or missing paths return 0 without touching the disk.
                if (string.IsNullOrWhiteSpace(mainPath)) return 0;
                string npcsDir = System.IO.Path.Combine(mainPath, "NPCs");
                if (!System.IO.Directory.Exists(npcsDir)) return 0;

                foreach (string dir in System.IO.Directory.GetDirectories(npcsDir))
                {
                    string folder = System.IO.Path.GetFileName(dir);
                    if (!IsLegacyId(folder))
                    {
                        continue;
                    }

                    try
                    {
                        System.IO.Directory.Delete(dir, recursive: true);
                        removed++;
                    }
                    catch (Exception inner)
                    {
                        MelonLogger.Warning("[bigpimpin] failed to delete '" + dir + "': " + inner.Message);
                    }
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[bigpimpin] disk scan failed: " + e.Message);
            }
            return removed;
        }

        private static int PurgeLegacyRegistryEntries()
        {
            int removed = 0;
            try
            {
                var registry = ScheduleOne.NPCs.NPCManager.NPCRegistry;
                if (registry == null) return 0;
                // Matches are collected first and removed afterwards, because removing while
                // indexing the registry would shift later entries past the loop index.
                var toRemove = new System.Collections.Generic.List<ScheduleOne.NPCs.NPC>();
                for (int i = 0; i < registry.Count; i++)
                {
                    var npc = registry[i];
                    if (npc == null) continue;
                    string id = null;
                    try { id = npc.ID; } catch { }
                    if (string.IsNullOrEmpty(id)) continue;
                    if (IsLegacyId(id)) toRemove.Add(npc);
                }
                foreach (var npc in toRemove)
                {
                    try { registry.Remove(npc); } catch { }
                    try { if (npc != null && npc.gameObject != null) UnityEngine.Object.Destroy(npc.gameObject); } catch { }
                    // Counted for every matched NPC, even when Remove or Destroy threw inside its
                    // own catch.
                    removed++;
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[bigpimpin] registry scan failed: " + e.Message);
            }
            return removed;
        }

        private static bool IsLegacyId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < LegacyPrefixes.Length; i++)
            {
                if (id.StartsWith(LegacyPrefixes[i], System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    // Fist hits on escort work slots are registered as punches.
    [HarmonyPatch(typeof(ScheduleOne.NPCs.NPCHealth), "TakeDamage")]
    internal static class Patch_NPCHealth_TakeDamage_EscortSlap
    {
        /// <summary>
        /// Cached PunchController; the lookup is repeated on each fist check until one is found.
        /// </summary>
        private static ScheduleOne.Combat.PunchController _punch;

        /// <summary>
        /// Records whether the NPC was already knocked out before this hit, and passes it to the
        /// postfix through __state.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ScheduleOne.NPCs.NPCHealth __instance, out bool __state)
        {
            __state = false;
            try { if (__instance != null) __state = __instance.IsKnockedOut; } catch { }
        }

        /// <summary>
        /// Only positive damage to a resolved escort slot with a non-blank key that counts as a
        /// fist hit is registered. The flag passed is true only when this call moved the NPC from
        /// not knocked out to knocked out: false before and true after gives true, while true
        /// before gives false.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ScheduleOne.NPCs.NPCHealth __instance, float damage, bool __state)
        {
            try
            {
                if (__instance == null) return;
                if (damage <= 0f) return;
                var npc = __instance.npc;
                if (npc == null) return;
                string id = null; try { id = npc.ID; } catch { }
                if (string.IsNullOrWhiteSpace(id)) return;

                string key; EscortTier tier;
                if (!bigpimpin.NPC.EscortNPCRegistry.TryResolveEscortSlot(id, out key, out tier)) return;
                if (string.IsNullOrWhiteSpace(key)) return;

                if (!IsFistHit()) return;

                bool wasKO = __state;
                bool isKO = false; try { isKO = __instance.IsKnockedOut; } catch { }
                bool justKnockedOutByThisPunch = (!wasKO) && isKO;

                EscortStockManager.RegisterPunch(key, tier, justKnockedOutByThisPunch);
                // Save data is pushed right after each registered punch.
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
            catch (Exception e)
            {
                BPLog.DebugWarn("[bigpimpin] EscortSlapPatch: " + e.Message);
            }
        }

        /// <summary>
        /// With no PunchController found, or on any exception, every qualifying hit counts as a
        /// fist hit; otherwise the result is whether the controller is punching at that moment.
        /// </summary>
        private static bool IsFistHit()
        {
            try
            {
                if (_punch == null)
                {
                    try { _punch = UnityEngine.Object.FindObjectOfType<ScheduleOne.Combat.PunchController>(); } catch { }
                }
                if (_punch == null) return true;
                return _punch.IsPunching;
            }
            catch { return true; }
        }
    }

    // Escorts never call the police.
    internal static class EscortNoPoliceCallPatch
    {
        /// <summary>
        /// Keeps the suppression trace to one line per process, shared by all the police-call hooks
        /// below.
        /// </summary>
        private static bool _loggedSuppress;

        /// <summary>
        /// Resolves escort status through the behaviour's Npc; a null behaviour or any exception
        /// means not an escort.
        /// </summary>
        internal static bool IsEscortBehaviour(ScheduleOne.NPCs.Behaviour.CallPoliceBehaviour beh)
        {
            try
            {
                if (beh == null) return false;
                return IsEscortNpc(beh.Npc);
            }
            catch { return false; }
        }

        /// <summary>
        /// Shared test used by every hook in this class: an escort is any NPC whose non-blank ID
        /// resolves to an escort slot.
        /// </summary>
        internal static bool IsEscortNpc(ScheduleOne.NPCs.NPC npc)
        {
            try
            {
                if (npc == null) return false;
                string id = null;
                try { id = npc.ID; } catch { }
                if (string.IsNullOrWhiteSpace(id)) return false;

                string key; EscortTier tier;
                return bigpimpin.NPC.EscortNPCRegistry.TryResolveEscortSlot(id, out key, out tier);
            }
            catch { return false; }
        }

        private static void TraceSuppressOnce()
        {
            if (_loggedSuppress) return;
            _loggedSuppress = true;
            try { bigpimpin.Helper.BPLog.Debug("[handover] escort police-call suppressed (escorts never alarm police)."); }
            catch { }
        }

        /// <summary>
        /// Skipping Activate stops an escort's police call from starting.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.NPCs.Behaviour.CallPoliceBehaviour), "Activate")]
        internal static class Patch_Activate
        {
            private static bool Prefix(ScheduleOne.NPCs.Behaviour.CallPoliceBehaviour __instance)
            {
                try
                {
                    if (IsEscortBehaviour(__instance))
                    {
                        TraceSuppressOnce();
                        return false;
                    }
                }
                catch { }
                return true;
            }
        }

        /// <summary>
        /// Per-frame updates are also skipped for escorts, without tracing, so an already running
        /// call makes no progress.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.NPCs.Behaviour.CallPoliceBehaviour), "BehaviourUpdate")]
        internal static class Patch_BehaviourUpdate
        {
            private static bool Prefix(ScheduleOne.NPCs.Behaviour.CallPoliceBehaviour __instance)
            {
                try { if (IsEscortBehaviour(__instance)) return false; }
                catch { }
                return true;
            }
        }

        /// <summary>
        /// Blocks the final step of the call as well, covering a call that reached this stage by
        /// another route.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.NPCs.Behaviour.CallPoliceBehaviour), "FinalizeCall")]
        internal static class Patch_FinalizeCall
        {
            private static bool Prefix(ScheduleOne.NPCs.Behaviour.CallPoliceBehaviour __instance)
            {
                try
                {
                    if (IsEscortBehaviour(__instance))
                    {
                        TraceSuppressOnce();
                        return false;
                    }
                }
                catch { }
                return true;
            }
        }

        /// <summary>
        /// NPCActions offers a separate networked call path, so it is blocked on its own.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.NPCs.Actions.NPCActions), "CallPolice_Networked")]
        internal static class Patch_NPCActions_CallPolice
        {
            private static bool Prefix(ScheduleOne.NPCs.Actions.NPCActions __instance)
            {
                try
                {
                    ScheduleOne.NPCs.NPC npc = null;
                    // The cast to object makes this a plain reference check instead of Unity's
                    // overloaded null test; the field read stays inside a try because it can still
                    // throw.
                    try { npc = (object)__instance != null ? __instance.npc : null; } catch { }
                    if (IsEscortNpc(npc))
                    {
                        TraceSuppressOnce();
                        return false;
                    }
                }
                catch { }
                return true;
            }
        }

        /// <summary>
        /// The whole civilian threat response is skipped for escorts, not only the police call
        /// inside it.
        /// </summary>
        [HarmonyPatch(typeof(ScheduleOne.NPCs.Responses.NPCResponses_Civilian), "ExecuteThreatResponse")]
        internal static class Patch_Civilian_ExecuteThreatResponse
        {
            private static bool Prefix(ScheduleOne.NPCs.Responses.NPCResponses_Civilian __instance)
            {
                try
                {
                    ScheduleOne.NPCs.NPC npc = null;
                    try { npc = __instance?.npc; } catch { }
                    if (IsEscortNpc(npc))
                    {
                        TraceSuppressOnce();
                        return false;
                    }
                }
                catch { }
                return true;
            }
        }
    }

    // CLIENT-SIDE stale-ref guard.
    [HarmonyPatch(typeof(ScheduleOne.NPCs.Behaviour.CustomerAttendDealBehaviour), "Activate")]
    internal static class EscortWaitForDeliveryGuardPatch
    {
        private static bool _loggedOnce;

        /// <summary>
        /// Skips Activate when the instance is null, when reading _location throws, or when it is
        /// null. Unlike the other hooks, an exception here also skips the original, so this guard
        /// fails closed.
        /// </summary>
        private static bool Prefix(ScheduleOne.NPCs.Behaviour.CustomerAttendDealBehaviour __instance)
        {
            try
            {
                if (__instance == null) return false;
                object loc = null;
                try { loc = __instance._location; }
                catch { TraceOnce(); return false; }

                if (loc == null) { TraceOnce(); return false; }
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Runs for every instance of this behaviour, escort or not; returning null swallows any
        /// exception from Activate or the prefix, and it is traced once.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception == null) return null;
            TraceOnce();
            return null;
        }

        private static void TraceOnce()
        {
            if (_loggedOnce) return;
            _loggedOnce = true;
            try { bigpimpin.Helper.BPLog.Debug("CustomerAttendDealBehaviour.Activate guarded (null/destroyed DeliveryLocation)"); }
            catch { }
        }
    }
}
