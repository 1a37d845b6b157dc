using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Lays a RaceTrack onto the ground and skins it like a highway -- a dark single road
/// with red/white kerbs, chrome guide rails with cyan glowing strips, a gantry arch at
/// the start line. All of it is one procedural mesh per road surface / material, which
/// keeps the batch count flat and doesn't depend on any particular assets being present.
/// </summary>
public static class RaceTrackBuilder
{
    public const float RailHeight = 1.25f;
    const float RoadThickness   = 1.2f;   // deck depth below the road surface
    const float RailOffset      = 0.35f;  // rail centre-line, this far outside the road edge
    const float PostSpacing     = 4f;
    const float TextureMetres   = 16f;     // one kerb/stripe cycle every 16m

    // Spacing of the support pillars under raised road, and the reach of the embankments' ground probe.
    const float CanyonSupportSpacing = 60f;
    public const float GateHeight    = 4f;
    public const int GateLayer       = 2;

    static bool BuildSolid;

    // Gaps in the guide rails, placed only where the road lies flat on the ground.
    public const float OpeningWidth   = 7f;   // gap length along the road, metres
    public const float OpeningSpacing = 110f; // spacing between successive gap centres

    // Road less than this high above the ground beside it gets an earth bank instead of pillars.
    public const float EmbankmentTop    = 3.4f;

    const float CrossbeamClearance = 2.6f;
    const float EmbankmentMin          = 0.45f;  // a base only where the ground really is below

    // Transforms (e.g. bridge walkways) that ground probes ignore and pillars keep clear of.
    public static Transform[] IgnoreForGround;

    public static GameObject Build(RaceTrack track, Transform parent)
    {
        return Build(track, parent, false, Vector2.zero, null);
    }

    /// <summary>
    /// Builds the circuit under `parent`. With `solid`, the road, gantry, banks and supports get MeshColliders,
    /// the rails get gaps and a collider of their own, and a gate is placed wherever the track crosses either
    /// z edge of `canyonZ`; each gate's root GameObject is appended to `gatesOut`.
    /// </summary>
    public static GameObject Build(RaceTrack track, Transform parent, bool solid, Vector2 canyonZ, List<GameObject> gatesOut)
    {
        GameObject root = new GameObject("RaceCircuit_" + track.Def.mapId);
        root.transform.SetParent(parent, false);

        // Static flag read by the Build* helpers below. It is only meaningful during this call and
        // is reset before returning. Two builds running at the same time would share it.
        BuildSolid = solid;

        Material surface   = LoadMaterial("Race/RaceSurface", false);
        Material glow      = LoadMaterial("Race/RaceGlow", true);

        Material roadMat = new Material(surface) { name = "RaceRoad", mainTexture = BuildRoadTexture() };
        // Clamps across the road so the kerbs don't bleed in from the opposite edge. Along the
        // road the texture repeats, because BuildRoadTexture sets wrapModeV.
        roadMat.mainTexture.wrapModeU = TextureWrapMode.Clamp;
        SetGloss(roadMat, 0.18f, 0f);

        Material concreteMat = new Material(surface) { name = "RaceConcrete", color = new Color(0.46f, 0.47f, 0.5f) };
        SetGloss(concreteMat, 0.1f, 0f);

        Material steelMat = new Material(surface) { name = "RaceSteel", color = new Color(0.72f, 0.75f, 0.8f) };
        SetGloss(steelMat, 0.55f, 0.75f);

        Material checkerMat = new Material(surface) { name = "RaceChecker", mainTexture = BuildCheckerTexture() };
        SetGloss(checkerMat, 0.2f, 0f);

        Material railGlowMat = new Material(glow) { name = "RaceRailGlow" };
        SetGlow(railGlowMat, new Color(0.15f, 0.85f, 1f), 2.2f);

        BuildRoad(track, root.transform, roadMat, concreteMat);
        BuildRails(track, root.transform, steelMat, railGlowMat);
        BuildStartLine(track, root.transform, checkerMat, concreteMat, railGlowMat);
        BuildEmbankments(track, root.transform, concreteMat);
        BuildCanyonSupports(track, root.transform, concreteMat);
        if (solid && gatesOut != null)
            BuildCanyonGates(track, root.transform, canyonZ, railGlowMat, gatesOut);

        // Clears the flag so a later single-argument Build never picks up colliders or rail gaps
        // from an earlier solid run.
        BuildSolid = false;
        return root;
    }

