/*
 * Gives each raised bridge deck pairs of cuboid pillars with a crossbeam between them, reaching
 * down to the ground. Ensure goes through the map's bridges and builds only for those without a
 * child named GroupName, so calling it again does not add duplicates. Build takes the Deck mesh's
 * world bounds and spaces stations evenly along its longer horizontal axis. At each station
 * GroundBelow raycasts down for ground, and Cube creates the pillar and beam primitives at world
 * sizes. Stations where no ground is hit use pillars CloudDepth long.
 */
using UnityEngine;

/// <summary>
/// Raised bridge decks get cuboid pillars and crossbeams down to the ground.
/// Built at runtime, under a group child of each bridge.
/// </summary>
public static class BridgeSupports
{
    public const string GroupName = "BridgeSupports";
    public static float Spacing = 55f, PillarSize = 2.2f, PillarInset = 3.6f, BeamHeight = 1.4f;
    // With no ground below the deck, pillars reach this far down
    public static float CloudDepth = 160f;

    public static void Ensure(MapRoot root)
    {
        if (root == null || root.canyonBridges == null) return;
        foreach (var b in root.canyonBridges)
            if (b != null && b.Find(GroupName) == null) Build(b);
    }

    static void Build(Transform bridge)
    {
        var deckT = bridge.Find("Deck");
        var mf = deckT != null ? deckT.GetComponent<MeshFilter>() : null;
        // With no Deck child or no mesh, the bridge is left without supports.
        if (mf == null || mf.sharedMesh == null) return;
        Bounds wb = WorldBounds(mf);
        var mr = deckT.GetComponent<MeshRenderer>();
        var mat = mr != null ? mr.sharedMaterial : null;

        var group = new GameObject(GroupName);
        group.transform.SetParent(bridge, false);
        group.layer = bridge.gameObject.layer;
        bool longZ = wb.size.z >= wb.size.x;
        var along = longZ ? Vector3.forward : Vector3.right;
        var sideways = longZ ? Vector3.right : Vector3.forward;
        float span = longZ ? wb.size.z : wb.size.x;
        float botY = wb.min.y;
        // Stations sit at the centres of equal slices of the span. For example, a span of 120
        // gives RoundToInt(2.18) = 2 stations, at -30 and +30 from the centre. A span of 20 rounds
        // to 0 and is raised to one station in the middle.
        int count = Mathf.Max(1, Mathf.RoundToInt(span / Spacing));
        int built = 0;
        for (int i = 0; i < count; i++)
        {
            Vector3 pt = new Vector3(wb.center.x, botY, wb.center.z) + along * ((i + 0.5f) / count - 0.5f) * span;
            // Probe from just below the deck
            float gy;
            bool found = GroundBelow(pt + Vector3.down * 0.05f, bridge, out gy);
            // No ground found: let the pillars reach CloudDepth down
            float footY = found ? gy : botY - CloudDepth;
            float h = botY - footY;
            // Stations less than 4 units above ground get no pillars.
            if (h < 4f) continue; // already near the ground
            foreach (int side in new[] { 1, -1 })
                Cube(group.transform, "Pillar", pt + sideways * (PillarInset * side) + Vector3.down * (h * 0.5f),
                     (Vector3.up * h + (along + sideways) * PillarSize), mat);
            Cube(group.transform, "Crossbeam", pt + Vector3.down * (BeamHeight * 0.5f),
                 Vector3.up * BeamHeight + along * (PillarSize * 0.9f) + sideways * (2f * PillarInset + PillarSize), mat);
            built++;
        }
        // An empty group is removed, so a later Ensure call will try this bridge again.
        if (built == 0) Object.Destroy(group);
    }

    static void Cube(Transform parent, string name, Vector3 centre, Vector3 size, Material mat)
    {
        var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
        c.name = name; c.layer = parent.gameObject.layer;
        c.transform.SetParent(parent, true);
        c.transform.SetPositionAndRotation(centre, Quaternion.identity);
        var abs = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        var ls = parent.lossyScale;
        // Dividing by the parent's lossyScale keeps the cube at the requested world size under a
        // scaled bridge. The 1e-4 floor avoids dividing by zero.
        c.transform.localScale = new Vector3(abs.x / Mathf.Max(1e-4f, ls.x), abs.y / Mathf.Max(1e-4f, ls.y), abs.z / Mathf.Max(1e-4f, ls.z));
        if (mat != null) c.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    static bool GroundBelow(Vector3 from, Transform bridge, out float y)
    {
        y = 0f; float best = float.MaxValue;
        foreach (var h in Physics.RaycastAll(from, Vector3.down, 400f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.transform.IsChildOf(bridge)) continue;
            if (RaceCircuits.IsCircuit(h.collider)) continue;
            // RaycastAll does not return hits in distance order, so only the nearest hit is kept.
            // Hits on the bridge itself and on circuit colliders are skipped.
            if (h.distance >= best) continue;
            best = h.distance; y = h.point.y;
        }
        return best < float.MaxValue;
    }

    static Bounds WorldBounds(MeshFilter mf)
    {
        var lb = mf.sharedMesh.bounds; var t = mf.transform;
        var wb = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
        // The bits of i choose the sign of each extent: bit 0 for x, bit 1 for y, bit 2 for z. For
        // example, i = 5 gives corner (+, -, +). Enclosing all eight transformed corners gives
        // axis-aligned world bounds even for a rotated deck.
        for (int i = 0; i < 8; i++)
            wb.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        return wb;
    }
}
