using System.Collections;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// GameManager's scene references, match state and the rules of its smaller systems: the skip
/// vote, team buffs and decoys, and the flags challenge.
/// </summary>
public partial class GameManager : NetworkBehaviour
{
    /// <summary>The one GameManager; set in Awake.</summary>
    public static GameManager Instance { get; private set; }

    [Header("Sounds")]
    public AudioClip gameOverSound;
    public AudioClip playerJoinLeaveSound;
    public AudioClip shieldSpawnSfx;
    public AudioClip shieldPickupSfx;
    public AudioClip shieldBlockSfx;
    public AudioClip buffExpiredSfx;
    public AudioClip gauntletCheckpointSfx;
    public AudioClip gauntletFinishFireworksSfx;

    [Header("Prefabs")]
    public GameObject buffPrefab;
    public GameObject decoyMissilePrefab;
    public GameObject bonusFlagPrefab;
    public GameObject fireworkRedClusterPrefab;
    public GameObject fireworkBlueClusterPrefab;

    [Header("Placement")]
    // Layers 6 (Obstacle) and 7 (Player); the ground (Default) is left out, since every candidate
    // sits just above it.
    public LayerMask bonusFlagObstructionMask = 1 << 6;
    public LayerMask playerRespawnObstructionMask = (1 << 6) | (1 << 7);

    // The play area: team 1 holds z 0..1000, team 2 z -1294..Team2ZMax, across x 0..1000.
    private const float PlayMinX = 0f, PlayMaxX = 1000f, PlayMinZ = -1294f, PlayMaxZ = 1000f;
    private const float Team2ZMax = -294f;

    /// <summary>Scale applied to every firework burst.</summary>
    public float FireworkScale => 1f;
    /// <summary>Multiplier on the number of firework bursts per show.</summary>
    public float FireworkCountMultiplier => 1f;
    /// <summary>Seconds of crown time per Juggernaut kill-bonus tier.</summary>
    public float JuggernautBonusTierSeconds => 10f;
    /// <summary>Red-ring crashes since the server started.</summary>
    public int RedRingCrashes { get; private set; }

    // Stuck reports: longest reason kept, and the least time between two reports of one peer.
    private const int StuckReasonMaxLength = 120;
    private const float StuckReportMinInterval = 5f;
    private readonly Dictionary<int, float> lastStuckReportTime = new Dictionary<int, float>();

    // Match state (server).
    private bool gameOver;
    private bool deathmatchTimerActive;
    private float deathmatchDeadline;
    private PlayerController currentJuggernaut;
    private PlayerController gauntletActiveRacer;
    private bool gauntletTurnAdvancePending;
    private bool gauntletFinishShowPlaying;
    private bool gauntletBattleActive;
    private float gauntletBattleDeadline;
    private int raceSession;
    private int team1SpawnCursor;
    private int team2SpawnCursor;
    private Material originalSkybox;
    private bool capturedOriginalSkybox;
    private float skipVoteDeadline;
    private int skipVoteCallerId = -1;
    private GameObject challengeFlag;
    private GameObject team1BuffObject;
    private GameObject team2BuffObject;
    private bool team1BuffEffectActive;
    private bool team2BuffEffectActive;
    // Raised when a team's first buff of a match is scheduled, so a spawn still pending from an
    // earlier match stands down.
    private readonly int[] buffCycle = new int[3];
    private int ambientDecoyCycle;
    private uint seenTurnStartTick;

    /// <summary>True once the server has ended the current match (until the next one starts).</summary>
    public bool IsGameOver => gameOver;

    /// <summary>True once the host has started play; the value behind HasMatchStartedSync.</summary>
    public bool HasMatchStarted => HasMatchStartedSync.Value;

    /// <summary>
    /// Server: starts play on the Mode and SelectedMap already set, for the host's GO or the
    /// dedicated server's first rotation entry (NetworkBootstrap).
    /// </summary>
    public void ServerStartFirstMatch()
    {
        if (!IsServerInitialized) return;
        ApplyMapSelectionLocally(SelectedMap.Value);
        RefreshCurrentRecordLine();
        RestartMatch();
    }

