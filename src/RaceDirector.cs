using System.Collections.Generic;
using System.IO;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Grand Prix, directed from whichever machine holds the track.
///
/// The HOST runs the race: it builds the circuit, places the rivals and anyone
/// who joined onto the grid, moves every bot, keeps the clock, and decides when
/// the race is over and who won.
/// EVERY player simulates their own racer here, steered by their own input,
/// and tells the host where it is. The host passes the whole field on to
/// everyone, 20 times a second.
/// </summary>
public sealed class RaceDirector : MonoBehaviour
{
    /// <summary>Takes the wheel of the local racer from the start and races it, so a
    /// race can be recorded or tested without anyone steering. An autopilot run
    /// sets no records.</summary>
    public static bool Autopilot=false;

    const int PlaceholderLocalId = int.MinValue + 1;
    const int NoRecord = int.MinValue;

    public static float CountdownSeconds = 3f;
    public static float MouseSteerDegPerUnit = 300f;
    public static int StartingBoosts = 0;
    public static int MaxBoosts = 3;
    public static float ResultsDelaySeconds = 4.5f;
    public static float StragglerWaitSeconds = 20f;
    public static float OnlineStragglerWaitSeconds = 30f;
    public static float OnlineSecondsPerLapCap = 150f;
    public static int MaxField = 8;
    public static float SendInterval = 0.05f;
    public static float BotSubstep = 0.034f;
    public static float CameraBack = 12.5f;
    public static float CameraUp = 3.8f;
    public static float CameraLookAhead = 22f;
    public static float BaseFov = 66f;
    public static float SpeedFov = 14f;
    public static float BoostFov = 8f;
    public static float ContactLength = 4.8f;
    public static float ContactWidth = 2.2f;
    public static float CrashAfterSeconds = 1.1f;
    public static float RespawnAfterSeconds = 2.3f;
    public static float RespawnSpeed = 80f;
    public static KeyCode NextRacerKey = KeyCode.F;

    /// <summary>The frame in which Escape was used to end a ride-along.</summary>
    public static int EscapeConsumedFrame { get; private set; } = -1;

    static readonly Color[] Palette =
    {
        new Color(0.95f, 0.2f, 0.15f),
        new Color(0.12f, 0.38f, 1f),
        new Color(1f, 0.8f, 0.1f),
        new Color(0.15f, 0.85f, 0.3f),
        new Color(1f, 0.32f, 0.78f),
        new Color(0.1f, 0.9f, 0.95f),
        new Color(1f, 0.5f, 0.05f),
        new Color(0.62f, 0.32f, 1f),
    };

    /// <summary>Pieces of the player's own HUD that have no business in a race.</summary>
    static readonly string[] RaceHiddenHudPaths = { "HUD_Canvas/Crosshair", "HUD_Canvas/ScoreBackdrop" };

    public enum Phase : byte
    {
        Countdown,
        Racing,
        Finished,
        Results,
    }

    RaceTrackDef def;
    RaceTrack track;
    int laps;
    GameObject circuit;
    RaceBoostPickups pickups;
    string appliedRoster;
    RaceBot autopilotDriver;
    RaceRacer local;
    PlayerController localPlayer;
    RaceHud hud;
    GameObject missilePrefab;
    bool authority;
    bool headless;
    int session;
    int nextGridSlot;
    float rosterTimer;
    float sendTimer;
    float bodyScanTimer;
    Phase phase;
    float phaseTime;
    BotController.BotDifficulty rivalDifficulty;
    float raceClock;
    float wrongWayTime;

    Camera cam;
    MissileCamera missileCam;
    float originalFov;
    Vector3 camPos;
    Vector3 lastRacerPos;
    bool camPlaced;
    float shake;
    float fov;
    Vector3 camUp = Vector3.up;
    Camera fallbackCam;

    AudioSource sfx;
    AudioSource scrape;
    AudioSource dirtLoop;
    AudioClip boostClip;
    AudioClip wallHitClip;
    AudioClip finalLapClip;
    AudioClip pickupClip;
    AudioClip dirtHitClip;
    AudioClip blockHitClip;
    AudioClip countdownBeepClip;
    AudioClip countdownGoClip;
    AudioClip lapClip;
    AudioClip finishClip;
    GameObject crashVfx;
    AudioClip crashClip;

    bool steppedOut;
    bool ridingAlong;
    RaceRacer watched;
    bool overviewPending;
    bool overviewWaitsForSpectatorUi;
    // Kept where spectator Escape can restore it; the real camera may already have left.
    float originalFarClip;
    Vector3 overviewFocus;
    float overviewDistance;
    float overviewYaw;
    float overviewFarClip;

    int field;
    float localWallImpact;
    bool localScraping;
    bool localOnDirt;
    bool localBlockHit;
    bool localDirtEntry;

    readonly List<RaceRacer> racers = new List<RaceRacer>();
    readonly List<RaceBot> bots = new List<RaceBot>();
    readonly Dictionary<int, RaceRacer> byId = new Dictionary<int, RaceRacer>();
    readonly List<RaceNet.Entry> roster = new List<RaceNet.Entry>();
    readonly Dictionary<int, PlayerController> people = new Dictionary<int, PlayerController>();
    int localColourIndex = -1;
    string recordSummary = "";
    readonly System.Random rng = new System.Random(System.Environment.TickCount);
    int lastCountdownShown = -1;
    float bestLap = -1f;
    readonly List<GameObject> hiddenProps = new List<GameObject>();
    readonly List<GameObject> hiddenHud = new List<GameObject>();
    readonly List<Renderer> hiddenBodies = new List<Renderer>();


    /// <summary>The race going on here, or null.</summary>
    public static RaceDirector Instance { get; private set; }

    public static bool Active => Instance != null;

    /// <summary>The colour the local player races in. Red first, and not by whim:
    /// there is one of the eight, and presenting it as any other car would make
    /// every "you / them" argument in the race one nobody could win.</summary>
    public static Color LocalColour => Palette[0];

    /// <summary>Which race this is. New wreckage and new lines carry it, so a
    /// racer is never in somebody elses race.</summary>
    public int Session => session;

    static AudioClip RaceSound(string rally, string fallback)
    {
        AudioClip clip = Resources.Load<AudioClip>("Race/" + rally);
        // The fallback is tried only when the first clip is missing and a fallback name is given.
        // With no fallback the result may be null, and every caller checks for that.
        return clip != null || fallback == null ? clip : Resources.Load<AudioClip>("Race/" + fallback);
    }

    /// <summary>True while the local player has stepped out to spectate the race
    /// and is no longer one of the racers.</summary>
    public bool SteppedOut => steppedOut;

    /// <summary>True after pressing Escape once: the viewpoint is following another racer.
    /// Escape again ends the ride without leaving the race.</summary>
    public bool RidingAlong => steppedOut && ridingAlong && watched != null;

    /// <summary>The race claims Escape while it has a ride-along going.</summary>
    public static bool RideAlongClaimsEscape =>
        Instance != null && Instance.RidingAlong;

    /// <summary>The host calls this when the race starts. From here on the
    /// race decides what the players can do, and its rules win.</summary>
    public static RaceDirector BeginHost(RaceTrackDef def, MapRoot mapRoot,
        int laps, int rivals, BotController.BotDifficulty difficulty, int session)
    {
        AbortActive();
        var director = Create();
        director.authority = true;
        director.headless = NetworkBootstrap.IsDedicatedServer;
        director.session = session;
        director.SetupHost(def, mapRoot, laps, rivals, difficulty);
        return director;
    }

    /// <summary>A client's view of a race the host started: the field is placed
    /// where the host says it is, and only the client's own racer is driven here.</summary>
    public static RaceDirector BeginClient(RaceTrackDef def, MapRoot mapRoot,
        RaceNet.Setup setup, string rosterText, PlayerController player)
    {
        AbortActive();
        var director = Create();
        director.authority = false;
        director.headless = false;
        director.session = setup.Session;
        director.SetupClient(def, mapRoot, setup, rosterText, player);
        return director;
    }

    static int followedSession = int.MinValue;

    /// <summary>A client follows the race its host publishes (GameManager.RaceSetupSync): called
    /// every frame on a client, it starts the client's race once the setup, the race's map and
    /// the local player object are all here, and ends it when the host clears the setup.</summary>
    public static void FollowHostSetup(GameManager manager)
    {
        if (manager == null || manager.IsServerInitialized) return;
        if (!RaceNet.TryDecodeSetup(manager.RaceSetupSync.Value, out var setup))
        {
            followedSession = int.MinValue;
            if (Instance != null && !Instance.authority) AbortActive();
            return;
        }
        // Each published race is joined once: one this client has left stays left.
        if (setup.Session == followedSession || (Instance != null && Instance.session == setup.Session)) return;
        var def = RaceTracks.For(setup.MapId);
        var mapRoot = manager.CurrentMapRoot;
        if (def == null || mapRoot == null || mapRoot.mapId != setup.MapId) return;
        foreach (var p in PlayerController.Active)
            if (p != null && p.IsOwner && !p.IsBot)
            {
                followedSession = setup.Session;
                BeginClient(def, mapRoot, setup, manager.RaceRosterSync.Value, p);
                return;
            }
    }

    static RaceDirector Create()
    {
        var go = new GameObject("GrandPrixDirector");
        var director = go.AddComponent<RaceDirector>();
        Instance = director;
        return director;
    }

    /// <summary>Stop any race going on here without running it through (leaving,
    /// loading another map). Returns everyone to playing.</summary>
    public static void AbortActive()
    {
        if (Instance != null) Instance.Teardown();
    }

    /// <summary>The key a new race's time is weighed against: the map and how
    /// long it is. A race of 5 laps and one of 8 on the same circuit never claim
    /// a record off each other.</summary>
    public static string RaceRecordScope(string mapId, int laps) =>
        LapRecordScope(mapId) + "|" + laps + "laps";

    /// <summary>A fastest lap means nothing if it can have been flown in either
    /// direction. Reverse layouts live under their own forward map id, but keep
    /// their layout number so every result names and resets the exact circuit.</summary>
    public static string LapRecordScope(string mapId)
    {
        var def = RaceTracks.For(mapId);
        // Without a track definition the layout counts as 1, and the scope is the bare map id.
        int layout = def != null ? def.layout : 1;
        return layout <= 1
            ? mapId
            : mapId + "|layout" + layout;
    }



    static bool SinglePlayer => NetworkBootstrap.SinglePlayerFlowActive;
    void BuildCircuit(RaceTrackDef trackDef, MapRoot mapRoot, int fieldSize)
    {
        field = Mathf.Max(1, fieldSize);
        def = trackDef;
        // Permanent tracks: install once per map and leave them there. A rerun
        // adopts the same objects — cars, pads and collider unchanged — so a second
        // race needs no rebuild and no teardown, and a client joining later builds
        // the identical circuit.
        if (def.permanent && mapRoot != null)
        {
            // A permanent circuit is installed by the map. When it is found, the procedural build
            // below is skipped.
            RaceCircuits.Apply(mapRoot, GameManager.GameMode.CircuitRace);
            track = RaceCircuits.TrackFor(def, mapRoot);
            circuit = RaceCircuits.InstalledRoot(mapRoot);
        }

        if (circuit == null)
        {
            track = new RaceTrack(def, 1f,
                RaceCircuits.GroundSampler(mapRoot),
                RaceCircuits.DirtSampler(mapRoot));
            if (mapRoot != null) RaceCircuits.ClearCorridor(mapRoot, track, hiddenProps);
            if (mapRoot != null) RaceCircuits.MarkBlocks(mapRoot, track);
            circuit = RaceTrackBuilder.Build(track, transform);
        }
        // Blockhouses are hidden on every run and remembered, so teardown turns them back on.
        int hidden = 0;
        if (mapRoot != null)
            foreach (Transform t in mapRoot.GetComponentsInChildren<Transform>())
                if (t.name.StartsWith("Blockhouse") && t.gameObject.activeSelf)
                {
                    t.gameObject.SetActive(false);
                    hiddenProps.Add(t.gameObject);
                    hidden++;
                }
        if (hidden > 0) Debug.Log($"[GrandPrix] {hidden} blockhouses hidden for the race");

        // Pads are sized for the field, which is why the field count arrives with the setup.
        pickups = new RaceBoostPickups(track, transform, field);
        if (!headless)
        {
            missilePrefab = MissilePrefabFromSpawnables();
            // Wreckage is borrowed from the missile it stands in for.
            var missile = missilePrefab != null ? missilePrefab.GetComponent<Missile>() : null;
            if (missile != null) { crashVfx = missile.explosionVfx; crashClip = missile.explosionSfx; }
        }
    }

