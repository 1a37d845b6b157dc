/*
 * Tracks ground attackers (spiders) in liveGround on the server and plays their effects on each
 * machine. Server methods change the local state first, then tell observers by RPC. When this
 * instance is also a client, the server methods play the same effect locally, so a host sees it
 * too. Spawning builds the attacker with tuned motion and audio, and records a short arrival
 * notice that merges variant names. A debug call books an extra spider-carrying bomber. A round
 * tally falls back to plain text when no tally UI is set, and OnDestroy tears the local board
 * down.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public partial class MissileCommandDirector : NetworkBehaviour
{
    /// <summary>
    /// Removes and destroys the tracked attacker if there is one, but always sends the retire RPC,
    /// even for an id that is not in liveGround. The local death effect runs only on a
    /// client-initialized instance and only when died is true.
    /// </summary>
    void ServerRetireGroundAttacker(int id, Vector3 at, bool died, bool lasered = false)
    {
        // lasered: the death VFX reads laser-scorched instead of the plain burst.
        if (liveGround.TryGetValue(id, out McGroundAttacker attacker))
        {
            liveGround.Remove(id);
            if (attacker != null) Destroy(attacker.gameObject);
        }
        RetireGroundAttackerObserversRpc(id, at, died, lasered);
        if (IsClientInitialized && died) SpawnGroundDeathLocally(at, lasered);
    }

    /// Blow away standing ground attackers ("blow" = round end plays the
    /// death burst per spider; clean setups just despawn silently).
    void ServerClearGroundAttackers(bool blow = false)
    {
        if (liveGround.Count == 0) return;
        // Keys are copied because ServerRetireGroundAttacker removes entries from liveGround while
        // this loop runs; enumerating the dictionary itself would throw.
        List<int> ids = new List<int>(liveGround.Keys);
        if (blow)
        {
            foreach (int id in ids)
            {
                McGroundAttacker a = liveGround[id];
                // An entry whose object is already gone is retired at the origin with died false,
                // so no death effect plays for it.
                ServerRetireGroundAttacker(
                    id, a != null ? a.transform.position : Vector3.zero, a != null);
            }
            return;
        }
        // The silent path sends one clear RPC at the end instead of a retire RPC per id.
        foreach (int id in ids)
        {
            if (liveGround[id] != null) Destroy(liveGround[id].gameObject);
            liveGround.Remove(id);
        }
        ClearGroundAttackersObserversRpc();
    }

    /// Build a ground attacker and return its component.
    McGroundAttacker SpawnGroundAttackerLocally(
        int id, McGroundAttacker.Variant kind, Vector3 from, Vector3 releaseVelocity,
        int targetObjectId, bool isServerCopy)
    {
        LoadGroundResources();
        GameObject go = new GameObject("McSpider_" + id);
        McGroundAttacker a = go.AddComponent<McGroundAttacker>();
        a.ConfigureFall(groundAttackerFallSpeed);
        // Brute hit radius is scaled by 1.5: a base radius of 2 becomes 3, while other variants
        // keep 2.
        a.Launch(id, kind, from, releaseVelocity, targetObjectId,
            GroundSpeedFor(kind),
            // brutes get a larger hit radius
            groundAttackerHitRadius * (kind == McGroundAttacker.Variant.Brute ? 1.5f : 1f),
            groundAttackerReachRadius, isServerCopy);
        // Weave strength scales with the current difficulty; frequency does not.
        a.ConfigureMotion(groundZigzagStrength * DifficultyTuningNow.spiderWeaveScale,
                          groundZigzagFrequency);
        // The clip arrays are indexed by the variant's integer value, so each array needs an entry
        // for every variant.
        a.AttachChitter(spiderChitterClips[(int)kind], groundAttackerChitterVolume,
            groundAttackerChitterMaxDistance, ChitterPitchFor(kind));
        a.AttachSteps(spiderStepClips[(int)kind], groundAttackerStepVolume,
            groundAttackerStepMaxDistance, StepPitchFor(kind));
        NoteGroundArrival(kind);
        // Shown only in active mode with the UI and a local player present, and at most once per
        // board seed.
        if (IsActiveMode && AnnouncementUI.Instance != null && LocalPlayer() != null &&
            groundAnnouncedSeed != BoardSeed.Value)
        {
            groundAnnouncedSeed = BoardSeed.Value; // once per board, even when it arrives late
            AnnouncementUI.Instance.Show("GROUND ATTACK — RIGHT CLICK: LASER", 3f, false);
        }
        return a;
    }

    void SpawnGroundDeathLocally(Vector3 at, bool lasered)
    {
        // Headless builds skip effects and sound entirely.
        if (Application.isBatchMode) return;
        LoadGroundResources();
        if (lasered && spiderLaserDeathPrefab == null)
            spiderLaserDeathPrefab = Resources.Load<GameObject>(SpiderLaserDeathResource);
        // Fallback order: laser death prefab (loaded lazily above), then the spider death prefab,
        // then the generic impact VFX.
        GameObject prefab = (lasered && spiderLaserDeathPrefab != null)
            ? spiderLaserDeathPrefab
            : (spiderDeathPrefab != null ? spiderDeathPrefab : impactVfxPrefab);
        if (prefab != null)
        {
            GameObject fx = Instantiate(prefab, at, Quaternion.identity);
            fx.transform.localScale *=
                (lasered && spiderLaserDeathPrefab != null) ? groundLaserKillVfxScale : 1.5f;
            Destroy(fx, 5f);
        }
        // PlayClipAt spawns a 3D AudioSource per call; several deaths within a
        // short window would otherwise stack into one harsh burst.
        if (Time.time - lastGroundDeathSfxAt >= groundDeathSfxWindowSeconds)
        {
            // With a 0.2 s window, deaths at 1.0 s and 1.1 s both show VFX, but only the first
            // plays the sound.
            lastGroundDeathSfxAt = Time.time;
            PlayClipAt(impactSfx, at, 0.6f);
        }
    }

    void SpiderStrikeVfx(Vector3 at, bool lethal)
    {
        // The RPC excludes the server, and the local call covers a host, so each machine shows the
        // puff once.
        SpiderStrikeObserversRpc(at, lethal);
        if (IsClientInitialized) SpawnSpiderStrikePuffLocally(at, lethal);
    }

    [ObserversRpc(ExcludeServer = true)]
    void SpiderStrikeObserversRpc(Vector3 at, bool lethal)
    {
        SpawnSpiderStrikePuffLocally(at, lethal);
    }

    void SpawnSpiderStrikePuffLocally(Vector3 at, bool lethal)
    {
        if (Application.isBatchMode) return;
        if (!spiderStrikePuffLoaded)
        {
            // The flag is set before loading, so a missing resource is tried and warned about only
            // once.
            spiderStrikePuffLoaded = true;
            spiderStrikePuffPrefab = Resources.Load<GameObject>(SpiderStrikePuffResource);
            if (spiderStrikePuffPrefab == null) Debug.LogWarning(
                "[MissileCommand] " + SpiderStrikePuffResource + " missing from Resources " +
                "— spider strikes will not puff.");
        }
        if (spiderStrikePuffPrefab == null) return;
        GameObject fx = Instantiate(spiderStrikePuffPrefab,
            at + Vector3.up * 1.5f, Quaternion.identity);
        // The scale is set from the prefab's own scale rather than compounded, and Max keeps it at
        // least 0.1 even if tuning is zero or negative.
        fx.transform.localScale = spiderStrikePuffPrefab.transform.localScale
            * Mathf.Max(0.1f, lethal ? spiderKillPuffScale : spiderStrikePuffScale);
        // Lethal strikes get a darker, slightly reddish tint; non-lethal ones get a pale grey.
        McContrail.Tint(fx, lethal ? new Color(0.30f, 0.26f, 0.26f) : new Color(0.75f, 0.75f, 0.78f));
        Destroy(fx, 4f);
        PlayClipAt(impactSfx, at, lethal ? 0.7f : 0.45f);
    }

    /// The laser's own mark on a spider: the death FX on the spot, gone after 3 s.
    public void PlayGroundLaserImpactLocally(Vector3 at)
    {
        if (Application.isBatchMode) return;
        LoadGroundResources();
        // Uses the plain death prefab, never the laser one, scaled by the scorch factor.
        GameObject prefab = spiderDeathPrefab != null ? spiderDeathPrefab : impactVfxPrefab;
        if (prefab == null) return;
        GameObject fx = Instantiate(prefab, at, Quaternion.identity);
        fx.transform.localScale *= groundLaserScorchVfxScale;
        Destroy(fx, 3f);
    }

    public bool AnyGroundAttackerLive => liveGround.Count > 0;
    /// <summary>
    /// Needs both an unexpired timer and non-empty text.
    /// </summary>
    public bool GroundNoticeActive => Time.time < groundNoticeUntil && !string.IsNullOrEmpty(GroundNotice);

    static string GroundVariantName(McGroundAttacker.Variant kind)
    {
        switch (kind)
        {
            case McGroundAttacker.Variant.Brute: return "SPIDER BRUTE";
            case McGroundAttacker.Variant.Runner: return "SPIDER RUNNER";
            // Any value other than Brute or Runner reads as a crawler.
            default: return "SPIDER CRAWLER";
        }
    }

    void NoteGroundArrival(McGroundAttacker.Variant kind)
    {
        string name = GroundVariantName(kind);
        // With "SPIDER RUNNER" still showing, a brute arrival gives "SPIDER RUNNER + SPIDER
        // BRUTE", and another runner adds nothing. Every arrival restarts the timer, for at least
        // 0.5 s.
        if (!GroundNoticeActive) GroundNotice = name;
        else if (!GroundNotice.Contains(name)) GroundNotice += " + " + name;
        groundNoticeUntil = Time.time + Mathf.Max(0.5f, groundNoticeSeconds);
    }

    /// Debug (server only): call in a bomber carrying spiders now, rotating the
    /// variant and growing the count with each wave called.
    public void ServerDebugGroundWave()
    {
        if (!IsServerInitialized || !IsActiveMode) return;
        if (PhaseNow != Phase.Incoming)
        {
            Debug.Log("[MissileCommand] G pressed outside the Incoming phase" +
                " — ground waves only walk while a round is on.");
            return;
        }
        // The counter rises on each call. Wave 4 gives variant 1 (4 % 3) and one extra spider (4 /
        // 3), so 7 spiders with the default of 6.
        int wave = debugGroundWaves++;
        var kind = (McGroundAttacker.Variant)(wave % 3);
        EscalationStep esc = EscalationFor(RoundNumber.Value);
        if (esc == null && escalationTable != null && escalationTable.Length > 0)
            esc = escalationTable[0];
        int spiders = Mathf.Max(1, (esc != null ? esc.spidersPerBomber : 6) + wave / 3);
        // The seed mixes board, round and wave, so the same call repeats the same path, speed and
        // delays.
        var rng = new System.Random(BoardSeed.Value * 53 + RoundNumber.Value * 1201 + wave * 7);
        PlanCarrierPath(McCarrier.Kind.Bomber, rng, out Vector3 from, out Vector3 to);
        // Speed varies by up to ±10% around the difficulty-scaled bomber speed.
        float speed = bomberSpeed * DifficultyTuningNow.carrierSpeedScale
                      * (1f + ((float)rng.NextDouble() * 2f - 1f) * 0.1f);
        var plan = BookCarrier(McCarrier.Kind.Bomber, false, rng,
            0f, from, to, speed, new List<int>(), new List<int>());
        plan.SpiderKinds = new List<McGroundAttacker.Variant>(spiders);
        plan.SpiderDelays = new List<float>(spiders);
        // The fraction is clamped to [0.05, 1], so drops always fall within a usable slice of the
        // bomber's pass.
        float window = SpiderDropWindowSeconds(plan)
                       * Mathf.Clamp(spiderDropWindowFraction, 0.05f, 1f);
        for (int i = 0; i < spiders; i++)
        {
            plan.SpiderKinds.Add(kind);
            plan.SpiderDelays.Add(window * (float)rng.NextDouble());
        }
        // Delays are sorted ascending, so spiders drop in time order.
        plan.SpiderDelays.Sort();
        // Dress it: the volley-as-cargo a bomber normally draws.
        List<int> open = new List<int>();
        for (int m = 0; m < metroCount; m++)
            if (!MetroIsLevelled(m)) open.Add(m);
        // The volley is the per-multiplier count times ScoreMultiplier; a negative tuning value
        // gives no volley.
        int volley = Mathf.Max(0, DifficultyTuningNow.bomberVolleyPerMultiplier) * ScoreMultiplier;
        if (volley > 0 && open.Count > 0 && ArmBomberVolley(ref plan, rng, open, volley))
        {
            carrierExtraDrops += plan.DropMetros.Count;
            VolleySizeThisRound.Value += plan.DropMetros.Count;
        }
        // The edited plan is written back into the last pendingCarriers entry, which relies on
        // BookCarrier having appended it there.
        pendingCarriers[pendingCarriers.Count - 1] = plan;
        Debug.Log("[MissileCommand] G: debug ground wave " + (wave + 1)
            + " — Bomber #" + plan.Id + " called in with " + spiders + " x " + kind);
    }

    [ObserversRpc(BufferLast = false)]
    void TallyObserversRpc(int round, int metrosStanding, int award, int multiplier)
    {
        if (TallyBoard != null)
        {
            TallyBoard.Begin(round, metrosStanding, award, multiplier);
            return;
        }
        // Fallback (no tally UI wired): one-line results text.
        int pct = multiplier > 1 ? Mathf.RoundToInt((multiplier - 1) * 100f) : 0;
        ShowResults("ROUND " + round + " CLEAR — " + metrosStanding
            + " metro" + (metrosStanding == 1 ? "" : "s")
            + " standing  (+" + award + ", " + multiplier.ToString("0.##") + "x"
            + (pct > 0 ? " \u00b7 +" + pct + "% escape" : "") + ")");
    }

    static void LoadClassicSounds()
    {
        // The flag is static, so the alert clip loads at most once across all directors, even if
        // the resource is missing.
        if (classicSoundsLoaded) return;
        classicSoundsLoaded = true;
        classicAlertClip = Resources.Load<AudioClip>(ClassicAlertResource);
        if (classicAlertClip == null) Debug.LogWarning(
            "[MissileCommand] Classic alert missing: Resources/" + ClassicAlertResource);
    }

    void OnDestroy()
    {
        ClearLocalBoard();
        // Obstacles are unhidden on destroy so the map never stays hidden after this director is
        // gone.
        SetMapObstaclesHidden(false); // never hand back a hidden environment
    }
}