    /// <summary>
    /// Server: the session leaves its match (NetworkBootstrap): the clock, the gauntlet turns, the
    /// skip vote and the match's loops stop, so the next session starts clean at its GO.
    /// </summary>
    public void ServerStopMatch()
    {
        StopAllCoroutines();
        deathmatchTimerActive = false;
        gauntletBattleActive = false;
        gauntletMatchActive.Value = false;
        MatchSecondsRemaining.Value = -1;
        CancelSkipVote();
        HasMatchStartedSync.Value = false;
    }

    // ─── Mode rules ──────────────────────────────────────────────────────────

    /// <summary>Modes where each player plays for themselves rather than for a team.</summary>
    public static bool ModeIsFreeForAll(GameMode mode)
    {
        return mode == GameMode.Juggernaut || mode == GameMode.PracticeGauntlet || mode == GameMode.GauntletBattle
            || mode == GameMode.MissileCommand || mode == GameMode.CircuitRace;
    }

    /// <summary>Modes played through the gauntlet checkpoint rings.</summary>
    public static bool ModeUsesGauntletRings(GameMode mode)
    {
        return mode == GameMode.PracticeGauntlet || mode == GameMode.GauntletBattle;
    }

    /// <summary>Modes that end on the deathmatch clock when no side has won first.</summary>
    public static bool ModeUsesMatchClock(GameMode mode)
    {
        return mode == GameMode.Multiplayer || mode == GameMode.PracticeClassic
            || mode == GameMode.Juggernaut || mode == GameMode.BattleRoyale;
    }

    /// <summary>Modes with decoy missiles crossing the sky as scenery: the match-clock modes.</summary>
    private static bool ModeWantsAmbientDecoys(GameMode mode) => ModeUsesMatchClock(mode);

    /// <summary>Server: publishes the score needed to win to every client.</summary>
    private void ApplyScoreToWin()
    {
        if (IsServerInitialized) ScoreToWinSync.Value = scoreToWin;
    }

    /// <summary>
    /// Seconds the active gauntlet racer has left to clear the first ring, or -1 when no start
    /// clock runs for them. Counted from when this machine saw the turn begin.
    /// </summary>
    public float GauntletStartSecondsRemaining(PlayerController racer)
    {
        uint tick = GauntletTurnStartTick.Value;
        if (tick != seenTurnStartTick)
        {
            seenTurnStartTick = tick;
            localTurnStartRealtime = Time.realtimeSinceStartup;
        }
        if (racer == null || !racer.IsGauntletTurnActive.Value || tick == 0u
            || racer.GauntletAttemptStartTime.Value >= 0f || gauntletStartTimeoutSeconds <= 0f)
            return -1f;
        return Mathf.Max(0f, gauntletStartTimeoutSeconds - (Time.realtimeSinceStartup - localTurnStartRealtime));
    }

    private static bool LooksNonFinite(Vector3 at)
    {
        return !float.IsFinite(at.x) || !float.IsFinite(at.y) || !float.IsFinite(at.z);
    }

    // ─── Skip vote ───────────────────────────────────────────────────────────
    // Every human votes. Update resolves the vote once all have voted or the window lapses; it
    // passes when at least one voted yes and nobody voted no.

    /// <summary>Server: a human opens a vote on skipping to the next match.</summary>
    public void ServerStartSkipVote(PlayerController caller)
    {
        if (!IsServerInitialized || gameOver || caller == null || caller.IsBot || SkipVoteActive.Value) return;
        skipVoteBallots.Clear();
        skipVoteCallerId = caller.ObjectId;
        skipVoteDeadline = Time.time + skipVoteWindowSeconds;
        SkipVoteCaller.Value = caller.PlayerName.Value;
        TallySkipVote(out int expected, out _, out int yes, out int no);
        SkipVoteExpected.Value = expected;
        SkipVoteYes.Value = yes;
        SkipVoteNo.Value = no;
        SkipVoteActive.Value = true;
        Debug.Log($"[SkipVote] {caller.PlayerName.Value} called a skip vote ({expected} voters)");
        ServerEventLog.SkipVote("start", Mode.Value.ToString(), caller.PlayerName.Value);
    }