    //--------------------------------------------------------------
    // Setup
    //--------------------------------------------------------------

    void SetupHost(RaceTrackDef trackDef, MapRoot mapRoot, int lapCount, int rivals, BotController.BotDifficulty difficulty)
    {
        laps = Mathf.Max(1, lapCount);
        rivalDifficulty = difficulty;


        // Whoever is already here is in the race: the host, and anyone who joined
        // while it was being set up.
        var people = new List<PlayerController>();
        foreach (var p in PlayerController.Active)
            if (p != null && !p.IsBot && p.IsSpawned) people.Add(p);

        // Shuffled, not sorted: nobody should always know who is on pole. Every
        // machine reads the one roster the host broadcasts, so this shuffle only
        // has to happen once and nowhere else does it.
        for (int i = people.Count - 1; i > 0; i--)
        {
            int swap = rng.Next(i + 1);
            (people[i], people[swap]) = (people[swap], people[i]);
        }
        if (!headless)
            foreach (var p in people)
                if (p.IsOwner) { localPlayer = p; break; }
        // Rivals are capped twice: first at one less than MaxField, then to fill only the seats
        // people leave empty. With 8 seats and 6 people, at most 2 rivals.
        rivals = Mathf.Clamp(rivals, 0, MaxField - 1);
        rivals = Mathf.Min(rivals, Mathf.Max(0, MaxField - people.Count));
        // When a host machine has no player object yet, one extra seat is counted for the
        // placeholder racer added below.
        BuildCircuit(trackDef, mapRoot, rivals + people.Count + (headless || localPlayer != null ? 0 : 1));

        // Everyone's name is taken out of the pool of names a rival can be given,
        // so no rival shares a name with a person here.
        var taken = new List<string>();
        foreach (var p in people) taken.Add(p.PlayerName.Value);
        var names = RivalNames(rivals, taken, rng);

        // The host's own pick first (red), then the colours no rival takes,
        // then the rivals' own.
        var colours = new List<int> { 0 };
        // The colour order is red first, then the indices no rival will take, then the rivals'
        // own. People get colours that are not a rival's first, and fall back onto rivals' colours
        // once those run out.
        for (int i = rivals + 1; i < Palette.Length; i++) colours.Add(i);
        for (int i = 1; i <= rivals; i++) colours.Add(i);
        // A host still waiting for its player object leaves red to its placeholder seat.
        int next = headless || localPlayer != null ? 0 : 1;
        // Colours are assigned once, here, and from then on every machine reads
        // them from the roster the host sends.
        var assigned = new Dictionary<PlayerController, int>();
        // The local player is handed out first, so the host always receives red, index 0.
        if (localPlayer != null) assigned[localPlayer] = colours[next++ % colours.Count];
        foreach (var p in people)
            if (!assigned.ContainsKey(p)) assigned[p] = colours[next++ % colours.Count];
        // The headless server keeps -1, meaning no local recolouring. A host still waiting for its
        // player object takes red.
        localColourIndex = localPlayer != null ? assigned[localPlayer] : (headless ? -1 : 0);

        for (int i = 0; i < rivals; i++)
        {
            // Rivals take negative ids, -1 and down, so they never collide with a network object
            // id. They take colours 1 and up and the front grid slots.
            var entry = new RaceNet.Entry { Id = -(i + 1), Bot = true, Colour = i + 1, Slot = i, Name = names[i] };
            var rival = AddRacer(entry);
            bots.Add(new RaceBot(rival, difficulty, rng));
        }
        nextGridSlot = rivals;

        foreach (var p in people)
        {
            var entry = new RaceNet.Entry
            {
                Id = p.ObjectId,
                Bot = false,
                Colour = assigned[p],
                Slot = nextGridSlot++,
                Name = p.PlayerName.Value,
            };
            var racer = AddRacer(entry);
            this.people[entry.Id] = p;
            // Joined spectating: parked on the grid.
            if (!racer.IsLocal && p.IsSpectating.Value) racer.Park(true);
        }

        // The host keeps their own seat at the table even before their player
        // object exists: the race does not exist without them in it, their colour
        // must be this same one on every machine, and their name lands in the
        // roster when their player object arrives (see SyncPeople).
        if (!headless && local == null)
            AddRacer(new RaceNet.Entry
            {
                Id = PlaceholderLocalId,
                Bot = false,
                Colour = 0,
                Slot = nextGridSlot++,
                Name = "You",
            });

        recordSummary = RecordSummary();


        Debug.Log($"[GrandPrix] {def.displayName} on {def.mapId}: {track.Length:0}u, tightest corner r={track.MinRadius():0}u, "
            + $"{laps} laps, {rivals} {difficulty} rivals, {people.Count} {(people.Count == 1 ? "person" : "people")}"
            + (headless ? " (dedicated server)" : ""));
        GameManager.Instance?.ServerPublishRace(RaceNet.EncodeSetup(new RaceNet.Setup
        {
            Session = session,
            MapId = def.mapId,
            Laps = laps,
            Difficulty = difficulty,
            Record = recordSummary,
            Field = field, // carried by the setup: on a rerun the new track's counts differ from the old one's
        }), RaceNet.EncodeRoster(roster));
        FinishSetup();
    }

    void SetupClient(RaceTrackDef trackDef, MapRoot mapRoot, RaceNet.Setup setup, string rosterText, PlayerController player)
    {
        laps = Mathf.Max(1, setup.Laps);
        rivalDifficulty = setup.Difficulty;
        recordSummary = setup.Record;
        localPlayer = player;
        BuildCircuit(trackDef, mapRoot, setup.Field);
        // Our own colour is whatever the host put us down as.
        foreach (var e in RaceNet.DecodeRoster(rosterText))
            if (e.Id == player.ObjectId) localColourIndex = e.Colour;
        ApplyRoster(rosterText);
        Debug.Log($"[GrandPrix] joined the race on {def.displayName}: {laps} laps, {racers.Count} racers");
        FinishSetup();
    }

    void FinishSetup()
    {
        // With Autopilot on, the local racer is driven by a bot.
        if (Autopilot && local != null) autopilotDriver = new RaceBot(local, BotController.BotDifficulty.Hard, rng);

        if (!headless)
        {
            // One-shot sounds, mixed as 2D.
            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false;
            sfx.spatialBlend = 0f;

            // The scrape for when you are grinding a wall, kept going only while you are.
            scrape = gameObject.AddComponent<AudioSource>();
            scrape.playOnAwake = false;
            scrape.spatialBlend = 0f;
            scrape.loop = true;
            scrape.volume = 0f;
            scrape.clip = RaceSound("RallyScrape", "RaceScrape");
            if (scrape.clip != null) scrape.Play();

            // The run on loose surface, separate from the scrape.
            dirtLoop = gameObject.AddComponent<AudioSource>();
            dirtLoop.playOnAwake = false;
            dirtLoop.spatialBlend = 0f;
            dirtLoop.loop = true;
            dirtLoop.volume = 0f;
            dirtLoop.clip = RaceSound("RallyDirtLoop", null);
            if (dirtLoop.clip != null) dirtLoop.Play();
            dirtHitClip = RaceSound("RallyDirtHit", null);
            blockHitClip = RaceSound("RallyBlockHit", null);

            boostClip = RaceSound("RallyBoost", "RaceBoost");
            wallHitClip = RaceSound("RallyWallHit", "RaceWallHit");
            finalLapClip = RaceSound("RallyFinalLap", "RaceFinalLap");
            pickupClip = RaceSound("RallyPickup", "RaceBoostPickup");
            countdownBeepClip = RaceSound("RallyCountdownBeep", null);
            countdownGoClip = RaceSound("RallyCountdownGo", null);
            lapClip = RaceSound("RallyLap", null);
            finishClip = RaceSound("RallyFinish", null);

            // The player lap count, best lap, position and clock.
            RebuildHud();


            TakeCamera();
        }


        phase = Phase.Countdown;
        phaseTime = 0f;

        if (local != null && localPlayer != null && localPlayer.IsSpectating.Value)
            StepOut();
    }

    /// <summary>What an index in the shared palette looks like BY THIS PERSON: they
    /// run red, and the host's red becomes whatever colour they asked to be and the
    /// other gets theirs. Everyone holding a colour index holds the same one, so it is
    /// the number that has to be the same everywhere and the paint that can differ.</summary>
    Color DisplayColour(int index)
    {
        // A double modulo keeps a negative index inside the palette. -1 maps to 7 and 9 maps to 1.
        int i = ((index % Palette.Length) + Palette.Length) % Palette.Length;
        // -1, not 0: a dedicated server has no colour of its own, and its roster
        // (which alone has rivals in it) uses the palette as it is.
        if (localColourIndex < 0) return Palette[i];
        // Colours are swapped locally: this player's own index is drawn red, and whoever holds
        // index 0 gets this player's colour. Everyone else keeps theirs, so every screen shows
        // each colour only once.
        int mine = localColourIndex % Palette.Length;
        if (i == mine) return Palette[0];
        if (i == 0) return Palette[mine];
        return Palette[i];
    }

    RaceRacer AddRacer(RaceNet.Entry e)
    {
        // The machine running the body is the one that can see the player's own input.
        bool isLocal = !headless && (localPlayer != null
            ? e.Id == localPlayer.ObjectId
            : e.Id == PlaceholderLocalId);
        var racer = new RaceRacer(e.Name, DisplayColour(e.Colour), isLocal, laps,
            headless ? null : missilePrefab, transform)
        {
            Id = e.Id,
            IsBot = e.Bot,
            ColourIndex = e.Colour,
            // Somebody elses person, on someone elses machine: shown from their
            // reports, not steered from here. Bots are driven by the host.
            NetDriven = !isLocal && (!authority || !e.Bot),
            EverRaced = e.Bot,
            LastHeardAt = Time.time,
        };


        PlaceOnGrid(racer, e.Slot);
        // Every racer starts with StartingBoosts.
        racer.BoostsAvailable = StartingBoosts;
        racer.UpdateVisual(track, 0f, 0f);
        racers.Add(racer);
        byId[e.Id] = racer;
        roster.Add(e);
        if (isLocal) local = racer;
        return racer;
    }

