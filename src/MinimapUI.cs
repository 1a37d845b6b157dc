/*
 * Draws the local player's minimap and runs only on the owning client. Each frame Update projects
 * world x/z positions into mapArea through WorldToMapPoint, using either one team's half (canyon
 * at the top) or the whole field, depending on game mode. Static decorations (obstacle footprints,
 * street grid, bridges, checkpoint rings, Missile Command cities and silos) are stamped once per
 * layout id and destroyed by clone name when that id changes. Moving objects live in dictionaries
 * keyed by their component and are diffed each frame against each type's Active list through
 * reusable stale-key lists. The guidance layer, name labels and a road-circuit polyline are drawn
 * on top. Update calls the layers in a fixed order, and later layers rely on the dots placed by
 * earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet.Object;

// Minimap of the local player's half of the field (or the whole field in some
// modes): your tank, home flag and buff, teammates, enemy missiles and decoys,
// plus the markers each game mode adds.
public class MinimapUI : NetworkBehaviour
{
    /// <summary>
    /// Child of mapArea that holds every circuit dash; EnsureCircuitLayer creates it on first draw,
    /// and ClearCircuitLines empties and hides it.
    /// </summary>
    RectTransform circuitLayer;
    /// <summary>
    /// Layout id plus team that the circuit was last built for; UpdateCircuitLines clears and
    /// redraws when this differs.
    /// </summary>
    string circuitKey;
    /// <summary>
    /// True once the current key's circuit has been drawn, which stops further polling until the
    /// key changes.
    /// </summary>
    bool circuitDrawn;
    /// <summary>
    /// Unscaled time before which UpdateCircuitLines will not look for a track again, so a missing
    /// map root is polled about once a second rather than every frame.
    /// </summary>
    float nextCircuitCheck;
    /// <summary>
    /// Filled on the first ActiveCircuit call (inactive roots included) and reused on later calls
    /// rather than searched again.
    /// </summary>
    MapRoot[] mapRoots;

    [Header("Panel")]
    public GameObject panel;
    public RectTransform mapArea;   // the square the map is drawn in (sprite child)

    [Header("Markers")]
    public RectTransform playerDot; // your tank; its children show the guidance arrow
    public RectTransform flagDot;   // your home flag
    public RectTransform buffDot;   // your side's buff pickup

    [Header("Decoy Missile Marker")]
    public RectTransform decoyDot;  // enemy decoy missile dot

    [Header("Teammate Markers")]
    public RectTransform teammateDot;  // teammate's tank dot

    [Header("Missile Markers")]
    public RectTransform incomingMissileDot; // dot for enemy incoming missiles

    [Header("Juggernaut Crown Marker")]
    public RectTransform crownDot;  // golden diamond that tracks the current Juggernaut

    public float missileFlashSpeed = 6f;    // how fast the missile dot flashes
    public float missileFlashMinAlpha = 0.15f; // minimum alpha while faded
    public float crownPulseSpeed = 4f;
    public float crownPulseScaleAmount = 0.35f;

    [Header("Blockhouse Markers")]
    public RectTransform blockhouseDotPrefab; // Image dot stamped per Blockhouse_*, Rock_Big_*, temple and castle keep
    [Header("Gauntlet Checkpoint Markers")]
    public RectTransform gauntletRingDot; // Image dot stamped per checkpoint of the active map root
    [Header("Street Lines")]
    public RectTransform streetLinePrefab;

    /// <summary>
    /// World extents of the playfield. Both halves span x 0 to 1000; team 1's half runs from z 0
    /// (canyon edge) to 1000 (back line).
    /// </summary>
    const float XMin = 0f;
    const float XMax = 1000f;
    const float Team1ZCanyon = 0f;
    const float Team1ZBack = 1000f;
    /// <summary>
    /// Team 2's half mirrors team 1 on the far side of a 294 m canyon: z -294 at the canyon edge
    /// down to -1294 at the back line.
    /// </summary>
    const float Team2ZCanyon = -294f;
    const float Team2ZBack = -1294f;
    /// <summary>
    /// The whole field, both halves plus the canyon, covers 2294 m of z.
    /// </summary>
    const float FullZMin = -1294f;
    const float FullZMax = 1000f;

    /// <summary>
    /// The PlayerController on the same GameObject, set in Awake; its Team value decides which half
    /// is shown and how the axes are mirrored.
    /// </summary>
    PlayerController owner;
    /// <summary>
    /// Found lazily by matching team and looked up again on any frame where it is still null.
    /// </summary>
    BonusFlag myFlag;
    BuffPickup myBuff;
    /// <summary>
    /// Built only in whole-field modes and kept as the first child of mapArea, so it is drawn under
    /// every marker; DrawCircuit places the circuit layer directly after it.
    /// </summary>
    RectTransform canyonRect;
    /// <summary>
    /// Player currently marked by the crown diamond, or null. UpdateCrownDot writes it and
    /// UpdateNameLabels reads it to hang a name on the diamond.
    /// </summary>
    PlayerController currentCrownCarrierShown;

    public Color gauntletRingUpcomingColor = new Color(0.35f, 0.4f, 0.45f, 1f);
    public Color gauntletRingActiveColor = new Color(1f, 0.82f, 0.15f, 1f);
    static readonly Color GauntletRingClaimedColor = new Color(0.95f, 0.18f, 0.12f, 0.85f);
    /// <summary>
    /// Dot i stands for checkpoint i of the active map root; both UpdateGauntletRingDots methods
    /// index it that way.
    /// </summary>
    readonly List<RectTransform> gauntletRingDots = new List<RectTransform>();
    /// <summary>
    /// Each pool maps a live object to its dot. GetOrCreateDot adds entries and RemoveDot destroys
    /// them once the object is gone or off the shown area.
    /// </summary>
    readonly Dictionary<Missile, ThreatDot> enemyMissileDots = new Dictionary<Missile, ThreatDot>();
    readonly Dictionary<DecoyMissile, ThreatDot> decoyMissileDots = new Dictionary<DecoyMissile, ThreatDot>();
    readonly Dictionary<PlayerController, ThreatDot> teammateDots = new Dictionary<PlayerController, ThreatDot>();
    readonly Dictionary<IncomingMissile, ThreatDot> incomingWarheadDots = new Dictionary<IncomingMissile, ThreatDot>();
    /// <summary>
    /// Reused key buffers: each update copies a pool's keys here, removes the keys still seen this
    /// frame, then destroys the dots of whatever is left.
    /// </summary>
    readonly List<IncomingMissile> staleWarheadKeys = new List<IncomingMissile>();
    readonly Dictionary<McCarrier, ThreatDot> carrierDots = new Dictionary<McCarrier, ThreatDot>();
    readonly List<McCarrier> staleCarrierKeys = new List<McCarrier>();
    /// <summary>
    /// Circuit tuning. Segment length sets how finely the track is sampled, and any segment whose
    /// midpoint is more than CircuitRaisedAbove over the ground takes the raised colour.
    /// </summary>
    public static float CircuitSegment = 16f; // world m per circuit polyline segment
    public static float CircuitThickness = 3f;
    public static float CircuitRaisedAbove = 3f; // m off the ground = drawn raised
    static readonly Color CircuitGround = new Color(0.74f, 0.76f, 0.8f, 1f);   // street/valley: light grey
    static readonly Color CircuitRaised = new Color(0.42f, 0.86f, 0.98f, 1f);  // bridges/ramps: cyan
    static readonly Color McBomberColor = new Color(1f, 0.66f, 0.12f, 1f);     // plane: orange
    static readonly Color McSatelliteColor = new Color(1f, 0.3f, 0.85f, 1f);   // satellite: magenta
    readonly Dictionary<McSmartBomb, ThreatDot> smartBombDots = new Dictionary<McSmartBomb, ThreatDot>();
    readonly List<McSmartBomb> staleSmartBombKeys = new List<McSmartBomb>();
    static readonly Color CrownGold = new Color(1f, 0.82f, 0.1f, 1f);
    /// <summary>
    /// One text label per other human player, built only while that player has a visible anchor
    /// dot.
    /// </summary>
    readonly Dictionary<PlayerController, TMP_Text> nameLabels = new Dictionary<PlayerController, TMP_Text>();
    readonly List<PlayerController> staleNameKeys = new List<PlayerController>();

    /// <summary>
    /// Cached UI parts of one pooled marker. baseColor is the colour ApplyFlash fades the alpha of;
    /// GetOrCreateDot takes it from the template image unless the caller overwrites it.
    /// </summary>
    class ThreatDot
    {
        public RectTransform rect;
        public Image image;
        public Color baseColor;
    }

    /// <summary>
    /// Draws the circuit at most once per layout-and-team key. Update calls ResetMapDecorations
    /// before this, so decorationsBuiltForLayoutId already holds the current layout.
    /// </summary>
    void UpdateCircuitLines()
    {
        // Every step below reads owner's team and the selected map, so nothing happens until both
        // the owner and the game manager exist.
        if (mapArea == null || owner == null || GameManager.Instance == null) return;

        // Redrawn whenever the map layout or the player's side changes
        string key = decorationsBuiltForLayoutId + "|" + owner.Team.Value;
        // A new key wipes the old dashes and zeroes the retry timer, so the new layout is tried on
        // this same frame.
        if (key != circuitKey) { circuitKey = key; circuitDrawn = false; nextCircuitCheck = 0f; ClearCircuitLines(); }
        if (circuitDrawn || Time.unscaledTime < nextCircuitCheck) return;
        nextCircuitCheck = Time.unscaledTime + 1f; // keep polling until the map root is up

        // Null while no matching active map root exists yet, or in Missile Command; the timer set
        // above spaces out the retries.
        RaceTrack track = ActiveCircuit();
        if (track == null) return;
        DrawCircuit(track);
        circuitDrawn = true;
    }

    /// <summary>
    /// Returns the track of the first cached MapRoot that is active in the hierarchy and whose
    /// mapId equals the selected map, or null when none matches.
    /// </summary>
    RaceTrack ActiveCircuit()
    {
        if (IsMissileCommandMode) return null; // the city field has no road
        if (mapRoots == null) mapRoots = FindObjectsOfType<MapRoot>(true);
        string mapId = GameManager.Instance.SelectedMap.Value;
        foreach (MapRoot root in mapRoots)
            if (root != null && root.mapId == mapId && root.gameObject.activeInHierarchy)
                return RaceCircuits.ActiveTrack(root);
        return null;
    }

    /// <summary>
    /// Creates the layer once, with stretched anchors and zero offsets so it covers mapArea exactly
    /// and its mask clips to the square.
    /// </summary>
    void EnsureCircuitLayer()
    {
        if (circuitLayer != null) return;
        // RectMask2D clips the polyline to the map square
        GameObject go = new GameObject("CircuitLayer",
            typeof(RectTransform), typeof(RectMask2D));
        circuitLayer = go.transform as RectTransform;
        circuitLayer.SetParent(mapArea, false);
        circuitLayer.anchorMin = Vector2.zero;
        circuitLayer.anchorMax = Vector2.one;
        circuitLayer.pivot = new Vector2(0.5f, 0.5f);
        circuitLayer.offsetMin = circuitLayer.offsetMax = Vector2.zero;
    }

    // The circuit layer sits just above the canyon rect, under the other markers;
    // segments well off the ground are drawn in the raised colour.
    void DrawCircuit(RaceTrack track)
    {
        // The layer goes right after the canyon rect when that rect is a child of mapArea,
        // otherwise at index 0, so circuit lines always sit under the markers.
        EnsureCircuitLayer();
        circuitLayer.SetSiblingIndex(canyonRect != null && canyonRect.parent == mapArea
            ? canyonRect.GetSiblingIndex() + 1 : 0);
        circuitLayer.gameObject.SetActive(true);

        // At least 8 segments. A 2000 m track gives ceil(2000 / 16) = 125 segments of 16 m; a 100
        // m track gives ceil(6.25) = 7, raised to 8 segments of 12.5 m.
        int count = Mathf.Max(8, Mathf.CeilToInt(track.Length / CircuitSegment));
        float seg = track.Length / count;
        for (int s = 0; s < count; s++)
        {
            float d0 = s * seg, d1 = (s + 1) * seg;
            // Both ends are sampled by distance along the track, so each dash follows the track's
            // own spacing rather than straight jumps between waypoints.
            Vector3 a = track.Sample(d0).Position, b = track.Sample(d1).Position;
            // The clip works on world z before projection, because WorldToMapPoint clamps
            // out-of-range points to the map edge and would otherwise draw false lines along the
            // border.
            if (!ClipToShownZ(ref a, ref b)) continue; // wholly outside the shown part of the field
            // Sample index nearest the segment midpoint. With d0 = 32, d1 = 48 and a Spacing of 4
            // it is 40 / 4 = 10.
            int midIdx = Mathf.RoundToInt((d0 + d1) * 0.5f / track.Spacing);
            bool raised = track.HeightAboveGround(midIdx) > CircuitRaisedAbove;
            RectTransform dash = NewRect("Circuit", raised ? CircuitRaised : CircuitGround,
                Vector2.zero, circuitLayer);
            // A left pivot makes the anchored position the start of the dash, which is what
            // DrawLine expects.
            dash.pivot = new Vector2(0f, 0.5f);
            // A trim of -0.5 lengthens each dash by half a map unit at both ends, so neighbouring
            // dashes overlap and leave no gaps at the joints.
            DrawLine(dash, WorldToMapPoint(a.x, a.z), WorldToMapPoint(b.x, b.z),
                CircuitThickness, raised ? CircuitRaised : CircuitGround, -0.5f);
        }
    }

    // Cuts a segment back to the z-range the map shows (the whole field or this
    // team's half); false when none of it is shown.
    bool ClipToShownZ(ref Vector3 a, ref Vector3 b)
    {
        // lo and hi are the z range the map shows: the whole field, or this team's half from
        // canyon edge to back line.
        float lo, hi;
        if (UsesWholeMapCoordinates) { lo = FullZMin; hi = FullZMax; }
        else if (owner.Team.Value == 1) { lo = Team1ZCanyon; hi = Team1ZBack; }
        else { lo = Team2ZBack; hi = Team2ZCanyon; }
        // Both ends outside on the same side means no part is shown. This test also makes every
        // later division safe: reaching a clip branch requires one end inside, or ends on opposite
        // sides, so orig1.z never equals orig0.z there.
        if ((a.z < lo && b.z < lo) || (a.z > hi && b.z > hi)) return false;
        // The originals are kept so the second end is interpolated along the unclipped segment
        // rather than the one whose first end has just moved.
        Vector3 orig0 = a, orig1 = b;
        // Example: lo = 0, a.z = -100, b.z = 100 gives t = (0 + 100) / 200 = 0.5, moving a to the
        // midpoint at z = 0.
        if (orig0.z < lo) { a = Vector3.Lerp(orig0, orig1, (lo - orig0.z) / (orig1.z - orig0.z)); }
        else if (orig0.z > hi) { a = Vector3.Lerp(orig0, orig1, (hi - orig0.z) / (orig1.z - orig0.z)); }
        if (orig1.z < lo) { b = Vector3.Lerp(orig0, orig1, (lo - orig0.z) / (orig1.z - orig0.z)); }
        else if (orig1.z > hi) { b = Vector3.Lerp(orig0, orig1, (hi - orig0.z) / (orig1.z - orig0.z)); }
        // A segment that only touches the boundary collapses to a point after clipping and counts
        // as not shown.
        return (b - a).sqrMagnitude > 0.0001f;
    }

    /// <summary>
    /// Hides the layer as well, because Destroy only takes effect at the end of the frame; children
    /// are first copied to a list, so the loop does not walk the transform while destroying its
    /// children.
    /// </summary>
    void ClearCircuitLines()
    {
        if (circuitLayer == null) return;
        var kids = new List<GameObject>();
        foreach (Transform c in circuitLayer) kids.Add(c.gameObject);
        foreach (GameObject c in kids) Destroy(c);
        circuitLayer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only Juggernaut and Battle Royale. Gauntlet and Missile Command also use the whole map
    /// through UsesWholeMapCoordinates, but they are left out of the obstacle half-filter and of
    /// the bridge lines.
    /// </summary>
    bool IsFullPlayfieldMode
    {
        get { return GameManager.Instance != null &&
                    (GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut ||
                     GameManager.Instance.Mode.Value == GameManager.GameMode.BattleRoyale); }
    }
    /// <summary>
    /// Which modes count as gauntlet modes is decided by GameManager.ModeUsesGauntletRings.
    /// </summary>
    bool IsGauntletMode => GameManager.Instance != null &&
        GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value);

    bool IsMissileCommandMode => GameManager.Instance != null &&
        GameManager.Instance.Mode.Value == GameManager.GameMode.MissileCommand;

    // Modes whose minimap shows the whole field rather than one team's half
    bool UsesWholeMapCoordinates =>
        IsFullPlayfieldMode || IsGauntletMode || IsMissileCommandMode;

    /// <summary>
    /// Caches owner, which almost every method dereferences.
    /// </summary>
    void Awake()
    {
        owner = GetComponent<PlayerController>();
    }

    /// <summary>
    /// Runs every frame on the owning client only. Decorations are rebuilt first, then the moving
    /// dots are placed, and last the guidance, labels and mode-specific dots are drawn on top of
    /// them.
    /// </summary>
    void Update()
    {
        // FishNet's IsOwner limits the minimap to the local player's own object; other players'
        // copies of this component do nothing.
        if (!IsOwner) return;
        if (panel == null) return;

        // The panel is hidden while the host is waiting to start or a race is running, and nothing
        // else is updated meanwhile.
        bool visible = !NetworkBootstrap.IsHostWaitingForStart && !RaceDirector.Active;
        if (panel.activeSelf != visible) panel.SetActive(visible);
        if (!visible) return;

        bool gauntlet = IsGauntletMode;
        bool missileCommand = IsMissileCommandMode;
        // Layout id is the map id plus a mode-class suffix. With no GameManager, null plus "_half"
        // concatenates to "_half" in C#.
        string layoutId = (GameManager.Instance != null ? GameManager.Instance.SelectedMap.Value : null)
            + (missileCommand ? "_mc" : gauntlet ? "_gauntlet" : IsFullPlayfieldMode ? "_full" : "_half");
        // A change of map or mode class destroys every stamped decoration and clears the built
        // flags, so the builders below run again.
        if (decorationsBuiltForLayoutId != layoutId) ResetMapDecorations(layoutId);

        // Obstacle dots are stamped in every mode except gauntlet and Missile Command.
        if (!gauntlet && !missileCommand && !builtBlockhouseDots) BuildBlockhouseDots();
        // The host's checkpoint count may arrive after the ring dots were stamped
        if (gauntlet && builtGauntletRingDots && GameManager.Instance != null &&
            GameManager.Instance.GauntletCheckpointCount > 0 &&
            GameManager.Instance.GauntletCheckpointCount != gauntletRingDotsBuiltForCount)
            ResetMapDecorations(layoutId);
        if (gauntlet && !builtGauntletRingDots) BuildGauntletRingDots();
        if (missileCommand && !builtMissileCommandDots) BuildMissileCommandDots();
        // Each builder sets its own flag at entry, so it runs once per layout even when it finds
        // nothing to draw.
        if (!builtStreetLines) BuildStreetLines();
        if (!builtBridgeLines) BuildBridgeLines();
        // The flag search runs again every frame until a flag of this team is found.
        if (myFlag == null) FindMyFlag();

        bool spectating = owner.IsSpectating.Value;
        if (playerDot != null)
        {
            // Toggled only on a mismatch, so SetActive is not called every frame.
            if (playerDot.gameObject.activeSelf == spectating) playerDot.gameObject.SetActive(!spectating);
            if (!spectating) PlaceDot(playerDot, owner.transform.position);
        }
        if (flagDot != null)
        {
            bool hasFlag = myFlag != null;
            // The flag and buff dots follow whether their object was found.
            flagDot.gameObject.SetActive(hasFlag);
            if (hasFlag) PlaceDot(flagDot, myFlag.transform.position);
        }
        if (buffDot != null)
        {
            if (myBuff == null) FindMyBuff();
            bool hasBuff = myBuff != null;
            buffDot.gameObject.SetActive(hasBuff);
            if (hasBuff) PlaceDot(buffDot, myBuff.transform.position);
        }

        // UpdateThreatDots must run before UpdateGuidance, which overrides the colour and scale of
        // missile dots that are aimed at the player.
        UpdateCanyonRect();
        UpdateCircuitLines();
        UpdateTeammateDots();
        UpdateThreatDots();
        UpdateTrackDecoyDots();
        UpdateCrownDot();
        UpdateNameLabels();
        UpdateGuidance();
        // Missile Command returns right after its dots; every other mode falls through to
        // ClearWarheadDots, which empties the Missile Command pools after that mode ends.
        if (gauntlet) UpdateGauntletRingDots();
        if (missileCommand)
        {
            UpdateMissileCommandDots();
            return;
        }
        ClearWarheadDots();
    }

    // Whole-field maps shade the canyon between the two halves
    void UpdateCanyonRect()
    {
        // Half-field maps do not show the canyon, so the shading is only hidden there and is kept
        // for later use.
        if (!UsesWholeMapCoordinates)
        {
            if (canyonRect != null) canyonRect.gameObject.SetActive(false);
            return;
        }
        // Built once, centre-anchored like every marker, so its position is in the same map-centre
        // coordinates that WorldToMapPoint returns.
        if (canyonRect == null)
        {
            GameObject go = new GameObject("CanyonGapRect", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(mapArea, false);
            // First sibling, so the shading is drawn under every other child of mapArea.
            go.transform.SetAsFirstSibling();
            canyonRect = go.GetComponent<RectTransform>();
            canyonRect.anchorMin = canyonRect.anchorMax = canyonRect.pivot = new Vector2(0.5f, 0.5f);
            Image img = go.GetComponent<Image>();
            img.color = new Color(0.12f, 0.2f, 0.3f, 0.85f);
            img.raycastTarget = false;
        }
        canyonRect.gameObject.SetActive(true);
        // The opposite corners of the canyon: x 0 at team 1's canyon edge and x 1000 at team 2's
        // canyon edge.
        Vector2 a = WorldToMapPoint(XMin, Team1ZCanyon);
        Vector2 b = WorldToMapPoint(XMax, Team2ZCanyon);
        // The rect is centred between the corners and sized by their absolute spans, so mirrored
        // axes still give a positive size.
        canyonRect.anchoredPosition = (a + b) * 0.5f;
        // Example, on a 200×200 map seen by team 2: z 0 maps to about +12.8 and z -294 to about
        // -12.8, giving a strip 200 wide and 25.6 tall.
        canyonRect.sizeDelta = new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(a.y - b.y));
    }

    // Removes every stamped marker so the new layout rebuilds them
    void ResetMapDecorations(string newLayoutId)
    {
        // The new id is stored first, so the next frame's comparison in Update matches and the
        // reset does not repeat.
        decorationsBuiltForLayoutId = newLayoutId;
        builtBlockhouseDots = false;
        builtStreetLines = false;
        builtBridgeLines = false;
        builtGauntletRingDots = false;
        gauntletRingDotsBuiltForCount = -1; // host may still be writing the count for this round
        // The lists drop their references here; the objects themselves are destroyed below by
        // name.
        gauntletRingDots.Clear();
        builtMissileCommandDots = false;
        mcCityDots.Clear();
        if (mapArea == null) return;
        // Instantiate names a copy after its template with "(Clone)" appended. Matching these
        // names catches obstacle footprints and Missile Command cities and silos (all from
        // blockhouseDotPrefab), street and bridge lines, and ring dots; objects from other
        // templates are left alone.
        string blockhouseCloneName = blockhouseDotPrefab != null ? blockhouseDotPrefab.name + "(Clone)" : null;
        string streetCloneName = streetLinePrefab != null ? streetLinePrefab.name + "(Clone)" : null;
        string gauntletCloneName = gauntletRingDot != null ? gauntletRingDot.name + "(Clone)" : null;
        List<GameObject> stale = new List<GameObject>();
        // mapArea is walked in full and matches are collected, then destroyed after the walk.
        foreach (Transform child in mapArea)
        {
            if ((blockhouseCloneName != null && child.name == blockhouseCloneName) ||
                (streetCloneName != null && child.name == streetCloneName) ||
                (gauntletCloneName != null && child.name == gauntletCloneName))
                stale.Add(child.gameObject);
        }
        foreach (GameObject go in stale) Destroy(go);
    }
    /// <summary>
    /// Each flag means "attempted for the current layout id", not "something was drawn".
    /// </summary>
    bool builtBlockhouseDots, builtStreetLines, builtBridgeLines, builtGauntletRingDots;
    /// <summary>
    /// -1 means no checkpoint count has been recorded yet; the count check in Update only compares
    /// once the ring dots have been built.
    /// </summary>
    int gauntletRingDotsBuiltForCount = -1;
    string decorationsBuiltForLayoutId;

    bool builtMissileCommandDots;

    // Missile Command cities and silos; retried until the host has built its board.
    void BuildMissileCommandDots()
    {
        // Set before the checks below, so a missing prefab or map area is not retried; only the
        // not-ready branch clears it again.
        builtMissileCommandDots = true;
        mcCityDots.Clear();
        if (blockhouseDotPrefab == null || mapArea == null) return;

        MissileCommandDirector director = MissileCommandDirector.Instance;
        // A board seed of 0 is taken to mean the host has not built the board yet.
        if (director == null || director.BoardSeed.Value == 0)
        {
            builtMissileCommandDots = false; // host hasn't built its board yet; retry next frame
            return;
        }

        // City dots are kept in metro index order, so UpdateMissileCommandDots can tint dot i from
        // metro i's buildings.
        for (int i = 0; i < director.metroCount; i++)
        {
            RectTransform dot = Instantiate(blockhouseDotPrefab, mapArea);
            dot.gameObject.SetActive(true);
            dot.localScale = blockhouseDotPrefab.localScale * 1.9f; // cities read bigger than plain blockhouses
            PlaceDot(dot, director.MetroCenter(i));
            mcCityDots.Add(dot);
        }
        // Silo dots are not tracked: their colour is set once here and they are only removed when
        // the layout changes.
        for (int i = 0; i < director.SiloCount.Value; i++)
        {
            RectTransform dot = Instantiate(blockhouseDotPrefab, mapArea);
            dot.gameObject.SetActive(true);
            dot.localScale = blockhouseDotPrefab.localScale * 1.3f;
            PlaceDot(dot, director.SiloPosition(i));
            Image img = dot.GetComponent<Image>();
            if (img != null) img.color = McSiloColor;
        }
    }

    // Outside Missile Command: drop every pooled warhead, carrier, smart bomb,
    // ground attacker and ammo crate dot.
    void ClearWarheadDots()
    {
        // Keys are copied first because RemoveDot removes entries, and changing a Dictionary while
        // iterating over it throws.
        staleWarheadKeys.Clear();
        foreach (IncomingMissile m in incomingWarheadDots.Keys) staleWarheadKeys.Add(m);
        foreach (IncomingMissile m in staleWarheadKeys) RemoveDot(incomingWarheadDots, m);
        staleCarrierKeys.Clear();
        foreach (McCarrier c in carrierDots.Keys) staleCarrierKeys.Add(c);
        foreach (McCarrier c in staleCarrierKeys) RemoveDot(carrierDots, c);
        staleSmartBombKeys.Clear();
        foreach (McSmartBomb b in smartBombDots.Keys) staleSmartBombKeys.Add(b);
        foreach (McSmartBomb b in staleSmartBombKeys) RemoveDot(smartBombDots, b);
        staleGroundKeys.Clear();
        foreach (McGroundAttacker g in groundAttackerDots.Keys) staleGroundKeys.Add(g);
        foreach (McGroundAttacker g in staleGroundKeys) RemoveDot(groundAttackerDots, g);
        staleCrateKeys.Clear();
        foreach (McAmmoCrate a in crateDots.Keys) staleCrateKeys.Add(a);
        foreach (McAmmoCrate a in staleCrateKeys) RemoveDot(crateDots, a);
    }

    // Cities dim as their buildings fall; warheads grow as they close in;
    // carriers, smart bombs, ground attackers and crates each get their own look.
    void UpdateMissileCommandDots()
    {
        MissileCommandDirector director = MissileCommandDirector.Instance;
        if (director == null) return;

        // Bounded by both counts, so a metro count that differs from the number of stamped dots
        // cannot go out of range.
        for (int i = 0; i < mcCityDots.Count && i < director.metroCount; i++)
        {
            RectTransform city = mcCityDots[i];
            if (city == null) continue;
            Image img = city.GetComponent<Image>();
            if (img == null) continue;
            // Fraction of a metro's buildings still standing; with 3 of 5 standing it is 0.6, i.e.
            // 60 % of the way from the lost colour to the full colour. A non-positive per-metro
            // count shows the lost colour.
            float alive = director.buildingsPerMetro <= 0 ? 0f
                : (float)director.BuildingsAliveIn(i) / director.buildingsPerMetro;
            img.color = Color.Lerp(McCityLostColor, McCityFullColor, alive);
        }

        // The diff pattern: mark every known key stale, unmark those seen this frame, then destroy
        // the dots still marked. Objects outside the shown area also stay marked, so their dots
        // are destroyed rather than hidden.
        staleWarheadKeys.Clear();
        foreach (IncomingMissile m in incomingWarheadDots.Keys) staleWarheadKeys.Add(m);
        foreach (IncomingMissile m in IncomingMissile.Active)
        {
            if (m == null || !ShouldShowOnMinimap(m.transform.position)) continue;
            staleWarheadKeys.Remove(m);
            ThreatDot dot = GetOrCreateDot(incomingWarheadDots, m, incomingMissileDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, m.transform.position);
            dot.baseColor = McWarheadColor;
            // Mathf.Lerp clamps, so the warhead dot grows from 0.85 to 1.9 times the template
            // scale; at Progress 0.5 it is 1.375.
            dot.rect.localScale = incomingMissileDot.localScale * Mathf.Lerp(0.85f, 1.9f, m.Progress);
            ApplyFlash(dot);
        }
        foreach (IncomingMissile m in staleWarheadKeys) RemoveDot(incomingWarheadDots, m);

        staleCarrierKeys.Clear();
        foreach (McCarrier c in carrierDots.Keys) staleCarrierKeys.Add(c);
        foreach (McCarrier c in McCarrier.Active)
        {
            if (c == null) continue;
            Vector3 pos = c.transform.position;
            if (!ShouldShowOnMinimap(pos)) continue;
            staleCarrierKeys.Remove(c);
            ThreatDot dot = GetOrCreateDot(carrierDots, c, incomingMissileDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, pos);
            // Bombers are drawn orange and every other carrier kind magenta.
            dot.baseColor = c.CarrierKind == McCarrier.Kind.Bomber ? McBomberColor : McSatelliteColor;
            // Stretched along its flight path
            Vector3 vel = c.Velocity;
            // The heading is measured in map space by projecting the position plus its velocity,
            // because the team and defender mirroring can flip either axis.
            Vector2 here = WorldToMapPoint(pos.x, pos.z);
            // No rotation is set when the projected heading is nearly zero, for example when the
            // carrier is hovering or clamped at the map edge; the previous rotation is kept.
            Vector2 heading = WorldToMapPoint(pos.x + vel.x, pos.z + vel.z) - here;
            if (heading.sqrMagnitude > 1e-6f)
                dot.rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(heading.y, heading.x) * Mathf.Rad2Deg);
            Vector3 baseScale = incomingMissileDot.localScale;
            // Stretched 3.2 times along local x, which the rotation above aligns with the flight
            // path.
            dot.rect.localScale = new Vector3(baseScale.x * 3.2f, baseScale.y * 1.3f, 1f);
            ApplyFlash(dot);
        }
        foreach (McCarrier c in staleCarrierKeys) RemoveDot(carrierDots, c);

        staleSmartBombKeys.Clear();
        foreach (McSmartBomb b in smartBombDots.Keys) staleSmartBombKeys.Add(b);
        foreach (McSmartBomb b in McSmartBomb.Active)
        {
            if (b == null) continue;
            Vector3 pos = b.transform.position;
            if (!ShouldShowOnMinimap(pos)) continue;
            staleSmartBombKeys.Remove(b);
            ThreatDot dot = GetOrCreateDot(smartBombDots, b, incomingMissileDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, pos);
            // Cycling rainbow diamond with a white strobe
            Color c = Color.HSVToRGB(Time.time * 1.6f % 1f, 1f, 1f);
            // The sine runs at 6 Hz, and while it is above 0.6 the colour is pushed 80 % toward
            // white, giving short strobe flashes.
            if (Mathf.Sin(Time.time * Mathf.PI * 2f * 6f) > 0.6f) c = Color.Lerp(c, Color.white, 0.8f);
            dot.baseColor = c;
            dot.rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            // The scale pulses between 1.8 and 3.0 times the template at 1.5 Hz.
            float pulse = 2.4f + 0.6f * Mathf.Sin(Time.time * Mathf.PI * 2f * 1.5f);
            dot.rect.localScale = incomingMissileDot.localScale * pulse;
            // The image colour is set directly and ApplyFlash is not called, so smart bombs do not
            // fade like the other threats.
            if (dot.image != null) dot.image.color = c;
        }
        foreach (McSmartBomb b in staleSmartBombKeys) RemoveDot(smartBombDots, b);

        staleGroundKeys.Clear();
        foreach (McGroundAttacker g in groundAttackerDots.Keys) staleGroundKeys.Add(g);
        foreach (McGroundAttacker g in McGroundAttacker.Active)
        {
            if (g == null) continue;
            Vector3 pos = g.transform.position;
            if (!ShouldShowOnMinimap(pos)) continue;
            staleGroundKeys.Remove(g);
            ThreatDot dot = GetOrCreateDot(groundAttackerDots, g, incomingMissileDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, pos);
            dot.baseColor = GroundAttackerColor(g.Kind);
            dot.rect.localRotation = Quaternion.identity;
            // Brutes are drawn larger than the other variants.
            dot.rect.localScale = incomingMissileDot.localScale * (g.Kind == McGroundAttacker.Variant.Brute ? 2.2f : 1.5f);
            ApplyFlash(dot);
        }
        foreach (McGroundAttacker g in staleGroundKeys) RemoveDot(groundAttackerDots, g);

        staleCrateKeys.Clear();
        foreach (McAmmoCrate a in crateDots.Keys) staleCrateKeys.Add(a);
        foreach (McAmmoCrate a in McAmmoCrate.Active)
        {
            if (a == null) continue;
            // Crates are placed and filtered by their landing point rather than their current
            // position.
            Vector3 landing = a.Landing;
            if (!ShouldShowOnMinimap(landing)) continue;
            staleCrateKeys.Remove(a);
            ThreatDot dot = GetOrCreateDot(crateDots, a, incomingMissileDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, landing);
            dot.baseColor = McAmmoCrateColor;
            dot.rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            dot.rect.localScale = incomingMissileDot.localScale * 1.8f;
            ApplyFlash(dot);
        }
        foreach (McAmmoCrate a in staleCrateKeys) RemoveDot(crateDots, a);
    }

    /// <summary>
    /// Brutes and runners get their own colours; any other variant falls back to the crawler
    /// colour.
    /// </summary>
    public static Color GroundAttackerColor(McGroundAttacker.Variant kind)
    {
        switch (kind)
        {
            case McGroundAttacker.Variant.Brute: return McBruteColor;
            case McGroundAttacker.Variant.Runner: return McRunnerColor;
        }
        return McCrawlerColor;
    }

    /// <summary>
    /// Pools for Missile Command ground attackers and ammo crates, with their stale-key buffers.
    /// </summary>
    readonly Dictionary<McAmmoCrate, ThreatDot> crateDots = new Dictionary<McAmmoCrate, ThreatDot>();
    readonly List<McAmmoCrate> staleCrateKeys = new List<McAmmoCrate>();
    readonly Dictionary<McGroundAttacker, ThreatDot> groundAttackerDots = new Dictionary<McGroundAttacker, ThreatDot>();
    readonly List<McGroundAttacker> staleGroundKeys = new List<McGroundAttacker>();
    /// <summary>
    /// Stale-key buffers for the enemy missile, decoy and teammate pools.
    /// </summary>
    readonly List<Missile> staleMissileKeys = new List<Missile>();
    readonly List<DecoyMissile> staleDecoyKeys = new List<DecoyMissile>();
    readonly List<PlayerController> staleTeammateKeys = new List<PlayerController>();

    public static readonly Color McAmmoCrateColor = new Color(1f, 0.95f, 0.3f);
    public static readonly Color McCrawlerColor = new Color(0.35f, 1f, 0.35f);
    public static readonly Color McRunnerColor = new Color(0.35f, 0.9f, 1f);
    public static readonly Color McBruteColor = new Color(1f, 0.15f, 0.15f);
    static readonly Color McCityFullColor = new Color(0.85f, 0.9f, 1f, 1f);
    static readonly Color McCityLostColor = new Color(0.25f, 0.25f, 0.28f, 0.75f);
    static readonly Color McWarheadColor = new Color(1f, 0.55f, 0.1f, 1f);
    static readonly Color McSiloColor = new Color(0.9f, 0.25f, 0.18f, 1f);
    /// <summary>
    /// City dots in metro index order, cleared by ResetMapDecorations and by
    /// BuildMissileCommandDots.
    /// </summary>
    readonly List<RectTransform> mcCityDots = new List<RectTransform>();
    /// <summary>
    /// A list rather than a dictionary because track decoys are handed out by position each frame;
    /// entries are reused and hidden, not destroyed.
    /// </summary>
    readonly List<ThreatDot> trackDecoyDots = new List<ThreatDot>();

    // Tint of the track decoy dots
    public static readonly Color TrackDecoyColor = new Color(1f, 0.55f, 0.1f);

    /// <summary>
    /// Collected during one BuildBlockhouseDots pass and cleared at its start.
    /// </summary>
    readonly List<(GameObject go, Bounds bounds)> boulders = new List<(GameObject go, Bounds bounds)>();
    /// <summary>
    /// One merged footprint per temple, keyed by the parent transform of its parts.
    /// </summary>
    readonly Dictionary<Transform, Bounds> temples = new Dictionary<Transform, Bounds>();
    /// <summary>
    /// Cap on boulder dots for each side of the canyon split.
    /// </summary>
    public static int MinimapBouldersPerSide = 10;

    void BuildBlockhouseDots()
    {
        // Set first, so the scan runs once per layout id; obstacles that appear later are not
        // picked up until the layout id changes.
        builtBlockhouseDots = true;
        if (blockhouseDotPrefab == null || mapArea == null) return;

        // Blockhouses and castle keeps get a plain dot. Boulders are sorted by
        // size and only the largest few per half are drawn; temple parts are
        // merged into one footprint per temple and drawn after the boulders.
        boulders.Clear();
        temples.Clear();
        // Midpoint of the canyon: (0 + -294) / 2 = -147. Objects with a larger z count as team 1's
        // side.
        float splitZ = -147f;
        // NameToLayer returns -1 for an unknown layer name; no GameObject has layer -1, so
        // boulders and temple parts would then never match.
        int obstacleLayer = LayerMask.NameToLayer("Obstacle");
        // FindObjectsOfType without the includeInactive argument returns only active objects.
        foreach (GameObject go in FindObjectsOfType<GameObject>())
        {
            string parentName = go.transform.parent != null ? go.transform.parent.name : "";
            // Boulders must be on the obstacle layer, have the Rock_Big name prefix, and sit
            // directly under one of the two team obstacle parents.
            bool isBoulder = go.layer == obstacleLayer && go.name.StartsWith("Rock_Big") &&
                (parentName == "Obstacles_Team1" || parentName == "Obstacles_Team2");
            bool isBlockhouse = go.name.StartsWith("Blockhouse_");
            bool isTemple = go.layer == obstacleLayer &&
                (go.name.StartsWith("Column_") || go.name == "BackWall" || go.name == "Lintel" || go.name == "Plinth");
            bool isCastleKeep = go.name == "Castle_Keep";
            if (isBoulder || isBlockhouse || isTemple || isCastleKeep)
            {
                // Half-field modes show only this team's half
                if (!IsFullPlayfieldMode)
                {
                    // This filter only applies outside full-playfield modes. Update never calls
                    // this method in gauntlet or Missile Command, so the remaining modes are
                    // exactly the half-field ones.
                    bool onTeam1Half = go.transform.position.z > splitZ;
                    // Compares two booleans: team 1 keeps objects with z above -147 and team 2
                    // keeps the rest.
                    if ((owner.Team.Value == 1) != onTeam1Half) continue;
                }
                // Boulders are only collected here and drawn after sorting, so the cap keeps the
                // largest ones.
                if (isBoulder) boulders.Add((go, FootprintOf(go)));
                else if (isTemple)
                {
                    // Temple parts are grouped by their direct parent, which is treated as the
                    // whole temple.
                    Transform root = go.transform.parent;
                    Bounds part = FootprintOf(go);
                    // Parts with no renderer have a zero-size footprint and would only drag the
                    // merged box toward their position, so they are skipped.
                    if (part.size == Vector3.zero) continue;
                    // Bounds is a struct, so the merged copy must be written back into the
                    // dictionary after Encapsulate.
                    if (temples.TryGetValue(root, out Bounds whole))
                    { whole.Encapsulate(part); temples[root] = whole; }
                    else temples[root] = part;
                }
                else
                {
                    RectTransform marker = Instantiate(blockhouseDotPrefab, mapArea);
                    marker.gameObject.SetActive(true);
                    PlaceDot(marker, go.transform.position);
                }
            }
        }
        // Sorted largest first by the bigger of the x and z extents.
        boulders.Sort((a, b) => FootprintSize(b.bounds).CompareTo(FootprintSize(a.bounds)));
        int placedNear = 0, placedFar = 0;
        foreach (var b in boulders)
        {
            // In half-field modes only one side's boulders were collected, so only one counter
            // fills; with a cap of 10 a full-field map shows at most 20 boulders.
            bool near = b.go.transform.position.z > splitZ;
            if (near ? placedNear >= MinimapBouldersPerSide : placedFar >= MinimapBouldersPerSide) continue;
            if (near) placedNear++; else placedFar++;
            // AddFootprintDot stretches a dot to the bounds; a zero-size box keeps the prefab's
            // own dot size.
            AddFootprintDot(b.bounds.size == Vector3.zero
                ? new Bounds(b.go.transform.position, Vector3.zero) : b.bounds, 1f);
        }
        // Temples are stamped after the boulders, so they sit above them in sibling order, and
        // they are drawn at 80 % of the prefab's alpha.
        foreach (Bounds temple in temples.Values)
            AddFootprintDot(temple, 0.8f);
    }

    /// <summary>
    /// Used as the sort key for boulders.
    /// </summary>
    static float FootprintSize(Bounds b) => Mathf.Max(b.size.x, b.size.z);

    // Bounds of every renderer under the object; a zero-size box at its
    // position when it has none.
    static Bounds FootprintOf(GameObject go)
    {
        // The first renderer seeds the box, because encapsulating into a default Bounds would also
        // pull in the world origin.
        Bounds bounds = default;
        bool any = false;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
        {
            if (!any) { bounds = r.bounds; any = true; }
            else bounds.Encapsulate(r.bounds);
        }
        // An object with no renderer yields a zero-size box at its own position.
        return any ? bounds : new Bounds(go.transform.position, Vector3.zero);
    }

    // One dot stretched to the footprint's x/z span on the map, never smaller
    // than the prefab dot; alpha dims it.
    void AddFootprintDot(Bounds world, float alpha)
    {
        // The dot is sized on the map, so it needs the map's points per world metre on each axis.
        RectTransform dot = Instantiate(blockhouseDotPrefab, mapArea);
        dot.gameObject.SetActive(true);
        Vector3 c = world.center;
        Vector2 centerPt = WorldToMapPoint(c.x, c.z);
        // The x mapping is linear, so measuring over 100 m around x = 500 gives the same scale
        // anywhere: on a 200-wide map it is 200 / 1000 = 0.2 points per metre.
        float refX = 500f;
        float ptsPerWorldX = Mathf.Abs(WorldToMapPoint(refX + 50f, c.z).x - WorldToMapPoint(refX - 50f, c.z).x) / 100f;
        // The z scale is sampled 20 m either way and the larger is kept, because InverseLerp
        // clamps at the edge of the shown range and one side can read zero near a boundary.
        float ptsPerWorldZ = Mathf.Max(Mathf.Abs(WorldToMapPoint(c.x, c.z + 20f).y - centerPt.y),
            Mathf.Abs(WorldToMapPoint(c.x, c.z - 20f).y - centerPt.y)) / 20f;
        Vector2 size = dot.sizeDelta;
        // Never smaller than the prefab. Example: a 30 m boulder at 0.2 points per metre is 6
        // points wide, so an 8-point prefab dot stays 8.
        dot.sizeDelta = new Vector2(Mathf.Max(size.x, world.size.x * ptsPerWorldX),
            Mathf.Max(size.y, world.size.z * ptsPerWorldZ));
        PlaceDot(dot, world.center);
        Image img = dot.GetComponent<Image>();
        // Alpha scales the prefab's own tint rather than replacing it.
        if (img != null) { Color tint = img.color; tint.a *= alpha; img.color = tint; }
    }

    // One dot per checkpoint of the active map root; retried until a root is found
    void BuildGauntletRingDots()
    {
        // Dots already stamped are destroyed by ResetMapDecorations; this only drops the
        // references.
        gauntletRingDots.Clear();
        if (gauntletRingDot == null || mapArea == null) return;
        // The count is recorded even when it is 0, so Update can tell later that the host's count
        // has arrived and rebuild with it.
        int count = GameManager.Instance != null ? GameManager.Instance.GauntletCheckpointCount : 0;
        gauntletRingDotsBuiltForCount = count;
        // Cleared first, so the flag is only true when an active root with checkpoints is found;
        // otherwise Update calls this again next frame.
        builtGauntletRingDots = false; // retried until the map root is found
        // Uses activeSelf rather than activeInHierarchy. The first matching root is used and the
        // method returns after it.
        foreach (MapRoot root in FindObjectsOfType<MapRoot>(true))
        {
            if (!root.gameObject.activeSelf || root.gauntletCheckpoints == null) continue;
            builtGauntletRingDots = true;
            // Without a count from the host, every checkpoint of the root is shown
            int placeCount = count > 0 ? Mathf.Min(count, root.gauntletCheckpoints.Length) : root.gauntletCheckpoints.Length;
            // Example: a count of 5 on a root with 8 checkpoints places 5 dots; a count of 0
            // places all 8.
            for (int i = 0; i < placeCount; i++)
            {
                Transform ring = root.gauntletCheckpoints[i];
                if (ring == null) continue;
                RectTransform dot = Instantiate(gauntletRingDot, mapArea);
                dot.gameObject.SetActive(true);
                PlaceDot(dot, ring.position);
                gauntletRingDots.Add(dot);
            }
            return;
        }
    }

    // The next checkpoint of the featured player (or you) pulses in the active colour;
    // Gauntlet Battle instead highlights the nearest unclaimed ring
    void UpdateGauntletRingDots()
    {
        // Nothing to update until BuildGauntletRingDots has found a root.
        if (gauntletRingDots.Count == 0) return;
        // Shares the crown's pulse settings; with the defaults the scale swings between 0.65 and
        // 1.35.
        float pulse = 1f + Mathf.Sin(Time.time * crownPulseSpeed) * crownPulseScaleAmount;
        if (GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.GauntletBattle)
        { UpdateGauntletBattleRingDots(pulse); return; }

        // Follows the featured player when there is one, else the local player. An index outside
        // the list leaves every dot in the upcoming colour.
        int nextIndex = (FeaturedPlayer() ?? owner).GauntletCheckpointIndex.Value;
        for (int i = 0; i < gauntletRingDots.Count; i++)
        {
            RectTransform dot = gauntletRingDots[i];
            if (dot == null) continue;
            // Example: index 2 makes the third dot gold and pulsing, and all other dots grey at
            // normal size.
            bool isActive = i == nextIndex;
            Image img = dot.GetComponent<Image>();
            if (img != null) img.color = isActive ? gauntletRingActiveColor : gauntletRingUpcomingColor;
            dot.localScale = isActive ? Vector3.one * pulse : Vector3.one;
        }
    }

    void UpdateGauntletBattleRingDots(float pulse)
    {
        // Called only from UpdateGauntletRingDots, after GameManager.Instance has already been
        // checked there.
        GameManager gm = GameManager.Instance;
        // An entry of -1 means the ring is unclaimed; indices beyond the list are also treated as
        // unclaimed.
        var owners = gm.GauntletBattleRingOwners;
        Vector3 me = owner.transform.position;
        // While the player has a missile flying, distance is measured from the first such missile
        // instead of the tank.
        foreach (Missile m in Missile.Active)
            if (m.ShooterClientId == owner.Owner.ClientId) { me = m.transform.position; break; }
        // Stays -1 when every ring is claimed or has no position, and then no dot pulses.
        int nearest = -1;
        float best = float.MaxValue;
        for (int i = 0; i < gauntletRingDots.Count; i++)
        {
            // Claimed rings and rings with no synced position are skipped.
            if ((i < owners.Count && owners[i] != -1) || i >= gm.GauntletCheckpointPositions.Count) continue;
            float d = (gm.GauntletCheckpointPositions[i] - me).sqrMagnitude;
            if (d < best) { best = d; nearest = i; }
        }
        for (int i = 0; i < gauntletRingDots.Count; i++)
        {
            RectTransform dot = gauntletRingDots[i];
            if (dot == null) continue;
            // Claimed rings take the claimed colour whatever their distance; only the nearest
            // unclaimed ring pulses.
            bool claimed = i < owners.Count && owners[i] != -1;
            Image img = dot.GetComponent<Image>();
            if (img != null) img.color = claimed ? GauntletRingClaimedColor
                : (i == nearest ? gauntletRingActiveColor : gauntletRingUpcomingColor);
            dot.localScale = !claimed && i == nearest ? Vector3.one * pulse : Vector3.one;
        }
    }

    // Objectives the dots can't show at a glance: who the Juggernaut is, the
    // checkpoint you're heading for, the flag or the buff to go for
    RectTransform youArrow, missileArrow, objectiveLine;
    TMP_Text objectiveLabel;
    /// <summary>
    /// Generated once by ArrowSprite and shared by every instance of this component.
    /// </summary>
    static Sprite arrowSprite;
    static readonly Color YouColour = new Color(1f, 0.92f, 0.2f, 1f);
    static readonly Color OwnMissileColour = new Color(0.35f, 0.9f, 1f, 1f);
    static readonly Color ThreatColour = new Color(1f, 0.22f, 0.18f, 1f);
    public static float ThreatRadius = 14f;  // m either side of the predicted line
    public static float ThreatSeconds = 5f;  // ...at current speed, within this long
    /// <summary>
    /// Pool of warning lines, grown on demand and hidden rather than destroyed when not needed.
    /// </summary>
    readonly List<RectTransform> threatLines = new List<RectTransform>();
    /// <summary>
    /// The four edge images around the panel, built in EnsureGuidanceBuilt.
    /// </summary>
    readonly List<Image> threatFrame = new List<Image>();
    /// <summary>
    /// Screen height the panel was last scaled for; -1 forces a scale on the first call.
    /// </summary>
    int scaledForHeight = -1;

    public static float MapScaleAt1080 = 1.3f; // minimap scale at 1080p

    /// <summary>
    /// Runs last among the shared layers, after the dots it overrides have been placed.
    /// </summary>
    void UpdateGuidance()
    {
        // The arrows, objective line and threat lines are all positioned inside mapArea, so
        // nothing is drawn without it.
        if (mapArea == null || owner == null) return;
        EnsureGuidanceBuilt();
        ApplyPanelScale();

        bool spectating = owner.IsSpectating.Value;
        Missile ownMissile = null;
        // -1 when the owner has no connection, which no shooter id is expected to match.
        int myId = owner.Owner != null ? owner.Owner.ClientId : -1;
        // The player's own missile is the first live one from the Active list that this client
        // fired.
        foreach (Missile m in Missile.Active)
        {
            if (m != null && !m.IsDead && m.ShooterClientId == myId)
            { ownMissile = m; break; }
        }

        // The arrow under the player dot is the self marker, so the dot's own
        // image is turned off; the arrow points where the tank faces.
        if (playerDot != null)
        {
            Image dotImage = playerDot.GetComponent<Image>();
            // The dot's image is only turned off; its child arrow is still drawn and follows the
            // dot.
            if (dotImage != null && dotImage.enabled) dotImage.enabled = false;
            // Moving to the last sibling puts the player's dot and arrow above every other marker.
            playerDot.SetAsLastSibling();
            // MapAngle works in map space, so the arrow stays correct when the team's view mirrors
            // the axes.
            youArrow.localRotation = Quaternion.Euler(0f, 0f, MapAngle(owner.transform.position, owner.transform.forward));
        }

        // Hidden while spectating even if the missile is still in flight.
        bool showMissile = ownMissile != null && !spectating;
        if (missileArrow.gameObject.activeSelf != showMissile)
            missileArrow.gameObject.SetActive(showMissile);
        if (showMissile)
        {
            PlaceDot(missileArrow, ownMissile.transform.position);
            missileArrow.localRotation = Quaternion.Euler(0f, 0f, MapAngle(ownMissile.transform.position, ownMissile.transform.forward));
            missileArrow.SetAsLastSibling();
        }

        // The objective line starts at your own missile while one is flying
        Vector3 from = showMissile ? ownMissile.transform.position : owner.transform.position;
        // The host can turn the objective line off through a synced setting; with no GameManager
        // it is allowed.
        bool allowedToShowObjective = GameManager.Instance == null || GameManager.Instance.MinimapTargetLineSync.Value;
        // TryObjective always assigns its outputs, so they are defined even when the line ends up
        // hidden.
        bool showObjective = TryObjective(from, out Vector3 goal, out string labelText, out Color goalColour) &&
            !spectating && allowedToShowObjective;
        if (objectiveLine.gameObject.activeSelf != showObjective)
            objectiveLine.gameObject.SetActive(showObjective);
        if (objectiveLabel.gameObject.activeSelf != showObjective)
            objectiveLabel.gameObject.SetActive(showObjective);
        if (showObjective)
        {
            // From and to are map points in the same centre-origin coordinates as the dots.
            Vector2 from2 = WorldToMapPoint(from.x, from.z), to = WorldToMapPoint(goal.x, goal.z);
            // The alpha breathes between 0.25 and 0.85.
            Color c = goalColour; c.a = 0.55f + 0.3f * Mathf.Sin(Time.time * 5f);
            // A trim of 7 leaves a gap at both ends, so the line does not cover the markers it
            // joins.
            DrawLine(objectiveLine, from2, to, 2.5f, c, 7f);
            // Distance is measured on the ground plane, ignoring height.
            float dist = Vector3.Distance(new Vector3(from.x, 0, from.z), new Vector3(goal.x, 0, goal.z));
            // TextMeshPro rich text shrinks the distance, e.g. the goal name followed by a smaller
            // "123m".
            objectiveLabel.text = labelText + " <size=85%>" + Mathf.RoundToInt(dist) + "m</size>";
            objectiveLabel.color = goalColour;
            // The label sits 11 points above the goal point.
            Vector2 pos = to + new Vector2(0f, 11f);
            // Clamp margins keep the 110-wide label inside the map: on a 200×200 map it stays
            // within ±70 in x and ±92 in y.
            Vector2 half = mapArea.rect.size * 0.5f - new Vector2(30f, 8f);
            objectiveLabel.rectTransform.anchoredPosition = new Vector2(Mathf.Clamp(pos.x, -half.x, half.x), Mathf.Clamp(pos.y, -half.y, half.y));
            objectiveLabel.transform.SetAsLastSibling();
        }

        // Incoming fire: each enemy missile heading for you gets a warning line
        // from it to you, plus a pulsing red frame around the minimap while any is
        foreach (var kv in enemyMissileDots)
            if (kv.Value.rect != null) kv.Value.rect.localScale = Vector3.one;
        // Every enemy missile dot was reset to scale 1 just above; only the ones found to be
        // threats below are enlarged and recoloured for this frame.
        int threatCount = 0;
        if (!spectating && !IsMissileCommandMode)
        {
            // Aim point 1 m above the tank.
            Vector3 me = owner.transform.position + Vector3.up;
            foreach (Missile m in Missile.Active)
            {
                if (m == null || m.IsDead || m.ShooterClientId == myId) continue;
                // Every missile not fired by this client is tested.
                Vector3 toMe = me - m.transform.position;
                Vector3 dir = m.transform.forward;
                // Distance ahead along the missile's facing to its closest approach; zero or
                // negative means the player is beside or behind it.
                float along = Vector3.Dot(toMe, dir);
                if (along <= 0f) continue;
                // Miss distance: how far the player would be from the missile's straight-line path
                // at its closest point.
                if ((m.transform.position + dir * along - me).magnitude > ThreatRadius) continue;
                // Time to closest approach, with speed floored at 20. Example: 90 m ahead at 30
                // m/s is 3 s and counts as a threat; at 10 m/s it is taken as 20, giving 4.5 s,
                // which still counts.
                if (along / Mathf.Max(20f, m.forwardSpeed) > ThreatSeconds) continue;
                // A new line is created only when this frame has more threats than any earlier
                // frame.
                if (threatCount >= threatLines.Count)
                {
                    // With no parent given, NewRect attaches the line to mapArea; the left pivot
                    // suits DrawLine.
                    RectTransform line = NewRect("ThreatLine", Color.red, Vector2.zero);
                    line.pivot = new Vector2(0f, 0.5f);
                    threatLines.Add(line);
                }
                RectTransform t = threatLines[threatCount++];
                t.gameObject.SetActive(true);
                Color tc = ThreatColour;
                // Flickers between 0.6 and 1.0 alpha.
                tc.a = 0.8f + 0.2f * Mathf.Sin(Time.time * 14f);
                // Drawn from the missile to the player and trimmed 5 points at each end.
                DrawLine(t, WorldToMapPoint(m.transform.position.x, m.transform.position.z), WorldToMapPoint(me.x, me.z), 3.5f, tc, 5f);
                // The dot for the same missile turns the same red, grows to 1.9 times its size and
                // is raised above the other markers.
                if (enemyMissileDots.TryGetValue(m, out ThreatDot dot) && dot.image != null)
                {
                    dot.image.color = tc; // red while it's actually aimed at you
                    dot.rect.localScale = Vector3.one * 1.9f;
                    dot.rect.SetAsLastSibling();
                }
            }
        }
        // Lines beyond this frame's threat count are hidden for reuse.
        for (int i = threatCount; i < threatLines.Count; i++)
            if (threatLines[i].gameObject.activeSelf) threatLines[i].gameObject.SetActive(false);
        // The frame pulses between 0.2 and 1.0 alpha while any threat exists, and is fully
        // transparent otherwise; the edges themselves stay active.
        float frameAlpha = threatCount > 0 ? 0.6f + 0.4f * Mathf.Sin(Time.time * 14f) : 0f;
        foreach (Image edge in threatFrame)
        {
            Color fc = ThreatColour; fc.a = frameAlpha;
            edge.color = fc;
        }
    }

    /// <summary>
    /// Picks the point the objective line leads to, its label text and its colour for the current
    /// mode. It returns false, leaving the defaults below, when there is no objective.
    /// </summary>
    bool TryObjective(Vector3 from, out Vector3 goal, out string name, out Color colour)
    {
        // Defaults that every false path leaves in place.
        goal = Vector3.zero;
        name = "";
        colour = YouColour;
        GameManager gm = GameManager.Instance;
        if (gm == null) return false;
        switch (gm.Mode.Value)
        {
            case GameManager.GameMode.Juggernaut:
            case GameManager.GameMode.BattleRoyale:
            {
                PlayerController featured = FeaturedPlayer();
                // No line when there is no featured player, when the local player is the featured
                // one, or when the featured player is spectating.
                if (featured == null || featured == owner || featured.IsSpectating.Value) return false;
                goal = featured.transform.position;
                name = "QUEEN";
                colour = new Color(1f, 0.8f, 0.15f);
                return true;
            }
            case GameManager.GameMode.GauntletBattle:
            {
                var owners = gm.GauntletBattleRingOwners;
                int count = gm.GauntletCheckpointPositions.Count;
                float best = float.MaxValue;
                // Nearest unclaimed ring to from, which is the player's own missile while one is
                // flying.
                for (int i = 0; i < count; i++)
                {
                    if (i < owners.Count && owners[i] != -1) continue;
                    float d = (gm.GauntletCheckpointPositions[i] - from).sqrMagnitude;
                    if (d < best) { best = d; goal = gm.GauntletCheckpointPositions[i]; }
                }
                // best is still at its starting value when no unclaimed ring exists.
                if (best == float.MaxValue) return false;
                name = "RING";
                colour = gauntletRingActiveColor;
                return true;
            }
            case GameManager.GameMode.PracticeGauntlet:
            {
                // Only while the player's own turn is active.
                if (!owner.IsGauntletTurnActive.Value) return false;
                int index = owner.GauntletCheckpointIndex.Value;
                // An index outside the synced positions, such as after the last ring, yields no
                // objective.
                if (index < 0 || index >= gm.GauntletCheckpointPositions.Count) return false;
                goal = gm.GauntletCheckpointPositions[index];
                // Shown one-based: index 0 reads as "RING 1".
                name = "RING " + (index + 1);
                colour = gauntletRingActiveColor;
                return true;
            }
            case GameManager.GameMode.PracticeFlags:
                if (myFlag == null) return false;
                goal = myFlag.transform.position;
                name = "FLAG";
                colour = new Color(1f, 0.35f, 0.3f);
                return true;
            case GameManager.GameMode.Multiplayer:
            case GameManager.GameMode.PracticeClassic:
                if (myBuff == null) return false;
                goal = myBuff.transform.position;
                name = "BUFF";
                colour = new Color(0.4f, 1f, 0.45f);
                return true;
            default:
                return false;
        }
    }

    // Map rotation of a world heading, 0 = pointing up on the map
    float MapAngle(Vector3 worldPos, Vector3 worldDir)
    {
        // Height is dropped, so a missile that is climbing or diving still points the way it is
        // travelling across the ground.
        worldDir.y = 0f;
        // A straight-up or zero direction has no ground heading and gives 0.
        if (worldDir.sqrMagnitude < 0.0001f) return 0f;
        // A point 40 m ahead is projected and measured on the map, because the mapping mirrors
        // axes per team and scales x and z differently.
        Vector3 ahead = worldPos + worldDir.normalized * 40f;
        // Near the map edge the clamped projection can collapse this difference, and the angle
        // then falls back to 0.
        Vector2 d = WorldToMapPoint(ahead.x, ahead.z) - WorldToMapPoint(worldPos.x, worldPos.z);
        if (d.sqrMagnitude < 1e-6f) return 0f;
        // The arrow sprite points up (+y) while Atan2 measures from +x, hence the -90: a map
        // direction of (0, 1) gives 90 - 90 = 0.
        return Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 90f;
    }

    // Stretches a left-pivoted rect from a to b, shortened by trim at each end
    static void DrawLine(RectTransform line, Vector2 a, Vector2 b, float thickness, Color colour, float trim)
    {
        // Stretches a left-pivoted, centre-anchored rect from a to b in mapArea coordinates and
        // tints it; the caller must have set the left pivot.
        Vector2 delta = b - a;
        float length = delta.magnitude;
        // Coincident end points give an empty rect instead of a division by zero.
        if (length < 0.001f) { line.sizeDelta = Vector2.zero; return; }
        Vector2 dir = delta / length;
        // Example: a = (0, 0), b = (100, 0) and trim 7 give a line starting at x 7 that is 86
        // long. A negative trim lengthens it instead.
        float shown = Mathf.Max(0f, length - trim * 2f);
        // The offset is capped at half the length, so a trim longer than the line starts it at the
        // midpoint with zero width.
        line.anchoredPosition = a + dir * Mathf.Min(trim, length * 0.5f);
        line.sizeDelta = new Vector2(shown, thickness);
        // The rect turns about its left-edge pivot, so the start point stays fixed.
        line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
        Image img = line.GetComponent<Image>();
        if (img != null) img.color = colour;
    }

    /// <summary>
    /// Builds the guidance objects once; youArrow serves as the marker that all of them exist.
    /// </summary>
    void EnsureGuidanceBuilt()
    {
        if (youArrow != null) return;
        // Parented to the player's dot when there is one, so it moves with it and the dot's own
        // placement is enough.
        youArrow = NewRect("YouArrow", YouColour, new Vector2(24f, 24f), playerDot != null ? playerDot : mapArea, ArrowSprite());
        // The missile arrow lives directly under mapArea and is placed by PlaceDot each frame.
        missileArrow = NewRect("YourMissileArrow", OwnMissileColour, new Vector2(18f, 18f), mapArea, ArrowSprite());
        missileArrow.gameObject.SetActive(false);
        // White is only a placeholder colour; DrawLine sets the real colour every time it draws.
        objectiveLine = NewRect("ObjectiveLine", Color.white, Vector2.zero);
        objectiveLine.pivot = new Vector2(0f, 0.5f);
        objectiveLine.gameObject.SetActive(false);

        // The label's text, colour and position are set in UpdateGuidance.
        GameObject labelGo = new GameObject("ObjectiveLabel", typeof(RectTransform));
        labelGo.transform.SetParent(mapArea, false);
        objectiveLabel = labelGo.AddComponent<TextMeshProUGUI>();
        objectiveLabel.fontSize = 13f;
        objectiveLabel.fontStyle = FontStyles.Bold;
        objectiveLabel.alignment = TextAlignmentOptions.Center;
        objectiveLabel.enableWordWrapping = false;
        objectiveLabel.raycastTarget = false;
        objectiveLabel.outlineWidth = 0.25f;
        objectiveLabel.outlineColor = new Color32(0, 0, 0, 230);
        objectiveLabel.rectTransform.sizeDelta = new Vector2(110f, 18f);
        labelGo.SetActive(false);

        // Four edges around the panel: top, bottom, left, right
        RectTransform panelRect = (RectTransform)panel.transform;
        // Edges 0 and 1 run along the top and bottom, 2 and 3 along the left and right, each
        // stretched across the panel.
        for (int i = 0; i < 4; i++)
        {
            GameObject edgeGo = new GameObject("ThreatFrame" + i, typeof(RectTransform), typeof(Image));
            RectTransform edge = edgeGo.transform as RectTransform;
            edge.SetParent(panelRect, false);
            // The thickness below is 4 points, centred on the panel edge.
            bool horizontal = i < 2;
            edge.anchorMin = horizontal ? new Vector2(0f, i == 0 ? 1f : 0f) : new Vector2(i == 2 ? 0f : 1f, 0f);
            edge.anchorMax = horizontal ? new Vector2(1f, i == 0 ? 1f : 0f) : new Vector2(i == 2 ? 0f : 1f, 1f);
            edge.pivot = new Vector2(0.5f, 0.5f);
            // A zero size on the stretched axis means the edge spans the full anchor range.
            edge.sizeDelta = horizontal ? new Vector2(0f, 4f) : new Vector2(4f, 0f);
            edge.anchoredPosition = Vector2.zero;
            Image img = edgeGo.GetComponent<Image>();
            img.raycastTarget = false;
            img.color = new Color(1f, 0.2f, 0.2f, 0f);
            threatFrame.Add(img);
        }
    }

    /// <summary>
    /// Makes a centre-anchored Image rect under parent, or mapArea when parent is null, so its
    /// anchored position uses the same centre-origin coordinates that WorldToMapPoint returns.
    /// </summary>
    RectTransform NewRect(string name, Color colour, Vector2 size, Transform parent = null, Sprite sprite = null)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        RectTransform rt = go.transform as RectTransform;
        // The false argument keeps the local layout values when reparenting rather than preserving
        // world position.
        rt.SetParent(parent != null ? parent : mapArea, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = Vector2.zero;
        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = colour;
        // Generated markers do not block pointer clicks.
        img.raycastTarget = false;
        return rt;
    }

    /// <summary>
    /// Scales the panel with screen height, recomputing only when the height changes.
    /// </summary>
    void ApplyPanelScale()
    {
        if (Screen.height == scaledForHeight || panel == null) return;
        scaledForHeight = Screen.height;
        // Never below 1: a 2160 tall screen gives 2 × 1.3 = 2.6, and 720 gives 0.87, clamped up to
        // 1.
        panel.transform.localScale = Vector3.one * Mathf.Max(1f, Screen.height / 1080f * MapScaleAt1080);
    }

    // Upward chevron, white with a dark rim, built once at runtime
    static Sprite ArrowSprite()
    {
        // Built on first use and reused by every caller.
        if (arrowSprite != null) return arrowSprite;
        // 64×64 RGBA texture without mipmaps; clamping stops edge pixels from bleeding across with
        // bilinear filtering.
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        // A tip at the top, two back corners, and a notch at (32, 18) that makes the outline a
        // concave chevron.
        Vector2[] shape = { new Vector2(32f, 62f), new Vector2(59f, 4f), new Vector2(32f, 18f), new Vector2(5f, 4f) };
        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Each pixel is tested at its centre.
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // Pixels outside the shape stay fully transparent.
                if (!Inside(shape, p)) { pixels[y * 64 + x] = new Color32(0, 0, 0, 0); continue; }
                float edge = float.MaxValue;
                for (int i = 0; i < shape.Length; i++)
                    edge = Mathf.Min(edge, DistanceToSegment(p, shape[i], shape[(i + 1) % shape.Length]));
                // Pixels within 5 texels of any edge form the dark rim; the rest are white, so the
                // Image colour tints only the interior fully.
                pixels[y * 64 + x] = edge < 5f ? new Color32(10, 10, 10, 255) : new Color32(255, 255, 255, 255);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(false);
        // Centre pivot at 100 pixels per unit; the UI rects set the drawn size.
        arrowSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        return arrowSprite;
    }

    /// <summary>
    /// Even-odd ray casting: a horizontal ray from p crosses the polygon edges, and each crossing
    /// flips the result.
    /// </summary>
    static bool Inside(Vector2[] poly, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            // An edge only counts when it straddles p.y, which also guarantees that the y
            // difference used in the division is nonzero.
            if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Distance from p to the closest point on segment ab.
    /// </summary>
    static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // The projection is clamped to the segment's ends; the floor on the divisor keeps a
        // zero-length segment from dividing by zero.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
        return Vector2.Distance(p, a + ab * t);
    }

    // The player to hunt: the Juggernaut, or the Practice Gauntlet's active runner
    public PlayerController FeaturedPlayer()
    {
        // Returns the first player in PlayerController.Active that matches the mode's rule, or
        // null.
        var gm = GameManager.Instance;
        if (gm == null) return null;
        GameManager.GameMode mode = gm.Mode.Value;
        // Juggernaut and Battle Royale feature the player flagged as Juggernaut.
        if (mode == GameManager.GameMode.Juggernaut || mode == GameManager.GameMode.BattleRoyale)
        {
            foreach (PlayerController p in PlayerController.Active)
                if (p.IsJuggernaut.Value) return p;
            return null;
        }
        if (mode == GameManager.GameMode.PracticeGauntlet)
        {
            // The player whose turn is active
            foreach (PlayerController p in PlayerController.Active)
                if (p.IsGauntletTurnActive.Value) return p;
            return null;
        }
        return null;
    }

    /// <summary>
    /// True in the same two modes that FeaturedPlayer searches for a Juggernaut.
    /// </summary>
    bool ShowsCrownDiamond
    {
        get { return GameManager.Instance != null &&
                    (GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut ||
                     GameManager.Instance.Mode.Value == GameManager.GameMode.BattleRoyale); }
    }

    /// <summary>
    /// Moves the pulsing diamond onto the featured player, and records who it marks for the name
    /// labels.
    /// </summary>
    void UpdateCrownDot()
    {
        if (crownDot == null) return;
        if (!ShowsCrownDiamond)
        {
            crownDot.gameObject.SetActive(false);
            // Cleared whenever the diamond is hidden, so UpdateNameLabels stops anchoring a name
            // on it.
            currentCrownCarrierShown = null;
            return;
        }
        // Null here hides the diamond, for example when nobody is the Juggernaut yet.
        PlayerController current = FeaturedPlayer();
        // No diamond over your own position
        if (current == owner) current = null;
        if (current == null)
        {
            crownDot.gameObject.SetActive(false);
            currentCrownCarrierShown = null;
            return;
        }
        // UpdateTeammateDots skips the featured player in these modes, so the diamond is the only
        // marker for them.
        crownDot.gameObject.SetActive(true);
        currentCrownCarrierShown = current;
        PlaceDot(crownDot, current.transform.position);
        // Subtle pulse so the eye catches it without being distracting
        float pulse = 1f + Mathf.Sin(Time.time * crownPulseSpeed) * crownPulseScaleAmount;
        crownDot.localScale = Vector3.one * pulse;
    }

    // Player names next to the visible teammate dots (or the crown diamond),
    // so each dot can be told apart; bots are left unlabelled.
    void UpdateNameLabels()
    {
        // Diffed like the dot pools; a player whose anchor disappears loses the label.
        staleNameKeys.Clear();
        foreach (PlayerController p in nameLabels.Keys) staleNameKeys.Add(p);
        // When nameplates are disabled the loop below exits at once, so every existing label is
        // left stale and destroyed.
        bool show = PlayerNameplates.Enabled;
        foreach (PlayerController player in PlayerController.Active)
        {
            if (!show) break;
            if (player == null || player == owner) continue;
            if (player.IsBot) continue;
            // Each label is placed next to the teammate dot when it is visible, otherwise next to
            // the crown diamond if that player is marked.
            RectTransform anchor = null;
            // Needs UpdateTeammateDots and UpdateCrownDot to have run earlier this frame.
            if (teammateDots.TryGetValue(player, out ThreatDot dot) && dot.rect != null && dot.rect.gameObject.activeSelf)
                anchor = dot.rect;
            else if (player == currentCrownCarrierShown && crownDot != null && crownDot.gameObject.activeSelf)
                anchor = crownDot;
            if (anchor == null) continue;

            staleNameKeys.Remove(player);
            TMP_Text label = GetOrCreateNameLabel(player);
            // 6 points right of the anchor; the label's left pivot makes the text start there.
            label.rectTransform.anchoredPosition = anchor.anchoredPosition + new Vector2(6f, 0f);
            string plateName = player.PlayerName.Value;
            if (label.text != plateName) label.text = plateName; // skip an unchanged every-frame assign
        }
        foreach (PlayerController p in staleNameKeys)
        {
            // Labels are destroyed, not pooled, and are rebuilt if the player shows up again.
            if (nameLabels.TryGetValue(p, out TMP_Text stale) && stale != null) Destroy(stale.gameObject);
            nameLabels.Remove(p);
        }
    }

    // Built the first time a label is actually needed
    TMP_Text GetOrCreateNameLabel(PlayerController p)
    {
        // A label that was destroyed compares equal to null under Unity's rules, so it is rebuilt
        // and its entry replaced.
        if (nameLabels.TryGetValue(p, out TMP_Text existing) && existing != null) return existing;
        GameObject go = new GameObject("MapName_" + p.name, typeof(RectTransform));
        RectTransform rt = go.transform as RectTransform;
        rt.SetParent(mapArea, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // Left pivot, so the text grows to the right of the dot.
        rt.pivot = new Vector2(0f, 0.5f);
        rt.sizeDelta = new Vector2(90f, 14f);
        TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
        label.raycastTarget = false;
        label.fontSize = 11f;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.enableWordWrapping = false;
        // Names longer than the 90-wide box end in an ellipsis.
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.color = Color.white;
        label.outlineWidth = 0.35f;
        label.outlineColor = new Color32(0, 0, 0, 255);
        nameLabels[p] = label;
        return label;
    }

    // Missiles fired by the Juggernaut are tinted gold
    bool IsFeaturedMissile(Missile m)
    {
        // Gold tinting only applies in the two Juggernaut-style modes.
        if (GameManager.Instance == null) return false;
        GameManager.GameMode mode = GameManager.Instance.Mode.Value;
        if (mode != GameManager.GameMode.Juggernaut && mode != GameManager.GameMode.BattleRoyale) return false;
        PlayerController featured = FeaturedPlayer();
        // Assumes the shooter's gun sits on the same GameObject as the player; a missile with no
        // gun reference is never gold.
        return featured != null && m.ShooterGun != null && m.ShooterGun.gameObject == featured.gameObject;
    }

    // Flashing dots for enemy missiles and minimap-visible decoys on the shown part of the field
    void UpdateThreatDots()
    {
        // Every missile not fired by this client gets a flashing dot while it is over the shown
        // area; decoys are shown only while flagged visible.
        int myId = owner.Owner.ClientId;
        // The same stale-key diff as the Missile Command pools.
        staleMissileKeys.Clear();
        foreach (Missile m in enemyMissileDots.Keys) staleMissileKeys.Add(m);
        foreach (Missile m in Missile.Active)
        {
            if (m.ShooterClientId == myId) continue;
            // Missiles that leave the shown area have their dots destroyed by the stale pass
            // below.
            if (!ShouldShowOnMinimap(m.transform.position)) continue;
            staleMissileKeys.Remove(m);
            ThreatDot dot = GetOrCreateDot(enemyMissileDots, m, incomingMissileDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, m.transform.position);
            // The base colour is reset every frame, so the red that UpdateGuidance gives an aimed
            // missile lasts only for that frame.
            dot.baseColor = IsFeaturedMissile(m) ? CrownGold : Color.white;
            ApplyFlash(dot);
        }
        // Missiles no longer in the Active list, or off the shown area, lose their dots here.
        foreach (Missile m in staleMissileKeys) RemoveDot(enemyMissileDots, m);

        staleDecoyKeys.Clear();
        foreach (DecoyMissile d in decoyMissileDots.Keys) staleDecoyKeys.Add(d);
        foreach (DecoyMissile d in DecoyMissile.Active)
        {
            // Decoys not flagged visible are left in the stale list, so a decoy that stops being
            // visible loses its dot.
            if (!d.VisibleOnMinimap.Value) continue;
            if (!ShouldShowOnMinimap(d.transform.position)) continue;
            staleDecoyKeys.Remove(d);
            ThreatDot dot = GetOrCreateDot(decoyMissileDots, d, decoyDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, d.transform.position);
            ApplyFlash(dot);
        }
        foreach (DecoyMissile d in staleDecoyKeys) RemoveDot(decoyMissileDots, d);
    }

    // Track decoys share a pool of dots handed out by index each frame
    void UpdateTrackDecoyDots()
    {
        // Number of pooled dots handed out so far this frame.
        int used = 0;
        // Dots are assigned by order, so a given dot may mark a different decoy from frame to
        // frame.
        foreach (Transform decoyT in TrackDecoys.Live)
        {
            if (decoyT == null || !decoyT.gameObject.activeInHierarchy) continue;
            if (!ShouldShowOnMinimap(decoyT.position)) continue;
            // The pool grows only when there are more decoys than ever before.
            if (used >= trackDecoyDots.Count)
            {
                // Without a template no more decoys can be shown this frame.
                if (decoyDot == null || mapArea == null) break;
                RectTransform newRt = Instantiate(decoyDot, mapArea);
                // Track decoys use a fixed orange base colour rather than the template's colour.
                trackDecoyDots.Add(new ThreatDot { rect = newRt, image = newRt.GetComponent<Image>(), baseColor = TrackDecoyColor });
            }
            ThreatDot dot = trackDecoyDots[used++];
            // A dot whose object was destroyed still uses up its slot and is skipped.
            if (dot.rect == null) continue;
            if (!dot.rect.gameObject.activeSelf) dot.rect.gameObject.SetActive(true);
            PlaceDot(dot.rect, decoyT.position);
            ApplyFlash(dot);
        }
        // Any leftover pool entries are hidden.
        for (int i = used; i < trackDecoyDots.Count; i++)
        {
            if (trackDecoyDots[i].rect != null && trackDecoyDots[i].rect.gameObject.activeSelf)
                trackDecoyDots[i].rect.gameObject.SetActive(false);
        }
    }

    // Returns the cached ThreatDot for key, creating it from template on first sight
    ThreatDot GetOrCreateDot<T>(Dictionary<T, ThreatDot> pool, T key, RectTransform template) where T : UnityEngine.Component
    {
        // A key seen before returns its cached dot.
        if (pool.TryGetValue(key, out ThreatDot cached)) return cached;
        // Returns null when there is no template or map area; every caller skips that key.
        if (template == null || mapArea == null) return null;
        RectTransform newRt = Instantiate(template, mapArea);
        newRt.gameObject.SetActive(true);
        ThreatDot dot = new ThreatDot
        {
            rect = newRt,
            image = newRt.GetComponent<Image>()
        };
        // The template's colour becomes the flash base, falling back to white when the clone has
        // no Image.
        dot.baseColor = dot.image != null ? dot.image.color : Color.white;
        // Keyed by the component, so one object always maps to the same dot until RemoveDot drops
        // it.
        pool[key] = dot;
        return dot;
    }

    void RemoveDot<T>(Dictionary<T, ThreatDot> pool, T key) where T : UnityEngine.Component
    {
        // Does nothing when the key has no entry.
        if (!pool.TryGetValue(key, out ThreatDot dot)) return;
        pool.Remove(key);
        // Skips the Destroy when the dot's object is already gone.
        if (dot.rect != null) Destroy(dot.rect.gameObject);
    }

    void ApplyFlash(ThreatDot dot)
    {
        if (dot.image == null) return;
        // The sine is remapped to 0..1; with the default speed of 6 a full cycle takes about 1.05
        // seconds.
        float t = (Mathf.Sin(Time.time * missileFlashSpeed) + 1f) * 0.5f; // 0..1
        Color c = dot.baseColor;
        // Alpha swings between missileFlashMinAlpha and the base colour's own alpha, so a
        // translucent base colour never flashes brighter than itself.
        c.a = Mathf.Lerp(missileFlashMinAlpha, dot.baseColor.a, t);
        dot.image.color = c;
    }

    static Color TeamColor(int team)
    {
        // Team 1 red, any other team blue.
        return team == 1 ? new Color(1f, 0.3f, 0.3f) : new Color(0.35f, 0.55f, 1f);  // Bold red vs Blue
    }

    void UpdateTeammateDots()
    {
        // Whole-map modes show both teams; some of them tint every dot white,
        // the rest by team colour
        bool fullMap = UsesWholeMapCoordinates;
        // Juggernaut, Battle Royale, Missile Command and gauntlet modes show every player white;
        // any other whole-map mode would use team colours.
        bool allWhite = GameManager.Instance != null &&
            (GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut ||
             GameManager.Instance.Mode.Value == GameManager.GameMode.BattleRoyale ||
             GameManager.Instance.Mode.Value == GameManager.GameMode.MissileCommand ||
             GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value));
        // The featured player gets the crown's golden diamond, not a plain dot, when that is showing
        PlayerController featured = FeaturedPlayer();
        // Players not seen this frame lose their dots in the stale pass.
        staleTeammateKeys.Clear();
        foreach (PlayerController p in teammateDots.Keys) staleTeammateKeys.Add(p);
        foreach (PlayerController player in PlayerController.Active)
        {
            if (player == owner || player.IsSpectating.Value) continue;
            // Spectators and the local player are always skipped.
            if (!fullMap && player.Team.Value != owner.Team.Value) continue;
            // The featured player gets the crown diamond instead of a plain dot, and the dot from
            // an earlier frame is removed in the stale pass.
            if (fullMap && player == featured && ShowsCrownDiamond) continue; // gold diamond marks it for everyone
            staleTeammateKeys.Remove(player);
            ThreatDot dot = GetOrCreateDot(teammateDots, player, teammateDot);
            if (dot == null) continue;
            PlaceDot(dot.rect, player.transform.position);
            // The colour is rewritten every frame, so a player who changes team is recoloured.
            if (fullMap && dot.image != null)
                dot.image.color = allWhite ? Color.white : TeamColor(player.Team.Value);
        }
        foreach (PlayerController p in staleTeammateKeys) RemoveDot(teammateDots, p);
    }

    // Does worldPos lie on this team's half of the field?
    bool IsOnMySide(Vector3 worldPos)
    {
        // Both tests are inclusive at the boundaries; the canyon itself belongs to neither half.
        if (worldPos.x < XMin || worldPos.x > XMax) return false;
        // Team 1 covers z 0 to 1000, team 2 covers z -1294 to -294.
        return owner.Team.Value == 1 ? worldPos.z >= Team1ZCanyon && worldPos.z <= Team1ZBack : worldPos.z <= Team2ZCanyon && worldPos.z >= Team2ZBack;
    }

    bool IsOnPlayfield(Vector3 worldPos)
    {
        // The whole field, canyon included.
        if (worldPos.x < XMin || worldPos.x > XMax) return false;
        return worldPos.z >= FullZMin && worldPos.z <= FullZMax;
    }

    /// <summary>
    /// Decides whether a moving object gets a dot: the whole field in whole-map modes, otherwise
    /// only this team's half.
    /// </summary>
    bool ShouldShowOnMinimap(Vector3 worldPos) =>
        UsesWholeMapCoordinates ? IsOnPlayfield(worldPos) : IsOnMySide(worldPos);

    /// <summary>
    /// Takes the first BonusFlag of this team that FindObjectsOfType returns; Update calls it each
    /// frame until one is found.
    /// </summary>
    void FindMyFlag()
    {
        foreach (BonusFlag f in FindObjectsOfType<BonusFlag>())
        {
            if (f.Team.Value == owner.Team.Value) { myFlag = f; break; }
        }
    }

    void FindMyBuff()
    {
        // First pickup of this team in BuffPickup.Active.
        foreach (BuffPickup buff in BuffPickup.Active)
        {
            if (buff.Team.Value == owner.Team.Value) { myBuff = buff; break; }
        }
    }

    void PlaceDot(RectTransform dot, Vector3 worldPos)
    {
        // Silently ignores a missing dot or map area.
        if (dot == null || mapArea == null) return;
        // Dots are centre-anchored, so the projected point is relative to the centre of mapArea.
        dot.anchoredPosition = WorldToMapPoint(worldPos.x, worldPos.z);
    }

    /// <summary>
    /// Maps a world x/z pair to a point in mapArea relative to its centre. InverseLerp clamps, so
    /// anything outside the shown range is pinned to the map edge.
    /// </summary>
    Vector2 WorldToMapPoint(float worldX, float worldZ)
    {
        // Whole-map modes map x 0..1000 and z -1294..1000 across the full square.
        if (UsesWholeMapCoordinates)
        {
            MissileCommandDirector mc = MissileCommandDirector.Instance;
            // Missile Command orients the map by which end the defenders hold, not by team.
            bool isMc = IsMissileCommandMode && mc != null;
            bool defendersOnLowZ = isMc && mc.DefendersOnLowZ.Value;
            float tx = Mathf.InverseLerp(XMin, XMax, worldX);
            // Defenders on low z see x and z unflipped; otherwise both axes flip. Outside Missile
            // Command, team 1 gets both axes flipped and team 2 neither, so each player's own back
            // line is at the bottom.
            float resolvedX = isMc
                ? (defendersOnLowZ ? tx : 1f - tx)
                : (owner.Team.Value == 1 ? 1f - tx : tx);
            float tZ;
            if (isMc)
                tZ = defendersOnLowZ ? Mathf.InverseLerp(FullZMin, FullZMax, worldZ)
                                     : Mathf.InverseLerp(FullZMax, FullZMin, worldZ);
            else
                tZ = owner.Team.Value == 1 ? Mathf.InverseLerp(FullZMax, FullZMin, worldZ) : Mathf.InverseLerp(FullZMin, FullZMax, worldZ);
            // Example, team 2 on a 200×200 map: (250, -147) gives tx 0.25 and tZ 1147 / 2294 =
            // 0.5, which maps to (-50, 0).
            Vector2 sizePx = mapArea.rect.size;
            return new Vector2((resolvedX - 0.5f) * sizePx.x,
                (tZ - 0.5f) * sizePx.y);
        }

        // Half-field mapping: x spans the full width, z runs from this team's canyon edge to its
        // back line.
        float tX = Mathf.InverseLerp(XMin, XMax, worldX);
        // 0 at the canyon, 1 at this team's back line
        float tZ2 = owner.Team.Value == 1
            ? Mathf.InverseLerp(Team1ZCanyon, Team1ZBack, worldZ)
            : Mathf.InverseLerp(Team2ZCanyon, Team2ZBack, worldZ);
        // Team 1's x is mirrored.
        float fx = owner.Team.Value == 1 ? 1f - tX : tX;
        // Example, team 1 on a 200×200 map: (250, 500) gives fx 0.75 and fy 0.5, so (50, 0); team
        // 2's (250, -794) maps to (-50, 0).
        float fy = 1f - tZ2; // canyon at the top
        Vector2 size = mapArea.rect.size;
        // The size comes from mapArea's current rect, so markers follow any resize on their next
        // placement.
        return new Vector2((fx - 0.5f) * size.x, (fy - 0.5f) * size.y);
    }

    // Street grid of each team's road network, drawn as thin lines
    void BuildStreetLines()
    {
        // Set first, so the grid is stamped once per layout id even when the prefab is missing.
        builtStreetLines = true;
        if (streetLinePrefab == null || mapArea == null) return;
        // Whole-map modes draw both teams' grids, half-field modes only the player's own.
        if (UsesWholeMapCoordinates)
        {
            BuildStreetLinesForTeam(1);
            BuildStreetLinesForTeam(2);
        }
        else
            BuildStreetLinesForTeam(owner.Team.Value);
    }

    // Only drawn where the team's roads exist: 8 columns and 6 rows across its half
    void BuildStreetLinesForTeam(int team)
    {
        // GameObject.Find only sees active objects, so the grid is drawn only when that team's
        // road parent exists and is active.
        if (GameObject.Find(team == 1 ? "Roads_Team1" : "Roads_Team2") == null) return;
        // Fixed grid extents: team 1's streets span z 150 to 830, team 2's span z -1124 to -444.
        float zn = team == 1 ? 150f : -1124f, zf = team == 1 ? 830f : -444f;
        // 8 columns from x 50 to 950, about 128.6 m apart.
        float x0 = 50f, spacingX = 900f / 7f;                          // 8 columns
        // 6 rows 136 m apart; team 1's rows sit at z 150, 286, 422, 558, 694 and 830.
        float z0 = zn, spacingZ = (zf - zn) / 5f;                      // 6 rows
        for (int c = 0; c <= 7; c++)
        {
            float x = x0 + spacingX * c;
            PlaceLine(x, zn, x, zf); // column
        }
        for (int r = 0; r <= 5; r++)
        {
            float z = z0 + spacingZ * r;
            PlaceLine(50f, z, 950f, z); // row
        }
    }

    /// <summary>
    /// Draws an axis-aligned line of the street prefab between two world points and returns it so
    /// callers can recolour it.
    /// </summary>
    RectTransform PlaceLine(float x0, float z0, float x1, float z1)
    {
        RectTransform seg = Instantiate(streetLinePrefab, mapArea);
        seg.gameObject.SetActive(true);
        Vector2 a = WorldToMapPoint(x0, z0);
        Vector2 b = WorldToMapPoint(x1, z1);
        // Centred between the projected ends; the prefab's own anchor and pivot are assumed to be
        // centred like the other markers.
        seg.anchoredPosition = (a + b) * 0.5f;
        Vector2 d = b - a;
        // The longer map span becomes the length and the other side is 3 points thick. No mapping
        // here swaps x with z, so world-aligned lines stay aligned on the map.
        seg.sizeDelta = Mathf.Abs(d.x) > Mathf.Abs(d.y) ? new Vector2(Mathf.Abs(d.x), 3f) : new Vector2(3f, Mathf.Abs(d.y));
        return seg;
    }

    // In full-playfield modes each canyon bridge gets a sand-coloured line across the canyon
    void BuildBridgeLines()
    {
        // Set first; bridges are only drawn in Juggernaut and Battle Royale, not in the other
        // whole-map modes.
        builtBridgeLines = true;
        // Also depends on IsFullPlayfieldMode for the mode check.
        if (streetLinePrefab == null || mapArea == null || !IsFullPlayfieldMode) return;
        // Every active map root that has bridges contributes, not just the first one.
        foreach (MapRoot root in FindObjectsOfType<MapRoot>(true))
        {
            if (!root.gameObject.activeSelf || root.canyonBridges == null) continue;
            foreach (Transform bridge in root.canyonBridges)
            {
                if (bridge == null) continue;
                // Each bridge is drawn at its own x straight across the canyon from z 0 to -294,
                // whatever its actual z or length.
                Image img = PlaceLine(bridge.position.x, Team1ZCanyon, bridge.position.x, Team2ZCanyon).GetComponent<Image>();
                if (img != null) img.color = new Color(0.85f, 0.75f, 0.45f, 1f);
            }
        }
    }
}
