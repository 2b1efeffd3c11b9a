using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using ScheduleOne.DevUtilities;
using ScheduleOne.Map;
using NPCPoIMap = ScheduleOne.Map.NPCPoI;
using bigpimpin.Compat;

namespace bigpimpin.Helper;

/// <summary>
/// On-demand POI cache for roaming Stationary POIs inside Westville.
/// Lazy: scan triggered on first TryGetRandom (NavMesh guaranteed loaded at RoamAbout tick time).
/// Strict pool: only POIs snapped onto the NavMesh. NO raw positions, NO navmesh fallback.
/// If the cache is empty, TryGetRandom returns false.
/// </summary>
internal static class EscortRoamingPOI
{
    /// <summary>
    /// Horizontal radius around WestvilleAnchor. It is used only when the map singleton is missing
    /// or its region lookup throws. It is compared squared in IsInWestville, so 220 becomes 48400.
    /// </summary>
    private const float FallbackRadius = 220f;

    /// <summary>
    /// Centre of the fallback circle. Its y does not matter because IsInWestville drops the height
    /// from the offset.
    /// </summary>
    private static readonly Vector3 WestvilleAnchor = new Vector3(-130f, -3f, 74f);

    private static readonly List<Vector3> _westvillePOIs = new();
    /// <summary>
    /// Kept apart from the generic list so each entry keeps its own type. Both lists share one
    /// index range in TryGetRandomTyped.
    /// </summary>
    private static readonly List<TypedPOI> _typedPOIs = new();   // ATM / VendingMachine / Bar overlay
    /// <summary>
    /// Stays true after a failed or partial scan. Only ResetForSceneReload allows another scan.
    /// </summary>
    private static bool _scanned;

    /// <summary>
    /// Wipe the per-scene scan cache and clear the scanned flag, so the next
    /// <see cref="EnsureScanned"/> rebuilds POIs for the fresh scene.
    /// </summary>
    public static void ResetForSceneReload()
    {
        _westvillePOIs.Clear();
        _typedPOIs.Clear();
        _scanned = false;
    }

    /// <summary>
    /// POI-Schnappschuss-Count: generische Roaming-POIs + zusaetzliche typed
    /// (ATM/VendingMachine/Bar) Eintraege aus dem WorldPoiScanner. Triggert
    /// lazy <see cref="EnsureScanned"/>.
    /// </summary>
    public static int Count { get { EnsureScanned(); return _westvillePOIs.Count + _typedPOIs.Count; } }

    public static bool TryGetRandom(System.Random rng, out Vector3 poi)
    {
        // Callers get default(Vector3) whenever this returns false.
        poi = default;
        // Backward-compat: Wrapper liefert nur die Position (Type ignoriert).
        if (!TryGetRandomTyped(rng, out var typed)) return false;
        poi = typed.Position;
        return true;
    }

    /// <summary>
    /// Liefert zufaellig einen POI inklusive Caller-Intent. Generische Bewohner-POIs
    /// aus <see cref="_westvillePOIs"/> haben Type=Generic; ATM/VendingMachine/Bar
    /// kommen aus dem <see cref="WorldPoiScanner"/>-Overlay mit korrektem Typ.
    /// Triggert lazy <see cref="EnsureScanned"/>, damit der erste RoamAbout-Tick
    /// keinen leeren Cache trifft.
    /// </summary>
    public static bool TryGetRandomTyped(System.Random rng, out TypedPOI poi)
    {
        poi = default;
        EnsureScanned();
        int genericCount = _westvillePOIs.Count;
        int typedCount = _typedPOIs.Count;
        int total = genericCount + typedCount;
        if (total == 0) return false;

        // The pick is uniform over both lists together. With 30 generic and 10 typed entries, idx
        // runs 0..39, and 30..39 pick typed entries 0..9. A null rng always takes index 0: the
        // first generic entry, or the first typed entry when there are no generic ones.
        int idx = rng != null ? rng.Next(total) : 0;
        if (idx < genericCount)
        {
            poi = new TypedPOI(_westvillePOIs[idx], EscortPOIType.Generic);
            return true;
        }
        poi = _typedPOIs[idx - genericCount];
        return true;
    }

    /// <summary>
    /// Returns the live list, not a copy, so a later ResetForSceneReload empties what callers hold.
    /// </summary>
    public static IReadOnlyList<Vector3> All { get { EnsureScanned(); return _westvillePOIs; } }

    public static IReadOnlyList<TypedPOI> AllTyped { get { EnsureScanned(); return _typedPOIs; } }

