/*
 * Runs a networked missile-defence match on the server: a phase machine driven from Update moves
 * Briefing → Incoming → RoundTally and back to Briefing, and goes to Finished once every metro is
 * levelled. Entering Incoming plans the whole volley up front from a seeded RNG. It books bombers
 * and satellites with their drop schedules, spiders and bomber volleys, then deals the remaining
 * warheads across shuffled silos. The plan is held in pendingLaunches and pendingCarriers, which
 * the per-frame updaters then consume. endAt, siloHoldActive and carrierExtraDrops carry state
 * between these steps. The RNG draw order is fixed, so reordering any planning call changes every
 * later pick for the same seed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public partial class MissileCommandDirector : NetworkBehaviour
{
    /// <summary>Server: the match ended without finishing — clear the phase back to Idle so the clients
    /// leave the MISSILE COMMAND state cleanly instead of being left with a half-built board.</summary>
    public void ServerAbortMatch()
    {
        // Only the server drives the synced match state; on a client, or before the server side is
        // initialized, the call returns without doing anything.
        if (!IsServerInitialized)
        {
            return;
        }
        // A negative endAt means no end-screen countdown is pending, which is how
        // ServerCheckForEnd tells a fresh end from one already in progress.
        endAt = -1f;
        // Idle and Finished are left alone so a match that already finished keeps its Finished
        // phase.
        if (PhaseNow != Phase.Idle && PhaseNow != Phase.Finished)
        {
            ServerEnterPhase(Phase.Idle, 0f);
        }
        ServerClearIncoming(false);
    }

    /// <summary>Server: start a match — fresh board, fresh scores, first briefing.</summary>
    public void ServerStartMatch()
    {
        if (!IsServerInitialized)
        {
            return;
        }
        // Anything still queued or in flight from a previous match is dropped before the new board
        // is built.
        ServerClearIncoming(false);
        endAt = -1f;
        // The seed is at least 1. Together with the round number it seeds the per-round RNG in
        // ServerLaunchVolley.
        BoardSeed.Value = UnityEngine.Random.Range(1, int.MaxValue);
        RoundNumber.Value = 1;
        // Without a bootstrap instance the match falls back to Normal difficulty.
        Difficulty.Value = NetworkBootstrap.Instance != null ? (int)NetworkBootstrap.Instance.RotationMcDifficulty : (int)BotController.BotDifficulty.Normal;
        Debug.Log("[MissileCommand] Match difficulty: " + DifficultyNow);
        // -1 means there is no override; the log below tags the smart-bomb note as an override
        // only when the value is 0 or more.
        SmartBombLevelOverride.Value = NetworkBootstrap.Instance != null
            ? NetworkBootstrap.Instance.RotationMcSmartBombLevel(DifficultyNow)
            : -1;
        string smartBombNote = SmartBombFirstRound > 0
            ? "from level " + SmartBombFirstLevel + " = round " + SmartBombFirstRound
            : "never";
        Debug.Log("[MissileCommand] Smart bombs: " + smartBombNote + (SmartBombLevelOverride.Value >= 0 ? " (server.cfg override)" : ""));

        // Which side are the DEFENDERS on? Decided once, from where the defender team actually spawned.
        float defSum = 0f;
        int defN = 0;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || p.IsSpectating.Value || p.Team.Value != 1)
            {
                continue;
            }
            defSum += p.transform.position.z;
            defN++;
        }
        float defenderZ = defN > 0 ? defSum / defN : GameManager.Instance != null ? GameManager.Instance.GetSpawnPoint(1).z : 0f;
        DefendersOnLowZ.Value = defenderZ < CanyonZ;

        int defenders = DefenderCount();
        // Max(1, defenders) makes an empty defender side count as one player. For example,
        // silosBase 2 and silosPerPlayer 1 with 3 defenders gives 5 silos, clamped to between 1
        // and silosMax.
        SiloCount.Value = Mathf.Clamp(silosBase + silosPerPlayer * Mathf.Max(1, defenders), 1, silosMax);

        // One flag per building across every metro, all set to standing; the metro checks further
        // down read their state from this list.
        BuildingAlive.Clear();
        for (int b = 0; b < metroCount * buildingsPerMetro; b++)
        {
            BuildingAlive.Add(true);
        }

        // The reset skips only null entries, so spectators are zeroed too, unlike ServerRearm,
        // which skips them.
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p != null)
            {
                p.McScore.Value = 0;
                p.McIntercepts.Value = 0;
                p.McBatteryAmmo.Value = 0; // nothing banked yet — each briefing credits the round's allocation
            }
        }

        // Entering Briefing is also what fixes the first volley size and credits the first round's
        // ammo.
        ServerEnterPhase(Phase.Briefing, firstBriefingSeconds);
        Debug.Log("[MissileCommand] Match start: seed=" + BoardSeed.Value + " metros=" + metroCount + " silos=" + SiloCount.Value
            + " defenders=" + defenders + " defendersOnLowZ=" + DefendersOnLowZ.Value);
    }

    private void ServerEnterPhase(Phase phase, float seconds)
    {
        // Both steps run before CurrentPhase is published, so clients that see Briefing already
        // see its volley size and ammo.
        if (phase == Phase.Briefing)
        {
            // Volley size is fixed at briefing, before the phase whose banner shows it, and
            // recomputed at launch from the same round and defender count.
            VolleySizeThisRound.Value = VolleyFor(RoundNumber.Value, DefenderCount());
            ServerRearm();
        }
        CurrentPhase.Value = (int)phase;
        // The timer must be set before the launch below, because ServerLaunchVolley adds the
        // carrier spread to PhaseSecondsRemaining; setting it afterwards would wipe that
        // extension.
        PhaseSecondsRemaining.Value = seconds;

        if (phase == Phase.Incoming)
        {
            ServerLaunchVolley();
        }
    }

    /// <summary>Every round's manpad allocation: each active player gets <c>batteryShotsPerRound</c>
    /// missiles added to whatever is still banked.</summary>
    private void ServerRearm()
    {
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || p.IsSpectating.Value)
            {
                continue;
            }
            // Max(0, …) treats a negative bank as empty before crediting. For example, 3 banked
            // plus a batteryShotsPerRound of 5 gives 8.
            p.McBatteryAmmo.Value = Mathf.Max(0, p.McBatteryAmmo.Value) + batteryShotsPerRound;
        }
    }

    private void Update()
    {
        // Update only drives the match on the server while this mode is active.
        if (!IsServerInitialized || !IsActiveMode)
        {
            return;
        }
        if (PhaseNow == Phase.Idle || PhaseNow == Phase.Finished)
        {
            return;
        }

        // These three tick in Briefing and RoundTally as well, not only during Incoming.
        ServerUpdatePendingLaunches();
        ServerUpdateGroundAttackers();
        ServerUpdateAmmoCrates();

        if (PhaseNow == Phase.Incoming)
        {
            ServerUpdateCarriers();
            ServerUpdateSmartBombs();
            // Published so clients can show how many warheads are still live.
            IncomingInFlight.Value = liveIncoming.Count;

            // Losing the last city ends the match — a blank sky with detonations is no game.
            if (ServerCheckForEnd())
            {
                return;
            }

            // Early exit once the volley is fully launched and fully resolved — actual flight times
            // are unbounded (speed gets faster each round, altitude varies), so including max flight
            // time in PhaseSecondsRemaining was wasted dead time once every warhead had already
            // detonated. But a round must never hang on it: the hard cap
            // (incomingPhaseHardCapSeconds) forces the round over no matter what is still in flight.
            bool allLaunched = pendingLaunches.Count == 0;
            // A round counts as resolved only when silo launches, live warheads, carriers and
            // smart bombs are all gone, both queued and live.
            bool allResolved = allLaunched && liveIncoming.Count == 0
                && pendingCarriers.Count == 0 && liveCarriers.Count == 0
                && pendingSmartBombs.Count == 0 && liveSmartBombs.Count == 0;

            // The timer counts down even when the round is already resolved; either condition ends
            // the round.
            PhaseSecondsRemaining.Value -= Time.deltaTime;
            if (allResolved || PhaseSecondsRemaining.Value <= 0f)
            {
                if (!allResolved)
                {
                    Debug.LogWarning("[MissileCommand] Round " + RoundNumber.Value + " hit the " + incomingPhaseHardCapSeconds
                        + "s hard cap with " + liveIncoming.Count + " still in flight — ending it anyway rather than hanging the match.");
                }
                // End the round clean: ServerClearIncoming clears any still in flight.
                ServerClearIncoming(true);
                // Tallying switches the phase to RoundTally, so the Incoming branch stops running
                // from the next frame.
                ServerTallyRound();
            }
            return;
        }

        // Shared countdown for Briefing and RoundTally; Incoming keeps its own timer above.
        PhaseSecondsRemaining.Value -= Time.deltaTime;
        if (PhaseSecondsRemaining.Value <= 0f)
        {
            switch (PhaseNow)
            {
                case Phase.Briefing:
                    // Incoming lasts the hard cap plus the launch window for this round's volley
                    // and silo count. ServerLaunchVolley may add the carrier spread on top. Crates
                    // spawn only after the volley is planned.
                    ServerEnterPhase(Phase.Incoming, incomingPhaseHardCapSeconds + LaunchWindowSeconds(VolleyFor(RoundNumber.Value, DefenderCount()), Mathf.Max(1, SiloCount.Value)));
                    ServerSpawnAmmoCrates();
                    break;
                case Phase.RoundTally:
                    // While the end-screen delay runs, ServerCheckForEnd keeps returning true. The
                    // round then stays in RoundTally, and this check repeats every frame until
                    // Finished is entered.
                    if (!ServerCheckForEnd())
                    {
                        RoundNumber.Value += 1;
                        ServerEnterPhase(Phase.Briefing, briefingSeconds);
                    }
                    break;
            }
        }
    }

    private void ServerTallyRound()
    {
        int standing = MetrosStanding();
        int mult = ScoreMultiplier;
        // Every counted player gets the same award. For example, 4 metros standing ×
        // pointsPerSavedMetro 100 × multiplier 2 = 800 each.
        int points = standing * pointsPerSavedMetro * mult;
        List<string> scores = new List<string>();
        foreach (PlayerController p in PlayerController.Active)
        {
            // Only spawned, non-spectating players score, so spectators keep their reset totals.
            if (p == null || !p.IsSpawned || p.IsSpectating.Value)
            {
                continue;
            }
            p.McScore.Value += points;
            scores.Add(p.PlayerName.Value + "=" + p.McScore.Value);
        }
        Debug.Log("[MissileCommand] Round " + RoundNumber.Value + " over: " + standing + "/" + metroCount + " metros standing, +" + points + " each (x" + mult
            + "). Scores: " + string.Join(" ", scores));
        // The phase changes before the RPC, so clients get the tally numbers while the synced
        // phase already reads RoundTally.
        ServerEnterPhase(Phase.RoundTally, roundTallySeconds);
        TallyObserversRpc(RoundNumber.Value, standing, points, mult);
    }

    /// <summary>True when no metro still has an inhabited building — the match is over. After the
    /// end-screen delay it flags <c>Finished</c> and hands control to the GameManager.</summary>
    private bool ServerCheckForEnd()
    {
        // The first call with no metros standing sets endAt once and blows up the ground
        // attackers. Later calls skip this block and only wait for endAt.
        if (endAt < 0f)
        {
            if (MetrosStanding() > 0)
            {
                return false;
            }
            // A negative delay is clamped to 0, and then the same call goes straight on to
            // Finished.
            endAt = Time.time + Mathf.Max(0f, endScreenDelaySeconds);
            ServerClearGroundAttackers(true); // a blank board beats spiders eating the empty city
            Debug.Log("[MissileCommand] Last city fell on round " + RoundNumber.Value + " — spiders blown, results in " + endScreenDelaySeconds.ToString("0.0") + "s.");
        }
        if (Time.time < endAt)
        {
            return true;
        }
        // Finished makes Update return early from the next frame, so nothing further is ticked
        // after the hand-off.
        ServerEnterPhase(Phase.Finished, 0f);
        ServerClearIncoming(false);
        Debug.Log("[MissileCommand] THE END — all metros levelled on round " + RoundNumber.Value + ".");
        if (GameManager.Instance != null)
        {
            GameManager.Instance.EndMissileCommandMatch();
        }
        return true;
    }

    /// <summary>Server: lets the held silos fire. Every pending launch and the round timer are pushed
    /// back by the time the hold lasted.</summary>
    private void ReleaseSiloHold(string why)
    {
        // Does nothing unless a hold is active, so repeated release calls cannot shift the
        // launches twice.
        if (!siloHoldActive)
        {
            return;
        }
        siloHoldActive = false;
        // Every launch is delayed by the length of the hold. For example, a 4 s hold moves a
        // launch booked for t = 10 to t = 14 and adds 4 s to the round timer, so the hold does not
        // eat into the round.
        float held = Mathf.Max(0f, Time.time - siloHoldStartedAt);
        for (int i = 0; i < pendingLaunches.Count; i++)
        {
            PendingLaunch p = pendingLaunches[i];
            p.At += held;
            // The shifted launch is stored back by index so the change lands in the list.
            pendingLaunches[i] = p;
        }
        PhaseSecondsRemaining.Value += held;
        Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": silos released after " + held.ToString("0.0") + "s hold — " + why
            + "; " + pendingLaunches.Count + " launch(es) shifted");
    }

    /// <summary>Server: decide the whole volley up front, shuffled across silos — no single silo takes
    /// every shot. Targets are the standing metros (possibly fewer than the volley).</summary>
    private void ServerLaunchVolley()
    {
        pendingLaunches.Clear();
        int defenders = DefenderCount();
        int volley = VolleyFor(RoundNumber.Value, defenders);
        float launchSpeed = SpeedForRound(RoundNumber.Value);
        int silos = Mathf.Max(1, SiloCount.Value);

        List<int> standingMetros = new List<int>();
        for (int m = 0; m < metroCount; m++)
        {
            if (!MetroIsLevelled(m))
            {
                standingMetros.Add(m);
            }
        }
        // With no standing metro the volley is left empty, and no carriers or smart bombs are
        // planned.
        if (standingMetros.Count == 0)
        {
            return;
        }

        // Same seed and round give the same RNG stream. For example, seed 1000 on round 2 gives
        // 31000 + 1954 = 32954.
        System.Random rng = new System.Random(BoardSeed.Value * 31 + RoundNumber.Value * 977);

        List<int> siloOrder = new List<int>();
        for (int s = 0; s < silos; s++)
        {
            siloOrder.Add(s);
        }
        // The shuffles, carrier plans, smart bombs and silo deals all draw from this one rng in
        // this order. Moving a call changes every pick after it.
        Shuffle(siloOrder, rng);
        // Published for clients: the shuffled silo order.
        siloPhaseSlots = siloOrder.ToArray();

        Shuffle(standingMetros, rng);
        // Only the first few shuffled standing metros are targeted this round, capped at how many
        // are standing.
        int want = TargetsForRound(RoundNumber.Value, standingMetros.Count);
        // The round's targets: the first few of the shuffled standing metros.
        List<int> metroPick = standingMetros.GetRange(0, Mathf.Min(want, standingMetros.Count));
        // Slot bags are cleared before carriers are planned, so carrier and silo drops in a round
        // are dealt from the same fresh DealSlot state.
        volleySlotBags.Clear();

        // Carriers may take part of the volley off the silos; whatever they carry beyond that is extra.
        int carried = ServerPlanCarriers(rng, volley, standingMetros, launchSpeed);
        // Carriers must be planned before the silo deal, because the warheads they take off the
        // silos shrink the silo volley.
        volley = Mathf.Max(0, volley - carried);
        if (carrierExtraDrops > 0)
        {
            // Extra carrier drops raise the published volley size, so the count clients see
            // includes them.
            VolleySizeThisRound.Value += carrierExtraDrops;
        }
        ServerPlanSmartBombs(rng, standingMetros);

        List<int> siloBag = new List<int>();
        int[] shotsPerSilo = new int[silos];
        for (int shot = 0; shot < volley; shot++)
        {
            int silo = DealSilo(siloBag, silos, rng);
            // Targets rotate through the picked metros. With a pick of [3, 0, 5], shots 0 to 4 go
            // to 3, 0, 5, 3, 0.
            int metro = metroPick[shot % metroPick.Count];
            int slot = DealSlot(metro, rng);
            if (slot < 0)
            {
                continue; // every building at this metro is already taken; the shot is dropped
            }
            // nth counts only the shots a silo actually kept, so a dropped shot leaves no gap in
            // that silo's launch rhythm.
            int nth = shotsPerSilo[silo]++;
            pendingLaunches.Add(new PendingLaunch
            {
                At = Time.time + SiloPhaseOffset(silo, silos) + LaunchOffsetFor(nth),
                Silo = silo, Metro = metro, Slot = slot, Speed = launchSpeed
            });
        }

        Debug.Log("[MissileCommand] Round " + RoundNumber.Value + " volley: " + pendingLaunches.Count + " warheads from " + silos + " silos at "
            + launchSpeed.ToString("0") + " u/s onto " + metroPick.Count + " of " + standingMetros.Count + " standing metros (" + defenders + " defenders), "
            + Mathf.CeilToInt(pendingLaunches.Count / (float)silos) + " per silo in groups of " + launchesPerSiloBatch + " over "
            + LaunchWindowSeconds(pendingLaunches.Count, silos).ToString("0.0") + "s");
        if (pendingCarriers.Count > 0)
        {
            Debug.Log("[MissileCommand] Round " + RoundNumber.Value + " (x" + ScoreMultiplier + "): " + pendingCarriers.Count + " carrier(s) carry "
                + (carried + carrierExtraDrops) + " warhead(s) — " + carried + " taken from the silos, " + carrierExtraDrops + " extra");
        }
        if (pendingCarriers.Count > 0)
        {
            // Carrier arrivals are spread over the launch window plus carrierArrivalSpreadSeconds
            // (see ServerPlanCarriers), so the round timer gets the same extra time.
            PhaseSecondsRemaining.Value += Mathf.Max(0f, carrierArrivalSpreadSeconds);
        }

        // A hold only makes sense when there are both carriers to wait for and silo launches to
        // delay. The start time is stamped either way, and ReleaseSiloHold reads it.
        siloHoldActive = silosWaitForFirstCarrier && pendingCarriers.Count > 0 && pendingLaunches.Count > 0;
        siloHoldStartedAt = Time.time;
        if (siloHoldActive)
        {
            Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": " + pendingLaunches.Count + " silo launch(es) HELD until a carrier crosses the canyon ("
                + pendingCarriers.Count + " booked)");
        }
    }

    /// <summary>Server: book this round's bombers and satellites. Returns how many warheads the
    /// satellites took off the silo volley.</summary>
    private int ServerPlanCarriers(System.Random rng, int volley, List<int> standing, float roundSpeed)
    {
        pendingCarriers.Clear();
        // Extra drops are counted afresh each round; ServerArmBomberVolleys adds to this total
        // later.
        carrierExtraDrops = 0;

        EscalationStep step = EscalationFor(RoundNumber.Value);
        // A round with no escalation step gets no carriers at all.
        if (step == null || standing.Count == 0)
        {
            return 0;
        }
        int multiplier = ScoreMultiplier;
        int payload = SatellitePayloadFor(RoundNumber.Value);
        // Only this share of the volley may move from the silos onto carriers.
        int carrierDrops = Mathf.FloorToInt(volley * Mathf.Clamp01(carrierMaxShareOfVolley));
        int takenFromSilos = 0;

        // Booking times use half the silo launch window, never less than 2 s.
        float window = Mathf.Max(2f, LaunchWindowSeconds(volley, Mathf.Max(1, SiloCount.Value)) * 0.5f);
        float roundCarrierScale = DifficultyTuningNow.carrierSpeedScale;

        for (int b = 0; b < step.bombers; b++)
        {
            Vector3 from, to;
            PlanCarrierPath(McCarrier.Kind.Bomber, rng, out from, out to);
            bool fast;
            // The ±10% jitter comes from NextDouble mapped to [−1, 1). RollCarrierPace multiplies
            // on top and reports whether the carrier counts as fast.
            float speed = bomberSpeed * roundCarrierScale * (1f + ((float)rng.NextDouble() * 2f - 1f) * 0.1f) * RollCarrierPace(rng, out fast);
            if (fast)
            {
                Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": a FAST bomber — " + speed.ToString("0") + " u/s");
            }
            // Bombers are booked with empty drop lists; spiders and their warhead volley are added
            // later in this method.
            BookCarrier(McCarrier.Kind.Bomber, fast, rng, step.bombers > 1 ? window * 0.5f : 0f, from, to, speed, new List<int>(), new List<int>());
        }

        for (int s = 0; s < step.satellites; s++)
        {
            Vector3 from, to;
            PlanCarrierPath(McCarrier.Kind.Satellite, rng, out from, out to);
            bool fast;
            float speed = bomberSpeed * satelliteSpeedMultiplier * roundCarrierScale * (1f + ((float)rng.NextDouble() * 2f - 1f) * 0.1f) * RollCarrierPace(rng, out fast);
            if (fast)
            {
                Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": a FAST satellite — " + speed.ToString("0") + " u/s");
            }
            List<int> metros = new List<int>();
            List<int> slots = new List<int>();
            for (int d = 0; d < payload; d++)
            {
                // Metros are picked at random and may repeat. A drop whose DealSlot finds no free
                // building is skipped.
                int metro = standing[rng.Next(standing.Count)];
                int slot = DealSlot(metro, rng);
                if (slot >= 0)
                {
                    metros.Add(metro);
                    slots.Add(slot);
                }
            }
            if (metros.Count == 0)
            {
                // A satellite that got no slot is not booked, but its path and speed draws have
                // already used the rng.
                continue;
            }
            // Drops count against the silo share until it runs out; the rest are extra. With a
            // share of 3 and two satellites of 2 drops each, the first takes 2, and the second
            // takes 1 and adds 1 extra.
            int taken = Mathf.Min(metros.Count, carrierDrops - takenFromSilos);
            takenFromSilos += Mathf.Max(0, taken);
            carrierExtraDrops += metros.Count - Mathf.Max(0, taken);
            BookCarrier(McCarrier.Kind.Satellite, fast, rng, window, from, to, speed, metros, slots);
        }

        // Spiders must be assigned before the bomber volleys, which are timed after each bomber's
        // last spider. Spreading the arrivals comes last and replaces the At times set in
        // BookCarrier.
        ServerAssignSpidersToBombers(rng, window);
        ServerArmBomberVolleys(rng, standing, multiplier);
        ServerSpreadCarrierArrivals(rng, LaunchWindowSeconds(volley, Mathf.Max(1, SiloCount.Value)) + Mathf.Max(0f, carrierArrivalSpreadSeconds));
        return takenFromSilos;
    }

    /// <summary>Server: spread the booked carriers' start times over the span, in shuffled order.</summary>
    private void ServerSpreadCarrierArrivals(System.Random rng, float span)
    {
        int count = pendingCarriers.Count;
        if (count == 0)
        {
            return;
        }
        List<int> order = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            order.Add(i);
        }
        // Fisher–Yates shuffle, so the arrival order does not follow booking order.
        for (int i = count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            int tmp = order[i];
            order[i] = order[j];
            order[j] = tmp;
        }
        span = Mathf.Max(2f, span);
        StringBuilder summary = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            CarrierPlan plan = pendingCarriers[order[i]];
            // Each carrier falls in its own slice of the span, from (i + 0.15)/count to (i +
            // 0.85)/count, plus 1 s, so slices never overlap. For example, a span of 20, count 4,
            // i = 1 and a draw of 0.5 give 1 + 20 × 1.5 / 4 = 8.5 s.
            float delay = 1f + span * (i + 0.15f + 0.7f * (float)rng.NextDouble()) / count;
            plan.At = Time.time + delay;
            pendingCarriers[order[i]] = plan;
            summary.Append(plan.Kind).Append(" #").Append(plan.Id).Append(" @").Append(delay.ToString("0")).Append("s  ");
        }
        Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": " + count + " carrier(s) spread over " + span.ToString("0") + "s — " + summary);
    }

    /// <summary>Server: give every bomber that carries spiders a warhead volley after its last spider.</summary>
    private void ServerArmBomberVolleys(System.Random rng, List<int> standing, int mult)
    {
        // For example, a bomberVolleyPerMultiplier of 2 at multiplier 3 gives 6 warheads per
        // bomber. A zero or negative setting disables the volleys.
        int count = Mathf.Max(0, DifficultyTuningNow.bomberVolleyPerMultiplier) * Mathf.Max(1, mult);
        if (count <= 0 || standing.Count == 0)
        {
            return;
        }
        for (int i = 0; i < pendingCarriers.Count; i++)
        {
            CarrierPlan plan = pendingCarriers[i];
            // Only bombers that carry spiders get a volley; their drops are all counted as extra.
            if (plan.Kind == McCarrier.Kind.Bomber && plan.SpiderDelays != null && plan.SpiderDelays.Count != 0
                && ArmBomberVolley(ref plan, rng, standing, count))
            {
                pendingCarriers[i] = plan;
                carrierExtraDrops += plan.DropMetros.Count;
            }
        }
    }

    private bool ArmBomberVolley(ref CarrierPlan plan, System.Random rng, List<int> standing, int count)
    {
        float lastSpider = 0f;
        foreach (float delay in plan.SpiderDelays)
        {
            lastSpider = Mathf.Max(lastSpider, delay);
        }
        // The volley aims to start bomberVolleyAfterSpidersSeconds after the last spider and fire
        // one warhead every 0.5 s, finishing 0.3 s before the bomber leaves the release zone.
        float start = lastSpider + Mathf.Max(0f, bomberVolleyAfterSpidersSeconds);
        float latest = Mathf.Max(0.5f, plan.ReleaseSeconds - 0.3f);
        float spread = 0.5f * Mathf.Max(0, count - 1);
        if (start + spread > latest)
        {
            // When the volley does not fit, it is pulled earlier, but never to within less than
            // 0.5 s of the last spider. For example, last spider 3, gap 1, 4 warheads (spread 1.5)
            // and release 5 give latest 4.7; start becomes max(3.5, 3.2) = 3.5.
            start = Mathf.Max(lastSpider + 0.5f, latest - spread);
        }

        List<int> metros = new List<int>();
        List<int> slots = new List<int>();
        List<float> delays = new List<float>();
        for (int i = 0; i < count; i++)
        {
            int metro = standing[rng.Next(standing.Count)];
            int slot = DealSlot(metro, rng);
            if (slot >= 0)
            {
                metros.Add(metro);
                slots.Add(slot);
                // Spacing uses the count of kept drops, so a skipped slot leaves no gap in the
                // volley.
                delays.Add(start + 0.5f * delays.Count);
            }
        }
        if (metros.Count == 0)
        {
            return false;
        }
        plan.DropMetros = metros;
        plan.DropSlots = slots;
        plan.DropDelays = delays;
        Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": Bomber #" + plan.Id + " armed with a " + metros.Count + "-warhead volley "
            + bomberVolleyAfterSpidersSeconds.ToString("0.0") + "s after its last spider (at " + start.ToString("0.0") + "s of a "
            + plan.ReleaseSeconds.ToString("0.0") + "s crossing)");
        return true;
    }

    private CarrierPlan BookCarrier(McCarrier.Kind kind, bool fast, System.Random rng, float window, Vector3 from, Vector3 to, float speed, List<int> metros, List<int> slots)
    {
        // Crossing covers the whole time over the defender side; drops are scheduled only over the
        // shorter release-zone time.
        float crossing = SecondsOverDefenderSide(from, to, speed);
        float release = SecondsInReleaseZone(from, to, speed);
        string rhythm = "empty";
        CarrierPlan plan = new CarrierPlan
        {
            Id = nextCarrierId++,
            Kind = kind,
            Fast = fast,
            At = Time.time + 1f + (float)rng.NextDouble() * window,
            From = from,
            To = to,
            Speed = speed,
            HitRadius = kind == McCarrier.Kind.Bomber ? bomberHitRadius : satelliteHitRadius,
            DropMetros = metros,
            DropSlots = slots,
            DropDelays = metros.Count > 0 ? PlanDropSchedule(rng, metros.Count, release, out rhythm) : new List<float>(),
            Crossing = crossing,
            ReleaseSeconds = release
        };
        pendingCarriers.Add(plan);
        Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": " + kind + " #" + plan.Id + " booked — " + metros.Count + " drop(s) as a " + rhythm
            + " over " + release.ToString("0.0") + "s, " + speed.ToString("0") + " u/s, alt " + from.y.ToString("0") + ", heading "
            + Vector3.SignedAngle(Vector3.forward, (to - from).normalized, Vector3.up).ToString("0") + "°");
        return plan;
    }

    /// <summary>Server: load each bomber with this round's spiders, drop times sorted.</summary>
    private void ServerAssignSpidersToBombers(System.Random rng, float window)
    {
        // Every bomber gets the full spider count for the round; the count is not split between
        // bombers.
        int spiders = GroundAttackersForRound(RoundNumber.Value);
        if (spiders <= 0)
        {
            return;
        }
        List<int> bombers = new List<int>();
        for (int i = 0; i < pendingCarriers.Count; i++)
        {
            if (pendingCarriers[i].Kind == McCarrier.Kind.Bomber)
            {
                bombers.Add(i);
            }
        }
        if (bombers.Count == 0)
        {
            return;
        }

        foreach (int index in bombers)
        {
            CarrierPlan plan = pendingCarriers[index];
            if (plan.SpiderKinds == null)
            {
                plan.SpiderKinds = new List<McGroundAttacker.Variant>();
                plan.SpiderDelays = new List<float>();
            }
            // Spiders drop within a clamped fraction (5% to 100%) of the bomber's drop window, at
            // uniform random times.
            float dropWindow = SpiderDropWindowSeconds(plan) * Mathf.Clamp(spiderDropWindowFraction, 0.05f, 1f);
            for (int s = 0; s < spiders; s++)
            {
                plan.SpiderKinds.Add(RollGroundVariant(rng, RoundNumber.Value));
                plan.SpiderDelays.Add(dropWindow * (float)rng.NextDouble());
            }
            pendingCarriers[index] = plan;
        }

        foreach (int index in bombers)
        {
            CarrierPlan plan = pendingCarriers[index];
            if (plan.SpiderKinds == null || plan.SpiderKinds.Count == 0)
            {
                continue;
            }
            List<int> order = new List<int>();
            for (int s = 0; s < plan.SpiderDelays.Count; s++)
            {
                order.Add(s);
            }
            // Kinds and delays are reordered together through a sorted index list, so each spider
            // keeps its own variant while drop times become ascending.
            order.Sort((x, y) => plan.SpiderDelays[x].CompareTo(plan.SpiderDelays[y]));
            List<McGroundAttacker.Variant> kinds = new List<McGroundAttacker.Variant>(order.Count);
            List<float> delays = new List<float>(order.Count);
            foreach (int s in order)
            {
                kinds.Add(plan.SpiderKinds[s]);
                delays.Add(plan.SpiderDelays[s]);
            }
            plan.SpiderKinds = kinds;
            plan.SpiderDelays = delays;
            pendingCarriers[index] = plan;
            Debug.Log("[MissileCommand] Round " + RoundNumber.Value + ": Bomber #" + plan.Id + " carries " + kinds.Count + " spider(s) ("
                + string.Join(", ", kinds) + ")");
        }
    }

    private float SecondsOverDefenderSide(Vector3 from, Vector3 to, float speed)
    {
        int inside = 0;
        // Samples 101 evenly spaced points along the path; time over the side is the total flight
        // time times the share of samples inside. For example, 2000 units at 100 u/s = 20 s, with
        // 40 of 101 inside ≈ 7.9 s.
        for (int i = 0; i <= 100; i++)
        {
            if (OnDefenderSide(Vector3.Lerp(from, to, i / 100f)))
            {
                inside++;
            }
        }
        float total = Vector3.Distance(from, to) / Mathf.Max(1f, speed);
        // Speed is floored at 1 and the result at 1 s, so a stalled or grazing carrier still gets
        // a usable window.
        return Mathf.Max(1f, total * inside / 101f);
    }

    /// <summary>How deep past the canyon a carrier may still release: short of the nearest metro.</summary>
    private float CarrierReleaseCutoffDepth()
    {
        float nearest = float.MaxValue;
        int metros = Mathf.Max(1, metroCount);
        for (int m = 0; m < metros; m++)
        {
            // Depth is measured past the canyon toward the defenders; a metro on the far side
            // gives a negative depth.
            nearest = Mathf.Min(nearest, (MetroCenter(m).z - CanyonZ) * DefenderSideSign);
        }
        // For example, the nearest metro 500 units deep with a buffer of 60 gives a cutoff of 400,
        // but never less than CityBuildingMaxFootprint.
        return Mathf.Max(CityBuildingMaxFootprint, nearest - 40f - Mathf.Max(0f, carrierReleaseBufferUnits));
    }

    public bool CarrierIsSpent(McCarrier carrier)
    {
        LiveCarrier live;
        // A carrier that is null or not live counts as not spent.
        if (carrier == null || !liveCarriers.TryGetValue(carrier.Id, out live))
        {
            return false;
        }
        int spiders = live.Plan.SpiderKinds != null ? live.Plan.SpiderKinds.Count : 0;
        // Spent means every warhead drop and every spider has been dispensed.
        return live.NextDrop >= live.Plan.DropMetros.Count && live.NextSpider >= spiders;
    }

    private float SecondsInReleaseZone(Vector3 from, Vector3 to, float speed)
    {
        float cutoff = CarrierReleaseCutoffDepth();
        int inside = 0;
        for (int i = 0; i <= 100; i++)
        {
            Vector3 pos = Vector3.Lerp(from, to, i / 100f);
            // Counts only the samples over the defender side that are also no deeper than the
            // cutoff, so releases stop short of the nearest metro.
            if (OnDefenderSide(pos) && (pos.z - CanyonZ) * DefenderSideSign <= cutoff)
            {
                inside++;
            }
        }
        float total = Vector3.Distance(from, to) / Mathf.Max(1f, speed);
        return Mathf.Max(1f, total * inside / 101f);
    }

    /// <summary>Drop times for a carrier: a random scatter, an even stick, or two clusters.</summary>
    private List<float> PlanDropSchedule(System.Random rng, int drops, float crossing, out string rhythm)
    {
        // Drops are booked over the first 90% of the time in the release zone.
        float span = crossing * 0.9f;
        // The minimum gap is never allowed below 0.05 s.
        float minGap = Mathf.Max(0.05f, carrierDropMinGapSeconds);
        List<float> times = new List<float>(drops);
        int pattern = rng.Next(3);
        rhythm = pattern == 0 ? "scatter" : pattern == 1 ? "stick" : "clusters";
        for (int i = 0; i < drops; i++)
        {
            float t;
            if (pattern == 0)
            {
                t = (float)rng.NextDouble() * span;
            }
            else if (pattern == 1)
            {
                // A stick spaces drops evenly from 0 to span; for example, 5 drops over 9 s fall
                // at 0, 2.25, 4.5, 6.75 and 9. A single drop goes to the middle.
                t = drops == 1 ? span * 0.5f : span * i / (drops - 1f);
            }
            else
            {
                // Clusters put the first drops/2 at 10–30% of the span and the rest at 65–85%, so
                // 5 drops split 2 early and 3 late.
                t = (i >= drops / 2 ? span * 0.65f : span * 0.1f) + (float)rng.NextDouble() * span * 0.2f;
            }
            times.Add(t);
        }
        times.Sort();
        // Forward pass pushes any drop closer than minGap later. Times 0.10 and 0.12 with a 0.05
        // gap become 0.10 and 0.15, which can push the last drop past the span.
        for (int i = 1; i < times.Count; i++)
        {
            if (times[i] < times[i - 1] + minGap)
            {
                times[i] = times[i - 1] + minGap;
            }
        }
        return times;
    }

    /// <summary>A straight crossing through a point near the city row, fanned a little off-axis and
    /// stretched to the edges of the playfield.</summary>
    private void PlanCarrierPath(McCarrier.Kind kind, System.Random rng, out Vector3 from, out Vector3 to)
    {
        Vector2 altitudeRange = kind == McCarrier.Kind.Bomber ? bomberAltitude : satelliteAltitude;
        float altitude = Mathf.Lerp(altitudeRange.x, altitudeRange.y, (float)rng.NextDouble());
        Vector2 field = PlayfieldX;
        float minX = Mathf.Min(field.x, field.y);
        float maxX = Mathf.Max(field.x, field.y);
        // The anchor lies in the middle 60% of the playfield's width and 85–100% of the way from
        // the canyon to the city row.
        float x = Mathf.Lerp(minX, maxX, 0.2f + 0.6f * (float)rng.NextDouble());
        float z = Mathf.Lerp(CanyonZ, CityRowZ, Mathf.Lerp(0.85f, 1f, (float)rng.NextDouble()));
        Vector3 anchor = new Vector3(x, altitude, z);

        float fan = Mathf.Clamp(carrierApproachFanDegrees, 0f, 80f);
        float yaw = ((float)rng.NextDouble() * 2f - 1f) * fan;
        Vector3 forward = new Vector3(0f, 0f, DefenderSideSign);
        Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * forward;
        float depth = Mathf.Abs(anchor.z - CanyonZ);
        // Makes sure the path crosses the canyon inside the playfield: the first retry mirrors the
        // yaw and later ones halve it, for up to six tries. After that the last direction is kept
        // even if the crossing is still outside.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            float along = depth / Mathf.Max(0.05f, Mathf.Abs(dir.z));
            float canyonX = anchor.x - dir.x * along;
            if (canyonX >= minX && canyonX <= maxX)
            {
                break;
            }
            yaw = attempt == 0 ? -yaw : yaw * 0.5f;
            dir = Quaternion.Euler(0f, yaw, 0f) * forward;
        }

        float boundMinX = Mathf.Min(field.x, field.y) - 260f;
        float boundMaxX = Mathf.Max(field.x, field.y) + 260f;
        float boundMinZ = -1554f;
        float boundMaxZ = 1260f;
        // The path is stretched both ways from the anchor to a box 260 units beyond the playfield
        // sides and between fixed z limits; altitude stays constant.
        float ahead = RayExitDistance(anchor, dir, boundMinX, boundMaxX, boundMinZ, boundMaxZ);
        float behind = RayExitDistance(anchor, -dir, boundMinX, boundMaxX, boundMinZ, boundMaxZ);
        from = anchor - dir * behind;
        to = anchor + dir * ahead;
    }

    private static float RayExitDistance(Vector3 p, Vector3 dir, float minX, float maxX, float minZ, float maxZ)
    {
        // Takes the nearer of the x and z boundary hits. An axis with a near-zero direction
        // component is ignored, and the result is at least 50 units.
        float distance = float.MaxValue;
        if (Mathf.Abs(dir.x) > 0.0001f)
        {
            distance = Mathf.Min(distance, ((dir.x > 0f ? maxX : minX) - p.x) / dir.x);
        }
        if (Mathf.Abs(dir.z) > 0.0001f)
        {
            distance = Mathf.Min(distance, ((dir.z > 0f ? maxZ : minZ) - p.z) / dir.z);
        }
        return Mathf.Max(50f, distance);
    }

    private bool OnDefenderSide(Vector3 pos)
    {
        // A point counts only if it is past the canyon in the defenders' direction and within the
        // playfield's x range.
        if ((pos.z - CanyonZ) * DefenderSideSign <= 0f)
        {
            return false;
        }
        Vector2 field = PlayfieldX;
        return pos.x >= Mathf.Min(field.x, field.y) && pos.x <= Mathf.Max(field.x, field.y);
    }
}
