using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// The mecha's infinite defense battery — the in-world weapon of Missile Command (primary fire),
/// aimed from the head camera. Firing requests go to the server, which spawns an InterceptorShot
/// that flies out and detonates over a point past the crosshair; its blast clears whatever hostiles
/// are inside. Secondary fire is a held beam that drains a charge and destroys ground attackers in
/// its path. All of this only acts during an active Missile Command run (MayFire / MayLaser).
/// </summary>
public class InterceptorBattery : NetworkBehaviour
{
    [Header("Ballistics")]
    public float shotSpeed = 800f;          // m/s — easily outrunning MRBM reentry (battery 500–900)
    public float shotRange = 650f;          // raycast range for the aim point
    [Range(0f, 1f)] public float fireVolume = 0.3f;  // local weapon-FX volume (fire/empty/laser) — tuned to the game SFX level
    public float burstRadius = 40f;         // world-unit approximation of the interceptor's kill zone
    public float burstColumnHalfHeight = 500f; // the proximity burst sweeps this far up/down (atmospheric defense, no line-of-sight) — an overlap sphere alone misses hostiles above/below the burst point

    [Header("Wiring")]
    public GameObject shotPrefab;           // InterceptorShot object: mesh child + InterceptorShot component
    public GameObject burstVfxPrefab;       // burst shell (faction-tinted) — optional
    public AudioClip fireSound;
    public AudioClip emptySound;

    private PlayerController owner;

    // ---- Beam (secondary fire; hold RMB) ----
    public float laserRange = 450f;            // computed past MRBM (400m/s, 0.08 accel) cruise-to-range
    public float laserBurnSeconds = 4f;        // seconds of holding to drain a full charge to 0 (then it locks out)
    public float laserRefillSeconds = 9f;      // 0→1 recharge time; resume at laserUnlockAt after locking out
    public float laserUnlockAt = 0.3f;         // recharge threshold that lifts the lockout
    public float laserKillPad = 1.2f;          // kill band around the beam axis, added to each target's hit radius
    public float laserCooldownSeconds = 0.3f;  // spam floor between beam activations (beam ends → re-press)
    public float laserBeamSeconds = 0.12f;     // client beam linger after the last ray message (covers 0.05s cadence)
    private Quaternion srvAim = Quaternion.identity; // latest rate-limited aim ray (origin = head camera)
    /// <summary>
    /// Starting far in the past makes any hold count as stale until the first ray message arrives.
    /// </summary>
    private float srvLastMsg = -999f;                // server time of the last accepted beam message

    /// <summary>Current charge 0..1 — driven by the server; every client's battery reads it (HUD gauge).</summary>
    public readonly SyncVar<float> LaserCharge = new SyncVar<float>(1f);
    /// <summary>Set when the charge runs dry; cleared once it refills to laserUnlockAt.</summary>
    public readonly SyncVar<bool> LaserLocked = new SyncVar<bool>(false);
    /// <summary>Beam state mirrored to every client (firing/idle icons, effects).</summary>
    public readonly SyncVar<bool> LaserOn = new SyncVar<bool>(false);
    private bool srvHeld;            // server: the owner is currently holding the beam
    private Vector3 srvOrigin;       // latest beam origin (head camera) — for the observer render mirror
    private float nextRelayAt;

    private bool ownerHolding;       // owner decided to beam — drives renderer AND cadenced ServerRpcs
    private float nextBeamSendAt;
    private const float BeamMsgInterval = 0.05f;    // ≤20 ray messages/s
    private const float BeamStaleSeconds = 0.35f;   // server end-safety only (6 missed msgs)
    private McLaserStream stream;                   // local beam renderer, created on demand
    /// <summary>
    /// The buffer is shared by every battery instance.
    /// </summary>
    private static readonly List<McGroundAttacker> sweepBuffer = new();   // scratch — server sweeps don't nest

    /// <summary>Lazily creates the local beam renderer (none in batch mode).</summary>
    private McLaserStream EnsureStream()
    {
        // In batch mode this returns null, which is why every caller checks for null.
        if (stream == null && !Application.isBatchMode)
            stream = McLaserStream.Create(IsOwner, laserRange, transform);
        return stream;
    }
    public override void Awake()
    {
        base.Awake();
        owner = GetComponent<PlayerController>();
    }

