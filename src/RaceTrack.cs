/*
 * Turns a closed loop of authored control points into an evenly spaced race line that vehicles can
 * query by distance along the track. The constructor runs one fixed pipeline. It fits a
 * centripetal Catmull-Rom curve through the points, drapes the curve onto the supplied ground,
 * resamples it by arc length, and derives tangents and up vectors. Steep stretches get a
 * rotation-minimizing up, and banking follows the bend, so later stages read what earlier ones
 * wrote. Queries such as Sample, IsDirt and DistanceToNextLoop wrap any distance into [0, Length).
 * Blocked slots stay empty until MarkBlocks is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A closed race line sampled from <see cref="RaceTrackDef"/>: a centreline draped
/// onto the ground, with a banked up vector, off-road (dirt) and blocked lateral slots.
///
/// Pure geometry with no dependency on scene state: the caller supplies
/// a ground-height delegate. Positions are spaced equally in <b>distance</b>, so speed
/// limits and hazards can key off arc length directly.
/// </summary>
public sealed class RaceTrack
{
    /// <summary>
    /// Used twice: as the furthest the draped road may sit below the raw ground, and as the up.y
    /// threshold below which a sample counts as inside a loop.
    /// </summary>
    public const float AttachUpness = 0.30f;

    public readonly RaceTrackDef Def;
    public readonly float Length;
    public readonly float Spacing;
    public int SampleCount => pos.Length;
    public int DirtSamples { get; private set; }

    public float HalfWidth => Def.roadHalfWidth;
    public float RoadTop => Def.roadTop;

    public IReadOnlyList<float> LoopStarts => loopStarts;
    /// <summary>
    /// Arc lengths where up.y first drops below AttachUpness, in increasing sample order.
    /// </summary>
    readonly List<float> loopStarts = new List<float>();

    readonly Vector3[] pos;
    readonly Vector3[] tan;
    readonly Vector3[] up;
    readonly float[] curv;
    readonly float[] ground;
    /// <summary>
    /// Bit k stands for a slot centred k - (slots - 1) / 2 metres along Left from the centreline.
    /// </summary>
    readonly int[] dirt; // per-sample bitmask of lateral slots with off-road ground
    /// <summary>
    /// Stays null until MarkBlocks runs, so IsBlocked reports false before then.
    /// </summary>
    int[] blocks;        // per-sample bitmask of lateral slots that are solid
    public int BlockSamples { get; private set; }

    /// <param name="groundAt">Ground height at (x, z); the road is draped onto it.</param>
    /// <param name="dirtGroundAt">Defaults to <paramref name="groundAt"/>. Used for
    /// the off-road mask only.</param>
    public RaceTrack(RaceTrackDef def, float spacing = 1f, Func<float, float, float> groundAt = null,
        Func<float, float, float> dirtGroundAt = null)
    {
        Def = def;

        // ---- centerline -----------------------------------------------------
        var raw = new List<Vector3>();
        var rawBank = new List<float>();
        int n = def.points.Length;
        for (int i = 0; i < n; i++)
        {
            var p0 = def.points[(i - 1 + n) % n];
            var p1 = def.points[i];
            var p2 = def.points[(i + 1) % n];
            var p3 = def.points[(i + 2) % n];
            // banks, when present, is indexed like points and must be at least as long.
            float b0 = def.banks != null ? def.banks[i] : 0;
            float b1 = def.banks != null ? def.banks[(i + 1) % n] : 0;
            // 64 sub-samples per span of the centripetal Catmull-Rom curve.
            for (int k = 0; k < 64; k++)
            {
                // u runs over [0, 1), so each span omits its end point, which is the next span's
                // first sample; m is exactly 64 * n with no duplicates.
                float u = k / 64f;
                raw.Add(CentripetalCatmullRom(p0, p1, p2, p3, u));
                rawBank.Add(Mathf.Lerp(b0, b1, Mathf.SmoothStep(0, 1, u)));
            }
        }
        int m = raw.Count;

        // ---- drape onto the ground ------------------------------------------
        // The road follows the smoothed ground, never more than AttachUpness below
        // the raw ground, and sits roadTop above it plus the authored height.
        var groundM = new float[m];
        for (int i = 0; i < m; i++)
            groundM[i] = groundAt != null ? Mathf.Max(0, groundAt(raw[i].x, raw[i].z)) : 0;
        var groundSmooth = Smooth(groundM, 24);
        for (int i = 0; i < m; i++)
        {
            // Example: smoothed 10 and raw 12 give 11.7, so a sharp bump may pull the road up but
            // never bury it more than 0.3 deep. groundM then holds this draped ground for the
            // later height checks.
            float g = Mathf.Max(groundSmooth[i], groundM[i] - AttachUpness);
            var r = raw[i];
            raw[i] = new Vector3(r.x, g + def.roadTop + Mathf.Max(0, r.y), r.z);
            groundM[i] = g;
        }

        // ---- cumulative arc length --------------------------------------------
        var arc = new float[m + 1];
        // The last entry closes the loop from raw[m-1] back to raw[0], so Length includes the
        // closing segment.
        for (int i = 0; i < m; i++) arc[i + 1] = arc[i] + Vector3.Distance(raw[i], raw[(i + 1) % m]);
        Length = arc[m];

        // ---- resample at uniform distance ---------------------------------
        int count = Mathf.Max(8, Mathf.RoundToInt(Length / spacing));
        Spacing = Length / count;
        pos = new Vector3[count];
        ground = new float[count];
        var bank = new float[count];
        int j = 0;
        for (int i = 0; i < count; i++)
        {
            float target = i * Spacing;
            while (j < m - 1 && arc[j + 1] < target) j++;
            float segLen = arc[j + 1] - arc[j];
            float t = segLen > 1e-5f ? (target - arc[j]) / segLen : 0;
            int a = (j + 1) % m;
            pos[i] = Vector3.Lerp(raw[j], raw[a], t);
            ground[i] = Mathf.Lerp(groundM[j], groundM[a], t);
            bank[i] = Mathf.Lerp(rawBank[j], rawBank[a], t);
        }

        // ---- tangents -----------------------------------------------------
        tan = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // Central difference across both neighbours, wrapping at the seam; a zero-length
            // difference falls back to world forward.
            var d = pos[(i + 1) % count] - pos[(i - 1 + count) % count];
            tan[i] = d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.forward;
        }

        // ---- up: world up projected off the tangent ------------------------
        up = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // On a vertical tangent world up projects to nothing, so the projected world forward
            // is used instead.
            var u = Vector3.ProjectOnPlane(Vector3.up, tan[i]);
            up[i] = u.sqrMagnitude > 1e-6f ? u.normalized
                : Vector3.ProjectOnPlane(Vector3.forward, tan[i]).normalized;
        }

        // ---- steep stretches: rotation-minimizing frame ---------------------
        // Samples within 30 of a steep tangent (|tan.y| > 0.6) carry their up vector
        // along by double reflection; the leftover twist at the end of each stretch
        // is spread evenly over it so both ends meet the projected up.
        var steep = new bool[count];
        // Each sample steeper than 0.6 marks itself and 30 samples on either side, wrapping around
        // the seam.
        for (int i = 0; i < count; i++)
            if (Mathf.Abs(tan[i].y) > 0.6f)
                for (int o = -30; o <= 30; o++) steep[((i + o) % count + count) % count] = true;
        for (int start = 0; start < count; start++)
        {
            // A stretch begins only where a steep sample follows a non-steep one, so a track that
            // is steep everywhere gets no stretch processed.
            if (!steep[start] || steep[(start - 1 + count) % count]) continue;
            int end = start;
            while (steep[(end + 1) % count] && (end + 1) % count != start) end++;
            int len = end - start;
            if (len <= 0) continue;

            var frame = new Vector3[len + 1];
            frame[0] = up[start % count];
            for (int s = 0; s < len; s++)
            {
                int a = (start + s) % count;
                int b = (start + s + 1) % count;
                var v1 = pos[b] - pos[a];
                float c1 = Vector3.Dot(v1, v1);
                var rL = frame[s];
                var tL = tan[a];
                if (c1 > 1e-10f)
                {
                    // The first reflection, across the plane normal to the chord, carries the
                    // frame and tangent to b. The second, across the plane normal to v2, turns
                    // that reflected tangent onto tan[b] without adding twist.
                    rL = frame[s] - 2f / c1 * Vector3.Dot(v1, frame[s]) * v1;
                    tL = tan[a] - 2f / c1 * Vector3.Dot(v1, tan[a]) * v1;
                }
                var v2 = tan[b] - tL;
                float c2 = Vector3.Dot(v2, v2);
                var r = c2 > 1e-10f ? rL - 2f / c2 * Vector3.Dot(v2, rL) * v2 : rL;
                frame[s + 1] = Vector3.ProjectOnPlane(r, tan[b]).normalized;
            }
            // Both vectors are perpendicular to the tangent, so rotating by residual * s / len
            // leaves the start unchanged and lands the end exactly on its projected up. Example:
            // 12 degrees over 60 samples is 0.2 degrees per sample.
            float residual = Vector3.SignedAngle(frame[len], up[end % count], tan[end % count]);
            for (int s = 0; s <= len; s++)
            {
                int idx = (start + s) % count;
                up[idx] = Quaternion.AngleAxis(residual * s / len, tan[idx]) * frame[s];
            }
        }

        // ---- bank: scaled by the sign and strength of the bend -----------------
        var geo = new float[count];
        for (int i = 0; i < count; i++) geo[i] = GeodesicCurvature(i, up[i]);
        var geoSmooth = Smooth(geo, 12);
        // Bank is in degrees. The factor reaches full strength at curvature 1/600, a 600 m radius,
        // and half at 1200 m, and its sign follows the bend direction.
        for (int i = 0; i < count; i++) bank[i] *= Mathf.Clamp(geoSmooth[i] * 600f, -1f, 1f);
        bank = Smooth(bank, 20);
        for (int i = 0; i < count; i++)
            if (Mathf.Abs(bank[i]) > 0.01f)
                up[i] = Quaternion.AngleAxis(bank[i], tan[i]) * up[i];

        // ---- dirt: lateral slots where the ground reaches the road -------------
        dirt = new int[count];
        var dirtGround = dirtGroundAt ?? groundAt;
        if (dirtGround != null)
        {
            // 2 * floor(halfWidth) + 1 slots one metre apart, capped at 31 so each mask fits in an
            // int. Example: half width 6.5 gives 13 slots at -6 to +6.
            int slots = Mathf.Min(31, Mathf.FloorToInt(def.roadHalfWidth) * 2 + 1);
            for (int i = 0; i < count; i++)
            {
                // Samples more than 2 m above the draped ground, such as raised sections and
                // loops, never get dirt.
                if (pos[i].y - ground[i] - def.roadTop > 2f) continue;
                var left = Vector3.Cross(tan[i], up[i]);
                int mask = 0;
                for (int slot = 0; slot < slots; slot++)
                {
                    var c = pos[i] + left * (slot - (slots - 1) * 0.5f);
                    // A slot is dirt when the ground is no more than 0.02 below the road point
                    // there.
                    if (dirtGround(c.x, c.z) >= c.y - 0.02f) mask |= 1 << slot;
                }
                if (mask != 0)
                {
                    dirt[i] = mask;
                    DirtSamples++;
                }
            }
        }

        // ---- curvature and loop starts ----------------------------------------
        for (int i = 0; i < count; i++) geo[i] = GeodesicCurvature(i, up[i]);
        curv = Smooth(geo, 4);
        bool wasLoop = false;
        for (int i = 0; i < count; i++)
        {
            // wasLoop starts false, so a loop that spans the seam is recorded at distance 0 rather
            // than at its true entry.
            bool inLoop = up[i].y < AttachUpness;
            if (inLoop && !wasLoop) loopStarts.Add(i * Spacing);
            wasLoop = inLoop;
        }
    }

    /// <summary>
    /// Central difference of the tangent over two samples, projected on Left: signed 1/radius,
    /// positive when turning toward Left.
    /// </summary>
    float GeodesicCurvature(int i, Vector3 u)
    {
        int n = pos.Length;
        var dTds = (tan[(i + 1) % n] - tan[(i - 1 + n) % n]) / (2f * Spacing);
        var n0 = Vector3.Cross(tan[i], u);
        return Vector3.Dot(dTds, n0);
    }

    /// <summary>
    /// Circular box average over 2 * radius + 1 values. Indices wrap, so the seam is smoothed like
    /// any other point.
    /// </summary>
    static float[] Smooth(float[] vals, int radius)
    {
        int n = vals.Length;
        var o = new float[n];
        for (int i = 0; i < n; i++)
        {
            float s = 0;
            for (int k = -radius; k <= radius; k++) s += vals[((i + k) % n + n) % n];
            o[i] = s / (2 * radius + 1);
        }
        return o;
    }

    public float Wrap(float s)
    {
        // Example: with Length 1000, -30 becomes 970 and 2030 becomes 30.
        s %= Length;
        return s < 0f ? s + Length : s;
    }

    public Frame Sample(float s)
    {
        s = Wrap(s);
        float f = s / Spacing;
        int a = Mathf.FloorToInt(f);
        float t = f - a;
        int n = pos.Length;
        // Guards against f rounding to exactly n when s is just below Length.
        a %= n;
        int b = (a + 1) % n;
        var tangent = Vector3.Lerp(tan[a], tan[b], t).normalized;
        // The blended up is projected back onto the tangent's plane so Up, Tangent and Left stay
        // orthogonal.
        var u = Vector3.ProjectOnPlane(Vector3.Lerp(up[a], up[b], t), tangent).normalized;
        return new Frame
        {
            Position = Vector3.Lerp(pos[a], pos[b], t),
            Tangent = tangent,
            Up = u,
            Left = Vector3.Cross(tangent, u),
            Curvature = Mathf.Lerp(curv[a], curv[b], t)
        };
    }

    public Vector3 PointAt(float s, float lateral, float height)
    {
        var f = Sample(s);
        return f.Position + f.Left * lateral + f.Up * height;
    }

    public bool IsDirt(float s, float lateral)
    {
        // Uses the nearest sample, not interpolation. Rounding near Length yields count, which the
        // modulo maps to 0.
        int i = Mathf.RoundToInt(Wrap(s) / Spacing) % dirt.Length;
        int mask = dirt[i];
        if (mask == 0) return false;
        int slots = Mathf.Min(31, Mathf.FloorToInt(Def.roadHalfWidth) * 2 + 1);
        // Example: with 13 slots, lateral 0 is slot 6 and lateral -6 is slot 0; anything past the
        // edge returns false.
        int slot = Mathf.RoundToInt(lateral + (slots - 1) * 0.5f);
        return slot >= 0 && slot < slots && (mask & (1 << slot)) != 0;
    }

    public bool IsBlocked(float s, float lateral)
    {
        if (blocks == null) return false;
        int i = Mathf.RoundToInt(Wrap(s) / Spacing) % blocks.Length;
        int mask = blocks[i];
        if (mask == 0) return false;
        int slots = Mathf.Min(31, Mathf.FloorToInt(Def.roadHalfWidth) * 2 + 1);
        int slot = Mathf.RoundToInt(lateral + (slots - 1) * 0.5f);
        return slot >= 0 && slot < slots && (mask & (1 << slot)) != 0;
    }

    public bool IsRough(float s, float lateral) => IsDirt(s, lateral) || IsBlocked(s, lateral);

    /// <summary>
    /// Rebuilds the whole mask on each call. solidAt receives the sample index and a probe raised
    /// height along up. A null solidAt leaves an empty mask.
    /// </summary>
    public void MarkBlocks(Func<int, Vector3, bool> solidAt, float height)
    {
        blocks = new int[pos.Length];
        BlockSamples = 0;
        if (solidAt == null) return;
        int slots = Mathf.Min(31, Mathf.FloorToInt(Def.roadHalfWidth) * 2 + 1);
        for (int i = 0; i < pos.Length; i++)
        {
            var left = Vector3.Cross(tan[i], up[i]);
            int mask = 0;
            for (int slot = 0; slot < slots; slot++)
                if (solidAt(i, pos[i] + left * (slot - (slots - 1) * 0.5f) + up[i] * height))
                    mask |= 1 << slot;
            if (mask != 0)
            {
                blocks[i] = mask;
                BlockSamples++;
            }
        }
    }

    public float MinRadius()
    {
        float peak = 0f;
        foreach (float c in curv) peak = Mathf.Max(peak, Mathf.Abs(c));
        // A track with no curvature returns positive infinity.
        return peak > 1e-6f ? 1f / peak : float.PositiveInfinity;
    }

    /// <summary>
    /// Negative indices wrap too, so -1 is the last sample.
    /// </summary>
    public Vector3 RawPosition(int i) => pos[(i % pos.Length + pos.Length) % pos.Length];

    public Vector3 RawUp(int i) => up[(i % up.Length + up.Length) % up.Length];

    public float HeightAboveGround(int i)
    {
        i = (i % pos.Length + pos.Length) % pos.Length;
        // The same clearance the dirt pass tests; it is about zero where no height was authored.
        return pos[i].y - ground[i] - Def.roadTop;
    }

    /// <summary>
    /// Forward distance to the nearest loop start, wrapping past the seam; positive infinity when
    /// there are no loops, 0 when exactly at a start.
    /// </summary>
    public float DistanceToNextLoop(float s)
    {
        s = Wrap(s);
        float best = float.PositiveInfinity;
        foreach (float start in loopStarts)
        {
            float d = start - s;
            if (d < 0f) d += Length;
            if (d < best) best = d;
        }
        return best;
    }

    /// <summary>A point at least 250 m back that ends 60 m of nearly level road;
    /// falls back to 250 m back.</summary>
    public float SafeRespawnBefore(float s)
    {
        const float minBack = 250f;
        int level = 0;
        // level counts the metres of consecutive road with Upness above 0.95, walking back in 5 m
        // steps up to 795 m. Reaching 60 means the returned point and the 55 m ahead of it are all
        // level. The result is not wrapped and may be negative.
        for (float back = 0f; back < 800f; back += 5f)
        {
            level = Sample(s - back).Upness > 0.95f ? level + 5 : 0;
            if (back >= minBack && level >= 60) return s - back;
        }
        return s - minBack;
    }

    /// <summary>
    /// Knots are spaced by the square root of chord length, with distances floored at 0.001 so
    /// coincident points don't divide by zero. u from 0 to 1 traces p1 to p2 through a pyramid of
    /// linear interpolations.
    /// </summary>
    static Vector3 CentripetalCatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        float t0 = 0f;
        float t1 = t0 + Mathf.Pow(Mathf.Max(Vector3.Distance(p0, p1), 0.001f), 0.5f);
        float t2 = t1 + Mathf.Pow(Mathf.Max(Vector3.Distance(p1, p2), 0.001f), 0.5f);
        float t3 = t2 + Mathf.Pow(Mathf.Max(Vector3.Distance(p2, p3), 0.001f), 0.5f);
        float t = Mathf.Lerp(t1, t2, u);
        var a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
        var a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
        var a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
        var b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
        var b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
        return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
    }

    public struct Frame
    {
        public Vector3 Position;
        public Vector3 Tangent;
        public Vector3 Up;
        public Vector3 Left;
        public float Curvature;
        /// <summary>
        /// 1 on flat road; below AttachUpness inside a loop.
        /// </summary>
        public float Upness => Up.y;
    }
}
