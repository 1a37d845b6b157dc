using UnityEngine;

/// <summary>
/// The root of one map in the scene: its id, spawn points, gauntlet rings, canyon bridges, fog and
/// sky settings, and the sky city cloud layout. Only the selected map's root is active.
/// </summary>
public class MapRoot : MonoBehaviour
{
    [Header("Identity")]
    public string mapId;

    [Header("Spawns")]
    public Transform[] team1SpawnPoints;
    public Transform[] team2SpawnPoints;

    [Header("Gauntlet")]
    public Transform[] gauntletCheckpoints;
    public float gauntletCheckpointRadius = 9f;
    public float missileSpeedMultiplier = 1f;

    [Header("Canyon")]
    public Transform[] canyonBridges;
    public Transform[] canyonEdgeWalls;

    [Header("Atmosphere")]
    public bool useFog;
    public Color fogColor = new Color(0.6f, 0.65f, 0.7f);
    public float fogDensity = 0.002f;
    public Material skyboxMaterial;

    [Header("Sky City clouds")]
    public bool skyCityClouds;
    public Material skyCityCloudMaterial;
    public Color skyCityCloudTint = Color.white;
    public int skyCityCloudSeed = 1;
    public Vector2 skyCityPlayfieldX = new Vector2(0f, 1000f);
    public Vector2 skyCityPlayfieldZ = new Vector2(-1294f, 1000f);
    public int skyCityRingClouds = 60;
    public float skyCityRingInset = 40f;
    public float skyCityRingDepth = 200f;
    public Vector2 skyCityRingSize = new Vector2(60f, 140f);
    public Vector2 skyCityRingTop = new Vector2(-20f, 40f);
    public int skyCityCanyonClouds = 30;
    public Vector2 skyCityCanyonZ = new Vector2(-294f, 0f);
    public double skyCityCanyonWallBias = 0.6;
    public Vector2 skyCityCanyonSize = new Vector2(40f, 90f);
    public Vector2 skyCityCanyonTop = new Vector2(-40f, 10f);

    private int authoredCheckpointCount = -1;

    /// <summary>
    /// How many gauntlet rings the map itself carries, counted before any extra ring is cloned
    /// into <see cref="gauntletCheckpoints"/>.
    /// </summary>
    public int AuthoredGauntletCheckpointCount
    {
        get
        {
            if (authoredCheckpointCount < 0)
                authoredCheckpointCount = gauntletCheckpoints != null ? gauntletCheckpoints.Length : 0;
            return authoredCheckpointCount;
        }
    }

    private void Awake()
    {
        // Counted once the authored array is in place; a root built in code gets its count on
        // first read instead.
        if (gauntletCheckpoints != null && gauntletCheckpoints.Length > 0)
            authoredCheckpointCount = gauntletCheckpoints.Length;
    }
}