    // ------------------------------------------------------------------
    // Canyon crossings: a gate across the road wherever the raw centre-line
    // crosses either canyon edge.
    // ------------------------------------------------------------------
    static void BuildCanyonGates(RaceTrack track, Transform parent, Vector2 canyonZ, Material glowMat, List<GameObject> gatesOut)
    {
        // An empty or inverted range places no gates and leaves gatesOut as it is.
        if (canyonZ.x >= canyonZ.y) return; // degenerate range

        Material panelMat = Resources.Load<Material>("Race/RaceGate");
        // Each wall line sits 1.5m outside the canyon range. The +Z line is first in the list, so
        // its gates come first in gatesOut.
        float[] zLines = { canyonZ.y + 1.5f, canyonZ.x - 1.5f }; // +Z wall first, then -Z
        int n = track.SampleCount;
        for (int wall = 0; wall < zLines.Length; wall++)
        {
            float z = zLines[wall];
            for (int i = 0; i < n; i++)
            {
                Vector3 a = track.RawPosition(i), b = track.RawPosition(i + 1);
                // A product of zero or below means the segment touches or straddles the wall line.
                // A point lying exactly on the line counts for both segments that share it, so it
                // can add two gates.
                if ((a.z - z) * (b.z - z) > 0f) continue; // both points on the same side of the wall -- no crossing here

                // The gate is placed at the start of the crossing segment, not at the interpolated
                // crossing point. It can sit up to one Spacing before the wall.
                float crossS = i * track.Spacing;
                RaceTrack.Frame f = track.Sample(crossS);
                gatesOut.Add(BuildGate(track, f, parent, panelMat, glowMat, gatesOut.Count));
            }
        }
    }

    /// <summary>Two banner panels + a gantry frame, spanning the road between the rails -- see BuildCanyonGates.</summary>
    static GameObject BuildGate(RaceTrack track, RaceTrack.Frame f, Transform parent, Material panelMat, Material glowMat, int index)
    {
        float halfOpen = track.HalfWidth + RailOffset;
        float span = halfOpen * 2f;

        GameObject root = new GameObject("CanyonGate" + index) { layer = GateLayer };
        root.transform.SetParent(parent, false);
        root.transform.SetPositionAndRotation(f.Position + f.Up * GateHeight * 0.5f, Quaternion.LookRotation(f.Tangent, f.Up));
        // The box sits on the root, which is already centred at half the gate height. Its span
        // covers the road plus both rail offsets, and it is 0.6m deep along the road.
        root.AddComponent<BoxCollider>().size = new Vector3(span, GateHeight, 0.6f);

        // two banner quads, one on either face
        MeshBuilder banner = new MeshBuilder();
        Vector3 bc = f.Position + f.Up * GateHeight * 0.5f;
        Vector3 halfSpanW = f.Left * (span * 0.5f);
        Vector3 halfH = f.Up * (GateHeight * 0.5f);
        // One quad per face, each with its normal along ±tangent, so the banner shows from both
        // approach directions with single-sided materials.
        foreach (int face in new[] { 1, -1 })
        {
            int vi = banner.Count;
            Vector3 n = f.Tangent * face;
            banner.Add(bc - halfSpanW - halfH, n, new Vector2(0f, 0f));
            banner.Add(bc + halfSpanW - halfH, n, new Vector2(1f, 0f));
            banner.Add(bc + halfSpanW + halfH, n, new Vector2(1f, 1f));
            banner.Add(bc - halfSpanW + halfH, n, new Vector2(0f, 1f));
            banner.Quad(vi, vi + 1, vi + 2, vi + 3);
        }
        // Emitted under `parent` with world-space vertices, then reparented while keeping world
        // position. The root's own transform must not move the mesh a second time.
        banner.Emit("Panel", parent, panelMat != null ? panelMat : glowMat, ShadowCastingMode.Off).transform.SetParent(root.transform, true);

        // thin frame strip along the top and both side posts, in the unlit glow.
        MeshBuilder framework = new MeshBuilder();
        Box(framework, f.Position + f.Up * (GateHeight - 0.1f), f.Tangent, f.Left, f.Up, new Vector3(0.3f, 0.2f, span));
        Box(framework, f.Position + f.Left * halfOpen + f.Up * GateHeight * 0.5f, f.Tangent, f.Left, f.Up, new Vector3(0.3f, GateHeight, 0.3f));
        Box(framework, f.Position - f.Left * halfOpen + f.Up * GateHeight * 0.5f, f.Tangent, f.Left, f.Up, new Vector3(0.3f, GateHeight, 0.3f));
        framework.Emit("Frame", parent, glowMat, ShadowCastingMode.Off).transform.SetParent(root.transform, true);

        return root;
    }

