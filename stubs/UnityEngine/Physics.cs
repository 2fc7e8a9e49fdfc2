// Stand-in for the Unity engine's physics queries: answered from the live colliders, each taken as
// an oriented box (BoxCollider: center and size; other colliders: a unit box), scaled by its transform.
// Not the engine: no simulation; bodies are moved by whoever owns them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        /// <summary>
        /// Only collider and distance are filled in this stub; Unity's hit also carries the point
        /// and normal.
        /// </summary>
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these six layer names are known; GetMask gives no bit for any other name, while in
        /// Unity the project's layer settings decide which names exist.
        /// </summary>
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["UI"] = 5, ["character"] = 9, ["piece"] = 10, ["static_solid"] = 15, ["Default_small"] = 16,
        };

        public static int GetMask(params string[] layerNames) =>
            layerNames.Where(s_layers.ContainsKey).Aggregate(0, (mask, n) => mask | 1 << s_layers[n]);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        protected virtual Vector3 LocalCenter => Vector3.zero;
        protected virtual Vector3 LocalSize => Vector3.one;

        internal Vector3 Center => transform.TransformPoint(LocalCenter);
        internal Vector3 Half
        {
            get
            {
                Vector3 s = Vector3.Scale(LocalSize, transform.lossyScale) * 0.5f;
                return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }

        public Bounds bounds
        {
            get
            {
                Vector3[] ax = Physics.Axes(transform.rotation);
                Vector3 h = Half, e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = ax[i] * Physics.Get(h, i);
                    e += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
                }
                return new Bounds(Center, e * 2f);
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            Vector3[] ax = Physics.Axes(transform.rotation);
            Vector3 c = Center, h = Half, d = position - c, p = c;
            for (int i = 0; i < 3; i++)
            {
                float e = Physics.Get(h, i);
                p += ax[i] * Mathf.Clamp(Vector3.Dot(d, ax[i]), -e, e);
            }
            return p;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalSize => size;
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// Stored but never read: the shape queries treat a mesh collider the same whether it is
        /// convex or not.
        /// </summary>
        public bool convex { get; set; }
    }

    public static class Physics
    {
        /// <summary>Transforms are read live, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (Sweep(center, halfExtents, orientation, Vector3.zero, 0f, c, out _)) results[n++] = c;
            }
            return n;
        }

        /// <summary>Each collider the swept box meets within maxDistance, at the distance where it meets it (0 where it starts inside).</summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results,
            Quaternion orientation, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Vector3 dir = direction.normalized;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (Sweep(center, halfExtents, orientation, dir, maxDistance, c, out float t))
                    results[n++] = new RaycastHit { collider = c, distance = t };
            }
            return n;
        }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction qti)
        {
            // UseGlobal follows the engine's default setting, under which queries hit triggers.
            bool triggers = qti != QueryTriggerInteraction.Ignore;
            return Object.s_live.OfType<Collider>().Where(c => c.enabled && c.gameObject
                && (mask & 1 << c.gameObject.layer) != 0 && (triggers || !c.isTrigger)).ToList();
        }

        internal static Vector3[] Axes(Quaternion q) => new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
        internal static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        // Separating-axis test of box A moved along dir by t in [0, length] against the collider's
        // box: the face normals of both boxes, their edge crosses, and dir crossed with each axis.
        private static bool Sweep(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 dir, float length, Collider c, out float hitT)
        {
            hitT = 0f;
            Vector3[] a = Axes(ra), b = Axes(c.transform.rotation);
            Vector3 hb = c.Half, s = c.Center - ca;
            var axes = new List<Vector3>(a.Concat(b));
            foreach (var u in a) foreach (var v in b) axes.Add(Vector3.Cross(u, v));
            if (dir.sqrMagnitude > 0f) foreach (var u in a.Concat(b)) axes.Add(Vector3.Cross(dir, u));

            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            foreach (var raw in axes)
            {
                if (raw.sqrMagnitude < 1e-8f) continue;
                Vector3 l = raw.normalized;
                float r = 0f;
                for (int i = 0; i < 3; i++)
                    r += Math.Abs(Get(ha, i) * Vector3.Dot(a[i], l)) + Math.Abs(Get(hb, i) * Vector3.Dot(b[i], l));
                float sep = Vector3.Dot(s, l), vel = Vector3.Dot(dir, l);
                if (Math.Abs(vel) < 1e-7f)
                {
                    if (Math.Abs(sep) > r) return false;
                    continue;
                }
                float t1 = (sep - r) / vel, t2 = (sep + r) / vel;
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
                if (enter > exit) return false;
            }
            if (exit < 0f || enter > length) return false;
            hitT = Math.Max(0f, enter);
            return true;
        }
    }
}
