// Stand-in for UnityEngine.AI (UnityEngine.AIModule): NavMeshAgent walks straight to its destination each frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// Path queries answer without consulting any mesh. Agents add themselves to a static list, and
    /// TickAll prunes destroyed agents from it and steps the rest each frame.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed partial class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>
        /// This always succeeds with the hit at the source point, whereas Unity returns false when
        /// no navmesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.status = NavMeshObstacle.Blocks(sourcePosition, targetPosition) ? NavMeshPathStatus.PathInvalid : NavMeshPathStatus.PathComplete;
            return path.status == NavMeshPathStatus.PathComplete;
        }
    }

    public sealed partial class NavMeshAgent : Behaviour
    {
        internal static readonly List<NavMeshAgent> All = new List<NavMeshAgent>();
        Vector3 dest;
        bool hasDest;
        public NavMeshAgent() { All.Add(this); }
        internal override void ResetForClone() { All.Add(this); }
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath => hasDest && isActiveAndEnabled;
        public bool isOnNavMesh => isActiveAndEnabled;
        public Vector3 velocity { get; set; }

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled) return false;
            dest = target; hasDest = true;
            return true;
        }
        public void ResetPath() { hasDest = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasDest = false; velocity = Vector3.zero;
            return true;
        }

        internal static void TickAll(float dt) { All.RemoveAll(a => a.destroyed); foreach (var a in All.ToArray()) a.Tick(dt); }
        internal void Tick(float dt)
        {
            if (!hasDest || isStopped || !isActiveAndEnabled) { velocity = Vector3.zero; return; }
            var pos = transform.position;
            var to = dest - pos;
            float dist = to.magnitude;
            if (dist <= Mathf.Max(stoppingDistance, 0.001f)) { velocity = Vector3.zero; if (stoppingDistance <= 0f) transform.position = dest; return; }
            float step = Mathf.Min(speed * dt, dist - stoppingDistance);
            var dir = to / dist;
            transform.position = pos + dir * step;
            velocity = dir * speed;
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    public sealed partial class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}