    // ------------------------------------------------------------------
    // Road surface
    // ------------------------------------------------------------------
    static void BuildRoad(RaceTrack track, Transform parent, Material roadMat, Material sideMat)
    {
        MeshBuilder surface = new MeshBuilder();
        MeshBuilder sides = new MeshBuilder();

        float hw = track.HalfWidth;
        // One cross-section about every 2m. Rounding up keeps dStep at or below 2m, and dStep
        // divides Length exactly, so s reaches Length at i == steps. For example, Length 101 gives
        // 51 steps of about 1.98m.
        int steps = Mathf.CeilToInt(track.Length / 2f);
        float dStep = track.Length / steps;

        for (int i = 0; i <= steps; i++)
        {
            float s = i * dStep;
            RaceTrack.Frame f = track.Sample(s);

            Vector3 l = f.Position + f.Left * hw;
            Vector3 r = f.Position - f.Left * hw;
            Vector3 dn = f.Up * (-RoadThickness);
            // V advances by 1 every TextureMetres, so each kerb red/white pair repeats every 16m.
            float v = s / TextureMetres;

            surface.Add(l, f.Up, new Vector2(0f, v));
            surface.Add(r, f.Up, new Vector2(1f, v));

            sides.Add(l, f.Left, new Vector2(0f, v));
            sides.Add(l + dn, f.Left, new Vector2(0f, v));
            sides.Add(r, -f.Left, new Vector2(1f, v));
            sides.Add(r + dn, -f.Left, new Vector2(1f, v));
            sides.Add(l + dn, -f.Up, new Vector2(0f, v));
            sides.Add(r + dn, -f.Up, new Vector2(1f, v));

            if (i > 0)
            {
                // The last four surface vertices are the previous l, r and the current l, r. Quad
                // flips the winding if needed so the face points along the road's Up.
                surface.Quad(surface.Count - 4, surface.Count - 3, surface.Count - 1, surface.Count - 2);

                // Six side vertices per section: two outer-left, two outer-right, two underside. o
                // is the current section's first vertex, p the previous one's.
                int o = sides.Count - 6, p = o - 6;
                sides.Quad(p, p + 1, o + 1, o);
                sides.Quad(p + 2, p + 3, o + 3, o + 2);
                sides.Quad(p + 4, p + 5, o + 5, o + 4);
            }
        }

        GameObject roadGo = surface.Emit("Road", parent, roadMat, ShadowCastingMode.Off);
        // A solid run's surface is driven on, so it gets a collider of its own.
        if (BuildSolid)
            roadGo.AddComponent<MeshCollider>().sharedMesh = roadGo.GetComponent<MeshFilter>().sharedMesh;
        sides.Emit("RoadSlab", parent, sideMat, ShadowCastingMode.On);
    }

    // ------------------------------------------------------------------
    // Guide rails, with their glowing strips baked onto the top.
    // ------------------------------------------------------------------
    static void BuildRails(RaceTrack track, Transform parent, Material steelMat, Material glowMat)
    {
        MeshBuilder posts = new MeshBuilder();
        MeshBuilder glow = new MeshBuilder();
        MeshBuilder colliders = BuildSolid ? new MeshBuilder() : null;

        foreach (int side in new[] { 1, -1 })
        {
            float lateral = side * (track.HalfWidth + RailOffset);
            // Gaps exist only in a solid build. Otherwise the list stays empty, railPresent is
            // always true and coverPresent always false.
            List<Vector2> openings = BuildSolid ? RailOpenings(track, side) : new List<Vector2>();
            // s is wrapped before testing, so a gap interval written in unwrapped track distance
            // still matches after the lap seam.
            System.Func<float, bool> railPresent = s => !InOpening(openings, track.Wrap(s));
            System.Func<float, bool> coverPresent = s => InOpening(openings, track.Wrap(s));

            Extrude(track, posts, lateral, 0.2f, 0.55f, 1.11f, side, railPresent);
            Extrude(track, glow, lateral, 0.12f, 1.11f, RailHeight, side, railPresent);

            // Where the rail is broken the strip doesn't simply end -- a strip runs along
            // the ground under each gap, in the same glow.
            if (openings.Count > 0)
                Extrude(track, glow, lateral, 0.3f, 0.0f, 0.05f, side, coverPresent);

            int postCount = Mathf.CeilToInt(track.Length / PostSpacing);
            float dPost = track.Length / postCount;

            List<float> postSs = new List<float>();
            for (int i = 0; i < postCount; i++)
                if (railPresent(i * dPost)) postSs.Add(i * dPost);
            foreach (Vector2 gap in openings) { postSs.Add(gap.x); postSs.Add(gap.y); }

            foreach (float s in postSs)
            {
                RaceTrack.Frame f = track.Sample(s);
                Vector3 c = f.Position + f.Left * lateral;
                // With the box centred at h/2 - 0.1, the post runs from 0.1m below the surface up
                // to 1.11m, the same height where the glow strip begins.
                float h = 1.21f;
                // 24cm, slightly more than the rail's own 20cm-thick extrusion.
                Box(posts, c + f.Up * (h * 0.5f - 0.1f), f.Tangent, f.Left, f.Up, new Vector3(0.24f, h, 0.24f));
            }

            if (colliders != null)
                Extrude(track, colliders, lateral, RailOffset, -0.3f, RailHeight, side, railPresent);
        }

        posts.Emit("Rails", parent, steelMat, ShadowCastingMode.On);
        glow.Emit("RailGlow", parent, glowMat, ShadowCastingMode.Off);
        if (colliders != null)
            colliders.EmitCollider("RailCollider", parent);
    }

