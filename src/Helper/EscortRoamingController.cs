using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.NPC;
using ScheduleOne.NPCs;
using UnityEngine;

namespace bigpimpin.Helper;

using NPC = ScheduleOne.NPCs.NPC;

/// <summary>
/// Brain + navmesh driver for idle escort roaming. Single tick loop walks each
/// escort between its showroom stand and a random shared POI, with a per-tier idle timer
/// at each point so the world doesn't feel mechanical. Suppressed while a contract is in flight.
///
/// Defensive-by-design: any failure (NavMesh query, sleep state, slot detach, transform
/// death) drops the escort back to Idle rather than locking it into a weird state.
/// </summary>
internal static class EscortRoamingController
{
    private sealed class Plan
    {
        public EscortInstance Escort;
        public EscortTier Tier;
        public string LocationId;
        public UnityEngine.Vector3 StandPos;
        public float StandYaw;

        public RoamState State;
        public UnityEngine.Vector3 Target;
        public EscortPOIType TargetType;
        public float NextStateAt;
        public float NextReissueAt;
        public float WalkDeadlineAt;
        // Stall tracking: position the escort last moved away from + the time of that move.
        // If the escort stays within ~0.5m of LastProgressPos for longer than the reissue
        // window, we re-issue Movement.SetDestination.
        public UnityEngine.Vector3 LastProgressPos;
        public float LastProgressAt;
        // Cached slot reference, invalidated when the slot stops matching the plan.
        public EscortSlotBase CachedSlot;
    }

    private enum RoamState
    {
        Idle,
        Walking,
        AtPOI,
        Returning,
    }

    /// <summary>
    /// Plans are keyed by escort Id with ordinal comparison, one plan per escort.
    /// </summary>
    private static readonly Dictionary<string, Plan> _plans = new(StringComparer.Ordinal);
    private static float _tickTimer;
    private const float TickInterval = 0.5f;

    private const float MinIdleAtStand = 25f, MaxIdleAtStand = 70f;
    private const float MinIdleAtPOI = 8f, MaxIdleAtPOI = 22f;
    // Unlisted tiers idle less at the stand and longer at a POI.
    private const float MinIdleAtStandUnlisted = 6f, MaxIdleAtStandUnlisted = 18f;
    private const float MinIdleAtPOIUnlisted = 15f, MaxIdleAtPOIUnlisted = 40f;
    private const float MinWalkTimeout = 60f, MaxWalkTimeout = 240f;
    private const float ReissueInterval = 15f;
    private const float StallReissueDistance = 0.5f;  // less than this between ReissueIfStalled ticks ⇒ considered stuck
    private const float StallReissueWindow = 5f;      // a stall must last this long before we re-issue
    private const float ArriveRadius = 1.8f;
    private const float WarmupDelay = 6f;

    private static readonly System.Random _rng = new System.Random();

    public static void ResetForSceneReload()
    {
        _plans.Clear();
        _tickTimer = 0f;
    }

    public static void Update(float deltaTime)
    {
        // Only one Tick runs per expiry, however large deltaTime is. A 2s frame runs a single
        // Tick, not four, because the timer is reset to 0.5s rather than added to.
        _tickTimer -= deltaTime;
        if (_tickTimer > 0f) return;
        _tickTimer = TickInterval;
        // The timer is already reset, so a throwing Tick drops the rest of this pass and retries
        // 0.5s later.
        try { Tick(); }
        catch (Exception ex) { BPLog.DebugWarn("[bigpimpin] EscortRoamingController.Tick: " + ex.Message); }
    }

