// Stand-in for the Unity engine's physics queries against the world's box colliders (as
// axis-aligned boxes around their rotated shape), layers, rigidbodies and cameras. Nothing is
// simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        /// <summary>The project's layer names; the game stand-in's start sets its own.</summary>
        public static readonly string[] names = new string[32];

        public int value;
        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
        public static string LayerToName(int layer) { return names[layer] ?? ""; }
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            var c = transform.TransformPoint(center);
            var h = Vector3.Scale(transform.lossyScale, size) / 2f;
            var rot = transform.rotation;
            // The world-axis extent of the rotated box.
            var e = Abs(rot * new Vector3(h.x, 0f, 0f)) + Abs(rot * new Vector3(0f, h.y, 0f)) + Abs(rot * new Vector3(0f, 0f, h.z));
            min = c - e;
            max = c + e;
        }

        static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera in the world.</summary>
        public static Camera main
        {
            // Unlike Unity, which returns the first enabled camera tagged MainCamera, this stub
            // ignores tags and takes any enabled camera on an active object.
            get { return Object.all.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy); }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;

        static IEnumerable<BoxCollider> Colliders(int mask, QueryTriggerInteraction q)
        {
            // Only box colliders are queried in this stub, while Unity's queries also test sphere,
            // capsule, mesh and other colliders.
            return Object.all.OfType<BoxCollider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (Hit(c, origin, dir, maxDistance, out var hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                c.Bounds(out var min, out var max);
                var nearest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                if ((nearest - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        /// <summary>Slab test; as in Unity, a ray starting inside a box doesn't hit it.</summary>
        static bool Hit(BoxCollider c, Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            c.Bounds(out var min, out var max);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z }, mina = { min.x, min.y, min.z }, maxa = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(da[i]) < 1e-8f)
                {
                    if (oa[i] < mina[i] || oa[i] > maxa[i]) return false;
                    continue;
                }
                float t1 = (mina[i] - oa[i]) / da[i], t2 = (maxa[i] - oa[i]) / da[i];
                if (t1 > t2) { var s = t1; t1 = t2; t2 = s; }
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            var n = new float[3];
            n[axis] = -Math.Sign(da[axis]);
            hit = new RaycastHit { point = o + d * near, normal = new Vector3(n[0], n[1], n[2]), distance = near, collider = c };
            return true;
        }
    }
}