    public bool MayFire()
    {
        if (owner == null || owner.IsSpectating.Value) return false;
        MissileCommandDirector dir = MissileCommandDirector.Instance;
        if (dir == null || !dir.IsActiveMode) return false;
        return dir.PhaseNow != MissileCommandDirector.Phase.Idle
            && dir.PhaseNow != MissileCommandDirector.Phase.Finished;
    }

    /// <summary>The beam's mode gate: same phase window as the interceptor; its own charge state is
    /// enforced on top of this.</summary>
    public bool MayLaser()
    {
        if (owner == null || owner.IsSpectating.Value) return false;
        MissileCommandDirector dir = MissileCommandDirector.Instance;
        if (dir == null || !dir.IsActiveMode) return false;
        return dir.PhaseNow != MissileCommandDirector.Phase.Idle
            && dir.PhaseNow != MissileCommandDirector.Phase.Finished;
    }

    private void Update()
    {
        // The server tick runs before the ownership check, so on a host the player's own battery
        // both simulates and reads input.
        if (IsServerInitialized) ServerBeamTick();

        if (!IsOwner) return;
        // Skipping input while chat is open also skips the release RPC. A beam held when chat
        // opens is then ended by the server's stale-message watchdog instead.
        if (ChatUI.IsComposing) return;

        OwnerBeamInput();

        // The beam input runs before this gate, so a release still reaches the server after the
        // run's phase ends.
        if (!MayFire()) return;

        if (Input.GetMouseButtonDown(0) || PadInput.FireDown)
        {
            // The client ammo check only chooses between the fire request and the empty click.
            // ServerFire rechecks ammo and owns the decrement.
            if (owner.McBatteryAmmo.Value > 0)
                RequestFireServerRpc(owner.cameraHolder.rotation);
            else
                // out of stock — wait for the next reload window
                PlayLocalSfx(emptySound, fireVolume);   // local-only click, no sim change — no server round trip
        }

        // Debug: call in a ground wave (G) / a smart bomb (J) now during a run — server-side like the battery
        if (Input.GetKeyDown(KeyCode.G)) RequestDebugGroundWaveServerRpc();
        if (Input.GetKeyDown(KeyCode.J)) RequestDebugSmartBombServerRpc();
    }

    [ServerRpc]
    private void RequestDebugSmartBombServerRpc()
    {
        MissileCommandDirector dir = MissileCommandDirector.Instance;
        if (dir != null) dir.ServerDebugSmartBomb();
    }

    [ServerRpc]
    private void RequestDebugGroundWaveServerRpc()
    {
        MissileCommandDirector dir = MissileCommandDirector.Instance;
        if (dir != null) dir.ServerDebugGroundWave();
    }
    // ---------------- the beam (owner RMB) ----------------

    private void OwnerBeamInput()
    {
        // The 0.001 margin stops the owner from requesting a beam on a charge that is effectively
        // empty. The server still applies its own checks each tick.
        bool want = MayLaser() && (Input.GetMouseButton(1) || PadInput.SecondaryHeld) &&
                    !LaserLocked.Value && LaserCharge.Value > 0.001f;
        Vector3 origin = owner.cameraHolder.position;
        Quaternion aim = owner.cameraHolder.rotation;

        if (want)
        {
            if (Time.time >= nextBeamSendAt)
            {
                nextBeamSendAt = Time.time + BeamMsgInterval;
                BeamHeldServerRpc(origin, aim);      // ≤20 rate-limited ray messages/s
            }

            // Set on every wanted frame, so the release RPC below fires exactly once, on the
            // transition to not wanting.
            ownerHolding = true;                                  // decided locally — no round trip
            McLaserStream s = EnsureStream();                     // owner's own renderer
            if (s != null) s.SetBeam(origin, aim);
        }
        else if (ownerHolding)
        {
            ownerHolding = false;
            BeamReleaseServerRpc();
        }
    }

    /// <summary>Owner → server: the latest beam ray, rate-limited by the owner (BeamMsgInterval).</summary>
    [ServerRpc]
    private void BeamHeldServerRpc(Vector3 origin, Quaternion aim) { ServerBeamHeld(origin, aim); }

    [ServerRpc]
    private void BeamReleaseServerRpc() { ServerBeamRelease(); }
    public void ServerBeamHeld(Vector3 origin, Quaternion aim)
    {
        // Public entry points can also be reached from non-server instances. The server state
        // below is touched only on the server.
        if (!IsServerInitialized) return;
        srvHeld = true;
        srvOrigin = origin;
        srvAim = aim;
        srvLastMsg = Time.time;
    }

