using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using ScheduleOne.Map;
using bigpimpin.Compat;

namespace bigpimpin.Helper;

/// <summary>
/// City-wide POI cache for Outside-City roaming. Lazy scan, NavMesh-snapped.
/// Collects every non-NPC POI in the scene plus ATM/VendingMachine/Bar anchors
/// from the WorldPoiScanner.
/// </summary>
internal static class EscortCityRoamingPOI
{
    /// <summary>
    /// Holds every snapped non-NPC POI in the scene. Unlike EscortRoamingPOI, there is no region
    /// filter.
    /// </summary>
    private static readonly List<Vector3> _pois = new();
    private static readonly List<TypedPOI> _typedPois = new();   // ATM/VendingMachine/Bar overlay (City-wide)
    /// <summary>
    /// Set before scanning, so a failed or empty scan is not retried until ResetForSceneReload.
    /// </summary>
    private static bool _scanned;

    /// <summary>
    /// Wipe the per-scene scan cache and clear the scan-done flag.
    /// </summary>
    public static void ResetForSceneReload()
    {
        _pois.Clear();
        _typedPois.Clear();
        _scanned = false;
    }

    /// <summary>
    /// POI-Schnappschuss-Count: city-weite generische + zusaetzliche typed
    /// (ATM/VendingMachine/Bar) Eintraege. Lazy <see cref="EnsureScanned"/>.
    /// </summary>
    public static int Count { get { EnsureScanned(); return _pois.Count + _typedPois.Count; } }

    public static bool TryGetRandom(System.Random rng, out Vector3 poi)
    {
        poi = default;
        if (!TryGetRandomTyped(rng, out var typed)) return false;
        poi = typed.Position;
        return true;
    }

    /// <summary>
    /// Liefert zufaellig einen POI inklusive Caller-Intent. Generische City-POIs
    /// aus <see cref="_pois"/> haben Type=Generic; ATM/VendingMachine/Bar kommen
    /// aus dem WorldPoiScanner-Overlay. Lazy <see cref="EnsureScanned"/> gegen
    /// leeren-Cache-bei-RoamAbout-Tick.
    /// </summary>
    public static bool TryGetRandomTyped(System.Random rng, out TypedPOI poi)
    {
        poi = default;
        EnsureScanned();
        int genericCount = _pois.Count;
        int typedCount = _typedPois.Count;
        int total = genericCount + typedCount;
        if (total == 0) return false;

        // Same combined index as the Westville cache: generic entries first, then typed ones. A
        // null rng always yields index 0.
        int idx = rng != null ? rng.Next(total) : 0;
        if (idx < genericCount)
        {
            poi = new TypedPOI(_pois[idx], EscortPOIType.Generic);
            return true;
        }
        poi = _typedPois[idx - genericCount];
        return true;
    }

    /// <summary>
    /// Returns the live list of generic positions only. Typed entries are reachable only through
    /// TryGetRandomTyped and Count.
    /// </summary>
    public static IReadOnlyList<Vector3> All { get { EnsureScanned(); return _pois; } }

    private static void EnsureScanned()
    {
        if (_scanned) return;
        _scanned = true;
        try
        {
            var pois = UnityEngine.Object.FindObjectsOfType<POI>(true);
            // A scene with no POIs still gets the typed anchors of the overlay below.
            if (pois == null) pois = Array.Empty<POI>();

            for (int i = 0; i < pois.Length; i++)
            {
                var pt = pois[i];
                if (pt == null || pt.transform == null) continue;
                try
                {
                    // If the cast throws, the POI is kept as a generic one.
                    if (pt.TryCast<NPCPoI>() != null) continue;
                }
                catch { }
                var pos = pt.transform.position;

                try
                {
                    // Same 5-unit snap as the Westville cache: off-mesh POIs are dropped and
                    // near-duplicates are kept.
                    if (NavMesh.SamplePosition(pos, out var hit, 5f, NavMesh.AllAreas))
                        _pois.Add(hit.position);
                }
                catch { }
            }
            // Overlay: ATM/VendingMachine/Bar-Anker aus dem WorldPoiScanner (City-wide,
            // ohne Region-Filter).
            AppendTypedFromScanner(WorldPoiScanner.ATMs,                 EscortPOIType.ATM);
            AppendTypedFromScanner(WorldPoiScanner.VendingMachines,      EscortPOIType.VendingMachine);
            // Conversation locations become Bar entries.
            AppendTypedFromScanner(WorldPoiScanner.ConversationLocations, EscortPOIType.Bar);

            BPLog.Trace("poi-scan", $"EscortCityRoamingPOI ready: generic={_pois.Count} typed={_typedPois.Count}");
        }
        catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortCityRoamingPOI.EnsureScanned: " + ex.Message); }
    }

    /// <summary>
    /// Snapped jeden Anker des Buckets auf den NavMesh und legt ihn als
    /// <see cref="TypedPOI"/> mit dem angegebenen Type ab.
    /// </summary>
    private static void AppendTypedFromScanner(
        IReadOnlyList<WorldPoiScanner.PoiAnchor> bucket,
        EscortPOIType type)
    {
        if (bucket == null) return;
        int added = 0;
        for (int i = 0; i < bucket.Count; i++)
        {
            var anchor = bucket[i];
            if (anchor == null) continue;
            try
            {
                // Only the snap decides here. An anchor anywhere in town is accepted if NavMesh
                // lies within 5 units of it.
                if (NavMesh.SamplePosition(anchor.Position, out var hit, 5f, NavMesh.AllAreas))
                {
                    _typedPois.Add(new TypedPOI(hit.position, type));
                    added++;
                }
            }
            catch { }
        }
        if (added > 0)
            BPLog.Trace("poi-scan", $"EscortCityRoamingPOI.AppendTypedFromScanner type={type} added={added}/{bucket.Count}");
    }
}
