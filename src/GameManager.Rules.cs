using FishNet.Object;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Central match manager: the game modes and their round and win rules.
/// </summary>
public partial class GameManager : NetworkBehaviour
{
    // ─── Match rotation (Settings ▸ Match) ───────────────────────────────────
    // Fills NextMatchMode/NextMatchPreview for the header label.
    public void RefreshNextMatchPreview()
    {
        if (!NetworkBootstrap.MatchRotationActive || NetworkBootstrap.Instance == null)
        {
            NextMatchPreview.Value = "";
            return;
        }
        GameMode next   = NetworkBootstrap.Instance.PeekNextMode();
        string   mapId  = NetworkBootstrap.Instance.PeekNextMapId();
        string modeName = NetworkBootstrap.HostModeDisplayName(next);
        string mapName  = NetworkBootstrap.Instance.MapDisplayName(mapId);
        NextMatchMode.Value    = next;
        NextMatchPreview.Value = $"{modeName} — {mapName}";
    }

    /// <summary>
    /// Waits one frame before starting the Missile Command match on the
    /// server, so clients have the silo objects in place before the first
    /// launch.
    /// </summary>
    private IEnumerator StartMissileCommandNextFrame()
    {
        yield return null;
        if (MissileCommandDirector.Instance != null)
            MissileCommandDirector.Instance.ServerStartMatch();
    }

    // ─── Juggernaut mode (Rocket Queen) ──────────────────────────────────────

    /// <summary>
    /// Grants the Rocket Queen crown to `newCarrier`, cascading the
    /// crown-hold record to the previous holder and resetting the
    /// new holder's timer + grace window. Announces the handoff on
    /// all clients unless `announce` is false.
    /// </summary>
    public void AssignJuggernautCrown(PlayerController newCarrier, bool announce = true)
    {
        if (!IsServerInitialized)            return;
        if (newCarrier == null)              return;
        // Reassigning to the current carrier would submit and reset their own streak, so it is
        // ignored.
        if (newCarrier == currentJuggernaut) return;   // already holding it

        PlayerController prev = currentJuggernaut;

        // Cascade the previous holder's tenure into the records
        // panel BEFORE we clear their replicated timer — once the
        // timer is reset to -1 we can't compute the duration from
        // their client-side state.
        if (prev != null)
            SubmitCrownHoldStreak(prev);

        // Clear the previous carrier before granting to the new one so
        // only one player is ever tagged "hot" at a time.
        if (currentJuggernaut != null)
            DropJuggernautCrown(currentJuggernaut);

        // Grant — server-only bookkeeping; replicated bits follow.
        currentJuggernaut = newCarrier;
        // The start stamp drives both SubmitCrownHoldStreak and ComputeJuggernautKillBonus, so a
        // fresh carrier always starts at bonus tier 0.
        newCarrier.JuggernautCrownHeldSince.Value = Time.time;
        newCarrier.IsJuggernaut.Value             = true;
        // Reset the per-hit shield counter so the new carrier gets a full
        // juggernautCrownShieldMaxHits budget.
        newCarrier.ResetJuggernautShield();
        // Grace is granted after the shield reset so the new carrier starts with both a full hit
        // budget and a fresh grace window.
        newCarrier.GrantJuggernautCrownGrace(juggernautCrownGraceSeconds);
        // RQ acquire = pickup-style spawn shield that persists through
        // up to maxHits hits.
        newCarrier.GrantShield(juggernautCrownShieldSeconds,
                                persistThroughHits: true,
                                maxHits:    juggernautCrownShieldMaxHits);

        if (announce)
            BroadcastAnnouncement($"{newCarrier.PlayerName.Value} is now the Rocket Queen!",
                                  coexistWithClock: false);

        // Taunt aimed at the player who lost the crown.
        if (prev != null)
            BotTaunts.TryTaunt(newCarrier, prev,
                BotTaunts.Moment.BotTookCrownFromHuman);
    }

    /// <summary>Server only — clears the crown from this player.</summary>
    private static void DropJuggernautCrown(PlayerController p)
    {
        if (p == null) return;
        p.IsJuggernaut.Value             = false;
        p.JuggernautCrownHeldSince.Value = -1f;
    }

    /// <summary>
    /// Records how long the player has held the crown. No-op for anyone
    /// without a running stint.
    /// </summary>
    private void SubmitCrownHoldStreak(PlayerController p)
    {
        if (p == null) return;
        // A negative start stamp means no stint is running, because DropJuggernautCrown writes -1.
        if (p.JuggernautCrownHeldSince.Value < 0f) return;

        // Duration comes from the server's Time.time minus the replicated start stamp, so the
        // stamp must still be set when this runs.
        float dur = Time.time - p.JuggernautCrownHeldSince.Value;
        SubmitAndDescribeRecord(MatchRecords.Kind.RocketQueenCrownHold,
                                dur, p.PlayerName.Value, p.IsBot);

        // Reset is the caller's responsibility.
    }

    public int ComputeJuggernautKillBonus(PlayerController carrier)
    {
        // No carrier, or a carrier without a running stint (HeldSince reads -1), gets the base
        // bonus of 1.
        if (carrier == null || carrier.JuggernautCrownHeldSince.Value < 0f)
            return 1;
        // Each full JuggernautBonusTierSeconds of crown time adds one tier, clamped to 0..5, so
        // the bonus runs 1..6. With a tier length of 10s, a 27s hold gives floor(2.7) = 2 tiers
        // and a bonus of 3; any hold of 50s or more gives 6.
        int tiers = Mathf.FloorToInt((Time.time - carrier.JuggernautCrownHeldSince.Value)
                                     / JuggernautBonusTierSeconds);
        return 1 + Mathf.Clamp(tiers, 0, 5);
    }