    void PlaceOnGrid(RaceRacer r, int slot)
    {
        // A racer arriving mid-race has no place on the grid: they are put just
        // behind the line.
        if (slot < 0) { r.PlaceOnGrid(-6f, 0f); return; }
        // Two to a row, staggered, just behind the line — readable, and nobody starts
        // on a wall.
        int row = slot / 2;
        float lateral = (slot % 2 == 0) ? 4.5f : -4.5f;
        // Slot 0 sits 12 behind the line on the left, and slot 1 sits 17.5 behind on the right.
        // Each row after that is 11 further back, so slot 2 starts at 23.
        float progress = -12f - row * 11f - (slot % 2) * 5.5f;
        r.PlaceOnGrid(progress, lateral);
    }

    void RemoveRacer(int id)
    {
        // The local racer is never removed. Roster updates that leave it out would otherwise
        // destroy the player's own car.
        if (!byId.TryGetValue(id, out var racer) || ReferenceEquals(racer, local)) return;
        racer.Destroy();
        racers.Remove(racer);
        byId.Remove(id);
        roster.RemoveAll(e => e.Id == id);
        people.Remove(id);
        if (ReferenceEquals(watched, racer)) watched = null;
    }

    void RebuildHud()
    {
        if (headless || local == null) return;
        bool showHint = phase == Phase.Countdown || (phase == Phase.Racing && phaseTime <= 6f);
        if (hud != null) hud.Destroy();
        hud = new RaceHud(track, def.displayName, racers, local);
        hud.SetRecord(recordSummary);
        hud.SetHintVisible(showHint && !steppedOut);
        if (phase == Phase.Results) hud.SetVisible(false);
    }

    //--------------------------------------------------------------
    // Small helpers
    //--------------------------------------------------------------

    static GameObject MissilePrefabFromSpawnables()
    {
        var manager = InstanceFinder.NetworkManager;
        if (manager == null || manager.SpawnablePrefabs == null) return null;

        var prefabs = manager.SpawnablePrefabs;
        for (int i = 0; i < prefabs.GetObjectCount(); i++)
        {
            var nob = prefabs.GetObject(true, i);
            var gun = nob != null ? nob.GetComponent<RadarGun>() : null;
            if (gun != null && gun.missilePrefab != null) return gun.missilePrefab;
        }
        return null;
    }

    /// <summary>Rival names, none of them a name a person here already has.
    /// When the pool runs out, rivals are numbered.</summary>
    static List<string> RivalNames(int count, List<string> taken, System.Random rng)
    {
        var pool = new List<string>(BotController.BotNames);
        foreach (var t in taken) pool.Remove(t);

        var chosen = new List<string>();
        // Picked at random, so the same names do not always come up off the top.
        while (chosen.Count < count && pool.Count > 0)
        {
            int pick = rng.Next(pool.Count);
            chosen.Add(pool[pick]);
            pool.RemoveAt(pick);
        }
        while (chosen.Count < count) chosen.Add($"Rival {chosen.Count + 1}");
        return chosen;
    }

