using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Missile Command round director. This part covers carriers (bombers and satellites) that drop
/// munitions and spiders, smart bombs, and the silo launch clock. The server owns
/// the game state; clients build what the RPCs describe.
/// </summary>
public partial class MissileCommandDirector : NetworkBehaviour
{
    /// <summary>
    /// Spawns carriers whose time has come, retires those that have flown through, and
    /// releases their drops and spiders once they are over the defender side.
    /// </summary>
    private void ServerUpdateCarriers()
    {
        // Walking backwards lets RemoveAt(i) take out a due plan without skipping the next one.
        // Plans not yet due stay queued for a later frame.
        for (int i = pendingCarriers.Count - 1; i >= 0; i--)
        {
            if (Time.time < pendingCarriers[i].At)
            {
                continue;
            }

            CarrierPlan plan = pendingCarriers[i];
            pendingCarriers.RemoveAt(i);
            ServerSpawnCarrier(plan);
        }

        if (liveCarriers.Count == 0)
        {
            return;
        }

        // Worked out once per update and shared by every live carrier below.
        var cutoffDepth = CarrierReleaseCutoffDepth();

        // Snapshot the ids, as everywhere else in this file: we remove as we walk.
        List<int> ids = new List<int>(liveCarriers.Keys);
        foreach (var id in ids)
        {
            LiveCarrier live = liveCarriers[id];
            // A carrier destroyed outside this method leaves a null entry behind. It is dropped
            // from the map here without any RPC to clients.
            if (live.Carrier == null)
            {
                liveCarriers.Remove(id);
                continue;
            }

            // Retiring with shotDown false gives no burst and no points. Any munitions still
            // aboard never fall.
            if (live.Carrier.Finished)
            {
                Debug.Log($"[MissileCommand] {live.Plan.Kind} #{id} left the field with " +
                          $"{live.Plan.DropMetros.Count - live.NextDrop} drop(s) unreleased");
                ServerRetireCarrier(id, live.Carrier.transform.position, false);
                continue;
            }

            var spiderCount = live.Plan.SpiderKinds != null ? live.Plan.SpiderKinds.Count : 0;

            var onDefenderSide = OnDefenderSide(live.Carrier.transform.position);
            // Any carrier on the defender side ends the silo hold, even one with nothing left to
            // drop.
            if (onDefenderSide && siloHoldActive)
            {
                ReleaseSiloHold(
                    $"{live.Plan.Kind} #{live.Plan.Id} crossed the canyon");
            }

            // A carrier that has released everything keeps flying until Finished. It only needed
            // the hold check above.
            if (live.NextDrop >= live.Plan.DropMetros.Count && live.NextSpider >= spiderCount)
            {
                continue;
            }

            // Past the release cutoff, every remaining drop goes at once — only for a carrier
            // that has already entered the defender side.
            if (live.EnteredAt >= 0f &&
                ((live.Carrier.transform.position.z - CanyonZ) * DefenderSideSign) > cutoffDepth)
            {
                // EnteredAt is stamped further down, so this flush can only run from the frame
                // after the carrier first enters. Only munitions are flushed; spiders still wait
                // on their own delays below.
                while (live.NextDrop < live.Plan.DropMetros.Count)
                {
                    ServerDropFromCarrier(live);
                }

                // With spiders still aboard, fall through so they keep their normal delays.
                if (live.NextSpider >= spiderCount)
                {
                    continue;
                }
            }

            if (!onDefenderSide)
            {
                continue;
            }

            // A negative EnteredAt means the carrier has not entered yet. It is stamped once, on
            // the first frame on the defender side, and every drop and spider delay is measured
            // from it.
            if (live.EnteredAt < 0f)
            {
                live.EnteredAt = Time.time;
            }

            // Several drops can be due in the same frame — release them back to back, in plan order.
            while (live.NextDrop < live.Plan.DropMetros.Count &&
                   Time.time - live.EnteredAt >= live.Plan.DropDelays[live.NextDrop])
            {
                // DropDelays must have an entry for every DropMetros index. The loop stops at the
                // first drop that is not yet due, so a later, shorter delay waits behind it.
                ServerDropFromCarrier(live);
            }

            // Spiders leave on their own delays, the same way.
            var spiderNow = live.Plan.SpiderKinds != null ? live.Plan.SpiderKinds.Count : 0;
            // SpiderDelays is indexed like SpiderKinds and must be at least as long.
            while (live.NextSpider < spiderNow &&
                   Time.time - live.EnteredAt >= live.Plan.SpiderDelays[live.NextSpider])
            {
                ServerDropSpiderFromCarrier(live);
            }
        }
    }

