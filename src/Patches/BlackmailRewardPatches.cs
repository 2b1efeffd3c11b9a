/*
 * Turns blackmail leverage into game effects through Harmony patches on the game's shop, police
 * and curfew code. Some patch classes name a fixed method. The rest find their targets when
 * patches are applied: ResolveGameType resolves a few game type names across the loaded
 * assemblies, and FindMethods keeps the declared methods whose type name, exact return type and
 * method name pass keyword filters. Shop price results are scaled by the factor BlackmailManager
 * gives for the shop instance. Police and curfew methods are skipped, with any bool result forced
 * to false, when BlackmailManager says to block. ReapplyActiveLeverage runs after a load and,
 * through LiftStandingCurfewAndCheckpoints, switches off a curfew and checkpoints that were
 * already on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.GameTime;
using ScheduleOne.Law;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;
using ScheduleOne.Police;
using ScheduleOne.UI.Phone.Messages;
using ScheduleOne.UI.Shop;
using bigpimpin.Helper;

namespace bigpimpin.Patches
{
    using NPC = ScheduleOne.NPCs.NPC;

    /// <summary>
    /// Blackmail rewards: business discount, and applying leverage against
    /// police searches and curfew enforcement.
    /// </summary>
    internal static class BlackmailRewardPatches
    {
        /// <summary>
        /// One flag per kind of log message, shared by all nested patch classes. Each flag is set
        /// on its first log and never cleared, so each message kind appears once while the process
        /// runs.
        /// </summary>
        private static bool _loggedDiscount;
        private static bool _loggedSearchBlock;
        private static bool _loggedCurfewBlock;
        private static bool _loggedCheckpointBlock;
        /// <summary>
        /// Real-time stamp of the last discount-miss line. It starts at 0, so a miss in the first
        /// five seconds after startup is also throttled.
        /// </summary>
        private static float _lastDiagLogTime;
        /// <summary>
        /// Minimum gap, in real seconds, between two discount-miss lines written by
        /// LogDiscountMissReason.
        /// </summary>
        private const float DiagLogIntervalSeconds = 5f;
        /// <summary>
        /// Set after LiftStandingCurfewAndCheckpoints logs its first success, so later lifts stay
        /// silent.
        /// </summary>
        private static bool _loggedReapply;

        /// <summary>
        /// Clamps the configured percent to 0..100 and turns it into a price multiplier: 25 gives
        /// 0.75, 150 is clamped to 100 and gives 0, and -10 is clamped to 0 and gives 1.
        /// </summary>
        private static float DiscountMultiplier()
        {
            int pct = ModConfig.BlackmailBusinessDiscountPercent;
            if (pct < 0) pct = 0;
            if (pct > 100) pct = 100;
            return 1f - (pct / 100f);
        }

        /// <summary>
        /// Diagnostic logging, called only when a shop-price Postfix applied no
        /// discount. Throttled to one line per interval.
        /// </summary>
        private static void LogDiscountMissReason(object ctx)
        {
            // Any failure during diagnosis is swallowed, so logging can never break the patched
            // price getter that called it.
            try
            {
                // realtimeSinceStartup ignores Time.timeScale, so the throttle keeps counting
                // while the game is paused or sped up.
                float now = UnityEngine.Time.realtimeSinceStartup;
                if (now - _lastDiagLogTime < DiagLogIntervalSeconds) return;
                _lastDiagLogTime = now;
                // The BlackmailManager diagnosis is built only after the throttle check passes, so
                // it runs at most once per interval.
                BPLog.Debug("Shop-discount skip: " + BlackmailManager.DiagnoseDiscountForContext(ctx));
            }
            catch { }
        }

        /// <summary>
        /// Re-applies the mayor curfew/checkpoint leverage after a save load.
        /// Logs the current leverage state and, when the mayor leverage is active,
        /// lifts the standing curfew and checkpoints.
        /// </summary>
        public static void ReapplyActiveLeverage()
        {
            try
            {
                // All three states are read for the log line, but only the mayor state decides
                // whether anything changes.
                bool businessUnlocked = BlackmailManager.IsUnlocked(BlackmailTargetClass.BusinessOwner);
                bool copActive = BlackmailManager.IsActive(BlackmailTargetClass.Cop);
                bool mayorActive = BlackmailManager.ShouldBlockCurfew();

                BPLog.Debug(
                    $"[blackmail] reapply leverage after load: business={businessUnlocked} cop={copActive} mayor={mayorActive}");

                if (!mayorActive) return;

                // The callee checks ShouldBlockCurfew again and also requires the host, so on a
                // client this call changes nothing.
                LiftStandingCurfewAndCheckpoints();
            }
            catch { }
        }

        /// <summary>
        /// Host only: disables the four city checkpoints and the curfew while the
        /// mayor leverage is active.
        /// </summary>
        public static void LiftStandingCurfewAndCheckpoints()
        {
            try
            {
                // Only the host changes curfew and checkpoint state; on a client, and when mayor
                // leverage is off, this method returns without touching either manager.
                if (!BlackmailManager.ShouldBlockCurfew()) return;
                if (!NetworkHelper.IsHost) return;

                try
                {
                    CheckpointManager checkpoints = null;
                    // The singleton lookup has its own try, so a missing or not-yet-created
                    // manager just leaves the reference null.
                    try { checkpoints = NetworkSingleton<CheckpointManager>.Instance; } catch { }
                    if (checkpoints != null)
                    {
                        // Disables each of the four locations in turn. These calls pass false,
                        // which Patch_CheckpointManager_SetEnabled lets through unchanged.
                        checkpoints.SetCheckpointEnabled(CheckpointManager.ECheckpointLocation.Checkpoint1, false, 0);
                        checkpoints.SetCheckpointEnabled(CheckpointManager.ECheckpointLocation.Checkpoint2, false, 0);
                        checkpoints.SetCheckpointEnabled(CheckpointManager.ECheckpointLocation.Checkpoint3, false, 0);
                        checkpoints.SetCheckpointEnabled(CheckpointManager.ECheckpointLocation.Checkpoint4, false, 0);
                    }
                }
                catch { }

                // Kept in a separate try from the checkpoint block, so a failure there still lets
                // the curfew be disabled.
                try
                {
                    CurfewManager curfew = null;
                    try { curfew = NetworkSingleton<CurfewManager>.Instance; } catch { }
                    // Patch_CurfewManager_Enable refuses later Enable calls while mayor leverage
                    // lasts.
                    if (curfew != null) curfew.Disable();
                }
                catch { }

                // Only the first success is logged; later calls repeat the work without a log
                // line.
                if (!_loggedReapply)
                {
                    _loggedReapply = true;
                    BPLog.Debug("[blackmail] mayor leverage: standing curfew disabled + checkpoints cleared.");
                }
            }
            catch { }
        }

        // Game type names, relative to the game namespace.
        private static readonly string[] _shopTypeSuffixes =
        {
            "UI.Shop.Cart",
            "UI.PawnShopInterface",
            "UI.Phone.Delivery.DeliveryShop",
        };

        /// <summary>
        /// Types searched for police methods. After lowercasing, each suffix contains "seizure",
        /// "bodysearch" or "search", so each resolved type also passes IsPoliceSearchType.
        /// </summary>
        private static readonly string[] _policeTypeSuffixes =
        {
            "Effects.Seizure",
            "UI.BodySearchScreen",
            "UI.Items.FilterConfigPanel+SearchCategory",
        };

        /// <summary>
        /// Curfew types. Each contains "curfew" once lowercased, so each one that resolves passes
        /// IsCurfewType.
        /// </summary>
        private static readonly string[] _curfewTypeSuffixes =
        {
            "Law.CurfewManager",
            "Law.CurfewInstance",
            "Law.ViolatingCurfew",
        };

        // The game types may live under either namespace prefix, so both are tried.
        private static readonly string[] _gameNamespacePrefixes =
        {
            "Il2CppScheduleOne.",
            "ScheduleOne.",
        };

        /// <summary>
        /// Scans only the loaded assemblies whose name contains Assembly-CSharp or
        /// Il2CppScheduleOne. It tries the two prefixes in order: "Law.CurfewManager" is looked up
        /// as "Il2CppScheduleOne.Law.CurfewManager" and then as "ScheduleOne.Law.CurfewManager". It
        /// returns the first hit, or null when nothing matches or the scan throws.
        /// </summary>
        private static Type ResolveGameType(string suffix)
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int a = 0; a < assemblies.Length; a++)
                {
                    Assembly assembly = assemblies[a];
                    string assemblyName;
                    // An assembly whose name cannot be read is skipped instead of ending the whole
                    // scan.
                    try { assemblyName = assembly.GetName().Name ?? string.Empty; }
                    catch { continue; }
                    if (!assemblyName.Contains("Assembly-CSharp") && !assemblyName.Contains("Il2CppScheduleOne"))
                        continue;

                    foreach (string prefix in _gameNamespacePrefixes)
                    {
                        try
                        {
                            // With throwOnError false, a missing type gives null. The try still
                            // covers assemblies whose type loading throws.
                            Type type = assembly.GetType(prefix + suffix, false);
                            if (type != null) return type;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Enumerates only methods declared on the given types — never the whole
        /// assembly — filtered by return type and name.
        /// </summary>
        private static IEnumerable<MethodBase> FindMethods(Type returnType, Func<Type, bool> typeFilter, Func<MethodInfo, bool> methodFilter, string[] typeSuffixes)
        {
            // Results are collected eagerly into a list. Each patch's Prepare calls TargetMethods
            // itself, so this reflection scan runs again when Harmony asks for the targets.
            List<MethodBase> results = new List<MethodBase>();
            try
            {
                for (int s = 0; s < typeSuffixes.Length; s++)
                {
                    Type type = ResolveGameType(typeSuffixes[s]);
                    // The type filter checks again after the suffix lookup; a type that resolves
                    // but fails the filter adds no methods.
                    if (type == null || !typeFilter(type)) continue;

                    MethodInfo[] methods;
                    try
                    {
                        // DeclaredOnly keeps inherited members, such as those from base classes or
                        // object, out of the target set.
                        methods = type.GetMethods(
                            BindingFlags.Public | BindingFlags.NonPublic |
                            BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    }
                    catch { continue; }

                    for (int i = 0; i < methods.Length; i++)
                    {
                        MethodInfo method = methods[i];
                        // Abstract and open generic methods have no concrete body to patch, so
                        // they are dropped.
                        if (method == null || method.IsAbstract || method.ContainsGenericParameters)
                            continue;
                        // Skip property accessors and synthetic members.
                        if (method.IsSpecialName) continue;
                        // The return type must match exactly. A float search does not pick up
                        // double getters, and void methods are matched with typeof(void).
                        if (method.ReturnType != returnType) continue;
                        if (!methodFilter(method)) continue;

                        results.Add(method);
                    }
                }
            }
            catch { }
            // Returns an empty list on failure, which makes the caller's Prepare return false.
            return results;
        }

        private static bool IsShopType(Type type)
        {
            // FullName includes the namespace, so a type in a namespace containing "shop" matches
            // even if its own name does not.
            string full = (type.FullName ?? type.Name).ToLowerInvariant();
            return ContainsAny(full, "shop", "store", "vendor", "merchant", "business");
        }

        private static bool IsPoliceSearchType(Type type)
        {
            string full = (type.FullName ?? type.Name).ToLowerInvariant();
            return ContainsAny(full, "bodysearch", "search", "seizure", "contraband");
        }

        private static bool IsCurfewType(Type type)
        {
            string full = (type.FullName ?? type.Name).ToLowerInvariant();
            return full.Contains("curfew");
        }

        // Method-name heuristics only; intentionally broad.
        private static bool IsPriceMethod(MethodInfo method)
        {
            // The name is lowercased before the substring tests. GetTotalPrice and GetUnitCost
            // pass; GetTotal, which has none of the five words, does not.
            string name = method.Name.ToLowerInvariant();
            if (!ContainsAny(name, "price", "cost", "value", "amount", "purchase"))
                return false;
            return !ContainsAny(name, "set_", "add_", "remove_");
        }

        private static bool IsBlockableMethod(MethodInfo method)
        {
            // The exclusions are checked first and win. A name like SaveSearchState contains
            // "search" but is rejected for "save". Any name containing "update" is also rejected,
            // so Update-style methods are never blocked. Because "can", "check", "start" and
            // "should" are broad, names such as CanSearch or Start pass.
            string name = method.Name.ToLowerInvariant();
            // Never block persistence housekeeping.
            if (ContainsAny(name, "save", "load", "serialize", "deserialize", "shouldsave"))
                return false;
            return ContainsAny(name,
                "search", "bust", "curfew", "contraband", "seize", "arrest", "fine",
                "check", "can", "should", "apply", "begin", "start", "enforce") &&
                   !ContainsAny(name, "set_", "add_", "remove_", "update");
        }

        // Whether a shop instance reads as a pawn-shop (inverse-modifier) context.
        private static bool IsPawnContext(object instance)
        {
            try
            {
                // Case-insensitive match on the runtime type's short name: PawnShopInterface
                // matches, Cart and DeliveryShop do not.
                return instance != null && (instance.GetType().Name ?? string.Empty)
                    .IndexOf("PawnShop", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds "the NPC" on an object: a direct NPC instance first, then
        /// fields, then readable properties.
        /// </summary>
        private static NPC ResolveNpc(object instance)
        {
            // Tries a direct cast first, then instance fields, then readable instance properties,
            // and returns the first non-null NPC. With several NPC fields, the one chosen depends
            // on the order reflection lists them. Property getters are really invoked, and any
            // exception ends the search with null.
            try
            {
                if (instance == null) return null;
                if (instance is NPC direct) return direct;
                Type t = instance.GetType();
                FieldInfo[] fields = t.GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo f = fields[i];
                    if (f == null || !typeof(NPC).IsAssignableFrom(f.FieldType)) continue;
                    NPC npc = f.GetValue(instance) as NPC;
                    if (npc != null) return npc;
                }
                PropertyInfo[] props = t.GetProperties(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < props.Length; i++)
                {
                    PropertyInfo p = props[i];
                    if (p == null || !p.CanRead || !typeof(NPC).IsAssignableFrom(p.PropertyType)) continue;
                    NPC npc = p.GetValue(instance, null) as NPC;
                    if (npc != null) return npc;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses ordinal, case-sensitive Contains. Callers lowercase the value, and every needle
        /// passed is lowercase. A null or whitespace value gives false, and blank needles are
        /// ignored.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            for (int i = 0; i < needles.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(needles[i])
                    && value.Contains(needles[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Discount applies to shop prices only; the discount factor is resolved
        /// through the current shop instance (GetDiscountFactorForContext).
        /// </summary>
        [HarmonyPatch]
        internal static class Patch_BusinessOwnerPrice_Float
        {
            /// <summary>
            /// When no target is found, Prepare returns false and Harmony skips this patch class,
            /// so nothing is patched.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                foreach (MethodBase method in TargetMethods()) if (method != null) return true;
                return false;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return BlackmailRewardPatches.FindMethods(
                    typeof(float), BlackmailRewardPatches.IsShopType,
                    BlackmailRewardPatches.IsPriceMethod, _shopTypeSuffixes);
            }

            /// <summary>
            /// Runs after each matched float price method and may rewrite its return value.
            /// </summary>
            private static void Postfix(object __instance, ref float __result)
            {
                try
                {
                    // Zero and negative prices are returned unchanged.
                    if (__result <= 0f) return;
                    // Discount factor for this context: 1 when no discount applies.
                    // Pawn shops get the inverse factor.
                    float factor = BlackmailManager.GetDiscountFactorForContext(__instance);
                    // A factor of 1 or more means no discount. Such calls only feed the throttled
                    // diagnostic.
                    if (factor >= 1f)
                    {
                        LogDiscountMissReason(__instance);
                        return;
                    }
                    // Normal shops multiply by the factor. Pawn contexts multiply by 2 minus the
                    // factor, so with factor 0.8 a price of 100 becomes 80 in a shop and 120 in a
                    // pawn shop.
                    __result = __result * (IsPawnContext(__instance) ? (2f - factor) : factor);
                    if (!_loggedDiscount) { _loggedDiscount = true; BPLog.Debug("Blackmail discount applied to shop float price."); }
                }
                catch { }
            }
        }

        [HarmonyPatch]
        internal static class Patch_BusinessOwnerPrice_Int
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                foreach (MethodBase method in TargetMethods()) if (method != null) return true;
                return false;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return BlackmailRewardPatches.FindMethods(
                    typeof(int), BlackmailRewardPatches.IsShopType,
                    BlackmailRewardPatches.IsPriceMethod, _shopTypeSuffixes);
            }

            private static void Postfix(object __instance, ref int __result)
            {
                try
                {
                    if (__result <= 0) return;
                    // The same factor rules as the float variant, applied to int results.
                    float factor = BlackmailManager.GetDiscountFactorForContext(__instance);
                    if (factor >= 1f)
                    {
                        LogDiscountMissReason(__instance);
                        return;
                    }
                    float adjusted = IsPawnContext(__instance) ? (2f - factor) : factor;
                    // Rounds up and never goes below 1: 10 at factor 0.75 gives ceil(7.5) = 8, 1
                    // at factor 0.1 gives ceil(0.1) = 1, and a pawn price of 10 at 0.75 gives
                    // ceil(12.5) = 13.
                    __result = Math.Max(1, (int)Math.Ceiling(__result * adjusted));
                    if (!_loggedDiscount) { _loggedDiscount = true; BPLog.Debug("Blackmail discount applied to shop int price."); }
                }
                catch { }
            }
        }

        /// <summary>
        /// Police: while cop leverage is active, refuse search decisions for
        /// instances whose NPC BlackmailManager says to block.
        /// </summary>
        [HarmonyPatch]
        internal static class Patch_PoliceSearch_Bool
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                foreach (MethodBase method in TargetMethods()) if (method != null) return true;
                return false;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return BlackmailRewardPatches.FindMethods(
                    typeof(bool), BlackmailRewardPatches.IsPoliceSearchType,
                    BlackmailRewardPatches.IsBlockableMethod, _policeTypeSuffixes);
            }

            /// <summary>
            /// Returning false skips the original method, so callers see __result = false. Any
            /// exception returns true, so the game's own check still runs.
            /// </summary>
            private static bool Prefix(object __instance, ref bool __result)
            {
                try
                {
                    // The global cop check comes first, so ResolveNpc's reflection runs only while
                    // cop leverage is active.
                    if (!BlackmailManager.IsActive(BlackmailTargetClass.Cop)) return true;
                    NPC npc = ResolveNpc(__instance);
                    // npc may be null when the instance holds no NPC; ShouldBlockPoliceSearch
                    // decides what happens then.
                    if (!BlackmailManager.ShouldBlockPoliceSearch(npc)) return true;
                    __result = false;
                    if (!_loggedSearchBlock) { _loggedSearchBlock = true; BPLog.Debug("Blackmail blocked a police/search bool check."); }
                    return false;
                }
                catch { return true; }
            }
        }

        [HarmonyPatch]
        internal static class Patch_PoliceSearch_Void
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                foreach (MethodBase method in TargetMethods()) if (method != null) return true;
                return false;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return BlackmailRewardPatches.FindMethods(
                    typeof(void), BlackmailRewardPatches.IsPoliceSearchType,
                    BlackmailRewardPatches.IsBlockableMethod, _policeTypeSuffixes);
            }

            /// <summary>
            /// Makes the same decision as the bool variant, but there is no result to set:
            /// returning false just skips the method body.
            /// </summary>
            private static bool Prefix(object __instance)
            {
                try
                {
                    if (!BlackmailManager.IsActive(BlackmailTargetClass.Cop)) return true;
                    NPC npc = ResolveNpc(__instance);
                    if (!BlackmailManager.ShouldBlockPoliceSearch(npc)) return true;
                    if (!_loggedSearchBlock) { _loggedSearchBlock = true; BPLog.Debug("Blackmail blocked a police/search action."); }
                    return false;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// Blocks PoliceOfficer.BeginBodySearch, ConductBodySearch and
        /// CheckNewInvestigation for officers BlackmailManager says to block
        /// while cop leverage is active.
        /// </summary>
        [HarmonyPatch(typeof(PoliceOfficer), "BeginBodySearch")]
        internal static class Patch_PoliceOfficer_BeginBodySearch
        {
            /// <summary>
            /// __instance is the officer. ResolveNpc returns it directly if it is an NPC and
            /// otherwise searches its fields and properties.
            /// </summary>
            private static bool Prefix(PoliceOfficer __instance)
            {
                try
                {
                    if (!BlackmailManager.IsActive(BlackmailTargetClass.Cop)) return true;
                    NPC npc = ResolveNpc(__instance);
                    if (!BlackmailManager.ShouldBlockPoliceSearch(npc)) return true;

                    if (!_loggedSearchBlock)
                    {
                        _loggedSearchBlock = true;
                        BPLog.Debug("Blackmail blocked PoliceOfficer.BeginBodySearch (cop leverage).");
                    }
                    return false;
                }
                catch { return true; }
            }
        }

        [HarmonyPatch(typeof(PoliceOfficer), "ConductBodySearch")]
        internal static class Patch_PoliceOfficer_ConductBodySearch
        {
            private static bool Prefix(PoliceOfficer __instance)
            {
                try
                {
                    if (!BlackmailManager.IsActive(BlackmailTargetClass.Cop)) return true;
                    NPC npc = ResolveNpc(__instance);
                    if (!BlackmailManager.ShouldBlockPoliceSearch(npc)) return true;

                    if (!_loggedSearchBlock)
                    {
                        _loggedSearchBlock = true;
                        BPLog.Debug("Blackmail blocked PoliceOfficer.ConductBodySearch (cop leverage).");
                    }
                    return false;
                }
                catch { return true; }
            }
        }

        [HarmonyPatch(typeof(PoliceOfficer), "CheckNewInvestigation")]
        internal static class Patch_PoliceOfficer_CheckNewInvestigation
        {
            /// <summary>
            /// Uses the same cop check as the two body-search patches but writes no log line when
            /// it blocks.
            /// </summary>
            private static bool Prefix(PoliceOfficer __instance)
            {
                try
                {
                    if (!BlackmailManager.IsActive(BlackmailTargetClass.Cop)) return true;
                    NPC npc = ResolveNpc(__instance);
                    if (!BlackmailManager.ShouldBlockPoliceSearch(npc)) return true;

                    return false;
                }
                catch { return true; }
            }
        }

        [HarmonyPatch]
        internal static class Patch_Curfew_Bool
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                foreach (MethodBase method in TargetMethods()) if (method != null) return true;
                return false;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return BlackmailRewardPatches.FindMethods(
                    typeof(bool), BlackmailRewardPatches.IsCurfewType,
                    BlackmailRewardPatches.IsBlockableMethod, _curfewTypeSuffixes);
            }

            /// <summary>
            /// Unlike the police patches, this does not depend on the instance: while mayor
            /// leverage is active, every matched curfew bool method returns false.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                try
                {
                    if (!BlackmailManager.ShouldBlockCurfew()) return true;
                    __result = false;
                    if (!_loggedCurfewBlock) { _loggedCurfewBlock = true; BPLog.Debug("Blackmail blocked a curfew bool check."); }
                    return false;
                }
                catch { return true; }
            }
        }

        [HarmonyPatch]
        internal static class Patch_Curfew_Void
        {
            [HarmonyPrepare]
            private static bool Prepare()
            {
                foreach (MethodBase method in TargetMethods()) if (method != null) return true;
                return false;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return BlackmailRewardPatches.FindMethods(
                    typeof(void), BlackmailRewardPatches.IsCurfewType,
                    BlackmailRewardPatches.IsBlockableMethod, _curfewTypeSuffixes);
            }

            /// <summary>
            /// The void counterpart: every matched curfew action is skipped while mayor leverage is
            /// active.
            /// </summary>
            private static bool Prefix()
            {
                try
                {
                    if (!BlackmailManager.ShouldBlockCurfew()) return true;
                    if (!_loggedCurfewBlock) { _loggedCurfewBlock = true; BPLog.Debug("Blackmail blocked a curfew action."); }
                    return false;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// While the mayor leverage is active, CurfewManager.Enable is refused so
        /// the curfew is not re-activated.
        /// </summary>
        [HarmonyPatch(typeof(CurfewManager), "Enable")]
        internal static class Patch_CurfewManager_Enable
        {
            /// <summary>
            /// Stops the curfew from being turned back on after LiftStandingCurfewAndCheckpoints
            /// has disabled it.
            /// </summary>
            private static bool Prefix()
            {
                try
                {
                    if (!BlackmailManager.ShouldBlockCurfew()) return true;
                    if (!_loggedCurfewBlock) { _loggedCurfewBlock = true; BPLog.Debug("Blackmail blocked CurfewManager.Enable (mayor leverage)."); }
                    return false;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// While the mayor leverage is active, each checkpoint is disabled instead
        /// of being evaluated.
        /// </summary>
        [HarmonyPatch(typeof(CheckpointInstance), "Evaluate")]
        internal static class Patch_CheckpointInstance_Evaluate
        {
            /// <summary>
            /// Evaluate is not just skipped: the checkpoint is actively disabled, so one that is
            /// already on is turned off the next time it is evaluated.
            /// </summary>
            private static bool Prefix(CheckpointInstance __instance)
            {
                try
                {
                    if (!BlackmailManager.ShouldBlockCurfew()) return true;
                    // The null-conditional call has its own try, so a failed disable still skips
                    // Evaluate.
                    try { __instance?.DisableCheckpoint(); } catch { }
                    if (!_loggedCheckpointBlock) { _loggedCheckpointBlock = true; BPLog.Debug("Blackmail blocked CheckpointInstance.Evaluate (mayor leverage)."); }
                    return false;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// While the mayor leverage is active, CheckpointInstance.EnableCheckpoint
        /// is refused.
        /// </summary>
        [HarmonyPatch(typeof(CheckpointInstance), "EnableCheckpoint")]
        internal static class Patch_CheckpointInstance_Enable
        {
            /// <summary>
            /// Refuses the direct enable path, which the SetCheckpointEnabled rewrite below would
            /// not reach.
            /// </summary>
            private static bool Prefix(CheckpointInstance __instance)
            {
                try
                {
                    if (!BlackmailManager.ShouldBlockCurfew()) return true;
                    if (!_loggedCheckpointBlock) { _loggedCheckpointBlock = true; BPLog.Debug("Blackmail blocked CheckpointInstance.EnableCheckpoint (mayor leverage)."); }
                    return false;
                }
                catch { return true; }
            }
        }

        /// <summary>
        /// While the mayor leverage is active, every enable request to
        /// CheckpointManager.SetCheckpointEnabled is turned into a disable.
        /// </summary>
        [HarmonyPatch(typeof(CheckpointManager), "SetCheckpointEnabled")]
        internal static class Patch_CheckpointManager_SetEnabled
        {
            /// <summary>
            /// Lets the original run with its argument changed instead of skipping it, so the
            /// manager's own disable handling still runs.
            /// </summary>
            private static bool Prefix(ref bool enabled)
            {
                try
                {
                    if (!BlackmailManager.ShouldBlockCurfew()) return true;
                    // Disable requests pass unchanged, including the four made by
                    // LiftStandingCurfewAndCheckpoints.
                    if (!enabled) return true;
                    enabled = false;
                    if (!_loggedCheckpointBlock) { _loggedCheckpointBlock = true; BPLog.Debug("Blackmail forced SetCheckpointEnabled=false (mayor leverage)."); }
                    return true;
                }
                catch { return true; }
            }
        }
    }
}