    void Teardown()
    {
        foreach (var r in racers) r.Destroy();
        racers.Clear();
        bots.Clear();
        byId.Clear();
        if (hud != null) hud.Destroy();
        hud = null;
        ReturnCamera();
        HandBackToSpectatorCamera();
        foreach (var o in hiddenProps) if (o != null) o.SetActive(true);
        hiddenProps.Clear();
        foreach (var o in hiddenHud) if (o != null) o.SetActive(true);
        hiddenHud.Clear();
        RestoreBodies();

        // The host lets go of everyone the race held locked in their car.
        if (authority)
        {
            var everyone = new List<PlayerController>(people.Values);
            if (localPlayer != null) everyone.Add(localPlayer);
            foreach (var p in everyone)
                if (p != null && p.IsServerInitialized && p.IsLocked.Value && !p.IsSpectating.Value)
                    p.IsLocked.Value = false;
            GameManager.Instance?.ServerClearRace();
        }

        if (Instance == this) Instance = null;
        Destroy(gameObject);
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    // Disabled without a teardown: give back the camera, the hidden props, the
    // HUD pieces and the bodies.
    void OnDisable()
    {
        ReturnCamera();
        HandBackToSpectatorCamera();
        foreach (var o in hiddenProps) if (o != null) o.SetActive(true);
        foreach (var o in hiddenHud) if (o != null) o.SetActive(true);
        RestoreBodies();
    }

    /// <summary>The parts of the player's own HUD that mean nothing in a race are hidden
    /// while it runs.</summary>
    void HidePlayerHudPieces()
    {
        if (localPlayer == null) return;
        foreach (var path in RaceHiddenHudPaths)
        {
            var piece = localPlayer.transform.Find(path);
            if (piece == null || !piece.gameObject.activeSelf) continue;
            piece.gameObject.SetActive(false);
            if (!hiddenHud.Contains(piece.gameObject)) hiddenHud.Add(piece.gameObject);
        }
    }

    /// <summary>Player bodies are not drawn while the race runs; checked twice a
    /// second, so a body that arrives later is hidden too.</summary>
    void HidePlayerBodies(float dt)
    {
        bodyScanTimer -= dt;
        if (bodyScanTimer > 0f) return;
        bodyScanTimer = 0.5f;
        foreach (var p in PlayerController.Active)
        {
            if (p == null) continue;
            foreach (var renderer in p.GetComponentsInChildren<Renderer>(true))
                if (renderer != null && !renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = true;
                    hiddenBodies.Add(renderer);
                }
        }
    }

    void RestoreBodies()
    {
        foreach (var renderer in hiddenBodies)
            if (renderer != null) renderer.forceRenderingOff = false;
        hiddenBodies.Clear();
    }

    //--------------------------------------------------------------
    // Update: lobby follow, roster, simulation
    //--------------------------------------------------------------

    /// <summary>Pause the singleplayer race while the host has its own menus open.</summary>
    bool Paused => SinglePlayer && authority && (QuitHandler.IsOpen || DifficultyTuner.IsOpen);

    void Update()
    {
        if (track == null) return;

        if (!headless) EnsureCamera();


        bool paused = Paused;


        foreach (var r in racers) r.SetEngineMuted(paused);
        if (paused)
        {
            // While paused the looping sounds go silent at once, since the wall feedback that
            // usually fades them does not run.
            if (scrape != null) scrape.volume = 0f;
            if (dirtLoop != null) dirtLoop.volume = 0f;
            return;
        }

        // One frame is capped at 0.5 s, so a hitch cannot throw the race forward in one step.
        float dt = Mathf.Min(Time.deltaTime, 0.5f);
        float clock = Time.time;
        phaseTime += dt;

        if (authority) SyncPeople(dt);
        else if (GameManager.Instance != null)
            // A client reads the roster from the replicated sync variable rather
            // than trusting its last RPC, which can arrive before this machine has
            // finished loading the map.
            ApplyRoster(GameManager.Instance.RaceRosterSync.Value);

        if (local != null) UpdateStepOut();
        if (authority) KeepPeopleLocked();
        if (!headless)
        {
            HidePlayerHudPieces();
            HidePlayerBodies(dt);
        }


        switch (phase)
        {
            case Phase.Countdown: UpdateCountdown(dt); break;
            case Phase.Racing:
            case Phase.Finished:
            case Phase.Results: UpdateRace(dt); break;
        }

        // Everyone is moved every frame, but a racer that is not being driven is
        // standing where the host last said it was, and easing there.
        if (!headless) foreach (var r in racers) r.UpdateVisual(track, dt, clock);
        // The HUD is for the person flying the car. One that has stepped out and
        // is riding along shows the racer it is following; one that has stepped
        // out otherwise shows the leader.
        var focus = local;
        if (local != null && steppedOut)
            focus = RidingAlong ? watched : (Leader() ?? local);

        // The pads dim once the racer in focus cannot carry another boost.
        if (pickups != null)
        {
            if (focus != null) pickups.SetDimmed(focus.BoostsAvailable >= MaxBoosts);
            pickups.Tick(clock);
        }
        if (hud != null && focus != null)
        {
            hud.Tick(clock);
            if (steppedOut) hud.SetWatching(focus == local ? null : focus, RidingAlong);
            // A ride-along follows a racer anywhere on the circuit; at 220u they
            // would vanish the moment they were, and rank beside you while doing so.
            hud.TagRange = steppedOut && !RidingAlong ? 100000f : 220f;
            hud.UpdateRace(focus, laps, raceClock,
                focus == local ? bestLap : focus.BestLap(),
                PositionOf(focus), FieldSize(), cam, steppedOut && !RidingAlong);
        }


        if (authority) SendSnapshot(dt);
        else SendOwnState(dt);
    }

    /// <summary>The leader: the car in front, by every racer on the board that is
    /// still in the race.</summary>
    RaceRacer Leader()
    {
        RaceRacer best = null;
        foreach (var r in racers)
            if (!ReferenceEquals(r, local) && !r.Parked && (best == null || Ahead(r, best))) best = r;
        return best;
    }

    /// <summary>The furthest-round PERSON still racing.</summary>
    RaceRacer LeadPerson()
    {
        RaceRacer best = null;
        foreach (var r in racers)
            if (!r.IsBot && !r.Parked && !r.Finished && (best == null || r.Progress > best.Progress)) best = r;
        return best;
    }

    /// <summary>A person whose position nobody has heard for too long is a person
    /// the rest of the race stops waiting on.</summary>
    static bool Silent(RaceRacer r) =>
        r.NetDriven && !r.IsBot && Time.time - r.LastHeardAt > 5f;

    /// <summary>Whether this racer is one the race is answerable for. A person who
    /// joined after the competitive start was banished to spectating and sent no
    /// position since, so counting them beside everyone else would hand themselves a
    /// last place and, worse, hand everyone else a place above them.</summary>
    bool Counts(RaceRacer r) => r.IsBot || r.EverRaced || !r.Parked || ReferenceEquals(r, local);

    int FieldSize()
    {
        int n = 0;
        foreach (var r in racers) if (Counts(r)) n++;
        return n;
    }

    /// <summary>A racer only leaves their car through the race, so the race keeps
    /// every person in the roster held while it runs.</summary>
    void KeepPeopleLocked()
    {
        // Once the results are up, the race holds nobody any more.
        if (phase == Phase.Results) return;
        foreach (var p in people.Values) Lock(p);
        Lock(localPlayer);
    }

    static void Lock(PlayerController p)
    {
        if (p == null || !p.IsServerInitialized || p.IsSpectating.Value) return;
        if (!p.IsLocked.Value) p.IsLocked.Value = true;
    }

    void SyncPeople(float dt)
    {
        rosterTimer -= dt;
        if (rosterTimer > 0f) return;
        rosterTimer = 0.25f;

        bool changed = false;
        var seen = new HashSet<int>();
        foreach (var p in PlayerController.Active)
        {
            if (p == null || p.IsBot || !p.IsSpawned) continue;
            int id = p.ObjectId;
            seen.Add(id);

            if (byId.TryGetValue(id, out var racer))
            {
                // The name arrives a beat after the player object does, and
                // renaming someone mid-race is part of how it works.
                string name = p.PlayerName.Value;
                if (racer.Name != name && !string.IsNullOrEmpty(name))
                {
                    racer.Name = name;
                    int index = roster.FindIndex(e => e.Id == id);
                    if (index >= 0) { var e = roster[index]; e.Name = name; roster[index] = e; }
                    changed = true;
                }
            }
            else if (local != null && local.Id == PlaceholderLocalId && p.IsOwner)
            {
                // The kept seat was put on the grid before the host's own player
                // object existed, and held a placeholder id. Now it does, under a
                // real one: take it over rather than starting a second body for
                // the same person, which would stand in the roster doing nothing
                // and reach no finish.
                byId.Remove(PlaceholderLocalId);
                local.Id = id;
                byId[id] = local;
                int index = roster.FindIndex(e => e.Id == PlaceholderLocalId);
                if (index >= 0) { var e = roster[index]; e.Id = id; e.Name = p.PlayerName.Value; roster[index] = e; }
                localPlayer = p;
                people[id] = p;
                changed = true;
            }

            else
            {
                // Somebody new arrived: during the countdown they get a place on the
                // grid like anyone else. One who joined while the race was already
                // under way gets no grid position at all (slot -1).

                // The next unused colour, not a random one: a random one can
                // land on somebody's.
                var used = new HashSet<int>();
                foreach (var e in roster) used.Add(e.Colour % Palette.Length);
                int pick = 0;
                while (used.Contains(pick) && pick < Palette.Length) pick++;
                if (pick >= Palette.Length) pick = rng.Next(Palette.Length);

                // Only racers who join during the countdown get a grid slot. Later joiners get -1
                // and start behind the line.
                int slot = phase == Phase.Countdown ? nextGridSlot++ : -1;
                var entry = new RaceNet.Entry
                {
                    Id = id,
                    Bot = false,
                    Colour = pick,
                    Slot = slot,
                    Name = p.PlayerName.Value,
                };
                var newcomer = AddRacer(entry);
                // Joined spectating: hold the grid slot but stand parked.
                if (!newcomer.IsLocal && p.IsSpectating.Value) newcomer.Park(true);
                this.people[id] = p;
                Debug.Log($"[GrandPrix] {p.PlayerName.Value} joined the race" + (slot < 0 ? " after the start" : ""));

                changed = true;
            }
        }

        // Somebody whose player object has gone drops out of the race.
        var departed = new List<int>();
        foreach (var r in racers)
            if (!r.IsBot && !ReferenceEquals(r, local) && !seen.Contains(r.Id)) departed.Add(r.Id);
        foreach (var id in departed)
        {
            Debug.Log($"[GrandPrix] {byId[id].Name} left the race");
            RemoveRacer(id);
            changed = true;
        }

        if (!changed) return;
        GameManager.Instance?.ServerPublishRaceRoster(RaceNet.EncodeRoster(roster));
        RebuildHud();
    }

    void ApplyRoster(string text)
    {
        // Each roster text is applied once. The client reads it every frame, so an unchanged one
        // costs nothing.
        if (text == appliedRoster) return;
        appliedRoster = text;

        var entries = RaceNet.DecodeRoster(text);
        // An empty roster is ignored rather than taken as everyone leaving.
        if (entries.Count == 0) return;

        bool changed = false;
        var seen = new HashSet<int>();
        foreach (var e in entries)
        {
            seen.Add(e.Id);
            if (byId.TryGetValue(e.Id, out var racer))
            {
                if (racer.Name != e.Name) { racer.Name = e.Name; changed = true; }
            }
            else
            {
                AddRacer(e);
                changed = true;
            }
        }

        var gone = new List<int>();
        foreach (var r in racers)
            if (!ReferenceEquals(r, local) && !seen.Contains(r.Id)) gone.Add(r.Id);
        foreach (var id in gone) RemoveRacer(id);

        if (changed || gone.Count > 0) RebuildHud();
    }

    //--------------------------------------------------------------
    // The step out
    //--------------------------------------------------------------

    /// <summary>Stepping out follows the player's spectating state: spectating parks
    /// the local racer and shows the circuit, and ending it puts them back in.
    /// While out, the next-racer key rides along with the racers in turn.</summary>
    void UpdateStepOut()
    {
        bool spectating = localPlayer != null && localPlayer.IsSpectating.Value;
        // Spectating is not followed once results are up, so the final screen is not torn down by
        // a late spectate change.
        if (spectating != steppedOut && phase != Phase.Results)
        {
            if (spectating) StepOut();
            else StepBackIn();
        }
        if (!steppedOut || localPlayer == null) return;

        var spec = localPlayer.spectatorCameraController;
        bool typing = ChatUI.IsComposing;
        if (!typing && (Input.GetKeyDown(NextRacerKey) || PadInput.FollowDown))
        {
            if (!ridingAlong) { ridingAlong = true; WatchNext(null); }
            else WatchNext(watched);
        }
        // A racer being followed who parks or leaves is swapped for the leader. If nobody is left
        // the ride-along ends.
        if (ridingAlong && (watched == null || watched.Parked)) WatchNext(null);
        if (ridingAlong && watched == null) ridingAlong = false;
        // Escape ends the ride-along and goes back to the overview of the circuit.
        if (ridingAlong && !typing && (Input.GetKeyDown(KeyCode.Escape) || PadInput.StartDown || PadInput.BackDown))
        {
            ridingAlong = false;
            watched = null;
            // The frame is recorded so other Escape handlers can tell that this press was already
            // used to end the ride-along.
            EscapeConsumedFrame = Time.frameCount;
            overviewPending = true;
            overviewWaitsForSpectatorUi = false;
        }

        // While riding along the spectator camera stays off; otherwise the
        // overview opens once the spectator camera is there to take it.
        if (spec == null) return;
        if (ridingAlong) { if (spec.enabled) spec.Deactivate(); return; }

        if (overviewPending && (spec.enabled || !overviewWaitsForSpectatorUi)) OpenOverview(spec);
    }

    /// <summary>How much to pull back so the whole course fits the frame rather
    /// than just its bounding box.</summary>
    void ComputeOverview()
    {
        var bounds = new Bounds(track.RawPosition(0), Vector3.zero);
        // Every eighth sample is enough to find the bounds and saves walking the whole track.
        for (int i = 0; i < track.SampleCount; i += 8)
            bounds.Encapsulate(track.RawPosition(i));
        overviewFocus = bounds.center;
        // The long side of the circuit lies across the frame, and the far plane
        // has to reach all of it from there.
        bool portrait = bounds.size.z > bounds.size.x;
        float longest = Mathf.Max(bounds.size.x, bounds.size.z);
        float shortest = Mathf.Min(bounds.size.x, bounds.size.z);
        overviewYaw = portrait ? 90f : 0f;
        // The distance is the larger of 0.62 times the long side and 0.95 times the short side,
        // plus 60. For a 1000 by 400 circuit that is max(620, 380)+60 = 680, and the far plane
        // goes to 680+1000+200 = 1880.
        overviewDistance = Mathf.Max(0.62f * longest, 0.95f * shortest) + 60f;
        overviewFarClip = overviewDistance + longest + 200f;
    }

    void OpenOverview(SpectatorCameraController spec)
    {
        overviewPending = false;
        SpectatorOverview(out var focus, out var yaw, out var distance, out var pitch);
        spec.Activate(focus, yaw, distance, pitch);
    }

    /// <summary>The overview of the whole circuit a spectator is shown.</summary>
    public void SpectatorOverview(out Vector3 focus, out float yaw, out float distance, out float pitch)
    {
        // The overview is worked out on first use and cached. Distance is 0 until then.
        if (overviewDistance <= 0f) ComputeOverview();

        // The far plane goes out far enough to take in the whole circuit.
        if (cam != null && cam.farClipPlane < overviewFarClip) cam.farClipPlane = overviewFarClip;
        focus = overviewFocus; yaw = overviewYaw; distance = overviewDistance; pitch = 62f;
    }

    void StepOut()
    {
        // The local racer leaves the race and the viewpoint goes over the circuit.
        steppedOut = true;
        ridingAlong = false;
        watched = null;
        overviewPending = true;
        // The server sends the spectator command only after this player is already
        // spectating. When it has landed, take the frame immediately; otherwise
        // the later IsSpectating rising edge lets it activate normally.
        var spectatorCamera = localPlayer != null
            ? localPlayer.spectatorCameraController
            : null;
        // The overview waits for the spectator camera only if that camera is not already running;
        // when it is running, the overview opens straight away.
        overviewWaitsForSpectatorUi = spectatorCamera == null || !spectatorCamera.enabled;
        if (spectatorCamera != null && spectatorCamera.enabled) OpenOverview(spectatorCamera);

        // A racer that is falling is put back on the track before it is parked.
        if (local.Falling) local.RespawnOnTrack(track, 0f);
        // Parked, and silent.
        local.Park(true);
        if (scrape != null) scrape.volume = 0f;
        if (dirtLoop != null) dirtLoop.volume = 0f;
        shake = 0f;
        if (hud != null) hud.SetHintVisible(false);
        Debug.Log($"[GrandPrix] {local.Name} stepped out to spectate at {local.Progress:0}u, lap {local.LapsCompleted + 1}");
    }

    void StepBackIn()
    {
        steppedOut = false;
        ridingAlong = false;
        overviewPending = false;
        watched = null;
        // Back on the track where they were parked, from a standstill.
        local.Park(false);
        // The overview pushed the far plane out; give the camera its own back, and
        // keep it loose in the circuit for the chase-cam.
        if (cam != null) cam.farClipPlane = originalFarClip;
        // The overview may have left the camera parented to something; it is freed here so the
        // chase camera can move it.
        if (cam != null) cam.transform.SetParent(null, true);
        camPlaced = false;
        if (hud != null)
        {
            hud.SetWatching(null, false);
            if (!local.Finished && phase != Phase.Countdown)
                hud.ShowCentre("GO!", "back in — from a standstill, the clock kept running", new Color(0.4f, 1f, 0.5f), 1.8f, Time.time);
        }
        Debug.Log($"[GrandPrix] {local.Name} back in the race at {local.Progress:0}u");
    }

    /// <summary>The spectator locks onto the leader, then walks down the order
    /// and round to the front again. A bot is watched exactly like a person.</summary>
    void WatchNext(RaceRacer after)
    {
        // Everyone still on the board, leader first by the same rule the board
        // uses, so "next" and "after" always agree.
        var order = new List<RaceRacer>();
        foreach (var r in racers)
            if (!ReferenceEquals(r, local) && !r.Parked) order.Add(r);
        // Sorting by Ahead gives the same order as the board, so the next key walks down the
        // positions and wraps back to the leader.
        order.Sort((a, b) => Ahead(a, b) ? -1 : Ahead(b, a) ? 1 : 0);

        RaceRacer next = null;
        if (order.Count > 0)
        {
            int at = after != null ? order.IndexOf(after) : -1;
            // An after that has left the list gives index -1, so the walk starts again from the
            // leader. Wrapping uses modulo, so the last racer leads back to the first.
            next = order[(at + 1) % order.Count];
        }
        // A new target makes the chase camera start again at its ideal spot instead of sliding
        // across the circuit.
        if (!ReferenceEquals(next, watched)) camPlaced = false;
        watched = next;
        if (hud != null) hud.SetWatching(watched, true);
    }

    /// <summary>A race that ends while the local player is spectating hands the
    /// spectator camera back, at whoever it was last looking at.</summary>
    void HandBackToSpectatorCamera()
    {
        if (!steppedOut) return;
        steppedOut = false;
        if (localPlayer == null || !localPlayer.IsSpectating.Value) return;
        var spec = localPlayer.spectatorCameraController;
        if (spec == null || spec.enabled) return;
        var lookAt = watched != null && watched.Root != null ? watched.Root.transform.position
                   : local != null && local.Root != null     ? local.Root.transform.position
                   : localPlayer.transform.position;
        spec.Activate(lookAt);
    }

    //--------------------------------------------------------------
    // Phases
    //--------------------------------------------------------------

    void UpdateCountdown(float dt)
    {
        // The count shows CountdownSeconds minus elapsed, rounded up: with 3 s it reads 3, 2, 1,
        // then at 0 the race starts instead of showing 0.
        int shown = Mathf.CeilToInt(CountdownSeconds - phaseTime);
        if (hud != null && shown != lastCountdownShown && shown > 0)
        {
            // The first number of the count names the race.
            string foot = "";
            if (lastCountdownShown < 0)
            {
                // This counts everyone in the field except one, people included, not only bots.
                int rivalCount = racers.Count - 1;
                foot = $"{def.displayName.ToUpperInvariant()}  ·  {laps}{(laps == 1 ? " LAP" : " LAPS")}";
                if (rivalCount > 0) foot += $"  ·  {rivalCount}{(rivalCount == 1 ? " RIVAL" : " RIVALS")}";
            }

            lastCountdownShown = shown;
            hud.ShowCentre(shown.ToString(), foot, new Color(1f, 0.82f, 0.25f), 0f, Time.time);
            var gameOver = GameOverUI.Instance;
            // Every machine counts, from the same host clock, so we fire this locally too.
            if (countdownBeepClip != null) PlayOneShot(countdownBeepClip, 0.9f);
            else if (gameOver != null)
                PlayOneShot(shown == 3 ? gameOver.countdown3Sfx : shown == 2 ? gameOver.countdown2Sfx : gameOver.countdown1Sfx, 0.9f);
        }

        // Racers already standing on the grid are simulated with no input:
        // nobody has boost or steering yet.
        foreach (var r in racers)
        {
            if (r.NetDriven) r.NetTick(dt);
            else r.Simulate(track, dt, 0f, 0f, false, false, false);
        }

        if (phaseTime >= CountdownSeconds) StartRacing();
    }

    void StartRacing()
    {
        phase = Phase.Racing;
        phaseTime = 0f;
        raceClock = 0f;
        // Nobody's lap has started: they are all still standing on the grid.
        foreach (var r in racers) r.LapStartTime = 0f;
        if (hud != null) hud.ShowCentre("GO!", laps == 1 ? "FINAL LAP" : "", new Color(0.4f, 1f, 0.5f), 0.9f, Time.time);
        if (countdownGoClip != null) PlayOneShot(countdownGoClip, 0.9f);
        else if (!headless && GameOverUI.Instance != null)
            PlayOneShot(GameOverUI.Instance.countdownFightSfx, 0.9f);
    }

    void UpdateRace(float dt)
    {
        // The race clock runs from the lights going out.
        raceClock += dt;
        if (hud != null && phase == Phase.Racing && phaseTime > 6f) hud.SetHintVisible(false);

        // Racers are stepped in small slices, and the local body's impacts are read
        // back so only a race that actually hit a wall or a block plays the thud.

        int slices = Mathf.Clamp(Mathf.CeilToInt(dt / BotSubstep), 1, 16);
        float slice = dt / slices;
        // Input is read once per frame and shared by every slice; reading it per slice would
        // repeat the same frame's key state.
        LocalInput input = local != null ? ReadLocalInput() : default;
        // Only the host uses the lead person; bots drive against it. Clients do not run bots, so
        // they skip the search.
        var lead = authority ? LeadPerson() : null;

        localWallImpact = 0f;
        localScraping = false;
        localOnDirt = false;
        localBlockHit = false;
        localDirtEntry = false;
        for (int s = 0; s < slices; s++)
        {
            RaceRacer.UpdateDrafts(track, racers);
            // Each slice gets the race time at its own end. With dt 0.1 in 3 slices and raceClock
            // 10.0, the slices run at 9.933, 9.967 and 10.0, so a lap crossed in the first slice
            // is not stamped with the end of the frame.
            float clock = raceClock - dt + slice * (s + 1);

            // You are racing no matter what they do: you move, you lap, you fall off one
            // of those impossible bits and get back on.
            if (local != null) StepLocal(slice, clock, input, s == 0);
            if (authority) StepBots(slice, clock, lead);
        }
        // Network-driven racers are eased once per frame with the full dt rather than per slice;
        // they are not simulated here.
        foreach (var r in racers) if (r.NetDriven) r.NetTick(dt);
        // Contacts are resolved after every slice has run, so they act on final positions for the
        // frame.
        ResolveContacts();

        if (local != null)
        {
            if (phase == Phase.Racing && !local.Parked) WarnOfLoop();
            HandleWallFeedback(local);
            if (phase == Phase.Racing && !local.Parked) UpdateWrongWay(dt);
            // The first moment on the track counts as having raced; a late start
            // starts its first lap from here.
            if (!local.Parked && phase != Phase.Results && !local.EverRaced)
            {
                // A racer who first reaches the track after the first half second of racing has
                // their first lap timed from this moment, not from the start. A racer who was
                // racing from the start keeps lap start 0.
                if (raceClock > 0.5f && local.LapsCompleted == 0) local.LapStartTime = raceClock;
                local.EverRaced = true;
            }
        }

        if (authority) UpdatePhase();
    }

    void StepBots(float h, float clock, RaceRacer lead)
    {
        foreach (var bot in bots)
        {
            var racer = bot.Racer;
            if (racer.Finished)
            {
                // Home already: they cruise on after the flag.
                CruiseAfterFlag(racer, h);
            }
            else
            {
                bot.Drive(track, racers, lead, pickups, clock, h,
                    out float steer, out bool brake, out bool boost, out bool throttle);
                racer.Simulate(track, h, steer, 0f, brake, boost, throttle);
            }

            HandleFall(racer);
            TryPickup(racer);
            CheckLaps(racer, clock);
        }
    }

    void UpdatePhase()
    {
        if (phase == Phase.Racing)
        {
            // The flag needs a PERSON home: a silent one waits out the timeout
            // rather than deciding the result. Nobody who never took the start is
            // home either. With no person on the track, the bots being home will do.
            bool someoneHome = false, someoneOnTrack = false;
            foreach (var r in racers)
            {
                if (r.IsBot) continue;
                if (r.Finished && r.EverRaced) someoneHome = true;
                else if (!r.Parked && !r.Finished && !Silent(r)) someoneOnTrack = true;
            }
            // With no bots at all, botsHome stays false, so a field of only silent or parked
            // people does not end on bots.
            bool botsHome = bots.Count > 0;
            foreach (var b in bots) if (!b.Racer.Finished) { botsHome = false; break; }
            // Online a race that goes on far longer than its laps should take is
            // ended by the host.
            bool timedOut = !SinglePlayer && raceClock > laps * OnlineSecondsPerLapCap + 60f;
            // The race ends when a person who actually took the start is home. With no person on
            // the track it ends when every bot is home. Online it also ends on the timeout. Silent
            // people count neither as on track nor home.
            if ((someoneHome || !someoneOnTrack && botsHome) || timedOut)
            {
                phase = Phase.Finished;
                phaseTime = 0f;
                if (timedOut) Debug.Log("[GrandPrix] race ran out of time");
            }
        }

        if (phase == Phase.Finished)
        {
            // The results go out once everyone is home and a short beat has passed,
            // or once the stragglers have been waited on long enough.
            float limit = SinglePlayer ? StragglerWaitSeconds : OnlineStragglerWaitSeconds;
            // Results come out once everyone is home and ResultsDelaySeconds have passed since the
            // flag, or once the straggler wait runs out. With the defaults, that is at least 4.5 s
            // and at most 20 s offline or 30 s online.
            if ((EveryoneHome() && phaseTime >= ResultsDelaySeconds) || phaseTime >= limit)
            {
                phase = Phase.Results;
                ShowResults();
            }
        }
    }

    bool EveryoneHome()
    {
        foreach (var r in racers)
            if (!r.Finished && !r.Parked && !Silent(r)) return false;
        return true;
    }

    //--------------------------------------------------------------
    // Steering: keyboard for the track, mouse for the lane
    //--------------------------------------------------------------

    struct LocalInput
    {
        public float Steer;     // -1..1 along the road (arrow keys, A/D)
        public float Mouse;     // degrees this slice, positive = nose towards the inside
        public bool Brake;
        public bool Boost;
    }

    static LocalInput ReadLocalInput()
    {
        // No racing while someone is typing or has a menu open: the keys belong
        // to that then, and "d" is how words are spelled.
        bool typing = ChatUI.IsComposing || QuitHandler.IsOpen || DifficultyTuner.IsOpen || HelpOverlay.IsOpen;
        return new LocalInput
        {
            Steer = typing ? 0f : Input.GetAxisRaw("Horizontal"),
            Mouse = typing ? 0f : Input.GetAxis("Mouse X") * MouseSteerDegPerUnit,
            Brake = !typing && Input.GetAxisRaw("Vertical") < -0.1f,
            Boost = !typing && (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Space) || PadInput.SecondaryDown || PadInput.JumpDown),

        };
    }

