using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Missile Command mode: the client-local city board, phase announcements and the server's
/// ground attackers.
/// </summary>
public partial class MissileCommandDirector : NetworkBehaviour
{
    // ================================================================ client-local city board

    // Builds the synthetic board while a run is armed and tears it down, restoring the map's
    // obstacles, once it is not.
    private void LateUpdate()
    {
        // Any of these conditions means no board: an inactive mode, a zero seed or an empty
        // BuildingAlive list. The board is torn down and the map's obstacles are restored on every
        // frame in that state.
        if (!IsActiveMode || BoardSeed.Value == 0 || BuildingAlive.Count == 0)
        {
            if (localBuildings.Count > 0 || localSilos.Count > 0)
            {
                ClearLocalBoard();
            }
            SetMapObstaclesHidden(false);
            return;
        }
        SetMapObstaclesHidden(true);
        // An empty board or a new seed triggers a full rebuild. Because the board depends only on
        // the seed, the same seed on every client gives the same layout.
        if (localBuildings.Count == 0 || builtForSeed != BoardSeed.Value)
        {
            BuildLocalBoard();
        }
        // This runs every frame, but it only touches buildings whose alive state has flipped since
        // the last frame.
        RefreshRubbleStates();
    }

    /// <summary>
    /// Hides the map's "Blockhouse..." obstacles (those with a collider, outside the director's
    /// own buildings and silos) that stand in the way of the board while a run is armed, and
    /// switches them back on when it ends.
    /// </summary>
    private void SetMapObstaclesHidden(bool hidden)
    {
        // The map changed while hidden: give the old obstacles back and scan again.
        if (hidden && obstaclesHidden && obstaclesScannedMap != CurrentMapIdForObstacles())
        {
            // These obstacles belonged to the previous map. They are switched back on before the
            // list is dropped, so none stays hidden after the scan is cleared.
            foreach (GameObject obstacle in mapObstacles)
            {
                if (obstacle != null)
                {
                    obstacle.SetActive(true);
                }
            }
            // Setting obstaclesHidden to false here lets the code below treat this call as a first
            // hide. It then re-scans the new map and applies the footprint hiding.
            obstaclesScanned = false;
            mapObstacles.Clear();
            obstaclesHidden = false;
        }
        // Already hidden while the board's seed or silo count changed: re-evaluate the
        // footprint hiding against the new board without re-scanning.
        else if (hidden && obstaclesHidden && (obstaclesEvaluatedSeed != BoardSeed.Value || obstaclesEvaluatedSilos != SiloCount.Value))
        {
            ApplyObstacleFootprintHiding();
            return;
        }

        // This is reached when the state already matches, so the call does nothing. That makes the
        // per-frame calls from LateUpdate cheap.
        if (hidden == obstaclesHidden)
        {
            return;
        }

        if (!obstaclesScanned)
        {
            mapObstacles.Clear();
            obstaclesScannedMap = CurrentMapIdForObstacles();          // remembered for the restore above
            // The search includes inactive renderers, but the activeSelf check below keeps only
            // the obstacles that are visible now. Anything the map itself had switched off is
            // therefore never switched back on at restore time.
            foreach (MeshRenderer r in FindObjectsOfType<MeshRenderer>(true))
            {
                GameObject go = r.gameObject;
                // The director's own McBuilding_ and McSilo_ objects are excluded by name. Without
                // that, the board could hide itself.
                if (go.name.StartsWith("Blockhouse")
                    && !go.name.StartsWith("McBuilding_") && !go.name.StartsWith("McSilo_")
                    && go.GetComponent<Collider>() != null
                    && go.activeSelf)
                {
                    mapObstacles.Add(go);
                }
            }
            obstaclesScanned = true;
        }
        // The flag is set before ApplyObstacleFootprintHiding runs, so the seed and silo
        // re-evaluation branch above sees the hidden state on later frames.
        obstaclesHidden = hidden;
        if (hidden)
        {
            ApplyObstacleFootprintHiding();
        }
        else
        {
            foreach (GameObject go in mapObstacles)
            {
                if (go != null)
                {
                    go.SetActive(true);
                }
            }
            // The obstacle list is dropped after the restore. The next run scans again, so objects
            // added or destroyed in between are picked up.
            obstaclesScanned = false;                 // re-scan next run
            mapObstacles.Clear();
            // Sentinel values that no real seed or silo count will match. They force a fresh
            // footprint evaluation on the next hide.
            obstaclesEvaluatedSeed = int.MinValue;
            obstaclesEvaluatedSilos = -1;
        }
    }

    // The id of the level currently loaded, for finding the originals again at restore time.
    private static string CurrentMapIdForObstacles()
    {
        // An empty id is returned when there is no GameManager. It is compared as a string like
        // any other map id.
        return GameManager.Instance != null ? GameManager.Instance.SelectedMap.Value : "";
    }