    private static void Tick()
    {
        float now = Time.time;
        IReadOnlyList<LocationDisplayDefinition> defs = EscortLocations.GetDisplayDefinitions();
        // Returning here skips pruning as well, so existing plans are kept unchanged until
        // definitions come back.
        if (defs == null || defs.Count == 0) return;

        // 1) Sync plans against live slots so newly-registered escorts get a plan and
        //    detached ones get pruned. Reads TierStandPoints off the LocationDisplayDefinitions.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        for (int d = 0; d < defs.Count; d++)
        {
            LocationDisplayDefinition def = defs[d];
            if (def == null || def.Tiers == null) continue;
            for (int s = 0; s < def.Tiers.Count; s++)
            {
                TierStandPoint sp = def.Tiers[s];
                if (sp == null) continue;
                // Only these four tiers roam; stand points for other tiers are ignored.
                if (sp.Tier != EscortTier.Street && sp.Tier != EscortTier.Madam
                    && sp.Tier != EscortTier.Executive && sp.Tier != EscortTier.Presidential) continue;

                EscortInstance inst = ShowroomEscorts.Get(def.LocationId, sp.Tier);
                if (inst == null || string.IsNullOrEmpty(inst.Id)) continue;
                seen.Add(inst.Id);
                if (!_plans.TryGetValue(inst.Id, out Plan p))
                {
                    p = new Plan
                    {
                        Escort = inst,
                        Tier = sp.Tier,
                        LocationId = def.LocationId,
                        StandPos = sp.Position,
                        StandYaw = sp.Yaw,
                        State = RoamState.Idle,
                        NextStateAt = now + WarmupDelay + (float)_rng.NextDouble() * WarmupDelay,
                    };
                    _plans[inst.Id] = p;
                    BPLog.Trace("roam", $"plan created escort='{inst.Name}' tier={sp.Tier} loc='{def.LocationId}' stand={sp.Position} warmup={WarmupDelay:0.0}s");
                }
                else
                {
                    // Only the stand pose is refreshed. Tier and LocationId stay as they were when
                    // the plan was first created for this escort Id.
                    p.StandPos = sp.Position;
                    p.StandYaw = sp.Yaw;
                }
            }
        }

        // Prune plans for escorts no longer attached (slot detached / kicked out).
        if (_plans.Count > 0)
        {
            List<string> drop = null;
            foreach (KeyValuePair<string, Plan> kv in _plans)
                if (!seen.Contains(kv.Key)) (drop ??= new List<string>()).Add(kv.Key);
            if (drop != null)
            {
                for (int i = 0; i < drop.Count; i++)
                {
                    Plan dropped = _plans[drop[i]];
                    BPLog.Trace("roam", $"plan stale removed escort='{dropped?.Escort?.Name}' tier={dropped?.Tier} state={dropped?.State}");
                    // force is true, so a removed escort is parked or left in place, never sent
                    // walking after it has left the controller.
                    AbortAndReturn(dropped, force: true);
                    _plans.Remove(drop[i]);
                }
            }
        }

        // 2) Step each plan's state machine.
        foreach (KeyValuePair<string, Plan> kv in _plans)
        {
            Plan p = kv.Value;
            if (p == null) continue;
            if (!TryGetActiveNpc(p, out NPC npc))
            {
                // Escort not spawned (sleeping past active hours). Reset cleanly to Idle so
                // when they wake we don't resume a half-finished walk that's now meaningless.
                p.State = RoamState.Idle;
                // This is re-armed every tick while the NPC is missing, so roaming resumes no
                // sooner than 6s after it reappears.
                p.NextStateAt = now + WarmupDelay;
                continue;
            }

            // Suppress conditions inside the per-plan loop so a sudden active reservation
            // drops the escort back to Idle without throwing the rest of the plans off.
            if ((p.Tier == EscortTier.Street || p.Tier == EscortTier.Madam) && EscortSleepSchedule.IsSleeping(p.Tier))
            {
                // Sleeping escort: head home and stay parked.
                AbortAndReturn(p, force: false);
                continue;
            }
            if (!EscortLocationDisplayController.IsSlotHeldByController(p.Escort.Id))
            {
                // The idle timer is set only on the transition to Idle. An escort already idle
                // with an expired timer starts roaming on the first tick after the slot is held
                // again.
                if (p.State != RoamState.Idle)
                {
                    BPLog.Trace("roam", $"slot detached suppress escort='{p.Escort?.Name}' tier={p.Tier} prevState={p.State} -> Idle");
                    p.State = RoamState.Idle;
                    p.NextStateAt = now + RandomBetween(MinIdleAtStand, MaxIdleAtStand);
                }
                continue;
            }
            if (bigpimpin.Clients.EscortContractService.IsEscortBusy(p.Escort)
                || bigpimpin.Clients.EscortContractService.IsTierBusy(p.Tier))
            {
                // Contract's in flight (the contract flow drives Movement.SetDestination, we'd
                // fight it). Park in place and don't advance state.
                if (p.State != RoamState.Idle)
                {
                    BPLog.Trace("roam", $"contract suppress escort='{p.Escort?.Name}' tier={p.Tier} prevState={p.State} -> Idle (no SetDestination)");
                    p.State = RoamState.Idle;
                    p.NextStateAt = now + RandomBetween(MinIdleAtStand, MaxIdleAtStand);
                }
                continue;
            }

            StepStateMachine(p, npc, now);
        }
    }