    /// <summary>
    /// Releases the next queued spider from a carrier. The drop point follows the carrier's own
    /// position and the spider takes the carrier's velocity.
    /// </summary>
    private void ServerDropSpiderFromCarrier(LiveCarrier live)
    {
        var kind = live.Plan.SpiderKinds[live.NextSpider];
        // The index moves on before the target check, so a spider that finds no target is used up
        // rather than retried.
        live.NextSpider++;

        var inheritVelocity = live.Carrier.Velocity;
        // At under 0.1 u/s (sqrMagnitude 0.01) the direction is too unsteady to normalise, so the
        // carrier's facing is used instead.
        var run = inheritVelocity.sqrMagnitude > 0.01f
            ? inheritVelocity.normalized
            : live.Carrier.transform.forward;

        // A random sideways offset, so spiders dropped together don't stack on one spawn point.
        var lateral = Vector3.Cross(Vector3.up, run).normalized;
        // If run were vertical, the cross product would be zero and the offset would vanish,
        // leaving the spider on the carrier's own point. The spread is uniform in
        // ±spiderDropLateralSpread.
        var origin = live.Carrier.transform.position +
                     lateral * Random.Range(-spiderDropLateralSpread, spiderDropLateralSpread);

        var target = DealSpiderTarget();
        if (target == null)
        {
            return;
        }

        // The id is taken only once a target exists. If the local spawn then fails, that id stays
        // unused.
        var id = nextGroundId++;
        var spawned = SpawnGroundAttackerLocally(id, kind, origin, inheritVelocity, target.ObjectId, true);
        if (spawned == null)
        {
            return;
        }

        liveGround[id] = spawned;
        // Clients are told only after the server copy exists.
        SpawnGroundAttackerObserversRpc(id, (int)kind, origin, inheritVelocity, target.ObjectId);
        Debug.Log($"[MissileCommand] {kind} #{id} dropped by Bomber #{live.Plan.Id} at {origin:0}, hunting {target.PlayerName.Value}");
    }

    private void ServerSpawnCarrier(CarrierPlan plan)
    {
        var carrier = SpawnCarrierLocally(plan.Id, plan.Kind, plan.Fast, plan.From, plan.To, plan.Speed, plan.HitRadius, true);
        if (carrier == null)
        {
            return;
        }

        liveCarriers[plan.Id] = new LiveCarrier { Carrier = carrier, Plan = plan, NextDrop = 0 };
        SpawnCarrierObserversRpc(plan.Id, (int)plan.Kind, plan.Fast, plan.From, plan.To, plan.Speed, plan.HitRadius);
    }

    /// <summary>
    /// Drops the next queued munition from a carrier, from the carrier onto its metro.
    /// If the recorded slot is already down, re-deals one that still stands.
    /// </summary>
    private void ServerDropFromCarrier(LiveCarrier live)
    {
        var dropMetro = live.Plan.DropMetros[live.NextDrop];
        var recordedSlot = live.Plan.DropSlots[live.NextDrop];
        // NextDrop moves on before the alive check, so a drop that finds no standing target is
        // lost rather than retried. This keeps the release loops in ServerUpdateCarriers finite.
        live.NextDrop++;

        int slot;
        if (SlotIsAlive(dropMetro, recordedSlot))
        {
            slot = recordedSlot;
        }
        else
        {
            // Knocked down in transit: re-deal a standing target.
            var redeal = new System.Random(BoardSeed.Value + nextIncomingId * 7717);
            dropMetro = PickLiveMetro(redeal);
            if (dropMetro < 0)
            {
                // No metro is left standing, so this drop is simply skipped.
                return;
            }

            slot = DealSlot(dropMetro, redeal);
            if (slot < 0)
            {
                return;
            }
        }

        var id = nextIncomingId++;
        var from = live.Carrier.transform.position;
        var to = BuildingPosition(dropMetro, slot);

        // The round's base incoming speed, scaled for carrier drops.
        var speed = SpeedForRound(RoundNumber.Value) * carrierDropSpeedMultiplier;
        var source = SourceFor(live.Plan.Kind, live.Plan.Fast);
        var dropped = SpawnIncomingLocally(id, from, to, speed, carrierDropArcHeight, 0f, source, true);
        if (dropped != null)
        {
            liveIncoming[id] = dropped;
        }

        SpawnIncomingObserversRpc(id, from, to, speed, carrierDropArcHeight, 0f, source);
    }

    /// <summary>A carrier is on the field.</summary>
    public bool AnyCarrierLive { get { return liveCarriers.Count > 0; } }