    // ------------------------------------------------------------------
    // Rail gaps: one per spacing, nudged up to 40m either way onto road that
    // lies flat on the ground; none where no such spot is found.
    // ------------------------------------------------------------------
    static List<Vector2> RailOpenings(RaceTrack track, int side)
    {
        List<Vector2> openings = new List<Vector2>();
        // 70 and 125 differ by 55m, half of OpeningSpacing, so gaps on opposite sides never line
        // up.
        float firstGapS = side > 0 ? 70f : 125f; // the two rails' gaps alternate by half a spacing

        // The loop stops 70m short of the lap end, so no gap wraps across the start line.
        for (float c = firstGapS; c < track.Length - 70f; c += OpeningSpacing)
        {
            // Tries the nominal centre first, then alternates outward in 10m steps up to ±40m. The
            // first flat spot wins.
            foreach (float offset in new[] { 0f, 10f, -10f, 20f, -20f, 30f, -30f, 40f, -40f })
            {
                float s = c + offset;
                // The flatness check covers a full OpeningWidth beyond each side of the gap, twice
                // the gap itself, so rail ends don't land on a slope.
                if (!FlatOnTheGround(track, s - OpeningWidth, s + OpeningWidth)) continue;

                // The stored gap is only OpeningWidth long: 7m centred on s.
                openings.Add(new Vector2(s - OpeningWidth / 2f, s + OpeningWidth / 2f));
                break;
            }
        }

        return openings;
    }

    static bool FlatOnTheGround(RaceTrack track, float s0, float s1)
    {
        // Checks every 1m. Both ends are inclusive, and s is wrapped, so a window can run across
        // the lap seam.
        for (float s = s0; s <= s1; s += 1f)
        {
            float ws = track.Wrap(s);
            int i = Mathf.Clamp(Mathf.RoundToInt(ws / track.Spacing), 0, track.SampleCount - 1);
            // Road more than 0.4m above its raw sample's ground, or tilted with Upness under 0.97,
            // rules out a gap.
            if (track.HeightAboveGround(i) > 0.4f) return false;
            if (track.Sample(ws).Upness < 0.97f) return false;
        }
        return true;
    }

    static bool InOpening(List<Vector2> openings, float s)
    {
        foreach (Vector2 open in openings)
            if (s >= open.x && s <= open.y) return true;
        return false;
    }

    static void Extrude(RaceTrack track, MeshBuilder mb, float lateral, float thickness, float hBottom, float hTop, int side, System.Func<float, bool> present = null)
    {
        // Wall half-thickness either side of the centre line at `lateral`. The wall spans
        // hBottom..hTop along Up.
        float halfThick = thickness * 0.5f;
        int steps = Mathf.CeilToInt(track.Length / 2f);
        float dStep = track.Length / steps;

        for (int i = 0; i <= steps; i++)
        {
            float s = i * dStep;
            RaceTrack.Frame f = track.Sample(s);
            Vector3 c = f.Position + f.Left * lateral;
            // n points away from the road on both sides (side is +1 on the left, -1 on the right),
            // so a's face is the outer one.
            Vector3 n = -f.Left * side;
            Vector3 a = c + n * halfThick;
            Vector3 o = c - n * halfThick;
            Vector3 b = f.Up * hBottom, t = f.Up * hTop;
            // Rails repeat their texture every 4m, not every TextureMetres.
            float v = s / 4f;

            mb.Add(a + b, n, new Vector2(0f, v));
            mb.Add(a + t, n, new Vector2(1f, v));
            mb.Add(a + t, f.Up, new Vector2(0f, v));
            mb.Add(o + t, f.Up, new Vector2(1f, v));
            mb.Add(o + t, -n, new Vector2(0f, v));
            mb.Add(o + b, -n, new Vector2(1f, v));

            // Whether a segment is present is judged at its midpoint. Vertices are still added for
            // skipped segments, so the index arithmetic stays aligned.
            if (i > 0 && (present == null || present(s - dStep * 0.5f)))
            {
                int o2 = mb.Count - 6, p = o2 - 6;
                mb.Quad(p, p + 1, o2 + 1, o2);
                mb.Quad(p + 2, p + 3, o2 + 3, o2 + 2);
                mb.Quad(p + 4, p + 5, o2 + 5, o2 + 4);
            }
        }
    }

