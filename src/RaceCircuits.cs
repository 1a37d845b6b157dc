using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The circuits that belong to a map. A map with a permanent track in <see cref="RaceTracks"/>
/// has it installed once, solid, under its root: it stays there in every mode (the minimap draws
/// it, flags keep off it, ground probes look past it), and a race adopts it as it stands. Gates
/// close the road where it crosses the canyon, except in modes that let everyone over.
/// Also the samplers and corridor work a procedurally built circuit needs.
/// </summary>
public static class RaceCircuits
{
    /// <summary>The canyon between the halves of the field: gates stand where a road crosses
    /// either edge.</summary>
    static readonly Vector2 CanyonZ = new Vector2(-294f, 0f);
    const string RootPrefix = "RaceCircuit_";

    sealed class Installed
    {
        public RaceTrack Track;
        public GameObject Root;
        public readonly List<GameObject> Gates = new List<GameObject>();
        public readonly List<GameObject> Cleared = new List<GameObject>();
    }

    static readonly Dictionary<MapRoot, Installed> installed = new Dictionary<MapRoot, Installed>();

    /// <summary>Installs the map's permanent circuit if it has none yet, and sets its canyon
    /// gates for the mode: open for a race and where the bridges are out, shut otherwise.</summary>
    public static void Apply(MapRoot mapRoot, GameManager.GameMode mode)
    {
        if (mapRoot == null) return;
        var def = RaceTracks.For(mapRoot.mapId);
        if (def == null || !def.permanent) return;
        if (!installed.TryGetValue(mapRoot, out var c) || c.Root == null)
        {
            c = new Installed();
            RaceTrackBuilder.IgnoreForGround = mapRoot.canyonBridges;
            c.Track = new RaceTrack(def, 1f, GroundSampler(mapRoot), DirtSampler(mapRoot));
            ClearCorridor(mapRoot, c.Track, c.Cleared);
            MarkBlocks(mapRoot, c.Track);
            c.Root = RaceTrackBuilder.Build(c.Track, mapRoot.transform, true, CanyonZ, c.Gates);
            installed[mapRoot] = c;
            Debug.Log($"[GrandPrix] {def.displayName} installed on {mapRoot.mapId}: {c.Track.Length:0}u, "
                + $"{c.Gates.Count} gates, {c.Cleared.Count} props cleared, {c.Track.BlockSamples} blocked samples");
        }
        bool open = mode == GameManager.GameMode.CircuitRace
            || mode == GameManager.GameMode.Juggernaut || mode == GameManager.GameMode.BattleRoyale;
        foreach (var gate in c.Gates)
            if (gate != null) gate.SetActive(!open);
    }

    static Installed Find(MapRoot mapRoot) =>
        mapRoot != null && installed.TryGetValue(mapRoot, out var c) && c.Root != null ? c : null;

    /// <summary>The installed track for this def on this map, or null (then the race builds its own).</summary>
    public static RaceTrack TrackFor(RaceTrackDef def, MapRoot mapRoot)
    {
        var c = Find(mapRoot);
        return c != null && def != null && c.Track.Def.mapId == def.mapId ? c.Track : null;
    }

    public static GameObject InstalledRoot(MapRoot mapRoot) => Find(mapRoot)?.Root;

    /// <summary>The circuit standing on this map right now, or null.</summary>
    public static RaceTrack ActiveTrack(MapRoot root)
    {
        var c = Find(root);
        return c != null && c.Root.activeInHierarchy ? c.Track : null;
    }

    /// <summary>Height of the open ground (Default layer) at x, z: circuits and the map's bridges
    /// are looked past. Without a map, any ground in the scene.</summary>
    public static Func<float, float, float> GroundSampler(MapRoot mapRoot) =>
        (x, z) => Probe(mapRoot, x, z, false);

    /// <summary>Like <see cref="GroundSampler"/>, but only the map's own ground counts, for the
    /// off-road strips; null without a map (no dirt).</summary>
    public static Func<float, float, float> DirtSampler(MapRoot mapRoot) =>
        mapRoot == null ? null : (x, z) => Probe(mapRoot, x, z, true);

