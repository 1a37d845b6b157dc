using System;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Host;

/// <summary>
/// What the Unity scene held, built in code before the scene loads: the network manager, the
/// maps, GameManager and MissileCommandDirector as scene network objects, the UI canvases, the
/// menu and the prefab templates the code instantiates or spawns. Scene objects get their
/// inspector references before they wake, as a loaded scene does.
/// </summary>
public static partial class MainScene
{
    const int ObstacleLayer = 6, PlayerLayer = 7;
    const string FirstMap = "classic_canyon";

    /// <summary>The prefab templates: registered resources, asleep and out of the scene.</summary>
    sealed class Prefabs
    {
        public GameObject player, missile, decoy, buff, bonusFlag, interceptorShot, xrayBeacon, explosion,
            fireworkRed, fireworkBlue, mcBuilding, mcSilo;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Build()
    {
        Prefabs p = BuildPrefabs();

        NetworkManager nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        foreach (GameObject go in new[] { p.player, p.missile, p.decoy, p.buff, p.bonusFlag })
            nm.SpawnablePrefabs.AddObject(go.GetComponent<NetworkObject>(), true);

        // Everything below is built asleep and woken together, as a scene load does.
        var roots = new System.Collections.Generic.List<GameObject>();
        foreach (string id in RaceTracks.MapIds()) roots.Add(BuildMap(id));
        GameObject gameManager = BuildGameManager(p);
        roots.Add(gameManager);
        GameObject gameUi = BuildGameUi(gameManager.GetComponent<GameManager>(), out McTallyBoard tally);
        roots.Add(BuildDirector(p, tally));
        roots.Add(gameUi);
        roots.Add(BuildMenu(p));
        roots.Add(Scene("EventSystem", typeof(EventSystem)));
        // Only the first map is switched on; GameManager switches maps as matches choose them.
        foreach (GameObject go in roots)
            go.SetActive(go.GetComponent<MapRoot>() is not MapRoot map || map.mapId == FirstMap);
    }

    // ─── Scene objects ───────────────────────────────────────────────────────

    /// <summary>A root scene object, asleep until Build wakes it.</summary>
    static GameObject Scene(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    static GameObject BuildGameManager(Prefabs p)
    {
        GameObject go = Scene("GameManager", typeof(NetworkObject));
        GameManager gm = go.AddComponent<GameManager>();
        gm.buffPrefab = p.buff;
        gm.decoyMissilePrefab = p.decoy;
        gm.bonusFlagPrefab = p.bonusFlag;
        gm.fireworkRedClusterPrefab = p.fireworkRed;
        gm.fireworkBlueClusterPrefab = p.fireworkBlue;
        return go;
    }

    static GameObject BuildDirector(Prefabs p, McTallyBoard tally)
    {
        GameObject go = Scene("MissileCommandDirector", typeof(NetworkObject));
        MissileCommandDirector mcd = go.AddComponent<MissileCommandDirector>();
        mcd.buildingPrefab = p.mcBuilding;
        mcd.siloPrefab = p.mcSilo;
        mcd.TallyBoard = tally;
        return go;
    }

    // ─── Maps ────────────────────────────────────────────────────────────────

    /// <summary>
    /// One map: flat ground over the whole playfield (x 0..1000, z -1294..1000, the canyon
    /// z -294..0 between the halves), spawn rows at each team's back, a ring course, two bridges
    /// over the canyon and the canyon edge walls, and the named obstacle groups the code looks for.
    /// </summary>
    static GameObject BuildMap(string id)
    {
        GameObject root = Scene("Map_" + id);
        MapRoot map = root.AddComponent<MapRoot>();
        map.mapId = id;
        // The sky city gets its clouds (SkyCityClouds); a blank material stands in for the cloud art.
        map.skyCityClouds = id == "etsuko_town";
        map.skyCityCloudMaterial = new Material(Shader.Find("Particles/Standard Unlit"));
        Transform t = root.transform;

        Box(t, "Ground", new Vector3(500f, -5f, -147f), new Vector3(1000f, 10f, 2294f), 0);

        map.team1SpawnPoints = new Transform[4];
        map.team2SpawnPoints = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            map.team1SpawnPoints[i] = Point(t, "Team1Spawn_" + i, new Vector3(200f + 200f * i, 2f, 850f));
            map.team2SpawnPoints[i] = Point(t, "Team2Spawn_" + i, new Vector3(200f + 200f * i, 2f, -1150f));
        }

        Transform rings = Point(t, "GauntletCheckpoints", Vector3.zero);
        map.gauntletCheckpoints = new Transform[8];
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            map.gauntletCheckpoints[i] = Point(rings, "Checkpoint_" + i,
                new Vector3(500f + 300f * Mathf.Sin(a), 30f + 5f * i, -147f + 600f * Mathf.Cos(a)));
        }

        map.canyonBridges = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            Transform bridge = Point(t, "Bridge_" + i, new Vector3(250f + 500f * i, 0f, -147f));
            GameObject deck = Box(bridge, "Deck", new Vector3(250f + 500f * i, 20f, -147f), new Vector3(14f, 1f, 310f), 0);
            deck.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            map.canyonBridges[i] = bridge;
        }
        map.canyonEdgeWalls = new[]
        {
            Box(t, "CanyonEdgeWall_Team1", new Vector3(500f, 2f, 1f), new Vector3(1000f, 4f, 2f), ObstacleLayer).transform,
            Box(t, "CanyonEdgeWall_Team2", new Vector3(500f, 2f, -295f), new Vector3(1000f, 4f, 2f), ObstacleLayer).transform,
        };