    private static void StepStateMachine(Plan p, NPC npc, float now)
    {
        switch (p.State)
        {
            case RoamState.Idle:
            {
                if (now < p.NextStateAt) return;
                if (!TryPickRoamingTarget(p, out TypedPOI target))
                {
                    // No POI configured — re-roll the idle timer and stay put.
                    BPLog.TraceWarn("roam", $"no POI available escort='{p.Escort?.Name}' tier={p.Tier} retry+20s");
                    // A missing POI set is polled every 20s rather than on every 0.5s tick.
                    p.NextStateAt = now + 20f;
                    return;
                }
                p.TargetType = target.Type;
                BPLog.Trace("roam", $"Idle->Walking escort='{p.Escort?.Name}' tier={p.Tier} target={target.Position} type={target.Type} dist={Vector3.Distance(npc.transform.position, target.Position):0.0}m");
                if (BeginWalk(p, npc, target.Position))
                    p.State = RoamState.Walking;
                break;
            }

            case RoamState.Walking:
            {
                if (ArrivedAt(npc, p.Target))
                {
                    BPLog.Trace("roam", $"Walking->AtPOI escort='{p.Escort?.Name}' tier={p.Tier} pos={npc.transform.position} type={p.TargetType} (radius={ArriveRadius:0.0}m)");
                    // The agent is stopped before the POI action starts, so the action plays at
                    // the arrival spot.
                    FreezeAtCurrent(p, npc);
                    TryTriggerPoiAction(p, npc);
                    p.State = RoamState.AtPOI;
                    p.NextStateAt = now + NextPoiIdle(p.Tier);
                }
                else if (now >= p.WalkDeadlineAt)
                {
                    BPLog.TraceWarn("navmesh", $"walk timeout escort='{p.Escort?.Name}' tier={p.Tier} state=Walking target={p.Target} pos={npc.transform.position} deadline-budget-exhausted -> Returning");
                    if (BeginWalk(p, npc, p.StandPos))
                        p.State = RoamState.Returning;
                }
                else ReissueIfStalled(p, npc, now);
                break;
            }

            case RoamState.AtPOI:
            {
                if (now < p.NextStateAt) return;
                BPLog.Trace("roam", $"AtPOI->Returning escort='{p.Escort?.Name}' tier={p.Tier} home={p.StandPos}");
                // The POI idle is ended before BeginWalk calls PrepareForWalk for the walk home.
                EndPoiAction(p);
                if (BeginWalk(p, npc, p.StandPos))
                    p.State = RoamState.Returning;
                break;
            }

            case RoamState.Returning:
            {
                if (ArrivedAt(npc, p.StandPos))
                {
                    BPLog.Trace("roam", $"Returning->Idle escort='{p.Escort?.Name}' tier={p.Tier} parked at stand={p.StandPos}");
                    ParkAtStand(p, npc);
                    p.State = RoamState.Idle;
                    p.NextStateAt = now + NextStandIdle(p.Tier);
                }
                else if (now >= p.WalkDeadlineAt)
                {
                    TryRecoverReturnWalk(p, npc, now);
                }
                else ReissueIfStalled(p, npc, now);
                break;
            }
        }
    }