    // Hides the obstacles whose collider footprint comes within the clearance of the board's
    // buildings and silos (or all of them when hideAllMapObstacles is set); the rest stay.
    private void ApplyObstacleFootprintHiding()
    {
        // The seed and silo count are recorded first, so SetMapObstaclesHidden will not re-run
        // this for the same board.
        obstaclesEvaluatedSeed = BoardSeed.Value;
        obstaclesEvaluatedSilos = SiloCount.Value;
        var cityPoints = new List<Vector3>();
        // With a zero seed, cityPoints stays empty, so nothing is hidden unless
        // hideAllMapObstacles is set.
        if (BoardSeed.Value != 0)              // proximity protection belongs to a real run's board
        {
            for (int m = 0; m < metroCount; m++)
            {
                for (int b = 0; b < buildingsPerMetro; b++)
                {
                    cityPoints.Add(BuildingPosition(m, b));
                }
            }
            for (int s = 0; s < SiloCount.Value; s++)
            {
                cityPoints.Add(SiloPosition(s));
            }
        }

        int hiddenCount = 0;
        foreach (GameObject go in mapObstacles)
        {
            if (go == null)
            {
                continue;
            }
            bool hide = hideAllMapObstacles;
            if (!hide && cityPoints.Count > 0)
            {
                ObstacleFootprint(go, out Vector3 centre, out float radius);
                // A negative clearance is treated as zero. The keep-clear distance is the
                // footprint radius plus the clearance. For example, radius 5 and clearance 3 give
                // 8, which is compared squared as 64.
                float keepClear = radius + Mathf.Max(0f, obstacleClearanceFromBoard);
                float keepClearSqr = keepClear * keepClear;
                for (int p = 0; p < cityPoints.Count && !hide; p++)
                {
                    // The distance is measured in the ground plane only, so height is ignored.
                    float dx = cityPoints[p].x - centre.x, dz = cityPoints[p].z - centre.z;
                    if (dx * dx + dz * dz < keepClearSqr)
                    {
                        hide = true;                                  // overlaps the play area
                    }
                }
            }
            // Every listed obstacle is set explicitly on each evaluation. An obstacle hidden for
            // an earlier seed comes back if it no longer overlaps the board.
            go.SetActive(!hide);
            if (hide)
            {
                hiddenCount++;
            }
        }
        Debug.Log(string.Format("[MissileCommand] Map obstacles: {0} of {1} hidden under the board "
            + "(seed {2}, {3} silos).", hiddenCount, mapObstacles.Count, BoardSeed.Value, SiloCount.Value));
    }

    // Ground footprint of an obstacle — from its box or sphere collider, or a nominal circle
    // around the pivot when it has neither.
    private static void ObstacleFootprint(GameObject go, out Vector3 centre, out float radius)
    {
        BoxCollider box = go.GetComponent<BoxCollider>();
        if (box != null)
        {
            centre = go.transform.TransformPoint(box.center);
            Vector3 scaled = Vector3.Scale(box.size, go.transform.lossyScale);
            // Half the diagonal of the scaled box in the ground plane. For example, a 6 × 8 box
            // gives 0.5 × 10 = 5.
            radius = 0.5f * Mathf.Sqrt(scaled.x * scaled.x + scaled.z * scaled.z);
            return;
        }
        SphereCollider sphere = go.GetComponent<SphereCollider>();
        if (sphere != null)
        {
            centre = go.transform.TransformPoint(sphere.center);
            Vector3 scale = go.transform.lossyScale;
            // The largest axis scale is used, so a non-uniformly scaled sphere is covered by the
            // circle.
            radius = sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
            return;
        }
        centre = go.transform.position;
        // This is a nominal 8 m circle for obstacles that have neither a box nor a sphere
        // collider.
        radius = 8f;
    }

    private void ClearLocalBoard()
    {
        foreach (GameObject go in localBuildings)
        {
            if (go != null) Destroy(go);
        }
        foreach (GameObject go in localBuildingFires)
        {
            if (go != null) Destroy(go);
        }
        foreach (GameObject go in localSilos)
        {
            if (go != null) Destroy(go);
        }
        // All the per-building lists are cleared together. They are indexed in parallel by
        // building slot.
        localBuildings.Clear();
        localBuildingScales.Clear();
        localBuildingPositions.Clear();
        localBuildingPivotOffsets.Clear();
        localShownAsRubble.Clear();
        localBuildingFires.Clear();
        localSilos.Clear();
        // A zero builtForSeed never equals a live seed, because a zero seed means no board. This
        // forces a rebuild next time.
        builtForSeed = 0;
    }

