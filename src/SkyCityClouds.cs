/*
 * Builds a one-shot cloud layer under a map once the map's flag, batch mode and material checks
 * pass. It configures a ParticleSystem with emission and shape off, then fills it by hand.
 * EmitRing scatters clouds in a band outside the playfield rectangle, and EmitCanyon scatters them
 * over the canyon's z range; both pass each cloud to Emit. One System.Random seeded from the map
 * drives every draw in a fixed order. Tear finds the root by name and destroys it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Clouds for the sky city maps: a root with a single ParticleSystem under the map that emits, once, billboard clouds
/// around the playfield rim and into the canyon. Every cloud has a ~1e8 s lifetime, so it outlives any match;
/// placement lives entirely in the one-shot emission. Nothing is built in batch mode; Tear() removes the root again.
/// </summary>
public static class SkyCityClouds
{
    private const string RootName = "SkyCityClouds";
    private const float CloudLifetime = 1e8f;

    public static GameObject Build(MapRoot map)
    {
        if (map == null || !map.skyCityClouds) return null;
        if (Application.isBatchMode) return null; // Not needed in headless.
        if (map.skyCityCloudMaterial == null)
        {
            Debug.LogWarning("[SkyCityClouds] " + map.mapId + ": skyCityClouds is on but no cloud material is assigned.");
            return null;
        }

        var root = new GameObject(RootName);
        root.transform.SetParent(map.transform, false);

        var ps = root.AddComponent<ParticleSystem>();
        // The newly added system is stopped and cleared so it holds no particles before the
        // settings below are applied.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Negative counts count as zero and the total is at least 1. For example, 40 ring and 20
        // canyon clouds give room for 60 particles, so no emitted cloud is dropped.
        int cloudCount = Mathf.Max(1, Mathf.Max(0, map.skyCityRingClouds) + Mathf.Max(0, map.skyCityCanyonClouds));
        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 1f;
        main.maxParticles = cloudCount;
        main.startLifetime = CloudLifetime;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        // World space keeps clouds where they were emitted even if the root moves, and
        // AlwaysSimulate keeps them simulating off-screen.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.stopAction = ParticleSystemStopAction.None;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        var emission = ps.emission;
        // With rate emission off, the only particles are the ones placed by Emit.
        emission.enabled = false;
        // No emission shape: particles spawn at the positions emitted below.
        var shape = ps.shape;
        shape.enabled = false;

        // Each cloud starts on a random tile of the 2x2 cloud sheet.
        var sheet = ps.textureSheetAnimation;
        sheet.enabled = true;
        sheet.mode = ParticleSystemAnimationMode.Grid;
        sheet.numTilesX = 2;
        sheet.numTilesY = 2;
        sheet.animation = ParticleSystemAnimationType.WholeSheet;
        sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f); // WholeSheet → index into the flat sheet
        // The start frame is drawn over the whole sheet, and the 0.999 ceiling keeps the pick
        // within the four tiles.
        sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.999f);
        sheet.cycleCount = 1;

        var rend = root.GetComponent<ParticleSystemRenderer>();
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.alignment = ParticleSystemRenderSpace.View;
        rend.sortMode = ParticleSystemSortMode.Distance;
        rend.sharedMaterial = map.skyCityCloudMaterial;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        rend.receiveShadows = false;
        rend.maxParticleSize = 4f;
        rend.minParticleSize = 0f;

        // Deterministic scatter (same seed → same sky) drawn from System.Random.
        var rng = new System.Random(map.skyCityCloudSeed);
        var emit = new ParticleSystem.EmitParams
        {
            startLifetime = CloudLifetime,
            velocity = Vector3.zero,
            angularVelocity = 0f
        };
        // Ring runs before canyon on the same generator, and the canyon uses a varying number of
        // draws per cloud, so changing a count, a bias or this order reshuffles every cloud
        // emitted later.
        EmitRing(ps, map, rng, ref emit);
        EmitCanyon(ps, map, rng, ref emit);

        ps.Play(false);
        return root;
    }

    public static void Tear(MapRoot map)
    {
        if (map == null) return;
        var root = map.transform.Find(RootName);
        // Find looks only at direct children, and Destroy takes effect at the end of the frame.
        if (root != null) UnityEngine.Object.Destroy(root.gameObject);
    }

    private static void EmitRing(ParticleSystem ps, MapRoot map, System.Random rng, ref ParticleSystem.EmitParams emit)
    {
        float px0 = map.skyCityPlayfieldX.x, px1 = map.skyCityPlayfieldX.y;
        float pz0 = map.skyCityPlayfieldZ.x, pz1 = map.skyCityPlayfieldZ.y;
        float depth = Mathf.Max(1f, map.skyCityRingDepth);
        float lx = px1 - px0, lz = pz1 - pz0;
        float perimeter = 2f * (lx + lz);
        for (int i = 0; i < map.skyCityRingClouds; i++)
        {
            // The distance out from the rim is the inset plus depth times u^1.4, which favours the
            // inner part of the band; u = 0.5 gives about 0.38 of the depth.
            float d = map.skyCityRingInset + depth * Mathf.Pow((float)rng.NextDouble(), 1.4f);
            float along = (float)rng.NextDouble() * perimeter;
            float jitter = ((float)rng.NextDouble() * 2f - 1f) * d;
            float x, z;
            // The along value picks the side. With x 0..100 and z 0..60 the perimeter is 320, and
            // along = 130 lands on the max-x side at x = 100 + d, z = 30 plus jitter.
            if (along < lx) { x = px0 + along + jitter; z = pz0 - d; }
            else if (along < lx + lz) { x = px1 + d; z = pz0 + (along - lx) + jitter; }
            else if (along < 2f * lx + lz) { x = px1 - (along - lx - lz) + jitter; z = pz1 + d; }
            else { x = px0 - d; z = pz1 - (along - 2f * lx - lz) + jitter; }
            float size = Mathf.Lerp(map.skyCityRingSize.x, map.skyCityRingSize.y, (float)rng.NextDouble());
            float topY = Mathf.Lerp(map.skyCityRingTop.x, map.skyCityRingTop.y, (float)rng.NextDouble());
            // The particle is centred half its size below topY, so the cloud's top sits at the
            // drawn height.
            Emit(ps, ref emit, new Vector3(x, topY - size * 0.5f, z), size, map.skyCityCloudTint, rng);
        }
    }

    private static void EmitCanyon(ParticleSystem ps, MapRoot map, System.Random rng, ref ParticleSystem.EmitParams emit)
    {
        float px0 = map.skyCityPlayfieldX.x, px1 = map.skyCityPlayfieldX.y;
        float cz0 = map.skyCityCanyonZ.x, cz1 = map.skyCityCanyonZ.y;
        float czSpan = cz1 - cz0;
        for (int i = 0; i < map.skyCityCanyonClouds; i++)
        {
            float x = Mathf.Lerp(px0, px1, (float)rng.NextDouble());
            float z;
            float frac = (float)rng.NextDouble();
            // With probability skyCityCanyonWallBias a cloud sits near a wall: a 10..50 span with
            // frac 0.5 gives d = 5, so z is 15 or 45. Otherwise z is uniform across the canyon.
            if (rng.NextDouble() < map.skyCityCanyonWallBias)
            {
                // Near one of the canyon walls, within a quarter of the canyon's span.
                float d = frac * czSpan * 0.25f;
                z = rng.Next(2) == 0 ? cz0 + d : cz1 - d;
            }
            else z = Mathf.Lerp(cz0, cz1, frac);
            float size = Mathf.Lerp(map.skyCityCanyonSize.x, map.skyCityCanyonSize.y, (float)rng.NextDouble());
            float topY = Mathf.Lerp(map.skyCityCanyonTop.x, map.skyCityCanyonTop.y, (float)rng.NextDouble());
            Emit(ps, ref emit, new Vector3(x, topY - size * 0.5f, z), size, map.skyCityCloudTint, rng);
        }
    }

    private static void Emit(ParticleSystem ps, ref ParticleSystem.EmitParams emit, Vector3 at, float size, Color tint, System.Random rng)
    {
        emit.position = at;
        emit.startSize = size;
        // Brightness scales RGB by 0.88 to 1 while alpha keeps the tint's value, so clouds vary
        // slightly in shade.
        float bright = Mathf.Lerp(0.88f, 1f, (float)rng.NextDouble());
        emit.startColor = new Color(tint.r * bright, tint.g * bright, tint.b * bright, tint.a);
        emit.rotation = (float)rng.NextDouble() * 360f;
        ps.Emit(emit, 1);
    }
}