    /// <summary>
    /// Picks a random non-spectating player to wear the crown and hands it
    /// over. Skips `exclude` (typically the player who just dropped it).
    /// </summary>
    public void AssignRandomJuggernautCrown(PlayerController exclude = null)
    {
        if (!IsServerInitialized) return;
        var candidates = new List<PlayerController>();
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == exclude)              continue;
            if (p.IsSpectating.Value)      continue;
            candidates.Add(p);
        }
        if (candidates.Count == 0) return;
        AssignJuggernautCrown(candidates[Random.Range(0, candidates.Count)]);
    }

    /// <summary>
    /// Called when a player falls or otherwise dies. If the fallen player
    /// was the crowned Rocket Queen carrier, reassign the crown to the
    /// lowest-scoring non-spectating player. If nobody else is left, the
    /// crown stays where it is.
    /// </summary>
    public void OnJuggernautCarrierFell(PlayerController p)
    {
        if (!IsServerInitialized || p == null) return;
        if (Mode.Value != GameMode.Juggernaut)        return;
        if (currentJuggernaut != p)                   return;

        // Rank candidates by current JuggernautScore only.
        PlayerController next     = null;
        foreach (PlayerController c in PlayerController.Active)
        {
            if (c == null || c == p) continue;   // skip the carrier who just fell
            if (c.IsSpectating.Value) continue;
            // Strict less-than keeps the first player found on a tie, so ties go to the earlier
            // entry in PlayerController.Active.
            if (next == null || c.JuggernautScore.Value
                              < next.JuggernautScore.Value)
                next = c;
        }

        // With nobody else eligible, the fallen player keeps the crown and their stint keeps
        // running.
        if (next == null) return;

        // AssignJuggernautCrown submits the fallen carrier's streak before it clears their timer.
        AssignJuggernautCrown(next, announce: true);
    }

    /// <summary>
    /// Called when a player becomes unavailable (e.g. switches to
    /// spectating). If that player carries the crown, it is handed to a
    /// random remaining player, or dropped when nobody is left.
    /// </summary>
    public void OnPlayerBecameUnavailableForJuggernaut(PlayerController p)
    {
        if (!IsServerInitialized || Mode.Value != GameMode.Juggernaut)
            return;

        bool carrierUnavailable = currentJuggernaut == p;

        if (carrierUnavailable)
        {
            // Re-pick from the *current* eligible pool, excluding `p`.
            AssignRandomJuggernautCrown(exclude: p);
            // Defensive fallback: empty pool → drop so the UI doesn't
            // freeze on a defunct crown icon.
            if (currentJuggernaut == p)
            {
                // No other carrier was found, but the departing carrier's
                // tenure still counts — record it now before clearing.
                SubmitCrownHoldStreak(p);
                DropJuggernautCrown(p);
                // Clearing the reference lets Update re-run AssignRandomJuggernautCrown every
                // frame until someone becomes eligible.
                currentJuggernaut = null;
            }
        }
    }

    /// <summary>
    /// Practice Gauntlet variant of OnPlayerBecameUnavailableForJuggernaut.
    ///
    /// Two cases:
    ///   • The racer who left was the active one — they forfeit their turn
    ///     and the queue advances to whoever's queued next.
    ///   • Someone else left from the queue — just strip them from it.
    /// </summary>
    public void OnPlayerBecameUnavailableForGauntlet(PlayerController p)
    {
        if (!IsServerInitialized || Mode.Value != GameMode.PracticeGauntlet)
            return;
        // Only meaningful mid-match.
        if (!gauntletMatchActive.Value)
            return;

        // ALWAYS remove from queue — covers (a) the active racer leaving
        // and (b) queued racers leaving (just trim them).
        gauntletQueue.Remove(p);

        // The cast to object compares references directly, without going through
        // UnityEngine.Object's overloaded equality.
        if (!p.IsGauntletTurnActive.Value && (object)gauntletActiveRacer != p)
        {
            // Just trimming the queue — active racer (if any) keeps racing.
            RefreshGauntletNextRacerDisplay();
            return;
        }

        // Either they were mid-attempt on the CURRENT turn, OR they're still the
        // designated active racer but their attempt was torn down already — in
        // which case IsGauntletTurnActive reads false but the turn is still
        // theirs and the queue would otherwise stall waiting on them.
        if (!p.IsGauntletTurnActive.Value)
        {
            // The attempt is already torn down, so all we have to do is
            // advance the queue so the next person can run.
            Debug.Log($"[Gauntlet] Active racer {p.PlayerName.Value} left mid-turn " +
                      $"— advancing the queue (queueRemaining={gauntletQueue.Count}).");
            // Clearing the active racer and setting the pending flag before activation keeps the
            // stall check in Update from activating a second racer on the same frame.
            gauntletActiveRacer = null;
            // Marks the advance as pending so the stall recovery in Update
            // holds off.
            gauntletTurnAdvancePending = true;
            RefreshGauntletNextRacerDisplay();
            // Advancing is needed here because no run-ended path fires for an attempt that is
            // already torn down.
            ActivateNextGauntletRacer();
            return;
        }

        // Mid-attempt departure: this is identical to someone giving up
        // mid-attempt. Record DNF.
        OnGauntletRunEnded(p, false, 0f);

        // Kill any missile still in flight.
        RadarGun gun = p.GetComponent<RadarGun>();
        // Null-conditional calls cover a player with no RadarGun and a gun with no missile in
        // flight.
        gun?.ActiveMissile?.ForceExplodeNow();
    }

    /// <summary>
    /// Server update loop. Keeps a Juggernaut carrier assigned, drives the
    /// skip vote (everyone-voted / deadline), the match-limit clock, the
    /// Gauntlet Battle, the empty-server Gauntlet skip, the Gauntlet stall
    /// recovery and the Gauntlet start timeout.
    /// </summary>
    private void Update()
    {
        if (!IsServerInitialized)
        {
            // A client follows the race the host publishes.
            RaceDirector.FollowHostSetup(this);
            return;
        }

        // This re-crowns on the frame after the carrier is dropped, and at match start when nobody
        // holds the crown.
        if (Mode.Value == GameMode.Juggernaut && currentJuggernaut == null)
            AssignRandomJuggernautCrown();

        if (SkipVoteActive.Value)
        {
            // A vote that is still open when the match ends is cancelled rather than resolved.
            if (gameOver)
            {
                CancelSkipVote();
            }
            else
            {
                TallySkipVote(out int expected, out int voted, out int yes, out int no);
                SkipVoteExpected.Value = expected;
                SkipVoteYes.Value      = yes;
                SkipVoteNo.Value       = no;
                // A vote with no eligible voters cancels, so zero expected never counts as
                // everyone having voted.
                if (expected <= 0)
                    CancelSkipVote();
                else if (voted >= expected)
                    ResolveSkipVote(yes, no, "all voted");
                else if (Time.time >= skipVoteDeadline)
                    ResolveSkipVote(yes, no, "window lapsed");
            }
        }

        UpdateMatchClock();
        UpdateGauntletBattle();
        UpdateEmptyGauntletSkip();

        // Stall recovery: a live Gauntlet match with nobody racing and no
        // advance pending gets the next racer activated.
        if (Mode.Value == GameMode.PracticeGauntlet &&
            gauntletMatchActive.Value &&
            !gauntletTurnAdvancePending &&
            !AnyGauntletRacerActive())
        {
            Debug.Log($"[Gauntlet] Stalled turn detected (nobody racing, " +
                      $"queueRemaining={gauntletQueue.Count}) — recovering.");
            ActivateNextGauntletRacer();
        }

        EnforceGauntletStartTimeout();
    }

    // ─── Practice Gauntlet race timeout ───────────────────────────────────

    /// <summary>
    /// Ends an active gauntlet turn as a DNF when the racer has not cleared
    /// ring 0 before the start timeout
    /// (<see cref="gauntletStartTimeoutSeconds"/>) runs out, then advances
    /// the queue. Skipped while the racer is locked.
    /// </summary>
    private void EnforceGauntletStartTimeout()
    {
        if (Mode.Value != GameMode.PracticeGauntlet || !gauntletMatchActive.Value)
            return;
        // A timeout of zero or less disables this check, and a start tick of 0 means no turn has
        // been started yet.
        if (gauntletStartTimeoutSeconds <= 0f || GauntletTurnStartTick.Value == 0u)
            return;

        PlayerController racer = null;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p.IsGauntletTurnActive.Value)
            {
                racer = p;
                break;
            }
        }
        if (racer == null) return;

        // Ring 0 already cleared — the attempt is under way.
        if (racer.GauntletAttemptStartTime.Value >= 0f) return;
        // A locked racer cannot fly, so the clock is not enforced while they are held in place.
        if (racer.IsLocked.Value) return;
        if (GauntletStartSecondsRemaining(racer) > 0f) return;

        Debug.Log($"[Gauntlet] Start timeout: {racer.PlayerName.Value} did not clear ring 0 within " +
                  $"{gauntletStartTimeoutSeconds:0}s — recording DNF and advancing the queue.");
        racer.NotifyGauntletStartTimedOut();
        // OnGauntletRunEnded records a DNF here and advances the queue.
        OnGauntletRunEnded(racer, false, 0f);
    }

    // ─── Checkpoint randomization ─────────────────────────────────────────────

    /// <summary>
    /// Picks the course: random positions within the configured x/z ranges,
    /// rejection-sampled against the minimum ring spacing, at a random
    /// altitude above the ground. Seeds from GauntletCourseSeed and restores
    /// the RNG state afterwards so nothing else in the match is disturbed.
    /// In Gauntlet Battle the ring count defaults to the number of ring owners.
    /// </summary>
    private void RandomizeGauntletCheckpoints(int requestedRingCount = 0)
    {
        if (!IsServerInitialized) return;
        MapRoot root = ActiveMapRoot();
        if (root == null || root.gauntletCheckpoints == null ||
            root.gauntletCheckpoints.Length == 0)
            return;

        // The saved state is restored below, so seeding here does not change random draws anywhere
        // else in the match.
        Random.State savedState = Random.state;
        // Every call with the same seed produces the same course.
        Random.InitState(GauntletCourseSeed.Value);

        var positions = new List<Vector3>();

        if (requestedRingCount <= 0 &&
            Mode.Value == GameMode.GauntletBattle &&
            GauntletBattleRingOwners.Count > 0)
        {
            // In Gauntlet Battle, each ring owner gets one ring unless a count was passed in
            // explicitly.
            requestedRingCount = GauntletBattleRingOwners.Count;
        }

        // Ring count: the map's authored count unless a count was requested.
        int ringCount = root.AuthoredGauntletCheckpointCount;
        if (requestedRingCount > 0) ringCount = requestedRingCount;
        for (int i = 0; i < ringCount; i++)
        {
            Vector3 picked = Vector3.zero;
            // The loop stops after 30 rejections and keeps the last sample even if it is too
            // close, so the ring count is always met and spacing is best-effort.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                float x = Random.Range(gauntletCheckpointXRange.x, gauntletCheckpointXRange.y);
                float z = Random.Range(gauntletCheckpointZRange.x, gauntletCheckpointZRange.y);
                float groundY = GetGroundHeight(x, z);
                float y = groundY + Random.Range(gauntletCheckpointAltitudeRange.x,
                                                  gauntletCheckpointAltitudeRange.y);
                picked = new Vector3(x, y, z);

                bool tooClose = false;
                foreach (Vector3 existing in positions)
                    if ((existing - picked).sqrMagnitude < gauntletCheckpointMinSpacing * gauntletCheckpointMinSpacing) { tooClose = true; break; }
                if (!tooClose) break;
            }
            positions.Add(picked);
        }

        // The state is restored before any ordering, so the random draws cover only the placement.
        Random.state = savedState;

        // Order the course into a sane route (nearest-neighbour chain seeded
        // from the player spawns) so the checkpoints read from the player's
        // perspective instead of jumping back and forth between corners.
        positions = OrderGauntletCourse(positions, root);

        // Copy the chosen positions onto the active map's ring Transforms.
        int k = 0;
        foreach (var t in root.gauntletCheckpoints)
        {
            if (t == null) continue;
            // Extra Transforms keep their positions; ApplyGauntletCheckpointPositions grows the
            // array when the count runs the other way.
            if (k >= positions.Count) break;   // more Transforms than positions
            t.position = positions[k++];
        }

        // Replicating the list triggers ApplyGauntletCheckpointPositions on clients through the
        // OnChange hook.
        GauntletCheckpointPositions.Clear();
        foreach (var p in positions) GauntletCheckpointPositions.Add(p);
        UpdateGauntletCheckpointVisibility();
    }

    /// <summary>
    /// Orders the ring positions into a nearest-neighbour chain, starting
    /// from the average of both teams' spawn points (or the first position
    /// when there are none), without changing the count.
    /// </summary>
    private List<Vector3> OrderGauntletCourse(List<Vector3> points, MapRoot root)
    {
        // With two or fewer points the order is returned unchanged, so the spawn anchor never
        // decides which of two rings comes first.
        if (points == null || points.Count <= 2)
            return points;

        Vector3 anchor = Vector3.zero;
        int anchorCount = 0;
        Transform[][] anchorSets = new Transform[][]
        {
            root.team1SpawnPoints,
            root.team2SpawnPoints
        };
        for (int set = 0; set < anchorSets.Length; set++)
        {
            Transform[] spawns = anchorSets[set];
            if (spawns == null) continue;
            for (int i = 0; i < spawns.Length; i++)
            {
                if (spawns[i] == null) continue;
                anchor += spawns[i].position;
                anchorCount++;
            }
        }

        // The anchor is the mean of every non-null spawn across both teams. For example, spawns at
        // x=0 and x=10 give an anchor at x=5.
        if (anchorCount > 0)
            anchor /= anchorCount;
        else
            anchor = points[0];

        var remaining = new List<Vector3>(points);
        var ordered = new List<Vector3>(points.Count);
        Vector3 cursor = anchor;

        while (remaining.Count > 0)
        {
            int best = 0;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < remaining.Count; i++)
            {
                float sqr = (remaining[i] - cursor).sqrMagnitude;
                // On equal distances the first index wins, so the order for a given input is
                // deterministic.
                if (sqr >= bestSqr)
                    continue;
                bestSqr = sqr;
                best = i;
            }

            cursor = remaining[best];
            ordered.Add(cursor);
            // The chain is greedy: each step takes the closest remaining point to the last one
            // chosen, and the result has the same count as the input.
            remaining.RemoveAt(best);
        }

        return ordered;
    }

    /// <summary>
    /// Applies the position list that the server picked and replicated.
    /// Runs on every client (and harmlessly on the server too, since the
    /// sync-list callback fires there as well).
    /// </summary>
    private void ApplyGauntletCheckpointPositions()
    {
        MapRoot root = ActiveMapRoot();
        if (root == null || root.gauntletCheckpoints == null) return;
        // Empty list = server hasn't replicated anything yet. Leave the
        // checkpoints alone rather than collapsing them all to the prefab's
        // authored transforms.
        if (GauntletCheckpointPositions.Count == 0) return;

        // Grow the ring array when the server placed more rings than this
        // map authored, so every replicated index has a Transform.
        EnsureGauntletRingCapacity(root, GauntletCheckpointPositions.Count);

        // Min guards the case where the template clone failed and the array stayed shorter than
        // the list.
        int count = Mathf.Min(GauntletCheckpointPositions.Count, root.gauntletCheckpoints.Length);
        for (int i = 0; i < count; i++)
        {
            var t = root.gauntletCheckpoints[i];
            if (t == null) continue;
            t.position = GauntletCheckpointPositions[i];
        }
        UpdateGauntletCheckpointVisibility();
    }

    /// <summary>
    /// Grows a MapRoot's gauntletCheckpoints array with clones of the first
    /// non-null ring Transform so more rings can be placed than the prefab
    /// authored. Extras are named after the template and their array index.
    /// </summary>
    private void EnsureGauntletRingCapacity(MapRoot root, int needed)
    {
        if (root.gauntletCheckpoints == null ||
            root.gauntletCheckpoints.Length >= needed)
            return;

        Transform template = null;
        foreach (var t in root.gauntletCheckpoints)
            if (t != null) { template = t; break; }
        // With no template to clone, the array stays short and extra positions are not shown.
        if (template == null)
            return;   // no ring to clone

        var rings = new List<Transform>(root.gauntletCheckpoints);
        while (rings.Count < needed)
        {
            GameObject go = Instantiate(template.gameObject, template.parent);
            // For example, with 4 authored rings the first clone is named "<template>_Extra4",
            // matching its array index.
            go.name = $"{template.name}_Extra{rings.Count}";
            rings.Add(go.transform);
        }
        root.gauntletCheckpoints = rings.ToArray();
    }

    /// <summary>
    /// Shows the rings in use when the current mode uses Gauntlet rings and
    /// hides the rest, then refreshes the ring states.
    /// </summary>
    private void UpdateGauntletCheckpointVisibility()
    {
        bool modeUsesRings = ModeUsesGauntletRings(Mode.Value);

        // Iterate every MapRoot in the scene (including inactive) so rings of
        // inactive maps are hidden too.
        var allRoots = FindObjectsOfType<MapRoot>(includeInactive: true);
        foreach (var root in allRoots)
        {
            if (root.gauntletCheckpoints == null) continue;
            // Rings at or above the placed count stay hidden; when nothing has been replicated
            // yet, the map's authored count is used.
            int ownedCount = GauntletCheckpointPositions.Count > 0
                ? GauntletCheckpointPositions.Count
                : root.AuthoredGauntletCheckpointCount;
            for (int i = 0; i < root.gauntletCheckpoints.Length; i++)
            {
                Transform t = root.gauntletCheckpoints[i];
                if (t == null) continue;
                bool visible = modeUsesRings && i < ownedCount;
                t.gameObject.SetActive(visible);
                // Reset to a neutral state when the visual is shown.
                GauntletRingVisual rv = t.GetComponent<GauntletRingVisual>();
                // States are reset to Upcoming first, and the highlight pass below then promotes
                // rings to Active or Cleared.
                if (visible && rv != null) rv.SetState(GauntletRingVisual.RingState.Upcoming);
            }
        }
        if (!modeUsesRings) return;

        if (Mode.Value == GameMode.GauntletBattle)
        {
            RefreshGauntletBattleRingStates();
            return;
        }

        RefreshActiveGauntletRingHighlight();
    }

    /// <summary>
    /// Highlights the rings for the racer whose turn is currently active.
    /// </summary>
    private void RefreshActiveGauntletRingHighlight()
    {
        // At most one racer climbs at a time; the first live turn drives rings.
        foreach (PlayerController racer in PlayerController.Active)
        {
            if (!racer.IsGauntletTurnActive.Value) continue;
            RefreshGauntletRingHighlightFor(racer);
            return;
        }
    }

    /// <summary>
    /// Ring highlight for one specific racer: the ring they are flying
    /// toward is active, past rings are cleared, future ones upcoming.
    /// </summary>
    public void RefreshGauntletRingHighlightFor(PlayerController p)
    {
        // Only a racer with a live turn drives ring visuals.
        if (p == null || !p.IsGauntletTurnActive.Value) return;

        MapRoot root = ActiveMapRoot();
        if (root == null || root.gauntletCheckpoints == null) return;

        int racerIdx = p.GauntletCheckpointIndex.Value;

        for (int i = 0; i < root.gauntletCheckpoints.Length; i++)
        {
            Transform t = root.gauntletCheckpoints[i];
            // Hidden rings beyond the placed count are skipped.
            if (t == null || !t.gameObject.activeInHierarchy) continue;
            GauntletRingVisual rv = t.GetComponent<GauntletRingVisual>();
            if (rv == null) continue;

            // A ring below the racer's index has been passed, and the ring at the index is the
            // current target.
            if (i == racerIdx)           rv.SetState(GauntletRingVisual.RingState.Active);
            else if (i <  racerIdx)      rv.SetState(GauntletRingVisual.RingState.Cleared);
            else                         rv.SetState(GauntletRingVisual.RingState.Upcoming);
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Hooks are attached before the current values are applied, so a change arriving later
        // still reaches this client.
        SelectedMap.OnChange += (prev, next, asServer) => ApplyMapSelectionLocally(next);
        Mode.OnChange += (prev, next, asServer) =>
        {
            UpdateGauntletCheckpointVisibility();
            UpdateCanyonBridgeVisibility();
        };
        GauntletCheckpointPositions.OnChange += (op, index, oldItem, newItem, asServer) =>
            ApplyGauntletCheckpointPositions();
        GauntletBattleRingOwners.OnChange += (op, index, oldItem, newItem, asServer) =>
        {
            if (Mode.Value == GameMode.GauntletBattle)
                RefreshGauntletBattleRingStates();
        };

        if (!string.IsNullOrEmpty(SelectedMap.Value))
        {
            ApplyMapSelectionLocally(SelectedMap.Value);
        }
        else
        {
            UpdateGauntletCheckpointVisibility();
            UpdateCanyonBridgeVisibility();
        }
        // This covers positions that were already replicated before the OnChange hook was
        // attached.
        ApplyGauntletCheckpointPositions();
    }

    /// <summary>
    /// Respawn position for a player of the given team. Missile Command
    /// respawns behind the cities when it can; otherwise an open spot is
    /// searched for.
    /// </summary>
    public Vector3 GetRandomRespawnPosition(int team)
    {
        if (Mode.Value == GameMode.MissileCommand &&
            MissileCommandDirector.Instance != null &&
            MissileCommandDirector.Instance.TryGetRespawnBehindCities(out Vector3 behindCities))
            return behindCities;

        return FindOpenPosition(team, 100f, playerRespawnObstructionMask,
                                playerRespawnObstructionCheckRadius, playerRespawnPlacementAttempts);
    }

    public void AddScore(int team, int amount = 1)
    {
        // Score writes are dropped once the match is over, so a late kill cannot change the final
        // result.
        if (gameOver) return;

        if (team == 1)
            Team1Score.Value += amount;
        else
            Team2Score.Value += amount;

        Debug.Log($"[GameManager] Team {team} scores {amount}! ({Team1Score.Value} - {Team2Score.Value})");

        // Practice Flags has no score-to-win.
        if (Mode.Value == GameMode.PracticeFlags) return;

        // If a single write puts both teams past the threshold, team 1 wins.
        if (Team1Score.Value >= scoreToWin || Team2Score.Value >= scoreToWin)
            EndGame(Team1Score.Value >= scoreToWin ? 1 : 2);
    }

    /// <summary>
    /// Server only. A self-kill costs the player's team a point (never below
    /// zero); in Juggernaut it costs the player a point of their own score.
    /// </summary>
    public void ApplySelfKillTeamPenalty(PlayerController player)
    {
        if (!IsServerInitialized || gameOver || player == null) return;

        if (Mode.Value == GameMode.Juggernaut)
        {
            // In Juggernaut the penalty applies only to the player's own score, and team scores
            // stay unchanged.
            player.DeductJuggernautScore(1);
            return;
        }

        // Players on a team other than 1 or 2 lose nothing.
        if (player.Team.Value == 1)
            Team1Score.Value = Mathf.Max(0, Team1Score.Value - 1);
        else if (player.Team.Value == 2)
            Team2Score.Value = Mathf.Max(0, Team2Score.Value - 1);

        Debug.Log($"[GameManager] {player.PlayerName.Value} self-destructed — Team {player.Team.Value} " +
                  $"loses a point ({Team1Score.Value} - {Team2Score.Value})");
    }

    // ─── Match clock ──────────────────────────────────────────────────────────

    /// <summary>
    /// Arms (or disarms) the server's match clock for a freshly-begun match,
    /// depending on whether the mode uses the match clock.
    /// </summary>
    private void StartMatchClock(GameMode mode)
    {
        deathmatchTimerActive = ModeUsesMatchClock(mode);
        // The deadline is set even when the clock is off; it is only read while
        // deathmatchTimerActive is true.
        deathmatchDeadline = Time.time + deathmatchTimeLimitSeconds;
        MatchSecondsRemaining.Value = deathmatchTimerActive
            ? Mathf.CeilToInt(deathmatchTimeLimitSeconds)
            : -1;
    }

    /// <summary>
    /// Server only, called from Update. Replicates the seconds-remaining
    /// readout (only on integer change — sub-second writes would just
    /// needlessly dirty the sync var), and fires the time-limit finish
    /// exactly once when the deadline passes.
    /// </summary>
    private void UpdateMatchClock()
    {
        if (!deathmatchTimerActive) return;
        if (gameOver)
        {
            // Something else ended the match first. Stop quietly.
            deathmatchTimerActive = false;
            MatchSecondsRemaining.Value = -1;
            return;
        }

        float remaining = deathmatchDeadline - Time.time;
        // CeilToInt shows 0.2s left as 1, so the readout reaches 0 only when time is actually up.
        int seconds = Mathf.Max(0, Mathf.CeilToInt(remaining));
        // The value is written only when the integer changes, which limits sync traffic to once
        // per second.
        if (MatchSecondsRemaining.Value != seconds)
            MatchSecondsRemaining.Value = seconds;

        if (remaining > 0f) return;

        // Time's up — end on the standings as they stand right now.
        deathmatchTimerActive = false;
        MatchSecondsRemaining.Value = -1;
        Debug.Log($"[GameManager] Time limit reached ({deathmatchTimeLimitSeconds}s) — ending match on current standings. " +
                  $"({Team1Score.Value} - {Team2Score.Value})");
        EndMatchOnCurrentStandings();
    }

    /// <summary>
    /// Resolves an ended-by-clock match using each mode's own notion of who's
    /// ahead: highest individual JuggernautScore in Juggernaut, otherwise the
    /// higher team score, falling back to a draw (0) on an exact tie.
    /// </summary>
    private void EndMatchOnCurrentStandings()
    {
        if (Mode.Value == GameMode.Juggernaut)
        {
            PlayerController winner = ResolvePerPlayerWinner(
                p => p.JuggernautScore.Value, out int topScore);
            EndJuggernautMatch(winner, topScore);
            return;
        }

        // A winning team of 0 is a draw.
        if (Team1Score.Value == Team2Score.Value)
            EndGame(winningTeam: 0);
        else
            EndGame(winningTeam: Team1Score.Value > Team2Score.Value ? 1 : 2);
    }

    /// <summary>
    /// Ends the current match right away through the mode's own finalize
    /// path. Used by the skip vote. Server only.
    /// </summary>
    public void ForceEndMatch()
    {
        Debug.Log($"[SkipVote] ForceEndMatch — server={IsServerInitialized}, " +
                  $"gameOver={gameOver}, mode={Mode.Value}");
        if (!IsServerInitialized || gameOver) return;
        // The vote is cancelled first so Update does not resolve it on the same frame the match
        // ends.
        CancelSkipVote();
        switch (Mode.Value)
        {
            case GameMode.PracticeGauntlet: EndGauntletMatch(); break;
            case GameMode.GauntletBattle:
                EndGauntletBattleMatch();
                break;
            case GameMode.Juggernaut:  EndMatchOnCurrentStandings(); break;
            case GameMode.PracticeFlags: EndFlagsChallenge(); break;
            case GameMode.MissileCommand:
                // Abort the silos first, THEN finalize.
                MissileCommandDirector.Instance?.ServerAbortMatch();
                EndMissileCommandMatch();
                break;
            default: EndMatchOnCurrentStandings(); break;
        }
    }

    /// <summary>
    /// Ends a Missile Command round. The highest individual McScore takes the
    /// round. Locks players, clears warheads, submits the score record, shows
    /// the result locally and on observers, and auto-restarts when the match
    /// rotation is on.
    /// </summary>
    public void EndMissileCommandMatch()
    {
        if (!IsServerInitialized || gameOver) return;

        PlayerController winner = ResolvePerPlayerWinner(
            p => p.McScore.Value, out int topScore);

        // gameOver is set before locking and detonating, so score writes caused by the forced
        // explosions are dropped.
        gameOver = true;

        // Detonate any lingering warheads — they're about to be hidden
        // mid-flight and we don't want damage / VFX after match end.
        foreach (Missile m in FindObjectsOfType<Missile>())
            m.ForceExplodeNow();

        // Lock everyone in place for the results screen.
        foreach (PlayerController locked in FindObjectsOfType<PlayerController>())
            locked.SetLocked(true);

        bool autoRestart = NetworkBootstrap.MatchRotationActive;
        var scoreboard = BuildScoreboardRows();
        string wName = winner != null ? winner.PlayerName.Value : "";
        int    wTeam = winner != null ? winner.Team.Value : 0;

        // Host record: the top score among human players; with no human in
        // the round, the round's top score is submitted as a bot's.
        PlayerController recordHolder = null;
        int recordScore = 0;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || !p.IsSpawned || p.IsBot || p.IsSpectating.Value) continue;
            // Strict greater-than keeps the first human found on a tie.
            if (recordHolder == null || p.McScore.Value > recordScore)
            {
                recordHolder = p;
                recordScore  = p.McScore.Value;
            }
        }
        string recordLine = recordHolder != null
            ? SubmitAndDescribeRecord(MatchRecords.Kind.MissileCommandScore,
                                       recordScore,
                                       recordHolder.PlayerName.Value, false)
            : SubmitAndDescribeRecord(MatchRecords.Kind.MissileCommandScore,
                                       topScore, wName, true);   // bot round: no record

        // The server never receives the ExcludeServer RPC, so it shows the result locally as well.
        ShowJuggernautResultLocally(wName, wTeam, topScore, autoRestart, scoreboard, recordLine);
        AnnounceJuggernautGameOverObserversRpc(wName, wTeam, topScore, autoRestart, scoreboard.ToArray(), recordLine);

        if (autoRestart)
            StartCoroutine(AutoRestartAfterDelay());
    }

    /// <summary>
    /// Server: flips gameOver, locks players, clears missiles and broadcasts
    /// the result.
    /// </summary>
    private void EndGame(int winningTeam)
    {
        gameOver = true;

        // Lock everyone in place for the results screen.
        foreach (PlayerController locked in FindObjectsOfType<PlayerController>())
            locked.SetLocked(true);

        // Kill any missile still in flight — force-explode so it doesn't keep
        // chasing through the results screen.
        foreach (Missile m in FindObjectsOfType<Missile>())
            m.ForceExplodeNow();

        bool autoRestart = NetworkBootstrap.MatchRotationActive;

        // Host match history (TDM only): most kills, recorded when a HUMAN
        // holds it.
        int finalTeam1Score = Team1Score.Value;
        int finalTeam2Score = Team2Score.Value;
        var scoreboard = BuildScoreboardRows();
        string recordLine = "";
        if (Mode.Value == GameMode.Multiplayer)
        {
            PlayerController topKiller = ResolvePerPlayerWinner(
                p => p.Kills.Value, out int topScore);

            // Record holder: the human with the highest kill count. With no
            // human, the top killer is submitted as a bot.
            PlayerController killerForRecord = null;
            int              bestKills        = 0;
            foreach (PlayerController p in PlayerController.Active)
            {
                if (p == null || !p.IsSpawned || p.IsBot || p.IsSpectating.Value) continue;
                // The highest-kill human takes the record; a tie goes to whoever comes first in
                // Active.
                if (killerForRecord == null || p.Kills.Value > bestKills)
                {
                    killerForRecord = p;
                    bestKills       = p.Kills.Value;
                }
            }
            recordLine = killerForRecord != null
                ? SubmitAndDescribeRecord(MatchRecords.Kind.TeamDeathmatchKills,
                                           bestKills,
                                           killerForRecord.PlayerName.Value,
                                           byBot: false)
                : SubmitAndDescribeRecord(MatchRecords.Kind.TeamDeathmatchKills,
                                           topScore,
                                           topKiller != null ? topKiller.PlayerName.Value : "",
                                           byBot: true);
        }

        ShowGameOverLocally(winningTeam, autoRestart,
            finalTeam1Score, finalTeam2Score, scoreboard, recordLine);
        AnnounceGameOverObserversRpc(winningTeam, autoRestart,
            finalTeam1Score, finalTeam2Score, scoreboard.ToArray(), recordLine);

        if (NetworkBootstrap.MatchRotationActive)
            StartCoroutine(AutoRestartAfterDelay());
    }

    /// <summary>
    /// Server-only delay so the game-over screen has time to be read before
    /// the next round kicks off.
    /// </summary>
    private IEnumerator AutoRestartAfterDelay()
    {
        yield return new WaitForSeconds(dedicatedServerRestartDelay);
        // The check is skipped if a restart already happened during the wait, so one restart is
        // never run twice.
        if (gameOver) RestartMatch();
    }

    [ObserversRpc(ExcludeServer = true)]
    // Scoreboard rows replicate to every client; callers pass
    // BuildScoreboardRows().
    private void AnnounceGameOverObserversRpc(int         winningTeam,
                                              bool        showRestartCountdown,
                                              int         team1FinalScore,
                                              int         team2FinalScore,
                                              GameOverUI.ScoreboardRow[] finalScoreboard,
                                              string      recordLine)
    {
        // The array is copied into a list because the local display path takes a list.
        ShowGameOverLocally(winningTeam, showRestartCountdown,
            team1FinalScore, team2FinalScore,
            new List<GameOverUI.ScoreboardRow>(finalScoreboard), recordLine);
    }

    // Shows the game-over overlay on this machine with the same data the
    // observers RPC carries. Server never receives the observers RPC itself
    // (ExcludeServer), so this direct call supplies it.
    private void ShowGameOverLocally(int winningTeam, bool showRestartCountdown,
                                     int team1FinalScore, int team2FinalScore,
                                     List<GameOverUI.ScoreboardRow> finalScoreboard,
                                     string recordLine)
    {
        GameOverUI.Instance?.SetRecordLine(recordLine);
        GameOverUI.Instance?.Show(winningTeam, showRestartCountdown, team1FinalScore, team2FinalScore);
        GameOverUI.Instance?.SetScoreboard(finalScoreboard);
        if (showRestartCountdown)
            GameOverUI.Instance?.ShowRestartCountdown(dedicatedServerRestartDelay);
        GameOverUI.Instance?.PlaySfx(gameOverSound);
    }

    /// <summary>
    /// Ends a Juggernaut (Rocket Queen) round for the given winner (or
    /// `noWinnerTopScore` when there is none). Flushes the current holder's
    /// crown time into the records first, locks players, clears missiles,
    /// shows the result locally and on observers, and auto-restarts when the
    /// match rotation is on.
    /// </summary>
    public void EndJuggernautMatch(PlayerController winner, int noWinnerTopScore = 0)
    {
        // Guards against a second finish, for example from both the clock and the skip vote.
        if (gameOver) return;

        gameOver = true;

        // Final-tenure cascade: the current carrier still has a live
        // crown-hold record open in `JuggernautCrownHeldSince` — flush
        // it before the result is shown.
        if (currentJuggernaut != null)
            SubmitCrownHoldStreak(currentJuggernaut);

        // Lock everyone in place for the results screen.
        foreach (PlayerController locked in FindObjectsOfType<PlayerController>())
            locked.SetLocked(true);

        // Detonate warheads still in flight — we don't want result-screen
        // explosions.
        foreach (Missile m in FindObjectsOfType<Missile>())
            m.ForceExplodeNow();

        bool autoRestart = NetworkBootstrap.MatchRotationActive;
        string wName = winner != null ? winner.PlayerName.Value : "";
        int    wTeam = winner != null ? winner.Team.Value       : 0;
        // Without a winner, the top score passed in is shown instead.
        int    wScore = winner != null ? winner.JuggernautScore.Value : noWinnerTopScore;
        var scoreboard = BuildScoreboardRows();

        // Describe the standing crown-hold record; the holds themselves are
        // submitted through SubmitCrownHoldStreak.
        string recordLine =
            SubmitAndDescribeRecord(MatchRecords.Kind.RocketQueenCrownHold,
                                     0d, "", false);

        ShowJuggernautResultLocally(wName, wTeam, wScore, autoRestart, scoreboard, recordLine);
        AnnounceJuggernautGameOverObserversRpc(wName, wTeam, wScore, autoRestart, scoreboard.ToArray(), recordLine);

        if (NetworkBootstrap.MatchRotationActive)
            StartCoroutine(AutoRestartAfterDelay());
    }
}
