// Stand-in for UnityEngine's Physics queries (Raycast, RaycastAll, RaycastNonAlloc, SphereCast(All),
// OverlapSphere, OverlapCapsule, CheckSphere), RaycastHit and QueryTriggerInteraction, plus the
// trigger enter/exit messages that the frame loop asks for after FixedUpdate (Step).
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>
    /// This stub holds only collider, point, normal and distance, with transform derived from the
    /// collider. Unity's RaycastHit also carries rigidbody, triangleIndex, barycentricCoordinate,
    /// textureCoord and more, which this stub does not have.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// This stub always gives the collider's transform. Unity gives the transform of the hit
        /// Rigidbody when there is one, and the collider's transform otherwise.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;   // every layer but "Ignore Raycast"

        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly List<Contact> contacts = new List<Contact>();
        static readonly List<RaycastHit> found = new List<RaycastHit>();

        // ---- queries -------------------------------------------------------------------------

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The closest hit along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Closest(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>One hit per collider, in no particular order.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false);
            int n = Mathf.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>The closest hit of a swept sphere; colliders the sphere starts inside are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Closest(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>Colliders the sphere starts inside come back with distance 0, point zero and
        /// the normal against the sweep, as in Unity.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, false).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction, false).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        /// <summary>
        /// UseGlobal is treated like Collide, so triggers are hit unless Ignore is passed. Unity
        /// resolves UseGlobal through Physics.queriesHitTriggers, which is true by default but can
        /// be turned off.
        /// </summary>
        static bool Accepts(Collider c, int mask, QueryTriggerInteraction q) =>
            (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.Usable;

        static bool Closest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (RaycastHit h in hits)
                if (h.distance < hit.distance) hit = h;
            return true;
        }

        /// <summary>All hits of a sphere of radius r (0 = ray) swept from origin (a reused list).</summary>
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float r, float max, int mask,
            QueryTriggerInteraction q, bool reportStartInside)
        {
            found.Clear();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 0.5f) return found;
            foreach (Collider c in colliders)
            {
                if (!Accepts(c, mask, q)) continue;
                Bounds b = c.bounds;
                Vector3 rr = new Vector3(r, r, r);
                if (!Geo.RayAabb(origin, d, b.min - rr, b.max + rr, out float t0, out _) || t0 > max) continue;
                if (r > 0f)
                {
                    contacts.Clear();
                    c.AddContacts(origin, origin, r, contacts, false);
                    if (contacts.Count > 0)
                    {
                        if (reportStartInside)
                            found.Add(new RaycastHit { collider = c, point = Vector3.zero, normal = d * -1f, distance = 0f });
                        continue;
                    }
                }
                if (c.Cast(origin, d, max, r, out float t, out Vector3 n))
                    found.Add(new RaycastHit { collider = c, point = origin + d * t - n * r, normal = n, distance = t });
            }
            return found;
        }

        static List<Collider> Overlap(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q, bool firstOnly)
        {
            var result = new List<Collider>();
            Vector3 rr = new Vector3(r, r, r), lo = Geo.Min(a, b) - rr, hi = Geo.Max(a, b) + rr;
            foreach (Collider c in colliders)
            {
                if (!Accepts(c, mask, q)) continue;
                Bounds bb = c.bounds;
                if (!Geo.AabbOverlap(lo, hi, bb.min, bb.max)) continue;
                contacts.Clear();
                c.AddContacts(a, b, r, contacts, false);
                if (contacts.Count == 0) continue;
                result.Add(c);
                if (firstOnly) break;
            }
            return result;
        }

        // ---- trigger messages ----------------------------------------------------------------

        sealed class RefPair : IEqualityComparer<(Collider, Collider)>
        {
            public bool Equals((Collider, Collider) x, (Collider, Collider) y) =>
                ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2);
            public int GetHashCode((Collider, Collider) p) =>
                RuntimeHelpers.GetHashCode(p.Item1) * 31 + RuntimeHelpers.GetHashCode(p.Item2);
        }

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>(new RefPair());
        static readonly Dictionary<(System.Type, string), MethodInfo> messages = new Dictionary<(System.Type, string), MethodInfo>();

        /// <summary>Finds trigger overlaps that began or ended since the last step and sends
        /// OnTriggerEnter/OnTriggerExit to both sides. As in Unity, one of the two must move with a
        /// Rigidbody or be a CharacterController; a collider disabled or destroyed while inside
        /// leaves without an exit message.</summary>
        internal static void Step()
        {
            // Which body moves each collider: the CharacterController itself, or a Rigidbody above it.
            var body = new Dictionary<Collider, Component>(new RefComparer());
            foreach (Collider c in colliders)
                if (c is CharacterController && c.Usable) body[c] = c;
            foreach (Rigidbody rb in bodies.ToArray())
            {
                if (rb == null || !rb.gameObject.activeInHierarchy) continue;
                foreach (Collider c in rb.GetComponentsInChildren<Collider>())
                    if (c.Usable && !body.ContainsKey(c)) body[c] = rb;
            }

            var now = new HashSet<(Collider, Collider)>(new RefPair());
            Collider[] all = colliders.ToArray();
            foreach (Collider t in all)
            {
                if (!t.isTrigger || !t.Usable) continue;
                body.TryGetValue(t, out Component tb);
                IEnumerable<Collider> others = tb != null ? all : (IEnumerable<Collider>)body.Keys;
                foreach (Collider o in others)
                {
                    if (ReferenceEquals(o, t) || !o.Usable) continue;
                    body.TryGetValue(o, out Component ob);
                    if (tb == null && ob == null || tb != null && ReferenceEquals(tb, ob)) continue;
                    // A pair of triggers is kept once.
                    if (o.isTrigger && now.Contains((o, t))) continue;
                    if (Touch(t, o)) now.Add((t, o));
                }
            }

            var previous = touching;
            touching = now;
            // Only enter and exit messages are produced. Unity also sends OnTriggerStay on every
            // physics step to each pair that stays in touch.
            foreach (var p in now)
                if (!previous.Contains(p)) Notify(p.Item1, p.Item2, body, "OnTriggerEnter");
            foreach (var p in previous)
                if (!now.Contains(p) && p.Item1 != null && p.Item2 != null && p.Item1.Usable && p.Item2.Usable)
                    Notify(p.Item1, p.Item2, body, "OnTriggerExit");
        }

        sealed class RefComparer : IEqualityComparer<Collider>
        {
            public bool Equals(Collider x, Collider y) => ReferenceEquals(x, y);
            public int GetHashCode(Collider c) => RuntimeHelpers.GetHashCode(c);
        }

        /// <summary>Overlap of two colliders; spheres and capsules exactly, box against box by
        /// alternating projection, meshes by their bounds.</summary>
        static bool Touch(Collider x, Collider y)
        {
            Bounds bx = x.bounds, by = y.bounds;
            if (!Geo.AabbOverlap(bx.min, bx.max, by.min, by.max)) return false;
            if (x is MeshCollider || y is MeshCollider) return true;
            contacts.Clear();
            if (x.Core(out Vector3 a, out Vector3 b, out float r)) y.AddContacts(a, b, r, contacts, false);
            else if (y.Core(out a, out b, out r)) x.AddContacts(a, b, r, contacts, false);
            else
            {
                Obb ox = ((BoxCollider)x).WorldBox(), oy = ((BoxCollider)y).WorldBox();
                Vector3 p = ox.Closest(oy.c), q = oy.Closest(p);
                for (int i = 0; i < 16; i++) { p = ox.Closest(q); q = oy.Closest(p); }
                return (p - q).sqrMagnitude < 1e-6f;
            }
            return contacts.Count > 0;
        }

        static void Notify(Collider t, Collider o, Dictionary<Collider, Component> body, string message)
        {
            Send(t, o, body, message);
            Send(o, t, body, message);
        }

        /// <summary>Calls the message on the enabled behaviours of the collider's object, and of its
        /// Rigidbody's object when that is another one.</summary>
        static void Send(Collider self, Collider other, Dictionary<Collider, Component> body, string message)
        {
            if (self == null || other == null) return;
            SendTo(self.gameObject, other, message);
            if (body.TryGetValue(self, out Component b) && b is Rigidbody && b != null && b.gameObject != self.gameObject)
                SendTo(b.gameObject, other, message);
        }

        static void SendTo(GameObject go, Collider other, string message)
        {
            if (go == null || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                // Disabled behaviours are skipped here, unlike Unity, which delivers trigger
                // messages to disabled MonoBehaviours as well.
                if (!(c is MonoBehaviour mb) || mb == null || !mb.enabled || !go.activeInHierarchy) continue;
                MethodInfo m = Find(mb.GetType(), message);
                if (m == null) continue;
                try { m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, new object[] { other }, null); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        static MethodInfo Find(System.Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (System.Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, flags, null, new[] { typeof(Collider) }, null);
            return messages[(type, name)] = m;
        }
    }
}
