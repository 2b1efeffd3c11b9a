// Stand-in for UnityEngine.AI.NavMeshObstacle carving (UnityEngine.AIModule): a carving obstacle cuts its box out of the mesh, so no path crosses it.
using System;

namespace UnityEngine.AI
{
    public sealed partial class NavMeshObstacle
    {
        // Paths run straight: blocked when the segment meets the box of an active carving obstacle.
        internal static bool Blocks(Vector3 from, Vector3 to)
        {
            foreach (NavMeshObstacle o in Object.FindObjectsOfType<NavMeshObstacle>())
            {
                if (!o.carving || !o.isActiveAndEnabled) continue;
                Vector3 min = o.transform.position - o.size * 0.5f, max = o.transform.position + o.size * 0.5f;
                float t0 = 0f, t1 = 1f;
                bool hit = true;
                for (int axis = 0; axis < 3 && hit; axis++)
                {
                    float a = from[axis], d = to[axis] - a;
                    if (Math.Abs(d) < 1e-6f) { hit = a >= min[axis] && a <= max[axis]; continue; }
                    float u = (min[axis] - a) / d, v = (max[axis] - a) / d;
                    t0 = Math.Max(t0, Math.Min(u, v));
                    t1 = Math.Min(t1, Math.Max(u, v));
                    hit = t0 <= t1;
                }
                if (hit) return true;
            }
            return false;
        }
    }
}