    /// <summary>
    /// A player's shot hit a carrier. Carrier dies: remaining drops cancelled, points awarded, big burst.
    /// Post-resolution hits land on retired ids and are ignored whole.
    /// </summary>
    public void ServerRegisterCarrierHit(int carrierId, Vector3 at, PlayerController by)
    {
        if (!IsServerInitialized || !IsActiveMode)
        {
            return;
        }

        // A second hit on the same carrier in one frame finds the id already gone, so points are
        // never awarded twice.
        if (!liveCarriers.TryGetValue(carrierId, out LiveCarrier shot))
        {
            return;
        }

        // For example, a satellite worth 500 with a ScoreMultiplier of 2 scores 1000.
        var points = (shot.Plan.Kind == McCarrier.Kind.Satellite ? pointsPerSatelliteKill : pointsPerBomberKill)
                     * ScoreMultiplier;
        // A hit with no shooter still retires the carrier; it just credits nobody.
        if (by != null)
        {
            by.McIntercepts.Value += 1;
            by.McScore.Value += points;
        }

        Debug.Log($"[MissileCommand] {shot.Plan.Kind} #{carrierId} SHOT DOWN at {at:0} by " +
                  $"{(by != null ? by.PlayerName.Value : "nobody")} (+{points}), " +
                  $"{shot.Plan.DropMetros.Count - shot.NextDrop} drop(s) cancelled");

        ServerRetireCarrier(carrierId, at, true, by);
    }

    /// <summary>
    /// Retires the server copy and tells clients to retire theirs. shotDown adds a burst;
    /// retirement otherwise just means "left the board / round over".
    /// </summary>
    private void ServerRetireCarrier(int carrierId, Vector3 at, bool shotDown, PlayerController shooter = null)
    {
        // The RPC below goes out even when the id is unknown here, so clients still drop their
        // copy.
        if (liveCarriers.TryGetValue(carrierId, out LiveCarrier live))
        {
            liveCarriers.Remove(carrierId);
            if (live.Carrier != null)
            {
                Destroy(live.Carrier.gameObject);
            }
        }

        RetireCarrierObserversRpc(carrierId, at, shotDown);

        if (!shotDown)
        {
            return;
        }

        // A listen server (or batch run) is its own observer — the RPC skips the server.
        if (IsClientInitialized)
        {
            // The retired carrier's kind picks its destruction FX.
            SpawnCarrierKillBurst(at,
                                  live != null ? live.Plan.Kind : McCarrier.Kind.Bomber,
                                  live != null && live.Plan.Fast);
        }

        // Credited blast around the kill.
        InterceptorBurst.Spawn(at, carrierKillBlastRadius, shooter,
                               null, true, false, 0f, false);
    }

    /// <summary>Round reconcile: no carrier outlives the round that spawned it.</summary>
    private void ServerClearCarriers()
    {
        // Pending plans are cleared first, so nothing can spawn after this. No retire RPC is sent
        // from here.
        pendingCarriers.Clear();
        if (liveCarriers.Count == 0)
        {
            return;
        }

        List<int> ids = new List<int>(liveCarriers.Keys);
        foreach (var id in ids)
        {
            if (liveCarriers[id].Carrier != null)
            {
                Destroy(liveCarriers[id].Carrier.gameObject);
            }

            liveCarriers.Remove(id);
        }
    }

    private AudioClip SmartBombLoopClip
    {
        get
        {
            if (smartBombLoopSfx != null)
            {
                return smartBombLoopSfx;
            }

            // The flag makes the load happen at most once, so a missing resource logs one warning
            // and is not looked up every frame.
            if (!smartBombLoopLoaded)
            {
                smartBombLoopLoaded = true;
                smartBombLoopFallback = Resources.Load<AudioClip>("Audio/McSmartBomb");
                if (smartBombLoopFallback == null)
                {
                    Debug.LogWarning("[MissileCommand] Smart bomb warble missing: Resources/Audio/McSmartBomb");
                }
            }

            return smartBombLoopFallback;
        }
    }