    // ------------------------------------------------------------------
    // Start/finish: checkered strip across the road + a glowing gantry arch over it.
    // ------------------------------------------------------------------
    static void BuildStartLine(RaceTrack track, Transform parent, Material checkerMat, Material concreteMat, Material glowMat)
    {
        RaceTrack.Frame f = track.Sample(0f);
        float hw = track.HalfWidth;

        MeshBuilder strip = new MeshBuilder();
        // Just proud of the road surface.
        Vector3 up02 = Vector3.up * 0.02f;
        // The strip is 3m long along the road and spans its full width. U runs 0..8 across and V
        // 0..1 along, giving 8×1 cells on the 2×2 checker.
        Vector3 lb = f.Position + f.Left * hw - f.Tangent * 1.5f + up02;
        Vector3 rb = f.Position - f.Left * hw - f.Tangent * 1.5f + up02;
        Vector3 rf = f.Position - f.Left * hw + f.Tangent * 1.5f + up02;
        Vector3 lf = f.Position + f.Left * hw + f.Tangent * 1.5f + up02;

        strip.Add(lb, Vector3.up, new Vector2(0f, 0f));
        strip.Add(rb, Vector3.up, new Vector2(8f, 0f));
        strip.Add(rf, Vector3.up, new Vector2(8f, 1f));
        strip.Add(lf, Vector3.up, new Vector2(0f, 1f));
        strip.Quad(0, 1, 2, 3);
        strip.Emit("StartLine", parent, checkerMat, ShadowCastingMode.Off);

        float span = hw + CrossbeamClearance; // lateral offset of the two uprights / the banner's ends
        MeshBuilder frame = new MeshBuilder();
        foreach (int sgn in new[] { 1, -1 })
            Box(frame, f.Position + f.Left * sgn * span + Vector3.up * 6.05f, f.Tangent, f.Left, new Vector3(1.4f, 12.9f, 1.4f));
        // The beam is 1.4m longer than the span between uprights, so it covers their outer faces.
        Box(frame, f.Position + Vector3.up * 11.25f, f.Tangent, f.Left, new Vector3(1.6f, 2.5f, 2f * span + 1.4f));
        GameObject gantry = frame.Emit("Gantry", parent, concreteMat, ShadowCastingMode.On);
        if (BuildSolid)
            gantry.AddComponent<MeshCollider>().sharedMesh = gantry.GetComponent<MeshFilter>().sharedMesh;

        // Two checkered banners hanging off the sides of the beam, near its ends.
        MeshBuilder banner = new MeshBuilder();
        foreach (int side in new[] { -1, 1 })
        {
            // 0.82m along the tangent puts each banner just beyond the beam's half-depth of 0.8m,
            // on its front and back faces.
            Vector3 c = f.Position + Vector3.up * 11.25f + f.Tangent * side * 0.82f;
            Vector3 l = f.Left * (span - 0.8f), h = Vector3.up * 1.1f;
            int v = banner.Count;
            Vector3 n = f.Tangent * side;
            banner.Add(c + l - h, n, new Vector2(0f, 0f));
            banner.Add(c - l - h, n, new Vector2(12f, 0f));
            banner.Add(c - l + h, n, new Vector2(12f, 2f));
            banner.Add(c + l + h, n, new Vector2(0f, 2f));
            banner.Quad(v, v + 1, v + 2, v + 3);
        }
        banner.Emit("GantryBanner", parent, checkerMat, ShadowCastingMode.Off);

        MeshBuilder glow = new MeshBuilder();
        // Sits on the beam's underside (11.25 - 1.25 = 10.0), 0.24m thick. It is only as wide as
        // the uprights' separation minus RoadThickness.
        Box(glow, f.Position + Vector3.up * 9.88f, f.Tangent, f.Left, new Vector3(RoadThickness, 0.24f, 2f * span - RoadThickness));
        glow.Emit("GantryGlow", parent, glowMat, ShadowCastingMode.Off);
    }

