using System.Collections;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Central network-synced game state: mode, phase, scores, match timing, win conditions.
/// </summary>
public partial class GameManager : NetworkBehaviour
{
    private void EndFlagsChallenge()
    {
        gameOver = true;
        StopAllCoroutines();

        // Remove the flag.
        if (challengeFlag != null)
        {
            challengeFlag.GetComponent<NetworkObject>().Despawn();
            challengeFlag = null;
        }

        // Stop everyone dead.
        foreach (PlayerController p in FindObjectsOfType<PlayerController>())
        {
            p.SetLocked(true);
        }

        // End all in-flight missiles immediately.
        foreach (Missile m in FindObjectsOfType<Missile>())
        {
            m.ForceExplodeNow();
        }

        // In this challenge, the number of flags collected is the value of Team1Score.
        int score = Team1Score.Value;
        ShowFlagsChallengeResultLocally(score);
        AnnounceFlagsChallengeResultObserversRpc(score);
    }

    /// <summary>
    /// The host shows the result locally, so the RPC excludes the server to avoid showing it twice
    /// there.
    /// </summary>
    [ObserversRpc(ExcludeServer = true)]
    private void AnnounceFlagsChallengeResultObserversRpc(int flagsCollected)
    {
        ShowFlagsChallengeResultLocally(flagsCollected);
    }

    private void ShowFlagsChallengeResultLocally(int flagsCollected)
    {
        GameOverUI.Instance?.ShowChallengeResult(flagsCollected);
        GameOverUI.Instance?.PlaySfx(gameOverSound);
    }

    // ---------- Gauntlet: time-trial course ----------

    /// <summary>
    /// Start the run's clock on the server the first time the racer passes the first ring.
    /// Server-only: no-op outside a running Gauntlet match. Subsequent passes
    /// are ignored — the clock must never reset mid-run.
    /// </summary>
    private void StartGauntletAttemptIfNeeded(PlayerController p)
    {
        if (!IsServerInitialized || !gauntletMatchActive.Value || p == null)
            return;
        // A negative start time means the clock has not started. Only OnGauntletRunEnded resets it
        // to -1.
        if (p.GauntletAttemptStartTime.Value >= 0f)
            return;
        p.GauntletAttemptStartTime.Value = Time.time;
        p.GauntletAttemptStartTick.Value = TimeManager.Tick;
    }

    /// <summary>
    /// The checkpoint transform this racer must currently fly the missile through, or null when
    /// it is not their turn or their progress is out of range.
    /// </summary>
    public Transform GetGauntletCheckpointFor(PlayerController p)
    {
        if (!gauntletMatchActive.Value || p == null || !p.IsGauntletTurnActive.Value)
            return null;

        MapRoot root = ActiveMapRoot();
        if (root == null || root.gauntletCheckpoints == null)
            return null;

        int index = p.GauntletCheckpointIndex.Value;
        // The index can reach the ring count once the course is complete, and returns null in that
        // case.
        if (index < 0 || index >= GauntletRingsInPlay(root))
            return null;

        return root.gauntletCheckpoints[index];
    }

    // ---------- Gauntlet Battle ----------

    /// <summary>
    /// Keep the roster filled with bots for a battle match. No-op when match rotation is off.
    /// </summary>
    private void EnsureGauntletBattleBotRoster()
    {
        NetworkBootstrap b = NetworkBootstrap.Instance;
        if (b == null || !NetworkBootstrap.MatchRotationActive)
            return;
        // At least four seats are filled, even if the rotation maximum is lower.
        b.EnableAutofillRoster(Mathf.Max(b.RotationAutofillMaxPlayers, 4));
    }