    static float Probe(MapRoot mapRoot, float x, float z, bool mapOnly)
    {
        float best = -1000f;
        foreach (var hit in Physics.RaycastAll(new Vector3(x, 1000f, z), Vector3.down, 3000f,
                     LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            if (hit.point.y <= best || IsCircuit(hit.collider)) continue;
            if (mapRoot != null && (InAny(hit.transform, mapRoot.canyonBridges)
                                    || (mapOnly && !hit.transform.IsChildOf(mapRoot.transform)))) continue;
            best = hit.point.y;
        }
        return best;
    }

    static bool InAny(Transform t, Transform[] roots)
    {
        if (roots != null)
            foreach (var r in roots)
                if (r != null && t.IsChildOf(r)) return true;
        return false;
    }

    /// <summary>Hides the map's props (Obstacle layer) that stand in the road, and lists them so
    /// they can be put back. The canyon's bridges and walls stay.</summary>
    public static void ClearCorridor(MapRoot mapRoot, RaceTrack track, List<GameObject> hiddenProps)
    {
        int mask = LayerMask.GetMask("Obstacle");
        for (float s = 0f; s < track.Length; s += 4f)
        {
            var f = track.Sample(s);
            foreach (var c in Physics.OverlapSphere(f.Position + f.Up * 2.5f, track.HalfWidth + 1f, mask,
                         QueryTriggerInteraction.Ignore))
            {
                var t = c.transform;
                if (!t.IsChildOf(mapRoot.transform) || t == mapRoot.transform || IsCircuit(c)) continue;
                if (InAny(t, mapRoot.canyonBridges) || InAny(t, mapRoot.canyonEdgeWalls)) continue;
                if (!c.gameObject.activeSelf) continue;
                c.gameObject.SetActive(false);
                hiddenProps.Add(c.gameObject);
            }
        }
    }

    /// <summary>Marks the road slots where something of the map stands solid at car height: its
    /// props, walls and bridges. Ground reaching the road is dirt, not a block.</summary>
    public static void MarkBlocks(MapRoot mapRoot, RaceTrack track)
    {
        int mask = ~(LayerMask.GetMask("Ignore Raycast") | LayerMask.GetMask("Player"));
        float height = RaceRacer.HoverHeight;
        int lastSample = -1;
        bool near = false;
        track.MarkBlocks((i, p) =>
        {
            // One wide probe per sample first: most of the road has nothing beside it at all.
            if (i != lastSample)
            {
                lastSample = i;
                near = Solid(mapRoot, track.RawPosition(i) + track.RawUp(i) * height, track.HalfWidth + 1f, mask);
            }
            return near && Solid(mapRoot, p, 0.45f, mask);
        }, height);
    }

    static bool Solid(MapRoot mapRoot, Vector3 p, float radius, int mask)
    {
        int ground = LayerMask.NameToLayer("Default");
        foreach (var c in Physics.OverlapSphere(p, radius, mask, QueryTriggerInteraction.Ignore))
            if (c.transform.IsChildOf(mapRoot.transform) && !IsCircuit(c)
                && (c.gameObject.layer != ground || InAny(c.transform, mapRoot.canyonBridges))) return true;
        return false;
    }

    /// <summary>Whether a collider is part of a race circuit (installed or built for a race).</summary>
    public static bool IsCircuit(Collider collider)
    {
        if (collider == null) return false;
        for (var t = collider.transform; t != null; t = t.parent)
            if (t.name.StartsWith(RootPrefix)) return true;
        return false;
    }

    /// <summary>Whether x, z lies on this map's circuit or within `margin` of its rails.</summary>
    public static bool NearRail(MapRoot mapRoot, float x, float z, float margin)
    {
        var track = ActiveTrack(mapRoot);
        if (track == null) return false;
        float reach = track.HalfWidth + 0.35f + margin;
        for (int i = 0; i < track.SampleCount; i++)
        {
            var p = track.RawPosition(i);
            float dx = p.x - x, dz = p.z - z;
            if (dx * dx + dz * dz < reach * reach) return true;
        }
        return false;
    }

    /// <summary>A bridge is usable when it is out and no circuit road runs along its deck.</summary>
    public static bool BridgeUsable(MapRoot root, Transform b)
    {
        if (b == null || !b.gameObject.activeInHierarchy) return false;
        var track = ActiveTrack(root);
        if (track == null) return true;
        foreach (var r in b.GetComponentsInChildren<Renderer>())
        {
            var bounds = r.bounds;
            for (int i = 0; i < track.SampleCount; i++)
            {
                var p = track.RawPosition(i);
                if (p.x > bounds.min.x && p.x < bounds.max.x && p.z > bounds.min.z && p.z < bounds.max.z
                    && p.y > bounds.min.y - RaceRacer.HoverHeight && p.y < bounds.max.y + 4f) return false;
            }
        }
        return true;
    }
}