    void StepLocal(float h, float clock, LocalInput input, bool firstSlice)
    {
        if (!local.Parked)
        {
            // Home already: cruise on after the flag.
            if (local.Finished) CruiseAfterFlag(local, h);
            // Once the results are up, nobody drives any more.
            else if (phase != Phase.Results)
            {
                // Only the first slice of a frame takes the boost press.
                float steer = input.Steer;
                float mouse = input.Mouse;
                bool brake = input.Brake;
                // Boost uses GetKeyDown and is true for the whole frame, so letting every slice
                // see it would spend several boosts on one press.
                bool boost = input.Boost && firstSlice;

                // The throttle is always held for the player.
                bool throttle = true;
                if (autopilotDriver != null)
                {
                    autopilotDriver.Drive(track, racers, null, pickups, clock, h, out steer, out brake, out boost, out throttle);
                    mouse = 0f;
                    // Autopilot runs with SpeedFactor forced to 1, so whatever scaling it controls
                    // is not applied to a recorded run.
                    local.SpeedFactor = 1f;

                }

                int boosts = local.BoostsAvailable;



                local.Simulate(track, h, steer, mouse, brake, boost, throttle);
                // A drop in the boost count across Simulate is the only sign here that a boost
                // fired, so the sound and shake follow from that.
                if (local.BoostsAvailable < boosts) OnBoost();
                localWallImpact = Mathf.Max(localWallImpact, local.WallImpactThisFrame);
                localScraping |= local.ScrapingThisFrame;
                localOnDirt |= local.OnDirt || local.InBlock;
                localBlockHit |= local.BlockHitThisFrame;
                localDirtEntry |= local.DirtEntryThisFrame;
            }
        }
        HandleFall(local);
        TryPickup(local);
        CheckLaps(local, clock);
    }

    /// <summary>When this racer rides a boost pad, take its boost and tell the
    /// race: the host tells everyone, a client tells the host.</summary>
    void TryPickup(RaceRacer r)
    {
        if (r.Finished || r.Falling || r.Parked || pickups == null) return;
        int pad = pickups.TryCollectPad(r, Time.time);
        if (pad < 0) return;

        if (r.IsLocal) OnLocalPickup();

        var manager = GameManager.Instance;
        if (manager == null) return;
        if (authority) manager.ServerBroadcastRacePickup(session, pad);
        else manager.ClientReportRacePickup(session, pad);
    }

    /// <summary>Somebody drove off the track. The wreckage is made, and after a
    /// moment the racer is put back on the road.</summary>
    void HandleFall(RaceRacer r)
    {
        if (!r.Falling) return;

        if (!r.Exploded && r.FallTime >= CrashAfterSeconds)
        {
            r.Exploded = true;
            Explode(r);
        }

        if (r.Exploded && r.FallTime >= RespawnAfterSeconds)
        {
            r.RespawnOnTrack(track, RespawnSpeed);
            if (r.IsLocal && hud != null)
                hud.ShowCentre("BACK ON TRACK", "Save a boost for the loop", new Color(1f, 0.82f, 0.25f), 1.8f, Time.time);
        }
        else if (r.IsLocal && hud != null && r.FallTime < 0.1f)
        {
            hud.ShowCentre("OFF THE TRACK!", "Too slow for the loop", new Color(1f, 0.3f, 0.25f), 2.2f, Time.time);
        }
    }

