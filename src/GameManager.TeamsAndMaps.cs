/*
 * Runs the server side of match endings, team assignment, join and chat notices, spawn placement
 * and map switching for the game manager. Most visible effects follow one pattern: a server method
 * applies the effect to its own scene and then calls an ObserversRpc marked ExcludeServer, so the
 * host sees the effect once and remote clients get it through the RPC. Team state lives in
 * playerTeams, playerNames, pendingJoinAnnouncements and announcedClients. GetTeam queues a late
 * joiner in pendingJoinAnnouncements, and OnPlayerNameKnown later announces it once its name
 * arrives. ActiveMapRoot supplies the map that the gauntlet, spawn and map-visual code reads.
 */
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Managing.Client;
using System.Collections.Generic;

public partial class GameManager : NetworkBehaviour
{
    /// <summary>
    /// Server only. Setting gameOver first makes any later call a no-op, so the auto-restart
    /// coroutine is started at most once per race.
    /// </summary>
    public void EndCircuitRace()
    {
        if (!IsServerInitialized || gameOver) return;
        gameOver = true;

        // Restarts on its own only while match rotation is on; otherwise the match stays ended.
        if (NetworkBootstrap.MatchRotationActive)
            StartCoroutine(AutoRestartAfterDelay());

        // Rebuilds CurrentRecordLine from the stored circuit-race record for the selected map and
        // lap count.
        RefreshCurrentRecordLine();
    }

    private Vector3[] RollGauntletFireworksPositions(Vector3 center, int count)
    {
        // Always returns at least one position, even for a count of zero or less. Each point lies
        // in a flat disc 1.3 times the scatter radius around center, so a radius of 10 gives
        // horizontal offsets of up to 13. The height offset is uniform within plus or minus the
        // height range.
        Vector3[] positions = new Vector3[Mathf.Max(1, count)];
        for (int i = 0; i < positions.Length; i++)
        {
            // The 2D offset's y component becomes world z, which keeps the disc horizontal.
            Vector2 flatOff = Random.insideUnitCircle * (gauntletFireworksScatterRadius * 1.3f);
            float y = Random.Range(-gauntletFireworksScatterHeightRange, gauntletFireworksScatterHeightRange);
            positions[i] = center + new Vector3(flatOff.x, y, flatOff.y);
        }
        return positions;
    }

    private Vector3 GauntletFinishFireworksPosition()
    {
        // Uses the last ring in play as the finish. For example, 5 rings in play gives index 4.
        // With no rings in play it falls back to the world origin raised by the height offset.
        MapRoot map = ActiveMapRoot();
        int ringsInPlay = GauntletRingsInPlay(map);
        if (ringsInPlay > 0)
        {
            return map.gauntletCheckpoints[ringsInPlay - 1].position
                   + Vector3.up * gauntletFireworksHeightOffset;
        }
        return Vector3.up * gauntletFireworksHeightOffset;
    }

    [ObserversRpc(ExcludeServer = true)]
    private void ClearFinalGauntletRingObserversRpc()
    {
        // Reaches remote clients only; the host applies the same change through
        // ClearFinalGauntletRingLocally, and the two bodies must stay in step.
        MapRoot map = ActiveMapRoot();
        int ringsInPlay = GauntletRingsInPlay(map);
        if (ringsInPlay <= 0) return;
        Transform finish = map.gauntletCheckpoints[ringsInPlay - 1];
        // A missing finish transform or a ring without a GauntletRingVisual is skipped rather than
        // throwing.
        GauntletRingVisual visual = finish != null ? finish.GetComponent<GauntletRingVisual>() : null;
        if (visual != null) visual.SetState(GauntletRingVisual.RingState.Cleared);
    }