    /// <summary>Releasing RMB drops the ray immediately instead of waiting for the BeamStaleSeconds watchdog.</summary>
    public void ServerBeamRelease()
    {
        if (!IsServerInitialized) return;
        srvHeld = false;
    }

    /// <summary>Bot-side twin of the OwnerBeamInput wire leg (no input, no ownership) — drives the SAME
    /// state machine (sweep, sync vars, relay); only the host holds bots.</summary>
    public void ServerBotBeam(Quaternion aim)
    {
        if (!IsServerInitialized) return;
        // If the head camera is missing, the ray starts 2 units above the player's transform.
        Vector3 origin = owner.cameraHolder != null ? owner.cameraHolder.position : transform.position + Vector3.up * 2f;
        ServerBeamHeld(origin, aim);
    }
    // ---------------- the beam's server lifecycle ----------------

    /// <summary>Drains the charge while the beam is held, refills it while idle, and sweeps and relays
    /// the ray while it is on.</summary>
    private void ServerBeamTick()
    {
        // The server honours a hold only while ray messages keep arriving. At the 0.05s cadence,
        // BeamStaleSeconds (0.35s) tolerates about six missed messages before the beam ends on its
        // own.
        float dt = Time.deltaTime;

        // ---- update the gauge, then sweep ----
        bool want = srvHeld && Time.time - srvLastMsg < BeamStaleSeconds
                    && !LaserLocked.Value && LaserCharge.Value > 0f && MayLaser();
        if (want)
        {
            // Linear drain with laserBurnSeconds = 4: a frame of 0.0167s removes about 0.0042
            // charge, so a full charge empties in 4s of holding. The 0.1 floor keeps a zero or
            // negative setting from dividing by zero.
            float next = LaserCharge.Value - dt / Mathf.Max(0.1f, laserBurnSeconds);
            if (next <= 0f)
            {
                next = 0f;
                LaserLocked.Value = true;    // dry — locked until it refills to laserUnlockAt
                want = false;
                srvHeld = false;             // hold must be released for any new ray
            }
            LaserCharge.Value = next;
        }
        else
        {
            if (LaserCharge.Value < 1f)
                LaserCharge.Value = Mathf.Min(1f, LaserCharge.Value + dt / Mathf.Max(0.1f, laserRefillSeconds));
            if (LaserLocked.Value && LaserCharge.Value >= laserUnlockAt) LaserLocked.Value = false;
        }

        // Writing only on change keeps the SyncVar from being marked dirty every frame.
        if (LaserOn.Value != want) LaserOn.Value = want;
        if (!want) return;           // idle traffic is zero

        ServerSweep(srvOrigin, srvAim * Vector3.forward);

        // The observer relay is a cheap, rate-limited event — only while the beam is on.
        if (Time.time >= nextRelayAt)
        {
            // The observer relay uses the same 0.05s cadence as the owner's ray messages.
            nextRelayAt = Time.time + BeamMsgInterval;
            BeamAimObserversRpc(srvOrigin, srvAim);
        }
        // the observers RPC excludes the server, so the server copy of another player's battery renders here
        if (!IsOwner) { McLaserStream s = EnsureStream(); if (s != null) s.SetBeam(srvOrigin, srvAim); }
    }

    private void ServerSweep(Vector3 origin, Vector3 dir)
    {
        MissileCommandDirector director = MissileCommandDirector.Instance;
        if (director == null) return;
        float end = McLaserStream.BeamEnd(origin, dir, laserRange, transform, out Vector3 normal);
        sweepBuffer.Clear();                                 // snapshot: kills deregister from the registry mid-iteration
        for (int i = 0; i < McGroundAttacker.Active.Count; i++)
        {
            McGroundAttacker a = McGroundAttacker.Active[i];
            if (a == null || !a.IsServerCopy) continue;      // only server copies are tested
            // This is the projection of the attacker onto the beam axis. dir comes from a rotation
            // applied to Vector3.forward, so it is unit length and the projection is in metres.
            float along = Vector3.Dot(a.transform.position - origin, dir);
            if (along < 0f || along > end) continue;                                // not between origin and beam end
            float r = a.HitRadius + laserKillPad;
            Vector3 off = a.transform.position - (origin + dir * along);
            // Squared distances avoid a square root. For example, HitRadius 2 plus the 1.2 pad
            // gives r = 3.2. A 3m offset gives 9 ≤ 10.24, so that attacker is hit.
            if (off.sqrMagnitude > r * r) continue;                                 // outside the kill band
            sweepBuffer.Add(a);
        }
        for (int i = 0; i < sweepBuffer.Count; i++)
            director.ServerRegisterGroundAttackerKill(sweepBuffer[i].Id, sweepBuffer[i].transform.position, owner);  // same kill path as a shot
    }

