// Stand-in for UnityEngine's physics: colliders, rigidbodies, and a flat ground plane at y = 0 that raycasts hit.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class CapsuleCollider : Collider { }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider _collider;
        public Collider collider => _collider;
    }

    public static class Physics
    {
        private static BoxCollider _ground;
        // Pairs of colliders told to ignore each other.
        public static readonly HashSet<(int, int)> IgnoredPairs = new HashSet<(int, int)>();

        // The world's ground: a thin box whose top face is the plane y = 0 (layer Default).
        public static BoxCollider Ground
        {
            get
            {
                if (_ground == null)
                {
                    var go = new GameObject("Ground");
                    Object.DontDestroyOnLoad(go);
                    _ground = go.AddComponent<BoxCollider>();
                    _ground.center = new Vector3(0, -0.5f, 0);
                    _ground.size = new Vector3(100000f, 1f, 100000f);
                }
                return _ground;
            }
        }

        private static bool HitGround(Vector3 origin, Vector3 dir, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = dir.normalized;
            // A ray that starts below y = 0 or does not head downward misses, so only the ground's
            // top face is ever hit.
            if (origin.y < 0f || d.y >= 0f) return false;
            var g = Ground;
            if (!g.enabled || !g.gameObject.activeInHierarchy || (layerMask & (1 << g.gameObject.layer)) == 0) return false;
            float t = origin.y / -d.y;
            if (t > maxDistance) return false;
            hit = new RaycastHit { point = new Vector3(origin.x + d.x * t, 0f, origin.z + d.z * t), normal = Vector3.up, distance = t, _collider = g };
            return true;
        }

        /// <summary>
        /// Only the ground is tested and the trigger setting is ignored, unlike Unity, which casts
        /// against every collider in the layer mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => HitGround(origin, direction, maxDistance, layerMask, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) => HitGround(origin, direction, maxDistance, layerMask, out hitInfo);

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => HitGround(origin, direction, maxDistance, layerMask, out var h) ? new[] { h } : new RaycastHit[0];

        // Nothing but the ground exists to block a line; lines above ground hit nothing.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => false;

        /// <summary>
        /// This only records the pair; no physics runs here to honour it.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            var key = a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
            if (ignore) IgnoredPairs.Add(key); else IgnoredPairs.Remove(key);
        }
    }
}
