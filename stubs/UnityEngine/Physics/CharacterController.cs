// Stand-in for UnityEngine's CharacterController and CollisionFlags: an upright capsule that Move()
// slides along the other enabled, solid colliders, climbing walkable slopes and ledges up to
// stepOffset and reporting ground below (isGrounded).
using System.Collections.Generic;

namespace UnityEngine
{
    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        public float height = 2f;
        public float radius = 0.5f;
        public Vector3 center = Vector3.zero;
        public float slopeLimit = 45f;
        public float stepOffset = 0.3f;
        CollisionFlags flags;

        static readonly List<Collider> near = new List<Collider>();
        static readonly List<Contact> contacts = new List<Contact>();

        /// <summary>Whether the last Move touched something below the capsule.</summary>
        public bool isGrounded => (flags & CollisionFlags.Below) != 0;

        internal override void ShapeKey(out Vector3 a, out Vector3 b) { a = center; b = new Vector3(radius, height, 0f); }

        void Shape(out Vector3 pos, out Vector3 offset, out float r, out float half)
        {
            WorldPose(out pos, out Quaternion q, out Vector3 s);
            offset = q * Vector3.Scale(s, center);
            r = radius * MaxAbs(s.x, s.z);
            half = Mathf.Max(height * Mathf.Abs(s.y) * 0.5f - r, 0f);
        }

        internal override bool Core(out Vector3 a, out Vector3 b, out float r)
        {
            Shape(out Vector3 pos, out Vector3 offset, out r, out float half);
            Vector3 c = pos + offset;
            a = c - Vector3.up * half;
            b = c + Vector3.up * half;
            return true;
        }

        /// <summary>Moves by motion in small steps, pushing out of whatever the capsule enters:
        /// straight up off walkable ground and low ledges, along the surface normal otherwise,
        /// dropping the part of the motion that runs into walls and ceilings.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Usable) return CollisionFlags.None;
            flags = CollisionFlags.None;
            Transform t = transform;
            Shape(out Vector3 pos, out Vector3 offset, out float r, out float half);
            Vector3 up = Vector3.up * half;

            Vector3 reach = new Vector3(r + 0.1f, half + r + stepOffset + 0.1f, r + 0.1f);
            Vector3 lo = Geo.Min(pos, pos + motion) + offset - reach, hi = Geo.Max(pos, pos + motion) + offset + reach;
            near.Clear();
            foreach (Collider c in Physics.colliders)
            {
                if (ReferenceEquals(c, this) || c.isTrigger || !c.Usable || c.transform.IsChildOf(t)) continue;
                Bounds b = c.bounds;
                if (Geo.AabbOverlap(lo, hi, b.min, b.max)) near.Add(c);
            }

            float cosSlope = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            int steps = Mathf.Clamp(Mathf.CeilToInt(motion.magnitude / Mathf.Max(r * 0.5f, 0.01f)), 1, 200);
            Vector3 step = motion / steps;
            for (int i = 0; i < steps; i++)
            {
                pos += step;
                for (int iter = 0; iter < 6; iter++)
                {
                    Vector3 c = pos + offset, a = c - up, b = c + up;
                    contacts.Clear();
                    foreach (Collider col in near) col.AddContacts(a, b, r, contacts, true);
                    if (contacts.Count == 0) break;
                    Contact k = contacts[0];
                    foreach (Contact x in contacts) if (x.depth > k.depth) k = x;

                    Vector3 n = k.normal;
                    if (k.onShape.y <= a.y + 1e-4f && n.y > 0f)
                    {
                        flags |= CollisionFlags.Below;
                        if (n.y >= cosSlope - 1e-3f || k.onShape.y - (a.y - r) <= stepOffset)
                        {
                            pos += Vector3.up * (k.depth / Mathf.Max(n.y, 0.1f));
                            continue;
                        }
                        // Too steep: pushed off sideways, so it cannot be climbed.
                        Vector3 side = new Vector3(n.x, 0f, n.z);
                        float m = Mathf.Max(side.magnitude, 0.1f);
                        pos += side / m * (k.depth / m);
                    }
                    else
                    {
                        flags |= k.onShape.y >= b.y - 1e-4f && n.y < 0f ? CollisionFlags.Above : CollisionFlags.Sides;
                        pos += n * k.depth;
                    }
                    float into = Vector3.Dot(step, n);
                    if (into < 0f) step -= n * into;
                }
            }
            t.position = pos;
            return flags;
        }
    }
}