    /// <summary>
    /// Books this round's smart bombs: release times spread over the launch window (the same
    /// one the normal volley bookings use) and targets dealt when the plan is written.
    /// </summary>
    private void ServerPlanSmartBombs(System.Random rng, List<int> standing)
    {
        pendingSmartBombs.Clear();
        int count = SmartBombsForRound(RoundNumber.Value);
        if (count <= 0 || standing.Count == 0)
        {
            return;
        }

        float span = LaunchWindowSeconds(VolleyFor(RoundNumber.Value, DefenderCount()),
                                         Mathf.Max(1, SiloCount.Value)) + Mathf.Max(0f, carrierArrivalSpreadSeconds);
        // For example, a 20 s window plus 10 s spread gives a span of 30. Three bombs are then 10
        // s apart, while ten bombs clamp to 4 s, so the releases run past the span.
        float spacing = Mathf.Max(4f, span / count);

        float latestRelease = 0f;
        for (int i = 0; i < count; i++)
        {
            // The same metro can be drawn more than once. A failed slot deal skips that bomb
            // without using an id, so fewer than count may be booked.
            var metro = standing[rng.Next(standing.Count)];
            var slot = DealSlot(metro, rng);
            if (slot < 0)
            {
                continue;
            }

            var target = BuildingPosition(metro, slot);
            var origin = PlanSmartBombOrigin(rng);

            // ±10% speed per bomb.
            float speed = smartBombSpeed * SmartBombSpeedBoost * DifficultyTuningNow.carrierSpeedScale *
                          (1f + ((float)rng.NextDouble() * 2f - 1f) * 0.1f);
            // Bomb i goes at 3 s + spacing·i, plus up to 0.8·spacing of jitter. With a spacing of
            // 10, bomb 2 lands in [23, 31). The jitter stays under one spacing, so release order
            // follows i.
            float release = 3f + (spacing * i) + (float)rng.NextDouble() * spacing * 0.8f;
            var plan = new SmartBombPlan
            {
                Id = nextSmartBombId++,
                At = Time.time + release,
                From = origin,
                To = target,
                Metro = metro,
                Slot = slot,
                Speed = speed
            };
            pendingSmartBombs.Add(plan);

            // The round stays open until the last bomb can have landed.
            float oneWay = Vector3.Distance(origin, target) / Mathf.Max(1f, speed);
            // release is relative to now. The one-way time scaled by 1.5 plus 12 s gives the slack
            // for a bomb that dodges on its way in.
            latestRelease = Mathf.Max(latestRelease, release + oneWay * 1.5f + 12f);

            Debug.Log($"[MissileCommand] Round {RoundNumber.Value}: SMART BOMB #{plan.Id} booked in " +
                      $"{release:0}s — metro {plan.Metro} slot {plan.Slot}, {speed:0} u/s, alt {origin.y:0}, " +
                      $"{oneWay * speed:0}u out ({oneWay:0}s straight)");
        }

        // This only ever extends the phase and never shortens it.
        if (pendingSmartBombs.Count > 0 && PhaseSecondsRemaining.Value < latestRelease)
        {
            PhaseSecondsRemaining.Value = latestRelease;
        }
    }

    /// <summary>
    /// Where a smart bomb starts: inside the middle of the board's width, over the near part
    /// of the far side of the canyon, at a height read fresh for every bomb from the
    /// <see cref="smartBombAltitude"/> range.
    /// </summary>
    private Vector3 PlanSmartBombOrigin(System.Random rng)
    {
        var x = PlayfieldX;
        var lo = Mathf.Min(x.x, x.y);
        var hi = Mathf.Max(x.x, x.y);
        // Takes 15%–85% of the width. PlayfieldX may hold its ends in either order.
        var sx = Mathf.Lerp(lo, hi, 0.15f + (0.7f * (float)rng.NextDouble()));

        var farZ = DefendersOnLowZ.Value ? 1000f : -1294f;
        // Takes 15%–45% of the way from the canyon toward the far edge, on the side picked by
        // DefendersOnLowZ.
        var sz = Mathf.Lerp(CanyonZ, farZ, 0.15f + (0.3f * (float)rng.NextDouble()));
        // The Max covers an inverted range: if y is below x, every bomb starts at height x.
        var sy = Mathf.Lerp(smartBombAltitude.x,
                            Mathf.Max(smartBombAltitude.x, smartBombAltitude.y),
                            (float)rng.NextDouble());
        return new Vector3(sx, sy, sz);
    }

    /// <summary>
    /// Launches due bombs and, at <see cref="smartBombSnapshotHz"/>, sends each live bomb's
    /// position and velocity to the clients.
    /// </summary>
    private void ServerUpdateSmartBombs()
    {
        for (int i = pendingSmartBombs.Count - 1; i >= 0; i--)
        {
            if (Time.time < pendingSmartBombs[i].At)
            {
                continue;
            }

            var plan = pendingSmartBombs[i];
            pendingSmartBombs.RemoveAt(i);
            ServerSpawnSmartBomb(plan);
        }

        if (liveSmartBombs.Count == 0)
        {
            return;
        }

        // Launches are checked every frame; only the position snapshots are throttled.
        if (Time.time < nextSmartBombSnapshotAt)
        {
            return;
        }

        // Clamping the rate to at least 1 keeps the interval at 1 s or less. For example, 10 Hz
        // gives 0.1 s.
        nextSmartBombSnapshotAt = Time.time + 1f / Mathf.Max(1f, smartBombSnapshotHz);

        // Snapshot the ids first: destroyed bombs are removed as we walk.
        List<int> ids = new List<int>(liveSmartBombs.Keys);
        foreach (var id in ids)
        {
            var live = liveSmartBombs[id];
            // A bomb destroyed elsewhere compares equal to null under Unity's rules and is dropped
            // without an RPC.
            if (live == null)
            {
                liveSmartBombs.Remove(id);
                continue;
            }

            SmartBombMoveObserversRpc(id, live.transform.position, live.Velocity);
        }
    }