    private static bool TryPickRoamingTarget(Plan p, out TypedPOI target)
    {
        // Executive and Presidential pick from the city POI set; the other tiers use the shared
        // roaming set.
        if (p.Tier == EscortTier.Executive || p.Tier == EscortTier.Presidential)
            return EscortCityRoamingPOI.TryGetRandomTyped(_rng, out target);
        return EscortRoamingPOI.TryGetRandomTyped(_rng, out target);
    }

    private static void TryTriggerPoiAction(Plan p, NPC npc)
    {
        if (p.TargetType == EscortPOIType.Generic) return;
        try
        {
            BPLog.Trace("poi-action",
                $"AtPOI action escort='{p.Escort?.Name}' tier={p.Tier} type={p.TargetType} pos={npc.transform.position}");
            GetSlot(p)?.BeginPoiIdle(p.TargetType);
        }
        catch (Exception ex) { BPLog.TraceWarn("poi-action", $"TryTriggerPoiAction exception: {ex.Message}"); }
    }

    private static void EndPoiAction(Plan p)
    {
        if (p == null || p.TargetType == EscortPOIType.Generic) return;
        try
        {
            EscortSlotBase slot = GetSlot(p);
            if (slot != null)
            {
                // End the POI idle and re-arm the default smoking idle.
                slot.EndSmokingIdle();
                slot.BeginSmokingIdle();
            }
        }
        catch {}
        // The reset runs even if the slot calls throw, so a second EndPoiAction is a no-op.
        p.TargetType = EscortPOIType.Generic;
    }

    private static void AbortAndReturn(Plan p, bool force)
    {
        if (p == null) return;
        if (!TryGetActiveNpc(p, out NPC npc)) return;
        // An escort already at the stand is parked only on the transition out of a roaming state,
        // so repeated calls while asleep do not re-freeze it every tick.
        if (ArrivedAt(npc, p.StandPos))
        {
            if (p.State != RoamState.Idle)
            {
                ParkAtStand(p, npc);
                p.State = RoamState.Idle;
                p.NextStateAt = Time.time + RandomBetween(MinIdleAtStand, MaxIdleAtStand);
            }
            return;
        }
        if (force)
        {
            // Detach path: skip the walk so we don't fight the new owner of the slot.
            p.State = RoamState.Idle;
            p.NextStateAt = Time.time + RandomBetween(MinIdleAtStand, MaxIdleAtStand);
            return;
        }
        // A walk home that is already under way is not restarted on each call; it is only
        // re-issued when stalled.
        if (p.State != RoamState.Returning)
        {
            if (BeginWalk(p, npc, p.StandPos))
                p.State = RoamState.Returning;
        }
        else ReissueIfStalled(p, npc, Time.time);
    }