    // The city-building bank: every loadable prefab inside the size limits, sorted by name so
    // every client derives the same variants.
    private static GameObject[] CityBuildingPool()
    {
        // The pool is built once per process. An empty result is cached too, so it is not loaded
        // again.
        if (cityBuildingPoolLoaded)
        {
            return cityBuildingPool;
        }
        cityBuildingPoolLoaded = true;
        GameObject[] everything = Resources.LoadAll<GameObject>(CityBuildingResourcePath);

        var list = new List<GameObject>();
        foreach (GameObject candidate in everything)
        {
            if (candidate == null || !TryMeasurePrefab(candidate, out Vector3 size))
            {
                continue;
            }
            float footprint = Mathf.Max(size.x, size.z);
            // Only buildings 3 m or taller and within the height limit are kept. The larger
            // horizontal extent must be at least 4 m and within the footprint limit.
            if (size.y >= 3f && size.y <= CityBuildingMaxHeight
                && footprint >= 4f && footprint <= CityBuildingMaxFootprint)
            {
                list.Add(candidate);
            }
        }
        // Ordinal sorting by name makes the index that a seeded roll lands on the same on every
        // client, whatever order Resources.LoadAll returns.
        list.Sort(delegate(GameObject a, GameObject b) { return string.CompareOrdinal(a.name, b.name); });
        cityBuildingPool = list.ToArray();
        Debug.Log(string.Format("[MissileCommand] City buildings: {0} of {1} passed the ", cityBuildingPool.Length, everything.Length)
            + string.Format("size filter (height {0}-{1}, ", 3f, CityBuildingMaxHeight)
            + string.Format("footprint {0}-{1}).", 4f, CityBuildingMaxFootprint));
        return cityBuildingPool;
    }

    // Bounds of a prefab measured in its OWN local units (its MeshFilters' vertices carried by
    // the root's inverse matrix) — independent of any runtime transform. Skinned meshes are
    // ignored.
    private static bool TryMeasurePrefabPivotOffset(GameObject prefab, out Vector3 offset)
    {
        offset = Vector3.zero;
        if (!TryMeasureBounds(prefab, out Bounds bounds))
        {
            return false;
        }
        // How far the mesh hangs off the pivot: with this subtracted (after scaling), the
        // mesh lands exactly on the ground.
        offset = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        return true;
    }

    private static bool TryMeasurePrefab(GameObject prefab, out Vector3 size)
    {
        size = Vector3.zero;
        if (!TryMeasureBounds(prefab, out Bounds bounds))
        {
            return false;
        }
        size = bounds.size;
        return true;
    }