    // ------------------------------------------------------------------
    // Earth embankments: where the road runs a little above the ground beside it,
    // a sloping bank fills each low side down to the ground; where a bank starts
    // or ends, an end wall closes the space under the deck.
    // ------------------------------------------------------------------
    static void BuildEmbankments(RaceTrack track, Transform parent, Material mat)
    {
        MeshBuilder mb = new MeshBuilder();
        int steps = Mathf.CeilToInt(track.Length / 2f);
        float dStep = track.Length / steps;
        // Banks start just outside the rail centre-line, 0.18m beyond it, so they meet the rail's
        // outer face rather than show under it.
        float latFade = track.HalfWidth + RailOffset + 0.18f;

        Vector3[] edge = new Vector3[2], baseVert = new Vector3[2];
        float[] dropH = new float[2];
        Vector3[] prevEdge = new Vector3[2], prevBase = new Vector3[2];
        bool[] prevActive = new bool[2];

        // Smallest edge-to-ground drop at the previous sample, or -1 where no bank was considered there.
        float prevNearest = -1f;

        for (int i = 0; i <= steps; i++)
        {
            float s = i * dStep;
            RaceTrack.Frame f = track.Sample(s);
            // Nearest raw sample to this frame, clamped to the sample range.
            int centreIdx = Mathf.Clamp(Mathf.RoundToInt(track.Wrap(s) / track.Spacing), 0, track.SampleCount - 1);
            // Ground level under the centre line, taken from the nearest raw sample's
            // HeightAboveGround, less the definition's roadTop.
            float groundLevel = f.Position.y - track.HeightAboveGround(centreIdx) - track.Def.roadTop;
            bool fairlyLevel = f.Upness > 0.5f;
            Vector3 fwd = Vector3.ProjectOnPlane(f.Tangent, Vector3.up).normalized;
            Vector3 side = new Vector3(-fwd.z, 0f, fwd.x);
            float minDrop = float.MaxValue, maxDrop = float.MinValue;
            for (int sgn = 0; sgn < 2; sgn++)
            {
                edge[sgn] = f.Position + f.Left * (sgn == 0 ? 1f : -1f) * latFade;
                float drop = edge[sgn].y - groundLevel;
                minDrop = Mathf.Min(minDrop, drop);
                maxDrop = Mathf.Max(maxDrop, drop);
            }
            // A bank is considered only on fairly level road (Upness > 0.5) where the lower edge
            // is under 4.9m above the estimated ground and the higher edge is above RailOffset.
            bool visible = fairlyLevel && minDrop < 4.9f && maxDrop > RailOffset;

            float nearestGround = float.MaxValue;
            for (int sgn = 0; sgn < 2; sgn++)
            {
                float ground = groundLevel;
                // The probe starts 2m above the edge and reaches CanyonSupportSpacing down. If
                // there is no hit, the estimated ground level stays as the ground.
                if (visible && GroundBelow(edge[sgn] + Vector3.up * 2f, CanyonSupportSpacing, parent, out float g))
                    ground = g;
                dropH[sgn] = edge[sgn].y - ground;
                // The base is sunk 0.4m below the ground so the slope doesn't leave a seam where
                // it meets uneven terrain.
                baseVert[sgn] = new Vector3(edge[sgn].x, ground - 0.4f, edge[sgn].z);
                nearestGround = Mathf.Min(nearestGround, dropH[sgn]);
            }
            bool hasBase = visible && nearestGround < EmbankmentTop;

            for (int sgn = 0; sgn < 2; sgn++)
            {
                bool fadeActive = hasBase && dropH[sgn] > EmbankmentMin;
                // A slope quad needs this sample and the previous one both active on the same
                // side. A single active sample draws nothing.
                if (fadeActive && prevActive[sgn])
                {
                    Vector3 n = side * (sgn == 0 ? 1f : -1f);
                    int v = mb.Count;
                    mb.Add(prevBase[sgn], n, new Vector2(0f, 0f));
                    mb.Add(baseVert[sgn], n, new Vector2(1f, 0f));
                    mb.Add(edge[sgn], n, new Vector2(1f, 1f));
                    mb.Add(prevEdge[sgn], n, new Vector2(0f, 1f));
                    mb.Quad(v, v + 1, v + 2, v + 3);
                }

                prevActive[sgn] = fadeActive;
                prevEdge[sgn] = edge[sgn];
                prevBase[sgn] = baseVert[sgn];
            }

            // The drop crossed EmbankmentTop since the previous sample: close the bank's end with a wall under the deck.
            if (fairlyLevel && prevNearest >= 0f && nearestGround < float.MaxValue
                && (prevNearest - EmbankmentTop) * (nearestGround - EmbankmentTop) <= 0f && prevNearest != nearestGround)
            {
                float lowBase = Mathf.Min(baseVert[0].y, baseVert[1].y);
                float deckBottom = Mathf.Min(edge[0].y, edge[1].y) - RoadThickness;
                // The wall is built only when at least 0.5m of open space lies under the deck.
                if (deckBottom > lowBase + 0.5f)
                    Box(mb, new Vector3(f.Position.x, (deckBottom + lowBase) * 0.5f, f.Position.z), fwd, side, new Vector3(0.8f, deckBottom - lowBase, 2f * latFade));
            }

            // -1 marks "not considered", so the next sample cannot pair with it to make an end
            // wall.
            prevNearest = visible ? nearestGround : -1f;
        }

        // Track with no banks gets no empty Embankments object.
        if (mb.Count == 0) return;
        GameObject go = mb.Emit("Embankments", parent, mat, ShadowCastingMode.On);
        if (BuildSolid)
            go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
    }