    private static bool BeginWalk(Plan p, NPC npc, UnityEngine.Vector3 target)
    {
        // Gracefully degrade on NavMesh failures: if SamplePosition misses we DON'T snap the
        // escort back to Idle — we keep the raw target, push the reissue forward by 5s and
        // give the walk a baseline budget.
        UnityEngine.Vector3 snapped = target;
        bool sampled = false;
        try
        {
            // 4m search radius for the walk target. Recovery uses a tighter 3m around the stand.
            if (UnityEngine.AI.NavMesh.SamplePosition(target, out UnityEngine.AI.NavMeshHit hit, 4f, UnityEngine.AI.NavMesh.AllAreas))
            {
                snapped = hit.position;
                sampled = true;
            }
        }
        catch {}
        if (!sampled)
        {
            BPLog.TraceWarn("navmesh", $"SamplePosition FAILED escort='{p.Escort?.Name}' tier={p.Tier} target={target} radius=4m -> retry in 5s");
            // No SetDestination is issued on this path. The caller still moves the plan to Walking
            // or Returning, so ReissueIfStalled later sends the raw target, but only after the 5s
            // stall window and once NextReissueAt has passed.
            p.Target = target;
            p.NextReissueAt = Time.time + 5f;
            p.WalkDeadlineAt = Time.time + MinWalkTimeout;
            return true;
        }
        // Reachability probe: a baked target may still have no complete path from the
        // agent's current position. Drop back to Idle and retry rather than sending the
        // agent toward an unreachable point.
        try
        {
            if (npc != null && npc.transform != null)
            {
                var path = new UnityEngine.AI.NavMeshPath();
                bool ok = UnityEngine.AI.NavMesh.CalculatePath(
                    npc.transform.position, snapped, UnityEngine.AI.NavMesh.AllAreas, path);
                if (!ok || path == null || path.status != UnityEngine.AI.NavMeshPathStatus.PathComplete)
                {
                    string status = path == null ? "<null>" : path.status.ToString();
                    BPLog.TraceWarn("navmesh", $"CalculatePath unreachable escort='{p.Escort?.Name}' tier={p.Tier} from={npc.transform.position} to={snapped} status={status} -> abort, retry next tick");
                    p.State = RoamState.Idle;
                    p.NextStateAt = Time.time + 5f;
                    return false;
                }
            }
        }
        catch {}
        // 0.01 squared is a 0.1m snap before it is logged.
        if ((snapped - target).sqrMagnitude > 0.01f)
            BPLog.Trace("navmesh", $"snapped target escort='{p.Escort?.Name}' raw={target} snapped={snapped} delta={(snapped - target).magnitude:0.00}m");
        p.Target = snapped;
        p.NextReissueAt = Time.time + ReissueInterval;
        // Walk budget sized to actual distance + 60s baseline, capped at MaxWalkTimeout.
        float dist = 0f;
        try { dist = Vector3.Distance(npc != null ? npc.transform.position : snapped, snapped); } catch {}
        // Walk budget assumes about 1 m/s plus a 60s baseline, clamped to 60–240s. A 30m walk gets
        // 30 + 60 = 90s, and a 250m walk gets 310s, capped at 240s.
        float budget = Mathf.Clamp(dist / 1.0f + MinWalkTimeout, MinWalkTimeout, MaxWalkTimeout);
        p.WalkDeadlineAt = Time.time + budget;
        // Seed stall tracking so an immediate stall is detectable in ReissueIfStalled.
        try { p.LastProgressPos = npc != null ? npc.transform.position : Vector3.zero; } catch { p.LastProgressPos = Vector3.zero; }
        p.LastProgressAt = Time.time;
        // Let the slot release its stand pose before the walk starts.
        try { GetSlot(p)?.PrepareForWalk(); }
        catch {}
        try
        {
            // Each call is guarded separately so one failure does not skip the rest. The agent is
            // enabled and resumed before the destination is set.
            if (npc.Movement != null)
            {
                try { npc.Movement.enabled = true; } catch {}
                try { npc.Movement.SetAgentEnabled(true); } catch {}
                try { npc.Movement.ResumeMovement(); } catch {}
                try { npc.Movement.SetDestination(snapped); } catch {}
                BPLog.Trace("navmesh", $"SetDestination escort='{p.Escort?.Name}' tier={p.Tier} state={p.State} from={npc.transform.position} to={snapped}");
            }
            else
            {
                BPLog.TraceWarn("navmesh", $"Movement=null escort='{p.Escort?.Name}' tier={p.Tier} cannot SetDestination");
            }
        }
        catch (Exception ex) { BPLog.TraceWarn("navmesh", $"BeginWalk Movement exception escort='{p.Escort?.Name}': {ex.Message}"); }
        return true;
    }

    private static void ReissueIfDue(Plan p, NPC npc, float now)
    {
        if (now < p.NextReissueAt) return;
        p.NextReissueAt = now + ReissueInterval;
        try { npc.Movement?.SetDestination(p.Target); } catch {}
    }

