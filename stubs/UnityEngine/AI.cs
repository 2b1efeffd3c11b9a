// Stand-in for UnityEngine.AI (UnityEngine.AIModule): NavMeshAgent walks straight to its destination each frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed partial class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])points.Clone();
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true, distance = 0f, mask = 1 };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.points = new[] { sourcePosition, targetPosition };
            path.status = NavMeshObstacle.Blocks(sourcePosition, targetPosition) ? NavMeshPathStatus.PathInvalid : NavMeshPathStatus.PathComplete;
            return path.status == NavMeshPathStatus.PathComplete;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, hit = false, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }
        public static int GetAreaFromName(string areaName) => 0;
    }

    public sealed partial class NavMeshAgent : Behaviour
    {
        internal static readonly List<NavMeshAgent> All = new List<NavMeshAgent>();
        Vector3 dest;
        bool hasDest;
        public NavMeshAgent() { All.Add(this); }
        internal override void ResetForClone() { All.Add(this); }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = -1;
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool isStopped { get; set; }
        public bool pathPending => false;
        public bool hasPath => hasDest && isActiveAndEnabled;
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool isOnOffMeshLink => false;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => velocity;
        public Vector3 nextPosition { get => transform.position; set { } }
        public Vector3 steeringTarget => dest;
        public NavMeshPathStatus pathStatus => hasDest ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        public NavMeshPath path
        {
            get { var p = new NavMeshPath(); if (hasDest) { p.points = new[] { transform.position, dest }; p.status = NavMeshPathStatus.PathComplete; } return p; }
            set { if (value != null && value.points.Length > 0) SetDestination(value.points[value.points.Length - 1]); }
        }
        public Vector3 destination { get => hasDest ? dest : transform.position; set => SetDestination(value); }
        public float remainingDistance => hasDest ? Vector3.Distance(transform.position, dest) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled) return false;
            dest = target; hasDest = true;
            return true;
        }
        public bool SetPath(NavMeshPath p) { path = p; return hasDest; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public void ResetPath() { hasDest = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasDest = false; velocity = Vector3.zero;
            return true;
        }
        public void Move(Vector3 offset) => transform.position += offset;
        public void Stop() => isStopped = true;
        public void Resume() => isStopped = false;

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