    // ------------------------------------------------------------------
    // Canyon support pillars: under fairly level road with no ground close below,
    // a pair of pillars down to the ground (or 160m down where none is found),
    // kept out of bridge walkways, with a crossbeam where they stand tall enough.
    // ------------------------------------------------------------------
    static void BuildCanyonSupports(RaceTrack track, Transform parent, Material mat)
    {
        MeshBuilder mb = new MeshBuilder();
        // One probe site every 60m at most, rounded up so the sites divide Length evenly.
        int count = Mathf.CeilToInt(track.Length / CanyonSupportSpacing);
        float dStep = track.Length / count;

        for (int i = 0; i < count; i++)
        {
            RaceTrack.Frame f = track.Sample(i * dStep);
            if (f.Upness < 0.85f) continue;

            Vector3 deckBottom = f.Position - f.Up * RoadThickness;
            // Any ground within 7.7m of a point 5m above the road means the road rests near
            // terrain, so no pillars are built.
            if (GroundBelow(f.Position + Vector3.up * 5f, 7.7f, parent, out _)) continue;

            // If nothing is hit within 400m, a 160m pillar is used so the canyon still shows
            // supports.
            float bed = GroundBelow(deckBottom, 400f, parent, out float hit) ? hit : deckBottom.y - 160f;
            float height = deckBottom.y - bed;
            // Under EmbankmentTop of total drop the embankments take over, so pillars and banks
            // don't overlap.
            if (height + RoadThickness < EmbankmentTop) continue;

            Vector3 fwd = Vector3.ProjectOnPlane(f.Tangent, Vector3.up).normalized;
            Vector3 side = new Vector3(-fwd.z, 0f, fwd.x);
            foreach (int sgn in new[] { 1, -1 })
            {
                // Flat drops y so the walkway test is purely in the XZ plane. The pillar's height
                // is added back from deckBottom.
                Vector3 foot = Flat(f.Position + f.Left * sgn * (track.HalfWidth - 2.5f));
                if (InBridgeWalkway(foot, CrossbeamClearance)) continue;
                Box(mb, new Vector3(0f, deckBottom.y - height * 0.5f, 0f) + foot, fwd, side, new Vector3(2.2f, height, 2.2f));
            }

            // The crossbeam is 1.8m deep and is added only if at least CrossbeamClearance remains
            // beneath it.
            if (height - 1.8f >= CrossbeamClearance)
                Box(mb, deckBottom - f.Up * 0.9f, f.Tangent, f.Left, f.Up, new Vector3(2f, 1.8f, 2f * track.HalfWidth - 2f));
        }

        if (mb.Count == 0) return;
        GameObject go = mb.Emit("CanyonSupports", parent, mat, ShadowCastingMode.On);
        if (BuildSolid)
            go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
    }