    private static void EnsureScanned()
    {
        if (_scanned) return;
        // Set before the work so a throwing scan is not retried on every tick. Whatever was added
        // before the throw stays in the cache.
        _scanned = true;
        try
        {
            // Source: native ScheduleOne.Map.POI-Objekte, ohne NPCPoIs.
            var pois = UnityEngine.Object.FindObjectsOfType<POI>(true);
            if (pois != null)
            {
                // Geographischer Region-Filter: nur POIs in Westville.
                Map map = null;
                // A missing or throwing singleton leaves map null, which switches IsInWestville to
                // the radius test.
                try { map = Singleton<Map>.Instance; } catch { }
                for (int i = 0; i < pois.Length; i++)
                {
                    var pt = pois[i];
                    if (pt == null || pt.transform == null) continue;
                    try
                    {
                        // NPC POIs are skipped. If the cast itself throws, the POI is kept.
                        if (pt.TryCast<NPCPoIMap>() != null) continue;
                    }
                    catch { }
                    var pos = pt.transform.position;

                    if (!IsInWestville(map, pos))
                        continue;

                    try
                    // Snap to NavMesh: only accept POIs whose world position is on the navmesh.
                    {
                        // Stores the snapped point, not the raw one. POIs with no NavMesh within 5
                        // units are dropped, and POIs that snap to the same spot are both kept.
                        if (NavMesh.SamplePosition(pos, out var hit, 5f, NavMesh.AllAreas))
                            _westvillePOIs.Add(hit.position);
                    }
                    catch { }
                }
            }
            // Overlay: ATM/VendingMachine/Bar-Anker aus dem WorldPoiScanner, mit
            // demselben Westville-Filter und NavMesh-Snapping wie die generischen POIs.
            AppendTypedFromScanner(WorldPoiScanner.ATMs,                 EscortPOIType.ATM);
            // The scanner buckets are read only during this first scan. Anchors WorldPoiScanner
            // holds later are not picked up until ResetForSceneReload.
            AppendTypedFromScanner(WorldPoiScanner.VendingMachines,      EscortPOIType.VendingMachine);
            // Conversation locations are filed as Bar entries.
            AppendTypedFromScanner(WorldPoiScanner.ConversationLocations, EscortPOIType.Bar);

            BPLog.Trace("poi-scan", $"EscortRoamingPOI ready: generic={_westvillePOIs.Count} typed={_typedPOIs.Count} (ATM/Vending/Bar)");
        }
        catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortRoamingPOI.EnsureScanned: " + ex.Message); }
    }

    /// <summary>
    /// Iteriert einen Snapshot-Bucket aus dem <see cref="WorldPoiScanner"/>, filtert
    /// auf Westville, snapped jeden Anker auf den NavMesh und legt das Resultat als
    /// <see cref="TypedPOI"/> mit dem angegebenen Type in der Typed-Liste ab.
    /// </summary>
    private static void AppendTypedFromScanner(
        IReadOnlyList<WorldPoiScanner.PoiAnchor> bucket,
        EscortPOIType type)
    {
        if (bucket == null) return;
        Map map = null;
        try { map = Singleton<Map>.Instance; } catch { }
        int added = 0;
        for (int i = 0; i < bucket.Count; i++)
        {
            var anchor = bucket[i];
            if (anchor == null) continue;
            // Same region rule as the generic POIs, so both lists cover the same area.
            if (!IsInWestville(map, anchor.Position)) continue;
            try
            {
                if (NavMesh.SamplePosition(anchor.Position, out var hit, 5f, NavMesh.AllAreas))
                {
                    _typedPOIs.Add(new TypedPOI(hit.position, type));
                    added++;
                }
            }
            catch { }
        }
        if (added > 0)
            BPLog.Trace("poi-scan", $"AppendTypedFromScanner type={type} added={added}/{bucket.Count}");
    }

    /// <summary>
    /// True wenn pos in Westville region liegt. Map.GetRegionFromPosition primary,
    /// Radius um den Westville-Anker als Fallback wenn die Map fehlt.
    /// </summary>
    private static bool IsInWestville(Map map, Vector3 pos)
    {
        if (map != null)
        {
            // Any region other than Westville rejects the point without trying the radius. Only an
            // exception falls through to it.
            try { return map.GetRegionFromPosition(pos) == EMapRegion.Westville; }
            catch { /* fall through */ }
        }
        var d = pos - WestvilleAnchor;
        d.y = 0f;
        // Example: a point at (60, 5, 74) lies 190 from the anchor on x. 190² = 36100 ≤ 48400, so
        // it counts as Westville.
        return d.sqrMagnitude <= (FallbackRadius * FallbackRadius);
    }
}