    /// <summary>Server: records (or changes) a human's ballot in the open vote.</summary>
    public void ServerCastSkipVote(PlayerController voter, bool yes)
    {
        if (!IsServerInitialized || !SkipVoteActive.Value || voter == null || voter.IsBot) return;
        skipVoteBallots[voter.ObjectId] = yes;
        ServerEventLog.SkipVote("vote", Mode.Value.ToString(), voter.PlayerName.Value, yes);
    }

    /// <summary>
    /// Counts the humans present and their ballots; ballots of players who left are dropped. A
    /// vote whose caller left counts no voters, so it is cancelled.
    /// </summary>
    private void TallySkipVote(out int expected, out int voted, out int yes, out int no)
    {
        skipVoteEligible.Clear();
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p != null && p.IsSpawned && !p.IsBot) skipVoteEligible.Add(p.ObjectId);
        }
        skipVoteStaleIds.Clear();
        foreach (int id in skipVoteBallots.Keys)
        {
            if (!skipVoteEligible.Contains(id)) skipVoteStaleIds.Add(id);
        }
        foreach (int id in skipVoteStaleIds) skipVoteBallots.Remove(id);

        yes = 0;
        no = 0;
        foreach (bool ballot in skipVoteBallots.Values)
        {
            if (ballot) yes++;
            else no++;
        }
        voted = yes + no;
        expected = skipVoteEligible.Contains(skipVoteCallerId) ? skipVoteEligible.Count : 0;
    }

    /// <summary>Server: closes the vote; a passed vote ends the match through the mode's own end.</summary>
    private void ResolveSkipVote(int yes, int no, string reason)
    {
        bool passed = yes > 0 && no == 0;
        Debug.Log($"[SkipVote] {reason}: {yes} yes / {no} no — {(passed ? "passed" : "failed")}");
        ServerEventLog.SkipVote("result", Mode.Value.ToString(), reason, passed);
        CancelSkipVote();
        BroadcastAnnouncement(passed ? "Vote passed — skipping to the next match" : "Skip vote failed");
        if (passed) ForceEndMatch();
    }

    /// <summary>Server: closes any open vote without an outcome.</summary>
    private void CancelSkipVote()
    {
        if (!IsServerInitialized) return;
        skipVoteBallots.Clear();
        skipVoteEligible.Clear();
        skipVoteCallerId = -1;
        SkipVoteActive.Value = false;
        SkipVoteYes.Value = 0;
        SkipVoteNo.Value = 0;
        SkipVoteExpected.Value = 0;
        SkipVoteCaller.Value = "";
    }

    // ─── Team buffs ──────────────────────────────────────────────────────────
    // Each team has one buff at a time. Once its effect ends, the next one spawns after
    // buffRespawnDelay.

    private static bool BuffsPlayedFor(GameMode mode, int team)
    {
        return mode == GameMode.Multiplayer || mode == GameMode.PracticeClassic
            || (mode == GameMode.PracticeFlags && team == 1);
    }

    /// <summary>Server: the first buff of a match for this team, after shieldBuffFirstSpawnDelay.</summary>
    private IEnumerator InitialBuffSpawn(int team)
    {
        int cycle = ++buffCycle[team];
        yield return new WaitForSeconds(shieldBuffFirstSpawnDelay);
        if (cycle == buffCycle[team]) SpawnBuff(team);
    }

    private IEnumerator RespawnBuffAfterDelay(int team)
    {
        int cycle = buffCycle[team];
        yield return new WaitForSeconds(buffRespawnDelay);
        if (cycle == buffCycle[team]) SpawnBuff(team);
    }

    private void SpawnBuff(int team)
    {
        if (!IsServerInitialized || gameOver || buffPrefab == null || !NetworkBootstrap.BuffsEnabled
            || !BuffsPlayedFor(Mode.Value, team))
            return;
        if ((team == 1 ? team1BuffObject : team2BuffObject) != null) return;
        Vector3 pos = FindOpenPosition(team, shieldBuffEdgeStandoff, bonusFlagObstructionMask,
            shieldBuffObstructionCheckRadius, shieldBuffPlacementAttempts);
        GameObject buff = Instantiate(buffPrefab, pos, Quaternion.identity);
        buff.GetComponent<BuffPickup>().Team.Value = team;
        ServerManager.Spawn(buff.GetComponent<NetworkObject>(), null);
        if (team == 1) team1BuffObject = buff;
        else team2BuffObject = buff;
        PlayBuffSpawnSfxObserversRpc(pos);
    }

    /// <summary>Server: a team took its buff; its effect now runs until OnBuffEffectEnded.</summary>
    public void OnBuffCollected(BuffPickup pickup)
    {
        if (!IsServerInitialized || pickup == null) return;
        int team = pickup.Team.Value;
        if (team == 1) { team1BuffObject = null; team1BuffEffectActive = true; }
        else if (team == 2) { team2BuffObject = null; team2BuffEffectActive = true; }
        PlayBuffPickupSfxObserversRpc(pickup.transform.position);
    }

    /// <summary>
    /// Server: a team's buff effect ended. Only the first report after a pickup counts; it starts
    /// the next buff's respawn delay.
    /// </summary>
    public void OnBuffEffectEnded(int team)
    {
        if (!IsServerInitialized) return;
        if (team == 1 && team1BuffEffectActive) team1BuffEffectActive = false;
        else if (team == 2 && team2BuffEffectActive) team2BuffEffectActive = false;
        else return;
        StartCoroutine(RespawnBuffAfterDelay(team));
    }

    /// <summary>Server: removes a team's standing buff.</summary>
    private void DespawnActiveBuff(ref GameObject buffObject)
    {
        if (buffObject != null) buffObject.GetComponent<NetworkObject>().Despawn();
        buffObject = null;
    }

    /// <summary>Server: the buff-expired sound at a player's position, on every machine.</summary>
    public void PlayBuffExpiredSfx(Vector3 position)
    {
        if (IsServerInitialized) PlayBuffExpiredSfxObserversRpc(position);
    }

    // ─── Decoys ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Server: the decoy buff. For decoyFloodDuration, decoys in the collecting team's colour
    /// fly from its side at the other team, low and shown on the minimap like real missiles.
    /// </summary>
    public void TriggerDecoyFlood(int team)
    {
        if (IsServerInitialized && decoyMissilePrefab != null) StartCoroutine(DecoyFloodRoutine(team));
    }

    private IEnumerator DecoyFloodRoutine(int team)
    {
        float end = Time.time + decoyFloodDuration;
        while (Time.time < end && !gameOver)
        {
            Vector3 from = RandomPointOnSide(team, decoyFloodAltitudeRange);
            Vector3 to = RandomPointOnSide(team == 1 ? 2 : 1, decoyFloodAltitudeRange);
            SpawnDecoy(from, to, team, true);
            yield return new WaitForSeconds(Mathf.Max(0.05f, decoyFloodSpawnStagger));
        }
    }

    /// <summary>Server: decoys crossing the sky from edge to edge while the mode wants them.</summary>
    private IEnumerator DecoyMissileSpawnLoop()
    {
        int cycle = ++ambientDecoyCycle;
        yield return new WaitForSeconds(decoyFirstSpawnDelay);
        while (cycle == ambientDecoyCycle && !gameOver && ModeWantsAmbientDecoys(Mode.Value))
        {
            // Start inside one edge of the play area and aim at a point inside the opposite edge.
            bool alongX = Random.value < 0.5f;
            bool flip = Random.value < 0.5f;
            float y = Random.Range(decoyAltitudeRange.x, decoyAltitudeRange.y);
            float a = alongX ? Random.Range(PlayMinZ, PlayMaxZ) : Random.Range(PlayMinX, PlayMaxX);
            float b = alongX ? Random.Range(PlayMinZ, PlayMaxZ) : Random.Range(PlayMinX, PlayMaxX);
            Vector3 from = alongX ? new Vector3(PlayMinX + decoyEdgeMargin, y, a) : new Vector3(a, y, PlayMinZ + decoyEdgeMargin);
            Vector3 to = alongX ? new Vector3(PlayMaxX - decoyEdgeMargin, y, b) : new Vector3(b, y, PlayMaxZ - decoyEdgeMargin);
            if (flip) (from, to) = (to, from);
            SpawnDecoy(from, to, Random.value < 0.5f ? 1 : 2, false);
            yield return new WaitForSeconds(Random.Range(decoySpawnIntervalRange.x, decoySpawnIntervalRange.y));
        }
    }

    private Vector3 RandomPointOnSide(int team, Vector2 altitudeRange)
    {
        float x = Random.Range(PlayMinX + decoyEdgeMargin, PlayMaxX - decoyEdgeMargin);
        float z = team == 1 ? Random.Range(0f, PlayMaxZ - decoyEdgeMargin) : Random.Range(PlayMinZ + decoyEdgeMargin, Team2ZMax);
        return new Vector3(x, GetGroundHeight(x, z) + Random.Range(altitudeRange.x, altitudeRange.y), z);
    }

    private void SpawnDecoy(Vector3 from, Vector3 to, int colourTeam, bool onMinimap)
    {
        Vector3 dir = to - from;
        if (dir.sqrMagnitude < 1f) dir = Vector3.forward;
        GameObject go = Instantiate(decoyMissilePrefab, from, Quaternion.LookRotation(dir));
        DecoyMissile decoy = go.GetComponent<DecoyMissile>();
        if (decoy != null)
        {
            decoy.ColourTeam.Value = colourTeam;
            decoy.VisibleOnMinimap.Value = onMinimap;
        }
        ServerManager.Spawn(go.GetComponent<NetworkObject>(), null);
    }

    /// <summary>Server: stops the scenery decoys and removes every decoy in the air.</summary>
    private void ServerClearAmbientDecoys()
    {
        if (!IsServerInitialized) return;
        ambientDecoyCycle++;
        foreach (DecoyMissile d in new List<DecoyMissile>(DecoyMissile.Active))
        {
            if (d != null && d.IsSpawned) d.GetComponent<NetworkObject>().Despawn();
        }
    }

    // ─── Flags challenge (PracticeFlags) ─────────────────────────────────────
    // A flag for team 1 every flagsChallengeSpawnInterval; an uncollected flag moves on. Each
    // flag scores a point; the third death of a team-1 player ends the challenge.

    private IEnumerator FlagsChallengeSpawnLoop()
    {
        while (!gameOver && Mode.Value == GameMode.PracticeFlags)
        {
            if (challengeFlag != null) challengeFlag.GetComponent<NetworkObject>().Despawn();
            challengeFlag = null;
            if (bonusFlagPrefab != null)
            {
                challengeFlag = Instantiate(bonusFlagPrefab, FindBonusFlagPosition(1), Quaternion.identity);
                challengeFlag.GetComponent<BonusFlag>().Team.Value = 1;
                ServerManager.Spawn(challengeFlag.GetComponent<NetworkObject>(), null);
            }
            yield return new WaitForSeconds(flagsChallengeSpawnInterval);
        }
    }

    /// <summary>Server: a flag was taken (BonusFlag has scored it); it leaves the field.</summary>
    public void OnBonusFlagCollected(BonusFlag bonusFlag)
    {
        if (!IsServerInitialized || bonusFlag == null) return;
        if (challengeFlag == bonusFlag.gameObject) challengeFlag = null;
        bonusFlag.GetComponent<NetworkObject>().Despawn();
    }

    /// <summary>Server: a human player of this team died. In the flags challenge team 1 has 3 lives.</summary>
    public void ReportPlayerDeath(int team)
    {
        if (!IsServerInitialized || gameOver || Mode.Value != GameMode.PracticeFlags || team != 1) return;
        FlagsChallengeDeaths.Value++;
        if (FlagsChallengeDeaths.Value >= 3) EndFlagsChallenge();
    }
}