    void Explode(RaceRacer r)
    {
        if (r.Root != null) r.Root.SetActive(false);
        // The car is hidden on every machine, but the server does not draw effects or play sound.
        if (headless) return;

        Vector3 at = r.FallPosition;
        if (crashVfx != null) Destroy(Instantiate(crashVfx, at, Quaternion.identity), 6f);
        if (crashClip != null)
        {
            // Your own wreck is heard up close; anyone else's where it happened.
            if (r.IsLocal) PlayOneShot(crashClip, 1f);
            else AudioSource.PlayClipAtPoint(crashClip, at, 0.9f);
        }
        if (r.IsLocal) shake = Mathf.Max(shake, 1f);
    }

    void HandleNetEvent(RaceRacer r, RaceRacer.NetEvent ev)
    {
        if ((ev & RaceRacer.NetEvent.Exploded) != 0) Explode(r);
        // A racer reported back on track is shown again, unless it is parked.
        if ((ev & RaceRacer.NetEvent.BackOnTrack) != 0 && r.Root != null) r.Root.SetActive(!r.Parked);
        // A racer that is flying the course is the race: once the lights have
        // gone, they count, whatever was or was not heard about them before.
        if (!r.Parked && phase != Phase.Countdown && phase != Phase.Results) r.EverRaced = true;
    }

    /// <summary>On the straight before a loop, a racer with no boost is told so
    /// in time to collect one; a racer with one is reminded to use it.</summary>
    void WarnOfLoop()
    {
        if (local.Falling || local.Finished || hud == null) return;
        float ahead = track.DistanceToNextLoop(local.Progress);
        // Not while you are already on it, and not while it is still far off.
        if (ahead < 90f || ahead > 480f) return;

        // Already riding it: "BOOST NOW" against an amber ring for a minute says
        // nothing at all, so it stops being said rather than being said badly.
        if (local.Boosting) return;
        var blink = Mathf.Repeat(Time.time, 0.5f) < 0.3f;
        if (local.BoostsAvailable > 0)
            hud.ShowCentre(blink ? "LOOP AHEAD" : "", "BOOST NOW!",
                new Color(0.35f, 0.9f, 1f), 0.2f, Time.time);
        else
            hud.ShowCentre(blink ? "LOOP AHEAD" : "", "NO BOOST — grab a pickup!",
                new Color(1f, 0.35f, 0.3f), 0.2f, Time.time);
    }

    //--------------------------------------------------------------
    // Racers after the flag, and in contact with each other
    //--------------------------------------------------------------

    void CruiseAfterFlag(RaceRacer r, float dt)
    {
        r.Autopilot(track, r.Lateral, out float steer, out bool brake, 0.8f, 1f);
        r.Simulate(track, dt, steer, 0f, brake || r.Speed > 45f, false, true);
    }

    /// <summary>Racers in contact are shoved apart. Bodies are not allowed to pass
    /// through each other, and the one behind pays for it in speed — which is how a
    /// clean overtake becomes a bumped one.</summary>
    void ResolveContacts()
    {
        for (int i = 0; i < racers.Count; i++)
        for (int j = i + 1; j < racers.Count; j++)
        {
            var a = racers[i];
            var b = racers[j];
            bool myA = !a.NetDriven, myB = !b.NetDriven;
            // A pair where neither body is simulated here is skipped: each of those machines
            // resolves its own racer's contacts.
            if (!myA && !myB) continue; // both their own, elsewhere: their body deals with it

            if (a.Falling || b.Falling || a.Parked || b.Parked) continue;

            // The gap along the track, wrapped round the lap.
            float gap = RaceBot.WrappedGap(track, a.Progress, b.Progress);
            if (Mathf.Abs(gap) >= ContactLength) continue;

            float across = b.Lateral - a.Lateral;
            if (Mathf.Abs(across) >= ContactWidth) continue;

            float push = ContactWidth - Mathf.Abs(across);
            // When both bodies are simulated here each takes half the overlap; when only one is,
            // it takes all of it, since the other will not move. The extra 0.05 leaves them just
            // clear, so the same pair does not touch again next frame. Overlap 1.2 with both local
            // gives 0.65 each.
            float share = ((myA && myB) ? push * 0.5f : push) + 0.05f;
            // Two racers on exactly the same line have no side to push towards, so one is picked
            // at random rather than always the same way.
            float dir = Mathf.Abs(across) < 0.01f ? (Random.value < 0.5f ? 1f : -1f) : Mathf.Sign(across);

            if (myA)
            {
                a.Lateral -= dir * share;
                a.Heading -= dir * 0.06f;
            }
            if (myB)
            {
                b.Lateral += dir * share;
                b.Heading += dir * 0.06f;
            }

            // The one behind gives up speed and the one in front gains a touch: that
            // is the consequence of having been overtaken.
            var behind = gap >= 0f ? a : b;
            var ahead = gap >= 0f ? b : a;
            float extra = behind.Speed - ahead.Speed;
            if (extra > 0f)
            {
                if (!behind.NetDriven) behind.Speed -= extra * 0.6f + 2f;
                if (!ahead.NetDriven) ahead.Speed += extra * 0.25f;
            }

            if (a.IsLocal || b.IsLocal)
            {
                float strength = Mathf.Clamp01(Mathf.Abs(extra) / 40f + 0.25f);
                shake = Mathf.Max(shake, 0.2f + strength * 0.5f);
                PlayOneShot(wallHitClip, 0.3f + strength * 0.5f);
            }
        }
    }

    void CheckLaps(RaceRacer r, float clock)
    {
        // A while, not an if: one long frame can carry a racer over the line more than once, and
        // each crossing must book its own lap. LapTimes is indexed by LapsCompleted, so this
        // relies on it holding at least laps entries.
        while (!r.Finished && r.Progress >= (r.LapsCompleted + 1) * track.Length)
        {
            float lapTime = clock - r.LapStartTime;
            r.LapTimes[r.LapsCompleted] = lapTime;
            r.LapsCompleted++;
            r.LapStartTime = clock;

            if (r.IsLocal)
            {
                if (bestLap < 0f || lapTime < bestLap) bestLap = lapTime;
            }

            if (r.LapsCompleted >= laps)
            {
                r.Finished = true;
                r.FinishTime = clock;
                if (r.IsLocal && phase != Phase.Results) OnLocalFinished();
            }
            else if (r.IsLocal && hud != null)
            {
                bool final = r.LapsCompleted == laps - 1;
                hud.ShowCentre(final ? "FINAL LAP" : $"LAP {r.LapsCompleted + 1}",
                    GameOverUI.RaceTimeText(lapTime),
                    final ? new Color(1f, 0.35f, 0.3f) : new Color(1f, 0.82f, 0.25f), 1.6f, Time.time);
                var manager = GameManager.Instance;
                if (final && finalLapClip != null) PlayOneShot(finalLapClip, 0.8f);
                else if (lapClip != null) PlayOneShot(lapClip, 0.8f);
                else if (manager != null) PlayOneShot(manager.gauntletCheckpointSfx, 0.8f);
            }
        }
    }

    int PositionOf(RaceRacer r)
    {
        int position = 1;
        foreach (var other in racers)
            // Nobody who never raced is on the board: a person banished to spectate
            // mid-race has no place in it.
            if (!ReferenceEquals(other, r) && Counts(other) && Ahead(other, r)) position++;
        return position;
    }

    static bool Ahead(RaceRacer a, RaceRacer b)
    {
        // Finishers rank ahead of everyone still racing. Finishers rank among themselves by finish
        // time, everyone else by progress. Progress keeps counting up across laps, so it compares
        // whole races.
        if (a.Finished != b.Finished) return a.Finished;
        if (a.Finished) return a.FinishTime < b.FinishTime;
        return a.Progress > b.Progress;
    }

    /// <summary>Driving the wrong way is legal and therefore a strategy, but it is
    /// worth knowing that has happened.</summary>
    void UpdateWrongWay(float dt)
    {
        if (hud == null) return;
        // Heading is read as radians from the track direction: a cosine below -0.3 means facing
        // more than about 107 degrees away. Slow crawling is ignored, and the warning needs 0.8 s
        // of it.
        bool wrong = Mathf.Cos(local.Heading) < -0.3f && local.Speed > 8f;
        wrongWayTime = wrong ? wrongWayTime + dt : 0f;

        // A blink, so that it reads as a warning rather than the game losing its place.
        if (wrongWayTime > 0.8f && Mathf.Repeat(Time.time, 0.6f) < 0.4f)
            hud.ShowCentre("WRONG WAY", "", new Color(1f, 0.25f, 0.2f), 0.3f, Time.time);
    }

    //--------------------------------------------------------------
    // Results
    //--------------------------------------------------------------

    void OnLocalFinished()
    {
        int position = PositionOf(local);
        int field = FieldSize();
        Debug.Log($"[GrandPrix] {local.Name} finished {Ordinal(position)} of {field} in {local.FinishTime:0.00}s, best lap {bestLap:0.00}s");
        if (hud == null) return;

        string place = field > 1 ? Ordinal(position).ToUpperInvariant() + " PLACE" : "";
        hud.ShowCentre(field > 1 && position == 1 ? "YOU WIN!" : "FINISH!",
            (place.Length > 0 ? place + "   ·   " : "") + GameOverUI.RaceTimeText(local.FinishTime),
            new Color(1f, 0.82f, 0.25f), 0f, Time.time);
        hud.SetHintVisible(false);
        if (finishClip != null) PlayOneShot(finishClip, 0.9f);

        var manager = GameManager.Instance;
        if (manager != null)
        {
            var start = track.Sample(0f);
            manager.PlayFireworksShowAt(start.Position + Vector3.up * 40f + start.Tangent * 60f);
        }
    }

    public static string Ordinal(int n)
    {
        int mod = n % 100;
        if (mod >= 11 && mod <= 13) return n + "th";
        return (n % 10) switch { 1 => n + "st", 2 => n + "nd", 3 => n + "rd", _ => n + "th" };
    }