    private static bool TryMeasureBounds(GameObject prefab, out Bounds bounds)
    {
        bounds = default;
        // The corners are brought into the root's local space, so the root's own position,
        // rotation and scale do not affect the measurement.
        Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
        Bounds combined = default;
        bool any = false;
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh;
            if (mesh == null)
            {
                continue;
            }
            Matrix4x4 m = toLocal * filter.transform.localToWorldMatrix;
            Bounds b = mesh.bounds;
            // All eight corners — the transform may rotate the mesh.
            for (int k = 0; k < 8; k++)
            {
                // Bits 0, 1 and 2 of k choose min or max on x, y and z, which enumerates all eight
                // corners.
                Vector3 corner = new Vector3((k & 1) == 0 ? b.min.x : b.max.x, (k & 2) == 0 ? b.min.y : b.max.y, (k & 4) == 0 ? b.min.z : b.max.z);
                Vector3 local = m.MultiplyPoint3x4(corner);
                if (!any)
                {
                    combined = new Bounds(local, Vector3.zero);
                    any = true;
                }
                else
                {
                    combined.Encapsulate(local);
                }
            }
        }
        // A prefab with no mesh-filter geometry is reported as unmeasurable. Callers then fall
        // back or skip it.
        if (!any)
        {
            return false;
        }
        bounds = combined;
        return true;
    }

    // Picks a city building for a slot, with the uniform scale that gives it the target
    // city-building footprint (its larger local horizontal extent).
    private GameObject PickCityBuilding(int metroIndex, int slot, out float uniformScale)
    {
        uniformScale = 1f;
        GameObject[] pool = CityBuildingPool();
        if (pool == null || pool.Length == 0)
        {
            return null;
        }
        // Deterministic per (seed, metro, slot): every client derives the same variant.
        var rng = new System.Random(BoardSeed.Value * 31 + metroIndex * 17 + slot * 7);
        GameObject pick = pool[rng.Next(pool.Length)];
        if (TryMeasurePrefab(pick, out Vector3 size))
        {
            float footprint = Mathf.Max(size.x, size.z);
            // Near-zero footprints are skipped to avoid a huge divide. The scale is also bounded
            // to 0.05–20, so outlier meshes stay sensible. For example, a target of 12 with a 4 m
            // footprint gives a scale of 3.
            if (footprint > 0.01f)
            {
                uniformScale = Mathf.Clamp(CityBuildingTargetFootprint / footprint, 0.05f, 20f);
            }
        }
        return pick;
    }

    // Builds this client's copy of the city lines and silos from the shared seed.
    private void BuildLocalBoard()
    {
        ClearLocalBoard();
        if (buildingPrefab == null)
        {
            Debug.LogWarning("[MissileCommand] buildingPrefab is unassigned — the board will be invisible. "
                + "Assign it on the MissileCommandDirector component.");
            return;
        }
        for (int m = 0; m < metroCount; m++)
        {
            for (int b = 0; b < buildingsPerMetro; b++)
            {
                Vector3 pos = BuildingPosition(m, b);
                GameObject pick = PickCityBuilding(m, b, out float pickedScale);
                bool realPrefab = pick != null;
                if (!realPrefab)
                {
                    pick = buildingPrefab;            // fallback for an empty pool: the synthetic stand-in
                }
                // The yaw is derived only from the slot. For example, m=1 and b=2 give (53 + 194)
                // % 360 = 247°.
                GameObject go = Instantiate(pick, pos, Quaternion.Euler(0f, (m * 53 + b * 97) % 360, 0f));
                go.name = string.Format("McBuilding_M{0}_S{1}", m, b);
                if (realPrefab)
                {
                    go.transform.localScale *= pickedScale;     // seed-derived: identical on all clients
                }
                else
                {
                    Tint(go, metroColor);
                }
                // This runs after scaling, because StandOnGround scales the pivot offset by the
                // current localScale.
                StandOnGround(go.transform, pos, TryMeasurePrefabPivotOffset(pick, out Vector3 off) ? off : Vector3.zero);
                localBuildings.Add(go);
                // The scale is stored after the pick scaling, so the rubble state can restore the
                // standing height later.
                localBuildingScales.Add(go.transform.localScale);
                localBuildingPositions.Add(pos);
                // off is the measured offset from the pick. When measuring fails, off is zero,
                // matching the offset passed above.
                localBuildingPivotOffsets.Add(off);
                localShownAsRubble.Add(false);
                localBuildingFires.Add(null);
            }
        }
        GameObject siloAsset = siloPrefab != null ? siloPrefab : buildingPrefab;
        for (int i = 0; i < SiloCount.Value; i++)
        {
            Vector3 pos = SiloPosition(i);
            GameObject go = Instantiate(siloAsset, pos, Quaternion.Euler(0f, (i * 71) % 360, 0f));
            go.name = "McSilo_" + i;
            // Widened by half on the horizontal axes. The height is squashed to 0.55.
            go.transform.localScale = Vector3.Scale(go.transform.localScale,
                new Vector3(1.5f, 0.55f, 1.5f));
            StandOnGround(go.transform, pos, TryMeasurePrefabPivotOffset(siloAsset, out Vector3 off) ? off : Vector3.zero);
            Tint(go, siloColor);
            localSilos.Add(go);
        }
        builtForSeed = BoardSeed.Value;
    }

    // Plants a board object so its mesh stands ON the ground: the measured pivot offset,
    // scaled and rotated like the object, is subtracted from the ground point.
    private static void StandOnGround(Transform t, Vector3 ground, Vector3 pivotOffset)
    {
        // For example, pivotOffset (0, -1, 0) with scale y 2 lifts the object by 2, so its lowest
        // point sits on ground.
        t.position = ground - t.rotation * Vector3.Scale(pivotOffset, t.localScale);
    }

    private static void Tint(GameObject go, Color c)
    {
        foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            r.material.color = c;                     // instance copy: the shared material is untouched
        }
    }

    private void RefreshRubbleStates()
    {
        // Both counts bound the loop, so a board built for a different BuildingAlive length cannot
        // index past either list.
        for (int i = 0; i < localBuildings.Count && i < BuildingAlive.Count; i++)
        {
            GameObject go = localBuildings[i];
            if (go == null)
            {
                continue;
            }
            bool wantRubble = !BuildingAlive[i];
            if (localShownAsRubble[i] != wantRubble)
            {
                Vector3 baseScale = localBuildingScales[i];
                go.transform.localScale = wantRubble ? new Vector3(baseScale.x * rubbleSpread, baseScale.y * rubbleHeightFraction, baseScale.z * rubbleSpread) : baseScale;
                if (i < localBuildingPositions.Count)
                {
                    // The building is re-planted after every scale change. Otherwise the squashed
                    // rubble would float or sink around its pivot.
                    StandOnGround(go.transform, localBuildingPositions[i], i < localBuildingPivotOffsets.Count ? localBuildingPivotOffsets[i] : Vector3.zero);
                }
                localShownAsRubble[i] = wantRubble;
                SetRubbleFire(i, wantRubble);
            }
        }
    }

    // Rubble fire: while a building lies destroyed, fires burn over its rubble and are destroyed
    // the moment it stands again. Driven by BuildingAlive, spawned locally and never networked.
    private void SetRubbleFire(int index, bool burning)
    {
        if (index >= localBuildingFires.Count)
        {
            return;
        }
        if (!burning)
        {
            // back to intact: extinguish
            if (localBuildingFires[index] != null)
            {
                Destroy(localBuildingFires[index]);
            }
            localBuildingFires[index] = null;
            return;
        }
        // A headless batch-mode process never spawns fires.
        if (localBuildingFires[index] != null || Application.isBatchMode)
        {
            return;                                      // already burning, or a headless server
        }
        if (rubbleFirePrefab == null)
        {
            if (!warnedNoRubbleFire)
            {
                warnedNoRubbleFire = true;
                Debug.LogWarning("[MissileCommand] rubbleFirePrefab is unassigned — levelled blocks will not burn. "
                    + "Assign the FireSmall prefab on the MissileCommandDirector component.");
            }
            return;
        }
        GameObject host = localBuildings[index];
        if (host == null)
        {
            return;
        }
        // Span the building's footprint (its own renderers) and drop a fire at its centre PLUS
        // a ring of smaller ones around the perimeter, so the whole block visibly burns.
        Bounds footprint = default;
        bool anyMesh = false;
        // Only active renderers are measured, so the fire ring follows what is actually shown.
        foreach (MeshRenderer mr in host.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (!anyMesh)
            {
                footprint = mr.bounds;
                anyMesh = true;
            }
            else
            {
                footprint.Encapsulate(mr.bounds);
            }
        }
        if (!anyMesh)
        {
            return;                                      // nothing measurable to burn
        }
        var holder = new GameObject(host.name + "_Fires");
        holder.transform.position = footprint.center;           // parent origin for local placement
        SpawnOneRubbleFire(holder.transform, new Vector3(footprint.center.x, footprint.max.y, footprint.center.z), rubbleFireScale);
        for (int slot = 0; slot < rubbleFirePerimeterCount; slot++)
        {
            // The half-slot offset keeps a perimeter fire off angle zero. Max(1, …) guards the
            // divide when the count is zero, though the loop does not run in that case.
            float angle = (slot + 0.5f) * Mathf.PI * 2f / Mathf.Max(1, rubbleFirePerimeterCount);
            Vector3 at = new Vector3(
                footprint.center.x + Mathf.Cos(angle) * footprint.extents.x * rubbleFirePerimeterFraction,
                footprint.min.y,                                            // foot of the rubble
                footprint.center.z + Mathf.Sin(angle) * footprint.extents.z * rubbleFirePerimeterFraction);
            SpawnOneRubbleFire(holder.transform, at, rubbleFireScale * rubbleFirePerimeterScale);
        }
        localBuildingFires[index] = holder;
    }

    private void SpawnOneRubbleFire(Transform parent, Vector3 at, float scale)
    {
        GameObject flame = Instantiate(rubbleFirePrefab, at, rubbleFirePrefab.transform.rotation);
        flame.transform.SetParent(parent, true);
        flame.transform.localScale = rubbleFirePrefab.transform.localScale * scale;
        // A density of 1 leaves the emitters as the prefab set them.
        if (Mathf.Approximately(rubbleFireDensity, 1f))
        {
            return;
        }
        // Ember density: scale EVERY particle emitter's rate on this copy of the prefab,
        // leaving the shared template untouched.
        foreach (ParticleSystem ps in flame.GetComponentsInChildren<ParticleSystem>(true))
        {
            // EmissionModule is a struct that writes through to the particle system, so changing
            // the copy changes this emitter.
            ParticleSystem.EmissionModule emission = ps.emission;                 // copies back onto the module
            emission.rateOverTimeMultiplier *= rubbleFireDensity;
        }
    }

    // ================================================================ phase announcements

    public override void OnStartClient()
    {
        base.OnStartClient();
        // The handler runs on every client, including the host's client side, so each one
        // announces locally from the synced phase.
        CurrentPhase.OnChange += delegate(int prev, int next, bool asServer) { AnnouncePhaseLocally(); };
    }

    // Raises the phase banner and its sound LOCALLY from the synced phase and round numbers, so every
    // client announces each round independently.
    private void AnnouncePhaseLocally()
    {
        if (!IsActiveMode || AnnouncementUI.Instance == null || LocalPlayer() == null)
        {
            return;
        }
        var phase = PhaseNow;
        switch (phase)
        {
            case Phase.Briefing:
                int mult = ScoreMultiplier;
                // Doubled means the multiplier rose compared with the previous round's, so a
                // raised multiplier gets its own banner.
                bool doubled = mult > 1 && mult != MultiplierForRound(RoundNumber.Value - 1);
                AnnouncementUI.Instance.Show(string.Format(
                    doubled ? "ROUND {0} — SCORE ×{2} — {1} INBOUND. DEFEND THE CITIES."
                    : mult > 1 ? "ROUND {0} (×{2}) — {1} INBOUND. DEFEND THE CITIES."
                    : "ROUND {0} — {1} INBOUND. DEFEND THE CITIES.",
                    RoundNumber.Value, VolleySizeThisRound.Value, mult), 4.5f, false);
                break;
            case Phase.Incoming:
                AnnouncementUI.Instance.Show("LAUNCH DETECTED", 2.5f, false);
                LoadClassicSounds();
                if (classicAlertClip != null)
                {
                    PlayClip2D(classicAlertClip, 1f);
                }
                else
                {
                    PlayerController local = LocalPlayer();
                    if (local != null)
                    {
                        local.PlaySirenLocally();    // fallback: the player's own siren clip
                    }
                }
                break;
            case Phase.Finished:
                AnnouncementUI.Instance.Show("THE END", 4f, false);
                break;
        }
    }

    // ----- ground attackers -----

    private static void LoadGroundResources()
    {
        if (groundResourcesLoaded)
        {
            return;
        }
        groundResourcesLoaded = true;
        groundLaserClip = Resources.Load<AudioClip>(GroundLaserResource);
        spiderDeathPrefab = Resources.Load<GameObject>(SpiderDeathResource);
        for (int v = 0; v < 3; v++)
        {
            McGroundAttacker.Variant kind = (McGroundAttacker.Variant)v;
            spiderChitterClips[v] = Resources.Load<AudioClip>(v == 0
                ? SpiderChitterResource : ("McVfx/McSpiderChitter_" + kind));
            if (spiderChitterClips[v] == null && v > 0)
            {
                // A missing clip for a non-crawler variant reuses the crawler's clip.
                spiderChitterClips[v] = spiderChitterClips[0];     // a missing variant clip must not go mute
            }
            var steps = new List<AudioClip>();
            for (int step = 1; step <= 3; step++)
            {
                AudioClip clip = Resources.Load<AudioClip>(SpiderStepResourcePrefix + kind + "_" + step);
                if (clip != null)
                {
                    steps.Add(clip);
                }
            }
            // The array may be empty when no step clips exist for a variant.
            spiderStepClips[v] = steps.ToArray();
        }
    }

    // Step pitch per variant, so the three kinds are told apart by sound: brutes deeper,
    // runners sharper, the crawler unchanged.
    private static float StepPitchFor(McGroundAttacker.Variant kind)
    {
        switch (kind)
        {
            case McGroundAttacker.Variant.Brute:
                return 0.85f;
            case McGroundAttacker.Variant.Runner:
                return 1.15f;
            default:
                return 1f;
        }
    }

    private static float ChitterPitchFor(McGroundAttacker.Variant kind)
    {
        switch (kind)
        {
            case McGroundAttacker.Variant.Brute:
                return 0.80f;
            case McGroundAttacker.Variant.Runner:
                return 1.10f;
            default:
                return 1f;
        }
    }

    // How many ground attackers each bomber carries this round: the escalation step's
    // `spidersPerBomber`, or none without a step.
    private int GroundAttackersForRound(int round)
    {
        EscalationStep step = EscalationFor(round);
        return step == null ? 0 : Mathf.Max(0, step.spidersPerBomber);
    }

    // The next round-robin defender for a ground unit: online, spawned, living, non-spectating players.
    private PlayerController DealSpiderTarget()
    {
        var defenders = new List<PlayerController>();
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p != null && p.IsSpawned && !p.IsSpectating.Value && !p.IsDying)
            {
                defenders.Add(p);
            }
        }
        if (defenders.Count == 0)
        {
            return null;
        }
        // Sorting by ObjectId keeps the cursor pointing at the same order even when
        // PlayerController.Active is listed in a different sequence.
        defenders.Sort((a, b) => a.ObjectId.CompareTo(b.ObjectId));     // a stable round-robin order
        PlayerController pick = defenders[spiderTargetCursor % defenders.Count];
        // The cursor wraps at a million so it never overflows.
        spiderTargetCursor = (spiderTargetCursor + 1) % 1000000;
        return pick;
    }

    // Metres PER SECOND for a given variant — one knob per kind so the three types can be
    // retuned independently.
    private float GroundSpeedFor(McGroundAttacker.Variant kind)
    {
        float baked;
        switch (kind)
        {
            case McGroundAttacker.Variant.Brute:
                baked = bruteSpeed;
                break;
            case McGroundAttacker.Variant.Runner:
                baked = runnerSpeed;
                break;
            default:
                baked = crawlerSpeed;
                break;
        }
        // Baked pace x the current difficulty's speed scale.
        return baked * DifficultyTuningNow.spiderSpeedScale;
    }

    // Per-round variant shares: the weights at the first ground round and at full strength,
    // lerped per round, clamped, and normalised so every round's weights sum to 1.
    public Vector3 GroundMixForRound(int round)
    {
        // With no ground round scheduled yet, the ramp starts at the given round, so t is 0 and
        // the first-round mix applies.
        int rampStart = FirstGroundRound == int.MaxValue ? round : FirstGroundRound;
        // The ramp width is at least one round. For example, 4 rounds at a mix scale of 1.5 take 6
        // rounds to reach full strength.
        float rampWidth = Mathf.Max(1f, groundMixRoundsToFullStrength * DifficultyTuningNow.mixRampScale);
        float t = Mathf.Clamp01((round - rampStart) / rampWidth);
        Vector3 mix = Vector3.Lerp(groundMixAtFirstRound, groundMixAtFullStrength, t);
        mix = Vector3.Max(mix, Vector3.zero);                          // negative weights are zeroed out
        float total = mix.x + mix.y + mix.z;
        // For example, a mix of (2, 1, 1) normalises to (0.5, 0.25, 0.25).
        return total > 0f ? mix / total : new Vector3(1f, 0f, 0f);   // degenerate mix: pure crawlers
    }

    // One variant roll for a freshly dealt ground unit, weighted by the round's GroundMixForRound.
    private McGroundAttacker.Variant RollGroundVariant(System.Random rng, int round)
    {
        Vector3 mix = GroundMixForRound(round);
        double roll = rng.NextDouble();                                // [0,1) against the normalised weights
        // x is the crawler share, y the runner share, and the remainder goes to brutes.
        if (roll < mix.x)
        {
            return McGroundAttacker.Variant.Crawler;
        }
        if (roll < mix.x + mix.y)
        {
            return McGroundAttacker.Variant.Runner;
        }
        return McGroundAttacker.Variant.Brute;
    }

    // How long after the deal a carrier flies before its payload may drop: the z distance from
    // the drop line to the canyon divided by the leg's z rate, clamped to [1 s, 60% of the crossing].
    private float SpiderDropWindowSeconds(CarrierPlan plan)
    {
        Vector3 metroCenter = MetroCenter(0);
        // The drop line runs a margin clear of the cities' front row.
        float entryZ = metroCenter.z + TowardAttackers.z * (40f + Mathf.Max(0f, spiderDropFrontMargin));
        float zTravel = Mathf.Abs(entryZ - CanyonZ);
        Vector3 leg = (plan.To - plan.From).normalized;
        float zRate = Mathf.Abs(leg.z) * Mathf.Max(1f, plan.Speed);    // z gained per second along the (possibly tilted) leg
        // A leg with almost no z motion would give an unbounded time, so 30% of the crossing is
        // used instead.
        float travel = zRate > 0.01f ? zTravel / zRate : plan.Crossing * 0.3f;
        // For example, a 120 m z-distance at 20 m/s gives 6 s. That becomes 5.4 s when the
        // crossing is 9 s.
        return Mathf.Clamp(travel, 1f, Mathf.Max(1f, plan.Crossing * 0.6f));
    }

    // Nearest living defender to a world position, optionally skipping one.
    private PlayerController NearestDefenderTo(Vector3 pos, PlayerController except = null)
    {
        PlayerController best = null;
        float bestDist = float.MaxValue;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || !p.IsSpawned || p.IsSpectating.Value || p.IsDying || p == except)
            {
                continue;
            }
            float d = (p.transform.position - pos).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = p;
            }
        }
        return best;
    }

    // Server loop for the round's surviving ground attackers:
    //   • STRIKE ON CONTACT — a grounded attacker within its reach radius of the target strikes NOW;
    //   • TARGET LOSS — if the target is dead or gone, retarget the nearest defender, or retire;
    //   • INFREQUENT CORRECTION — at most once per groundAttackerCorrectionInterval the
    //     still-travelling attackers' observer copies get a position + target-id anchor.
    private void ServerUpdateGroundAttackers()
    {
        if (liveGround.Count == 0)
        {
            return;
        }
        // Keys are copied first, because entries are removed and retired while the loop walks
        // them.
        var ids = new List<int>(liveGround.Keys);
        bool correctNow = Time.time >= nextGroundCorrectionAt;
        var corrIds = correctNow ? new List<int>() : null;
        var corrAt = correctNow ? new List<Vector3>() : null;
        var corrTarget = correctNow ? new List<int>() : null;
        foreach (int id in ids)
        {
            McGroundAttacker g = liveGround[id];
            if (g == null)
            {
                liveGround.Remove(id);
                continue;
            }
            PlayerController target = g.Target;
            if (target == null || !target.IsSpawned || target.IsSpectating.Value || target.IsDying)
            {
                // The lost target is skipped, in case it is still listed in
                // PlayerController.Active.
                PlayerController repl = NearestDefenderTo(g.transform.position, target);
                if (repl == null)
                {
                    // When no defender is left anywhere, the attacker is retired rather than left
                    // idle.
                    ServerRetireGroundAttacker(id, g.transform.position, true, true);
                    continue;
                }
                g.Retarget(repl);
            }
            Vector3 delta = g.Target.transform.position - g.transform.position;
            delta.y = 0f;
            // Reach is measured in the ground plane, and only from the ground. An attacker still
            // airborne never strikes.
            if (!g.Airborne && delta.sqrMagnitude <= g.ReachRadius * g.ReachRadius)
            {
                ServerGroundAttackerStrike(id, g);
                continue;
            }
            if (correctNow)
            {
                corrIds.Add(id);
                corrAt.Add(g.transform.position);
                corrTarget.Add(g.TargetObjectId);
            }
        }
        if (correctNow)
        {
            // The next correction time is set even when no ids were collected, with the interval
            // floored at 0.1 s. This keeps corrections at most that frequent.
            nextGroundCorrectionAt = Time.time + Mathf.Max(0.1f, groundAttackerCorrectionInterval);
            if (corrIds.Count > 0)
            {
                CorrectGroundAttackersObserversRpc(corrIds.ToArray(), corrAt.ToArray(), corrTarget.ToArray());
            }
        }
    }

    // A ground attacker struck its defender. At or below groundAttackerLethalAmmo the battery
    // dies and loses the kill penalty; otherwise it loses groundAttackerAmmoPenalty of its ammo
    // (floored) and flashes a hit warning. The attacker retires either way.
    private void ServerGroundAttackerStrike(int id, McGroundAttacker g)
    {
        PlayerController hit = g.Target;
        int ammo = hit.McBatteryAmmo.Value;
        if (ammo <= Mathf.Max(0, groundAttackerLethalAmmo))
        {
            // Negative penalties count as zero. For example, a penalty of 50 at ×2 deducts 100.
            int point = Mathf.Max(0, groundAttackerKillPenalty) * ScoreMultiplier;   // follows the round's score multiplier
            bool killed = hit.Die(groundKillHoldSeconds, false, 1, string.Format(GroundKillMessageFormat, point), false);
            if (killed)
            {
                // Score is deducted only when Die reports a kill. An invincible or already dying
                // target keeps its points.
                hit.McScore.Value -= point;
                SpiderStrikeVfx(hit.transform.position, true);
                // A bot forgets its station across the respawn.
                BotController bot = hit.GetComponent<BotController>();
                if (bot != null)
                {
                    bot.ForgetMissileCommandStation();
                }
            }
            Debug.Log("[MissileCommand] " + g.Kind + " #" + id + " struck " + hit.PlayerName.Value + " on a DRY battery (" + ammo
                + " left) — " + (killed ? "KILLED" : "shrugged off (invincible/dying)") + " (-" + (killed ? point : 0) + ")");
            ServerRetireGroundAttacker(id, g.transform.position, true, false);
            return;
        }
        // For example, 17 ammo with a penalty of 0.25 gives Floor(12.75) = 12.
        int after = Mathf.FloorToInt(ammo * (1f - Mathf.Clamp01(groundAttackerAmmoPenalty)));
        hit.McBatteryAmmo.Value = after;
        WarningSystem ws = hit.GetComponent<WarningSystem>();
        if (ws != null)
        {
            ws.FlashHit(GroundHitMessage, groundAttackerHitFlashSeconds);   // variant-neutral: every attacker speaks ONE line
        }
        SpiderStrikeVfx(hit.transform.position, false);
        Debug.Log("[MissileCommand] " + g.Kind + " #" + id + " STRUCK " + hit.PlayerName.Value + " — battery " + ammo + " -> " + after);
        ServerRetireGroundAttacker(id, g.transform.position, true, false);
    }

    // Called when a shot kills a live ground attacker — an intercept plus points that follow
    // the round's scoring multiplier.
    public void ServerRegisterGroundAttackerKill(int id, Vector3 at, PlayerController by)
    {
        if (!IsServerInitialized || !IsActiveMode)
        {
            return;
        }
        McGroundAttacker g;
        // An unknown or already retired id is ignored, so a second shot at the same attacker
        // scores nothing.
        if (!liveGround.TryGetValue(id, out g) || g == null)
        {
            return;
        }
        int point = pointsPerGroundAttackerKill * ScoreMultiplier;
        // With no shooter the attacker still retires, but no one is credited.
        if (by != null)
        {
            by.McIntercepts.Value = by.McIntercepts.Value + 1;
            by.McScore.Value = by.McScore.Value + point;
        }
        Debug.Log("[MissileCommand] " + g.Kind + " #" + id + " KILLED at " + at.ToString("0") + " by "
            + (by != null ? by.PlayerName.Value : "nobody") + " (+" + point + ")");
        ServerRetireGroundAttacker(id, at, true, true);
    }
}