    private void ServerSpawnSmartBomb(SmartBombPlan plan)
    {
        var bomb = SpawnSmartBombLocally(plan.Id, plan.From, plan.To, plan.Metro, plan.Slot, plan.Speed, true);
        if (bomb == null)
        {
            return;
        }

        liveSmartBombs[plan.Id] = bomb;
        SpawnSmartBombObserversRpc(plan.Id, plan.From, plan.To, plan.Metro, plan.Slot, plan.Speed);
        Debug.Log($"[MissileCommand] SMART BOMB #{plan.Id} inbound from {plan.From:0} to metro {plan.Metro}");
    }

    /// <summary>
    /// A shot hit a smart bomb. Post-resolution hits land on retired ids and are ignored
    /// whole. The kill credits its shooter and retires the bomb.
    /// </summary>
    public void ServerRegisterSmartBombHit(int bombId, Vector3 at, PlayerController by)
    {
        if (!IsServerInitialized || !IsActiveMode)
        {
            return;
        }

        // A late or duplicate hit finds no entry, so no double credit.
        if (!liveSmartBombs.ContainsKey(bombId))
        {
            return;
        }

        var points = pointsPerSmartBombKill * ScoreMultiplier;
        if (by != null)
        {
            by.McIntercepts.Value += 1;
            by.McScore.Value += points;
        }

        Debug.Log($"[MissileCommand] SMART BOMB #{bombId} DESTROYED at {at:0} by " +
                  $"{(by != null ? by.PlayerName.Value : "nobody")} (+{points})");

        ServerRetireSmartBomb(bombId, at, true, false);
    }

    /// <summary>
    /// A smart bomb reached its target: a blast that levels the buildings around it and
    /// kills defenders nearby.
    /// </summary>
    public void ServerSmartBombImpact(int bombId, Vector3 at)
    {
        if (!IsServerInitialized || !IsActiveMode)
        {
            return;
        }

        // An impact from a bomb already shot down in the same frame is ignored.
        if (!liveSmartBombs.ContainsKey(bombId))
        {
            return;
        }

        var levelled = ServerApplyBlast(at, smartBombBlastRadius);
        ServerKillDefendersNear(at);

        Debug.Log($"[MissileCommand] SMART BOMB #{bombId} got through at {at:0} — " +
                  $"{levelled} building(s) levelled, {MetrosStanding()} metros left");

        // hitBuilding is true only if at least one building fell; it picks the burst clients show.
        ServerRetireSmartBomb(bombId, at, false, levelled > 0);
    }

    private void ServerRetireSmartBomb(int bombId, Vector3 at, bool shotDown, bool hitBuilding)
    {
        if (liveSmartBombs.TryGetValue(bombId, out McSmartBomb live))
        {
            liveSmartBombs.Remove(bombId);
            if (live != null)
            {
                Destroy(live.gameObject);
            }
        }

        RetireSmartBombObserversRpc(bombId, at, shotDown, hitBuilding);

        // A listen server (or batch run) is its own observer — the RPC skips the server.
        if (IsClientInitialized)
        {
            SpawnSmartBombEnd(at, shotDown, hitBuilding);
        }
    }

    /// <summary>Round reconcile: no bomb outlives the round that booked it.</summary>
    private void ServerClearSmartBombs()
    {
        pendingSmartBombs.Clear();
        if (liveSmartBombs.Count == 0)
        {
            return;
        }

        List<int> ids = new List<int>(liveSmartBombs.Keys);
        foreach (var id in ids)
        {
            if (liveSmartBombs[id] != null)
            {
                Destroy(liveSmartBombs[id].gameObject);
            }

            liveSmartBombs.Remove(id);
        }
    }

