using System;
using UnityEngine;
using ScheduleOne.Doors;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Runtime helper for the brothel's door. Finds the game's own door
    /// (<see cref="ScheduleOne.Doors.DoorController"/> or <see cref="ScheduleOne.Doors.StaticDoor"/>)
    /// closest to the world anchor and drives the native door animation where one exists,
    /// so staff opening the door plays the familiar door swing.
    /// </summary>
    internal static class BrothelDoorHelper
    {
        /// <summary>Resolution window around the world anchor.</summary>
        private const float ResolverRadius = 8f;

        /// <summary>Wider window used only for the one-time diagnostic dump when the
        /// resolver fails - tells us which doors ARE nearby so we can re-anchor.</summary>
        private const float DiagnosticRadius = 25f;

        // Distance from the door at which staff stop before and after passing through.
        private const float ApproachOffset = 1.5f;

        /// <summary>
        /// Resolve state. At most one of _cached and _cachedStatic is ever set, because pass 2 runs
        /// only when pass 1 picked nothing. Position and forward are copied at resolve time and
        /// never re-read from the transform.
        /// </summary>
        private static DoorController _cached;
        private static StaticDoor _cachedStatic;
        private static Vector3 _cachedDoorPos;
        private static Vector3 _cachedDoorForward;
        private static bool _resolved;
        private static bool _diagnosticsLogged;

        /// <summary>
        /// Clears the one-shot startup caches (resolved door ref + diagnostics flag).
        /// Required on every scene reload so a stale door reference from the previous
        /// session is never reused.
        /// </summary>
        public static void ResetForNewGame()
        {
            BPLog.Trace("door", "resolver cache cleared (scene reload)");
            _cached = null;
            _cachedStatic = null;
            _cachedDoorPos = default;
            // Reset to forward rather than zero, the same neutral direction both resolve passes
            // start from.
            _cachedDoorForward = Vector3.forward;
            _resolved = false;
            _diagnosticsLogged = false;
        }

        /// <summary>
        /// Returns the native <see cref="ScheduleOne.Doors.DoorController"/> if one was resolved.
        /// Returns false whenever the resolved target is a StaticDoor,
        /// which has no animator and no NPCVicinityEnter API.
        /// </summary>
        public static bool TryGetController(out DoorController controller)
        {
            // Resolution is lazy, so the first caller of any public member pays for the scene
            // scan.
            EnsureResolved();
            controller = _cached;
            return _cached != null;
        }

        /// <summary>True once the door has been resolved (either as a DoorController or as a
        /// StaticDoor - check <see cref="GetApproachPoint"/> for where to send arriving staff
        /// in either case).</summary>
        public static bool IsResolved => _resolved && (_cached != null || _cachedStatic != null);

        private static void EnsureResolved()
        {
            // Only a successful pass sets _resolved. After a failed scan every later call scans
            // both door types again until a door appears inside the window.
            if (_resolved) return;

            // FindObjectsOfTypeAll also returns inactive objects (plus assets, filtered
            // out below by the "is in a valid scene" check).
            Vector3 anchor = World.WorldPositions.GetBrothelDoorPosition();

            // Stays null if the lookup throws. The pass is then skipped and the warning below
            // reports a count of 0.
            DoorController[] dynAll = null;
            try
            {
                dynAll = Resources.FindObjectsOfTypeAll<DoorController>();
            }
            catch
            {
            }

            // --- Pass 1: DoorController.
            if (dynAll != null && dynAll.Length > 0)
            {
                // Seeding the best distance with the radius squared makes the window the cutoff. A
                // door 8 m away gives sqr 64, which fails the strict < and is never picked. A door
                // offset (3, 0, 4) gives sqr 25 and qualifies.
                float bestDynSqr = ResolverRadius * ResolverRadius;
                DoorController bestDyn = null;
                Vector3 bestDynPos = anchor;
                Vector3 bestDynForward = Vector3.forward;

                for (int i = 0; i < dynAll.Length; i++)
                {
                    DoorController d = dynAll[i];
                    if (d == null) continue;

                    Transform t = d.transform;
                    if (t == null) continue;
                    // FindObjectsOfTypeAll also yields prefabs and assets, whose scene is not
                    // valid.
                    if (!d.gameObject.scene.IsValid()) continue; // skip assets / unloaded

                    // Squared distances avoid a sqrt per door. On a tie the earlier array entry is
                    // kept.
                    float sqr = (t.position - anchor).sqrMagnitude;
                    if (sqr < bestDynSqr)
                    {
                        bestDynSqr = sqr;
                        bestDyn = d;
                        bestDynPos = t.position;
                        bestDynForward = t.forward;
                    }
                }

                if (bestDyn != null)
                {
                    _cached = bestDyn;
                    _cachedDoorPos = bestDynPos;
                    _cachedDoorForward = bestDynForward;
                    _resolved = true;
                    BPLog.Trace("door", $"resolved DoorController at {bestDynPos} anchor={anchor} dist={(bestDynPos - anchor).magnitude:0.00}m");
                    return;
                }
            }

            // Only looked up when pass 1 found nothing in range.
            StaticDoor[] staticAll = null;
            try
            {
                staticAll = Resources.FindObjectsOfTypeAll<StaticDoor>();
            }
            catch
            {
            }

            // --- Pass 2: StaticDoor fallback. Only reached when no DoorController sits inside the window.
            if (staticAll != null && staticAll.Length > 0)
            {
                // The window is the same, but this pass only runs after pass 1 fails. A
                // DoorController at 7.9 m therefore wins over a StaticDoor at 0.5 m.
                float bestStaticSqr = ResolverRadius * ResolverRadius;
                StaticDoor bestStatic = null;
                Vector3 bestStaticPos = anchor;
                Vector3 bestStaticForward = Vector3.forward;

                for (int i = 0; i < staticAll.Length; i++)
                {
                    StaticDoor d = staticAll[i];
                    if (d == null) continue;

                    Transform t = d.transform;
                    if (t == null) continue;
                    if (!d.gameObject.scene.IsValid()) continue; // skip assets / unloaded

                    float sqr = (t.position - anchor).sqrMagnitude;
                    if (sqr < bestStaticSqr)
                    {
                        bestStaticSqr = sqr;
                        bestStatic = d;
                        bestStaticPos = t.position;
                        bestStaticForward = t.forward;
                    }
                }

                if (bestStatic != null)
                {
                    _cachedStatic = bestStatic;
                    _cachedDoorPos = bestStaticPos;
                    _cachedDoorForward = bestStaticForward;
                    _resolved = true;
                    BPLog.Trace("door", $"resolved StaticDoor at {bestStaticPos} anchor={anchor} dist={(bestStaticPos - anchor).magnitude:0.00}m (no animator; using AccessPoint for approach)");
                    return;
                }
            }

            // --- Diagnostic pass: one-time dump of what's near the anchor so we can re-anchor.
            if (!_diagnosticsLogged)
            {
                _diagnosticsLogged = true;
                LogNearbyDoorsForDiagnosis(dynAll, staticAll, anchor);
            }

            BPLog.TraceWarn("door", $"no Door found within {ResolverRadius}m of anchor {anchor} " +
                $"(DoorController={(dynAll != null ? dynAll.Length : 0)}, StaticDoor={(staticAll != null ? staticAll.Length : 0)})");
        }

        /// <summary>
        /// One-time scene dump fired when the proximity scan finds nothing inside
        /// <see cref="ResolverRadius"/> of the anchor. Logs every DoorController/StaticDoor
        /// within the wider <see cref="DiagnosticRadius"/> with distance, name, and position.
        /// </summary>
        private static void LogNearbyDoorsForDiagnosis(DoorController[] doorCtrls, StaticDoor[] staticDoors, Vector3 anchor)
        {
            try
            {
                // This cutoff is inclusive (only sqr > cut is skipped), so a door at exactly 25 m
                // is listed.
                float cutSqr = DiagnosticRadius * DiagnosticRadius;
                var hits = new System.Collections.Generic.List<(float dist, Vector3 pos, string kind, string name, bool active)>();

                if (doorCtrls != null)
                {
                    for (int i = 0; i < doorCtrls.Length; i++)
                    {
                        DoorController d = doorCtrls[i];
                        if (d == null) continue;
                        Transform t = d.transform;
                        if (t == null) continue;
                        if (!d.gameObject.scene.IsValid()) continue;

                        float sqr = (t.position - anchor).sqrMagnitude;
                        if (sqr > cutSqr) continue;

                        // Name and active state are read in their own try blocks, so one odd
                        // object is still listed with "?" or false.
                        string name = null; try { name = d.gameObject?.name; } catch { }
                        bool active = false; try { active = d.gameObject.activeInHierarchy; } catch { }
                        hits.Add((Mathf.Sqrt(sqr), t.position, "Ctrl", name ?? "?", active));
                    }
                }

                if (staticDoors != null)
                {
                    for (int i = 0; i < staticDoors.Length; i++)
                    {
                        StaticDoor s = staticDoors[i];
                        if (s == null) continue;
                        Transform t = s.transform;
                        if (t == null) continue;
                        if (!s.gameObject.scene.IsValid()) continue;

                        float sqr = (t.position - anchor).sqrMagnitude;
                        if (sqr > cutSqr) continue;

                        string name = null; try { name = s.gameObject?.name; } catch { }
                        bool active = false; try { active = s.gameObject.activeInHierarchy; } catch { }
                        hits.Add((Mathf.Sqrt(sqr), t.position, "Static", name ?? "?", active));
                    }
                }

                // Sorted nearest first. Only the first 15 are printed, while the header count
                // covers every hit.
                hits.Sort((a, b) => a.dist.CompareTo(b.dist));

                BPLog.Trace("door", $"diag: {hits.Count} door(s) in {DiagnosticRadius:0}m of anchor {anchor}:");
                int n = Mathf.Min(hits.Count, 15);
                for (int i = 0; i < n; i++)
                {
                    var h = hits[i];
                    BPLog.Trace("door", $"  [{i}] {h.kind,-6} dist={h.dist:0.00}m pos={h.pos} name='{h.name}' active={h.active}");
                }
                if (hits.Count == 0)
                {
                    BPLog.TraceWarn("door", $"diag: ZERO doors in {DiagnosticRadius:0}m -> anchor is wrong OR scene/streaming not ready");
                }
            }
            catch (Exception e)
            {
                BPLog.TraceWarn("door", $"diag dump failed: {e.Message}");
            }
        }

        /// <summary>
        /// Where staff should head when walking toward the door. For a StaticDoor it's the
        /// Door.AccessPoint - the game's own "stand in front of this door" transform. For a
        /// DoorController this is just outside the cached door (<see cref="ApproachOffset"/>
        /// against the door's forward).
        /// </summary>
        public static Vector3 GetApproachPoint()
        {
            EnsureResolved();
            try
            {
                // StaticDoor: use AccessPoint if it resolved; otherwise fall back to the DoorController offset.
                if (_cachedStatic != null && _cachedStatic.AccessPoint != null)
                    return _cachedStatic.AccessPoint.position;

                if (_cached != null && _cached.transform != null)
                {
                    // The door's forward is treated as pointing inside, so the approach point sits
                    // on the opposite side. A door at (10,0,5) with forward (0,0,1) gives approach
                    // (10,0,3.5) and interior (10,0,6.5).
                    Vector3 outward = -_cachedDoorForward;
                    return _cachedDoorPos + outward * ApproachOffset;
                }
            }
            catch { }

            // Reached when nothing resolved or a member access threw.
            return World.WorldPositions.GetBrothelDoorPosition();
        }

        /// <summary>
        /// Where a staff member should walk to complete their trip inside - the interior side
        /// of the door (<see cref="ApproachOffset"/> along the door's own forward). Falls back to
        /// the anchor if the resolve failed.
        /// </summary>
        public static Vector3 GetInteriorDespawnPoint()
        {
            EnsureResolved();
            try
            {
                // Both door kinds use the same cached offset here. Unlike the approach point, a
                // StaticDoor's AccessPoint is not used.
                if (_cached != null && _cached.transform != null)
                    return _cachedDoorPos + _cachedDoorForward * ApproachOffset;

                if (_cachedStatic != null && _cachedStatic.transform != null)
                    return _cachedDoorPos + _cachedDoorForward * ApproachOffset;
            }
            catch { }
            return World.WorldPositions.GetBrothelDoorPosition();
        }

        /// <summary>
        /// Fires the native open animation directly for NPCs (staff) walking up to the door.
        /// Does nothing if the door was never resolved, is already open, or resolved as a
        /// StaticDoor (no animator, no NPCVicinityEnter).
        /// </summary>
        public static void TryOpenForNPC(EDoorSide side)
        {
            // Everything, including the resolve scan, sits inside the try, so a failure here only
            // logs.
            try
            {
                EnsureResolved();

                // StaticDoor has no DoorController - nothing to drive.
                if (_cached == null)
                {
                    if (_cachedStatic != null)
                        BPLog.Trace("door", $"TryOpenForNPC({side}) no-op: StaticDoor has no animator");
                    else
                        BPLog.TraceWarn("door", $"TryOpenForNPC({side}) skipped: no door resolved");
                    return;
                }

                // An open door is left alone, so repeated calls from arriving staff do not
                // re-trigger it.
                if (_cached.IsOpen)
                {
                    BPLog.Trace("door", $"TryOpenForNPC({side}) skipped: already open");
                    return;
                }

                BPLog.Trace("brothel", $"door open trigger side={side} pos={_cachedDoorPos}");
                _cached.NPCVicinityEnter(side);
            }
            catch (Exception e)
            {
                BPLog.TraceWarn("door", $"TryOpenForNPC({side}) exception: {e.Message}");
            }
        }
    }
}
