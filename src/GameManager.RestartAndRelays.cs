/*
 * Shows end-of-match results, ranks players for the scoreboard, restarts matches on the server,
 * and relays car-race, stuck-report and track-decoy-hit traffic between the server and clients.
 * Observers RPCs here exclude the server, so every server-side sender also runs the matching local
 * method itself for the host's own view. A restart starts as a client request, runs only once the
 * match is over, and then resets in a fixed order: active directors, scores, rotation, teams,
 * players, mode setup, buffs, decoys and finally the game-over panel. Car-race setup and roster
 * travel as string SyncVars, while snapshots and racer state use unreliable RPCs. Race pickups go
 * from the client to the server and come back to every client through a separate broadcast. The
 * synced and tuning fields that these and other GameManager parts read sit at the end.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

public partial class GameManager : NetworkBehaviour
{
    /// <summary>
    /// Client half of the game-over announcement; the server shows its own copy through
    /// ShowJuggernautResultLocally. The array is copied into a List because the local method takes
    /// one, and a null scoreboard stays null.
    /// </summary>
    [ObserversRpc(ExcludeServer = true)]
    private void AnnounceJuggernautGameOverObserversRpc(string winnerName, int winnerTeam, int winningScore, bool showRestartCountdown, GameOverUI.ScoreboardRow[] finalScoreboard, string recordLine)
    {
        ShowJuggernautResultLocally(winnerName, winnerTeam, winningScore, showRestartCountdown,
            finalScoreboard != null ? new List<GameOverUI.ScoreboardRow>(finalScoreboard) : null, recordLine);
    }

    /// <summary>
    /// Shared by host and clients: it sets the record line first, then shows either a no-winner or
    /// a winner panel, then fills the scoreboard, optionally starts the restart countdown and plays
    /// the game-over sound. A null or empty winnerName means no single winner.
    /// </summary>
    private void ShowJuggernautResultLocally(string winnerName, int winnerTeam, int winningScore, bool showRestartCountdown, List<GameOverUI.ScoreboardRow> finalScoreboard, string recordLine)
    {
        GameOverUI.Instance?.SetRecordLine(recordLine);
        if (string.IsNullOrEmpty(winnerName))
        {
            // A score of 0 or less gives "Nobody scored". A score of 1 in GauntletBattle gives
            // "Tied on 1 ring", and a score of 3 in any other mode gives "Tied on 3 points".
            string scoreLabel = winningScore <= 0
                ? "Nobody scored"
                : (Mode.Value == GameMode.GauntletBattle
                    ? $"Tied on {winningScore} ring{(winningScore == 1 ? "" : "s")}"
                    : $"Tied on {winningScore} point{(winningScore == 1 ? "" : "s")}");
            GameOverUI.Instance?.ShowNoWinnerResult(scoreLabel, showRestartCountdown);
        }
        else
        {
            GameOverUI.Instance?.ShowJuggernautResult(winnerName, winnerTeam, winningScore, showRestartCountdown);
        }

        GameOverUI.Instance?.SetScoreboard(finalScoreboard);
        if (showRestartCountdown)
        {
            // The countdown length is dedicatedServerRestartDelay, the same value RaceRestartDelay
            // exposes to the race code.
            GameOverUI.Instance?.ShowRestartCountdown(dedicatedServerRestartDelay);
        }

        GameOverUI.Instance?.PlaySfx(gameOverSound);
    }

    /// <summary>
    /// Sorts every PlayerController in the scene by the current mode's score, highest first, and
    /// then drops spectators, so the rows keep that ranking and may be fewer than the players
    /// found.
    /// </summary>
    public List<GameOverUI.ScoreboardRow> BuildScoreboardRows()
    {
        bool isJuggernautMode = Mode.Value == GameMode.Juggernaut;
        bool isGauntletBattleMode = Mode.Value == GameMode.GauntletBattle;
        bool isMissileCommandMode = Mode.Value == GameMode.MissileCommand;
        PlayerController[] players = FindObjectsOfType<PlayerController>();
        if (isMissileCommandMode)
        {
            // Comparing b against a gives descending order, so the top scorer comes first.
            System.Array.Sort(players, (a, b) => b.McScore.Value.CompareTo(a.McScore.Value));
        }
        else if (isGauntletBattleMode)
        {
            System.Array.Sort(players, (a, b) => b.GauntletBattleRings.Value.CompareTo(a.GauntletBattleRings.Value));
        }
        else if (isJuggernautMode)
        {
            System.Array.Sort(players, (a, b) => b.JuggernautScore.Value.CompareTo(a.JuggernautScore.Value));
        }
        else
        {
            // Modes without their own metric rank by kills, yet their Score column below is still
            // filled from JuggernautScore.
            System.Array.Sort(players, (a, b) => b.Kills.Value.CompareTo(a.Kills.Value));
        }

        // players.Length is only an upper bound on capacity, because spectators are skipped.
        List<GameOverUI.ScoreboardRow> rows = new List<GameOverUI.ScoreboardRow>(players.Length);
        foreach (PlayerController player in players)
        {
            if (player.IsSpectating.Value)
            {
                continue;
            }

            // In Missile Command the Kills column carries intercepts and Score carries McScore;
            // GauntletBattle puts rings in Score; every other mode uses Kills and JuggernautScore.
            rows.Add(new GameOverUI.ScoreboardRow
            {
                PlayerName = player.PlayerName.Value,
                Team = player.Team.Value,
                IsBot = player.IsBot,
                Kills = isMissileCommandMode ? player.McIntercepts.Value : player.Kills.Value,
                Score = isMissileCommandMode ? player.McScore.Value
                    : isGauntletBattleMode ? player.GauntletBattleRings.Value
                    : player.JuggernautScore.Value
            });
        }

        return rows;
    }

    /// <summary>
    /// Any client may call this without owning the object, so the gameOver check is the only thing
    /// gating a restart.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void RequestRestartServerRpc()
    {
        // Ignored unless the match is already over, so a client can't reset a match in progress.
        if (gameOver)
        {
            RestartMatch();
        }
    }

    private void RestartMatch()
    {
        // Missile Command and any active race are aborted before the scores reset, so their match
        // logic stops before the new match is set up.
        if (MissileCommandDirector.Instance != null)
        {
            MissileCommandDirector.Instance.ServerAbortMatch();
        }

        RaceDirector.AbortActive();
        // Clearing gameOver makes further RequestRestartServerRpc calls no-ops until the next
        // match ends.
        gameOver = false;
        Team1Score.Value = 0;
        Team2Score.Value = 0;
        ApplyScoreToWin();
        // Under match rotation both the mode and the map advance, and the map can be replaced by
        // one suited to the new mode. The record line, local map and next-match preview are
        // refreshed only after Mode and SelectedMap hold the new values.
        if (NetworkBootstrap.MatchRotationActive && NetworkBootstrap.Instance != null)
        {
            GameMode newMode = NetworkBootstrap.Instance.AdvanceModeRotationAndGetMode();
            string newMap = NetworkBootstrap.Instance.AdvanceMapRotationAndGetId();
            SelectedMap.Value = NetworkBootstrap.Instance.OverrideMapForMode(newMode, newMap);
            Mode.Value = newMode;
            RefreshCurrentRecordLine();
            ApplyMapSelectionLocally(SelectedMap.Value);
            RefreshNextMatchPreview();
        }

        // The clock and the start log both use the final mode for this match, after any rotation
        // has changed it.
        StartMatchClock(Mode.Value);
        ServerEventLog.MatchStart(Mode.Value.ToString(), SelectedMap.Value, ServerManager.Clients.Count);

        // Leaving Juggernaut mode drops every crown still worn and forgets the current juggernaut,
        // so no player carries the role into another mode.
        if (Mode.Value != GameMode.Juggernaut)
        {
            currentJuggernaut = null;
            foreach (var player in FindObjectsOfType<PlayerController>())
            {
                if (player.IsJuggernaut.Value)
                {
                    DropJuggernautCrown(player);
                }
            }
        }

        // Participation is reasserted for every player before the one-sided-team and balancing
        // passes, so those passes work from each player's chosen participation.
        foreach (var p in FindObjectsOfType<PlayerController>())
        {
            p.ServerReassertChosenParticipation();
        }
        ApplyOneSidedModeTeams();
        BalanceRealPlayerTeams();

        foreach (var player in FindObjectsOfType<PlayerController>())
        {
            // The null check skips entries that may be gone by the time this loop reaches them.
            if (player == null) continue;
            player.ServerRestartForNewMatch();
            // Bots get both the player restart and their controller's own restart.
            var bot = player.GetComponent<BotController>();
            if (bot != null) bot.ServerRestartForNewMatch();
        }

        // The flags challenge starts each match with a zero death count and a fresh spawn loop.
        if (Mode.Value == GameMode.PracticeFlags)
        {
            FlagsChallengeDeaths.Value = 0;
            StartCoroutine(FlagsChallengeSpawnLoop());
        }

        if (Mode.Value == GameMode.MissileCommand)
        {
            // Clear leftover autofill/gauntlet bots and ambient decoys,
            // then fill with Missile Command assist bots.
            NetworkBootstrap.Instance?.DespawnAllAutofillBots();
            NetworkBootstrap.Instance?.DespawnAllGauntletBots();
            ServerClearAmbientDecoys();
            NetworkBootstrap.Instance?.EnableAutofillRoster(NetworkBootstrap.McAssistBots);
            // The Missile Command start runs as a coroutine after the roster changes above.
            StartCoroutine(StartMissileCommandNextFrame());
        }
        else if (Mode.Value == GameMode.GauntletBattle)
        {
            InitGauntletBattleMatch();
        }
        else if (Mode.Value == GameMode.PracticeGauntlet)
        {
            // Outside match rotation, or when there is no bootstrap instance, a Gauntlet match
            // gets one run per player.
            int gauntletRuns = NetworkBootstrap.MatchRotationActive
                && NetworkBootstrap.Instance != null
                    ? NetworkBootstrap.Instance.RotationGauntletRuns
                    : 1;
            InitGauntletMatch(gauntletRuns);
            // Every match seats the gauntlet bots again: InitGauntletMatch despawned them.
            if (NetworkBootstrap.Instance != null)
            {
                NetworkBootstrap.Instance.SpawnGauntletBots(
                    NetworkBootstrap.Instance.RotationGauntletBots,
                    NetworkBootstrap.Instance.RotationBotDifficulty);
            }
        }
        else
        {
            // For every other mode, leftover Gauntlet state is cleared: the active flag, the queue
            // and the next-racer name.
            if (gauntletMatchActive.Value)
            {
                gauntletMatchActive.Value = false;
                gauntletQueue.Clear();
                GauntletNextRacerName.Value = "";
            }

            NetworkBootstrap.Instance?.DespawnAllGauntletBots();

            // Match rotation restores the configured autofill roster
            // once we leave Gauntlet.
            if (NetworkBootstrap.MatchRotationActive
                && NetworkBootstrap.Instance != null)
            {
                // Autofill is re-enabled only when the rotation asks for a player count above zero
                // or the mode requires a player floor. For example, a floor of 0 in a mode without
                // a player floor leaves the roster as it is.
                int floor = NetworkBootstrap.Instance.RotationAutofillMaxPlayers;
                if (floor > 0 || NetworkBootstrap.ModeHasPlayerFloor(Mode.Value))
                {
                    NetworkBootstrap.Instance.EnableAutofillRoster(floor);
                }
            }
        }

        // Circuit Race setup runs after the branch above, so any Gauntlet bots have already been
        // despawned.
        if (Mode.Value == GameMode.CircuitRace)
        {
            InitCircuitRace();
        }

        // Crowns left over from the previous match are dropped before a new random juggernaut is
        // crowned; the null argument passes no player to AssignRandomJuggernautCrown.
        if (Mode.Value == GameMode.Juggernaut)
        {
            foreach (var player in FindObjectsOfType<PlayerController>())
            {
                if (player.IsJuggernaut.Value)
                {
                    DropJuggernautCrown(player);
                }
            }

            currentJuggernaut = null;
            AssignRandomJuggernautCrown(null);
        }

        // Both team buffs are despawned and their effect flags cleared on every restart, even in
        // modes that will not spawn buffs again.
        DespawnActiveBuff(ref team1BuffObject);
        DespawnActiveBuff(ref team2BuffObject);
        team1BuffEffectActive = false;
        team2BuffEffectActive = false;

        // Buffs need a prefab, buffs enabled and one of three modes. Multiplayer and
        // PracticeClassic spawn buffs for teams 1 and 2, while PracticeFlags spawns only the team
        // 1 buff.
        if (buffPrefab != null && NetworkBootstrap.BuffsEnabled && (Mode.Value == GameMode.Multiplayer || Mode.Value == GameMode.PracticeClassic || Mode.Value == GameMode.PracticeFlags))
        {
            StartCoroutine(InitialBuffSpawn(1));
            if (Mode.Value == GameMode.Multiplayer || Mode.Value == GameMode.PracticeClassic)
            {
                StartCoroutine(InitialBuffSpawn(2));
            }
        }

        // Ambient decoys start only when a decoy prefab is set and the mode wants them.
        if (decoyMissilePrefab != null && ModeWantsAmbientDecoys(Mode.Value))
        {
            StartCoroutine(DecoyMissileSpawnLoop());
        }

        // The host hides its own panel directly because the observers RPC excludes the server.
        HideGameOverLocally();
        HideGameOverObserversRpc();
    }

    [ObserversRpc(ExcludeServer = true)]
    private void HideGameOverObserversRpc()
    {
        HideGameOverLocally();
    }

    private void HideGameOverLocally()
    {
        GameOverUI.Instance?.Hide();
    }

    // MARK: Car Racing
    //
    // Server relays the race state to clients and receives the
    // clients' state streams. Snapshots and state samples ride
    // Channel.Unreliable.

    public MapRoot CurrentMapRoot
    {
        // Recomputed on every read from ActiveMapRoot rather than cached.
        get { return ActiveMapRoot(); }
    }

    /// Publishes the race setup and roster. No-op off the server.
    public void ServerPublishRace(string setup, string roster)
    {
        // The roster is written before the setup, and nothing is written unless the server is
        // initialized.
        if (!IsServerInitialized)
        {
            return;
        }
        RaceRosterSync.Value = roster;
        RaceSetupSync.Value = setup;
    }

    /// Roster alone; only written when it changed.
    public void ServerPublishRaceRoster(string roster)
    {
        if (IsServerInitialized
            && RaceRosterSync.Value != roster)
        {
            RaceRosterSync.Value = roster;
        }
    }

    public void ServerClearRace()
    {
        if (!IsServerInitialized)
        {
            return;
        }
        // Empty strings are the synced "no race running" state for both values.
        RaceSetupSync.Value = "";
        RaceRosterSync.Value = "";
    }

    /// <summary>
    /// Unlike the SyncVars, snapshots are not stored: BufferLast = false means a client that joins
    /// later gets nothing until the next snapshot is sent.
    /// </summary>
    public void ServerSendRaceSnapshot(byte[] data)
    {
        if (IsServerInitialized)
        {
            RaceSnapshotObserversRpc(data);
        }
    }

    [ObserversRpc(ExcludeServer = true, BufferLast = false)]
    private void RaceSnapshotObserversRpc(byte[] data, Channel channel = Channel.Unreliable)
    {
        if (RaceDirector.Instance != null)
        {
            RaceDirector.Instance.OnSnapshot(data);
        }
    }

    /// <summary>
    /// The client streams its own racer state to the server, again on the unreliable channel.
    /// </summary>
    public void ClientSendRaceState(byte[] data)
    {
        if (IsClientInitialized)
        {
            RaceStateServerRpc(data);
        }
    }

    /// <summary>
    /// FishNet fills conn with the sending connection, so the race director can tell which racer
    /// the state belongs to.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RaceStateServerRpc(byte[] data, Channel channel = Channel.Unreliable, NetworkConnection conn = null)
    {
        if (RaceDirector.Instance != null)
        {
            RaceDirector.Instance.OnRacerState(conn, data);
        }
    }

    /// Round-trip for a claimed pickup: the client reports the
    /// pad it grabbed, the host validates and commits.
    public void ClientReportRacePickup(int session, int pad)
    {
        if (IsClientInitialized)
        {
            RacePickupServerRpc(session, pad);
        }
    }

    /// <summary>
    /// The server hands the claim to the race director; ServerBroadcastRacePickup is the outbound
    /// call that tells clients a pad was taken.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RacePickupServerRpc(int session, int pad,
        NetworkConnection conn = null)
    {
        if (RaceDirector.Instance != null)
        {
            RaceDirector.Instance.OnRemotePickup(session, pad);
        }
    }

    public void ServerBroadcastRacePickup(int session, int pad)
    {
        if (IsServerInitialized)
        {
            RacePickupObserversRpc(session, pad);
        }
    }

    [ObserversRpc(ExcludeServer = true)]
    private void RacePickupObserversRpc(int session, int pad)
    {
        if (RaceDirector.Instance != null)
        {
            RaceDirector.Instance.OnPickupTaken(session, pad);
        }
    }

    /// <summary>
    /// Sends the finished race's rankings, ids, best laps, record-holder ids and record line to the
    /// clients for the race director to show.
    /// </summary>
    public void ServerBroadcastRaceResults(int session,
        GameOverUI.GauntletRankingRow[] rows, int[] ids,
        float[] bestLaps, int newRaceRecordId, int newLapRecordId,
        string recordLine, bool chains)
    {
        if (IsServerInitialized)
        {
            RaceResultsObserversRpc(session, rows, ids, bestLaps,
                newRaceRecordId, newLapRecordId, recordLine, chains);
        }
    }

    [ObserversRpc(ExcludeServer = true)]
    private void RaceResultsObserversRpc(int session,
        GameOverUI.GauntletRankingRow[] rows, int[] ids,
        float[] bestLaps, int newRaceRecordId, int newLapRecordId,
        string recordLine, bool chains)
    {
        if (RaceDirector.Instance != null)
        {
            RaceDirector.Instance.OnResults(session, rows, ids,
                bestLaps, newRaceRecordId, newLapRecordId, recordLine, chains);
        }
    }

    /// <summary>
    /// Exposes the dedicated-server restart delay so the race code uses the same countdown length
    /// as other matches.
    /// </summary>
    public float RaceRestartDelay
    {
        get { return dedicatedServerRestartDelay; }
    }

    public AudioClip RaceGameOverSound
    {
        get { return gameOverSound; }
    }

    // MARK: Stuck reports
    //
    // A client reports a stuck plane here and the server writes one
    // "[STUCK]" log line. Log-only: nothing about the session changes.
    // Any client can call this, so the reason field is stripped to a
    // safe charset, capped in length and rate-limited per connection.

    public void ClientReportStuck(Vector3 at, string what)
    {
        if (IsClientInitialized)
        {
            ReportStuckServerRpc(at, what ?? "");
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void ReportStuckServerRpc(Vector3 at, string what,
        NetworkConnection conn = null)
    {
        // Positions containing NaN or infinity are rejected before anything else, so they never
        // reach the rate limiter or the log.
        if (LooksNonFinite(at))
        {
            return;
        }
        if (what == null)
        {
            what = "";
        }
        // Charset-strip before truncating so a cut mid-UTF-16-pair
        // can't leak a lone surrogate into the log line.
        char[] kept = new char[what.Length];
        int count = 0;
        for (int i = 0; i < what.Length; i++)
        {
            char c = what[i];
            // Only ASCII letters, digits, '-', '_' and spaces survive; for example "wing clipped!"
            // becomes "wing clipped".
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == ' ')
            {
                kept[count++] = c;
            }
        }
        what = new string(kept, 0, count);
        // Truncation runs after stripping, so the limit counts only the characters kept.
        if (what.Length > StuckReasonMaxLength)
        {
            what = what.Substring(0, StuckReasonMaxLength);
        }

        // Rate-limit per connection.
        int connectionId = conn != null ? conn.ClientId : -1;
        float now = Time.realtimeSinceStartup;
        // A report arriving less than StuckReportMinInterval after the last accepted one from the
        // same id is dropped without updating the timestamp, so repeated spam cannot push the
        // window forward.
        if (lastStuckReportTime.TryGetValue(connectionId, out float lastReported)
            && now - lastReported < StuckReportMinInterval)
        {
            return;
        }
        lastStuckReportTime[connectionId] = now;

        // Names the reporter: the sender's human player, or the host's own one when run locally.
        string owner = "a player";
        // The first non-bot player owned by the sender names the report; when conn is null the
        // host's own player is used, and "a player" remains when none matches.
        foreach (PlayerController pc in PlayerController.Active)
        {
            if (pc != null && !pc.IsBot && ((conn == null) ? pc.IsOwner : (pc.Owner == conn)))
            {
                owner = pc.PlayerName.Value;
                break;
            }
        }

        // The race session is logged as -1 when no race director exists.
        int session = RaceDirector.Instance != null
            ? RaceDirector.Instance.Session : -1;
        // Coordinates are logged with two decimals ("F2").
        Debug.Log("[STUCK] reason=" + what + " peer=" + connectionId + " player=" + owner
            + " at=(" + at.x.ToString("F2") + ","
            + at.y.ToString("F2") + "," + at.z.ToString("F2") + ")"
            + " race=" + session);
    }

    // MARK: Track decoy hits
    //
    // A track decoy shot down shows the missile's explosion effect
    // and sound on every rendering peer.

    public void ServerTrackDecoyHit(Vector3 at)
    {
        // Off the server this does nothing; on a host the burst is shown locally and then relayed
        // to clients.
        if (!IsServerInitialized)
        {
            return;
        }
        // Host presents its own burst directly — the observers RPC
        // below excludes the server.
        ShowTrackDecoyHitLocally(at);
        TrackDecoyHitObserversRpc(at);
    }

    [ObserversRpc(ExcludeServer = true, BufferLast = false)]
    private void TrackDecoyHitObserversRpc(Vector3 at)
    {
        ShowTrackDecoyHitLocally(at);
    }

    // Dedicated servers spawn no track-decoy burst locally.
    private void ShowTrackDecoyHitLocally(Vector3 at)
    {
        // Dedicated servers render nothing, so no effect is created and no sound is played.
        if (NetworkBootstrap.IsDedicatedServer)
        {
            return;
        }
        // The burst reuses the explosion effect and sound from the track-decoy missile prefab's
        // Missile component, and stops quietly if the prefab or that component is absent.
        GameObject prefab = TrackDecoys.MissilePrefab();
        Missile shared = prefab != null ? prefab.GetComponent<Missile>() : null;
        if (shared == null)
        {
            return;
        }
        if (shared.explosionVfx != null)
        {
            GameObject fx = Instantiate(shared.explosionVfx, at, Quaternion.identity);
            // The spawned effect destroys itself after 6 seconds.
            Destroy(fx, 6f);
        }
        if (shared.explosionSfx != null)
        {
            AudioSource.PlayClipAtPoint(shared.explosionSfx, at, 1f);
        }
    }

    /// <summary>
    /// Mode starts as Multiplayer until the server sets it; RestartMatch reads it for every
    /// mode-specific step.
    /// </summary>
    public readonly SyncVar<GameMode> Mode = new SyncVar<GameMode>(GameMode.Multiplayer);
    public readonly SyncVar<string> SelectedMap = new SyncVar<string>("");
    public readonly SyncVar<GameMode> NextMatchMode = new SyncVar<GameMode>(GameMode.Multiplayer);
    public readonly SyncVar<string> NextMatchPreview = new SyncVar<string>("");

    [Header("Skip Vote")]
    public readonly SyncVar<bool> SkipVoteActive = new SyncVar<bool>(false);
    public readonly SyncVar<int> SkipVoteYes = new SyncVar<int>(0);
    public readonly SyncVar<int> SkipVoteNo = new SyncVar<int>(0);
    public readonly SyncVar<int> SkipVoteExpected = new SyncVar<int>(0);
    public readonly SyncVar<string> SkipVoteCaller = new SyncVar<string>("");
    public float skipVoteWindowSeconds = 30f;
    private readonly Dictionary<int, bool> skipVoteBallots = new Dictionary<int, bool>();
    private readonly HashSet<int> skipVoteEligible = new HashSet<int>();
    private readonly List<int> skipVoteStaleIds = new List<int>();
    public readonly SyncVar<int> Team1Score = new SyncVar<int>(0);
    public readonly SyncVar<int> Team2Score = new SyncVar<int>(0);
    [Header("Win Condition")]
    public int scoreToWin = 10;
    public readonly SyncVar<int> ScoreToWinSync = new SyncVar<int>(10);
    public readonly SyncVar<bool> MinimapTargetLineSync = new SyncVar<bool>(true);
    public float deathmatchTimeLimitSeconds = 600f;
    public readonly SyncVar<int> MatchSecondsRemaining = new SyncVar<int>(-1);
    public int juggernautScoreToWin = 10;
    public float juggernautCrownGraceSeconds = 3f;
    public float juggernautCrownShieldSeconds = 30f;
    public int juggernautCrownShieldMaxHits = 3;
    public float bonusFlagEdgeStandoff = 60f;
    public float bonusFlagObstructionCheckRadius = 10f;
    public int bonusFlagPlacementAttempts = 20;

    [Header("Flags Challenge (PracticeFlags mode only)")]
    public float flagsChallengeSpawnInterval = 30f;
    public readonly SyncVar<int> FlagsChallengeDeaths = new SyncVar<int>(0);

    public readonly SyncVar<bool> gauntletMatchActive = new SyncVar<bool>(false);
    public readonly SyncVar<int> GauntletMaxRunsPerPlayer = new SyncVar<int>(1);
    public readonly SyncVar<string> GauntletNextRacerName = new SyncVar<string>("");
    public readonly SyncVar<int> GauntletCourseSeed = new SyncVar<int>(0);
    public readonly SyncList<Vector3> GauntletCheckpointPositions = new SyncList<Vector3>();

    [Header("Gauntlet Battle")]
    public readonly SyncList<int> GauntletBattleRingOwners = new SyncList<int>();
    public int gauntletBattleRingsPerPlayer = 8;
    public float gauntletBattleTimeLimitSeconds = 180f;
    public float gauntletBattleRingRespawnMinSeconds = 18f;
    public float gauntletBattleRingRespawnMaxSeconds = 40f;
    public bool gauntletBattleRingRelocate = true;
    public float gauntletBattleRelocateSpread = 220f;
    public float gauntletBattleRelocateMinRacerDistance = 70f;
    private readonly List<float> gauntletBattleRingRespawnAt = new List<float>();

    public float gauntletBattleRingFatigue = 0.5f;
    public float gauntletBattleRingFatigueMaxSeconds = 90f;
    private readonly List<int> gauntletBattleRingClaimCount = new List<int>();

    public float gauntletStartTimeoutSeconds = 30f;
    public float gauntletStartWarnSeconds = 10f;
    public readonly SyncVar<uint> GauntletTurnStartTick = new SyncVar<uint>(0);

    private float localTurnStartRealtime = -1f;

    private readonly List<PlayerController> gauntletQueue = new List<PlayerController>();

    // MARK: Buff pickup — per-team replenishable shield buff
    public float shieldBuffFirstSpawnDelay = 30f;
    public float buffRespawnDelay = 15f;
    public float shieldBuffEdgeStandoff = 60f;
    public float shieldBuffObstructionCheckRadius = 10f;
    public int shieldBuffPlacementAttempts = 20;
    public float decoyFloodDuration = 30f;
    public float decoyFloodSpawnStagger = 0.4f;
    public float decoyBotFireSuppressionSeconds = 15f;
    public float playerRespawnObstructionCheckRadius = 3f;
    public int playerRespawnPlacementAttempts = 20;

    // MARK: Decoy missiles
    public float decoyFirstSpawnDelay = 2f;
    public Vector2 decoySpawnIntervalRange = new Vector2(4f, 7f);
    public float decoyEdgeMargin = 150f;
    public Vector2 decoyAltitudeRange = new Vector2(180f, 260f);
    public Vector2 decoyFloodAltitudeRange = new Vector2(30f, 260f);

    public readonly SyncVar<bool> HasMatchStartedSync = new SyncVar<bool>(false);

    private Dictionary<int, int> playerTeams = new Dictionary<int, int>(); // clientID → team
    private readonly Dictionary<int, string> playerNames = new Dictionary<int, string>();
    private readonly HashSet<int> pendingJoinAnnouncements = new HashSet<int>();
    private readonly HashSet<int> announcedClients = new HashSet<int>();

    public int gauntletBattleRedRingPenaltyRings = 1;
    private readonly List<int> rankedRingIndexScratch = new List<int>();

    public float gauntletFireworksHeightOffset = 25f;
    public int gauntletFireworksBurstsPerColor = 30;
    public float gauntletFireworksScatterRadius = 120f;
    public float gauntletFireworksScatterHeightRange = 30f;
    public float gauntletFireworksShowDuration = 5f;
    public float gauntletFireworksWaveInterval = 0.4f;

    // MARK: Circuit Race

    private int circuitRaceLaps = 3;

    [Header("Dedicated Server — empty Precision Gauntlet")]
    // Seconds an empty Precision Gauntlet lingers before the
    // rotation advances.
    public float emptyGauntletSkipSeconds = 10f;
    private float emptyGauntletSince = -1f;

    public readonly SyncVar<string> CurrentRecordLine = new SyncVar<string>("");

    [Header("Precision Gauntlet Course Randomization")]
    public Vector2 gauntletCheckpointXRange = new Vector2(150f, 850f);
    public Vector2 gauntletCheckpointZRange = new Vector2(-1000f, 750f);
    public Vector2 gauntletCheckpointAltitudeRange = new Vector2(40f, 90f);
    public float gauntletCheckpointMinSpacing = 120f;

    [Header("Dedicated Server")]
    public float dedicatedServerRestartDelay = 10f;

    // Synced car-racing state: the race setup and the racer roster.
    // Both "" when no race is running.
    public readonly SyncVar<string> RaceSetupSync = new SyncVar<string>("");
    public readonly SyncVar<string> RaceRosterSync = new SyncVar<string>("");
}