    /// <summary>Cheap visual relay to every other client. The owner already renders its own copy;
    /// this is the beam for everyone that isn't wielding it.</summary>
    [ObserversRpc(ExcludeServer = true)]
    private void BeamAimObserversRpc(Vector3 origin, Quaternion aim, Channel channel = Channel.Unreliable)
    {
        // The owner already drew this beam from its local input in OwnerBeamInput.
        if (IsOwner) return;
        McLaserStream s = EnsureStream();
        if (s != null) s.SetBeam(origin, aim);
    }

    // ---------------- ordinary fire ----------------

    [ServerRpc]
    private void RequestFireServerRpc(Quaternion aimRotation)
    {
        ServerFire(aimRotation);
    }

    /// <summary>Server-side fire entry point: a client ServerRpc wrapper and the bots' direct call (no client round trip needed).</summary>
    public void ServerFire(Quaternion aimRotation)
    {
        if (!IsServerInitialized) return;
        if (!MayFire()) return;
        if (owner.McBatteryAmmo.Value <= 0) return;  // out of ammo — no shot
        // The ammo SyncVar is decremented only here, on the server.
        owner.McBatteryAmmo.Value--;
        Vector3 origin = owner.cameraHolder != null ? owner.cameraHolder.position : transform.position + Vector3.up * 2f;
        Vector3 dir = aimRotation * Vector3.forward;
        float rayLen = shotRange;
        // Only the Default layer stops the aim ray. The 1m floor keeps the burst distance from
        // collapsing onto the muzzle.
        if (Physics.Raycast(origin, dir, out RaycastHit hit, shotRange, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            rayLen = Mathf.Max(1f, hit.distance);

        // Proximity bursts: the burst distance is planned against hostiles near the straight flight
        // line, not just the aim raycast, which would overshoot targets closer than the detonation
        // range.
        Vector3 muzzle = origin;
        float burstAt = InterceptorShot.PlanBatteryBurst(
            origin, dir, shotSpeed, rayLen, burstRadius, burstColumnHalfHeight, out int burstHits,
            owner != null && owner.IsBot);
        burstAt = Mathf.Min(burstAt, rayLen);   // safety: never burst past the aim point

        // Only the server's shot resolves hits. Observer copies exclude the server, so the host
        // never spawns the shot twice.
        SpawnShotLocally(muzzle, dir, burstAt, true);   // host sim — it resolves the burst's hit list
        SpawnShotObserversRpc(muzzle, dir, burstAt);    // everyone else gets fire feedback + FX only
    }

    /// <summary>Mirrored shot so every client sees the burst (the server's burst is its real detonation).</summary>
    [ObserversRpc(ExcludeServer = true)]
    private void SpawnShotObserversRpc(Vector3 origin, Vector3 direction, float burstAt)
    {
        SpawnShotLocally(origin, direction, burstAt, false);
    }

    private void SpawnShotLocally(Vector3 origin, Vector3 direction, float burstAt, bool serverResolvesHits)
    {
        PlayLocalSfx(fireSound, fireVolume);
        if (shotPrefab == null) return;
        GameObject s = Instantiate(shotPrefab, origin, Quaternion.LookRotation(direction));
        InterceptorShot shot = s.GetComponent<InterceptorShot>();
        // A prefab without an InterceptorShot is discarded, so a stray mesh is never left in the
        // scene.
        if (shot == null) { Destroy(s); return; }
        MissileCommandDirector dir = MissileCommandDirector.Instance;
        if (dir != null && dir.IsActiveMode) McContrail.Tint(s, dir.playerContrail);   // side color
        shot.LaunchAsBattery(origin, direction, shotSpeed, burstAt, burstRadius, burstColumnHalfHeight, owner, burstVfxPrefab, serverResolvesHits);
    }

    private void PlayLocalSfx(AudioClip clip, float volume = 1f)
    {
        if (clip == null) return;
        GameObject go = new GameObject("BatterySfx");
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        // Fully 2D playback, so weapon sounds play at the same volume regardless of where the
        // listener is.
        src.spatialBlend = 0f;
        src.volume = volume;
        src.Play();
        // The temporary object lives exactly as long as the clip.
        Destroy(go, clip.length);
    }
}
