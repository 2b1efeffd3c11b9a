/*
 * Finds ATMs, vending machines and conversation locations in the loaded scene and keeps their
 * positions in three lists, once per scene load. Scan resolves each game type by its full name
 * through reflection and collects scene instances through GameCompat. It stores a PoiAnchor
 * snapshot for each instance and logs a summary. InWestville filters any of the lists down to
 * points inside that map region. ResetForSceneReload empties the lists and allows the next Scan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace bigpimpin.Helper
{
    internal static class WorldPoiScanner
    {
        /// <summary>
        /// A snapshot taken at scan time: position and active state are not updated if the object
        /// later moves or is toggled.
        /// </summary>
        public sealed class PoiAnchor
        {
            public Vector3 Position;
            public string ObjectName;
            public string TypeName;
            public bool ActiveInHierarchy;
        }

        private static bool _scanned;
        private static readonly List<PoiAnchor> _atms = new List<PoiAnchor>();
        private static readonly List<PoiAnchor> _vendingMachines = new List<PoiAnchor>();
        private static readonly List<PoiAnchor> _conversationLocations = new List<PoiAnchor>();

        public static IReadOnlyList<PoiAnchor> ATMs => _atms;
        public static IReadOnlyList<PoiAnchor> VendingMachines => _vendingMachines;
        public static IReadOnlyList<PoiAnchor> ConversationLocations => _conversationLocations;

        public static void ResetForSceneReload()
        {
            _atms.Clear();
            _vendingMachines.Clear();
            _conversationLocations.Clear();
            _scanned = false;
        }

        public static void Scan()
        {
            if (_scanned)
                return;
            // Set before scanning, so a scan that throws is not retried until ResetForSceneReload.
            _scanned = true;

            try
            {
                // Each ScanType catches its own errors, so a missing or failing type leaves only
                // its own list empty.
                ScanType("ScheduleOne.Money.ATM", _atms);
                ScanType("ScheduleOne.ObjectScripts.VendingMachine", _vendingMachines);
                ScanType("ScheduleOne.NPCs.Schedules.ConversationLocation", _conversationLocations);
                LogSummary();
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("poi-scan", "Scan exception: " + ex.Message);
            }
        }

        private static void ScanType(string fullTypeName, List<PoiAnchor> bucket)
        {
            try
            {
                Type t = ResolveIl2CppType(fullTypeName);
                if (t == null)
                {
                    BPLog.TraceWarn("poi-scan", $"type not found: '{fullTypeName}' (skip)");
                    return;
                }

                var found = Compat.GameCompat.FindObjectsByType(t);
                if (found == null || found.Count == 0)
                {
                    BPLog.Trace("poi-scan", $"type='{fullTypeName}' 0 instances in scene");
                    return;
                }

                int added = 0;
                for (int i = 0; i < found.Count; i++)
                {
                    var obj = found[i];
                    if (obj == null) continue;
                    var comp = Compat.GameCompat.TryCast<Component>(obj);
                    if (comp == null || comp.transform == null) continue;
                    // Objects whose scene is not valid, such as prefab assets, are skipped, so
                    // only placed instances are recorded.
                    if (!comp.gameObject.scene.IsValid()) continue;

                    // Entries are appended, so scanning twice without a reset would duplicate
                    // them; the _scanned flag prevents that.
                    bucket.Add(new PoiAnchor
                    {
                        Position = comp.transform.position,
                        ObjectName = comp.gameObject.name ?? "?",
                        TypeName = fullTypeName,
                        ActiveInHierarchy = comp.gameObject.activeInHierarchy
                    });
                    added++;
                }

                BPLog.Trace("poi-scan", $"type='{fullTypeName}' resolved {found.Count} -> {added} scene instances");
            }
            catch (Exception ex)
            {
                BPLog.TraceWarn("poi-scan", $"ScanType('{fullTypeName}') exception: " + ex.Message);
            }
        }

        private static Type ResolveIl2CppType(string fullName)
        {
            try
            {
                // Type.GetType without an assembly name looks only in the calling assembly and the
                // core library. For that reason, the loop below searches every loaded assembly and
                // returns the first match.
                Type t = Type.GetType(fullName);
                if (t != null) return t;

                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // An assembly that throws on lookup is skipped, and the search goes on.
                        t = asm.GetType(fullName);
                        if (t != null) return t;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        private static void LogSummary()
        {
            BPLog.Trace("poi-scan", "===== World POI Scan =====");
            DumpBucket("ATM", _atms);
            DumpBucket("VendingMachine", _vendingMachines);
            DumpBucket("ConversationLocation", _conversationLocations);
            BPLog.Trace("poi-scan", "==========================");
        }

        private static void DumpBucket(string kind, List<PoiAnchor> bucket)
        {
            if (bucket.Count == 0)
            {
                BPLog.Trace("poi-scan", $"{kind}: (none)");
                return;
            }
            BPLog.Trace("poi-scan", $"{kind}: {bucket.Count} instance(s)");
            // At most 20 entries per list are logged; the count line above still shows the full
            // size.
            int dump = Mathf.Min(bucket.Count, 20);
            for (int i = 0; i < dump; i++)
            {
                var p = bucket[i];
                BPLog.Trace("poi-scan", $"  [{i}] pos={p.Position} name='{p.ObjectName}' active={p.ActiveInHierarchy}");
            }
        }

        /// <summary>
        /// Evaluated lazily, so the map lookup and all region tests run again each time the result
        /// is enumerated.
        /// </summary>
        public static IEnumerable<PoiAnchor> InWestville(IReadOnlyList<PoiAnchor> bucket)
        {
            Vector3 westvilleAnchor = new Vector3(-130f, -3f, 74f);
            const float WestvilleRadius = 220f;
            ScheduleOne.Map.Map map = null;
            try { map = ScheduleOne.DevUtilities.Singleton<ScheduleOne.Map.Map>.Instance; } catch { }

            for (int i = 0; i < bucket.Count; i++)
            {
                var p = bucket[i];
                bool inRegion = false;
                if (map != null)
                {
                    try
                    {
                        inRegion = map.GetRegionFromPosition(p.Position) ==
                                   ScheduleOne.Map.EMapRegion.Westville;
                    }
                    catch { }
                }
                // The radius test is a fallback for when the map is missing, throws, or names
                // another region, and a point passes if either test does. Example: (60, 0, 74) is
                // 190 units from the anchor horizontally, within 220, so it is returned even if
                // the map gives another region.
                if (!inRegion)
                {
                    Vector3 d = p.Position - westvilleAnchor;
                    d.y = 0f;
                    inRegion = d.sqrMagnitude <= WestvilleRadius * WestvilleRadius;
                }
                if (inRegion)
                    yield return p;
            }
        }
    }
}