    void ShowResults()
    {
        // Everyone who took part: the bots, anyone who raced, and in single player
        // the local racer whatever it did.
        var entries = new List<RaceRacer>();
        foreach (var r in racers)
            if (r.IsBot || r.EverRaced || (SinglePlayer && r.IsLocal))
                entries.Add(r);

        // Leader first.
        entries.Sort((a, b) => Ahead(a, b) ? -1 : Ahead(b, a) ? 1 : 0);

        var rows = new GameOverUI.GauntletRankingRow[entries.Count];
        var ids = new int[entries.Count];
        var bestLaps = new float[entries.Count];
        for (int i = 0; i < entries.Count; i++)
        {
            var r = entries[i];
            rows[i] = new GameOverUI.GauntletRankingRow
            {
                PlayerName = r.Name, BestTime = r.Finished ? r.FinishTime : -1f, IsBot = r.IsBot
            };
            ids[i] = r.Id;
            bestLaps[i] = r.BestLap();
        }


        // Records are kept per match context.
        var ctx = NetworkBootstrap.CurrentMatchContext;
        int newRaceId = NoRecord, newLapId = NoRecord;

        foreach (var r in entries)
            // IsLocal + Autopilot: a dry run must not claim somebody's record.
            if (!r.IsBot && r.Finished && !(r.IsLocal && Autopilot))
                if (MatchRecords.Submit(MatchRecords.Kind.RaceFastestTime, ctx, r.FinishTime, r.Name, out _, RaceRecordScope(def.mapId, laps)))
                    if (newRaceId == NoRecord) newRaceId = r.Id;

        var byLap = new List<RaceRacer>(entries);
        // Nobody books a lap that never happened, and an autopilot's laps are
        // nobody's.
        byLap.RemoveAll(r =>
            r.IsBot || r.BestLap() <= 0f ||
                (r.IsLocal && Autopilot));
        // Laps are submitted fastest first, so the first accepted one is the best lap of the race.
        byLap.Sort((a, b) => a.BestLap().CompareTo(b.BestLap()));
        foreach (var r in byLap)
            if (MatchRecords.Submit(MatchRecords.Kind.RaceFastestLap, ctx, r.BestLap(), r.Name, out _, LapRecordScope(def.mapId)))
                if (newLapId == NoRecord) newLapId = r.Id;

        recordSummary = RecordSummary();
        string recordLine = $"{MatchRecords.ContextLabel(ctx)} {laps}-lap record: {recordSummary}";
        bool chains = NetworkBootstrap.MatchRotationActive;

        var line = new System.Text.StringBuilder($"[GrandPrix] result on {def.displayName}:");
        for (int i = 0; i < entries.Count; i++)
            line.Append($" {i + 1}. {entries[i].Name}{(entries[i].IsBot ? " (bot)" : "")} {(entries[i].Finished ? GameOverUI.RaceTimeText(entries[i].FinishTime) : "DNF")};");
        Debug.Log(line.ToString());

        var manager = GameManager.Instance;
        if (manager != null) manager.ServerBroadcastRaceResults(session, rows, ids, bestLaps, newRaceId, newLapId, recordLine, chains);

        // The host's own screen, now: the broadcast is not shown on the host, and
        // a dedicated server has no racer and shows nobody anything.
        if (local != null) ShowResultsLocally(rows, ids, bestLaps, newRaceId, newLapId, recordLine, chains);
        if (manager != null) manager.EndCircuitRace();

    }

    /// <summary>A client's copy of the results the host published.</summary>
    public void OnResults(int resultSession, GameOverUI.GauntletRankingRow[] rows,
        int[] ids, float[] bestLaps, int newRaceId, int newLapId, string recordLine, bool chains)
    {
        // The host showed its own already, and a machine with no racer has
        // nothing to show.
        if (authority || resultSession != session || local == null) return;
        ShowResultsLocally(rows, ids, bestLaps, newRaceId, newLapId, recordLine, chains);
    }

    void ShowResultsLocally(GameOverUI.GauntletRankingRow[] rows, int[] ids, float[] bestLaps,
        int newRaceId, int newLapId, string recordLine, bool chains)
    {
        phase = Phase.Results;

        int row = System.Array.IndexOf(ids, local.Id);
        bool onTheGrid = row >= 0;
        // A racer not on the results list (a spectator) takes their place from the live board
        // instead.
        int position = onTheGrid ? row + 1 : PositionOf(local);
        int field = rows.Length;
        bool solo = field <= 1;
        bool raceRecord = newRaceId == local.Id;
        bool lapRecord = newLapId == local.Id;
        // The best lap timed here is preferred; a stored lap only stands in when no lap was timed.
        float lap = bestLap > 0f ? bestLap : local.BestLap();

        // Top of the results, bold. The label alone does not say WHO won, and in a
        // race that is the whole point — so naming it is not decoration.
        string winner = rows.Length > 0 && rows[0].BestTime >= 0f ? rows[0].PlayerName : null;
        // The title is "<winner> WINS" or "RACE OVER" for someone who did not finish, "NEW
        // RECORD!" or "RACE COMPLETE" for a solo finisher, and the place otherwise.
        string title = !local.Finished
            ? (winner != null ? winner.ToUpperInvariant() + " WINS" : "RACE OVER")
            : solo ? (raceRecord ? "NEW RECORD!" : "RACE COMPLETE")
            : (position == 1 ? "YOU WIN!" : Ordinal(position).ToUpperInvariant() + " PLACE");

        // The fastest lap of the race, named when it is somebody else's.
        int lapHolder = -1;
        for (int i = 0; i < bestLaps.Length; i++)
            if (bestLaps[i] > 0f && (lapHolder < 0 || bestLaps[i] < bestLaps[lapHolder])) lapHolder = i;

        var bits = new List<string>();
        if (local.Finished) bits.Add("Race " + GameOverUI.RaceTimeText(local.FinishTime));
        if (local.Finished) bits.Add("Best lap " + GameOverUI.RaceTimeText(lap));

        if (lapHolder >= 0 && ids[lapHolder] != local.Id)
            bits.Add("Fastest lap " + GameOverUI.RaceTimeText(bestLaps[lapHolder]) + " by " + rows[lapHolder].PlayerName);
        string line = string.Join("   ·   ", bits)
            + (raceRecord && !solo ? "   ·   NEW RECORD!" : "")
            + (lapRecord && !raceRecord ? "   ·   LAP RECORD!" : "")
            + "\n" + recordLine;

        if (hud != null) hud.SetVisible(false);
        if (scrape != null) scrape.volume = 0f;
        if (dirtLoop != null) dirtLoop.volume = 0f;

        if (!Autopilot) // an autopilot dry run is not a record
            if (onTheGrid || SinglePlayer) // a spectator's is no record either, and not this place
        {
            // Rivals are field minus one, capped between 0 and 7, and place is capped to that
            // field. A field of 4 gives 3 rivals and a place from 1 to 4.
            int rivals = Mathf.Clamp(field - 1, 0, 7);
            RaceReporter.Report(new RaceReporter.Result
            {
                MapId = def.mapId,
                Layout = def.layout,
                Player = local.Name,
                Laps = laps,
                Rivals = rivals,
                Difficulty = rivalDifficulty.ToString(),
                Place = Mathf.Clamp(position, 1, rivals + 1),
                Finished = local.Finished,
                Time = local.Finished ? local.FinishTime : -1f,
                BestLap = lap,
                Online = !SinglePlayer,
            });
        }

        var ui = GameOverUI.Instance;
        if (ui == null) return;
        ui.ShowRaceResult(title, new List<GameOverUI.GauntletRankingRow>(rows), line, chains, local.Name);

        var manager = GameManager.Instance;
        if (chains && manager != null) ui.ShowRestartCountdown(manager.RaceRestartDelay);
        if (manager != null) ui.PlaySfx(manager.RaceGameOverSound);
    }

    string RecordSummary()
    {
        var ctx = NetworkBootstrap.CurrentMatchContext;
        var raceRecord = MatchRecords.Get(MatchRecords.Kind.RaceFastestTime, ctx, RaceRecordScope(def.mapId, laps));
        var lapRecord = MatchRecords.Get(MatchRecords.Kind.RaceFastestLap, ctx, LapRecordScope(def.mapId));
        if (!raceRecord.Exists && !lapRecord.Exists) return "no record yet";
        string text = raceRecord.Exists ? GameOverUI.RaceTimeText((float)raceRecord.Value) + " by " + raceRecord.PlayerName : "";
        if (lapRecord.Exists) text += (text.Length > 0 ? "   ·   " : "") + "lap " + GameOverUI.RaceTimeText((float)lapRecord.Value);
        return text;
    }

    public string DebugLine()
    {
        string self = local == null ? "no racer"
            : $"lap {local.LapsCompleted + 1}/{laps} at {local.Progress:0}u, {PositionOf(local)} of {FieldSize()}"
              + (local.Finished ? $", finished {local.FinishTime:0.00}" : "")
              + (local.Parked ? ", parked" : "");
        int net = 0;
        foreach (var r in racers) if (r.NetDriven) net++;
        return $"{phase} clock={raceClock:0.0} {self}; {racers.Count} racers ({net} from the network), session {session}";
    }

    //--------------------------------------------------------------
    // Network
    //--------------------------------------------------------------

    /// <summary>How late a reported body is taken to be: half the round trip.</summary>
    static float OneWaySeconds()
    {
        var time = InstanceFinder.TimeManager;
        // RoundTripTime is read as milliseconds, so the factor 0.0005 both halves it and converts
        // it to seconds. A 120 ms round trip gives 0.06 s, and the result never exceeds 0.5 s.
        // Without a time manager, 0.05 s is used.
        return time != null ? Mathf.Clamp(time.RoundTripTime * 0.0005f, 0f, 0.5f) : 0.05f;
    }

    static bool HasRemoteClients()
    {
        var server = InstanceFinder.ServerManager;
        // The host's own client is among the server's clients when it is also playing, so it is
        // taken off. Snapshots go out only when at least one other machine would receive them.
        return server != null && server.Clients.Count - (InstanceFinder.IsClientStarted ? 1 : 0) > 0;
    }

    /// <summary>20 Hz, and about 50 bytes a racer: small enough to send to every
    /// client, large enough that a whole field fits in one RPC.</summary>
    void SendSnapshot(float dt)
    {
        // Time.deltaTime is used unclamped here, so a long frame does not delay the next send.
        sendTimer -= Time.deltaTime;
        if (sendTimer > 0f) return;
        sendTimer = SendInterval;
        if (!HasRemoteClients() || GameManager.Instance == null) return;

        // About 48 bytes per racer on top of a 64-byte header, so a full field of 8 fits the
        // initial buffer with room to spare.
        using var stream = new MemoryStream(64 + racers.Count * 48);
        using (var w = new BinaryWriter(stream))

        {
            w.Write(session);
            w.Write((byte)phase);
            w.Write(phaseTime);
            w.Write(raceClock);
            // The count goes out as a single byte, so a snapshot never carries more than 255
            // racers.
            int count = Mathf.Min(racers.Count, 255);
            w.Write((byte)count);
            for (int i = 0; i < count; i++) RaceNet.Write(w, racers[i]);
            w.Flush();
            GameManager.Instance.ServerSendRaceSnapshot(stream.ToArray());
        }
    }

    void SendOwnState(float dt)
    {
        if (local == null) return;
        sendTimer -= Time.deltaTime;
        if (sendTimer > 0f) return;
        sendTimer = SendInterval;
        if (GameManager.Instance == null) return;

        using var stream = new MemoryStream(64);
        using (var w = new BinaryWriter(stream))
        {
            w.Write(session);
            RaceNet.Write(w, local);
            w.Flush();
            GameManager.Instance.ClientSendRaceState(stream.ToArray());
        }
    }

