// Stand-in for UnityEngine's Collider family (Collider, BoxCollider, SphereCollider, CapsuleCollider,
// MeshCollider) and Rigidbody: plain shape data in world space, answering the ray, sweep and overlap
// questions that Physics and CharacterController ask. No simulation.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>World-space bounding box.</summary>
        public Bounds bounds => CachedBounds();

        internal override void OnEngineAdded() => Physics.colliders.Add(this);
        internal override void OnEngineDestroyed() => Physics.colliders.Remove(this);

        internal bool Usable => enabled && gameObject.activeInHierarchy;

        /// <summary>Sphere/capsule-like shapes: their core segment and radius in world space.</summary>
        internal virtual bool Core(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = Vector3.zero; r = 0f;
            return false;
        }

        internal virtual Bounds WorldBounds()
        {
            Core(out Vector3 a, out Vector3 b, out float r);
            Vector3 rr = new Vector3(r, r, r);
            return Geo.FromMinMax(Geo.Min(a, b) - rr, Geo.Max(a, b) + rr);
        }

        /// <summary>Adds where the capsule a-b of radius r touches this shape. With cull, mesh
        /// triangles are only touched from their front.</summary>
        internal virtual void AddContacts(Vector3 a, Vector3 b, float r, List<Contact> list, bool cull)
        {
            Core(out Vector3 ca, out Vector3 cb, out float cr);
            float d = Mathf.Sqrt(Geo.SegSeg(a, b, ca, cb, out Vector3 p, out Vector3 q));
            if (d >= r + cr) return;
            Vector3 n = d > Geo.Eps ? (p - q) / d : Vector3.up;
            list.Add(new Contact { onSeg = p, onShape = q + n * cr, normal = n, depth = r + cr - d });
        }

        /// <summary>Sweeps a sphere of radius r (0 = ray) from o along unit d; the caller has
        /// already ruled out a start inside the shape.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, float r, out float t, out Vector3 n)
        {
            Core(out Vector3 ca, out Vector3 cb, out float cr);
            bool hit = (ca - cb).sqrMagnitude < 1e-12f
                ? Geo.RaySphere(o, d, ca, cr + r, out t, out n)
                : Geo.RayCapsule(o, d, ca, cb, cr + r, out t, out n);
            return hit && t <= max;
        }

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));

        PoseCache pose, boundsPose;
        int boundsVersion;
        Vector3 keyA, keyB;
        Bounds cachedBounds;

        /// <summary>The shape's own settings, so cached bounds notice a change.</summary>
        internal virtual void ShapeKey(out Vector3 a, out Vector3 b) { a = b = Vector3.zero; }

        Bounds CachedBounds()
        {
            WorldPose(out _, out _, out _);
            ShapeKey(out Vector3 a, out Vector3 b);
            if (!ReferenceEquals(boundsPose, pose) || boundsVersion != pose.version || !a.Equals(keyA) || !b.Equals(keyB))
            {
                cachedBounds = WorldBounds();
                boundsPose = pose; boundsVersion = pose.version; keyA = a; keyB = b;
            }
            return cachedBounds;
        }

        /// <summary>World position, rotation and scale, recomputed only when a local value or a
        /// parent along the chain has changed since the last call.</summary>
        internal void WorldPose(out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            Transform t = transform;
            PoseCache c = pose;
            if (c == null || !ReferenceEquals(c.owner, this)) pose = c = new PoseCache { owner = this };
            if (!c.Valid(t)) c.Refresh(t);
            pos = c.pos; rot = c.rot; scale = c.scale;
        }

        sealed class PoseCache
        {
            public Collider owner;
            public int version;
            public Transform[] chain = new Transform[0];
            Vector3[] p, s;
            Quaternion[] r;
            public Vector3 pos, scale;
            public Quaternion rot;

            public bool Valid(Transform t)
            {
                for (int i = 0; i < chain.Length; i++, t = t.parent)
                    if (!ReferenceEquals(chain[i], t) || !t.localPosition.Equals(p[i]) || !t.localRotation.Equals(r[i])
                        || !t.localScale.Equals(s[i]))
                        return false;
                return t is null && chain.Length > 0;
            }

            public void Refresh(Transform t)
            {
                int n = 0;
                for (Transform x = t; x is not null; x = x.parent) n++;
                if (chain.Length != n) { chain = new Transform[n]; p = new Vector3[n]; s = new Vector3[n]; r = new Quaternion[n]; }
                Transform y = t;
                for (int i = 0; i < n; i++, y = y.parent)
                { chain[i] = y; p[i] = y.localPosition; r[i] = y.localRotation; s[i] = y.localScale; }
                Geo.Pose(t, out pos, out rot, out scale);
                version++;
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override void ShapeKey(out Vector3 a, out Vector3 b) { a = center; b = size; }

        internal Obb WorldBox()
        {
            WorldPose(out Vector3 p, out Quaternion q, out Vector3 s);
            return new Obb
            {
                c = p + q * Vector3.Scale(s, center), x = q * Vector3.right, y = q * Vector3.up, z = q * Vector3.forward,
                e = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f
            };
        }

        internal override Bounds WorldBounds()
        {
            Obb b = WorldBox();
            Vector3 h = new Vector3(
                Mathf.Abs(b.x.x) * b.e.x + Mathf.Abs(b.y.x) * b.e.y + Mathf.Abs(b.z.x) * b.e.z,
                Mathf.Abs(b.x.y) * b.e.x + Mathf.Abs(b.y.y) * b.e.y + Mathf.Abs(b.z.y) * b.e.z,
                Mathf.Abs(b.x.z) * b.e.x + Mathf.Abs(b.y.z) * b.e.y + Mathf.Abs(b.z.z) * b.e.z);
            return new Bounds(b.c, h * 2f);
        }

        internal override void AddContacts(Vector3 a, Vector3 b, float r, List<Contact> list, bool cull)
        {
            Obb box = WorldBox();
            // Alternating projection between the segment and the box converges to the closest pair.
            Vector3 p = Geo.OnSegment(box.c, a, b), q = box.Closest(p);
            for (int i = 0; i < 8; i++)
            {
                p = Geo.OnSegment(q, a, b);
                Vector3 q2 = box.Closest(p);
                if ((q2 - q).sqrMagnitude < 1e-12f) { q = q2; break; }
                q = q2;
            }
            float d = (p - q).magnitude;
            if (d > Geo.Eps)
            {
                if (d < r) list.Add(new Contact { onSeg = p, onShape = q, normal = (p - q) / d, depth = r - d });
                return;
            }
            // The segment is inside: push out through the nearest face.
            Vector3 rel = p - box.c, n = Vector3.up;
            float least = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float l = Vector3.Dot(rel, box.Axis(i)), gap = box.Ext(i) - Mathf.Abs(l);
                if (gap < least) { least = gap; n = l >= 0f ? box.Axis(i) : box.Axis(i) * -1f; }
            }
            list.Add(new Contact { onSeg = p, onShape = p + n * least, normal = n, depth = r + least });
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, float r, out float t, out Vector3 n) =>
            Geo.SweepObb(o, d, r, WorldBox(), out t, out n) && t <= max;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal override void ShapeKey(out Vector3 a, out Vector3 b) { a = center; b = new Vector3(radius, 0f, 0f); }

        internal override bool Core(out Vector3 a, out Vector3 b, out float r)
        {
            WorldPose(out Vector3 p, out Quaternion q, out Vector3 s);
            a = b = p + q * Vector3.Scale(s, center);
            r = radius * Mathf.Max(Mathf.Abs(s.x), MaxAbs(s.y, s.z));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0 = local X, 1 = local Y, 2 = local Z.</summary>
        public int direction = 1;

        internal override void ShapeKey(out Vector3 a, out Vector3 b) { a = center; b = new Vector3(radius, height, direction); }

        internal override bool Core(out Vector3 a, out Vector3 b, out float r)
        {
            WorldPose(out Vector3 p, out Quaternion q, out Vector3 s);
            Vector3 c = p + q * Vector3.Scale(s, center);
            Vector3 axis = q * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            float along = direction == 0 ? Mathf.Abs(s.x) : direction == 2 ? Mathf.Abs(s.z) : Mathf.Abs(s.y);
            r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z));
            float half = Mathf.Max(height * along * 0.5f - r, 0f);
            a = c - axis * half;
            b = c + axis * half;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        TriCache cache;

        /// <summary>
        /// The mesh's version is part of this key, so editing the assigned mesh rebuilds the
        /// collider's triangles on the next query. Unity keeps the shape it baked when sharedMesh
        /// was assigned until the property is set again.
        /// </summary>
        internal override void ShapeKey(out Vector3 a, out Vector3 b)
        {
            a = b = Vector3.zero;
            if (sharedMesh is not null) a = new Vector3(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(sharedMesh), sharedMesh.version, 0f);
        }

        internal override Bounds WorldBounds()
        {
            TriCache c = Tris();
            return c == null ? new Bounds(transform.position, Vector3.zero) : Geo.FromMinMax(c.min, c.max);
        }

        internal override void AddContacts(Vector3 a, Vector3 b, float r, List<Contact> list, bool cull)
        {
            TriCache c = Tris();
            if (c == null) return;
            Vector3 rr = new Vector3(r, r, r);
            foreach (int i in c.Query(Geo.Min(a, b) - rr, Geo.Max(a, b) + rr))
            {
                Vector3 v0 = c.wv[c.tris[i * 3]], tn = c.normals[i];
                float d = Mathf.Sqrt(Geo.SegTri(a, b, v0, c.wv[c.tris[i * 3 + 1]], c.wv[c.tris[i * 3 + 2]], tn,
                    out Vector3 p, out Vector3 q));
                if (d >= r) continue;
                if (d > Geo.Eps)
                {
                    Vector3 n = (p - q) / d;
                    if (cull && Vector3.Dot(n, tn) < 0f) continue;
                    list.Add(new Contact { onSeg = p, onShape = q, normal = n, depth = r - d });
                }
                else
                {
                    // The segment passes through the triangle: push out on the front side.
                    float behind = Mathf.Max(0f, -Mathf.Min(Vector3.Dot(a - v0, tn), Vector3.Dot(b - v0, tn)));
                    list.Add(new Contact { onSeg = p, onShape = q, normal = tn, depth = r + behind });
                }
            }
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            TriCache c = Tris();
            if (c == null) return false;
            Vector3 rr = new Vector3(r, r, r);
            if (!Geo.RayAabb(o, d, c.min - rr, c.max + rr, out float t0, out float t1)) return false;
            t0 = Mathf.Max(t0, 0f);
            t1 = Mathf.Min(t1, max);
            if (t0 > t1) return false;
            bool hit = false;
            foreach (int i in c.QueryAlong(o + d * t0, o + d * t1, r))
            {
                if (Geo.SweepTri(o, d, r, c.wv[c.tris[i * 3]], c.wv[c.tris[i * 3 + 1]], c.wv[c.tris[i * 3 + 2]],
                        c.normals[i], out float ti, out Vector3 ni) && ti < t)
                { t = ti; n = ni; hit = true; }
            }
            return hit && t <= max;
        }

        /// <summary>World-space triangles of the mesh, rebuilt when the mesh or the transform changes.</summary>
        TriCache Tris()
        {
            if (sharedMesh == null || sharedMesh.triangleData.Length < 3) return null;
            Transform t = transform;
            WorldPose(out Vector3 pos, out Quaternion rot, out Vector3 scale);
            TriCache c = cache;
            if (c != null && c.owner == this && c.mesh == sharedMesh && c.version == sharedMesh.version
                && c.pos == pos && c.scale == scale
                && c.rot.x == rot.x && c.rot.y == rot.y && c.rot.z == rot.z && c.rot.w == rot.w)
                return c;
            cache = c = new TriCache { owner = this, mesh = sharedMesh, version = sharedMesh.version, pos = pos, scale = scale, rot = rot };
            c.Build(sharedMesh, t.localToWorldMatrix);
            return c;
        }

        sealed class TriCache
        {
            public MeshCollider owner;
            public Mesh mesh;
            public int version;
            public Vector3 pos, scale;
            public Quaternion rot;
            public Vector3[] wv, normals;
            public int[] tris;
            public Vector3 min, max;
            List<int>[] cells;
            int nx, nz, stamp;
            int[] seen;
            float cell;
            readonly List<int> hits = new List<int>();

            public void Build(Mesh mesh, Matrix4x4 world)
            {
                Vector3[] v = mesh.vertexData;
                tris = mesh.triangleData;
                wv = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++) wv[i] = world.MultiplyPoint3x4(v[i]);
                int n = tris.Length / 3;
                normals = new Vector3[n];
                seen = new int[n];
                min = max = wv[tris[0]];
                for (int i = 0; i < n * 3; i++) { min = Geo.Min(min, wv[tris[i]]); max = Geo.Max(max, wv[tris[i]]); }
                for (int i = 0; i < n; i++)
                {
                    Vector3 a = wv[tris[i * 3]];
                    Vector3 cr = Vector3.Cross(wv[tris[i * 3 + 1]] - a, wv[tris[i * 3 + 2]] - a);
                    float m = cr.magnitude;
                    normals[i] = m > 1e-12f ? cr / m : Vector3.zero;
                }
                // A flat grid over x/z so queries touch only nearby triangles.
                float sx = max.x - min.x, sz = max.z - min.z;
                cell = Mathf.Max(Mathf.Sqrt(Mathf.Max(sx * sz, 1e-4f) / Mathf.Max(n / 4f, 1f)), 0.5f);
                nx = Mathf.Clamp(Mathf.CeilToInt(sx / cell), 1, 1024);
                nz = Mathf.Clamp(Mathf.CeilToInt(sz / cell), 1, 1024);
                cells = new List<int>[nx * nz];
                for (int i = 0; i < n; i++)
                {
                    Vector3 a = wv[tris[i * 3]], b = wv[tris[i * 3 + 1]], c = wv[tris[i * 3 + 2]];
                    Cells(Geo.Min(a, Geo.Min(b, c)), Geo.Max(a, Geo.Max(b, c)), out int x0, out int z0, out int x1, out int z1);
                    for (int x = x0; x <= x1; x++)
                        for (int z = z0; z <= z1; z++)
                            (cells[x * nz + z] ??= new List<int>()).Add(i);
                }
            }

            void Cells(Vector3 lo, Vector3 hi, out int x0, out int z0, out int x1, out int z1)
            {
                x0 = Mathf.Clamp((int)((lo.x - min.x) / cell), 0, nx - 1);
                x1 = Mathf.Clamp((int)((hi.x - min.x) / cell), 0, nx - 1);
                z0 = Mathf.Clamp((int)((lo.z - min.z) / cell), 0, nz - 1);
                z1 = Mathf.Clamp((int)((hi.z - min.z) / cell), 0, nz - 1);
            }

            /// <summary>Triangles whose grid cells meet the box lo-hi (a reused list).</summary>
            public List<int> Query(Vector3 lo, Vector3 hi)
            {
                hits.Clear();
                if (!Geo.AabbOverlap(lo, hi, min, max)) return hits;
                Cells(lo, hi, out int x0, out int z0, out int x1, out int z1);
                NewStamp();
                Collect(x0, z0, x1, z1);
                return hits;
            }

            /// <summary>Triangles in the cells along the segment p0-p1 (inside the bounds), widened by r.</summary>
            public List<int> QueryAlong(Vector3 p0, Vector3 p1, float r)
            {
                hits.Clear();
                NewStamp();
                int pad = Mathf.CeilToInt(r / cell);
                float gx = Mathf.Clamp((p0.x - min.x) / cell, 0f, nx - 0.001f), gz = Mathf.Clamp((p0.z - min.z) / cell, 0f, nz - 0.001f);
                float ex = Mathf.Clamp((p1.x - min.x) / cell, 0f, nx - 0.001f), ez = Mathf.Clamp((p1.z - min.z) / cell, 0f, nz - 0.001f);
                int x = (int)gx, z = (int)gz, xe = (int)ex, ze = (int)ez;
                float dx = ex - gx, dz = ez - gz;
                float stepX = dx != 0f ? Mathf.Abs(1f / dx) : float.PositiveInfinity;
                float stepZ = dz != 0f ? Mathf.Abs(1f / dz) : float.PositiveInfinity;
                float nextX = dx > 0f ? (x + 1 - gx) * stepX : dx < 0f ? (gx - x) * stepX : float.PositiveInfinity;
                float nextZ = dz > 0f ? (z + 1 - gz) * stepZ : dz < 0f ? (gz - z) * stepZ : float.PositiveInfinity;
                for (int guard = nx + nz + 2; guard > 0; guard--)
                {
                    Collect(Mathf.Max(x - pad, 0), Mathf.Max(z - pad, 0), Mathf.Min(x + pad, nx - 1), Mathf.Min(z + pad, nz - 1));
                    if (x == xe && z == ze) break;
                    if (nextX < nextZ) { x += dx > 0f ? 1 : -1; nextX += stepX; }
                    else { z += dz > 0f ? 1 : -1; nextZ += stepZ; }
                }
                return hits;
            }

            void NewStamp()
            {
                if (++stamp == int.MaxValue) { stamp = 1; System.Array.Clear(seen, 0, seen.Length); }
            }

            void Collect(int x0, int z0, int x1, int z1)
            {
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        List<int> l = cells[x * nz + z];
                        if (l == null) continue;
                        foreach (int i in l)
                            if (seen[i] != stamp) { seen[i] = stamp; hits.Add(i); }
                    }
            }
        }
    }

    /// <summary>
    /// This stub only registers the body with Physics and nothing moves it, so isKinematic and
    /// useGravity have no effect. In Unity, a body that is not kinematic is simulated and falls
    /// under gravity.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;

        internal override void OnEngineAdded() => Physics.bodies.Add(this);
        internal override void OnEngineDestroyed() => Physics.bodies.Remove(this);
    }
}
