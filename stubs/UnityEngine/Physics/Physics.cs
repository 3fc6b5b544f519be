// Stands in for the Unity engine: Physics queries (ray, line, overlap, sphere) over the enabled colliders of live
// objects, and trigger messages on each fixed step. There is no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum SimulationMode { FixedUpdate, Update, Script }

    public struct RaycastHit
    {
        private Collider m_Collider;
        internal RaycastHit(Collider c, Vector3 p, Vector3 n, float d) { m_Collider = c; point = p; normal = n; distance = d; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform { get { var rb = rigidbody; return rb != null ? rb.transform : m_Collider != null ? m_Collider.transform : null; } }
    }

    public struct PhysicsScene
    {
        public bool IsValid() => true;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly List<Collider> s_Colliders = new List<Collider>();
        private static readonly HashSet<Collider> s_Set = new HashSet<Collider>();
        internal static void Add(Collider c) { if (s_Set.Add(c)) s_Colliders.Add(c); c.m_Registered = true; }
        private static int s_Removed;
        internal static void Remove(Collider c)
        {
            ColliderGrid.Remove(c); c.m_Registered = false;
            if (s_Set.Remove(c) && ++s_Removed > 256 && s_Removed * 2 > s_Colliders.Count) { s_Colliders.RemoveAll(x => !s_Set.Contains(x)); s_Removed = 0; }
        }

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSyncTransforms { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static PhysicsScene defaultPhysicsScene => new PhysicsScene();
        // Queries read the transforms directly, so there is nothing to sync.
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Candidates(List<Collider> near, int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in near)
            {
                if (!c.Queryable || !s_Set.Contains(c)) continue;
                if ((mask & (1 << c.m_GameObject.m_Layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            var ray = new Ray(origin, dir);
            foreach (var c in Candidates(ColliderGrid.OnRay(origin, dir, max), mask, q))
            {
                if (!c.bounds.IntersectRay(ray, out float entry) || entry > max) continue;
                if (c.Cast(origin, dir, max, out float t, out var n)) hits.Add(new RaycastHit(c, origin + dir * t, n, t));
            }
            return hits;
        }
        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (var h in hits) if (h.distance < hit.distance) hit = h;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---- overlaps ----
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (var c in Candidates(ColliderGrid.InBox(new Bounds(position, Vector3.one * (2f * radius))), layerMask, queryTriggerInteraction))
                if (c.bounds.SqrDistance(position) <= radius * radius && (c.Closest(position) - position).sqrMagnitude <= radius * radius) r.Add(c);
            return r.ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var inv = Quaternion.Inverse(orientation);
            // Nearest point of the query box to p.
            Vector3 BoxClosest(Vector3 p)
            {
                var l = inv * (p - center);
                l = Vector3.Max(-halfExtents, Vector3.Min(halfExtents, l));
                return center + orientation * l;
            }
            var qb = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                qb.Encapsulate(center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x, (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
            var r = new List<Collider>();
            foreach (var c in Candidates(ColliderGrid.InBox(qb), layerMask, queryTriggerInteraction))
                if (c.bounds.Intersects(qb) && Touches(BoxClosest, c, center, 0f)) r.Add(c);
            return r.ToArray();
        }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var qb = new Bounds(point0, Vector3.one * (2f * radius)); qb.Encapsulate(new Bounds(point1, Vector3.one * (2f * radius)));
            int n = 0;
            foreach (var c in Candidates(ColliderGrid.InBox(qb), layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.bounds.Intersects(qb) && Touches(p => Collider.ClosestOnSegment(point0, point1, p), c, (point0 + point1) * 0.5f, radius)) results[n++] = c;
            }
            return n;
        }

        // Whether a convex query shape (given by its nearest-point function) comes within `radius` of a collider:
        // alternating projections between the two shapes converge on their closest pair.
        private static bool Touches(Func<Vector3, Vector3> query, Collider c, Vector3 start, float radius)
        {
            var p = query(c.Closest(start));
            for (int i = 0; i < 24; i++)
            {
                var q = c.Closest(p);
                if ((q - p).sqrMagnitude <= radius * radius + 1e-8f) return true;
                var np = query(q);
                if ((np - p).sqrMagnitude < 1e-10f) break;
                p = np;
            }
            return (c.Closest(p) - p).sqrMagnitude <= radius * radius + 1e-8f;
        }

        // ---- triggers, run on each fixed step ----
        private static HashSet<(Collider, Collider)> s_Touching = new HashSet<(Collider, Collider)>();

        internal static void FixedStep()
        {
            var triggers = s_Colliders.Where(c => c.isTrigger && c.Queryable && s_Set.Contains(c)).ToList();
            if (triggers.Count == 0 && s_Touching.Count == 0) return;
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in triggers)
            {
                var tb = t.bounds;
                bool body = t.attachedRigidbody != null;
                foreach (var o in ColliderGrid.InBox(tb))
                {
                    if (o == t || !o.Queryable || !s_Set.Contains(o) || now.Contains((o, t))) continue;
                    if (!tb.Intersects(o.bounds)) continue;
                    if (!body && o.attachedRigidbody == null) continue;
                    now.Add((t, o));
                }
            }
            foreach (var p in now) Send(p, s_Touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var p in s_Touching)
                if (!now.Contains(p) && p.Item1 && p.Item2) Send(p, "OnTriggerExit");
            s_Touching = now;
        }
        private static void Send((Collider trigger, Collider other) p, string message)
        {
            SendTo(p.trigger, p.other, message);
            SendTo(p.other, p.trigger, message);
        }
        private static void SendTo(Collider self, Collider other, string message)
        {
            if (!self || !other) return;
            var targets = new List<GameObject> { self.gameObject };
            var rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) targets.Add(rb.gameObject);
            foreach (var go in targets)
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled && !mb.m_Destroyed && EngineLoop.Has(mb, message)) EngineLoop.Invoke(mb, message, other);
        }
        internal static void Reset() { s_Set.RemoveWhere(c => c.m_Destroyed); s_Colliders.RemoveAll(c => !s_Set.Contains(c)); s_Removed = 0; s_Touching.Clear(); ColliderGrid.Reset(); foreach (var c in s_Colliders) { c.m_Filed = false; ColliderGrid.Dirty(c); } }
    }
}