    /// <summary>
    /// Arm the match clock, clear per-player ring tallies,
    /// and roll a fresh checkpoint layout for the battle. Server-only.
    /// </summary>
    private void InitGauntletBattleMatch()
    {
        gauntletBattleActive = true;
        // The deadline uses Time.time. UpdateGauntletBattle compares against it to drive both the
        // countdown and the end of the match.
        gauntletBattleDeadline = Time.time + gauntletBattleTimeLimitSeconds;

        NetworkBootstrap.Instance?.DespawnAllGauntletBots();
        EnsureGauntletBattleBotRoster();

        int humanCount = 0;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p != null && !p.IsBot && p.IsSpawned && !p.IsSpectating.Value)
                humanCount++;
        }
        // Each human (non-spectating) racer gets gauntletBattleRingsPerPlayer rings, with both
        // factors at least 1. For example, 3 humans × 4 rings per player makes 12 rings, and 0
        // humans still makes 1 ring.
        int ringCount = Mathf.Max(1, humanCount) * Mathf.Max(1, gauntletBattleRingsPerPlayer);

        foreach (PlayerController p in FindObjectsOfType<PlayerController>())
            p.GauntletBattleRings.Value = 0;

        GauntletCourseSeed.Value = Random.Range(int.MinValue, int.MaxValue);

        RandomizeGauntletCheckpoints(ringCount);
        GauntletBattleRingOwners.Clear();
        gauntletBattleRingRespawnAt.Clear();
        gauntletBattleRingClaimCount.Clear();
        // The three per-ring lists are rebuilt to match the randomized positions one-to-one, with
        // every ring starting unclaimed (-1) and with no reopen pending.
        for (int i = 0; i < GauntletCheckpointPositions.Count; i++)
        {
            GauntletBattleRingOwners.Add(-1);
            gauntletBattleRingRespawnAt.Add(0f);
            gauntletBattleRingClaimCount.Add(0);
        }

        MatchSecondsRemaining.Value = Mathf.CeilToInt(gauntletBattleTimeLimitSeconds);
    }

    /// <summary>
    /// Called with the missile's frame segment. Every unclaimed ring the segment passes through (before any crash point)
    /// is claimed by the thrower and reopens after a randomized, fatigue-scaled delay. Passing through a ring claimed by
    /// someone else crashes the missile there and penalizes the thrower. Returns true only on a crash.
    /// </summary>
    public bool TryClaimGauntletBattleRings(PlayerController claimer, Vector3 from, Vector3 to, out Vector3 crashAt)
    {
        crashAt = to;
        if (!IsServerInitialized || !gauntletBattleActive || claimer == null) return false;

        if (Mode.Value != GameMode.GauntletBattle)
            return false;

        float radius = GauntletCheckpointRadius;
        Vector3 segment = to - from;
        float segLenSq = segment.sqrMagnitude;

        int n = Mathf.Min(GauntletBattleRingOwners.Count, GauntletCheckpointPositions.Count);

        // Find the closest red (claimed by someone else) ring the segment passes through.
        int   crossedRing = -1;
        float crossedT    = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            int owner = GauntletBattleRingOwners[i];
            // Only rings claimed by someone else can be hit.
            if (owner == -1 || owner == claimer.ObjectId) continue;
            // Rings owned by someone else are tested first so that the nearest red crossing sets
            // crossedT before any claiming happens; the claim loop below then drops blue rings
            // that lie beyond the crash point.
            if (!SegmentThroughRing(i, from, segment, segLenSq, radius, out float ringT)) continue;
            // Keeps only the earliest red crossing along the segment. When two red rings are
            // equally close, the one with the lower index wins.
            if (ringT >= crossedT) continue;
            crossedT = ringT;
            crossedRing = i;
        }

        // Collect ALL unclaimed rings the segment touches and claim each one.
        for (int i = 0; i < n; i++)
        {
            if (GauntletBattleRingOwners[i] != -1) continue;
            if (!SegmentThroughRing(i, from, segment, segLenSq, radius, out float ringT)) continue;
            // Ignore unclaimed rings the missile passed behind a red crash point.
            if (ringT > crossedT) continue;
            GauntletBattleRingOwners[i] = claimer.ObjectId;
            claimer.GauntletBattleRings.Value += 1;
            BroadcastAnnouncement(claimer.PlayerName.Value + " claimed a ring! (" + claimer.GauntletBattleRings.Value + ")", true);

            // These lists are padded up to index i so the writes below cannot go out of range.
            // This covers the case where the owner list is longer than the respawn or claim-count
            // lists.
            while (gauntletBattleRingRespawnAt.Count <= i)
                gauntletBattleRingRespawnAt.Add(0f);
            while (gauntletBattleRingClaimCount.Count <= i)
                gauntletBattleRingClaimCount.Add(0);
            float window = Random.Range(gauntletBattleRingRespawnMinSeconds, gauntletBattleRingRespawnMaxSeconds);
            // Fatigue grows the reopen window linearly with how often this ring has been claimed
            // before. For example, a 10 s roll with fatigue 0.5 on the third claim (count 2) gives
            // 10 × (1 + 0.5 × 2) = 20 s.
            window *= 1f + gauntletBattleRingFatigue * gauntletBattleRingClaimCount[i];
            // The cap is the larger of the respawn maximum and the fatigue maximum. This means a
            // fatigue maximum set below the respawn maximum never shortens the window under its
            // plain random range.
            window = Mathf.Min(window, Mathf.Max(gauntletBattleRingRespawnMaxSeconds, gauntletBattleRingFatigueMaxSeconds));
            // The count is raised only after the window has been computed, so the first claim of a
            // ring uses a multiplier of 1.
            gauntletBattleRingClaimCount[i]++;
            gauntletBattleRingRespawnAt[i] = Time.time + window;
        }

        if (crossedRing < 0) return false;

        // crossedT is a fraction along this frame's segment, so the crash point lies between from
        // and to. The method returns true only on this path.
        crashAt = from + segment * crossedT;

        PenalizeRedRingCrash(claimer, crossedRing);
        return true;
    }

    private bool SegmentThroughRing(int i, Vector3 from, Vector3 segment, float segLenSq, float radius, out float t)
    {
        Vector3 ringPos = GauntletCheckpointPositions[i];
        // t is the segment parameter of the point closest to the ring centre, clamped to [0, 1]. A
        // zero-length segment tests only from, which also avoids dividing by zero.
        t = segLenSq > 0f
            ? Mathf.Clamp01(Vector3.Dot(ringPos - from, segment) / segLenSq)
            : 0f;
        Vector3 closestOnSegment = from + segment * t;
        // The ring is treated as a sphere of the checkpoint radius, so passing near its centre
        // from any side counts as going through it.
        return (closestOnSegment - ringPos).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Penalty for flying into someone else's red ring: the crasher loses up to the configured number of rings,
    /// the crash is announced to everyone, and the crasher is sent back to a spawn point.
    /// </summary>
    private void PenalizeRedRingCrash(PlayerController crasher, int ring)
    {
        // The owner id is read here, before anything else changes, and the ring keeps its owner
        // after the crash.
        int ownerId = GauntletBattleRingOwners[ring];
        PlayerController owner = null;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p != null && p.ObjectId == ownerId) { owner = p; break; }
        }

        // The loss is capped at the crasher's current tally so it can never go negative, and a
        // negative configured penalty counts as zero.
        int lost = Mathf.Min(Mathf.Max(0, gauntletBattleRedRingPenaltyRings), crasher.GauntletBattleRings.Value);
        if (lost > 0)
            crasher.GauntletBattleRings.Value -= lost;

        string ownerName = owner != null ? owner.PlayerName.Value : "someone";
        BroadcastAnnouncement(crasher.PlayerName.Value + " hit " + ownerName + "'s red ring!"
            + (lost > 0 ? string.Format(" (-{0})", lost) : ""), false);
        Debug.Log("[GauntletBattle] " + crasher.PlayerName.Value + (crasher.IsBot ? " (bot)" : "")
            + " flew into " + string.Format("{0}{1}'s red ring {2} — lost {3}, back to a spawn",
            ownerName, owner != null && owner.IsBot ? " (bot)" : "", ring, lost));

        RedRingCrashes++;
        crasher.ServerRepositionToSpawn();
        BotTaunts.OnRedRingCrash(owner, crasher);
    }

    private void UpdateGauntletBattle()
    {
        if (!gauntletBattleActive || Mode.Value != GameMode.GauntletBattle) return;

        // gameOver may already have been set by another path. In that case the battle is stood
        // down here without calling EndGauntletBattleMatch.
        if (gameOver)
        {
            gauntletBattleActive = false;
            MatchSecondsRemaining.Value = -1;
            return;
        }

        int n = Mathf.Min(GauntletBattleRingOwners.Count, gauntletBattleRingRespawnAt.Count);
        for (int i = 0; i < n; i++)
        {
            if (GauntletBattleRingOwners[i] == -1) continue;
            // Zero marks a claimed ring with no pending reopen. It is cleared before the ring is
            // freed, so each ring reopens once per claim.
            if (gauntletBattleRingRespawnAt[i] <= 0f) continue;
            if (Time.time < gauntletBattleRingRespawnAt[i]) continue;

            gauntletBattleRingRespawnAt[i] = 0f;
            // Relocation happens only when a position is found. Otherwise the ring reopens where
            // it was. Either way its owner is cleared.
            if (gauntletBattleRingRelocate && TryPickContestedRingPosition(i, out Vector3 newPos))
                GauntletCheckpointPositions[i] = newPos;
            GauntletBattleRingOwners[i] = -1;
        }

        float remaining = gauntletBattleDeadline - Time.time;
        // The value is rounded up so the display shows 1 during the last partial second, and
        // clamped so it never shows a negative number.
        int remainingInt = Mathf.Max(0, Mathf.CeilToInt(remaining));
        // The synced value is written only when it changes, so it is not re-sent every frame.
        if (MatchSecondsRemaining.Value != remainingInt)
            MatchSecondsRemaining.Value = remainingInt;

        if (remaining > 0f) return;

        Debug.Log(string.Format("[GameManager] Gauntlet Battle clock reached ({0}s) — ending on rings collected.",
            gauntletBattleTimeLimitSeconds));
        EndGauntletBattleMatch();
    }

    /// <summary>
    /// Relocate rule: a position near the racers' centroid, at least relocateMin from every active racer and at least
    /// minSpacing from every other ring. Needs two or more racers; returns false after a budget of tries.
    /// </summary>
    private bool TryPickContestedRingPosition(int ringIndex, out Vector3 pos)
    {
        pos = Vector3.zero;

        var racerPositions = new List<Vector3>();
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p != null && p.IsSpawned && !p.IsSpectating.Value)
                racerPositions.Add(p.transform.position);
        }
        // A centroid needs at least two racers to describe a contested area, so with fewer racers
        // the ring stays where it is.
        if (racerPositions.Count < 2) return false;

        Vector3 centroid = Vector3.zero;
        foreach (Vector3 rp in racerPositions) centroid += rp;
        centroid /= racerPositions.Count;

        float relocateMinSq = gauntletBattleRelocateMinRacerDistance * gauntletBattleRelocateMinRacerDistance;
        float ringSpacingSq = gauntletCheckpointMinSpacing * gauntletCheckpointMinSpacing;

        // The number of tries is fixed at 30. If every candidate is too close to a racer or
        // another ring, the method gives up and returns false.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            Vector2 disc = Random.insideUnitCircle * gauntletBattleRelocateSpread;
            // The clamp to the checkpoint ranges can pull a candidate toward the edge of the
            // course, which is why it is checked against the spacing rules afterwards.
            float x = Mathf.Clamp(centroid.x + disc.x, gauntletCheckpointXRange.x, gauntletCheckpointXRange.y);
            float z = Mathf.Clamp(centroid.z + disc.y, gauntletCheckpointZRange.x, gauntletCheckpointZRange.y);
            float y = GetGroundHeight(x, z) + Random.Range(gauntletCheckpointAltitudeRange.x, gauntletCheckpointAltitudeRange.y);
            Vector3 candidate = new Vector3(x, y, z);

            bool ok = true;
            for (int r = 0; r < GauntletCheckpointPositions.Count && ok; r++)
                if (r != ringIndex && (GauntletCheckpointPositions[r] - candidate).sqrMagnitude < ringSpacingSq)
                    ok = false;
            foreach (Vector3 rp in racerPositions)
                if (ok && (rp - candidate).sqrMagnitude < relocateMinSq)
                    ok = false;

            if (ok)
            {
                pos = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Index of the unclaimed Battle ring at the given distance rank from <paramref name="from"/> (clamped), or false when there are none.
    /// </summary>
    public bool TryGetUnclaimedBattleRingIndexByRank(Vector3 from, int rank, out int ringIndex)
    {
        ringIndex = -1;
        rankedRingIndexScratch.Clear();
        int n = Mathf.Min(GauntletBattleRingOwners.Count, GauntletCheckpointPositions.Count);
        for (int i = 0; i < n; i++)
        {
            if (GauntletBattleRingOwners[i] != -1) continue;
            rankedRingIndexScratch.Add(i);
        }
        if (rankedRingIndexScratch.Count == 0) return false;
        // The sort compares squared distances. This keeps the order the same as by true distance
        // without taking square roots.
        rankedRingIndexScratch.Sort((a, b) => (GauntletCheckpointPositions[a] - from).sqrMagnitude
            .CompareTo((GauntletCheckpointPositions[b] - from).sqrMagnitude));
        // An out-of-range rank is clamped, so a rank larger than the list returns the farthest
        // unclaimed ring and a negative rank returns the nearest one.
        ringIndex = rankedRingIndexScratch[Mathf.Clamp(rank, 0, rankedRingIndexScratch.Count - 1)];
        return true;
    }

    /// <summary>
    /// Current checkpoint position when this index is still an unclaimed Battle ring, else false.
    /// </summary>
    public bool TryGetBattleRingPositionIfUnclaimed(int index, out Vector3 ringPos)
    {
        ringPos = Vector3.zero;
        if (index < 0 || index >= GauntletCheckpointPositions.Count) return false;
        bool blue = index < GauntletBattleRingOwners.Count &&
                    GauntletBattleRingOwners[index] == -1;
        if (!blue) return false;
        ringPos = GauntletCheckpointPositions[index];
        return true;
    }

    /// <summary>
    /// Nearest unclaimed Battle ring to <paramref name="from"/>, or false when there are none.
    /// </summary>
    public bool TryGetNearestUnclaimedBattleRing(Vector3 from, out Vector3 ringPos)
    {
        ringPos = Vector3.zero;
        bool found = false;
        float best = float.MaxValue;
        int n = Mathf.Min(GauntletBattleRingOwners.Count, GauntletCheckpointPositions.Count);
        for (int i = 0; i < n; i++)
        {
            if (GauntletBattleRingOwners[i] != -1) continue;
            float d = (GauntletCheckpointPositions[i] - from).sqrMagnitude;
            if (d >= best) continue;
            best = d;
            ringPos = GauntletCheckpointPositions[i];
            found = true;
        }
        return found;
    }

    /// <summary>Number of Battle blue (unclaimed) checkpoint rings.</summary>
    public int UnclaimedBattleRingCount()
    {
        int count = 0;
        foreach (int owner in GauntletBattleRingOwners)
            if (owner == -1) count++;
        return count;
    }

    /// <summary>
    /// Submit a result to the server's records board and return the line to show. Results by bots or
    /// by players without a name are not submitted; the current record is described instead.
    /// </summary>
    private string SubmitAndDescribeRecord(MatchRecords.Kind kind, double value, string playerName, bool byBot)
    {
        if (!IsServerInitialized) return "";
        MatchRecords.Context ctx = NetworkBootstrap.CurrentMatchContext;
        string typeLabel = MatchRecords.ContextLabel(ctx);

        // Results from bots or blank names are never submitted to the records board; the current
        // record is returned instead.
        if (string.IsNullOrWhiteSpace(playerName) || byBot)
            return typeLabel + " record: " + MatchRecords.Describe(kind, MatchRecords.Get(kind, ctx));

        bool isNew = MatchRecords.Submit(kind, ctx, value, playerName, out MatchRecords.Record held);
        RefreshCurrentRecordLine();
        if (isNew)
            return "NEW " + typeLabel.ToUpper() + " RECORD: " + MatchRecords.Describe(kind, MatchRecords.Get(kind, ctx));
        // If the result did not beat the record, the record that is still held is shown rather
        // than the submitted value.
        return typeLabel + " record: " + MatchRecords.Describe(kind, held);
    }

    /// <summary>The sole player with the highest per-player score, or null on a tie or a top score of zero.</summary>
    private PlayerController ResolvePerPlayerWinner(System.Func<PlayerController, int> scoreOf, out int topScore)
    {
        topScore = 0;
        PlayerController best = null;
        int tied = 0;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || !p.IsSpawned || p.IsSpectating.Value) continue;
            int score = scoreOf(p);
            // On a tie, the first player encountered stays as best and tied counts the others. Any
            // tie at the top then produces no winner.
            if (best == null || score > topScore)
            {
                best = p;
                topScore = score;
                tied = 1;
            }
            else if (score == topScore)
                tied++;
        }

        if (best == null) return null;
        // A top score of zero or less means nobody has won, even if only one racer is in the
        // match.
        if (topScore <= 0) return null;
        if (tied > 1) return null;
        return best;
    }

    /// <summary>
    /// End the Gauntlet Battle match: name the ring-holder as winner.
    /// </summary>
    public void EndGauntletBattleMatch()
    {
        if (!IsServerInitialized || gameOver) return;
        gauntletBattleActive = false;
        MatchSecondsRemaining.Value = -1;

        PlayerController w = ResolvePerPlayerWinner(p => p.GauntletBattleRings.Value, out int score);
        // The winner is resolved before gameOver is set and before the missiles are forced to
        // explode, so ring tallies are read as they stood at the deadline.
        gameOver = true;

        foreach (Missile m in FindObjectsOfType<Missile>())
            m.ForceExplodeNow();

        bool auto = NetworkBootstrap.MatchRotationActive;
        List<GameOverUI.ScoreboardRow> rows = BuildScoreboardRows();
        string winnerName = w != null ? w.PlayerName.Value : "";
        int winnerTeam = w != null ? w.Team.Value : 0;
        // With no winner, the name is empty, so SubmitAndDescribeRecord only describes the
        // existing record and submits nothing.
        string recordLine = SubmitAndDescribeRecord(MatchRecords.Kind.GauntletBattleRings, score, winnerName, w != null && w.IsBot);
        ShowJuggernautResultLocally(winnerName, winnerTeam, score, auto, rows, recordLine);
        AnnounceJuggernautGameOverObserversRpc(winnerName, winnerTeam, score, auto, rows.ToArray(), recordLine);
        if (auto)
            StartCoroutine(AutoRestartAfterDelay());
    }

    /// <summary>
    /// Show only the rings in play and set each ring's look by whether it is claimed.
    /// </summary>
    private void RefreshGauntletBattleRingStates()
    {
        MapRoot root = ActiveMapRoot();
        if (root == null || root.gauntletCheckpoints == null) return;
        for (int i = 0; i < root.gauntletCheckpoints.Length; i++)
        {
            Transform t = root.gauntletCheckpoints[i];
            if (t == null) continue;
            bool inPlay = i < GauntletCheckpointPositions.Count;
            t.gameObject.SetActive(inPlay);
            if (!inPlay) continue;
            GauntletRingVisual rv = t.GetComponent<GauntletRingVisual>();
            if (rv == null) continue;
            bool claimed = i < GauntletBattleRingOwners.Count && GauntletBattleRingOwners[i] != -1;
            rv.SetState(claimed ? GauntletRingVisual.RingState.Claimed
                : GauntletRingVisual.RingState.Upcoming);
        }
    }

    // ---------- Gauntlet: game mode ----------

    /// <summary>
    /// Arm a Gauntlet match: reset every player's progress and queue the human racers.
    /// </summary>
    private void InitGauntletMatch(int runs)
    {
        gauntletMatchActive.Value = true;
        gauntletTurnAdvancePending = true;
        gauntletFinishShowPlaying = false;
        GauntletMaxRunsPerPlayer.Value = Mathf.Max(1, runs);
        gauntletQueue.Clear();
        gauntletActiveRacer = null;
        GauntletNextRacerName.Value = "";

        GauntletCourseSeed.Value = Random.Range(int.MinValue, int.MaxValue);
        RandomizeGauntletCheckpoints(0);
        ApplyGauntletCheckpointPositions();

        NetworkBootstrap.Instance?.DespawnAllAutofillBots();
        NetworkBootstrap.Instance?.DespawnAllGauntletBots();

        foreach (PlayerController p in FindObjectsOfType<PlayerController>())
            p.ResetGauntletProgress();
        foreach (PlayerController p in PlayerController.Active)
        {
            // Bots are never queued as racers in this mode.
            if (p.GetComponent<BotController>() != null) continue;
            if (!p.IsSpectating.Value)
                EnqueueGauntletRacer(p);
        }
        Debug.Log("[Gauntlet] Match started: map=" + SelectedMap.Value + " checkpoints=" + GauntletCheckpointCount +
                  " runsPerPlayer=" + GauntletMaxRunsPerPlayer.Value + " queued=" + gauntletQueue.Count);
    }

    /// <summary>
    /// Add a racer to the turn queue. If nobody is racing, their turn starts at once; otherwise they are told they are waiting.
    /// </summary>
    public void EnqueueGauntletRacer(PlayerController p)
    {
        if (!IsServerInitialized || p == null) return;
        // A player who is already queued is ignored, so nobody holds two slots.
        if (gauntletQueue.Contains(p)) return;
        if (!gauntletMatchActive.Value) return;
        gauntletQueue.Add(p);
        p.RevealForGauntletQueue();
        RefreshGauntletNextRacerDisplay();
        // Only the first queued racer starts immediately. Later racers wait for the current turn
        // to end, and for its finish fireworks, after which the next racer is activated.
        if (!AnyGauntletRacerActive() && !gauntletFinishShowPlaying)
            ActivateNextGauntletRacer();
        else
            p.NotifyGauntletQueuedWhileWaiting();
    }

    private bool AnyGauntletRacerActive()
    {
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p.IsGauntletTurnActive.Value) return true;
        }
        return false;
    }

    private void LogGauntletTurnHandoff(PlayerController next)
    {
        Debug.Log("[Gauntlet] Turn -> " + (next != null ? next.PlayerName.Value : "<none, match ending>")
                  + " bot=" + (next != null && next.GetComponent<BotController>() != null)
                  + " isDying=" + (next != null && next.IsDying)
                  + " locked=" + (next != null && next.IsLocked.Value)
                  + " queueRemaining=" + gauntletQueue.Count);
    }

    private void ActivateNextGauntletRacer()
    {
        if (!gauntletMatchActive.Value) return;
        gauntletTurnAdvancePending = false;
        // Destroyed players are dropped from the front of the queue. When the queue empties, the
        // match ends.
        while (gauntletQueue.Count > 0)
        {
            PlayerController p = gauntletQueue[0];
            gauntletQueue.RemoveAt(0);
            if (p == null) continue;
            RefreshGauntletNextRacerDisplay();
            // The tick falls back to 0 when there is no TimeManager. Zero is also the value used
            // once no racer remains.
            GauntletTurnStartTick.Value = TimeManager != null ? TimeManager.Tick : 0;
            gauntletActiveRacer = p;
            p.ActivateForGauntletTurn();
            LogGauntletTurnHandoff(p);
            return;
        }
        RefreshGauntletNextRacerDisplay();
        gauntletActiveRacer = null;
        GauntletTurnStartTick.Value = 0;
        LogGauntletTurnHandoff(null);
        EndGauntletMatch();
    }

    private void RefreshGauntletNextRacerDisplay()
    {
        GauntletNextRacerName.Value = gauntletQueue.Count > 0 ? gauntletQueue[0].PlayerName.Value : "";
    }

    /// <summary>
    /// Total number of checkpoint rings in the current Gauntlet course: the synced
    /// course size, or the map's authored count when none is set.
    /// </summary>
    public int GauntletCheckpointCount
    {
        get
        {
            if (GauntletCheckpointPositions.Count > 0)
                return GauntletCheckpointPositions.Count;
            MapRoot root = ActiveMapRoot();
            return root != null ? root.AuthoredGauntletCheckpointCount : 0;
        }
    }

    /// <summary>Ring objects enabled in scene, capped by the active course size.</summary>
    private int GauntletRingsInPlay(MapRoot root)
    {
        if (root == null || root.gauntletCheckpoints == null) return 0;
        int count = GauntletCheckpointCount;
        // If neither a synced course nor an authored count exists, every ring object on the map
        // counts as in play.
        if (count <= 0) count = root.gauntletCheckpoints.Length;
        return Mathf.Min(count, root.gauntletCheckpoints.Length);
    }

    public float GauntletCheckpointRadius
    {
        get
        {
            MapRoot root = ActiveMapRoot();
            // Falls back to a radius of 9 when there is no active map.
            return root != null ? root.gauntletCheckpointRadius : 9f;
        }
    }

    // ---------- Large-map extensions exposed to the client ----------

    public float MissileSpeedMultiplier
    {
        get
        {
            MapRoot root = ActiveMapRoot();
            return root != null ? root.missileSpeedMultiplier : 1f;
        }
    }

    public Transform[] ActiveCanyonBridges
    {
        get
        {
            MapRoot root = ActiveMapRoot();
            if (root == null || root.canyonBridges == null) return null;
            var list = new List<Transform>();
            foreach (Transform b in root.canyonBridges)
                if (RaceCircuits.BridgeUsable(root, b)) list.Add(b);
            return list.ToArray();
        }
    }

    /// <summary>
    /// Server-side: called when the racer's missile flies through their current checkpoint.
    /// </summary>
    public void OnGauntletCheckpointPassed(PlayerController p, Missile m)
    {
        if (!IsServerInitialized || !gauntletMatchActive.Value || p == null) return;

        MapRoot root = ActiveMapRoot();
        if (root == null || root.gauntletCheckpoints == null) return;

        // The clock starts when the first ring is passed, not at turn activation, so time spent
        // lining up before the first ring is not counted.
        if (p.GauntletCheckpointIndex.Value == 0)
            StartGauntletAttemptIfNeeded(p);

        p.GauntletCheckpointIndex.Value += 1;
        p.NotifyGauntletCheckpointSfx();

        // Course complete → finish the attempt.
        if (p.GauntletCheckpointIndex.Value >= GauntletRingsInPlay(root))
        {
            CompleteGauntletAttempt(p, m);
        }
    }

    /// <summary>
    /// Course finished: report the time and whether it beat the racer's best, end the run,
    /// and detonate the finishing missile.
    /// </summary>
    private void CompleteGauntletAttempt(PlayerController p, Missile finishingMissile)
    {
        float time = Time.time - p.GauntletAttemptStartTime.Value;
        bool betterThanBest = p.GauntletBestTime.Value < 0f || time < p.GauntletBestTime.Value;
        p.NotifyGauntletAttemptFinished(time, betterThanBest);

        OnGauntletRunEnded(p, true, time);

        // Detonate the missile the instant it crosses the last ring, so the
        // finish feels immediate instead of flying off for a few more seconds.
        if (finishingMissile != null)
            finishingMissile.ForceExplodeNow();
    }

    /// <summary>
    /// Server-side: end this racer's run, record a finished time as their best if it is better,
    /// requeue them while they have runs left, and move on to the next racer.
    /// </summary>
    public void OnGauntletRunEnded(PlayerController p, bool finished, float finalTime)
    {
        if (!IsServerInitialized || p == null) return;

        if (finished)
        {
            // A negative best time means no finished run yet, so the first finish is always taken
            // as the best.
            if (p.GauntletBestTime.Value < 0f || finalTime < p.GauntletBestTime.Value)
                p.GauntletBestTime.Value = finalTime;
        }

        Debug.Log("[Gauntlet] Run ended: " + p.PlayerName.Value + " — "
                  + (finished ? string.Format("FINISHED in {0:0.00}s (best {1:0.00}s)", finalTime, p.GauntletBestTime.Value)
                             : "DNF")
                  + " | run " + (p.GauntletRunsUsed.Value + 1) + "/" + GauntletMaxRunsPerPlayer.Value
                  + " | map=" + SelectedMap.Value + " checkpoints=" + GauntletCheckpointCount);

        // Reset the run for the next attempt.
        p.GauntletCheckpointIndex.Value = 0;
        p.GauntletAttemptStartTime.Value = -1f;
        p.GauntletAttemptStartTick.Value = 0;
        p.GauntletRunsUsed.Value++;
        p.IsGauntletTurnActive.Value = false;

        if (gauntletActiveRacer == p)
            gauntletActiveRacer = null;
        // Marks that a handoff is due until ActivateNextGauntletRacer clears it.
        gauntletTurnAdvancePending = true;

        // GauntletRunsUsed has already been incremented above, so a player is requeued only while
        // they have runs left. For example, with 3 runs the player is requeued after runs 1 and 2
        // but not after run 3.
        if (p.GauntletRunsUsed.Value < GauntletMaxRunsPerPlayer.Value)
        {
            gauntletQueue.Add(p);
        }
        // After a finish, handing the turn to the next racer waits for the fireworks. After a DNF,
        // the next racer starts at once.
        if (finished)
        {
            StartCoroutine(PlayGauntletFinishFireworksThenAdvance(p));
            return;
        }

        ActivateNextGauntletRacer();
    }

    private IEnumerator PlayGauntletFinishFireworksThenAdvance(PlayerController p)
    {
        gauntletFinishShowPlaying = true;
        ClearFinalGauntletRingLocally();
        ClearFinalGauntletRingObserversRpc();

        yield return FireworksWaves(GauntletFinishFireworksPosition());

        // The extra wait lasts as long as the longer of the two cluster effects, so the last
        // bursts finish before the next racer starts.
        float extraWait = Mathf.Max(GetVfxDuration(fireworkRedClusterPrefab),
            GetVfxDuration(fireworkBlueClusterPrefab));
        if (extraWait > 0f)
            yield return new WaitForSeconds(extraWait);

        gauntletFinishShowPlaying = false;
        ActivateNextGauntletRacer();
    }

    /// <summary>Launch the fireworks show at any position.</summary>
    public void PlayFireworksShowAt(Vector3 center)
    {
        if (IsServerInitialized) StartCoroutine(FireworksWaves(center));
    }

    private IEnumerator FireworksWaves(Vector3 center)
    {
        // The number of waves is the show length divided by the interval, rounded and at least 1.
        // The interval is floored at 0.05 s to avoid dividing by zero. For example, a 6 s show at
        // a 1.5 s interval gives 4 waves.
        int waveCount = Mathf.Max(1, Mathf.RoundToInt(gauntletFireworksShowDuration / Mathf.Max(0.05f, gauntletFireworksWaveInterval)));
        // Bursts are spread across the waves and rounded up, so the total can slightly exceed the
        // configured count. For example, 10 bursts × multiplier 1 over 4 waves gives 3 per wave,
        // which is 12 in all.
        int burstsPerWave = Mathf.Max(1, Mathf.CeilToInt(gauntletFireworksBurstsPerColor * FireworkCountMultiplier / waveCount));
        for (int wave = 0; wave < waveCount; wave++)
        {
            // One independent roll per colour, so the two colours do not mirror each other.
            Vector3[] redBurstPositions = RollGauntletFireworksPositions(center, burstsPerWave);
            Vector3[] blueBurstPositions = RollGauntletFireworksPositions(center, burstsPerWave);
            ApplyGauntletFireworksLocally(redBurstPositions, blueBurstPositions, wave == 0);
            ShowGauntletFireworksObserversRpc(redBurstPositions, blueBurstPositions, wave == 0);

            // There is no wait after the last wave, so a caller waiting on this show resumes as
            // soon as that wave has been sent.
            if (wave < waveCount - 1)
                yield return new WaitForSeconds(gauntletFireworksWaveInterval);
        }
    }

    /// <summary>
    /// Arm a Grand Prix on the selected map's circuit and hand it to the RaceDirector.
    /// Laps, rivals and bot difficulty come from the host's rotation settings when available.
    /// </summary>
    private void InitCircuitRace()
    {
        if (!IsServerInitialized) return;
        gameOver = false;

        NetworkBootstrap.Instance?.DespawnAllAutofillBots();
        NetworkBootstrap.Instance?.DespawnAllGauntletBots();
        ServerClearAmbientDecoys();

        RaceTrackDef track = RaceTracks.For(SelectedMap.Value);
        if (track == null)
        {
            Debug.LogWarning("[GrandPrix] no circuit on map '" + SelectedMap.Value + "' — nothing to race");
            // The method returns before raceSession is raised and before RaceDirector is started,
            // so when there is no circuit, no race begins.
            return;
        }

        NetworkBootstrap boot = NetworkBootstrap.Instance;
        int humanCount = 0;
        foreach (PlayerController p in PlayerController.Active)
            if (p != null && !p.IsBot && p.IsSpawned && !p.IsSpectating.Value) humanCount++;
        circuitRaceLaps = boot != null ? boot.RotationRaceLaps : NetworkBootstrap.RaceLaps;
        int rivals = boot != null ? boot.RotationRaceRivals(humanCount) : NetworkBootstrap.RaceRivals;
        BotController.BotDifficulty diff = boot != null ? boot.RotationBotDifficulty : BotController.BotDifficulty.Normal;

        // Every race started gets a new session number, and the number is passed to RaceDirector.
        raceSession++;
        RaceDirector.BeginHost(track, ActiveMapRoot(), circuitRaceLaps, rivals, diff, raceSession);
        RefreshCurrentRecordLine();
    }

    /// <summary>Race length in laps.</summary>
    public int CircuitRaceLaps
    {
        get { return circuitRaceLaps; }
    }
}