    /// <summary>
    /// Host testing: call one in half a second from now.
    /// </summary>
    public void ServerDebugSmartBomb()
    {
        if (!IsServerInitialized || !IsActiveMode)
        {
            return;
        }

        if (PhaseNow != Phase.Incoming)
        {
            Debug.Log("[MissileCommand] J pressed outside the Incoming phase — smart bombs only fly while a round is on.");
            return;
        }

        // next smart bomb id is part of the seed, so repeated calls in one round deal different
        // targets.
        var rng = new System.Random(BoardSeed.Value * 71 + RoundNumber.Value * 1301 + nextSmartBombId * 13);
        var metro = PickLiveMetro(rng);
        if (metro < 0)
        {
            return;
        }

        var slot = DealSlot(metro, rng);
        if (slot < 0)
        {
            return;
        }

        var plan = new SmartBombPlan
        {
            Id = nextSmartBombId++,
            At = Time.time + 0.5f,
            From = PlanSmartBombOrigin(rng), // its own range: see PlanSmartBombOrigin
            To = BuildingPosition(metro, slot),
            Metro = metro,
            Slot = slot,
            Speed = smartBombSpeed * SmartBombSpeedBoost * DifficultyTuningNow.carrierSpeedScale
        };
        pendingSmartBombs.Add(plan);

        // Same bound as ServerPlanSmartBombs: the round stays open until the bomb can have landed.
        var oneWay = Vector3.Distance(plan.From, plan.To) / Mathf.Max(1f, plan.Speed);
        // This extends the phase and never shortens it. Unlike the planned bombs there is no
        // release time to add, beyond the half second.
        PhaseSecondsRemaining.Value = Mathf.Max(PhaseSecondsRemaining.Value,
            oneWay * 1.5f + 12f);
        Debug.Log($"[MissileCommand] J: SMART BOMB #{plan.Id} called in — metro {metro} slot {slot}, {oneWay:0}s straight");
    }

    [ObserversRpc(ExcludeServer = true)]
    private void SpawnSmartBombObserversRpc(int id, Vector3 from, Vector3 to, int metro, int slot, float speed)
    {
        SpawnSmartBombLocally(id, from, to, metro, slot, speed, false);
    }

    private McSmartBomb SpawnSmartBombLocally(int id, Vector3 from, Vector3 to, int metro, int slot, float speed, bool isServerCopy)
    {
        // Server and clients both build bombs here; isServerCopy tells the bomb which role it has.
        var bomb = new GameObject("McSmartBomb_" + id).AddComponent<McSmartBomb>();
        bomb.AvoidMargin = smartBombAvoidMargin;
        bomb.AvoidStrength = smartBombAvoidStrength;
        bomb.MinForward = smartBombMinForward;
        bomb.TurnRateDegrees = smartBombTurnRateDegrees;
        // Shot awareness and dodging come from this director's tuning, set per bomb.
        bomb.ShotAwarenessSeconds = smartBombShotAwarenessSeconds * SmartBombAwarenessBoost;
        bomb.JinkUnitsPerSecond = smartBombJinkUnitsPerSecond;
        bomb.JinkHz = smartBombJinkHz;
        bomb.DodgeSpeedMultiplier = smartBombDodgeSpeedMultiplier * SmartBombDodgeBoost;
        bomb.Launch(id, from, to, metro, slot, speed, smartBombHitRadius, isServerCopy);

        // Batch mode gets no visuals or audio.
        if (!Application.isBatchMode)
        {
            bomb.BuildVisual(smartBombVisualSize);
            bomb.AttachLoop(SmartBombLoopClip, smartBombLoopVolume, smartBombLoopMaxDistance);
            // Plus a 2D warble, so every player hears it coming.
            PlayClip2D(SmartBombLoopClip, 0.5f);
        }

        return bomb;
    }

    /// <summary>
    /// End-of-life cosmetics for a smart bomb: a bomb that got through gets the impact
    /// burst; a shot-down bomb gets its kill VFX and sound.
    /// </summary>
    private void SpawnSmartBombEnd(Vector3 at, bool shotDown, bool hitBuilding)
    {
        if (Application.isBatchMode)
        {
            return;
        }

        if (!shotDown)
        {
            SpawnBurst(at, false, hitBuilding);
            return;
        }

        var deathFx = smartBombKillVfxPrefab != null ? smartBombKillVfxPrefab : interceptVfxPrefab;
        if (deathFx != null)
        {
            var fx = Instantiate(deathFx, at, Quaternion.identity);
            // The fallback prefab gets a fixed 2.5× scale, not smartBombKillVfxScale.
            fx.transform.localScale *= smartBombKillVfxPrefab != null ? smartBombKillVfxScale : 2.5f;
            Destroy(fx, 5f);
        }

        PlayClipAt(impactSfx, at, 0.9f);
    }