    /// <summary>Local application of <see cref="ClearFinalGauntletRingObserversRpc"/> for the host, which never receives an Observers RPC it sent.</summary>
    private void ClearFinalGauntletRingLocally()
    {
        // Same lookup as the RPC body: the last ring in play is switched to Cleared, and nothing
        // happens when no rings are in play.
        MapRoot map = ActiveMapRoot();
        int ringsInPlay = GauntletRingsInPlay(map);
        if (ringsInPlay <= 0) return;
        Transform finish = map.gauntletCheckpoints[ringsInPlay - 1];
        GauntletRingVisual visual = finish != null ? finish.GetComponent<GauntletRingVisual>() : null;
        if (visual != null) visual.SetState(GauntletRingVisual.RingState.Cleared);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void ShowGauntletFireworksObserversRpc(Vector3[] redPositions, Vector3[] bluePositions, bool withSfx)
    {
        // The positions arrive already rolled, so every client spawns the clusters at the same
        // spots the server chose instead of rolling its own.
        ApplyGauntletFireworksLocally(redPositions, bluePositions, withSfx);
    }

    /// <summary>Client-side spawn logic shared by <see cref="ShowGauntletFireworksObserversRpc"/> (exclude-server path, fires on actual clients) and the host's own direct call.</summary>
    private void ApplyGauntletFireworksLocally(Vector3[] redPositions, Vector3[] bluePositions, bool withSfx)
    {
        // Red and blue arrays are walked separately and may differ in length. The sound plays once
        // per call, not once per cluster.
        foreach (var p in redPositions)
            SpawnAutoDestroyingVfx(fireworkRedClusterPrefab, p, FireworkScale);
        foreach (var p in bluePositions)
            SpawnAutoDestroyingVfx(fireworkBlueClusterPrefab, p, FireworkScale);

        if (withSfx)
            PlayLocal2DSfx(gauntletFinishFireworksSfx);
    }

    private void PlayLocal2DSfx(AudioClip clip)
    {
        if (clip == null) return;
        // A throwaway object carries the AudioSource so the sound needs no scene setup. A
        // spatialBlend of 0 makes it fully 2D, so its volume does not depend on where the listener
        // is.
        GameObject go = new GameObject("GauntletFinishFireworksSfx");
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f;
        src.Play();
        // Destroyed after the clip's length, which lets the clip finish playing first.
        Destroy(go, clip.length);
    }

    private void SpawnAutoDestroyingVfx(GameObject prefab, Vector3 pos, float scale = 1f)
    {
        // A null prefab spawns nothing. A scale of exactly 1 leaves the particle scaling modes
        // untouched.
        if (prefab == null) return;
        GameObject instance = Instantiate(prefab, pos, Quaternion.identity);
        if (scale != 1f)
        {
            // Hierarchy scaling, so the instance's transform scale below reaches every child system.
            foreach (ParticleSystem ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            instance.transform.localScale = Vector3.one * scale;
        }
        // The lifetime is measured on the prefab, not the instance. A prefab with no particle
        // systems gives 0, and the instance then lives 3 seconds. For example, duration 2 plus
        // start lifetime 1.5 destroys it after 3.5 seconds.
        float duration = GetVfxDuration(prefab);
        Destroy(instance, duration > 0f ? duration : 3f);
    }

    /// <summary>
    /// The longest duration plus start lifetime among the prefab's particle systems (0 when none).
    /// </summary>
    private float GetVfxDuration(GameObject prefab)
    {
        // Any start-lifetime mode other than Constant reads constantMax, the upper end of a
        // two-constant range. Example: systems with duration 1 and lifetime 2, and with duration
        // 2.5 and lifetime 0.5, both give 3, so the result is 3.
        if (prefab == null) return 0f;
        float duration = 0f;
        foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule m = ps.main;
            float lifetime = m.startLifetime.mode == ParticleSystemCurveMode.Constant
                ? m.startLifetime.constant
                : m.startLifetime.constantMax;
            float candidate = m.duration + lifetime;
            if (candidate > duration) duration = candidate;
        }
        return duration;
    }

    public List<GameOverUI.GauntletRankingRow> BuildGauntletRankingRows()
    {
        // Spectators are left out and bots are kept, with IsBot carried so the UI can tell them
        // apart.
        var rows = new List<GameOverUI.GauntletRankingRow>();
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p.IsSpectating.Value) continue;
            rows.Add(new GameOverUI.GauntletRankingRow
            {
                PlayerName = p.PlayerName.Value,
                BestTime = p.GauntletBestTime.Value,
                IsBot = p.IsBot
            });
        }
        // A negative BestTime means no clear, and those rows sink to the bottom while clears sort
        // fastest first. For example, 12.3, -1 and 9.8 become 9.8, 12.3, -1. List.Sort is not
        // stable, so rows with equal times or no time may come out in any order among themselves.
        rows.Sort((a, b) =>
        {
            bool aMissing = a.BestTime < 0f;
            bool bMissing = b.BestTime < 0f;
            if (aMissing && bMissing) return 0;
            if (aMissing) return 1;
            if (bMissing) return -1;
            return a.BestTime.CompareTo(b.BestTime);
        });
        return rows;
    }

    private void UpdateEmptyGauntletSkip()
    {
        // emptyGauntletSince of -1 means the empty timer is not running. The timer only runs on a
        // dedicated server in an active, unfinished Practice Gauntlet, and any other state resets
        // it.
        if (!NetworkBootstrap.IsDedicatedServer
            || Mode.Value != GameMode.PracticeGauntlet
            || !gauntletMatchActive.Value
            || gameOver)
        {
            emptyGauntletSince = -1f;
            return;
        }

        // Any non-bot player stops the timer, spectators included, because IsSpectating is not
        // checked here.
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || p.IsBot) continue;
            emptyGauntletSince = -1f;
            return;
        }

        // The first empty check only records the start time; the skip can happen on a later call.
        if (emptyGauntletSince < 0f)
        {
            emptyGauntletSince = Time.time;
            return;
        }
        // Example with emptyGauntletSkipSeconds at 30: a timer started at t=100 does nothing at
        // 129.9 and skips at 130.
        if (Time.time - emptyGauntletSince < emptyGauntletSkipSeconds) return;

        // The teardown below matches EndGauntletMatch, but it shows no leaderboard, submits no
        // record and calls RestartMatch directly.
        emptyGauntletSince = -1f;
        Debug.Log($"[GameManager] Precision Gauntlet: no real players (spectators included) for {emptyGauntletSkipSeconds:0}s — skipping to the next match.");
        gauntletMatchActive.Value = false;
        gauntletQueue.Clear();
        gauntletActiveRacer = null;
        GauntletNextRacerName.Value = "";
        gameOver = true;

        // Every PlayerController is locked, bots and spectators included. Turn flags are written
        // only when set, and live missiles are exploded so none carry into the next match.
        foreach (PlayerController pc in FindObjectsOfType<PlayerController>())
        {
            pc.SetLocked(true);
            if (pc.IsGauntletTurnActive.Value)
                pc.IsGauntletTurnActive.Value = false;
        }
        foreach (Missile m in FindObjectsOfType<Missile>())
            m.ForceExplodeNow();
        RestartMatch();
    }

    private void EndGauntletMatch()
    {
        // The queue and active-racer state is cleared before players are locked, so nothing hands
        // out a new turn while the match closes.
        gauntletMatchActive.Value = false;
        gauntletQueue.Clear();
        gauntletActiveRacer = null;
        GauntletNextRacerName.Value = "";
        gameOver = true;

        foreach (PlayerController pc in FindObjectsOfType<PlayerController>())
        {
            pc.SetLocked(true);
            if (pc.IsGauntletTurnActive.Value)
                pc.IsGauntletTurnActive.Value = false;
        }

        foreach (Missile m in FindObjectsOfType<Missile>())
            m.ForceExplodeNow();

        List<GameOverUI.GauntletRankingRow> ranking = BuildGauntletRankingRows();
        bool autoChain = NetworkBootstrap.MatchRotationActive;

        // The single fastest clear of the match.
        float bestTime = -1f;
        string bestHolder = "";
        bool bestIsBot = false;
        // Scans for the smallest non-negative time instead of relying on the sort order. Rows of
        // 9.8 by one player and 12.3 by another make the first player the holder at 9.8.
        foreach (GameOverUI.GauntletRankingRow row in ranking)
        {
            if (row.BestTime < 0f) continue;
            if (bestTime < 0f || row.BestTime < bestTime)
            {
                bestTime = row.BestTime;
                bestHolder = row.PlayerName;
                bestIsBot = row.IsBot;
            }
        }
        // A record is submitted only when someone cleared the course; otherwise the line stays
        // empty.
        string recordLine = bestTime >= 0f
            ? SubmitAndDescribeRecord(MatchRecords.Kind.GauntletFastestTime, bestTime, bestHolder, bestIsBot)
            : "";

        // The host shows the board directly because the ExcludeServer RPC never reaches it. The
        // RPC sends an array, and clients rebuild it into a list.
        ShowGauntletLeaderboardLocally(ranking, autoChain, recordLine);
        AnnounceGauntletLeaderboardObserversRpc(ranking.ToArray(), autoChain, recordLine);
        if (autoChain)
            StartCoroutine(AutoRestartAfterDelay());
    }

    [ObserversRpc(ExcludeServer = true)]
    private void AnnounceGauntletLeaderboardObserversRpc(GameOverUI.GauntletRankingRow[] ranking, bool matchChainsAutomatically, string recordLine)
    {
        // Rebuilds the list from the array the RPC carried so clients share the host's display
        // path.
        ShowGauntletLeaderboardLocally(new List<GameOverUI.GauntletRankingRow>(ranking), matchChainsAutomatically, recordLine);
    }

    private void ShowGauntletLeaderboardLocally(List<GameOverUI.GauntletRankingRow> ranking, bool matchChainsAutomatically, string recordLine)
    {
        // Instance may be null, and the null-conditional calls then skip the UI. The restart
        // countdown uses dedicatedServerRestartDelay and is shown only when the match chains on
        // its own.
        GameOverUI.Instance?.ShowGauntletLeaderboard(ranking, SelectedMap.Value, matchChainsAutomatically, recordLine);
        if (matchChainsAutomatically)
            GameOverUI.Instance?.ShowRestartCountdown(dedicatedServerRestartDelay);
        GameOverUI.Instance?.PlaySfx(gameOverSound);
    }

    private Vector3 FindBonusFlagPosition(int team)
    {
        // Supplies the bonus-flag settings to the general open-spot search.
        return FindOpenPosition(team, bonusFlagEdgeStandoff, bonusFlagObstructionMask, bonusFlagObstructionCheckRadius, bonusFlagPlacementAttempts);
    }

    private Vector3 FindOpenPosition(int team, float edgeStandoff, LayerMask obstructionMask, float obstructionCheckRadius, int attempts)
    {
        Vector3 lastCandidate = Vector3.zero;
        // x is drawn from 100 to 900. A candidate is accepted when it is more than 3 units from a
        // circuit rail and its sphere overlaps nothing on the mask. If every attempt fails, the
        // last candidate is still returned, and zero attempts returns Vector3.zero.
        for (int i = 0; i < attempts; i++)
        {
            float x = Random.Range(100.0f, 900.0f);
            // Team 1 picks z inside [standoff, PlayMaxZ - standoff]. Other teams pick z inside
            // [PlayMinZ + standoff, Team2ZMax - standoff].
            float z = team == 1 ? Random.Range(edgeStandoff, PlayMaxZ - edgeStandoff)
                                : Random.Range(PlayMinZ + edgeStandoff, Team2ZMax - edgeStandoff);
            // Height comes from the ground under any circuit, so the spot sits on terrain rather
            // than on a track deck above it.
            lastCandidate = new Vector3(x, GetGroundHeightBelowCircuit(x, z), z);
            if (!RaceCircuits.NearRail(ActiveMapRoot(), x, z, 3f) && !Physics.CheckSphere(lastCandidate, obstructionCheckRadius, obstructionMask))
                return lastCandidate;
        }
        return lastCandidate;
    }

    /// <summary>
    /// Ground height beneath a circuit course: the highest open (Default-layer) surface straight
    /// down from 1000m, stepping past any race-circuit collider, +2m above that surface. Falls back
    /// to 2 when nothing open is hit.
    /// </summary>
    private float GetGroundHeightBelowCircuit(float x, float z)
    {
        // Up to six downward rays are cast. Each hit on a circuit collider restarts the ray 0.05 m
        // below that hit to pass through the deck. Example: a deck at y=50 over ground at y=10
        // gives 10 + 2 = 12. Five or more stacked circuit hits end in the fallback of 2.
        int mask = LayerMask.GetMask("Default");
        float rayOriginY = 1000f;
        for (int i = 0; i < 6; i++)
        {
            Vector3 origin = new Vector3(x, rayOriginY, z);
            // The ray length of rayOriginY + 2000 always reaches down to y = -2000, whatever the
            // origin height.
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, rayOriginY + 2000f, mask))
                return 2f;
            if (!RaceCircuits.IsCircuit(hit.collider))
                return hit.point.y + 2f;
            rayOriginY = hit.point.y - 0.05f;
        }
        return 2f;
    }

    /// <summary>
    /// Ground height at (x, z): the first Default-layer surface straight down from 1000m, +2m;
    /// 2 when nothing is hit.
    /// </summary>
    public float GetGroundHeight(float x, float z)
    {
        // A single ray with no circuit skipping: over a circuit on the Default layer this returns
        // the track surface plus 2, unlike GetGroundHeightBelowCircuit.
        Vector3 probe = new Vector3(x, 1000f, z);
        int mask = LayerMask.GetMask("Default");
        if (Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 3000f, mask))
            return hit.point.y + 2f;
        return 2f;
    }

    private void ApplyOneSidedModeTeams()
    {
        // Missile Command only. Every non-spectating player is put on team 1. The value is written
        // only when it differs, and playerTeams is not touched.
        if (!IsServerInitialized || Mode.Value != GameMode.MissileCommand) return;

        foreach (PlayerController p in FindObjectsOfType<PlayerController>())
        {
            if (p == null || p.IsSpectating.Value) continue;
            if (p.Team.Value != 1)
                p.Team.Value = 1;
        }
    }

    /// <summary>
    /// Server only: while the real players' team sizes differ by more than one, move one real
    /// player at a time from the larger side; then move bots while the occupied seats still
    /// differ by more than one.
    /// </summary>
    private void BalanceRealPlayerTeams()
    {
        if (!IsServerInitialized) return;
        GameMode mode = Mode.Value;
        // Free-for-all modes and Battle Royale have no sides to balance.
        if (ModeIsFreeForAll(mode) || mode == GameMode.BattleRoyale) return;

        List<PlayerController> team1Human = new List<PlayerController>();
        List<PlayerController> team2Human = new List<PlayerController>();
        List<PlayerController> team1Bot = new List<PlayerController>();
        List<PlayerController> team2Bot = new List<PlayerController>();
        foreach (PlayerController p in FindObjectsOfType<PlayerController>())
        {
            if (p == null || p.IsSpectating.Value) continue;
            int team = p.Team.Value;
            // Players on any team other than 1 or 2 take no part in either count.
            if (team != 1 && team != 2) continue;
            if (p.IsBot)
                (team == 1 ? team1Bot : team2Bot).Add(p);
            else
                (team == 1 ? team1Human : team2Human).Add(p);
        }

        // Sorting by ClientId makes the choice repeatable: the highest id on the larger side moves
        // first. A missing Owner counts as id 0.
        System.Comparison<PlayerController> stableHumanOrder = (a, b) =>
        {
            int ai = a.Owner != null ? a.Owner.ClientId : 0;
            int bi = b.Owner != null ? b.Owner.ClientId : 0;
            return ai.CompareTo(bi);
        };
        team1Human.Sort(stableHumanOrder);
        team2Human.Sort(stableHumanOrder);

        // Example: 5 humans against 1 become 4 against 2, then 3 against 3. The mover is added to
        // the other list, so the bot phase below counts the new sizes.
        while (Mathf.Abs(team1Human.Count - team2Human.Count) > 1)
        {
            bool fromTeam1 = team1Human.Count > team2Human.Count;
            List<PlayerController> source = fromTeam1 ? team1Human : team2Human;
            List<PlayerController> sink = fromTeam1 ? team2Human : team1Human;
            PlayerController p = source[source.Count - 1];
            source.RemoveAt(source.Count - 1);
            sink.Add(p);
            int newTeam = fromTeam1 ? 2 : 1;
            p.Team.Value = newTeam;
            // Updating playerTeams means a later GetTeam for this client returns the new team.
            if (p.Owner != null && p.Owner.IsValid)
                playerTeams[p.Owner.ClientId] = newTeam;
            Debug.Log($"[GameManager] Team balance: moved {p.PlayerName.Value} to Team {newTeam} " +
                      $"(real players now {team1Human.Count} v {team2Human.Count})");
        }

        // Then even out the occupied seats by moving bots.
        int team1Occupied = team1Human.Count + team1Bot.Count;
        int team2Occupied = team2Human.Count + team2Bot.Count;
        // Bot moves do not touch playerTeams. Example: humans 3 v 2 and bots 3 v 0 give 6 v 2,
        // then 5 v 3, then 4 v 4. The loop stops early if the larger side has no bots left.
        while (Mathf.Abs(team1Occupied - team2Occupied) > 1)
        {
            bool fromTeam1 = team1Occupied > team2Occupied;
            List<PlayerController> source = fromTeam1 ? team1Bot : team2Bot;
            if (source.Count == 0) break;
            PlayerController p = source[source.Count - 1];
            source.RemoveAt(source.Count - 1);
            p.Team.Value = fromTeam1 ? 2 : 1;
            if (fromTeam1) { team1Occupied--; team2Occupied++; }
            else { team2Occupied--; team1Occupied++; }
        }
    }

    /// <summary>Returns the team with fewer players (bots included); always team 1 in Missile Command.</summary>
    public int GetBalancedTeam()
    {
        // Counts every PlayerController, spectators included. Teams other than 1 or 2 are ignored,
        // and a tie goes to team 1.
        if (Mode.Value == GameMode.MissileCommand) return 1;

        int t1 = 0, t2 = 0;
        foreach (PlayerController p in FindObjectsOfType<PlayerController>())
        {
            if (p.Team.Value == 1) t1++;
            else if (p.Team.Value == 2) t2++;
        }
        return t1 <= t2 ? 1 : 2;
    }

    /// <summary>
    /// The team with fewer registered clients in <see cref="playerTeams"/>; any team other than 1
    /// counts as team 2.
    /// </summary>
    private int GetBalancedTeamForRealPlayer()
    {
        // Counts only clients registered in playerTeams, not the scene's players. A tie goes to
        // team 1.
        int t1 = 0, t2 = 0;
        foreach (int team in playerTeams.Values)
        {
            if (team == 1) t1++;
            else t2++;
        }
        return t1 <= t2 ? 1 : 2;
    }

    /// <summary>
    /// Assigns and returns the team for a connecting client (always team 1 in Missile Command).
    /// A late joiner's announcement waits until its name is known.
    /// </summary>
    public int GetTeam(int clientId)
    {
        bool oneSided = Mode.Value == GameMode.MissileCommand;
        // In Missile Command a registered client always gets team 1, whatever value is stored for
        // it.
        if (oneSided && playerTeams.ContainsKey(clientId)) return 1;
        if (playerTeams.TryGetValue(clientId, out int existing)) return existing;

        // The first client ever registered is not treated as a late joiner, so this path never
        // queues an announcement for it.
        bool lateJoin = playerTeams.Count > 0;
        int team = oneSided ? 1 : GetBalancedTeamForRealPlayer();
        playerTeams[clientId] = team;
        Debug.Log($"[GameManager] Client {clientId} assigned to Team {team}");
        ServerEventLog.EnterBattle(clientId, team, Mode.Value.ToString(), SelectedMap.Value);

        // The announcement waits in pendingJoinAnnouncements until OnPlayerNameKnown supplies the
        // name.
        if (lateJoin) pendingJoinAnnouncements.Add(clientId);
        return team;
    }

    /// <summary>Server: records a client's name and announces its join if one is pending.</summary>
    public void OnPlayerNameKnown(int clientId, string playerName)
    {
        if (!IsServerInitialized) return;
        playerNames[clientId] = playerName;
        ServerEventLog.Named(clientId, playerName);
        // Removing the pending entry first means the default join message goes out once per queued
        // join.
        if (pendingJoinAnnouncements.Remove(clientId))
        {
            announcedClients.Add(clientId);
            BroadcastPlayerJoined(playerName, clientId);
        }
        else if (!playerTeams.ContainsKey(clientId) && !announcedClients.Contains(clientId)
                 && !IsLocalHostClient(clientId))
        {
            // Not on a team and not announced yet: announced once as a spectator.
            announcedClients.Add(clientId);
            // announcedClients keeps this spectator notice to once per client, and the host's own
            // connection is never announced.
            BroadcastPlayerJoined(playerName, clientId, $"{playerName} joined the server (spectating)", greet: true);
        }
    }

    /// <summary>True when clientId is this process's own local client connection (the host player).</summary>
    private static bool IsLocalHostClient(int clientId)
    {
        ClientManager cm = InstanceFinder.ClientManager;
        // On a process with no started local client, such as a dedicated server, this is always
        // false.
        return cm != null && cm.Started && cm.Connection != null && cm.Connection.ClientId == clientId;
    }

    /// <summary>Server: the client entered battle on its chosen team.</summary>
    public int AssignTeamForBattle(int clientId, int desiredTeam, string playerName)
    {
        // The chosen team overwrites any stored one with no balancing.
        playerTeams[clientId] = desiredTeam;
        playerNames[clientId] = playerName;
        Debug.Log($"[GameManager] Client {clientId} entered battle on Team {desiredTeam}");
        ServerEventLog.EnterBattle(clientId, desiredTeam, Mode.Value.ToString(), SelectedMap.Value);
        // HashSet.Add returns false for a client already announced, so the broadcast still goes
        // out but bots greet only on the first entry. The host's own entry is never broadcast.
        bool first = announcedClients.Add(clientId);
        if (!IsLocalHostClient(clientId))
            BroadcastPlayerJoined(playerName, clientId, null, first);
        return desiredTeam;
    }

    private void BroadcastPlayerJoined(string playerName, int joiningClientId,
                                       string customMessage = null, bool greet = true)
    {
        // A null customMessage falls back to the default entry text. The host shows it directly,
        // and remote clients get it through the RPC.
        string message = customMessage ?? $"{playerName} entered the game!";
        AnnouncementUI.Instance?.Show(message, 4f, coexistWithClock: false);
        AnnouncementUI.Instance?.PlaySfx(playerJoinLeaveSound);
        AnnouncePlayerJoinedObserversRpc(message, joiningClientId);
        if (greet) BotTaunts.OnHumanJoined(playerName);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void AnnouncePlayerJoinedObserversRpc(string message, int joiningClientId)
    {
        // The joining player is skipped so they do not see their own join announcement.
        if (InstanceFinder.ClientManager.Connection.ClientId == joiningClientId) return;
        // Shown for 4 seconds with the same join/leave sound the server plays.
        AnnouncementUI.Instance?.Show(message, 4f, coexistWithClock: false);
        AnnouncementUI.Instance?.PlaySfx(playerJoinLeaveSound);
    }

    /// <summary>
    /// Server: shows an announcement locally and on every client. coexistWithClock keeps the
    /// match clock on screen beside it.
    /// </summary>
    private void BroadcastAnnouncement(string message, bool coexistWithClock = false)
    {
        // Every general announcement reuses the join/leave sound, lasts 4 seconds and follows the
        // same host-then-RPC pattern.
        AnnouncementUI.Instance?.Show(message, 4f, coexistWithClock);
        AnnouncementUI.Instance?.PlaySfx(playerJoinLeaveSound);
        BroadcastAnnouncementObserversRpc(message, coexistWithClock);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void BroadcastAnnouncementObserversRpc(string message, bool coexistWithClock)
    {
        AnnouncementUI.Instance?.Show(message, 4f, coexistWithClock);
        AnnouncementUI.Instance?.PlaySfx(playerJoinLeaveSound);
    }

    // ---- Chat ----

    /// <summary>Server only: record a system notice and show it to every client.</summary>
    public void BroadcastChat(string who, string what, ChatUI.Kind kind)
    {
        // The kind travels as an int and is cast back to ChatUI.Kind on each client.
        if (!IsServerInitialized) return;
        ChatUI.Instance?.Append(who, what, kind);
        BroadcastChatObserversRpc(who, what, (int)kind);
    }

    // ---- Personal bests ----

    /// <summary>
    /// The record kind a mode keeps; CircuitRace is handled separately in RefreshCurrentRecordLine.
    /// </summary>
    private static bool TryRecordKindFor(GameMode mode, out MatchRecords.Kind kind)
    {
        // Callers must check the returned bool. The default branch fills kind with a placeholder
        // value and returns false, and CircuitRace falls into that branch.
        switch (mode)
        {
            case GameMode.MissileCommand:
                kind = MatchRecords.Kind.MissileCommandScore; return true;
            case GameMode.PracticeGauntlet:
                kind = MatchRecords.Kind.GauntletFastestTime; return true;
            case GameMode.GauntletBattle:
                kind = MatchRecords.Kind.GauntletBattleRings; return true;
            default:
                kind = MatchRecords.Kind.MissileCommandScore; return false;
        }
    }

    /// <summary>
    /// Server only: put the current mode's record for the current match context into
    /// CurrentRecordLine, labeled with that context. CircuitRace uses its fastest finish,
    /// scoped to the selected map and lap count.
    /// </summary>
    public void RefreshCurrentRecordLine()
    {
        if (!IsServerInitialized) return;
        // Circuit races are scoped by map and lap count through RaceRecordScope. Other modes pass
        // a null scope, and modes without a record kind clear the line to "".
        if (Mode.Value == GameMode.CircuitRace)
        {
            MatchRecords.Context context = NetworkBootstrap.CurrentMatchContext;
            CurrentRecordLine.Value = $"{MatchRecords.ContextLabel(context)} "
                                      + $"{circuitRaceLaps}-lap record: "
                                      + MatchRecords.Describe(MatchRecords.Kind.RaceFastestTime,
                                            MatchRecords.Get(MatchRecords.Kind.RaceFastestTime,
                                                context, RaceDirector.RaceRecordScope(SelectedMap.Value, circuitRaceLaps)));
            return;
        }
        if (!TryRecordKindFor(Mode.Value, out MatchRecords.Kind kind))
        {
            CurrentRecordLine.Value = "";
            return;
        }
        MatchRecords.Context ctx = NetworkBootstrap.CurrentMatchContext;
        CurrentRecordLine.Value = $"{MatchRecords.ContextLabel(ctx)} record: "
                                  + MatchRecords.Describe(kind, MatchRecords.Get(kind, ctx, null));
    }

    /// <summary>
    /// Server: gives the bots a chance to reply to a human's chat message after a short random delay.
    /// </summary>
    public void ScheduleBotChatReply(PlayerController human, string message)
    {
        // Bots' own messages never trigger replies, so bots do not answer each other.
        if (!IsServerInitialized || human == null || human.IsBot) return;
        StartCoroutine(BotChatReplyAfterDelay(human, message));
    }

    private System.Collections.IEnumerator BotChatReplyAfterDelay(PlayerController human, string message)
    {
        // Waits 0.9 to 2.6 seconds before the reply.
        yield return new WaitForSeconds(Random.Range(0.9f, 2.6f));
        // The human may have left during the wait; Unity's null check on a destroyed object skips
        // the reply.
        if (human != null) BotTaunts.TryReplyToHuman(human, message);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void BroadcastChatObserversRpc(string who, string what, int kind)
    {
        ChatUI.Instance?.Append(who, what, (ChatUI.Kind)kind);
    }

    // Buff toasts are team-scoped: each team hears what its own bots took, never the enemy's.

    /// <summary>Server: a bot took a buff — toast it to that team's humans.</summary>
    public void AnnounceBotBuffToTeam(string botName, BuffPickup.BuffType type, int team)
    {
        if (!IsServerInitialized) return;
        // No buff toasts are sent once the match is over.
        if (gameOver) return;
        string text = $"{botName} grabbed {BuffDisplayName(type)}!";

        foreach (PlayerController player in PlayerController.Active)
        {
            if (player.Team.Value != team) continue;
            // Players carrying a BotController are skipped, so only humans on the bot's team
            // receive the toast.
            if (player.GetComponent<BotController>() != null) continue;

            // A player owned by this server's own client is shown the toast directly. Others get a
            // TargetRpc, and a player whose owner connection is invalid receives nothing.
            if (player.IsOwner)
                AnnounceBuffLocally(text);
            else if (player.Owner.IsValid)
                AnnounceBotBuffTargetRpc(player.Owner, text);
        }
    }

    [TargetRpc]
    private void AnnounceBotBuffTargetRpc(NetworkConnection conn, string message)
    {
        AnnounceBuffLocally(message);
    }

    private void AnnounceBuffLocally(string message)
    {
        AnnouncementUI.Instance?.Show(message, 3f, coexistWithClock: false);
    }

    private static string BuffDisplayName(BuffPickup.BuffType type)
    {
        // Any buff type not listed shows as "A BUFF".
        switch (type)
        {
            case BuffPickup.BuffType.Shield: return "SHIELD";
            case BuffPickup.BuffType.Decoy: return "DECOY";
            case BuffPickup.BuffType.Speed: return "SPEED";
            case BuffPickup.BuffType.DoubleDamage: return "DOUBLE DAMAGE";
            case BuffPickup.BuffType.XRay: return "X-RAY";
            default: return "A BUFF";
        }
    }

    /// <summary>Announce a bot joining battle (every client sees it).</summary>
    public void AnnounceBotJoined(string botName)
    {
        if (!IsServerInitialized) return;
        // Goes through the general announcement path, so no BotTaunts greeting is triggered.
        BroadcastAnnouncement($"{botName} entered the game!");
    }

    public Vector3 SpectatorAnchor => new Vector3(500f, 220f, -147f);

    public Vector3 GetSpawnPoint(int team)
    {
        // Missile Command spawns behind the cities when the director supplies a point; otherwise
        // it falls through to the map's spawn points.
        if (Mode.Value == GameMode.MissileCommand
            && MissileCommandDirector.Instance != null
            && MissileCommandDirector.Instance.TryGetRespawnBehindCities(out var respawn))
            return respawn;

        if (Mode.Value == GameMode.Juggernaut || Mode.Value == GameMode.GauntletBattle)
            return GetRandomRespawnPosition(team);

        MapRoot activeMap = ActiveMapRoot();
        // Any team other than 1 uses the team 2 list.
        Transform[] spawnList = activeMap != null
            ? team == 1 ? activeMap.team1SpawnPoints : activeMap.team2SpawnPoints
            : null;

        if (spawnList == null || spawnList.Length == 0)
        {
            Debug.LogWarning($"[GameManager] No spawn points configured for Team {team}!");
            return new Vector3(0, 2, 0);
        }

        // Per-team cursors rotate through the list. With 3 spawn points and a cursor of 4, index 1
        // is used and the cursor moves to 5.
        int index = 0;
        if (team == 1)
        {
            index = team1SpawnCursor % spawnList.Length;
            team1SpawnCursor++;
        }
        else
        {
            index = team2SpawnCursor % spawnList.Length;
            team2SpawnCursor++;
        }

        Vector3 spawnPos = spawnList[index].position;
        Vector3 candidate = new Vector3(spawnPos.x, GetGroundHeight(spawnPos.x, spawnPos.z), spawnPos.z);

        // A blocked spawn point falls back to a random respawn for the team.
        if (Physics.CheckSphere(candidate, playerRespawnObstructionCheckRadius, playerRespawnObstructionMask))
            return GetRandomRespawnPosition(team);

        return candidate;
    }

    private MapRoot ActiveMapRoot()
    {
        // Inactive roots included: unselected maps are switched off.
        MapRoot[] roots = FindObjectsOfType<MapRoot>(true);
        foreach (MapRoot mr in roots)
        {
            if (mr.gameObject.activeSelf && mr.mapId == SelectedMap.Value)
                return mr;
        }
        foreach (MapRoot mr in roots)
        {
            if (mr.gameObject.activeSelf) return mr;
        }
        if (roots.Length == 0) return null;
        return roots[0];
    }

    public static bool MapHasGauntletCourse(string mapId)
    {
        // The first root found with the id decides, and a null or empty id is false.
        if (string.IsNullOrEmpty(mapId)) return false;
        foreach (MapRoot mr in FindObjectsOfType<MapRoot>(true))
        {
            if (mr.mapId == mapId)
                return mr.gauntletCheckpoints != null && mr.gauntletCheckpoints.Length > 0;
        }
        return false;
    }

    public static List<string> MapsWithGauntletCourse()
    {
        var maps = new List<string>();
        // Each mapId appears once, and the list is sorted.
        foreach (MapRoot mr in FindObjectsOfType<MapRoot>(true))
        {
            if (mr.gauntletCheckpoints == null || mr.gauntletCheckpoints.Length == 0) continue;
            if (string.IsNullOrEmpty(mr.mapId)) continue;
            if (!maps.Contains(mr.mapId)) maps.Add(mr.mapId);
        }
        maps.Sort();
        return maps;
    }

    /// <summary>
    /// Maps that cannot play a mode stay out of the host dropdown: Juggernaut is not played on
    /// etsuko_town, and CircuitRace needs a map with a race track.
    /// </summary>
    public static bool MapIsBannedForMode(GameMode mode, string mapId)
    {
        // CircuitRace also bars any map for which RaceTracks.Has is false.
        return (mode == GameMode.Juggernaut && mapId == "etsuko_town")
            || (mode == GameMode.CircuitRace && !RaceTracks.Has(mapId));
    }

    public static List<string> MapsPlayableForMode(GameMode mode)
    {
        var maps = new List<string>();
        foreach (MapRoot mr in FindObjectsOfType<MapRoot>(true))
        {
            // Skips empty and repeated ids and maps barred for the mode, then sorts.
            if (string.IsNullOrEmpty(mr.mapId) || maps.Contains(mr.mapId)) continue;
            if (MapIsBannedForMode(mode, mr.mapId)) continue;
            maps.Add(mr.mapId);
        }
        maps.Sort();
        return maps;
    }

    private void ApplyMapSkybox(Material skybox)
    {
        // The scene's skybox is captured on the first call, so a map with no skybox material can
        // return to it.
        if (!capturedOriginalSkybox)
        {
            originalSkybox = RenderSettings.skybox;
            capturedOriginalSkybox = true;
        }
        Material target = skybox != null ? skybox : originalSkybox;
        // Reassigning the same material is skipped, which avoids rerunning
        // DynamicGI.UpdateEnvironment, the call that refreshes ambient lighting from the new sky.
        if (RenderSettings.skybox == target) return;

        RenderSettings.skybox = target;
        DynamicGI.UpdateEnvironment();
    }

    private void ApplyMapSelectionLocally(string mapId)
    {
        foreach (MapRoot mr in FindObjectsOfType<MapRoot>(true))
        {
            // Only roots whose mapId matches stay active. If none matches, every root is switched
            // off and fog and skybox are left as they were.
            bool active = mr.mapId == mapId;
            mr.gameObject.SetActive(active);
            // Clouds are torn down on every root and rebuilt only on the active one.
            SkyCityClouds.Tear(mr);
            if (active) SkyCityClouds.Build(mr);
            if (active)
            {
                // Fog per map.
                RenderSettings.fog = mr.useFog;
                // Fog settings are applied only when the map uses fog; otherwise fog is just
                // switched off.
                if (mr.useFog)
                {
                    RenderSettings.fogMode = FogMode.Exponential;
                    RenderSettings.fogColor = mr.fogColor;
                    RenderSettings.fogDensity = mr.fogDensity;
                }
                ApplyMapSkybox(mr.skyboxMaterial);
            }
        }

        // Checkpoint visibility and the bridge and circuit setup run after activation. The
        // gauntlet checkpoints are randomized before their positions are applied.
        UpdateGauntletCheckpointVisibility();
        UpdateCanyonBridgeVisibility();
        RandomizeGauntletCheckpoints(0);
        ApplyGauntletCheckpointPositions();
    }

    /// <summary>
    /// Shows each map's bridges or edge walls for the current mode, and on the active map ensures
    /// the bridge supports and applies the race circuit for the current mode.
    /// </summary>
    private void UpdateCanyonBridgeVisibility()
    {
        // Juggernaut and BattleRoyale use the bridges; every other mode gets the edge walls.
        bool viaducts = Mode.Value == GameMode.Juggernaut || Mode.Value == GameMode.BattleRoyale;
        // Bridges and edge walls are switched on every map, including inactive ones. Bridge
        // supports and race circuits are set up only on maps active in the hierarchy.
        foreach (MapRoot map in FindObjectsOfType<MapRoot>(true))
        {
            if (map.canyonBridges != null)
                foreach (Transform bridge in map.canyonBridges)
                    if (bridge != null) bridge.gameObject.SetActive(viaducts);
            if (map.canyonEdgeWalls != null)
                foreach (Transform wall in map.canyonEdgeWalls)
                    if (wall != null) wall.gameObject.SetActive(!viaducts);

            if (map.gameObject.activeInHierarchy)
                BridgeSupports.Ensure(map);

            if (map.gameObject.activeInHierarchy)
                RaceCircuits.Apply(map, Mode.Value);
        }
    }
}
