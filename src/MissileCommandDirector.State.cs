/*
 * Holds the director's shared state and the geometry and round math that depend only on it. The
 * synced values (phase, round, board seed, difficulty, silo count, the building list) are what
 * clients read. Board positions are never synced: metros, buildings and silos are rebuilt from
 * BoardSeed, so every client lays out the same board, and each cache rebuilds lazily the first
 * time it is queried after the seed, the defender side or a count changes. The round math turns
 * the round number, the defender count and the difficulty into volley sizes, speeds, target
 * counts, multipliers, escalation steps and the smart-bomb schedule. Awake registers the singleton
 * that static checks such as ShouldRetireLocalObjects read.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Missile Command mode: the director's state — the synced round state, the board geometry and
/// round math, the inspector tunables, the runtime collections and the types the other pieces use.
/// </summary>
public partial class MissileCommandDirector : NetworkBehaviour
{
    /// <summary>
    /// Set in Awake, so it is null until a director wakes, and the last director to wake replaces
    /// any earlier one; ShouldRetireLocalObjects treats null as a reason to retire.
    /// </summary>
    public static MissileCommandDirector Instance { get; private set; }

    /// <summary>The round's phases, synced through <see cref="CurrentPhase"/> as an int.</summary>
    public enum Phase { Idle, Briefing, Incoming, RoundTally, Finished }

    /// <summary>Where a warhead came from; picks its contrail colour. Silo launches are 0.</summary>
    public enum IncomingSource : byte { Silo, Bomber, FastBomber, Satellite, FastSatellite }

    /// <summary>One booked silo launch of the round's volley.</summary>
    public struct PendingLaunch
    {
        public float At { get; set; }
        public int Silo { get; set; }
        public int Metro { get; set; }
        public int Slot { get; set; }
        public float Speed { get; set; }
    }

    /// <summary>A booked bomber or satellite pass: its path, payload and drop schedule.</summary>
    public struct CarrierPlan
    {
        public int Id { get; set; }
        public McCarrier.Kind Kind { get; set; }
        public bool Fast { get; set; }
        public float At { get; set; }
        public Vector3 From { get; set; }
        public Vector3 To { get; set; }
        public float Speed { get; set; }
        public float HitRadius { get; set; }
        public List<int> DropMetros { get; set; }
        public List<int> DropSlots { get; set; }
        public List<float> DropDelays { get; set; }
        public List<McGroundAttacker.Variant> SpiderKinds { get; set; }
        public List<float> SpiderDelays { get; set; }
        /// <summary>Seconds the pass spends over the defender side.</summary>
        public float Crossing { get; set; }
        /// <summary>Seconds the pass spends where it may still release.</summary>
        public float ReleaseSeconds { get; set; }
    }

    /// <summary>A carrier on the field (server): its copy, its plan and how far its drops got.</summary>
    public class LiveCarrier
    {
        public McCarrier Carrier { get; set; }
        /// <summary>
        /// CarrierPlan is a struct, so this property hands back a copy: changing a field requires
        /// reading Plan, editing the copy and assigning it back. The lists inside the plan are
        /// still shared references.
        /// </summary>
        public CarrierPlan Plan { get; set; }
        /// <summary>
        /// Cursors recording how far this carrier's drops and spider releases have progressed; both
        /// start at 0.
        /// </summary>
        public int NextDrop { get; set; }
        public int NextSpider { get; set; }
        /// <summary>When it first crossed onto the defender side; -1 until then.</summary>
        public float EnteredAt { get; set; } = -1f;
    }

    /// <summary>A booked smart bomb.</summary>
    public class SmartBombPlan
    {
        /// <summary>
        /// Unlike PendingLaunch and CarrierPlan this is a class, so edits made through a list
        /// element change the stored plan itself.
        /// </summary>
        public int Id { get; set; }
        public float At { get; set; }
        public Vector3 From { get; set; }
        public Vector3 To { get; set; }
        public int Metro { get; set; }
        public int Slot { get; set; }
        public float Speed { get; set; }
    }

    /// <summary>From <see cref="fromRound"/> on (until the next step), each round books this many
    /// bombers and satellites, and each bomber carries this many spiders.</summary>
    [Serializable]
    public class EscalationStep
    {
        /// <summary>
        /// EscalationFor picks the step with the highest fromRound not past the round, so the
        /// array's order does not matter; zero counts mean none of that carrier.
        /// </summary>
        public int fromRound = 1;
        public int bombers;
        public int satellites;
        public int spidersPerBomber;
    }

    /// <summary>Per-difficulty scales for the carriers and the ground attack.</summary>
    [Serializable]
    public class DifficultyTuning
    {
        public float carrierSpeedScale = 1f;
        public float spiderSpeedScale = 1f;
        public float spiderWeaveScale = 1f;
        public float mixRampScale = 1f;        // >1 stretches the spider mix ramp (gentler)
        public int bomberVolleyPerMultiplier = 2;
        public int smartBombFirstLevel = 2;    // multiplier level whose first round brings smart bombs; 0 = never
    }

    // ================================================================ synced state

    public readonly SyncVar<int> CurrentPhase = new SyncVar<int>((int)Phase.Idle);
    /// <summary>
    /// Feeds ScoreMultiplier through MultiplierForRound.
    /// </summary>
    public readonly SyncVar<int> RoundNumber = new SyncVar<int>(0);
    /// <summary>The board's seed: every client derives the same board from it. 0 = no board.</summary>
    public readonly SyncVar<int> BoardSeed = new SyncVar<int>(0);
    /// <summary>
    /// Stored as an int and cast back in DifficultyNow; DifficultyTuningNow maps Easy and Hard to
    /// their own tuning and every other value to normalTuning.
    /// </summary>
    public readonly SyncVar<int> Difficulty = new SyncVar<int>((int)BotController.BotDifficulty.Normal);
    /// <summary>The server.cfg smart-bomb level for this match; -1 = the difficulty's own.</summary>
    public readonly SyncVar<int> SmartBombLevelOverride = new SyncVar<int>(-1);
    /// <summary>
    /// SiloPosition treats any value below 1 as a single silo.
    /// </summary>
    public readonly SyncVar<int> SiloCount = new SyncVar<int>(0);
    public readonly SyncVar<int> VolleySizeThisRound = new SyncVar<int>(0);
    public readonly SyncVar<int> IncomingInFlight = new SyncVar<int>(0);
    public readonly SyncVar<float> PhaseSecondsRemaining = new SyncVar<float>(0f);
    /// <summary>
    /// Flips DefenderSideSign; because the board and silo caches key on that sign, a change
    /// rebuilds both on their next query.
    /// </summary>
    public readonly SyncVar<bool> DefendersOnLowZ = new SyncVar<bool>(false);
    /// <summary>One entry per building, metro-major (<see cref="BuildingIndex"/>).</summary>
    public readonly SyncList<bool> BuildingAlive = new SyncList<bool>();

    // ================================================================ inspector tunables

    [Header("Board")]
    public int metroCount = 6;
    /// <summary>
    /// Also the stride of BuildingIndex, so changing it reshapes the metro-major BuildingAlive
    /// indexing and rebuilds the building cache.
    /// </summary>
    public int buildingsPerMetro = 6;
    public float cityRowDepth = 650f;          // metro row, measured from the canyon into the defender side
    public float metroEdgeMargin = 110f;       // outermost metros stay this far inside the playfield
    /// <summary>
    /// Metro centres move up to this far either way in x from their even spacing.
    /// </summary>
    public float metroSpacingJitter = 20f;
    public float metroDepthJitter = 30f;
    public float buildingSpacing = 18f;        // grid pitch inside a metro
    public float siloDepth = 700f;             // attackers' silo row, from the canyon into their side
    /// <summary>
    /// SiloMuzzle adds this much height to the silo's ground position.
    /// </summary>
    public float siloMuzzleHeight = 10f;
    /// <summary>
    /// Respawn distance past the city row, away from the canyon; TryGetRespawnBehindCities adds up
    /// to 15 either way.
    /// </summary>
    public float respawnBehindCities = 90f;
    public int silosBase = 2;
    public int silosPerPlayer = 1;
    public int silosMax = 6;
    public GameObject buildingPrefab;
    public GameObject siloPrefab;
    public Color metroColor = new Color(0.55f, 0.75f, 0.95f);
    public Color siloColor = new Color(0.8f, 0.3f, 0.25f);
    public float rubbleSpread = 1.15f;
    public float rubbleHeightFraction = 0.18f;
    public GameObject rubbleFirePrefab;
    public float rubbleFireScale = 1f;
    public int rubbleFirePerimeterCount = 4;
    public float rubbleFirePerimeterFraction = 0.8f;
    public float rubbleFirePerimeterScale = 0.6f;
    public float rubbleFireDensity = 1f;
    public bool hideAllMapObstacles = false;
    public float obstacleClearanceFromBoard = 8f;

    [Header("Rounds")]
    public float firstBriefingSeconds = 8f;
    public float briefingSeconds = 5f;
    public float roundTallySeconds = 6f;
    public float endScreenDelaySeconds = 4f;
    public float incomingPhaseHardCapSeconds = 60f;
    /// <summary>
    /// VolleyFor example with round 3 and three defenders: 8 + 2·2 = 12, scaled by 1 + 0.35·2 =
    /// 1.7, gives 20.4, which rounds to 20 and stays under volleyMax.
    /// </summary>
    public int volleyBase = 8;
    public int volleyPerRound = 2;
    public float volleyPerExtraDefender = 0.35f;
    public int volleyMax = 60;
    /// <summary>
    /// SpeedForRound example: round 5 gives 70 × (1 + 0.1·4) = 98; the 260 cap is first reached
    /// around round 29.
    /// </summary>
    public float incomingSpeedBase = 70f;
    public float incomingSpeedPerRound = 0.1f;  // +10% per round over round 1
    public float incomingSpeedMax = 260f;
    public int batteryShotsPerRound = 10;
    public int pointsPerSavedMetro = 100;
    public int pointsPerIntercept = 25;
    public int pointsPerBomberKill = 100;
    public int pointsPerSatelliteKill = 100;
    public int pointsPerSmartBombKill = 125;
    public int pointsPerGroundAttackerKill = 50;
    /// <summary>
    /// With smartBombFirstLevel 3 and no override, easy sees its first smart bombs in round 5.
    /// </summary>
    public DifficultyTuning easyTuning = new DifficultyTuning
    {
        carrierSpeedScale = 0.85f, spiderSpeedScale = 0.8f, spiderWeaveScale = 0.7f, mixRampScale = 1.5f,
        bomberVolleyPerMultiplier = 1, smartBombFirstLevel = 3
    };
    /// <summary>
    /// Used for Normal and for any difficulty value that is neither Easy nor Hard.
    /// </summary>
    public DifficultyTuning normalTuning = new DifficultyTuning();
    /// <summary>
    /// With smartBombFirstLevel 1 and no override, hard brings smart bombs from round 1.
    /// </summary>
    public DifficultyTuning hardTuning = new DifficultyTuning
    {
        carrierSpeedScale = 1.15f, spiderSpeedScale = 1.2f, spiderWeaveScale = 1.3f, mixRampScale = 0.7f,
        bomberVolleyPerMultiplier = 3, smartBombFirstLevel = 1
    };

    [Header("Silo volleys")]
    public int launchesPerSiloBatch = 2;
    public float withinSiloLaunchStagger = 1.2f;
    public float batchPauseSeconds = 6f;
    public float siloBurstPhaseSpread = 1f;
    public float arcHeight = 220f;
    public float arcHeightVariance = 0.3f;
    public float incomingSpeedVariance = 0.12f;
    public float lateralJitter = 0.35f;
    public float lateralSpreadMax = 120f;
    public float lastCitySpreadBoost = 1.8f;
    public float incomingBlastRadius = 14f;
    public float incomingPlayerKillRadius = 12f;
    public GameObject incomingMissilePrefab;
    public GameObject impactVfxPrefab;
    public GameObject interceptVfxPrefab;
    public GameObject buildingHitVfxPrefab;
    public AudioClip impactSfx;
    public AudioClip incomingLaunchSfx;
    public Color playerContrail = new Color(0.3f, 0.8f, 1f);
    public float cityHitFireScale = 1f;
    public float cityHitFireHeightStretch = 1.2f;
    public float cityHitFireSpeed = 1f;
    public float cityHitFireSeconds = 6f;
    public float cityHitDebrisScale = 1f;
    public float cityHitDebrisSpeed = 1f;
    public float cityHitDebrisSeconds = 5f;

    [Header("Carriers")]
    public EscalationStep[] escalationTable =
    {
        new EscalationStep { fromRound = 2, bombers = 1 },
        new EscalationStep { fromRound = 3, bombers = 1, satellites = 1, spidersPerBomber = 2 },
        new EscalationStep { fromRound = 5, bombers = 2, satellites = 1, spidersPerBomber = 3 },
        new EscalationStep { fromRound = 7, bombers = 2, satellites = 2, spidersPerBomber = 4 },
        new EscalationStep { fromRound = 9, bombers = 3, satellites = 2, spidersPerBomber = 5 },
    };
    public float bomberSpeed = 90f;
    public float satelliteSpeedMultiplier = 1.3f;
    /// <summary>
    /// Chance per RollCarrierPace call; 0.2 makes roughly one carrier in five fast.
    /// </summary>
    public float carrierFastChance = 0.2f;
    public float carrierFastMultiplier = 1.5f;
    public Vector2 bomberAltitude = new Vector2(140f, 200f);
    public Vector2 satelliteAltitude = new Vector2(220f, 300f);
    public float bomberHitRadius = 14f;
    public float satelliteHitRadius = 10f;
    public float carrierMaxShareOfVolley = 0.4f;
    public float carrierArrivalSpreadSeconds = 10f;
    public float carrierApproachFanDegrees = 25f;
    public float carrierDropMinGapSeconds = 0.35f;
    public float carrierReleaseBufferUnits = 30f;
    public float carrierDropSpeedMultiplier = 1.2f;
    public float carrierDropArcHeight = 20f;
    public float carrierKillBlastRadius = 45f;
    public float carrierKillVfxScale = 3f;
    public float carrierLoopVolume = 0.6f;
    public float carrierLoopMaxDistance = 900f;
    public float bomberVolleyAfterSpidersSeconds = 1f;
    public bool silosWaitForFirstCarrier = true;
    public float siloHoldMaxSeconds = 15f;
    public GameObject bomberPrefab;
    public GameObject satellitePrefab;
    public GameObject bomberKillVfxPrefab;
    public GameObject satelliteKillVfxPrefab;
    public float bomberModelScale = 1f;
    public float satelliteModelScale = 1f;
    public float bomberYawOffset = 0f;
    public float satelliteYawOffset = 0f;
    public Vector3[] bomberEngineFlareOffsets = { new Vector3(-6f, 0f, -8f), new Vector3(6f, 0f, -8f) };
    public float bomberEngineFlareScale = 1f;
    public float bomberEngineTrailDensity = 0.5f;
    public AudioClip bomberLoopSfx;
    public AudioClip bomberEnterSfx;
    public AudioClip satelliteLoopSfx;
    public AudioClip satelliteEnterSfx;
    public Color satelliteBeaconColor = new Color(1f, 0.25f, 0.2f);
    public float satelliteBeaconFlashSize = 6f;
    public float satelliteBeaconGlowSize = 12f;
    public float satelliteBeaconFlashSeconds = 0.15f;
    public float satelliteBeaconGlowAlpha = 0.35f;
    public float satelliteBeepIntervalSeconds = 1.2f;
    public float satelliteEmissionStrength = 3f;

    [Header("Smart bombs")]
    public float smartBombSpeed = 45f;
    public Vector2 smartBombAltitude = new Vector2(160f, 240f);
    public float smartBombAvoidMargin = 20f;
    public float smartBombAvoidStrength = 1.5f;
    public float smartBombMinForward = 0.35f;
    public float smartBombTurnRateDegrees = 90f;
    public float smartBombShotAwarenessSeconds = 1.2f;
    public float smartBombJinkUnitsPerSecond = 14f;
    public float smartBombJinkHz = 0.7f;
    public float smartBombDodgeSpeedMultiplier = 1.6f;
    public float smartBombHitRadius = 6f;
    public float smartBombBlastRadius = 40f;
    public float smartBombVisualSize = 5f;
    public float smartBombSnapshotHz = 10f;
    public float smartBombKillVfxScale = 3f;
    public float smartBombLoopVolume = 0.7f;
    public float smartBombLoopMaxDistance = 700f;
    public GameObject smartBombKillVfxPrefab;
    public AudioClip smartBombLoopSfx;

    [Header("Ground attackers")]
    public float crawlerSpeed = 7f;
    public float runnerSpeed = 11f;
    public float bruteSpeed = 5f;
    public Vector3 groundMixAtFirstRound = new Vector3(1f, 0f, 0f);       // crawler, runner, brute
    public Vector3 groundMixAtFullStrength = new Vector3(0.5f, 0.3f, 0.2f);
    public int groundMixRoundsToFullStrength = 6;
    public float spiderDropFrontMargin = 30f;
    public float spiderDropLateralSpread = 12f;
    public float spiderDropWindowFraction = 0.8f;
    public float groundAttackerFallSpeed = 45f;
    public float groundAttackerHitRadius = 2.5f;
    public float groundAttackerReachRadius = 3.5f;
    public float groundZigzagStrength = 0.6f;
    public float groundZigzagFrequency = 2.4f;
    public float groundAttackerChitterVolume = 0.5f;
    public float groundAttackerChitterMaxDistance = 60f;
    public float groundAttackerStepVolume = 0.6f;
    public float groundAttackerStepMaxDistance = 40f;
    public float groundAttackerCorrectionInterval = 1f;
    public int groundAttackerLethalAmmo = 0;
    public int groundAttackerKillPenalty = 50;
    public float groundAttackerAmmoPenalty = 0.25f;
    public float groundAttackerHitFlashSeconds = 2.5f;
    // Seconds of the death explosion when a spider kills a defender.
    public float groundKillHoldSeconds = 0.9f;
    public float groundDeathSfxWindowSeconds = 0.5f;
    public float groundNoticeSeconds = 6f;
    public float groundLaserKillVfxScale = 1.5f;
    public float groundLaserScorchVfxScale = 1f;
    public float spiderKillPuffScale = 2f;
    public float spiderStrikePuffScale = 1.2f;
    public GameObject spiderLaserDeathPrefab;
    public GameObject spiderStrikePuffPrefab;
    public GameObject bomberFlarePrefab;

    [Header("Ammo crates")]
    public int ammoCrateFirstRound = 2;
    public float ammoCratesPerDefender = 0.5f;
    public Vector2 ammoCrateDropRing = new Vector2(25f, 60f);
    public float ammoCrateMaxStepFromDefender = 6f;
    public float ammoCrateMinFromMetro = 50f;
    public float ammoCratePickupRadius = 3f;
    public float ammoCrateRefillFraction = 0.4f;
    public float ammoCrateMaxMagazines = 2.5f;
    public float ammoCrateScale = 1.5f;
    public float ammoCrateDropHeight = 60f;
    public float ammoCrateFallSpeed = 12f;
    public Color ammoCrateBeaconColor = new Color(0.3f, 1f, 0.4f);
    public float ammoCrateBeaconFlashSize = 3f;
    public float ammoCrateBeaconGlowSize = 6f;
    public float ammoCrateBeaconPeriod = 1f;

    // ================================================================ resources

    public const string GroundHitMessage = "SPIDER STRIKE — BATTERY DRAINED";
    public const string GroundKillMessageFormat = "EATEN BY A SPIDER  -{0}";
    const string SpiderStepResourcePrefix = "McVfx/McSpiderStep_";
    static string AmmoCrateResource => "McVfx/McAmmoCrate";
    static string AmmoCratePickupSfxResource => "Audio/McAmmoPickup";
    static string CityBuildingResourcePath => "McCity";
    static string CityHitFireResource => "McVfx/NukeVerticalExplosionFire";
    static string CityHitDebrisResource => "McVfx/FireExplosionNapalm";
    static string ClassicAlertResource => "Audio/McClassicAlert";
    static string GroundLaserResource => "Audio/McGroundLaser";
    static string SpiderChitterResource => "McVfx/McSpiderChitter";
    static string SpiderDeathResource => "McVfx/McSpiderDeath";
    string BomberFlareResource => "McVfx/McBomberFlare";
    string SpiderLaserDeathResource => "McVfx/McSpiderLaserDeath";
    string SpiderStrikePuffResource => "McVfx/McSpiderStrikePuff";
    /// <summary>City-building pool limits (metres) and the footprint each pick is scaled to.</summary>
    static float CityBuildingMaxHeight => 60f;
    static float CityBuildingMaxFootprint => 40f;
    int CityBuildingTargetFootprint => 12;

    /// <summary>
    /// These are static, so they are shared by every director and persist after an instance is
    /// destroyed; each resource group loads once.
    /// </summary>
    static bool groundResourcesLoaded, classicSoundsLoaded, ammoCrateResourcesLoaded, cityHitVfxLoaded, cityBuildingPoolLoaded;
    static AudioClip groundLaserClip, classicAlertClip, ammoCratePickupClip;
    static AudioClip[] spiderChitterClips = new AudioClip[3];
    static AudioClip[][] spiderStepClips = new AudioClip[3][];
    static GameObject spiderDeathPrefab, ammoCratePrefab, cityHitFirePrefab, cityHitDebrisPrefab;
    static GameObject[] cityBuildingPool;
    AudioClip smartBombLoopFallback;
    bool smartBombLoopLoaded, bomberFlareLoaded, spiderStrikePuffLoaded, warnedNoRubbleFire;

    // ================================================================ runtime

    readonly List<PendingLaunch> pendingLaunches = new List<PendingLaunch>();
    readonly List<CarrierPlan> pendingCarriers = new List<CarrierPlan>();
    readonly List<SmartBombPlan> pendingSmartBombs = new List<SmartBombPlan>();
    /// <summary>
    /// Live objects are keyed by ids drawn from the counters below.
    /// </summary>
    readonly Dictionary<int, IncomingMissile> liveIncoming = new Dictionary<int, IncomingMissile>();
    readonly Dictionary<int, LiveCarrier> liveCarriers = new Dictionary<int, LiveCarrier>();
    readonly Dictionary<int, McSmartBomb> liveSmartBombs = new Dictionary<int, McSmartBomb>();
    readonly Dictionary<int, McGroundAttacker> liveGround = new Dictionary<int, McGroundAttacker>();
    readonly Dictionary<int, McAmmoCrate> liveCrates = new Dictionary<int, McAmmoCrate>();
    readonly Dictionary<int, List<int>> volleySlotBags = new Dictionary<int, List<int>>();
    /// <summary>
    /// Every id counter starts at 1.
    /// </summary>
    int nextIncomingId = 1, nextCarrierId = 1, nextSmartBombId = 1, nextGroundId = 1, nextCrateId = 1;
    int carrierExtraDrops;
    int[] siloPhaseSlots;
    bool siloHoldActive;
    float siloHoldStartedAt;
    /// <summary>
    /// Negative until an end time is set.
    /// </summary>
    float endAt = -1f;
    float nextSmartBombSnapshotAt, nextGroundCorrectionAt, groundNoticeUntil;
    float lastGroundDeathSfxAt = -999f;
    int spiderTargetCursor, groundAnnouncedSeed, debugGroundWaves;
    public string GroundNotice { get; private set; }

    // Client-local board.
    readonly List<GameObject> localBuildings = new List<GameObject>();
    readonly List<GameObject> localBuildingFires = new List<GameObject>();
    readonly List<GameObject> localSilos = new List<GameObject>();
    readonly List<Vector3> localBuildingScales = new List<Vector3>();
    readonly List<Vector3> localBuildingPositions = new List<Vector3>();
    readonly List<Vector3> localBuildingPivotOffsets = new List<Vector3>();
    readonly List<bool> localShownAsRubble = new List<bool>();
    int builtForSeed;
    readonly List<GameObject> mapObstacles = new List<GameObject>();
    bool obstaclesScanned, obstaclesHidden;
    string obstaclesScannedMap;
    int obstaclesEvaluatedSeed = int.MinValue, obstaclesEvaluatedSilos = -1;

    // Board geometry derived from the seed, cached per seed (and silo count).
    Vector3[] metroCache, buildingCache, siloCache;
    /// <summary>
    /// siloCacheCount starts at -1 so the first SiloPosition call always builds, since the count it
    /// compares against is at least 1.
    /// </summary>
    int boardCacheSeed, boardSide, siloCacheSeed, siloSide, siloCacheCount = -1;

    /// <summary>
    /// Backing field for TallyBoard.
    /// </summary>
    McTallyBoard tallyBoard;

    /// <summary>
    /// base.Awake runs before Instance is registered.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        Instance = this;
    }

    // ================================================================ mode and phase

    /// <summary>True while the game is in Missile Command mode.</summary>
    public bool IsActiveMode => GameManager.Instance != null
        && GameManager.Instance.Mode.Value == GameManager.GameMode.MissileCommand;

    /// <summary>
    /// A raw int cast: a synced value outside the enum comes through as an unnamed Phase and
    /// matches none of the checks below.
    /// </summary>
    public Phase PhaseNow => (Phase)CurrentPhase.Value;

    /// <summary>Briefing, incoming or tally: a run is on.</summary>
    public bool RoundIsUnderway => PhaseNow == Phase.Briefing || PhaseNow == Phase.Incoming || PhaseNow == Phase.RoundTally;

    /// <summary>Local Missile Command objects (warheads, carriers, bombs, spiders, crates) remove
    /// themselves when there is no director, no Missile Command mode, or no run.</summary>
    public static bool ShouldRetireLocalObjects => Instance == null || !Instance.IsActiveMode
        || Instance.PhaseNow == Phase.Idle || Instance.PhaseNow == Phase.Finished;

    public BotController.BotDifficulty DifficultyNow => (BotController.BotDifficulty)Difficulty.Value;

    /// <summary>
    /// Easy and Hard get their own tuning; every other difficulty value falls back to normalTuning.
    /// </summary>
    public DifficultyTuning DifficultyTuningNow => DifficultyNow == BotController.BotDifficulty.Easy ? easyTuning
        : DifficultyNow == BotController.BotDifficulty.Hard ? hardTuning : normalTuning;

    /// <summary>The round tally on screen; the scene assigns it, otherwise it is looked up.</summary>
    public McTallyBoard TallyBoard
    {
        get
        {
            // Passing true includes inactive objects, so a board on a deactivated object is still
            // found. A failed search leaves the field null and runs again on the next get.
            if (tallyBoard == null) tallyBoard = FindObjectOfType<McTallyBoard>(true);
            return tallyBoard;
        }
        set { tallyBoard = value; }
    }

    /// <summary>Fallback tally (no tally board): the results line as an announcement.</summary>
    void ShowResults(string text)
    {
        // Shown for at least 2 seconds; with the default 6-second tally it lasts 5.
        if (AnnouncementUI.Instance != null)
            AnnouncementUI.Instance.Show(text, Mathf.Max(2f, roundTallySeconds - 1f), false);
    }

    /// <summary>A client learned that a ground attacker died; a laser kill leaves its scorch mark.</summary>
    void OnGroundKill(Vector3 position, bool lasered)
    {
        // A kill that was not a laser kill plays nothing locally here.
        if (lasered) PlayGroundLaserImpactLocally(position);
    }

    // Smart-bomb scales: speed, dodge speed and shot awareness.
    float SmartBombSpeedBoost => 1.5f;
    float SmartBombDodgeBoost => 1f;
    float SmartBombAwarenessBoost => 1.5f;

    // ================================================================ board geometry

    /// <summary>The playfield's x range (min, max).</summary>
    public Vector2 PlayfieldX => new Vector2(0f, 1000f);

    /// <summary>The middle of the canyon between the two halves of the map.</summary>
    public float CanyonZ => -147f;

    /// <summary>+1 when the defenders hold the high-z half, -1 when the low one.</summary>
    public int DefenderSideSign => DefendersOnLowZ.Value ? -1 : 1;

    public Vector3 TowardAttackers => new Vector3(0f, 0f, -DefenderSideSign);

    /// <summary>
    /// Example: with CanyonZ -147 and the default depth of 650, the row lies at z 503 when
    /// defenders hold high z and at -797 when they hold low z.
    /// </summary>
    public float CityRowZ => CanyonZ + DefenderSideSign * cityRowDepth;

    static float GroundAt(float x, float z)
    {
        // Reports 2 units below the ground height, and 0 when there is no GameManager.
        return GameManager.Instance != null ? GameManager.Instance.GetGroundHeight(x, z) - 2f : 0f;
    }

    // Metro centres along the city row and each metro's buildings on a grid around its centre,
    // jittered by the seed, so every client lays out the same board.
    void EnsureBoardCache()
    {
        // Negative counts are treated as zero.
        int metros = Mathf.Max(0, metroCount), per = Mathf.Max(0, buildingsPerMetro);
        // The cache is reused only when the seed, the defender side and both array sizes still
        // match, so changing any of them rebuilds it.
        if (metroCache != null && boardCacheSeed == BoardSeed.Value && boardSide == DefenderSideSign
            && metroCache.Length == metros && buildingCache.Length == metros * per)
            return;
        boardCacheSeed = BoardSeed.Value;
        boardSide = DefenderSideSign;
        metroCache = new Vector3[metros];
        buildingCache = new Vector3[metros * per];
        // With the 0–1000 playfield and a 110 margin, metro centres span x 110 to 890.
        float lo = Mathf.Min(PlayfieldX.x, PlayfieldX.y) + metroEdgeMargin, hi = Mathf.Max(PlayfieldX.x, PlayfieldX.y) - metroEdgeMargin;
        // A near-square grid: 6 buildings give ceil(√6) = 3 columns and 2 rows.
        int cols = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(per)));
        int rows = Mathf.Max(1, Mathf.CeilToInt(per / (float)cols));
        for (int m = 0; m < metros; m++)
        {
            // A fresh generator per metro, seeded from the board seed and the metro index, so one
            // metro's draws do not depend on how many draws earlier metros made.
            var rng = new System.Random(BoardSeed.Value * 97 + m * 389);
            // With 6 metros, centres sit at 110, 266, 422, 578, 734 and 890 before the jitter of
            // up to ±20.
            float x = Mathf.Lerp(lo, hi, metros == 1 ? 0.5f : m / (float)(metros - 1))
                      + ((float)rng.NextDouble() * 2f - 1f) * metroSpacingJitter;
            float z = CityRowZ + ((float)rng.NextDouble() * 2f - 1f) * metroDepthJitter;
            metroCache[m] = new Vector3(x, GroundAt(x, z), z);
            for (int b = 0; b < per; b++)
            {
                // Building 4 in a 3×2 grid lands at column 1 and row 1: x offset (1 − 1)·18 = 0, z
                // offset (1 − 0.5)·18 = 9, each with up to ±2 more.
                float bx = x + (b % cols - (cols - 1) * 0.5f) * buildingSpacing + ((float)rng.NextDouble() - 0.5f) * 4f;
                float bz = z + (b / cols - (rows - 1) * 0.5f) * buildingSpacing + ((float)rng.NextDouble() - 0.5f) * 4f;
                // Metro-major, matching BuildingIndex.
                buildingCache[m * per + b] = new Vector3(bx, GroundAt(bx, bz), bz);
            }
        }
    }

    public Vector3 MetroCenter(int i)
    {
        EnsureBoardCache();
        // An out-of-range metro yields a point on the city row at x 0 and height 0.
        return i >= 0 && i < metroCache.Length ? metroCache[i] : new Vector3(0f, 0f, CityRowZ);
    }

    public Vector3 BuildingPosition(int m, int b)
    {
        EnsureBoardCache();
        int i = BuildingIndex(m, b);
        // An out-of-range building falls back to its metro's centre, which may fall back in turn.
        return i >= 0 && i < buildingCache.Length ? buildingCache[i] : MetroCenter(m);
    }

    public int BuildingIndex(int metro, int slot)
    {
        // No range check; with 6 per metro, metro 2 slot 3 maps to 15.
        return metro * buildingsPerMetro + slot;
    }

    /// <summary>The attackers' launch silos, spread along a row deep in their half.</summary>
    public Vector3 SiloPosition(int i)
    {
        // At least one silo even when SiloCount is 0 or negative.
        int n = Mathf.Max(1, SiloCount.Value);
        // Rebuilt when the seed, the silo count or the defender side changes.
        if (siloCache == null || siloCacheSeed != BoardSeed.Value || siloCacheCount != n || siloSide != DefenderSideSign)
        {
            siloSide = DefenderSideSign;
            siloCacheSeed = BoardSeed.Value;
            siloCacheCount = n;
            siloCache = new Vector3[n];
            // Silos span x 150 to 850, a tighter band than the metros.
            float lo = Mathf.Min(PlayfieldX.x, PlayfieldX.y) + 150f, hi = Mathf.Max(PlayfieldX.x, PlayfieldX.y) - 150f;
            for (int s = 0; s < n; s++)
            {
                // Different seed constants from the metro generator, so silo draws do not repeat
                // the metros' draws.
                var rng = new System.Random(BoardSeed.Value * 59 + s * 211);
                float x = Mathf.Lerp(lo, hi, n == 1 ? 0.5f : s / (float)(n - 1)) + ((float)rng.NextDouble() * 2f - 1f) * 25f;
                // On the attackers' side: with defenders on high z and the default depth of 700, z
                // is -847 ± 40.
                float z = CanyonZ - DefenderSideSign * siloDepth + ((float)rng.NextDouble() * 2f - 1f) * 40f;
                siloCache[s] = new Vector3(x, GroundAt(x, z), z);
            }
        }
        // The index is clamped, so any out-of-range silo returns the nearest end silo.
        return siloCache[Mathf.Clamp(i, 0, n - 1)];
    }

    public Vector3 SiloMuzzle(int silo)
    {
        return SiloPosition(silo) + Vector3.up * siloMuzzleHeight;
    }

    public int BuildingsAliveIn(int i)
    {
        int alive = 0;
        // Counts the slots from 0 to buildingsPerMetro − 1 for which SlotIsAlive holds.
        for (int s = 0; s < buildingsPerMetro; s++)
            if (SlotIsAlive(i, s)) alive++;
        return alive;
    }

    public bool MetroIsLevelled(int m)
    {
        // With buildingsPerMetro at 0 every metro counts as levelled.
        return BuildingsAliveIn(m) == 0;
    }

    public int MetrosStanding()
    {
        int standing = 0;
        for (int m = 0; m < metroCount; m++)
            if (!MetroIsLevelled(m)) standing++;
        return standing;
    }

    public int BuildingsStanding()
    {
        int alive = 0;
        // Counts the synced list directly, whatever the metro layout.
        for (int i = 0; i < BuildingAlive.Count; i++)
            if (BuildingAlive[i]) alive++;
        return alive;
    }

    /// <summary>A respawn point behind the city row, once a board exists.</summary>
    public bool TryGetRespawnBehindCities(out Vector3 behindCities)
    {
        behindCities = Vector3.zero;
        // No board exists while the seed is 0, so no point is offered.
        if (!IsActiveMode || BoardSeed.Value == 0 || metroCount <= 0) return false;
        // The x range runs between the first and last metro centres; Min and Max order it either
        // way.
        float lo = MetroCenter(0).x, hi = MetroCenter(metroCount - 1).x;
        float x = UnityEngine.Random.Range(Mathf.Min(lo, hi), Mathf.Max(lo, hi));
        // Example: with the default 90, the point lies 75 to 105 units past the city row on the
        // defenders' side.
        float z = CityRowZ + DefenderSideSign * (respawnBehindCities + UnityEngine.Random.Range(-15f, 15f));
        // Uses the raw ground height, not GroundAt's lowered one, and 2 when there is no
        // GameManager.
        behindCities = new Vector3(x, GameManager.Instance != null ? GameManager.Instance.GetGroundHeight(x, z) : 2f, z);
        return true;
    }

    // ================================================================ round math

    /// <summary>Spawned, playing members of the defending team (bots included).</summary>
    public int DefenderCount()
    {
        int n = 0;
        // Team 1 is counted as the defending team; spectators and unspawned players are skipped.
        foreach (PlayerController p in PlayerController.Active)
            if (p != null && p.IsSpawned && !p.IsSpectating.Value && p.Team.Value == 1) n++;
        return n;
    }

    /// <summary>Silo warheads this round: grows per round and with each defender past the first.</summary>
    public int VolleyFor(int round, int defenders)
    {
        // Example: round 1 with one defender gives 8 × 1 = 8. The result is clamped to at least 1
        // and at most volleyMax, which is itself treated as at least 1.
        float perRound = volleyBase + volleyPerRound * Mathf.Max(0, round - 1);
        float scale = 1f + volleyPerExtraDefender * Mathf.Max(0, defenders - 1);
        return Mathf.Clamp(Mathf.RoundToInt(perRound * scale), 1, Mathf.Max(1, volleyMax));
    }

    public float SpeedForRound(int round)
    {
        // Rounds at or below 1 use the base speed.
        return Mathf.Min(incomingSpeedMax, incomingSpeedBase * (1f + incomingSpeedPerRound * Mathf.Max(0, round - 1)));
    }

    /// <summary>How many standing metros the round's volley is spread over (at least one).</summary>
    public int TargetsForRound(int round, int standingMetros)
    {
        // Integer division adds one target every two rounds: round 1 gives 2, round 4 gives 3,
        // round 5 gives 4, capped by the standing metros and never below 1, even when none stand.
        return Mathf.Clamp(2 + Mathf.Max(0, round - 1) / 2, 1, Mathf.Max(1, standingMetros));
    }

    /// <summary>The classic ladder: ×1 for rounds 1-2, ×2 for 3-4 … up to ×6.</summary>
    public int MultiplierForRound(int round)
    {
        // Integer division: rounds 1–2 give 1, 3–4 give 2, and 11 onward give 6; round 0 clamps up
        // to 1.
        return Mathf.Clamp((round + 1) / 2, 1, 6);
    }

    public int ScoreMultiplier => MultiplierForRound(RoundNumber.Value);

    public EscalationStep EscalationFor(int round)
    {
        // Returns null when the table is missing or no step has started yet.
        EscalationStep pick = null;
        if (escalationTable == null) return null;
        foreach (EscalationStep step in escalationTable)
            if (step != null && step.fromRound <= round && (pick == null || step.fromRound >= pick.fromRound)) pick = step;
        return pick;
    }

    /// <summary>The first round whose bombers carry spiders; int.MaxValue when none do.</summary>
    public int FirstGroundRound
    {
        get
        {
            // int.MaxValue when no step pairs bombers with spiders.
            int first = int.MaxValue;
            if (escalationTable != null)
                foreach (EscalationStep step in escalationTable)
                    if (step != null && step.bombers > 0 && step.spidersPerBomber > 0) first = Mathf.Min(first, step.fromRound);
            return first;
        }
    }

    /// <summary>Warheads each satellite carries.</summary>
    public int SatellitePayloadFor(int round)
    {
        // One more warhead every three rounds: round 1 gives 2, round 10 gives 2 + 9/3 = 5, and
        // round 13 onward reaches the cap of 6.
        return Mathf.Clamp(2 + Mathf.Max(0, round - 1) / 3, 1, 6);
    }

    // The smart-bomb level: a multiplier level (two rounds each), from server.cfg or the difficulty.
    int SmartBombLevel => SmartBombLevelOverride.Value >= 0 ? SmartBombLevelOverride.Value : DifficultyTuningNow.smartBombFirstLevel;

    public string SmartBombFirstLevel => SmartBombLevel > 0 ? SmartBombLevel.ToString() : "never";

    /// <summary>The first round with smart bombs; 0 = never.</summary>
    public int SmartBombFirstRound => SmartBombLevel > 0 ? SmartBombLevel * 2 - 1 : 0;

    public int SmartBombsForRound(int round)
    {
        int first = SmartBombFirstRound;
        if (first <= 0 || round < first) return 0;
        // With the first round at 3, rounds 3–4 bring 1, 5–6 bring 2, 7–8 bring 3, and 9 onward
        // bring 4.
        return Mathf.Min(4, 1 + (round - first) / 2);
    }

    /// <summary>Rolls a carrier's pace: now and then a fast one.</summary>
    public float RollCarrierPace(System.Random rng, out bool fast)
    {
        // Takes exactly one draw from the caller's generator, so a seeded sequence stays
        // reproducible.
        fast = rng.NextDouble() < carrierFastChance;
        return fast ? carrierFastMultiplier : 1f;
    }

    public static byte SourceFor(McCarrier.Kind kind, bool fast)
    {
        // Every kind other than Bomber is treated as a satellite.
        IncomingSource source = kind == McCarrier.Kind.Bomber
            ? (fast ? IncomingSource.FastBomber : IncomingSource.Bomber)
            : (fast ? IncomingSource.FastSatellite : IncomingSource.Satellite);
        return (byte)source;
    }

    public Color ContrailColorFor(IncomingSource source)
    {
        // The default covers Silo launches and any value outside the enum.
        switch (source)
        {
            case IncomingSource.Bomber: return new Color(1f, 0.55f, 0.15f);
            case IncomingSource.FastBomber: return new Color(1f, 0.85f, 0.2f);
            case IncomingSource.Satellite: return new Color(0.85f, 0.3f, 1f);
            case IncomingSource.FastSatellite: return new Color(1f, 0.45f, 0.85f);
            default: return new Color(1f, 0.2f, 0.15f);
        }
    }

    GameObject CarrierKillPrefabFor(McCarrier.Kind kind, bool fast)
    {
        GameObject prefab = kind == McCarrier.Kind.Bomber ? bomberKillVfxPrefab : satelliteKillVfxPrefab;
        // When the kind's own prefab is missing, a fast carrier uses the smart-bomb kill effect if
        // one is set; otherwise the plain impact effect is used, which may itself be null.
        if (prefab == null) prefab = fast && smartBombKillVfxPrefab != null ? smartBombKillVfxPrefab : impactVfxPrefab;
        return prefab;
    }
}