    private McCarrier SpawnCarrierLocally(int id, McCarrier.Kind kind, bool fast, Vector3 from, Vector3 to, float speed, float hitRadius, bool isServerCopy)
    {
        var isBomber = kind == McCarrier.Kind.Bomber;
        var prefab = isBomber ? bomberPrefab : satellitePrefab;

        GameObject go;
        if (prefab != null)
        {
            go = Instantiate(prefab, from, Quaternion.identity);
            // Our own uniform multiplier on top of the prefab's own scale.
            go.transform.localScale = prefab.transform.localScale *
                                      (isBomber ? bomberModelScale : satelliteModelScale);
        }
        else
        {
            // Collider-free primitives; placeholders until real models stand in per kind.
            go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.transform.localScale = isBomber ? new Vector3(40f, 4f, 16f) : new Vector3(12f, 6f, 12f);
            // The cube's default collider is removed so the primitive keeps no collider of its
            // own.
            Destroy(go.GetComponent<Collider>());

            if (isBomber)
            {
                Tint(go, new Color(0.5f, 0.5f, 0.28f));
            }
            else
            {
                Tint(go, new Color(0.8f, 0.8f, 0.9f));
            }
        }

        go.name = (isBomber ? "McBomber_" : "McSatellite_") + id;
        // A prefab may already carry McCarrier; it is added only when it is missing.
        var carrier = go.GetComponent<McCarrier>();
        if (carrier == null)
        {
            carrier = go.AddComponent<McCarrier>();
        }

        carrier.Launch(id, kind, from, to, speed, hitRadius, isServerCopy);
        // Set after Launch, so Launch never sees it.
        carrier.Fast = fast;

        // Per-kind yaw offset, so each model faces the way it flies.
        go.transform.rotation *= Quaternion.Euler(0f, isBomber ? bomberYawOffset : satelliteYawOffset, 0f);

        if (!Application.isBatchMode)
        {
            if (isBomber)
            {
                carrier.AttachLoop(bomberLoopSfx, carrierLoopVolume, carrierLoopMaxDistance);
                AttachBomberFlares(go);
            }
            else
            {
                carrier.AttachRepeating(satelliteLoopSfx, carrierLoopVolume, carrierLoopMaxDistance,
                                        satelliteBeepIntervalSeconds);
                // Satellites carry a flashing beacon in time with their beep.
                var beacon = go.AddComponent<McCarrierBeacon>();
                beacon.Setup(satelliteBeaconColor, satelliteBeaconFlashSize, satelliteBeaconGlowSize,
                             satelliteBeaconFlashSeconds, satelliteBeaconGlowAlpha,
                             satelliteBeepIntervalSeconds, satelliteEmissionStrength);
            }

            PlayClip2D(isBomber ? bomberEnterSfx : satelliteEnterSfx, 0.9f);
        }

        return carrier;
    }

    /// <summary>
    /// Engine flares at the bomber's engine offsets: the flare prefab without its smoke,
    /// lights and colliders, with its world-space trails thinned by bomberEngineTrailDensity.
    /// </summary>
    private void AttachBomberFlares(GameObject bomber)
    {
        if (!bomberFlareLoaded)
        {
            bomberFlareLoaded = true;
            bomberFlarePrefab = Resources.Load<GameObject>(BomberFlareResource);
            if (bomberFlarePrefab == null)
            {
                Debug.LogWarning("[MissileCommand] Bomber flare prefab missing: Resources/McVfx/McBomberFlare");
            }
        }

        if (bomberFlarePrefab == null || bomberEngineFlareOffsets == null)
        {
            return;
        }

        for (int i = 0; i < bomberEngineFlareOffsets.Length; i++)
        {
            var flare = Instantiate(bomberFlarePrefab, bomber.transform);
            flare.name = "EngineFlare" + i;
            flare.transform.localPosition = bomberEngineFlareOffsets[i];
            // The 180° yaw points each flare backward along the bomber.
            flare.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            flare.transform.localScale = Vector3.one * bomberEngineFlareScale;

            foreach (var ps in flare.GetComponentsInChildren<ParticleSystem>(true))
            {
                // This matches only a particle object named exactly "Smoke".
                if (ps.gameObject.name == "Smoke")
                {
                    Destroy(ps.gameObject);
                    continue;
                }

                var main = ps.main;
                // The flare scales with the bomber it hangs on.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;

                // Thin only the world-space trails.
                if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                {
                    var emission = ps.emission;
                    emission.rateOverTimeMultiplier *= bomberEngineTrailDensity;
                }
            }

            foreach (var light in flare.GetComponentsInChildren<Light>(true))
            {
                Destroy(light.gameObject);
            }

            // No stray triggers on a flying hull.
            foreach (var col in flare.GetComponentsInChildren<Collider>(true))
            {
                Destroy(col);
            }
        }
    }

    /// <summary>Shot-down carrier: a larger VFX burst plus optional sfx. Everyone.</summary>
    private void SpawnCarrierKillBurst(Vector3 at, McCarrier.Kind kind, bool fast)
    {
        var prefab = CarrierKillPrefabFor(kind, fast);
        if (prefab != null)
        {
            var fx = Instantiate(prefab, at, Quaternion.identity);
            // The scale never goes below 0.1, so a zero or negative setting still leaves a visible
            // burst.
            fx.transform.localScale *= Mathf.Max(0.1f, carrierKillVfxScale);

            Destroy(fx, 8f);
        }

        PlayClipAt(impactSfx, at, 1f);
    }