    /// <summary>Re-issues a SetDestination when the escort has stopped making progress for
    /// StallReissueWindow seconds, no more often than every ReissueInterval.</summary>
    private static void ReissueIfStalled(Plan p, NPC npc, float now)
    {
        try
        {
            if (npc == null || npc.transform == null) return;
            Vector3 pos = npc.transform.position;
            // Drift is a full 3D distance, unlike ArrivedAt, so vertical movement alone also
            // counts as progress.
            float drift = Vector3.Distance(pos, p.LastProgressPos);
            if (drift >= StallReissueDistance)
            {
                p.LastProgressPos = pos;
                p.LastProgressAt = now;
                return;
            }
            // Stationary this tick. Bail while the stall is shorter than the window.
            if (now - p.LastProgressAt < StallReissueWindow) return;
            // Don't fire faster than the generic reissue cadence.
            if (now < p.NextReissueAt) return;
            p.NextReissueAt = now + ReissueInterval;
            // Reset the progress markers so the next re-issue needs another full stall window.
            p.LastProgressAt = now;
            p.LastProgressPos = pos;
            BPLog.Trace("navmesh", $"reissue stalled escort='{p.Escort?.Name}' tier={p.Tier} state={p.State} pos={pos} target={p.Target} stallWindow={StallReissueWindow:0}s");
            try { npc.Movement?.SetDestination(p.Target); }
            catch {}
        }
        catch {}
    }

    private static void ParkAtStand(Plan p, NPC npc)
    {
        try { GetSlot(p)?.FreezeForShowroom(); }
        catch {}
        try { GetSlot(p)?.BeginSmokingIdle(); }
        catch {}
    }

    private static void FreezeAtCurrent(Plan p, NPC npc)
    {
        // Stop halts the agent at the current position, then the slot starts its idle loop.
        try { npc.Movement?.Stop(); }
        catch {}
        try { GetSlot(p)?.BeginSmokingIdle(); }
        catch {}
    }

    private static void EndSmokingForWalk(Plan p)
    {
        try { GetSlot(p)?.EndSmokingIdle(); }
        catch {}
    }

