// Stand-in for UnityEngine's physics: colliders, rigidbodies, and a flat ground plane at y = 0 that raycasts hit.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = mass > 0 ? mass : 1f;
            velocity += mode switch
            {
                ForceMode.Force => force * Time.fixedDeltaTime / m,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force / m,
                _ => force,
            };
        }
        public bool IsSleeping() => velocity.sqrMagnitude == 0f && angularVelocity.sqrMagnitude == 0f;
        public void WakeUp() { }
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        internal Collider _collider;
        public Collider collider => _collider;
        public Transform transform => _collider != null ? _collider.transform : null;
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string n) => System.Array.IndexOf(Names, n);
        public static string LayerToName(int l) => l >= 0 && l < Names.Length ? Names[l] : "";
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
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
            if (origin.y < 0f || d.y >= 0f) return false;
            var g = Ground;
            if (!g.enabled || !g.gameObject.activeInHierarchy || (layerMask & (1 << g.gameObject.layer)) == 0) return false;
            float t = origin.y / -d.y;
            if (t > maxDistance) return false;
            hit = new RaycastHit { point = new Vector3(origin.x + d.x * t, 0f, origin.z + d.z * t), normal = Vector3.up, distance = t, _collider = g };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => HitGround(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => HitGround(origin, direction, maxDistance, DefaultRaycastLayers, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => HitGround(origin, direction, maxDistance, layerMask, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => HitGround(origin, direction, maxDistance, layerMask, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => HitGround(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => HitGround(origin, direction, maxDistance, DefaultRaycastLayers, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => HitGround(origin, direction, maxDistance, layerMask, out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) => HitGround(origin, direction, maxDistance, layerMask, out hitInfo);

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
            => HitGround(origin, direction, maxDistance, layerMask, out var h) ? new[] { h } : new RaycastHit[0];
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        // Nothing but the ground exists to block a line; lines above ground hit nothing.
        public static bool Linecast(Vector3 start, Vector3 end) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => false;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => false;

        public static void IgnoreCollision(Collider a, Collider b) => IgnoreCollision(a, b, true);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            var key = a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
            if (ignore) IgnoredPairs.Add(key); else IgnoredPairs.Remove(key);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b)
            => IgnoredPairs.Contains(a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID()));
    }
}
