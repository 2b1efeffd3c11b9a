using MelonLoader;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Behaviour;
using UnityEngine;
using UnityEngine.AI;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Crash-hardening for escort movement.
    ///
    /// Issuing a destination to a NavMeshAgent that is not on the NavMesh can
    /// break the game. Movement requests therefore go through
    /// <c>EnsureOnNavMesh</c> first, which snaps the agent back onto the baked
    /// NavMesh or refuses the walk when no mesh point is near enough.
    ///
    /// All calls are wrapped in try/catch so a failure here never breaks the
    /// calling code path.
    /// </summary>
    internal static class EscortNavMeshSafety
    {
        /// <summary>Logging category.</summary>
        private const string Cat = "navmesh";

        /// <summary>
        /// Enable the NPC's movement, snap its NavMeshAgent onto the NavMesh
        /// and then issue the destination. Returns false (and disables the
        /// agent again) when the agent could not be placed on the NavMesh.
        /// </summary>
        internal static bool ActivateAndWalk(ScheduleOne.NPCs.NPC npc, Vector3 target, float sampleRadius = 5f)
        {
            // Any exception from the steps below ends up here, so callers only ever see true or
            // false.
            try
            {
                if (npc == null || npc.Movement == null) return false;

                try { npc.Movement.enabled = true; }
                catch { /* best effort */ }

                // The agent must be enabled before the check, because EnsureOnNavMesh reports
                // false for a disabled agent.
                try { npc.Movement.SetAgentEnabled(true); }
                catch { /* best effort */ }

                if (!EnsureOnNavMesh(npc, sampleRadius))
                {
                    // Agent could not be placed on the mesh: disable it again
                    // and skip the walk.
                    try { npc.Movement.SetAgentEnabled(false); }
                    catch { /* best effort */ }
                    // The agent is left disabled, so an NPC that could not be placed does not keep
                    // an active agent off the mesh.
                    return false;
                }

                try { npc.Movement.ResumeMovement(); }
                catch { /* best effort */ }

                // SetDestination is reached only after the agent is confirmed on the mesh.
                try { npc.Movement.SetDestination(target); }
                catch { /* best effort */ }

                // True means the walk was requested. A failure in ResumeMovement or SetDestination
                // is swallowed, so true does not prove the NPC is moving.
                return true;
            }
            catch (System.Exception e)
            {
                BPLog.TraceWarn(Cat, "ActivateAndWalk exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Snap the NPC's NavMeshAgent onto the NavMesh *right now* if it has
        /// drifted off it. Returns true if the agent is on NavMesh after this call.
        /// </summary>
        /// <remarks>
        /// The agent is warped to the nearest sampled mesh point; if the warp
        /// fails, the transform is moved there directly. The caller MUST check
        /// the return value and skip SetDestination when false.
        /// </remarks>
        internal static bool EnsureOnNavMesh(ScheduleOne.NPCs.NPC npc, float sampleRadius = 5f)
        {
            try
            {
                if (npc == null || npc.gameObject == null || npc.transform == null) return false;
                var agent = npc.gameObject.GetComponent<NavMeshAgent>();
                // A missing or disabled agent counts as off the mesh, and nothing is moved.
                if (agent == null || !agent.enabled) return false;

                bool onMesh;
                // If reading isOnNavMesh throws, the agent is treated as off the mesh and goes
                // through the snap path.
                try { onMesh = agent.isOnNavMesh; } catch { onMesh = false; }
                if (onMesh) return true;

                Vector3 before = npc.transform.position;

                // The search covers all areas within sampleRadius. With the default 5 m, an agent
                // 3 m from the mesh is snapped and one 8 m away is refused.
                if (NavMesh.SamplePosition(before, out var hit, sampleRadius, NavMesh.AllAreas))
                {
                    bool warped = false;
                    try { warped = agent.Warp(hit.position); } catch { warped = false; }
                    if (!warped)
                    {
                        // If Warp failed, snap the transform directly.
                        try { npc.transform.position = hit.position; } catch { /* best effort */ }
                    }
                    BPLog.Trace(Cat, $"agent snap escort='{Name(npc)}' from={before} -> {hit.position} warped={warped}");

                    // The agent state is re-read after the move, because a direct transform move
                    // may leave the agent still off the mesh. The Warp result is the fallback only
                    // if the read throws.
                    try { return agent.isOnNavMesh; } catch { return warped; }
                }

                // No sample found within radius — agent is off the baked
                // NavMesh. Refuse to proceed; caller should skip the walk.
                BPLog.TraceWarn(Cat, $"agent OFF navmesh escort='{Name(npc)}' pos={before} radius={sampleRadius:0.0}m -> no sample, movement skipped (crash-guard)");
                return false;
            }
            catch (System.Exception e)
            {
                BPLog.TraceWarn(Cat, "EnsureOnNavMesh exception: " + e.Message);
                return false;
            }
        }

        private static string Name(ScheduleOne.NPCs.NPC npc)
        {
            // A null npc gives null rather than "?", which interpolates as an empty name in the
            // log text.
            try { return npc?.FullName; } catch { return "?"; }
        }
    }
}
