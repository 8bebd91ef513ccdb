// Stand-in for UnityEngine.AI's NavMesh: walkable areas are rectangles at y = 0 that the host sets.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public sealed class NavMeshPath : Il2CppSystem.Object
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners = new Vector3[0];
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // Host: the walkable areas, axis-aligned rectangles on the plane y = 0 (x = x, y = z).
        public static readonly List<Rect> Areas = new List<Rect>();

        private static Vector3 Nearest(Rect a, Vector3 p) => new Vector3(Mathf.Clamp(p.x, a.xMin, a.xMax), 0f, Mathf.Clamp(p.z, a.yMin, a.yMax));
        // On an area: within 0.5 m of it across and within an agent's height (2 m) above or below it.
        private static bool OnArea(Rect a, Vector3 p) { Vector3 q = Nearest(a, p); return new Vector2(q.x - p.x, q.z - p.z).magnitude <= 0.5f && Mathf.Abs(p.y) <= 2f; }

        /// <summary>
        /// areaMask is ignored in this stub and every rectangle is searched, unlike Unity, which
        /// only samples areas included in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var a in Areas)
            {
                Vector3 q = Nearest(a, sourcePosition);
                float d = Vector3.Distance(q, sourcePosition);
                if (d <= maxDistance && d < best)
                {
                    best = d;
                    hit = new NavMeshHit { position = q, normal = Vector3.up, distance = d, mask = 1, hit = true };
                }
            }
            return hit.hit;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            int from = -1;
            for (int i = 0; i < Areas.Count; i++) if (OnArea(Areas[i], sourcePosition)) { from = i; break; }
            if (from < 0) return false;
            Rect a = Areas[from];
            Vector3 s = Nearest(a, sourcePosition);
            foreach (var b in Areas)
                if (OnArea(b, sourcePosition) && OnArea(b, targetPosition))
                {
                    path.corners = new[] { Nearest(b, sourcePosition), Nearest(b, targetPosition) };
                    path.status = NavMeshPathStatus.PathComplete;
                    return true;
                }
            // When no single rectangle holds both ends, the path is marked partial and ends at the
            // start rectangle's nearest point to the target. Rectangles are never joined here,
            // whereas Unity routes across connected navmesh polygons.
            path.corners = new[] { s, Nearest(a, targetPosition) };
            path.status = NavMeshPathStatus.PathPartial;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public int areaMask = NavMesh.AllAreas;
        public Vector3 velocity;
        public NavMeshPath path = new NavMeshPath();

        public bool Warp(Vector3 newPosition)
        {
            bool on = NavMesh.SamplePosition(newPosition, out var h, 1f, areaMask);
            transform.position = on ? h.position : newPosition;
            path.ClearCorners();
            velocity = Vector3.zero;
            return on;
        }
    }
}
