// Stand-in for the geometry inside Unity's physics engine: closest points, ray and swept-sphere
// tests against boxes, capsules and triangles. Used by the colliders, Physics and CharacterController.
namespace UnityEngine
{
    /// <summary>A touch between a query capsule (segment + radius) and a collider.</summary>
    internal struct Contact
    {
        public Vector3 onSeg, onShape, normal;   // normal points from the shape towards the query
        public float depth;
    }

    /// <summary>An oriented box in world space: centre, unit axes and half extents.</summary>
    internal struct Obb
    {
        public Vector3 c, x, y, z, e;

        public Vector3 Axis(int i) => i == 0 ? x : i == 1 ? y : z;
        public float Ext(int i) => i == 0 ? e.x : i == 1 ? e.y : e.z;

        public Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - c;
            return c + x * Mathf.Clamp(Vector3.Dot(d, x), -e.x, e.x)
                     + y * Mathf.Clamp(Vector3.Dot(d, y), -e.y, e.y)
                     + z * Mathf.Clamp(Vector3.Dot(d, z), -e.z, e.z);
        }

        public Obb Grown(int axis, float r)
        {
            Obb b = this;
            if (axis == 0) b.e.x += r; else if (axis == 1) b.e.y += r; else b.e.z += r;
            return b;
        }
    }

    internal static class Geo
    {
        public const float Eps = 1e-6f;

        public static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        /// <summary>Closest points between segments p1-q1 and p2-q2; returns the squared distance.</summary>
        public static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { s = t = 0f; }
            else if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        public static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>Closest points between segment s0-s1 and triangle abc (n = its unit normal).</summary>
        public static float SegTri(Vector3 s0, Vector3 s1, Vector3 a, Vector3 b, Vector3 c, Vector3 n,
            out Vector3 onSeg, out Vector3 onTri)
        {
            float da = Vector3.Dot(s0 - a, n), db = Vector3.Dot(s1 - a, n);
            if ((da > 0f) != (db > 0f) && Mathf.Abs(da - db) > 1e-9f)
            {
                Vector3 x = s0 + (s1 - s0) * (da / (da - db));
                if ((OnTriangle(x, a, b, c) - x).sqrMagnitude < 1e-10f) { onSeg = onTri = x; return 0f; }
            }
            onTri = OnTriangle(s0, a, b, c); onSeg = s0;
            float best = (s0 - onTri).sqrMagnitude;
            Vector3 q = OnTriangle(s1, a, b, c);
            float d = (s1 - q).sqrMagnitude;
            if (d < best) { best = d; onSeg = s1; onTri = q; }
            for (int i = 0; i < 3; i++)
            {
                Vector3 e0 = i == 0 ? a : i == 1 ? b : c, e1 = i == 0 ? b : i == 1 ? c : a;
                d = SegSeg(s0, s1, e0, e1, out Vector3 p1, out Vector3 p2);
                if (d < best) { best = d; onSeg = p1; onTri = p2; }
            }
            return best;
        }

        /// <summary>Ray (unit d) against a sphere; false when the origin is inside or it misses.</summary>
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 centre, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 oc = o - centre;
            float b = Vector3.Dot(oc, d), c = Vector3.Dot(oc, oc) - r * r;
            if (c < 0f) return false;
            float h = b * b - c;
            if (h < 0f) return false;
            t = -b - Mathf.Sqrt(h);
            if (t < 0f) return false;
            n = (o + d * t - centre) / r;
            return true;
        }

        /// <summary>Ray (unit d) against a capsule a-b of radius r; false when the origin is inside.</summary>
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((o - OnSegment(o, a, b)).sqrMagnitude < r * r) return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            bool hit = false;
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa);
                float A = baba - bard * bard, B = baba * rdoa - baoa * bard;
                float C = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = B * B - A * C;
                if (A > 1e-12f && h >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(h)) / A, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba)
                    {
                        t = tc; hit = true;
                        n = (o + d * tc - (a + ba * (y / baba))) / r;
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float t1, out Vector3 n1) && t1 < t) { t = t1; n = n1; hit = true; }
            if (RaySphere(o, d, b, r, out float t2, out Vector3 n2) && t2 < t) { t = t2; n = n2; hit = true; }
            return hit;
        }

        /// <summary>Ray (unit d) against an oriented box; false when the origin is inside or it misses.</summary>
        public static bool RayObb(Vector3 o, Vector3 d, in Obb box, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            t = 0f; n = Vector3.zero;
            Vector3 rel = o - box.c;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = box.Axis(i);
                float e = box.Ext(i), oi = Vector3.Dot(rel, ax), di = Vector3.Dot(d, ax);
                if (Mathf.Abs(di) < 1e-9f)
                {
                    if (Mathf.Abs(oi) > e) return false;
                    continue;
                }
                float t1 = (-e - oi) / di, t2 = (e - oi) / di;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; n = di > 0f ? ax * -1f : ax; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f) return false;
            t = tmin;
            return true;
        }

        /// <summary>Sphere of radius r swept along unit d against a box: the exact Minkowski sum
        /// (three grown boxes and twelve edge capsules).</summary>
        public static bool SweepObb(Vector3 o, Vector3 d, float r, in Obb box, out float t, out Vector3 n)
        {
            if (r <= 0f) return RayObb(o, d, box, out t, out n);
            t = float.PositiveInfinity; n = Vector3.zero;
            bool hit = false;
            for (int i = 0; i < 3; i++)
            {
                if (RayObb(o, d, box.Grown(i, r), out float ti, out Vector3 ni) && ti < t) { t = ti; n = ni; hit = true; }
                Vector3 u = box.Axis(i), v = box.Axis((i + 1) % 3), w = box.Axis((i + 2) % 3);
                float eu = box.Ext(i), ev = box.Ext((i + 1) % 3), ew = box.Ext((i + 2) % 3);
                for (int k = 0; k < 4; k++)
                {
                    Vector3 mid = box.c + v * ((k & 1) == 0 ? ev : -ev) + w * ((k & 2) == 0 ? ew : -ew);
                    if (RayCapsule(o, d, mid - u * eu, mid + u * eu, r, out float tc, out Vector3 nc) && tc < t)
                    { t = tc; n = nc; hit = true; }
                }
            }
            return hit;
        }

        /// <summary>Sphere of radius r (0 = ray) swept along unit d against the front face of triangle abc.</summary>
        public static bool SweepTri(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, Vector3 tn,
            out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = tn;
            bool hit = false;
            float dn = Vector3.Dot(d, tn);
            if (dn < -1e-9f)
            {
                float tp = Vector3.Dot(a + tn * r - o, tn) / dn;
                if (tp >= 0f)
                {
                    Vector3 x = o + d * tp - tn * r;
                    if ((OnTriangle(x, a, b, c) - x).sqrMagnitude < 1e-8f) { t = tp; hit = true; }
                }
            }
            if (r <= 0f || hit) return hit;
            for (int i = 0; i < 3; i++)
            {
                Vector3 e0 = i == 0 ? a : i == 1 ? b : c, e1 = i == 0 ? b : i == 1 ? c : a;
                if (RayCapsule(o, d, e0, e1, r, out float tc, out Vector3 nc) && tc < t && Vector3.Dot(nc, tn) >= 0f)
                { t = tc; n = nc; hit = true; }
            }
            return hit;
        }

        /// <summary>Ray against an axis-aligned box given by min/max; gives the entry and exit distances.</summary>
        public static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t0, out float t1)
        {
            t0 = float.NegativeInfinity; t1 = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Mathf.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) { float s = a; a = b; b = s; }
                if (a > t0) t0 = a;
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return t1 >= 0f;
        }

        public static bool AabbOverlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax) =>
            amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y
            && amin.z <= bmax.z && amax.z >= bmin.z;

        public static Vector3 Min(Vector3 a, Vector3 b) =>
            new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));

        public static Vector3 Max(Vector3 a, Vector3 b) =>
            new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));

        /// <summary>World position, rotation and scale of a transform in one walk up the parents
        /// (the same composition as Transform.TransformPoint/rotation/lossyScale).</summary>
        public static void Pose(Transform t, out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            pos = t.localPosition; rot = t.localRotation; scale = t.localScale;
            for (Transform p = t.parent; p is not null; p = p.parent)
            {
                Quaternion r = p.localRotation;
                Vector3 s = p.localScale;
                pos = p.localPosition + r * Vector3.Scale(s, pos);
                rot = r * rot;
                scale = Vector3.Scale(s, scale);
            }
        }

        public static Bounds FromMinMax(Vector3 min, Vector3 max) => new Bounds((min + max) * 0.5f, max - min);
    }
}