    /// <summary>Everyone, from the host: where the field is and how the race is going.
    /// The local racer ran itself here and is left alone.</summary>
    public void OnSnapshot(byte[] data)
    {
        // The host never takes snapshots; it is their source. A snapshot from an earlier session
        // is dropped by the session check.
        if (authority || data == null) return;
        try
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            if (reader.ReadInt32() != session) return;
            var serverPhase = (Phase)reader.ReadByte();
            float serverPhaseTime = reader.ReadSingle();
            float serverClock = reader.ReadSingle();
            int count = reader.ReadByte();
            // The host reported these while it was producing them; this machine is
            // reading where that machine WAS. One way of that gap for a bot, which
            // the host drives; two for a person, whose own report first had to
            // reach the host.
            float oneWay = OneWaySeconds();

            FollowPhase(serverPhase, serverPhaseTime, serverClock, oneWay);

            for (int n = 0; n < count; n++)
            {
                var state = RaceNet.Read(reader);
                if (byId.TryGetValue(state.Id, out var racer) && !ReferenceEquals(racer, local))
                    HandleNetEvent(racer, RaceNet.Apply(racer, state,
                        (racer.IsBot ? oneWay : oneWay * 2f)));
            }
        }
        catch (EndOfStreamException) { }
    }

    /// <summary>Lights and clock, from the host's, so every machine starts the race
    /// together and keeps the same clock.</summary>
    void FollowPhase(Phase serverPhase, float serverPhaseTime, float serverClock, float oneWay)
    {
        // Once results are up here, the host's clock no longer changes anything on this machine.
        if (phase == Phase.Results) return;

        if (phase == Phase.Countdown)
        {
            if (serverPhase != Phase.Countdown)
            {
                // The host's lights are already out while this machine's still burn:
                // start now, at the host's clock.
                StartRacing();
                // A client that missed the end of the countdown jumps straight into the race, with
                // its clock set to the host's plus the one-way delay. phaseTime matches raceClock
                // because the host also started both at zero.
                raceClock = serverClock + oneWay;
                phaseTime = raceClock;
                return;
            }
            // Still counting down: keep the count in step with the host's.
            phaseTime = serverPhaseTime + oneWay;
            return;
        }

        float want = serverClock + oneWay;
        // Once racing, the clock is only forced back into step when it has drifted by more than 2
        // seconds. Smaller drift is left alone so the clock never jumps backwards on ordinary
        // jitter.
        if (Mathf.Abs(raceClock - want) > 2f) raceClock = want;
    }

    public void OnRacerState(NetworkConnection conn, byte[] data)
    {
        if (!authority || conn == null || data == null) return;

        // Find which person this came from: a report only ever moves the
        // sender's own racer.
        PlayerController owner = null;
        // The sender is found by connection, not by any id inside the packet. A report can
        // therefore only ever move the racer of the person who sent it.
        foreach (var p in people.Values)
            if (p != null && p.Owner == conn) { owner = p; break; }
        if (owner == null || !byId.TryGetValue(owner.ObjectId, out var rider)) return;
        // The host's own racer is simulated here, so a report claiming to be it is ignored.
        if (ReferenceEquals(rider, local)) return;

        try
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            if (reader.ReadInt32() != session) return;
            var state = RaceNet.Read(reader);
            // A client reaches the host directly, so a fixed 0.05 s of lag is assumed rather than
            // one measured.
            HandleNetEvent(rider, RaceNet.Apply(rider, state, 0.05f));
        }
        catch (EndOfStreamException) { }
    }

    /// <summary>A pad another racer rode, reported to the host: the host marks it
    /// taken and tells everyone.</summary>
    public void OnRemotePickup(int pickupSession, int pad)
    {
        if (!authority || pickupSession != session || pickups == null) return;
        // The host takes the pad as taken the moment the report arrives, then tells everyone.
        pickups.MarkTaken(pad, Time.time);
        GameManager.Instance?.ServerBroadcastRacePickup(session, pad);
    }

    public void OnPickupTaken(int pickupSession, int pad)
    {
        if (authority || pickupSession != session || pickups == null) return;
        pickups.MarkTaken(pad, Time.time);
    }

    void OnLocalPickup()
    {
        PlayOneShot(pickupClip, 0.8f);
        if (hud != null) hud.FlashBoostGained(local.BoostsAvailable, MaxBoosts, Time.time);
    }

    void OnBoost()
    {
        PlayOneShot(boostClip, 0.9f);
        shake = Mathf.Max(shake, 0.25f);
    }

    void HandleWallFeedback(RaceRacer r)
    {
        // Only on your own car: a rival ploughing a wall is nothing to you.
        if (!r.IsLocal || r.Parked) return;
        if (localBlockHit)
        {
            PlayOneShot(blockHitClip != null ? blockHitClip : wallHitClip, 1f);
            shake = Mathf.Max(shake, 1.1f);
        }
        else if (localWallImpact > 0.06f)
        {
            PlayOneShot(wallHitClip, Mathf.Lerp(0.35f, 1f, localWallImpact));
            shake = Mathf.Max(shake, 0.25f + localWallImpact * 0.9f);
        }
        if (localDirtEntry && r.Speed > 15f)
        {
            PlayOneShot(dirtHitClip, Mathf.Lerp(0.55f, 0.95f, r.Speed / RaceRacer.MaxSpeed));
            shake = Mathf.Max(shake, 0.3f);
        }

        bool dirt = localOnDirt && r.Speed > 20f;
        if (dirt) shake = Mathf.Max(shake, 0.12f);

        // The dirt loop has a source of its own, separate from the scrape.
        bool rallyDirt = dirtLoop != null && dirtLoop.clip != null;
        if (rallyDirt)
        {
            dirtLoop.volume = Mathf.MoveTowards(dirtLoop.volume, dirt ? 0.6f : 0f, Time.deltaTime * 4f);
            dirtLoop.pitch = Mathf.Lerp(0.8f, 1.15f, r.Speed / RaceRacer.MaxSpeed);
        }
        if (scrape != null && scrape.clip != null)
        {
            // A wall being scraped is a sound no matter what they are driving on;
            // dirt says it only when there is no dirt loop to say it for it.
            float target = localScraping && r.Speed > 20f ? 0.45f
                : dirt && !rallyDirt ? 0.35f : 0f;
            scrape.volume = Mathf.MoveTowards(scrape.volume, target, Time.deltaTime * 3f);
            scrape.pitch = dirt && !localScraping && !rallyDirt
                ? Mathf.Lerp(0.5f, 0.7f, r.Speed / RaceRacer.MaxSpeed)
                : Mathf.Lerp(0.8f, 1.2f, r.Speed / RaceRacer.MaxSpeed);
        }
    }

    void PlayOneShot(AudioClip clip, float volume)
    {
        if (clip != null && sfx != null) sfx.PlayOneShot(clip, volume);
    }

    //--------------------------------------------------------------
    // Camera
    //--------------------------------------------------------------

    void EnsureCamera()
    {
        // The local player can arrive a beat after the race has booted.
        // Re-bind when it appears.
        if (localPlayer == null)
        {
            foreach (var p in PlayerController.Active)
                if (p != null && p.IsOwner && !p.IsBot) { localPlayer = p; break; }
        }

        // The player's own camera is used when there is one; the race's own
        // camera only stands in until then.
        if (cam != null && cam != fallbackCam) return;

        if (localPlayer != null)
        {
            TakeCamera();
            if (cam != null)
            {
                if (fallbackCam != null) { Destroy(fallbackCam.gameObject); fallbackCam = null; }
                return;
            }
        }

        if (fallbackCam == null)
        {
            var go = new GameObject("RaceFallbackCamera");
            go.transform.SetParent(transform, false);
            fallbackCam = go.AddComponent<Camera>();
            fallbackCam.fieldOfView = BaseFov;
            fallbackCam.farClipPlane = 1000f;
            // An audio listener is added only if the scene has none, so there are never two.
            if (FindObjectOfType<AudioListener>() == null) go.AddComponent<AudioListener>();
            originalFov = BaseFov;
            originalFarClip = fallbackCam.farClipPlane;
            fov = BaseFov;
            camPlaced = false;
            Debug.LogWarning("[GrandPrix] no player camera for this race — using the race's own");
        }
        cam = fallbackCam;
    }

    void TakeCamera()
    {
        if (localPlayer == null) return;

        missileCam = localPlayer.GetComponent<MissileCamera>();
        if (missileCam == null || missileCam.playerCamera == null) return;

        cam = missileCam.playerCamera;
        originalFov = cam.fieldOfView;
        originalFarClip = cam.farClipPlane;

        // Unparented from the player, so it can be placed freely over the circuit.
        cam.transform.SetParent(null, true);
        fov = BaseFov;
        camPlaced = false;

    }

    void ReturnCamera()
    {
        if (cam == null) return;
        // The fallback camera is only released here; it goes away with the director object.
        if (cam == fallbackCam)
        {
            cam = null;
            return;
        }
        cam.fieldOfView = originalFov;
        cam.farClipPlane = originalFarClip;
        if (missileCam != null) missileCam.ReturnToPlayer();

        cam = null;
    }

    void LateUpdate()
    {
        if (cam == null || local == null || track == null) return;

        // Clamped, so one long frame does not fling the camera.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);

        // The host's menus pause the camera too.
        if (Paused) return;
        var viewed = !steppedOut ? local : (RidingAlong ? watched : null);
        if (viewed == null) return;

        // The chase-cam stays loose in the circuit.
        if (cam.transform.parent != null) cam.transform.SetParent(null, true);

        Vector3 target = viewed.Root.transform.position;
        Vector3 aheadDirection, upward;
        if (viewed.Falling)
        {
            // While falling there is no track frame to use, so the camera keeps its flat heading
            // and world up.
            aheadDirection = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            if (aheadDirection.sqrMagnitude < 0.01f) aheadDirection = Vector3.forward;
            upward = Vector3.up;
            target = viewed.FallPosition;
        }
        else
        {
            var frame = track.Sample(viewed.Progress);
            var body = viewed.WorldDirection(track);
            // Above the grip band you are sliding sideways, and a camera that swung
            // round with the nose looked away from the road ahead of where you are.
            aheadDirection = Vector3.Slerp(
                track.Sample(viewed.Progress + 8f).Tangent, body, 0.55f).normalized;
            upward = frame.Up;
        }

        // Where the camera likes to be: behind the body, above the contact patch.
        camUp = Vector3.Slerp(camUp.sqrMagnitude > 0.5f ? camUp : Vector3.up, upward,
            1f - Mathf.Exp(-6f * dt)).normalized;
        Vector3 ideal = target - aheadDirection * CameraBack + camUp * CameraUp;

        // On first use after a reset, the camera starts at its ideal spot instead of easing in
        // from far away.
        if (!camPlaced) { camPos = ideal; lastRacerPos = target; camPlaced = true; }
        // The camera moves with the car first, then eases toward its ideal. Speed on its own does
        // not leave it trailing behind; only the rate of change does.
        camPos += target - lastRacerPos;
        lastRacerPos = target;
        // 1 - exp(-k*dt) makes the easing the same at any frame rate: at k 9 and 60 fps about 14%
        // of the gap closes each frame.
        camPos = Vector3.Lerp(camPos, ideal, 1f - Mathf.Exp(-9f * dt));

        shake = Mathf.MoveTowards(shake, 0f, dt * 2.5f);
        Vector3 jitter = shake > 0f ? Random.insideUnitSphere * (shake * 0.35f) : Vector3.zero;

        // Aim ahead of the car: when you only see what is close, you cannot judge
        // a bend that is a second away, and every fatal mistake here is at one.
        Vector3 lookTarget = target + aheadDirection * CameraLookAhead + camUp * 0.6f;
        // Lean into a turn with how fast the car is yawing.
        float roll = Mathf.Clamp(viewed.YawRate * 0.08f, -10f, 10f);
        cam.transform.SetPositionAndRotation(
            camPos + jitter,
            Quaternion.LookRotation(lookTarget - camPos, camUp) * Quaternion.AngleAxis(roll, Vector3.forward));

        // Pull back a little as they want more of whats ahead, and more again with
        // a boost burning.
        float sped = Mathf.Clamp01(viewed.Speed / RaceRacer.MaxSpeed);
        // Field of view is BaseFov plus up to SpeedFov at top speed, plus BoostFov while boosting:
        // 66+14+8 = 88 at most.
        float targetFov = BaseFov + SpeedFov * sped + (viewed.Boosting ? BoostFov : 0f);
        fov = Mathf.Lerp(fov, targetFov, 1f - Mathf.Exp(-4f * dt));
        cam.fieldOfView = fov;
    }
}