    private static void TryRecoverReturnWalk(Plan p, NPC npc, float now)
    {
        try
        {
            Vector3 sampled = p.StandPos;
            bool found = false;
            try
            {
                if (UnityEngine.AI.NavMesh.SamplePosition(p.StandPos, out UnityEngine.AI.NavMeshHit hit, 3f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    sampled = hit.position;
                    found = true;
                }
            }
            catch {}
            if (!found)
            {
                BPLog.TraceWarn("navmesh", $"recovery FAILED escort='{p.Escort?.Name}' tier={p.Tier} stand={p.StandPos} radius=3m -> extend deadline {MinWalkTimeout:0}s");
                // Failed recovery stays in Returning and retries once per 60s deadline until the
                // stand samples.
                p.WalkDeadlineAt = now + MinWalkTimeout;
                return;
            }
            BPLog.Trace("navmesh", $"recovery snap escort='{p.Escort?.Name}' tier={p.Tier} stand={p.StandPos} -> {sampled}");
            p.Target = sampled;
            // The recovered target is not re-checked with CalculatePath before walking.
            p.WalkDeadlineAt = now + MinWalkTimeout;
            p.NextReissueAt = now + ReissueInterval;
            // Refresh the stall markers around the recovery path so ReissueIfStalled
            // doesn't immediately fire on top of it.
            p.LastProgressPos = npc != null && npc.transform != null ? npc.transform.position : Vector3.zero;
            p.LastProgressAt = now;
            EscortNavMeshSafety.ActivateAndWalk(npc, sampled, 5f);
        }
        catch {}
    }

    private static bool TryGetActiveNpc(Plan p, out NPC npc)
    {
        npc = null;
        if (p == null) return false;
        try
        {
            EscortSlotBase slot = GetSlot(p);
            if (slot == null) return false;
            // The NPC is looked up by the slot Id, not by the escort Id that keys the plan.
            npc = NPCManager.GetNPC(slot.Id);
            if (npc == null || npc.transform == null) return false;
            // NPCs parked far below the map are treated as not loaded.
            if (npc.transform.position.y < -100f) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>Slot lookup with a per-plan cache and registry-backed re-resolve. The
    /// cache is dropped when the slot stops matching the plan (location, registration,
    /// escort name).</summary>
    private static EscortSlotBase GetSlot(Plan p)
    {
        EscortSlotBase cached = p.CachedSlot;
        // The cached slot is re-validated on every call, which includes an NPC lookup and name
        // check.
        if (cached != null && SlotMatchesPlan(cached, p)) return cached;
        try
        {
            IReadOnlyList<EscortSlotBase> slots = EscortNPCRegistry.AllSlots;
            if (slots == null) return null;
            for (int i = 0; i < slots.Count; i++)
            {
                EscortSlotBase s = slots[i];
                if (s == null) continue;
                if (SlotMatchesPlan(s, p)) { p.CachedSlot = s; return s; }
            }
        }
        catch {}
        // On a miss the cache is cleared so a stale slot is never returned later.
        p.CachedSlot = null;
        return null;
    }

    private static bool SlotMatchesPlan(EscortSlotBase s, Plan p)
    {
        try
        {
            if (s == null || p == null || p.Escort == null) return false;
            // Location ids compare case-insensitively here, while _plans keys are ordinal.
            if (!string.Equals(s.LocationId, p.LocationId, StringComparison.OrdinalIgnoreCase)) return false;
            if (!s.IsRegistered()) return false;
            // Only the success of TryGetPosition matters; a slot without a position is rejected.
            if (!s.TryGetPosition(out UnityEngine.Vector3 liveStandPos)) return false;
            // Confirm the slot's NPC.FullName contains our escort display name —
            // a stand-alone slot reuse could point at a different escort briefly during a
            // swap, and we don't want to drive someone else's NPC.
            NPC npc = NPCManager.GetNPC(s.Id);
            if (npc == null) return false;
            string fullName = null;
            try { fullName = npc.FullName; } catch {}
            if (string.IsNullOrEmpty(fullName)) return false;
            // This is an ordinal, case-sensitive substring match against the NPC full name.
            return fullName.IndexOf(p.Escort.Name, StringComparison.Ordinal) >= 0;
        }
        catch { return false; }
    }

    private static bool ArrivedAt(NPC npc, UnityEngine.Vector3 target)
    {
        try
        {
            if (npc == null || npc.transform == null) return false;
            Vector3 d = npc.transform.position - target;
            // Height is ignored, so arrival is a horizontal check against a squared radius of 1.8
            // * 1.8 = 3.24.
            d.y = 0f;
            return d.sqrMagnitude <= ArriveRadius * ArriveRadius;
        }
        catch { return false; }
    }

    private static bool IsTierActivelySold(EscortTier tier)
    {
        try
        {
            ScheduleOne.Product.ProductDefinition def
                = bigpimpin.Products.EscortProductRegistry.Get(tier);
            // A tier with no product definition, or a failed lookup, counts as sold and gets the
            // longer stand idle.
            return def == null || bigpimpin.Products.EscortProductRegistry.IsListed(def);
        }
        catch { return true; }
    }

    private static float NextStandIdle(EscortTier tier)
        => IsTierActivelySold(tier) ? RandomBetween(MinIdleAtStand, MaxIdleAtStand) : RandomBetween(MinIdleAtStandUnlisted, MaxIdleAtStandUnlisted);

    private static float NextPoiIdle(EscortTier tier)
        => IsTierActivelySold(tier) ? RandomBetween(MinIdleAtPOI, MaxIdleAtPOI) : RandomBetween(MinIdleAtPOIUnlisted, MaxIdleAtPOIUnlisted);

    /// <summary>
    /// The result lies in [min, max). For example, 25 + 0.5 * (70 - 25) = 47.5.
    /// </summary>
    private static float RandomBetween(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
}