    static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    static bool InBridgeWalkway(Vector3 p, float margin)
    {
        if (IgnoreForGround == null) return false;
        foreach (Transform t in IgnoreForGround)
        {
            if (t == null) continue;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                Bounds b = r.bounds;
                // The test uses XZ only and is widened by margin, so a pillar anywhere above or
                // below a walkway's footprint is excluded.
                if (p.x > b.min.x - margin && p.x < b.max.x + margin && p.z > b.min.z - margin && p.z < b.max.z + margin)
                    return true;
            }
        }
        return false;
    }

    // Nearest hit straight down that belongs neither to the circuit nor to IgnoreForGround.
    static bool GroundBelow(Vector3 from, float distance, Transform circuit, out float y)
    {
        y = 0f;
        // Triggers are ignored. RaycastAll returns hits in no particular order, hence the explicit
        // nearest search.
        RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, distance, -1, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        foreach (RaycastHit hit in hits)
        {
            // The circuit's own meshes, including colliders from a solid build, never count as
            // ground.
            if (hit.transform.IsChildOf(circuit)) continue;

            bool ignored = false;
            if (IgnoreForGround != null)
            {
                foreach (Transform t in IgnoreForGround)
                {
                    if (t != null && hit.transform.IsChildOf(t)) { ignored = true; break; }
                }
            }
            if (ignored || hit.distance >= best) continue;

            best = hit.distance;
            y = hit.point.y;
        }
        // y is left at 0 when there is no hit, so callers must check the return value.
        return best < float.MaxValue;
    }

    static void Box(MeshBuilder mb, Vector3 centre, Vector3 forward, Vector3 left, Vector3 size)
    {
        Box(mb, centre, forward, left, Vector3.up, size);
    }

    // Five faces -- the bottom is left open.
    static void Box(MeshBuilder mb, Vector3 centre, Vector3 forward, Vector3 left, Vector3 up, Vector3 size)
    {
        Vector3 fx = forward * size.x * 0.5f;
        Vector3 uy = up * size.y * 0.5f;
        Vector3 lz = left * size.z * 0.5f;
        Face(mb, centre + fx, forward, lz, uy);
        Face(mb, centre - fx, -forward, -lz, uy);
        Face(mb, centre + lz, left, -fx, uy);
        Face(mb, centre - lz, -left, fx, uy);
        Face(mb, centre + uy, up, lz, -fx);
    }

    static void Face(MeshBuilder mb, Vector3 c, Vector3 n, Vector3 a, Vector3 b)
    {
        int v = mb.Count;
        mb.Add(c - a - b, n, new Vector2(0f, 0f));
        mb.Add(c + a - b, n, new Vector2(1f, 0f));
        mb.Add(c + a + b, n, new Vector2(1f, 1f));
        mb.Add(c - a + b, n, new Vector2(0f, 1f));
        mb.Quad(v, v + 1, v + 2, v + 3);
    }

    static Material LoadMaterial(string path, bool emissive)
    {
        Material m = Resources.Load<Material>(path);
        if (m != null) return m;

        Debug.LogWarning("[GrandPrix] missing material Resources/" + path + ", using a plain Standard one");
        m = new Material(Shader.Find("Standard"));
        if (emissive)
            m.EnableKeyword("_EMISSION");
        return m;
    }

    static void SetGloss(Material m, float smoothness, float metallic)
    {
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
    }

    static void SetGlow(Material m, Color c, float intensity)
    {
        m.color = c;
        m.EnableKeyword("_EMISSION");
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        if (m.HasProperty("_EmissionColor"))
            m.SetColor("_EmissionColor", c * intensity);
    }

    // Dark asphalt with red/white kerbs at both edges, white edge lines and short lane dashes.
    static Texture2D BuildRoadTexture()
    {
        // Mipmapped, with anisotropy 8, because the road is seen at grazing angles.
        Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "RaceRoad" };
        tex.anisoLevel = 8;
        Color32[] pixels = new Color32[256 * 256];
        // A fixed seed gives the same asphalt noise on every build.
        System.Random rng = new System.Random(1234);

        for (int y = 0; y < 256; y++)
        {
            float v = y / 256f;
            for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f;
                float edgeDist = Mathf.Min(u, 1f - u);
                Color c;
                // The outer 5% of U on each side is kerb. V below 0.5 is red and the rest white,
                // so each texture repeat gives one red/white pair.
                if (edgeDist < 0.05f)
                    c = v < 0.5f ? new Color(0.78f, 0.1f, 0.08f) : new Color(0.92f, 0.92f, 0.92f);
                else if (edgeDist < 0.062f)
                    c = new Color(0.86f, 0.86f, 0.84f);
                else if ((Mathf.Abs(u - 1f / 3f) < 0.006f || Mathf.Abs(u - 2f / 3f) < 0.006f) && v < 0.42f)
                    c = new Color(0.72f, 0.72f, 0.7f);
                else
                {
                    float noise = (float)rng.NextDouble() * 0.045f;
                    c = new Color(0.2f + noise, 0.205f + noise, 0.215f + noise);
                }
                pixels[y * 256 + x] = c;
            }
        }

        tex.SetPixels32(pixels);
        tex.Apply(true);
        tex.wrapModeV = TextureWrapMode.Repeat;
        return tex;
    }

    static Texture2D BuildCheckerTexture()
    {
        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "RaceChecker" };
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Repeat;
        Color32 white = new Color32(240, 240, 240, 255);
        Color32 black = new Color32(20, 20, 20, 255);
        // Pixels are laid out row by row from the bottom, giving a diagonal 2×2 checker. Point
        // filtering keeps the cell edges hard.
        tex.SetPixels32(new[] { white, black, black, white });
        tex.Apply(false);
        return tex;
    }

    sealed class MeshBuilder
    {
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> tris = new List<int>();

        public int Count { get { return verts.Count; } }

        public Vector3 Vert(int i)
        {
            return verts[i];
        }

        public void Add(Vector3 v, Vector3 n, Vector2 uv)
        {
            verts.Add(v);
            normals.Add(n);
            uvs.Add(uv);
        }

        // Two triangles, wound so they face along the first vertex's normal.
        public void Quad(int a, int b, int c, int d)
        {
            // If the a-b-c normal opposes a's stored normal, swapping a↔d and b↔c reverses the
            // order, so callers may pass corners in either winding.
            if (Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), normals[a]) < 0f)
            {
                int t = a; a = d; d = t;
                t = b; b = c; c = t;
            }
            tris.Add(a); tris.Add(b); tris.Add(c);
            tris.Add(a); tris.Add(c); tris.Add(d);
        }

        public GameObject Emit(string name, Transform parent, Material mat, ShadowCastingMode shadows)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = ToMesh(name);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows;
            return go;
        }

        public GameObject EmitCollider(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshCollider>().sharedMesh = ToMesh(name);
            return go;
        }

        Mesh ToMesh(string name)
        {
            // 32-bit indices, because one builder collects a whole lap of geometry, which can
            // exceed 65535 vertices.
            Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