    /// <summary>A non-spatial one-shot: carrier sounds are global, not geometric.</summary>
    private void PlayClip2D(AudioClip clip, float volume)
    {
        if (clip == null || Application.isBatchMode)
        {
            return;
        }

        var go = new GameObject("McSfx2D");
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f;
        src.volume = volume;
        src.Play();
        // The extra 0.1 s lets the clip finish before its object goes.
        Destroy(go, clip.length + 0.1f);
    }

    /// <summary>
    /// Seconds past a silo's window start before its next booked launch: the fixed spacing inside a
    /// batch, then the extra pause (if any) after every full batch. A pure clock — same shot index,
    /// same offset.
    /// </summary>
    private float LaunchOffsetFor(int shotForThisSilo)
    {
        // Batches are never smaller than 1. For example, with 3 per batch, 0.5 s stagger and a 2 s
        // pause, shot 4 is in batch 1 at position 1: 1 × (1 + 2) + 0.5 = 3.5 s.
        int stack = Mathf.Max(1, launchesPerSiloBatch);
        int fullStacks = shotForThisSilo / stack;
        int inStack = shotForThisSilo % stack;

        // Span of one batch = (stack − 1) inner steps; the pause runs after a full batch clears.
        float burstSpan = (stack - 1) * withinSiloLaunchStagger;
        return fullStacks * (burstSpan + Mathf.Max(0f, batchPauseSeconds)) +
               inStack * withinSiloLaunchStagger;
    }

    /// <summary>Length of one silo's repeating burst-then-pause cycle.</summary>
    private float SiloCycleSeconds
    {
        get
        {
            int stack = Mathf.Max(1, launchesPerSiloBatch);
            float burstSpan = (stack - 1) * withinSiloLaunchStagger;
            // With the same numbers, one cycle is 1 + 2 = 3 s.
            return burstSpan + Mathf.Max(0f, batchPauseSeconds);
        }
    }

    /// <summary>
    /// Shifts each silo's start by an even share of the cycle (slot ÷ silos × cycle), scaled by
    /// siloBurstPhaseSpread, so the silos don't all fire their bursts at once. The slot comes
    /// from siloPhaseSlots when it has one for this silo, otherwise it is the silo index.
    /// </summary>
    private float SiloPhaseOffset(int silo, int silos)
    {
        if (silos <= 1)
        {
            return 0f;
        }

        int slotIndex = siloPhaseSlots != null && silo >= 0 && silo < siloPhaseSlots.Length
            ? siloPhaseSlots[silo]
            : silo;

        // For example, with 4 silos, slot 3, a 3 s cycle and a spread of 1, the shift is 0.75 × 3
        // = 2.25 s. Values in siloPhaseSlots are used as they are.
        return slotIndex / (float)silos * SiloCycleSeconds * Mathf.Clamp01(siloBurstPhaseSpread);
    }

    /// <summary>
    /// The largest phase shift any silo gets — used to size the launch window.
    /// </summary>
    private float MaxSiloPhaseOffset(int silos)
    {
        if (silos <= 1)
        {
            return 0f;
        }

        // This equals the shift of slot silos − 1, the highest an index-based slot can be.
        return (silos - 1) / (float)silos * SiloCycleSeconds * Mathf.Clamp01(siloBurstPhaseSpread);
    }

    /// <summary>
    /// Elapsed time past the volley window's start at which the *last* launch of this volley has
    /// fired in the busiest silo, counting the largest phase shift.
    /// </summary>
    private float LaunchWindowSeconds(int volley, int silos)
    {
        if (volley <= 0)
        {
            return 0f;
        }

        // Rounding up gives the busiest silo. For example, a volley of 10 over 4 silos puts 3
        // shots in the busiest one, so its last shot is index 2.
        int busiestSilo = Mathf.CeilToInt((float)volley / Mathf.Max(1, silos));
        int lastShotInBusiestSilo = Mathf.Max(0, busiestSilo - 1);

        return MaxSiloPhaseOffset(silos) + LaunchOffsetFor(lastShotInBusiestSilo);
    }

    /// <summary>
    /// Deals the next silo from a shuffled bag: each silo once before any repeats.
    /// The bag refills and reshuffles when empty.
    /// </summary>
    private static int DealSilo(List<int> bag, int silos, System.Random rng)
    {
        // The bag refills with 0..silos−1, then shuffles, so each silo comes once per pass.
        if (bag.Count == 0)
        {
            for (int i = 0; i < silos; i++)
            {
                bag.Add(i);
            }

            Shuffle(bag, rng);
        }

        // Taking from the end avoids shifting the list on removal.
        var silo = bag[bag.Count - 1];
        bag.RemoveAt(bag.Count - 1);
        return silo;
    }
}
