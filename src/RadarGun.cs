using System.Collections;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class RadarGun : NetworkBehaviour
{
    [Header("Missile")]
    public GameObject missilePrefab;
    public Transform  barrelTip;

    [Header("Explosion Hold")]
    public float explosionViewHoldSeconds = 2.5f;

    private PlayerController owner;
    private MissileCamera    missileCam;
    private Missile          activeMissile;

    // Client-side flag — becomes true when the owning client switches to the
    // missile camera, so the per-frame input handler can gate correctly
    // without relying on activeMissile, which is only set on the server.
    private bool localMissileInFlight = false;

    // Client-side reference to the missile being tracked, cached in
    // ApplyMissileCamSwitchLocally so the input handler can send commands
    // back to the server (e.g. RequestBoostServerRpc on right click).
    private Missile localTrackedMissile = null;

    // Set true on the owning client when the missile detonates.
    // While true, input is blocked and we wait for either movement input
    // or the timeout.
    private bool  waitingForExplosionReturn = false;
    private float explosionReturnTimer      = 0f;

    // ---------------------------------------------------------------

    public Missile LocalTrackedMissile => localTrackedMissile;


    public override void Awake()
    {
        owner = GetComponent<PlayerController>();
        missileCam = GetComponent<MissileCamera>();

    }

    // ---------------------------------------------------------------
    // OWNER-SIDE INPUT (single Update method handles both states)
    // ---------------------------------------------------------------

    private void Update()
    {
        if (!IsOwner) return;
        if (QuitHandler.IsOpen) return;
        if (DifficultyTuner.IsOpen) return;
        if (ChatUI.IsComposing) return;

        // Host waiting for clients — no combat input until the match starts.
        if (NetworkBootstrap.IsHostWaitingForStart) return;

        // After a missile explodes, the camera is held on the wreckage.
        // Input is blocked here. Either movement (cancel) or the
        // timeout (auto) asks the server to return everyone to the
        // player camera.
        if (waitingForExplosionReturn)
        {
            explosionReturnTimer += Time.deltaTime;

            bool movementInput =
                Mathf.Abs(Input.GetAxisRaw("Horizontal")) > 0.01f ||
                Mathf.Abs(Input.GetAxisRaw("Vertical"))   > 0.01f;

            // Any movement ends the hold early; otherwise it ends when the timer reaches the hold
            // length, e.g. 2.5 s.
            if (movementInput || explosionReturnTimer >= explosionViewHoldSeconds)
            {
                // Cleared before the RPC so it is sent only once, not every frame while waiting
                // for the server.
                waitingForExplosionReturn = false;
                RequestReturnFromExplosionServerRpc();
            }
            return;
        }

        // Check localMissileInFlight, NOT activeMissile != null.
        // activeMissile is only assigned on the server instance.
        if (localMissileInFlight)
        {
            // In Gauntlet modes, right-click is reserved for the
            // boost ability instead of self-destruct.
            bool isGauntlet = GameManager.Instance != null
                           && GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value);

            // Right click = boost (Gauntlet only). Hold to speed up,
            // release to slow back down.
            if (isGauntlet && localTrackedMissile != null)
            {
                // Boost is sent on press and release only; the server keeps the state in between.
                if (Input.GetMouseButtonDown(1) || PadInput.SecondaryDown)
                    localTrackedMissile.RequestBoostServerRpc(true);
                else if (Input.GetMouseButtonUp(1) || PadInput.SecondaryUp)
                    localTrackedMissile.RequestBoostServerRpc(false);
            }

            // Outside Gauntlet modes, right click is self-destruct; the camera returns and unlock
            // is predicted locally without waiting for the server.
            if (!isGauntlet &&
                (Input.GetMouseButtonDown(1) || PadInput.SecondaryDown))
            {
                localMissileInFlight  = false;
                missileCam.ReturnToPlayer();        // LOCAL — instant
                owner.ClientPredictUnlock();
                if (localTrackedMissile != null)
                    localTrackedMissile.RequestSelfDestructServerRpc();
                // Cleared here so later input cannot send commands to a missile that is being
                // destroyed.
                localTrackedMissile = null;
                return;
            }

            // Moving also abandons the missile and self-destructs it, in every mode including
            // Gauntlet.
            if ((Mathf.Abs(Input.GetAxisRaw("Horizontal")) > 0.01f ||
                 Mathf.Abs(Input.GetAxisRaw("Vertical"))   > 0.01f))
            {
                localMissileInFlight  = false;
                missileCam.ReturnToPlayer();        // LOCAL — instant
                owner.ClientPredictUnlock();
                if (localTrackedMissile != null)
                    localTrackedMissile.RequestSelfDestructServerRpc();
                localTrackedMissile = null;
                return;
            }

            // Left click while guiding a missile = fire an interceptor shot.
            if (Input.GetMouseButtonDown(0) || PadInput.FireDown)
            {
                if (localTrackedMissile != null)
                    localTrackedMissile.RequestFireInterceptorServerRpc();
            }
            return;
        }

        // Firing is blocked while locked.
        if (owner.IsLocked.Value) return;

        // Spectators can't fire.
        if (owner.IsSpectating.Value) return;

        // Practice Gauntlet is turn-based — outside the player's
        // turn, ignore fire input entirely.
        if (GameManager.Instance != null &&
            GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet &&
            !owner.IsGauntletTurnActive.Value)
            return;

        // Sends the camera holder's rotation, so the missile launches along the view direction,
        // not the body's facing.
        if (Input.GetMouseButtonDown(0) || PadInput.FireDown)
        {
            // SEND the fire request to the server with the aim direction.
            RequestFireServerRpc(owner.cameraHolder.rotation);
        }
    }

    // ---------------------------------------------------------------
    // SERVER RPC — Client only sends "I want to fire", nothing else
    // ---------------------------------------------------------------

    [ServerRpc]
    private void RequestFireServerRpc(Quaternion aimRotation)
    {
        // Server decides whether to actually fire based on game state.
        FireInternal(aimRotation, Owner);
    }

    // ---------------------------------------------------------------

    public bool CanFire => activeMissile == null;
    public Missile ActiveMissile => activeMissile;

    // ---------------------------------------------------------------
    // SERVER-SIDE LOGIC
    // ---------------------------------------------------------------

    /// <summary>
    /// Public server-side fire entry point for code paths that
    /// aren't already inside a [ServerRpc].
    /// </summary>
    public void ServerFire(Quaternion aimRotation)
    {
        // Fire must run on the server, where spawning and activeMissile live; on clients this
        // returns without doing anything.
        if (!IsServerInitialized) return;
        FireInternal(aimRotation, Owner);
    }

    private void FireInternal(Quaternion aimRotation, NetworkConnection ownerConn)
    {
        // The server enforces one missile per gun; this also rejects a second fire request that
        // arrives before the first missile finishes.
        if (activeMissile != null)  return;
        if (owner.IsSpectating.Value) return;
        if (GameManager.Instance != null &&
            GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet &&
            !owner.IsGauntletTurnActive.Value) return;
        MissileCommandDirector md = MissileCommandDirector.Instance;
        // No firing while MissileCommandDirector reports an active mode; a missing director allows
        // firing.
        if (md != null && md.IsActiveMode) return;

        // Check what the player is holding BEFORE consuming — so the two
        // checks are independent. Double damage is always consumed on fire
        // (one missile = one powerup). Speed boost can survive firing.
        bool hadDoubleDamage = owner.HasDoubleDamage.Value;
        // Double damage is consumed before the missile exists, so a failed spawn below would still
        // use it up; speed boost is only read.
        if (hadDoubleDamage) owner.ConsumeDoubleDamageForShot();

        bool hadSpeedBoost = owner.HasSpeedBoost.Value;

        GameObject missileObj = Instantiate(missilePrefab, barrelTip.position, aimRotation);
        NetworkObject nob = missileObj.GetComponent<NetworkObject>();
        // Spawned with the shooter's connection as owner so that client can call the missile's
        // boost, interceptor and self-destruct ServerRpcs.
        ServerManager.Spawn(nob, ownerConn);

        activeMissile = missileObj.GetComponent<Missile>();
        // Owner.ClientId is read from the gun's owner, not ownerConn; both are the same in the
        // current callers.
        activeMissile.Initialize(this, Owner.ClientId, owner.Team.Value,
                                 hadDoubleDamage, hadSpeedBoost,
                                 owner.IsJuggernaut.Value);
        // Locks the player while guiding; released by OnMissileFinished, the explosion return, or
        // the orphan coroutine.
        owner.SetLocked(true);

        // Switch to MissileCam on the server itself when it is also
        // the owning client (host).
        ApplyMissileCamSwitchLocally(activeMissile);

        // Tell the owning client (if remote) to switch to MissileCam.
        // ExcludeServer=true so the server won't bounce the RPC back to itself.
        SwitchToMissileCamObserversRpc(nob.ObjectId);
    }

    // ---------------------------------------------------------------
    // MISSILE CAMERA CONTROL
    // ---------------------------------------------------------------

    [ObserversRpc(ExcludeServer = true)]
    private void SwitchToMissileCamObserversRpc(int missileObjectId)
    {
        // The missile may not yet be known to this client when the
        // RPC arrives, so look it up before tracking it.
        if (!FishNet.InstanceFinder.ClientManager.Objects.Spawned
                .TryGetValue(missileObjectId, out NetworkObject missileNob))
        {
            Debug.LogWarning("[RadarGun] Could not find missile NetworkObject to track.");
            return;
        }
        ApplyMissileCamSwitchLocally(missileNob.GetComponent<Missile>());
    }

    private void ApplyMissileCamSwitchLocally(Missile missile)
    {
        // Observers RPCs reach every client; only the owner switches its camera and sets the input
        // flags.
        if (!IsOwner) return;
        missileCam.TrackMissile(missile);
        localMissileInFlight = true;
        localTrackedMissile  = missile;
    }

    /// <summary>
    /// Server-side cleanup for a player's in-flight missile. If the
    /// owner connection is still valid, the missile is handed to the
    /// server; otherwise it is exploded immediately.
    ///
    /// Safe to call unconditionally — no-ops if no missile is in flight.
    /// </summary>
    public void OrphanActiveMissileIfAny()
    {
        if (!IsServerInitialized) return;
        if (activeMissile == null) return;

        // A missing or invalid owner means no client can steer or return, so the missile is blown
        // up instead of handed to the server.
        if (Owner == null || !Owner.IsValid)
        {
            // Owner's gone — detonate the missile now.
            activeMissile.ForceExplodeNow();
        }
        else
        {
            // Normal case — hand the missile off to server authority.
            activeMissile.ServerOrphan();
        }
        // Cleared in both branches so this gun can fire again and later missile callbacks do not
        // reuse the old reference.
        activeMissile = null;
    }

    // Called by the missile when it is set off without an impact and hits
    // nobody (a self-destruct or a forced detonation), so the owning client
    // can switch back to the player's view.
    public void OnMissileFinished()
    {
        // Cleared first so CanFire is true even if the unlock below is skipped at game over.
        activeMissile = null;

        // Don't unlock the firing player at end-of-game.
        if (GameManager.Instance == null || !GameManager.Instance.IsGameOver)
            owner.SetLocked(false);

        // Make sure client views are told to return to the player camera.
        ApplyReturnToPlayerCamLocally();
        ReturnToPlayerCamObserversRpc();
    }

    // Called by the missile when it detonates. The server clears its
    // active missile immediately (so the next fire isn't rejected), then
    // tells the owning client to hold the camera on the wreckage before
    // returning.
    public void OnMissileHitHome(float explosionDuration,
                                 bool  hitObstacle = false,
                                 bool  hitPlayer   = false)
    {
        // Cleared before anything else so CanFire is true again at once and a new shot is not
        // rejected during the wreckage hold.
        activeMissile = null;

        // Use the actual explosion duration if the missile reported one.
        // Fall back to the Inspector value if it passed 0.
        float holdSeconds = explosionDuration > 0f ? explosionDuration
                                                   : explosionViewHoldSeconds;

        if (hitObstacle)
        {
            BotController bc = GetComponent<BotController>();
            if (bc != null) bc.NotifyMissileBlockedByObstacle();
        }
        if (hitPlayer)
        {
            BotController bc = GetComponent<BotController>();
            if (bc != null) bc.NotifyMissileHitPlayer();
        }

        // Orphan case: the owner connection is no longer valid, so no
        // client will ask the server to return from the explosion.
        bool wasOrphan = !Owner.IsValid;

        // Runs inline for the host, because the ObserversRpc below excludes the server; each call
        // no-ops unless this instance is the owner.
        ApplyExplosionHoldLocally(holdSeconds);
        StartExplosionHoldObserversRpc(holdSeconds);

        // With no owning client, the server releases the lock itself
        // once the hold has elapsed.
        if (wasOrphan)
        {
            // Only for orphans; a connected owner unlocks through
            // RequestReturnFromExplosionServerRpc instead.
            StartCoroutine(ServerAutoReturnAfterHold(holdSeconds));
        }
    }

    [ObserversRpc(ExcludeServer = true)]
    private void StartExplosionHoldObserversRpc(float holdSeconds)
    {
        ApplyExplosionHoldLocally(holdSeconds);
    }

    private void ApplyExplosionHoldLocally(float holdSeconds)
    {
        if (!IsOwner) return;
        localMissileInFlight      = false;
        localTrackedMissile       = null;
        waitingForExplosionReturn = true;
        explosionReturnTimer      = 0f;
        // Overwrites the Inspector field, so a later fallback in OnMissileHitHome uses the last
        // reported duration, not the original 2.5 s.
        explosionViewHoldSeconds  = holdSeconds;
    }

    // Server-side auto-return fallback for orphaned missiles.
    // Releases the player's lock after the explosion view-hold.
    private IEnumerator ServerAutoReturnAfterHold(float holdSeconds)
    {
        yield return new WaitForSeconds(holdSeconds);

        // Same game-over guard as the owner-driven return, so an orphaned missile cannot unlock a
        // player after the match ends.
        if (GameManager.Instance == null || !GameManager.Instance.IsGameOver)
            owner.SetLocked(false);
    }

    [ServerRpc]
    private void RequestReturnFromExplosionServerRpc()
    {
        // Skip the SetLocked(false) at end-of-game.
        if (GameManager.Instance == null || !GameManager.Instance.IsGameOver)
            owner.SetLocked(false);
        // Resets the host's own view inline because the observers RPC excludes the server.
        ApplyReturnToPlayerCamLocally();
        ReturnToPlayerCamObserversRpc();
    }

    // ObserversRpc so the owning client returns to their own camera.
    // ExcludeServer=true because the callers already reset the server's
    // view inline.
    [ObserversRpc(ExcludeServer = true)]
    private void ReturnToPlayerCamObserversRpc()
    {
        ApplyReturnToPlayerCamLocally();
    }

    private void ApplyReturnToPlayerCamLocally()
    {
        if (!IsOwner) return;
        localMissileInFlight = false;
        localTrackedMissile  = null;
        missileCam.ReturnToPlayer();
    }
}