        for (int team = 1; team <= 2; team++)
        {
            float z = team == 1 ? 500f : -800f;
            Transform group = Point(t, "Obstacles_Team" + team, Vector3.zero);
            Box(group, "Blockhouse_" + team + "_0", new Vector3(300f, 4f, z), new Vector3(12f, 8f, 12f), ObstacleLayer);
            Box(group, "Blockhouse_" + team + "_1", new Vector3(700f, 4f, z), new Vector3(12f, 8f, 12f), ObstacleLayer);
            Box(group, "Rock_Big_" + team, new Vector3(500f, 3f, z + 120f), new Vector3(10f, 6f, 10f), ObstacleLayer);
            if (id == "etsuko_town") Point(t, "Roads_Team" + team, new Vector3(500f, 0f, z));
        }
        return root;
    }

    static Transform Point(Transform parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go.transform;
    }

    /// <summary>A cube of the given world centre and size (its BoxCollider included).</summary>
    static GameObject Box(Transform parent, string name, Vector3 centre, Vector3 size, int layer)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.layer = layer;
        go.transform.SetParent(parent, false);
        go.transform.position = centre;
        go.transform.localScale = size;
        return go;
    }

    // ─── Prefab templates ────────────────────────────────────────────────────

    /// <summary>A prefab root: registered as a resource before anything is added, so it never wakes.</summary>
    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        Engine.RegisterResource("Prefabs/" + name, go);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>A primitive's mesh and renderer without its collider.</summary>
    static GameObject Shape(Transform parent, string name, PrimitiveType type, Vector3 localPos, Vector3 scale)
    {
        GameObject go = GameObject.CreatePrimitive(type);
        UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = scale;
        go.layer = parent.gameObject.layer;
        return go;
    }

    static Prefabs BuildPrefabs()
    {
        var p = new Prefabs();
        p.explosion = Prefab("Explosion", typeof(ParticleSystem));
        p.fireworkRed = Prefab("FireworkRedCluster", typeof(ParticleSystem));
        p.fireworkBlue = Prefab("FireworkBlueCluster", typeof(ParticleSystem));

        p.interceptorShot = Prefab("InterceptorShot", typeof(InterceptorShot));
        Shape(p.interceptorShot.transform, "Mesh", PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.8f);

        p.missile = Prefab("Missile", typeof(NetworkObject), typeof(AudioSource));
        Shape(p.missile.transform, "Body", PrimitiveType.Capsule, Vector3.zero, new Vector3(0.6f, 1.2f, 0.6f))
            .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        new GameObject("SmokeTrail", typeof(ParticleSystem)).transform.SetParent(p.missile.transform, false);
        Missile missile = p.missile.AddComponent<Missile>();
        missile.playerLayer = 1 << PlayerLayer;
        missile.blastObstructionMask = 1 << ObstacleLayer;
        missile.collisionMask = 1 | (1 << ObstacleLayer) | (1 << PlayerLayer);
        missile.explosionVfx = p.explosion;
        missile.interceptorShotPrefab = p.interceptorShot;

        p.decoy = Prefab("DecoyMissile", typeof(NetworkObject), typeof(AudioSource));
        Shape(p.decoy.transform, "Body", PrimitiveType.Capsule, Vector3.zero, new Vector3(0.6f, 1.2f, 0.6f))
            .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        p.decoy.AddComponent<DecoyMissile>().explosionVfx = p.explosion;

        p.buff = Prefab("BuffPickup", typeof(NetworkObject));
        Trigger(p.buff, 3f);
        Shape(p.buff.transform, "Visual", PrimitiveType.Cube, Vector3.up, Vector3.one * 1.5f);
        p.buff.AddComponent<BuffPickup>().beacon =
            Shape(p.buff.transform, "Beacon", PrimitiveType.Cylinder, Vector3.up * 20f, new Vector3(1f, 20f, 1f)).transform;

        p.bonusFlag = Prefab("BonusFlag", typeof(NetworkObject));
        Trigger(p.bonusFlag, 3f);
        BonusFlag flag = p.bonusFlag.AddComponent<BonusFlag>();
        flag.visual = Shape(p.bonusFlag.transform, "Visual", PrimitiveType.Cube, Vector3.up * 2f, new Vector3(0.2f, 4f, 2f)).transform;
        flag.beacon = Shape(p.bonusFlag.transform, "Beacon", PrimitiveType.Cylinder, Vector3.up * 20f, new Vector3(1f, 20f, 1f)).transform;

        p.xrayBeacon = Prefab("XRayBeacon", typeof(XRayBeacon));
        Shape(p.xrayBeacon.transform, "Marker", PrimitiveType.Sphere, Vector3.up * 4f, Vector3.one * 2f);

        // Plain blocks: the director's synthetic stand-ins for the city and silo models.
        p.mcBuilding = Block("McBuilding", new Vector3(10f, 24f, 10f));
        p.mcSilo = Block("McSilo", new Vector3(12f, 12f, 12f));

        p.player = BuildPlayer(p);
        return p;
    }

    static GameObject Block(string name, Vector3 scale)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.localScale = scale;
        Engine.RegisterResource("Prefabs/" + name, go);
        return go;
    }

    static void Trigger(GameObject go, float radius)
    {
        SphereCollider c = go.AddComponent<SphereCollider>();
        c.isTrigger = true;
        c.radius = radius;
        c.center = Vector3.up;
    }
}
