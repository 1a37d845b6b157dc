/*
 * Flies one networked missile with the server as the authority. Each frame the owner's Update
 * turns mouse and pad movement into a steer vector. A host applies it directly and a remote owner
 * sends it through SubmitSteerInputServerRpc. The server's Update then rotates, updates the
 * warning target and boost, checks missile contacts through the static Active list, sweeps for
 * obstacles, and tests lifetime, bounds and Gauntlet checkpoints before moving. Every ending goes
 * through Explode, which marks the missile dead first, shows effects locally and by RPC, applies
 * the blast, reports to the launching RadarGun and despawns. Initialize must run on the server
 * right after spawning, because lifetime, team filtering and interceptor rules read what it
 * records.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Server-authoritative guided missile. The owner steers it with mouse/pad input, which is
/// relayed to the server; the server turns and moves it, resolves collisions with other
/// missiles and the world, counts down its lifetime, keeps it inside the playfield bounds,
/// and applies the blast to nearby players when it explodes.
/// </summary>
public class Missile : NetworkBehaviour
{
    /// <summary>
    /// Range-based flight time set once in Initialize; Juggernaut mode ignores it and uses its
    /// fixed timers instead.
    /// </summary>
    private float computedLifetime;

    [Header("Timeout Warning")]
    public AudioClip timeoutWarningBeepSfx;
    /// <summary>
    /// Count of timeout beeps already played; UpdateTimeoutBeep schedules the next beep from it and
    /// stops once it reaches the total.
    /// </summary>
    private int timeoutBeepsPlayed;

    public LayerMask playerLayer;
    /// <summary>
    /// Layers whose colliders block the blast on the line between the explosion point and a victim.
    /// </summary>
    public LayerMask blastObstructionMask;
    public AudioClip explosionSfx;
    public GameObject explosionVfx;
    /// <summary>
    /// Layers swept each frame for obstacles and players along the flight path.
    /// </summary>
    public LayerMask collisionMask;

    /// <summary>
    /// Latest steer vector: the owner's raw input, a bot's SetExternalSteerInput value, or zero
    /// once orphaned; the server reads it each frame as an angular rate.
    /// </summary>
    private Vector2 steerInput;
    private RadarGun shooter;
    /// <summary>
    /// Player currently shown the incoming warning, kept so that warning can be cleared when the
    /// choice changes or the missile explodes.
    /// </summary>
    private PlayerController target;
    /// <summary>
    /// Server-side copy of the team; ShooterTeamSync carries the same value to clients for
    /// colouring.
    /// </summary>
    private int shooterTeam;
    /// <summary>
    /// Seconds flown, advanced only on the server.
    /// </summary>
    private float timer;
    /// <summary>
    /// Set once at the top of Explode and never cleared; it stops later explodes, steering RPCs and
    /// interceptor shots.
    /// </summary>
    private bool dead;
    private Vector3 launchPos;
    /// <summary>
    /// Farthest distance ever reached from launchPos rather than the current distance, so the
    /// self-blast stays armed after the missile turns back toward its shooter.
    /// </summary>
    private float maxDistanceFromLaunch;
    private bool orphaned;
    private bool doubleDamage;
    private bool isJuggernautShooter;
    /// <summary>
    /// True only when the launching gun has a PlayerController and no BotController; outside the
    /// special modes this unlocks interceptors.
    /// </summary>
    private bool firedByRealPlayer;
    /// <summary>
    /// Boost button state from the owner's RPC or ServerSetBoost; UpdateBoost honours it only in
    /// ring modes with charge left.
    /// </summary>
    private bool boostRequested;

    [Header("Interceptor Shots (missile-mounted anti-missile gun)")]
    public GameObject interceptorShotPrefab;
    public AudioClip interceptorFireSound;
    /// <summary>
    /// Time.time after which the next interceptor may fire; starting at zero lets the first shot go
    /// immediately.
    /// </summary>
    private float nextInterceptorReadyAt;

    private bool botMissileHunter;
    private bool teamColourHooked;
    private BoostPlume boostPlume;
    /// <summary>
    /// Name of the player who shot this missile down, relayed to the shooter's PlayerController
    /// when the missile explodes.
    /// </summary>
    private string destroyedByName;

    [Header("Flight")]
    public float forwardSpeed = 60f;
    public float turnSpeed = 55f;
    public float speedBuffForwardSpeedMultiplier = 1.5f;
    /// <summary>
    /// These three set computedLifetime: with the defaults and forwardSpeed 60, (2100 + 60) / 60 +
    /// 10 gives 46 seconds.
    /// </summary>
    public float worstCaseGroundDistance = 2100f;
    public float climbDiveExtraDistance = 60f;
    public float flightTimeMargin = 10f;
    public float juggernautLifetime = 24f;
    public float juggernautCrownHolderLifetime = 60f;
    public float mouseSensitivity = 3f;
    public float timeoutWarningLeadTime = 3f;
    /// <summary>
    /// With the defaults, ceil(3 / 1) = 3 beeps sound at 3, 2 and 1 seconds before the lifetime
    /// runs out.
    /// </summary>
    public float timeoutWarningBeepInterval = 1f;

    [Header("Explosion")]
    public float blastRadius = 12f;
    /// <summary>
    /// The shooter can be caught by their own blast only once maxDistanceFromLaunch reaches this.
    /// </summary>
    public float selfBlastArmDistance = 40f;
    public float explosionSfxMinDistance = 10f;
    public float explosionSfxMaxDistance = 150f;
    public float doubleDamageBlastRadiusMultiplier = 1.5f;
    public float doubleDamageVfxScaleMultiplier = 2f;
    /// <summary>
    /// Both blast multipliers stack: a double-damage Juggernaut missile reaches 12 × 1.5 × 1.5 = 27
    /// units.
    /// </summary>
    public float juggernautBlastRadiusMultiplier = 1.5f;

    [Header("Collision Detection")]
    public float hitRadius = 0.35f;
    public float missileCollisionRadius = 4f;
    /// <summary>
    /// Bot-versus-bot contacts in Gauntlet Battle use 4 × 1.75 = 7 units instead of 4.
    /// </summary>
    public float botVsBotCollisionRadiusMultiplier = 1.75f;

    [Header("In-Flight Targeting")]
    public float hitCircleRadius = 20f;
    public float warningLeadTime = 3.5f;

    [Header("Playfield Bounds")]
    public Vector2 boundsX = new Vector2(-20f, 1020f);
    public Vector2 boundsY = new Vector2(-50f, 800f);
    public Vector2 boundsZ = new Vector2(-1314f, 1020f);

    /// <summary>
    /// Shooter identity synced so clients can read it; ShooterObjectIdSync is 0 when the gun or its
    /// NetworkObject is missing.
    /// </summary>
    public readonly SyncVar<int> ShooterClientIdSync = new SyncVar<int>(0, new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> ShooterObjectIdSync = new SyncVar<int>(0, new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> ShooterTeamSync = new SyncVar<int>(0, new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));

    [Header("Nitro Boost (Gauntlet ring modes only)")]
    public float boostSpeedMultiplier = 2f;
    public float boostDrainPerSecond = 0.5f;
    /// <summary>
    /// With the defaults a full charge gives 1 / 0.5 = 2 seconds of boost and refills from empty in
    /// about 1 / 0.12 ≈ 8.3 seconds.
    /// </summary>
    public float boostRechargePerSecond = 0.12f;
    /// <summary>
    /// Charge runs from 0 to 1 and is written only by UpdateBoost on the server; clients read it
    /// and BoostActive, which drives the plume.
    /// </summary>
    public readonly SyncVar<float> BoostCharge = new SyncVar<float>(1f, new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<bool> BoostActive = new SyncVar<bool>(false, new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));

    public float interceptorCooldown = 1.5f;
    public float interceptorDeathmatchCooldown = 3f;
    public float interceptorSpeed = 260f;
    public float interceptorRange = 700f;
    public float interceptorHitRadius = 5f;
    /// <summary>
    /// Interceptors spawn this far ahead of the missile's centre along its forward axis.
    /// </summary>
    public float interceptorMuzzleOffset = 3f;

    /// <summary>
    /// Every currently-alive Missile on this machine. Maintained from Awake/OnDestroy rather
    /// than a FindObjectsByType scan.
    /// </summary>
    public static readonly List<Missile> Active = new List<Missile>();

    /// <summary>
    /// Registration covers server and client copies alike, so the server's loop over Active can
    /// meet missiles that are dead but not yet destroyed, which is why it skips dead entries.
    /// </summary>
    void Awake() => Active.Add(this);

    void OnDestroy() => Active.Remove(this);

    /// <summary>
    /// How long this missile may fly before it detonates on its own: Juggernaut's fixed
    /// timers (longer for the crown holder's missile), otherwise the range-based lifetime
    /// computed at launch.
    /// </summary>
    private float EffectiveLifetime => GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut
        ? (isJuggernautShooter ? juggernautCrownHolderLifetime : juggernautLifetime)
        : computedLifetime;

    /// <summary>The mode's interceptor cooldown: interceptorCooldown in Juggernaut,
    /// interceptorDeathmatchCooldown everywhere else.</summary>
    public float EffectiveInterceptorCooldown => GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut
        ? interceptorCooldown
        : interceptorDeathmatchCooldown;

    /// <summary>Whether this missile has already been destroyed (exploded or intercepted).</summary>
    public bool IsDead => dead;

    /// <summary>The RadarGun that launched this missile.</summary>
    public RadarGun ShooterGun => shooter;

    /// <summary>The shooter's team as recorded at launch (server-side).</summary>
    public int ShooterTeam => shooterTeam;

    /// <summary>True for the missiles a bot launches to hunt an enemy missile coming for it.</summary>
    public bool IsBotMissileHunter => botMissileHunter;

    /// <summary>
    /// True iff this missile was launched by a bot (the firing gun carries a BotController).
    /// </summary>
    public bool FiredByBot { get; private set; }

    /// <summary>
    /// Reads the synced value, so it is valid on clients too, unlike ShooterTeam, which only the
    /// server fills.
    /// </summary>
    public int ShooterClientId => ShooterClientIdSync.Value;

    /// <summary>The player currently being warned about this missile, if any.</summary>
    public PlayerController Target => target;

    /// <summary>
    /// Marks this missile as one a bot launched specifically to hunt an enemy missile coming
    /// for it; such missiles may fire interceptors. Server only.
    /// </summary>
    public void MarkAsBotMissileHunter()
    {
        if (!IsServerInitialized)
            return;

        botMissileHunter = true;
    }

    /// <summary>
    /// Server-side setup right after spawning: records the shooter, applies speed modifiers
    /// and computes the lifetime needed to cover the worst-case course.
    /// </summary>
    public void Initialize(RadarGun gun, int firingClientId, int firingTeam, bool isDoubleDamage = false, bool isSpeedBoosted = false, bool isJuggernaut = false)
    {
        // launchPos is captured at spawn so maxDistanceFromLaunch measures from the firing point.
        shooter = gun;
        launchPos = transform.position;
        maxDistanceFromLaunch = 0f;
        ShooterClientIdSync.Value = firingClientId;
        ShooterObjectIdSync.Value = gun != null && gun.NetworkObject != null ? gun.NetworkObject.ObjectId : 0;
        shooterTeam = firingTeam;
        ShooterTeamSync.Value = firingTeam;
        doubleDamage = isDoubleDamage;
        isJuggernautShooter = isJuggernaut;
        // A gun with a BotController counts as a bot even if it also has a PlayerController;
        // firedByRealPlayer excludes that case.
        FiredByBot = gun != null && gun.GetComponent<BotController>() != null;
        firedByRealPlayer = gun != null && !FiredByBot && gun.GetComponent<PlayerController>() != null;

        // Speed changes edit forwardSpeed in place before the lifetime is computed, so a faster
        // missile gets a shorter lifetime: at 90 units per second, 2160 / 90 + 10 = 34 seconds.
        if (isSpeedBoosted)
            forwardSpeed *= speedBuffForwardSpeedMultiplier;

        // The match's missile speed multiplier applies only outside Gauntlet ring modes.
        if (GameManager.Instance != null && !GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value))
            forwardSpeed *= GameManager.Instance.MissileSpeedMultiplier;

        computedLifetime = (worstCaseGroundDistance + climbDiveExtraDistance) / forwardSpeed + flightTimeMargin;
    }

    /// <summary>Detaches the missile from its owner's input: it keeps flying straight.</summary>
    public void ServerOrphan()
    {
        // Orphaning is one-way; zeroing steerInput turns the rotation step into a no-op, and the
        // server then ignores SubmitSteerInputServerRpc.
        if (!IsServerInitialized || orphaned)
            return;

        orphaned = true;
        steerInput = Vector2.zero;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // The owner hears their own engine flat; everyone else hears it in 3D.
        AudioSource engineSource = GetComponent<AudioSource>();
        if (engineSource != null)
            engineSource.spatialBlend = IsOwner ? 0f : 1f;

        // Colours for the team known at spawn; the OnChange hook below recolours if the synced
        // team changes later.
        MissileTeamColour.Apply(gameObject, ShooterTeamSync.Value);

        Transform smokeTrail = transform.Find("SmokeTrail");
        if (smokeTrail != null)
            boostPlume = BoostPlume.On(smokeTrail.GetComponent<ParticleSystem>());

        // The flag keeps the handler from being added twice if OnStartClient runs again on this
        // instance.
        if (!teamColourHooked)
        {
            teamColourHooked = true;
            ShooterTeamSync.OnChange += (_, next, __) => MissileTeamColour.Apply(gameObject, next);
        }
    }

    void Update()
    {
        // Runs before the spawn and dead checks so the plume is switched off once the missile dies
        // or despawns.
        if (boostPlume != null)
            boostPlume.Boosting = IsSpawned && !dead && BoostActive.Value;

        if (!IsSpawned || dead)
            return;

        // Steering and the server simulation are suspended while the quit menu is open.
        if (QuitHandler.IsOpen)
            return;

        // Only the owning machine reads input. Chat typing mutes the mouse but not the pad stick,
        // whose values are scaled by a fixed 2.2.
        if (IsOwner && !orphaned)
        {
            Vector2 rawMouseSteer = new Vector2(
                (ChatUI.IsComposing ? 0f : Input.GetAxis("Mouse X") * mouseSensitivity)
                    + PadInput.LookStick.x * 2.2f,
                (ChatUI.IsComposing ? 0f : Input.GetAxis("Mouse Y") * mouseSensitivity)
                    + PadInput.LookStick.y * 2.2f);

            // A host owner writes steerInput directly; a remote owner sends it to the server every
            // frame.
            if (IsServerInitialized)
            {
                steerInput = rawMouseSteer;
            }
            else
            {
                SubmitSteerInputServerRpc(rawMouseSteer);
            }
        }

        // Everything below is the server simulation; other machines stop here.
        if (!IsServerInitialized)
            return;

        timer += Time.deltaTime;
        // Gauntlet ring modes have no time limit: the missile lives until it hits something,
        // is shot down or is deliberately detonated.
        bool ringsMode = GameManager.Instance != null && GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value);
        if (!ringsMode)
            UpdateTimeoutBeep();

        // Mouse->angular-velocity steering, scaled by turnSpeed.
        float yaw = steerInput.x * turnSpeed * Time.deltaTime;
        float pitch = -steerInput.y * turnSpeed * Time.deltaTime;
        transform.Rotate(pitch, yaw, 0f, Space.Self);

        // Targeting runs after the turn, so the warning reflects this frame's heading.
        UpdateProximityTarget();
        UpdateBoost();

        // This frame's distance, shared by the sweep and the move, so the obstacle check covers
        // exactly the segment flown.
        float travel = forwardSpeed * (BoostActive.Value ? boostSpeedMultiplier : 1f) * Time.deltaTime;

        // Missile-vs-missile collisions; bots' missiles collide with each other from further
        // away in Gauntlet Battle.
        bool botInGauntletBattle = FiredByBot && GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.GauntletBattle;
        // Only the first missile in range is handled, because each outcome returns or breaks.
        for (int i = 0; i < Active.Count; i++)
        {
            Missile other = Active[i];
            if (other == this || other.dead)
                continue;

            float collisionRadius = botInGauntletBattle && other.FiredByBot
                ? missileCollisionRadius * botVsBotCollisionRadiusMultiplier
                : missileCollisionRadius;
            if ((other.transform.position - transform.position).sqrMagnitude > collisionRadius * collisionRadius)
                continue;

            // The Juggernaut's missile survives every missile collision.
            if (isJuggernautShooter)
            {
                other.ServerDestroyedBy(shooter != null ? shooter.GetComponent<PlayerController>() : null);
                break;
            }

            // Against the Juggernaut's missile only this missile explodes.
            if (other.isJuggernautShooter)
            {
                Explode(transform.position, true, true);
                return;
            }

            // Otherwise both explode at their own positions; the other's Explode marks it dead
            // before this one runs.
            other.Explode(other.transform.position, true, true);
            Explode(transform.position, true, true);
            return;
        }

        // Sweep this frame's travel segment for anything in the way.
        if (Physics.SphereCast(transform.position, hitRadius, transform.forward, out RaycastHit hit, travel, collisionMask)
            && !FliesThroughCircuit(hit.collider))
        {
            PlayerController hitPlayer = hit.collider.GetComponentInParent<PlayerController>();
            // The shooter is matched by the hit player's owner client id; teammates count only
            // outside Juggernaut, where everyone is an enemy.
            bool hitShooter = hitPlayer != null && hitPlayer.Owner.ClientId == ShooterClientIdSync.Value;
            bool hitTeammate = !hitShooter && hitPlayer != null && hitPlayer.Team.Value == shooterTeam
                && (GameManager.Instance == null || GameManager.Instance.Mode.Value != GameManager.GameMode.Juggernaut);
            bool hitMissile = hitPlayer == null && hit.collider.GetComponentInParent<Missile>() != null;
            bool playerInRingsMode = hitPlayer != null && GameManager.Instance != null
                && GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value);

            // The missile flies on through any player in ring modes, through the shooter or a
            // teammate, and, if it is the Juggernaut's, through another missile. Anything else
            // makes it explode at the contact point, with hitObstacle true only when no player was
            // struck, such as a wall.
            if (!playerInRingsMode && !(isJuggernautShooter && hitMissile)
                && (hitPlayer == null || (!hitShooter && !hitTeammate)))
            {
                Explode(hit.point, true, hitPlayer == null);
                return;
            }
        }

        // Ring modes have no lifetime; elsewhere running out is a timed detonation, not an impact.
        if (!ringsMode && timer >= EffectiveLifetime)
        {
            Explode(transform.position, true, false);
            return;
        }

        // Bounds are tested on the next position, so the missile never leaves the box: with z at
        // 1019.5 and a step of 1 unit it explodes at 1019.5.
        Vector3 nextPos = transform.position + transform.forward * travel;
        if (nextPos.x < boundsX.x || nextPos.x > boundsX.y
            || nextPos.y < boundsY.x || nextPos.y > boundsY.y
            || nextPos.z < boundsZ.x || nextPos.z > boundsZ.y)
        {
            Explode(transform.position, true, false);
            return;
        }

        // Runs before the move, so a missile that a ring claim detonates stays unmoved this frame.
        if (UpdateGauntletCheckpoint(transform.position, nextPos))
            return;

        transform.position = nextPos;
        maxDistanceFromLaunch = Mathf.Max(maxDistanceFromLaunch, Vector3.Distance(nextPos, launchPos));
    }

    /// <summary>
    /// Gauntlet Battle: claims rings crossed this frame (the missile ends there if a claim
    /// finishes it). Practice Gauntlet: reports the shooter's current checkpoint when the
    /// frame's travel segment passes within its radius. Returns true if the missile exploded.
    /// </summary>
    private bool UpdateGauntletCheckpoint(Vector3 from, Vector3 to)
    {
        GameManager gm = GameManager.Instance;
        if (gm == null)
            return false;

        if (gm.Mode.Value == GameManager.GameMode.GauntletBattle)
        {
            PlayerController battleShooter = shooter != null ? shooter.GetComponent<PlayerController>() : null;
            // The ring claim uses this frame's segment; a successful claim ends the missile at the
            // point GameManager reports.
            if (battleShooter != null && gm.TryClaimGauntletBattleRings(battleShooter, from, to, out Vector3 claimPoint))
            {
                Explode(claimPoint, true, false);
                return true;
            }
            return false;
        }

        if (gm.Mode.Value != GameManager.GameMode.PracticeGauntlet)
            return false;

        PlayerController runner = shooter != null ? shooter.GetComponent<PlayerController>() : null;
        if (runner == null)
            return false;

        Transform checkpoint = gm.GetGauntletCheckpointFor(runner);
        if (checkpoint == null)
            return false;

        float radius = gm.GauntletCheckpointRadius;
        Vector3 segment = to - from;
        float segmentSqr = segment.sqrMagnitude;
        // along is the closest point on the segment to the checkpoint, as a fraction from 0 to 1;
        // a zero-length segment uses the start. From (0,0,0) to (10,0,0) with the checkpoint at
        // (4,3,0), along is 40 / 100 = 0.4, the closest point is (4,0,0), and the squared distance
        // of 9 passes when the radius is at least 3.
        float along = segmentSqr > 0f ? Mathf.Clamp01(Vector3.Dot(checkpoint.position - from, segment) / segmentSqr) : 0f;
        if ((from + segment * along - checkpoint.position).sqrMagnitude <= radius * radius)
            gm.OnGauntletCheckpointPassed(runner, this);

        return false;
    }

    [ServerRpc]
    private void SubmitSteerInputServerRpc(Vector2 input)
    {
        // Input from a remote owner is dropped once the missile is orphaned or dead.
        if (orphaned || dead)
            return;

        steerInput = input;
    }

    /// <summary>Beeps once per interval during the last timeoutWarningLeadTime seconds of the lifetime.</summary>
    private void UpdateTimeoutBeep()
    {
        // Beep times are offsets into the lifetime: with 46 seconds the three beeps come at 43, 44
        // and 45. Only one beep plays per frame, so after a long frame the rest catch up over the
        // following frames.
        int totalBeeps = Mathf.CeilToInt(timeoutWarningLeadTime / timeoutWarningBeepInterval);
        if (timeoutBeepsPlayed >= totalBeeps)
            return;

        float nextBeepAt = EffectiveLifetime - timeoutWarningLeadTime + timeoutBeepsPlayed * timeoutWarningBeepInterval;
        if (timer < nextBeepAt)
            return;

        timeoutBeepsPlayed++;
        // The RPC skips the server, so a host owner plays its copy here; only the owner ever hears
        // the beep.
        if (IsOwner)
            PlayTimeoutBeepLocally();
        PlayTimeoutBeepObserversRpc();
    }

    [ObserversRpc(ExcludeServer = true)]
    private void PlayTimeoutBeepObserversRpc()
    {
        PlayTimeoutBeepLocally();
    }

    private void PlayTimeoutBeepLocally()
    {
        if (!IsOwner)
            return;

        if (timeoutWarningBeepSfx == null)
            return;

        // A throwaway 2D source, destroyed once the clip has finished.
        GameObject beepObject = new GameObject("TimeoutBeep");
        AudioSource source = beepObject.AddComponent<AudioSource>();
        source.clip = timeoutWarningBeepSfx;
        source.spatialBlend = 0f;
        source.Play();
        Destroy(beepObject, timeoutWarningBeepSfx.length);
    }

    /// <summary>In Gauntlet ring modes the missile passes through race-circuit colliders.</summary>
    private static bool FliesThroughCircuit(Collider collider)
    {
        GameManager gm = GameManager.Instance;
        return gm != null && GameManager.ModeUsesGauntletRings(gm.Mode.Value) && RaceCircuits.IsCircuit(collider);
    }

    /// <summary>Lets server-side code (bots) steer the missile directly.</summary>
    public void SetExternalSteerInput(Vector2 input)
    {
        if (!IsServerInitialized)
            return;

        steerInput = input;
    }

    /// <summary>
    /// Picks the enemy player the missile will reach soonest (within warningLeadTime) along
    /// its current heading, passing within hitCircleRadius, and moves the warning to them.
    /// </summary>
    private void UpdateProximityTarget()
    {
        PlayerController best = null;
        float bestTime = float.MaxValue;
        bool juggernautMode = GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut;

        // Skips the shooter, spectators and, outside Juggernaut, teammates.
        foreach (PlayerController player in PlayerController.Active)
        {
            if (player.Owner.ClientId == ShooterClientIdSync.Value || player.IsSpectating.Value)
                continue;

            if (!juggernautMode && player.Team.Value == shooterTeam)
                continue;

            // Projection of the player onto the heading; players level with or behind the missile
            // are skipped.
            float along = Vector3.Dot(player.transform.position - transform.position, transform.forward);
            if (along <= 0f)
                continue;

            // Distance from the player to the nearest point on the forward ray.
            if (Vector3.Distance(transform.position + transform.forward * along, player.transform.position) > hitCircleRadius)
                continue;

            // Uses base forwardSpeed, not boosted speed: a player 150 units ahead at speed 60 is
            // 2.5 seconds away, inside the 3.5 second lead time.
            float timeToReach = along / forwardSpeed;
            if (timeToReach <= warningLeadTime && timeToReach < bestTime)
            {
                bestTime = timeToReach;
                best = player;
            }
        }

        // Warnings are toggled only when the chosen player changes, so the same target is not
        // notified every frame.
        if (best == target)
            return;

        if (target != null)
            target.GetComponent<WarningSystem>()?.ShowWarning(false);

        target = best;

        if (target != null)
            target.GetComponent<WarningSystem>()?.ShowWarning(true);
    }

    [ServerRpc]
    public void RequestBoostServerRpc(bool held)
    {
        boostRequested = held;
    }

    public void ServerSetBoost(bool held)
    {
        if (!IsServerInitialized)
            return;

        boostRequested = held;
    }

    /// <summary>Drains boost charge while boosting and recharges it otherwise (Gauntlet ring modes only).</summary>
    private void UpdateBoost()
    {
        bool ringsMode = GameManager.Instance != null && GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value);
        // Boosting needs a ring mode, a held request and charge above zero.
        bool boosting = ringsMode && boostRequested && !dead && BoostCharge.Value > 0f;

        if (boosting)
        {
            // Charge is clamped at 0, and the frame that empties it ends the boost at once.
            BoostCharge.Value = Mathf.Max(0f, BoostCharge.Value - boostDrainPerSecond * Time.deltaTime);
            if (BoostCharge.Value <= 0f)
                boosting = false;
        }
        else if (ringsMode)
        {
            // Recharge happens only in ring modes while not boosting, capped at 1.
            BoostCharge.Value = Mathf.Min(1f, BoostCharge.Value + boostRechargePerSecond * Time.deltaTime);
        }

        // Assigned only when the value differs, so an unchanged state is not rewritten.
        if (BoostActive.Value != boosting)
            BoostActive.Value = boosting;
    }

    [ServerRpc]
    public void RequestFireInterceptorServerRpc()
    {
        if (dead)
            return;

        if (!MayFireInterceptor())
            return;

        // Player-requested shots go straight out along the nose with no scatter.
        FireInterceptorNow(0f);
    }

    /// <summary>
    /// Interceptors are never available in Practice Gauntlet, always in Gauntlet Battle, only
    /// to the Juggernaut in Juggernaut, and otherwise to real players' and bot hunters' missiles.
    /// </summary>
    private bool MayFireInterceptor()
    {
        if (GameManager.Instance == null)
            return false;

        if (GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet)
            return false;

        if (GameManager.Instance.Mode.Value == GameManager.GameMode.GauntletBattle)
            return true;

        if (GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut)
        {
            PlayerController shooterController = shooter != null ? shooter.GetComponent<PlayerController>() : null;
            return shooterController != null && shooterController.IsJuggernaut.Value;
        }

        // Outside the special modes: a human's missile or a bot hunter, never an ordinary bot
        // missile.
        return firedByRealPlayer || botMissileHunter;
    }

    public bool ServerFireInterceptor()
    {
        if (!IsServerInitialized)
            return false;

        if (!MayFireInterceptor())
            return false;

        return FireInterceptorNow(0f);
    }

    public bool ServerFireInterceptor(float scatterDegrees)
    {
        if (!IsServerInitialized)
            return false;

        if (!MayFireInterceptor())
            return false;

        return FireInterceptorNow(scatterDegrees);
    }

    public bool ServerFireInterceptorAt(Vector3 worldPoint, float scatterDegrees)
    {
        if (!IsServerInitialized)
            return false;

        if (!MayFireInterceptor())
            return false;

        // Aim is measured from the muzzle, not the missile centre; a point within 0.1 units of the
        // muzzle falls back to straight ahead, so a near-zero vector is never normalised.
        Vector3 toPoint = worldPoint - (transform.position + transform.forward * interceptorMuzzleOffset);
        if (toPoint.sqrMagnitude < 0.01f)
            return FireInterceptorNow(scatterDegrees);

        return FireInterceptorNow(scatterDegrees, toPoint.normalized);
    }

    private bool FireInterceptorNow(float scatterDegrees, Vector3? aimDirection = null)
    {
        if (dead)
            return false;

        if (Time.time < nextInterceptorReadyAt)
            return false;

        if (interceptorShotPrefab == null)
            return false;

        float cooldown = EffectiveInterceptorCooldown;
        // The cooldown starts only once the dead, cooldown and prefab checks have passed, and its
        // length is passed to the shooter's PlayerController.
        nextInterceptorReadyAt = Time.time + cooldown;

        PlayerController shooterController = shooter != null ? shooter.GetComponent<PlayerController>() : null;
        if (shooterController != null)
            shooterController.NotifyInterceptorCooldown(cooldown);

        Vector3 origin = transform.position + transform.forward * interceptorMuzzleOffset;
        Vector3 direction = aimDirection ?? transform.forward;

        if (scatterDegrees > 0f)
        {
            // Crossing with a random unit vector gives a random axis perpendicular to the aim.
            // That fails when the two are nearly parallel, so the missile's right axis is used
            // instead. The deflection angle is uniform from 0 to scatterDegrees.
            Vector3 axis = Vector3.Cross(direction, UnityEngine.Random.onUnitSphere);
            if (axis.sqrMagnitude < 0.001f)
                axis = transform.right;
            direction = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, scatterDegrees), axis.normalized) * direction;
        }

        // The server's copy resolves hits; observers get copies that do not, and the RPC skips the
        // server, so a host spawns only one.
        SpawnInterceptorLocally(origin, direction, true);
        SpawnInterceptorObserversRpc(origin, direction);
        return true;
    }

    [ObserversRpc(ExcludeServer = true)]
    private void SpawnInterceptorObserversRpc(Vector3 origin, Vector3 direction)
    {
        SpawnInterceptorLocally(origin, direction, false);
    }

    private void SpawnInterceptorLocally(Vector3 origin, Vector3 direction, bool serverResolvesHits)
    {
        if (interceptorShotPrefab == null)
            return;

        GameObject shotObject = Instantiate(interceptorShotPrefab, origin, Quaternion.LookRotation(direction));
        InterceptorShot shot = shotObject.GetComponent<InterceptorShot>();
        if (shot != null)
            shot.Launch(origin, direction, interceptorSpeed, interceptorRange, interceptorHitRadius, this, shooter, serverResolvesHits);
        else
            Destroy(shotObject, 2f);

        PlayInterceptorFireSound(origin);
    }

    private void PlayInterceptorFireSound(Vector3 origin)
    {
        if (interceptorFireSound == null)
            return;

        // The owner hears a flat 2D shot; every other machine hears it positioned at the muzzle.
        if (IsOwner)
        {
            GameObject soundObject = new GameObject("InterceptorFire");
            AudioSource source = soundObject.AddComponent<AudioSource>();
            source.clip = interceptorFireSound;
            source.spatialBlend = 0f;
            source.Play();
            Destroy(soundObject, interceptorFireSound.length);
            return;
        }

        AudioSource.PlayClipAtPoint(interceptorFireSound, origin);
    }

    [ServerRpc]
    public void RequestSelfDestructServerRpc()
    {
        // Self-destruct is neither an impact nor an obstacle hit, so if nobody is caught the gun
        // gets OnMissileFinished.
        Explode(transform.position, false, false);
    }

    public void ForceExplodeNow()
    {
        if (!IsServerInitialized)
            return;

        Explode(transform.position, false, false);
    }

    /// <summary>Server: this missile was shot down by killer (may be null).</summary>
    public void ServerDestroyedBy(PlayerController killer)
    {
        if (!IsServerInitialized || dead)
            return;

        // Stored for Explode, which relays it to the shooter after the blast.
        destroyedByName = killer != null ? killer.PlayerName.Value : null;

        PlayerController shooterController = shooter != null ? shooter.GetComponent<PlayerController>() : null;
        if (shooterController != null && shooterController.IsBot && killer != null && !killer.IsBot)
            BotTaunts.TryTaunt(shooterController, killer, BotTaunts.Moment.HumanShotDownBotMissile);
        else if (shooterController != null && shooterController.IsBot && killer != null && killer.IsBot && killer != shooterController)
            BotTaunts.OnBotShotDownBot(killer, shooterController);

        // Shooting down one's own missile earns no credit.
        if (killer != null && shooterController != killer)
            killer.ShootDowns.Value++;

        if (killer != null && shooterController != null && shooterController != killer
            && GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.GauntletBattle)
        {
            Debug.Log("[GauntletBattle] " + killer.PlayerName.Value + (killer.IsBot ? " (bot)" : "")
                + " shot down " + shooterController.PlayerName.Value + (shooterController.IsBot ? " (bot)" : "") + "'s missile");
        }

        // Counts as an impact, so the shooter's gun is told through OnMissileHitHome.
        Explode(transform.position, true, false);
    }

    private void Explode(Vector3 pos, bool isImpact, bool hitObstacle = false)
    {
        if (!IsServerInitialized || dead)
            return;

        // Set before anything else, so calls that arrive again from collision loops, RPCs or
        // ServerDestroyedBy return at the guard.
        dead = true;

        // A Practice Gauntlet run ends with its missile.
        if (GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet)
        {
            PlayerController runner = shooter != null ? shooter.GetComponent<PlayerController>() : null;
            // Only a run in progress, marked by a start time of 0 or more, is ended as failed.
            if (runner != null && runner.GauntletAttemptStartTime.Value >= 0f)
                GameManager.Instance.OnGauntletRunEnded(runner, false, -1f);
        }

        ApplyStopEngineSoundLocally();
        StopEngineSoundObserversRpc();

        float explosionDuration = GetExplosionDuration();
        ApplyExplosionEffectsLocally(pos, doubleDamage);
        // Effects run locally on the server and through an RPC that skips it, so a host shows one
        // explosion.
        ShowExplosionObserversRpc(pos, doubleDamage);

        float radius = blastRadius
            * (doubleDamage ? doubleDamageBlastRadiusMultiplier : 1f)
            * (isJuggernautShooter ? juggernautBlastRadiusMultiplier : 1f);
        bool hitSomeone = false;

        // In the Missile Command mode, each server-side carrier whose hit sphere touches the blast
        // is reported. Reach adds the carrier's radius, so a 12-unit blast touches a carrier with
        // radius 8 from 20 units away.
        if (MissileCommandDirector.Instance != null && MissileCommandDirector.Instance.IsActiveMode)
        {
            PlayerController carrierAttacker = shooter != null ? shooter.GetComponent<PlayerController>() : null;
            for (int i = McCarrier.Active.Count - 1; i >= 0; i--)
            {
                McCarrier carrier = McCarrier.Active[i];
                if (carrier == null || !carrier.IsServerCopy)
                    continue;

                float reach = radius + carrier.HitRadius;
                if ((carrier.transform.position - pos).sqrMagnitude > reach * reach)
                    continue;

                MissileCommandDirector.Instance.ServerRegisterCarrierHit(carrier.Id, carrier.transform.position, carrierAttacker);
            }
        }

        PlayerController shooterController = shooter != null ? shooter.GetComponent<PlayerController>() : null;
        bool juggernautMode = GameManager.Instance != null && GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut;
        bool ringsMode = GameManager.Instance != null && GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value);
        bool selfDamageAllowed = GameManager.Instance != null && GameManager.Instance.Mode.Value != GameManager.GameMode.PracticeFlags;
        // A player can have several colliders; the set makes sure each player is processed once.
        HashSet<PlayerController> damaged = new HashSet<PlayerController>();

        // Ring modes deal no blast damage, so the overlap query is skipped there.
        foreach (Collider col in ringsMode ? Array.Empty<Collider>() : Physics.OverlapSphere(pos, radius, playerLayer))
        {
            PlayerController victim = col.GetComponentInParent<PlayerController>();
            if (victim == null || !damaged.Add(victim) || victim.IsSpectating.Value)
                continue;

            // Self-damage is off in Practice Flags and when there is no GameManager. With the
            // default 40, a missile that never got 40 units from launch spares its shooter.
            bool isSelf = victim == shooterController;
            // The shooter is only caught by their own blast once the missile has flown far enough.
            if (isSelf && (!selfDamageAllowed || maxDistanceFromLaunch < selfBlastArmDistance))
                continue;

            // Teammates are spared outside Juggernaut.
            if (!isSelf && !juggernautMode && victim.Team.Value == shooterTeam)
                continue;

            // Line of sight is traced to one unit above the victim's origin, and any blocker on
            // blastObstructionMask saves them; a victim at the blast point itself skips the trace.
            Vector3 toVictim = victim.transform.position + Vector3.up - pos;
            float distance = toVictim.magnitude;
            if (distance > 0.01f && Physics.Raycast(pos, toVictim.normalized, distance, blastObstructionMask))
                continue;

            // A consumed shield or Juggernaut shield absorbs the blast but still counts as a hit
            // in the gun's report.
            if (victim.TryConsumeShield(explosionDuration))
            {
                hitSomeone = true;
            }
            else if (victim.TryConsumeJuggernautShield(explosionDuration))
            {
                hitSomeone = true;
            }
            else if (isSelf)
            {
                // The self-kill penalty applies only if Die reports a real death.
                if (victim.Die(explosionDuration, false, 1, "YOU BLEW YOURSELF UP", false))
                    shooterController.ApplySelfKillPenalty();
                hitSomeone = true;
            }
            else
            {
                // Points are 1, or 2 with double damage. In Juggernaut only the Juggernaut scores,
                // using GameManager's bonus; in other modes, killing a player flagged as
                // Juggernaut adds that bonus on top.
                int points = doubleDamage ? 2 : 1;
                bool shooterIsJuggernaut = shooterController != null && shooterController.IsJuggernaut.Value;
                if (juggernautMode)
                    points = shooterIsJuggernaut ? GameManager.Instance.ComputeJuggernautKillBonus(shooterController) : 0;

                bool victimIsJuggernaut = victim.IsJuggernaut.Value;
                if (victimIsJuggernaut && !juggernautMode)
                    points += GameManager.Instance.ComputeJuggernautKillBonus(victim);

                string killerName = shooterController != null ? shooterController.PlayerName.Value : null;
                string deathMessage;
                if (string.IsNullOrEmpty(killerName))
                    deathMessage = doubleDamage ? "DOUBLE DAMAGE!" : "YOU WERE HIT";
                else
                    deathMessage = doubleDamage ? killerName + " killed you! (DOUBLE DAMAGE)" : killerName + " killed you!";

                // Only a kill scores: a victim still protected or already dying keeps the crown.
                if (!victim.Die(explosionDuration, true, points, deathMessage, false, shooterController))
                    continue;
                // Juggernaut score and the crown clock reset apply only after Die confirms the
                // kill.
                if (juggernautMode)
                {
                    shooterController?.AddJuggernautScore(points);
                    if (shooterIsJuggernaut)
                        shooterController?.ResetJuggernautCrownBonusClock();
                }

                // A killed Juggernaut's crown passes to the shooter, or to a random player when
                // there is no shooter controller.
                if (victimIsJuggernaut)
                {
                    if (shooterController != null)
                        GameManager.Instance.AssignJuggernautCrown(shooterController, true);
                    else
                        GameManager.Instance.AssignRandomJuggernautCrown(victim);
                }
                hitSomeone = true;

                if (shooterController != null)
                {
                    // In the human-shooter branch TryTaunt receives the victim first and the
                    // shooter second.
                    if (shooterController.IsBot && victim.IsBot)
                        BotTaunts.OnBotKilledBot(shooterController, victim);
                    else if (shooterController.IsBot)
                        BotTaunts.TryTaunt(shooterController, victim, BotTaunts.Moment.BotKilledHuman);
                    else
                        BotTaunts.TryTaunt(victim, shooterController, BotTaunts.Moment.HumanKilledBot);
                }
            }
        }

        // Clears the current target's warning, since this missile will not update it again.
        if (target != null)
            target.GetComponent<WarningSystem>()?.ShowWarning(false);

        if (shooter != null)
        {
            // Impacts and any hit go to OnMissileHitHome, with the obstacle flag set only when no
            // player was hit; timeouts, bounds exits and self-destructs that hit nobody go to
            // OnMissileFinished.
            if (hitSomeone || isImpact)
                shooter.OnMissileHitHome(explosionDuration, hitObstacle && !hitSomeone, hitSomeone);
            else
                shooter.OnMissileFinished();

            if (!string.IsNullOrEmpty(destroyedByName))
                shooter.GetComponent<PlayerController>()?.NotifyMissileShotDown(destroyedByName);
        }

        // Despawning comes last, after every RPC and report above has been issued.
        GetComponent<NetworkObject>().Despawn();
    }

    [ObserversRpc(ExcludeServer = true)]
    private void StopEngineSoundObserversRpc()
    {
        ApplyStopEngineSoundLocally();
    }

    private void ApplyStopEngineSoundLocally()
    {
        AudioSource engineSource = GetComponent<AudioSource>();
        if (engineSource != null)
            engineSource.Stop();
    }

    /// <summary>The longest duration + start lifetime among the explosion VFX's particle systems.</summary>
    private float GetExplosionDuration()
    {
        if (explosionVfx == null)
            return 0f;

        float longest = 0f;
        foreach (ParticleSystem system in explosionVfx.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = system.main;
            ParticleSystem.MinMaxCurve startLifetime = main.startLifetime;
            // A constant start lifetime uses that constant, any other mode its maximum; a system
            // with duration 1 and start lifetime 2 gives 3 seconds.
            float lifetime = startLifetime.mode == ParticleSystemCurveMode.Constant ? startLifetime.constant : startLifetime.constantMax;
            float total = main.duration + lifetime;
            if (total > longest)
                longest = total;
        }
        return longest;
    }

    [ObserversRpc(ExcludeServer = true)]
    private void ShowExplosionObserversRpc(Vector3 pos, bool isDoubleDamage)
    {
        ApplyExplosionEffectsLocally(pos, isDoubleDamage);
    }

    private void ApplyExplosionEffectsLocally(Vector3 pos, bool isDoubleDamage)
    {
        if (explosionVfx != null)
        {
            GameObject vfx = Instantiate(explosionVfx, pos, Quaternion.identity);
            if (isDoubleDamage)
                vfx.transform.localScale *= doubleDamageVfxScaleMultiplier;

            // The explosion sound is played separately below.
            foreach (AudioSource source in vfx.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
                source.enabled = false;
            }
        }

        if (explosionSfx != null)
            PlaySpatialExplosionSfx(pos);
    }

    private void PlaySpatialExplosionSfx(Vector3 pos)
    {
        // Fully 3D with linear rolloff: full volume within 10 units, fading to silence at 150.
        GameObject sfxObject = new GameObject("ExplosionSfx") { transform = { position = pos } };
        AudioSource source = sfxObject.AddComponent<AudioSource>();
        source.clip = explosionSfx;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = explosionSfxMinDistance;
        source.maxDistance = explosionSfxMaxDistance;
        source.Play();
        Destroy(sfxObject, explosionSfx.length);
    }
}
