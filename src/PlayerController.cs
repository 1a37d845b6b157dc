/*
 * Runs one networked player, human or bot, on FishNet. The server writes SyncVars for team, lock,
 * spectating, buffs, scores, crown and gauntlet state; the owning client reads input, moves a
 * CharacterController and drives its own HUD. Server methods reach the owner by running the local
 * version directly when IsOwner is true, or by a TargetRpc when the owner connection is valid;
 * ObserversRpcs push teleports, knockback, flicker and sounds to every client. OnStartServer and
 * OnStartClient subscribe to SyncVar changes so the views follow server writes. The server-side
 * death coroutine sets isDying, and unlocking, spectating and gauntlet turns wait for it to clear
 * or defer until it does.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Unity adds a CharacterController with this component, so the cc cached in Awake exists for the
/// movement, teleport and hop code that uses it without null checks.
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class PlayerController : NetworkBehaviour
{
    /// <summary>
    /// Each instance adds itself in Awake and removes itself in OnDestroy, so the list can hold
    /// controllers that are not spawned yet. Scoreboard, X-ray and leader lookups loop over it, and
    /// the Missile Command scan checks IsSpawned for that reason.
    /// </summary>
    public static readonly List<PlayerController> Active = new List<PlayerController>();

    [Header("Movement")]
    public float moveSpeed = 5f;
    public float jumpSpeed = 6f;
    /// <summary>
    /// Per-second change to yVelocity while not jumping. A jump uses jumpGravity instead, from
    /// takeoff until landing.
    /// </summary>
    public float gravity = -20f;
    /// <summary>
    /// Gates only the human jump in HandleMovement; ApplyBotMovement passes the bot's jump flag
    /// straight to StepMotion.
    /// </summary>
    public bool enableJumping = true;

    [Header("Mouse Look")]
    [Header("Sprint")]
    public float sprintMultiplier = 3.6f;
    /// <summary>
    /// Scales the raw mouse axis deltas. Gamepad look is scaled separately, at a fixed 150 degrees
    /// per second.
    /// </summary>
    public float sensitivity = 2f;

    [Header("Third Person")]
    public KeyCode thirdPersonToggleKey = KeyCode.Z;
    /// <summary>
    /// The local direction and the furthest distance from cameraHolder for the third-person camera.
    /// The default has a length of about 8.09 (the square root of 1.2² + 8²).
    /// </summary>
    public Vector3 thirdPersonOffset = new Vector3(0f, 1.2f, -8f);
    /// <summary>
    /// If a wall pulls the camera closer than this, ApplyThirdPersonCamera snaps it to zero
    /// distance, which gives a first-person view.
    /// </summary>
    public float minThirdPersonDistance = 2f;
    public Transform cameraHolder;

    // Persists across auto-respawn
    private static bool thirdPerson = true;
    /// <summary>
    /// Cached in Awake. While it reports IsActive, ApplyThirdPersonCamera leaves the camera alone,
    /// and it gets the camera's rest pose after every reposition.
    /// </summary>
    private MissileCamera missileCam;
    public GameObject hudCanvas;
    public Camera playerCamera;
    /// <summary>
    /// Server-side record of the player's last choice. It is set true on entering battle or being
    /// revealed for the gauntlet and false on spectate requests. ServerReassertChosenParticipation
    /// reads it at match start.
    /// </summary>
    private bool wantsToPlay;

    /// <summary>
    /// Team 1 is shown as red and team 2 as blue. Code that picks colors or materials treats any
    /// value other than 1 like team 2. The X-ray reveal skips team 0, and
    /// ServerReassertChosenParticipation treats 0 as needing a balanced team.
    /// </summary>
    public readonly SyncVar<int> Team = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    /// <summary>
    /// While true, the owner's Update skips movement, look and the camera unless
    /// clientPredictedUnlock is set. The HUD and X-ray updates run before that check, so they stay
    /// live while locked.
    /// </summary>
    public readonly SyncVar<bool> IsLocked = new SyncVar<bool>(false,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    /// <summary>
    /// Starts true, so a player counts as a spectator until OnStartServer picks a side.
    /// </summary>
    public readonly SyncVar<bool> IsSpectating = new SyncVar<bool>(true,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));

    [Header("Juggernaut Mode")]
    public readonly SyncVar<bool> IsJuggernaut = new SyncVar<bool>(false,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public GameObject juggernautCrownMarker;
    public AudioClip juggernautBonusTickSfx;
    public AudioClip juggernautCrownGainedSfx;
    public AudioClip juggernautCrownLostSfx;
    public float juggernautBonusTickBasePitch = 1f;
    public float juggernautBonusTickPitchStep = 0.12f;
    public AudioSource juggernautCrownSfxSource;
    public TMP_Text juggernautBonusText;
    /// <summary>
    /// Server Time.time when the current crown clock started, or -1 for no clock. Clients never
    /// compare it with their own clock; CrownHeldSecondsLocal only watches for the value to change.
    /// </summary>
    public readonly SyncVar<float> JuggernautCrownHeldSince = new SyncVar<float>(-1f,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    /// <summary>
    /// -1 means no tier has been shown yet. UpdateJuggernautBonusDisplay skips the tick sound for
    /// the first tier it records, so no tick plays at the moment the crown is gained.
    /// </summary>
    private int lastJuggernautBonusTier = -1;
    /// <summary>
    /// Server time after which the crown shield can block again. Zero means it is ready;
    /// ResetJuggernautShield sets it back to zero.
    /// </summary>
    private float juggernautShieldReadyAt;
    public float juggernautShieldCooldown = 20f;

    [Header("Precision Gauntlet (multiplayer race)")]
    public readonly SyncVar<int> GauntletCheckpointIndex = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    /// <summary>
    /// -1 means no attempt is running. Clients use only whether it is negative; the elapsed time
    /// comes from their own local stopwatch in GauntletLiveElapsedSeconds.
    /// </summary>
    public readonly SyncVar<float> GauntletAttemptStartTime = new SyncVar<float>(-1f,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<uint> GauntletAttemptStartTick = new SyncVar<uint>(0u,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<float> GauntletBestTime = new SyncVar<float>(-1f,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> GauntletRunsUsed = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<bool> IsGauntletTurnActive = new SyncVar<bool>(false,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));

    public float gauntletTurnAnnounceSeconds = 3f;

    /// <summary>
    /// Wipes this player's gauntlet progress so the next run starts from
    /// checkpoint zero with no best time and no runs used.
    /// </summary>
    public void ResetGauntletProgress()
    {
        // These SyncVars are server-write only, so the call does nothing on a client.
        if (!IsServerInitialized) return;
        GauntletCheckpointIndex.Value = 0;
        GauntletAttemptStartTime.Value = -1f;
        GauntletAttemptStartTick.Value = 0;
        GauntletBestTime.Value = -1f;
        GauntletRunsUsed.Value = 0;
        IsGauntletTurnActive.Value = false;
    }

    // Tells THIS player's client that they're waiting their turn in the
    // queue -- they can look around but only fire on their own turn.
    public void NotifyGauntletQueuedWhileWaiting()
    {
        // When the host's own player is the target, the effect runs directly. Otherwise it goes to
        // the owning connection by TargetRpc. If there is no valid owner connection, nothing is
        // sent.
        if (IsOwner) ApplyGauntletQueuedWhileWaitingLocally();
        else if (Owner.IsValid) NotifyGauntletQueuedWhileWaitingTargetRpc(Owner);
    }

    /// <summary>
    /// FishNet runs this only on the client whose connection is passed as conn, so other players
    /// never see the message.
    /// </summary>
    [TargetRpc]
    private void NotifyGauntletQueuedWhileWaitingTargetRpc(FishNet.Connection.NetworkConnection conn)
    {
        ApplyGauntletQueuedWhileWaitingLocally();
    }

    private void ApplyGauntletQueuedWhileWaitingLocally()
    {
        if (AnnouncementUI.Instance != null)
            AnnouncementUI.Instance.Show(
                "IN THE QUEUE — LOOK AROUND, YOU FIRE ON YOUR TURN",
                gauntletTurnAnnounceSeconds);
    }

    public void RevealForGauntletQueue()
    {
        // Does nothing unless this runs on the server and the player is still spectating, so a
        // racer who is already playing is not re-teamed or moved.
        if (!IsServerInitialized || !IsSpectating.Value) return;
        Team.Value = GameManager.Instance.GetBalancedTeam();
        IsSpectating.Value = false;
        wantsToPlay = true;
        // ApplySpectateNow turned the controller off. The teleport switches it off again for the
        // spawn hop, and the hop turns it back on when it ends.
        cc.enabled = true;
        // The teleport is delayed by one frame. Once it runs, it also starts the coroutine that
        // plays the match-start siren.
        StartCoroutine(TeleportNextFrame(GameManager.Instance.GetSpawnPoint(Team.Value)));
        // SetLocked ignores an unlock while isDying is set, so a player revealed during a death
        // stays locked until the death sequence clears it.
        SetLocked(false);
    }

    public void ActivateForGauntletTurn()
    {
        // Server only. A spectator is first revealed as a player, and a player already in battle
        // is only moved back to the team spawn point.
        if (!IsServerInitialized) return;

        if (IsSpectating.Value)
        {
            RevealForGauntletQueue();
        }
        else
        {
            // Already a battler -- just snap back to our fixed spot.
            Teleport(GameManager.Instance.GetSpawnPoint(Team.Value), false);
        }

        // This is set before the isDying check, so the waiting coroutine can later see whether the
        // turn was cancelled while the death ran.
        IsGauntletTurnActive.Value = true;

        // SetLocked refuses to unlock while the death sequence is still
        // running, so wait for it to finish and then complete the unlock and
        // the turn-start cue.
        if (isDying)
        {
            StartCoroutine(UnlockForGauntletTurnWhenDeathSequenceEnds());
            return;
        }

        SetLocked(false);
        NotifyGauntletTurnStarted();
    }

    private IEnumerator UnlockForGauntletTurnWhenDeathSequenceEnds()
    {
        while (isDying) yield return null;
        // Polls once per frame until the death clears. If the turn was ended in the meantime, it
        // gives up without unlocking or playing the start cue.
        if (!IsGauntletTurnActive.Value) yield break;
        SetLocked(false);
        NotifyGauntletTurnStarted();
    }

    // Tells THIS specific player's client that it's their turn.
    public void NotifyGauntletTurnStarted()
    {
        // Same local-or-TargetRpc routing as the other gauntlet notices.
        if (IsOwner) ApplyGauntletTurnStartedLocally();
        else if (Owner.IsValid) NotifyGauntletTurnStartedTargetRpc(Owner);
    }

    [TargetRpc]
    private void NotifyGauntletTurnStartedTargetRpc(FishNet.Connection.NetworkConnection conn)
    {
        ApplyGauntletTurnStartedLocally();
    }

    public void NotifyGauntletStartTimedOut()
    {
        // Tells only the racer whose turn was forfeited; other clients get no message.
        if (IsOwner) ApplyGauntletStartTimedOutLocally();
        else if (Owner.IsValid) NotifyGauntletStartTimedOutTargetRpc(Owner);
    }

    [TargetRpc]
    private void NotifyGauntletStartTimedOutTargetRpc(FishNet.Connection.NetworkConnection conn)
    {
        ApplyGauntletStartTimedOutLocally();
    }

    private void ApplyGauntletStartTimedOutLocally()
    {
        if (AnnouncementUI.Instance != null)
            AnnouncementUI.Instance.Show("TOO SLOW — TURN FORFEITED (DNF)",
                gauntletTurnAnnounceSeconds);
    }

    private void ApplyGauntletTurnStartedLocally()
    {
        if (AnnouncementUI.Instance != null)
            AnnouncementUI.Instance.Show("YOUR TURN — GO!", gauntletTurnAnnounceSeconds);
        // The checkpoint chime doubles as the audible cue that the turn has started.
        ApplyGauntletCheckpointSfxLocally();
    }

    // Fires from the server the moment this specific racer crosses a
    // checkpoint -- a short chime played only for the racer.
    public void NotifyGauntletCheckpointSfx()
    {
        if (IsOwner) ApplyGauntletCheckpointSfxLocally();
        else if (Owner.IsValid) NotifyGauntletCheckpointSfxTargetRpc(Owner);
    }

    [TargetRpc]
    private void NotifyGauntletCheckpointSfxTargetRpc(FishNet.Connection.NetworkConnection conn)
    {
        ApplyGauntletCheckpointSfxLocally();
    }

    private void ApplyGauntletCheckpointSfxLocally()
    {
        // The chime is a clip set on the GameManager. When there is no GameManager or no clip,
        // nothing plays.
        AudioClip clip = GameManager.Instance != null
            ? GameManager.Instance.gauntletCheckpointSfx
            : null;
        if (clip == null) return;
        // A throwaway object carries a 2D AudioSource (spatialBlend 0), so the chime plays at the
        // same volume wherever the camera is. It is destroyed once the clip length has passed.
        var go = new GameObject("GauntletCheckpointSfx");
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f;
        src.Play();
        Destroy(go, clip.length);
    }

    public void NotifyGauntletAttemptFinished(float finalTime, bool isNewBest)
    {
        // finalTime and isNewBest come from the server and are only shown here; this code keeps no
        // record of them.
        if (IsOwner) ApplyGauntletAttemptFinishedLocally(finalTime, isNewBest);
        else if (Owner.IsValid) NotifyGauntletAttemptFinishedTargetRpc(Owner, finalTime, isNewBest);
    }

    [TargetRpc]
    private void NotifyGauntletAttemptFinishedTargetRpc(
        FishNet.Connection.NetworkConnection conn, float finalTime, bool isNewBest)
    {
        ApplyGauntletAttemptFinishedLocally(finalTime, isNewBest);
    }

    private void ApplyGauntletAttemptFinishedLocally(float finalTime, bool isNewBest)
    {
        // Two-decimal format, so a finalTime of 12.3456 shows as "Finished: 12.35s".
        AnnouncementUI.Instance?.Show(
            isNewBest
                ? $"Finished: {finalTime:0.00}s — NEW BEST!"
                : $"Finished: {finalTime:0.00}s",
            3f);
    }

    [Header("Identity & Stats")]
    public readonly SyncVar<string> PlayerName = new SyncVar<string>("Player",
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> Kills = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> ShootDowns = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    /// <summary>
    /// Refilled to the director's batteryShotsPerRound by the server IsSpectating handler when a
    /// spectator joins during a live Missile Command round.
    /// </summary>
    public readonly SyncVar<int> McBatteryAmmo = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> McScore = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> McIntercepts = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> JuggernautScore = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public readonly SyncVar<int> GauntletBattleRings = new SyncVar<int>(0,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));

    [Header("Shield Buff")]
    public readonly SyncVar<bool> HasShield = new SyncVar<bool>(false,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    /// <summary>
    /// Length of the current shield grant, synced so every client can time its flash and countdown.
    /// At 0, EffectiveShieldSeconds falls back to shieldDuration.
    /// </summary>
    public readonly SyncVar<float> ShieldGrantSeconds = new SyncVar<float>(0f,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public float shieldDuration = 30f;
    public float shieldFlashWarningSeconds = 3f;
    public float shieldFlashInterval = 0.08f;

    [Header("Speed Buff")]
    public readonly SyncVar<bool> HasSpeedBoost = new SyncVar<bool>(false,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public float speedBoostMultiplier = 2f;
    public float speedBoostDuration = 30f;

    [Header("Double Damage Buff")]
    public readonly SyncVar<bool> HasDoubleDamage = new SyncVar<bool>(false,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));

    [Header("X-Ray Buff")]
    public readonly SyncVar<bool> HasXRay = new SyncVar<bool>(false,
        new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));
    public float xrayDuration = 60f;
    public GameObject xrayBeaconPrefab;

    [Header("Buff Active Indicators")]
    public ParticleSystem buffActiveShieldVfx;
    public ParticleSystem buffActiveDecoyVfx;
    public ParticleSystem buffActiveSpeedVfx;
    public ParticleSystem buffActiveDoubleDamageVfx;
    public ParticleSystem buffActiveXRayVfx;
    public TMP_Text buffCountdownText;
    /// <summary>
    /// A local display timer only. The decoy has no SyncVar here, so the indicator starts from the
    /// buff-result notice and simply runs for this long.
    /// </summary>
    public float decoyActiveIndicatorDuration = 30f;

    /// <summary>
    /// Each buff coroutine handle is kept so that granting the same buff again stops the earlier
    /// timer before a new one starts.
    /// </summary>
    private Coroutine shieldTimeoutRoutine;
    private Coroutine shieldFlashRoutine;
    public GameObject shieldBubble;
    private Coroutine speedBoostRoutine;
    private Coroutine xrayRoutine;
    private Coroutine buffCountdownRoutine;

    [Header("Buff Roulette")]
    public BuffRouletteUI buffRoulette;

    [Header("Respawn")]
    public float respawnInvincibilitySeconds = 2f;
    public KeyCode unstuckKey = KeyCode.K;
    public KeyCode forceBotUnstuckKey = KeyCode.B;

    [Header("Bot Override")]
    public int overrideTeam;

    /// <summary>
    /// Hold time DeathSequence uses when Die gets an explosionDuration of zero or less.
    /// </summary>
    public float defaultExplosionHoldSeconds = 2.5f;
    public float flickerDuration = 1.5f;
    public float flickerInterval = 0.1f;
    public AudioClip forceUnstuckSound;
    public AudioClip spawnSound;
    public AudioClip ownerSpawnSound;

    [Header("Spawn Hop")]
    public float spawnHopHeight = 3f;
    public float spawnHopDuration = 0.5f;

    [Header("Match Start")]
    public AudioClip matchStartSiren;
    public float matchStartSirenFadeOutSeconds = 1.5f;

    [Header("Hit Feedback Audio")]
    public AudioClip hitSound;
    public AudioClip botHitSound;

    [Header("Hit Knockback")]
    public float hitKnockbackDistance = 3f;
    public float hitKnockbackDuration = 0.4f;
    public float hitKnockbackHopHeight = 1.5f;

    /// <summary>
    /// Owner-only flag. It lets Update move before the server's unlock arrives, and the IsLocked
    /// handler in OnStartClient clears it whenever a lock comes in.
    /// </summary>
    private bool clientPredictedUnlock;
    /// <summary>
    /// Server Time.time until which Die ignores hits unless ignoreInvincibility is set. Teleport
    /// sets it to now plus respawnInvincibilitySeconds; crown grace can only push it later.
    /// </summary>
    private float invincibleUntil;
    /// <summary>
    /// Server-side, true from the start of DeathSequence until the spawn hop after respawn ends.
    /// SetLocked, RequestSpectateServerRpc, RequestUnstuckServerRpc and gauntlet turns all check
    /// it.
    /// </summary>
    private bool isDying;

    public bool IsDying => isDying;
    private bool isBot;
    public bool IsBot => isBot;
    public float NextTauntAllowedTime { get; set; }
    private CharacterController cc;
    private WarningSystem hitFeedback;
    private RadarGun gun;
    public RadarGun Gun => gun;
    /// <summary>
    /// Vertical speed while not jumping. It is reset to -1 whenever grounded, so the controller
    /// stays pressed to the floor and isGrounded stays true the next frame.
    /// </summary>
    private float yVelocity;
    /// <summary>
    /// Camera pitch in degrees, clamped to ±80 by both mouse look and bot aim, and reset to 0 by
    /// teleports.
    /// </summary>
    private float xRotation;

    // HUD child active states captured when entering spectator mode, restored
    // on every return to battle.
    private readonly Dictionary<GameObject, bool> hudChildStateBeforeSpectate = new Dictionary<GameObject, bool>();

    [Header("Spectator Mode")]
    public SpectatorCameraController spectatorCameraController;
    private MinimapUI minimap;
    public GameObject enterBattlePanel;
    public GameObject teamSelectPanel;
    public GameObject spectatorScorePanel;
    public TMP_Text spectatorTeam1ScoreText;
    public TMP_Text spectatorTeam2ScoreText;

    [Header("Team Colors")]
    public Renderer bodyRenderer;
    public Material team1Material;
    public Material team2Material;
    public Material shieldBubbleTeam1Material;
    public Material shieldBubbleTeam2Material;

    private bool spectatorUiActive;
    private TMP_Text spectatorMatchClockText;
    /// <summary>
    /// At or below 60 seconds left, the spectator match clock turns red.
    /// </summary>
    private const int SpectatorMatchClockWarnSeconds = 60;
    private TMP_Text spectatorModeText;
    private GameObject spectatorModeBanner;
    public const KeyCode SpectatorModeBannerToggleKey = KeyCode.M;

    // The mode banner auto-hides a few seconds after each mode change; M
    // toggles it by hand.
    private const float SpectatorModeBannerShowSeconds = 12f;
    /// <summary>
    /// Time.time at which the banner auto-hides, or -1 when no auto-hide is pending.
    /// </summary>
    private float spectatorModeBannerHideAt = -1f;
    private bool spectatorModeBannerHidden;
    /// <summary>
    /// The GameMode, as an int, that the banner last armed its show timer for. -1 forces a re-arm
    /// on the next refresh.
    /// </summary>
    private int spectatorModeBannerArmedFor = -1;
    private const float SpectatorModeBannerWidth = 900f;
    private const float SpectatorModeBannerMinHeight = 72f;
    private const float SpectatorModeBannerPadX = 16f;
    private const float SpectatorModeBannerPadY = 8f;
    /// <summary>
    /// Offset of the top of the spectator stack below the top of the canvas; negative values move
    /// down.
    /// </summary>
    private const float SpectatorModeBannerTop = -96f;
    private const float SpectatorStackGap = 6f;
    private GameObject spectatorJoinHint;
    private TMP_Text spectatorJoinHintText;
    private const float SpectatorJoinHintHeight = 60f;
    /// <summary>
    /// The join-hint state last written to the text. -1 forces the text to be rebuilt.
    /// </summary>
    private int spectatorJoinHintShownFor = -1;

    // Time at which the CharacterController was found disabled while the
    // player was unlocked and in battle (-1 = not currently stuck).
    private float ccDisabledSince = -1f;
    public float stuckControllerGraceSeconds = 1.5f;

    [Header("Jumping")]
    public float jumpHeight = 2.3f;
    /// <summary>
    /// Gravity used only during a jump. With jumpHeight 2.3 the takeoff speed is √(2 × 45 × 2.3) ≈
    /// 14.39 units/s, which reaches zero after about 0.32 s.
    /// </summary>
    public float jumpGravity = -45f;
    private bool jumping;
    private float jumpVelocity;

    private Coroutine flickerCoroutine;

    private bool shieldPersistsThroughHits;
    /// <summary>
    /// Only used when shieldPersistsThroughHits is set. TryConsumeShield counts it down, and a
    /// start value of 0 means hits never use the shield up.
    /// </summary>
    private int shieldHitsRemaining;

    private Coroutine decoyIndicatorRoutine;
    /// <summary>
    /// One beacon per revealed player, owned by this client only. Beacons are created on demand and
    /// destroyed when the player is no longer revealed.
    /// </summary>
    private readonly Dictionary<PlayerController, XRayBeacon> xrayBeacons
        = new Dictionary<PlayerController, XRayBeacon>();
    /// <summary>
    /// Scratch list reused every frame, so finding the beacons that are no longer needed does not
    /// allocate.
    /// </summary>
    private readonly List<PlayerController> staleXRayKeys
        = new List<PlayerController>();

    [Header("Nitro Boost HUD (Gauntlet ring modes)")]
    // Purely local fill update off the locally tracked missile's own
    // BoostCharge/BoostActive, or the interceptor laser charge in Missile
    // Command.
    public GameObject boostBarRoot;
    public UnityEngine.UI.Image boostBarFill;
    public Color boostBarReadyColor = new Color(0.3f, 0.8f, 1f);
    public Color boostBarActiveColor = new Color(1f, 0.85f, 0.2f);
    private TMP_Text boostBarLabel;

    [Header("Interceptor Laser HUD")]
    public TMP_Text interceptorStatusText;
    public Color interceptorReadyColor = new Color(0.4f, 1f, 0.4f);
    public Color interceptorCoolingColor = new Color(1f, 0.55f, 0.25f);

    // Local time at which the interceptor laser is ready again, set only by
    // the server's cooldown notification.
    private float interceptorReadyAtLocal;
    /// <summary>
    /// The last cooldown, kept at no less than 0.01 seconds.
    /// </summary>
    private float interceptorLastCooldown;

    public const string PlayerNamePrefsKey = "PlayerDisplayName";
    private const int MaxPlayerNameLength = 16;

    private const int MaxChatLength = 120;
    /// <summary>
    /// Per-player server-side gap between accepted chat messages.
    /// </summary>
    private const float ChatCooldownSeconds = 0.75f;
    private float nextChatAllowedTime;
    /// <summary>
    /// Set when a spectate request arrives during a death. DeathSequence then applies the spectate
    /// at its end instead of unlocking.
    /// </summary>
    private bool pendingSpectateRequest;

    // Local stopwatch driving the gauntlet attempt clock HUD: snapshot the
    // local clock the instant this client first observes a new attempt
    // start, then count up against Time.time.
    private float localGauntletAttemptStartRealtime = -1f;

    /// <summary>
    /// Local Time.time at which this client started counting the current crown hold, or -1 when no
    /// clock is running.
    /// </summary>
    private float localCrownHeldSinceRealtime = -1f;
    private float lastSeenCrownHeldSince = -1f;

    private void SetCameraListener(bool on)
    {
        // Only the owner's camera listener is turned on, so each client hears through one
        // AudioListener. Awake turns it off and OnStartClient turns it back on for the owner.
        AudioListener listener = playerCamera != null
            ? playerCamera.GetComponent<AudioListener>()
            : null;
        if (listener != null) listener.enabled = on;
    }

    public override void Awake()
    {
        cc = GetComponent<CharacterController>();
        hitFeedback = GetComponent<WarningSystem>();
        gun = GetComponent<RadarGun>();
        missileCam = GetComponent<MissileCamera>();
        // A player counts as a bot purely by having a BotController on the same object.
        isBot = GetComponent<BotController>() != null;
        minimap = GetComponent<MinimapUI>();
        // Added in Awake, before spawning, so Active can contain controllers that FishNet has not
        // spawned yet.
        Active.Add(this);
        SetCameraListener(false);
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        // The score panel's handlers on the GameManager, which outlives this player.
        if (GameManager.Instance != null)
        {
            // These are the method-group handlers added by the owner in OnStartClient. For
            // non-owners that never added them, removing a handler that was not added has no
            // effect.
            GameManager.Instance.Team1Score.OnChange -= OnMatchScoreChanged;
            GameManager.Instance.Team2Score.OnChange -= OnMatchScoreChanged;
            GameManager.Instance.Mode.OnChange -= OnMatchModeChanged;
        }

        // On the server, a destroyed player is dropped from the Juggernaut and gauntlet
        // bookkeeping, just as if they had started spectating.
        if (IsServerInitialized && GameManager.Instance != null)
        {
            GameManager.Instance.OnPlayerBecameUnavailableForJuggernaut(this);
            GameManager.Instance.OnPlayerBecameUnavailableForGauntlet(this);
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        IsSpectating.OnChange += (_, spectating, asServer) =>
        {
            // In host mode the change callback also runs for the client side; this filter limits
            // the handler to the server pass.
            if (!asServer) return;
            if (GameManager.Instance == null) return;

            // Going to spectate takes the player out of Juggernaut and gauntlet bookkeeping.
            // Coming back to play only refills Missile Command ammo.
            if (spectating)
            {
                GameManager.Instance.OnPlayerBecameUnavailableForJuggernaut(this);
                GameManager.Instance.OnPlayerBecameUnavailableForGauntlet(this);
                return;
            }

            var missileCommand = MissileCommandDirector.Instance;
            // A player who joins during a live Missile Command round gets a full battery instead
            // of waiting for the next round.
            if (missileCommand != null && missileCommand.IsActiveMode
                && missileCommand.RoundIsUnderway)
            {
                McBatteryAmmo.Value = missileCommand.batteryShotsPerRound;
            }
        };

        // Humans only: entering or leaving spectating asks the bootstrap to reconcile the roster
        // and writes a log entry with the owner's client id and the current mode.
        if (!isBot)
        {
            IsSpectating.OnChange += (_, spectating, asServer) =>
            {
                if (!asServer) return;
                NetworkBootstrap.Instance?.RequestRosterReconcile();
                if (Owner.IsValid && GameManager.Instance != null)
                    ServerEventLog.SpectateChanged(
                        Owner.ClientId, spectating, GameManager.Instance.Mode.Value.ToString());
            };
        }

        // On a dedicated server, human players without an override team start as spectators with
        // the controller off, moved to a fixed position.
        if (NetworkBootstrap.IsDedicatedServer && overrideTeam <= 0)
        {
            IsSpectating.Value = true;
            wantsToPlay = false;
            cc.enabled = false;
            transform.position = new Vector3(500f, -500f, -147f);
        }
        else
        {
            IsSpectating.Value = false;
            wantsToPlay = true;
            // An override team always wins. Otherwise the GameManager chooses a team from the
            // owner's client id.
            Team.Value = overrideTeam > 0
                ? overrideTeam
                : GameManager.Instance.GetTeam(Owner.ClientId);

            // Bots pick a random callsign once, at spawn.
            if (isBot)
                PlayerName.Value = BotController.PickRandomBotName();

            // Humans joining during the gauntlet go straight into the racer queue.
            if (!isBot && GameManager.Instance.Mode.Value ==
                GameManager.GameMode.PracticeGauntlet)
                GameManager.Instance.EnqueueGauntletRacer(this);

            // The teleport is delayed one frame; it also starts the coroutine that waits for the
            // match to begin and then plays the siren.
            StartCoroutine(TeleportNextFrame(
                GameManager.Instance.GetSpawnPoint(Team.Value)));
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        if (IsOwner)
        {
            SetCameraListener(true);

            // A saved display name is sent to the server for trimming and filtering. A blank one
            // sends nothing, so the server's default name stays.
            string publicChatName = PlayerPrefs.GetString(PlayerNamePrefsKey, "");
            if (!string.IsNullOrWhiteSpace(publicChatName))
                RequestSetPlayerNameServerRpc(publicChatName);

            // The cursor is locked only when the connection UI is absent or hidden and the player
            // is not spectating, so menus keep a usable pointer.
            var connectionUi = FindObjectOfType<NetworkBootstrap>();
            if ((connectionUi == null || !connectionUi.gameObject.activeInHierarchy)
                && !IsSpectating.Value)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            if (GameManager.Instance != null)
            {
                // Owner only: score and mode changes refresh the spectator panel. OnDestroy
                // removes these handlers again.
                GameManager.Instance.Team1Score.OnChange += OnMatchScoreChanged;
                GameManager.Instance.Team2Score.OnChange += OnMatchScoreChanged;
                GameManager.Instance.Mode.OnChange += OnMatchModeChanged;
                RefreshSpectatorScore();
            }

            // Attaches click sounds to the buttons under this player's object.
            ButtonClickSfx.Instance?.WireButtonsUnder(gameObject);
        }
        else
        {
            // Copies of other players keep their body visible but lose camera, HUD and spectator
            // camera, so each client renders only its own view.
            if (playerCamera != null) playerCamera.gameObject.SetActive(false);
            if (hudCanvas != null) hudCanvas.SetActive(false);
            if (spectatorCameraController != null)
                spectatorCameraController.enabled = false;
        }

        // Body visibility changes on every client. The spectator or battle UI switches only for
        // the owner.
        IsSpectating.OnChange += (_, spectating, _) =>
        {
            ApplySpectatingBodyVisibility(spectating);
            if (IsOwner) UpdateSpectatorState(spectating);
        };
        // Also applied once now with the current value, so a client that joins mid-match starts
        // with the right view even without a later change.
        ApplySpectatingBodyVisibility(IsSpectating.Value);

        if (IsOwner) UpdateSpectatorState(IsSpectating.Value);

        Team.OnChange += (_, newTeam, _) => ApplyTeamColor(newTeam);
        ApplyTeamColor(Team.Value);

        // Everyone sees the crown marker change. The owner also hears the gain or loss sound and
        // has its tier display reset.
        IsJuggernaut.OnChange += (_, isJuggernaut, _) =>
        {
            if (juggernautCrownMarker != null) juggernautCrownMarker.SetActive(isJuggernaut);
            if (IsOwner)
            {
                PlayJuggernautOneShot(isJuggernaut ? juggernautCrownGainedSfx : juggernautCrownLostSfx);
                // Resetting to -1 stops the first tier after gaining the crown from ticking
                // straight away.
                lastJuggernautBonusTier = -1;
                if (!isJuggernaut && juggernautBonusText != null) juggernautBonusText.text = "";
            }
        };
        if (juggernautCrownMarker != null) juggernautCrownMarker.SetActive(IsJuggernaut.Value);

        PlayerHats.Attach(this);

        HasShield.OnChange += (_, newValue, _) => ApplyShieldVisuals(newValue);
        // GrantShield writes the grant length before HasShield. When a shield is granted again
        // while one is up, HasShield does not change, so this handler restarts the flash and
        // countdown with the new length.
        ShieldGrantSeconds.OnChange += (_, _, _) => { if (HasShield.Value) ApplyShieldVisuals(true); };
        ApplyShieldVisuals(HasShield.Value);

        // Speed boost shows an owner-only particle indicator and a countdown of the configured
        // duration. The server runs its own timer for the actual expiry.
        HasSpeedBoost.OnChange += (_, newValue, _) =>
        {
            if (IsOwner && buffActiveSpeedVfx != null) buffActiveSpeedVfx.gameObject.SetActive(newValue);
            if (IsOwner)
            {
                if (newValue) StartBuffCountdown(speedBoostDuration);
                else StopBuffCountdown();
            }
        };
        if (IsOwner && buffActiveSpeedVfx != null) buffActiveSpeedVfx.gameObject.SetActive(HasSpeedBoost.Value);
        if (IsOwner && HasSpeedBoost.Value) StartBuffCountdown(speedBoostDuration);

        HasDoubleDamage.OnChange += (_, newValue, _) =>
        {
            if (IsOwner && buffActiveDoubleDamageVfx != null) buffActiveDoubleDamageVfx.gameObject.SetActive(newValue);
            // Double damage has no timer, so the countdown slot shows fixed text until the shot
            // clears it.
            if (IsOwner)
            {
                // Stays on until fired, not a timed buff -- show a static "ONE SHOT"
                // indicator while held instead of a running countdown.
                if (newValue) ShowStaticBuffText("ONE SHOT");
                else StopBuffCountdown();
            }
        };
        if (IsOwner && buffActiveDoubleDamageVfx != null) buffActiveDoubleDamageVfx.gameObject.SetActive(HasDoubleDamage.Value);
        if (IsOwner && HasDoubleDamage.Value) ShowStaticBuffText("ONE SHOT");
        HasXRay.OnChange += (_, newValue, _) =>
        {
            // X-ray follows the same pattern as the speed boost, counting down xrayDuration
            // locally while the server times the real expiry.
            if (IsOwner && buffActiveXRayVfx != null) buffActiveXRayVfx.gameObject.SetActive(newValue);
            if (IsOwner)
            {
                if (newValue) StartBuffCountdown(xrayDuration);
                else StopBuffCountdown();
            }
        };
        if (IsOwner && buffActiveXRayVfx != null) buffActiveXRayVfx.gameObject.SetActive(HasXRay.Value);
        if (IsOwner && HasXRay.Value) StartBuffCountdown(xrayDuration);

        // Keep the ring highlight in step with this racer's checkpoint
        // progress while their turn is active.
        GauntletCheckpointIndex.OnChange += (_, _, _) =>
        {
            // Checkpoint changes only move the ring highlight while this racer's turn is active,
            // so a racer waiting in the queue changes nothing.
            if (IsGauntletTurnActive.Value && GameManager.Instance != null)
                GameManager.Instance.RefreshGauntletRingHighlightFor(this);
        };

        IsGauntletTurnActive.OnChange += (_, newValue, _) =>
        {
            if (newValue && GameManager.Instance != null)
                GameManager.Instance.RefreshGauntletRingHighlightFor(this);
            // Every client refreshes the ring highlight for the new racer, but only the racer sees
            // the announcement.
            if (newValue && IsOwner)
                AnnouncementUI.Instance?.Show("YOUR TURN!", 2.5f);
        };

        IsLocked.OnChange += (_, newValue, _) =>
        {
            // A server lock overrides any unlock the client guessed at, so movement stops again at
            // once.
            if (newValue) clientPredictedUnlock = false;
        };
    }

    private void ApplySpectatingBodyVisibility(bool spectating)
    {
        if (bodyRenderer != null) bodyRenderer.enabled = !spectating;
    }

    private void UpdateSpectatorState(bool spectating)
    {
        // Called only for the owner. Spectating builds the free or race camera UI; leaving it
        // restores the battle camera and HUD.
        if (spectating) EnterSpectatorMode();
        else ActivateBattleView();
    }

    private void EnterSpectatorMode()
    {
        // Any missile camera view is pulled back to the player first, so the spectator camera does
        // not start from a missile.
        if (missileCam != null) missileCam.ReturnToPlayer();
        if (playerCamera != null) playerCamera.gameObject.SetActive(true);

        if (spectatorCameraController != null)
        {
            // During a race the race director supplies the view. Otherwise the anchor is computed
            // here with a 150-unit distance and a 50-degree pitch.
            if (RaceDirector.Active)
            {
                RaceDirector.Instance.SpectatorOverview(
                    out Vector3 anchor, out float yaw, out float distance, out float pitch);
                spectatorCameraController.Activate(anchor, yaw, distance, pitch);
            }
            else
            {
                spectatorCameraController.Activate(ComputeSpectatorAnchor(),
                    SpectatorStartYaw(), 150f, 50f);
            }
        }

        // Keep the minimap showing while spectating: hide every other HUD
        // child instead of the whole canvas when the minimap lives inside it.
        GameObject minimapPanel = minimap != null ? minimap.panel : null;
        // The spectatorUiActive check stops a second entry from recording HUD children that are
        // already hidden, which would replace their saved states with false and lose the
        // originals.
        if (hudCanvas != null && !spectatorUiActive)
        {
            // When the minimap panel sits inside the HUD, only the path down to it stays active.
            // Otherwise the whole HUD canvas is hidden.
            if (minimapPanel != null && minimapPanel.transform.IsChildOf(hudCanvas.transform))
            {
                hudChildStateBeforeSpectate.Clear();
                HideAllButPathTo(hudCanvas.transform, minimapPanel.transform);
                hudCanvas.SetActive(true);
            }
            else
            {
                hudCanvas.SetActive(false);
            }
        }

        if (enterBattlePanel != null) enterBattlePanel.SetActive(true);
        if (teamSelectPanel != null) teamSelectPanel.SetActive(false);
        if (spectatorScorePanel != null) spectatorScorePanel.SetActive(true);

        spectatorUiActive = true;
        // Force the mode banner to re-arm for this spectate session.
        spectatorModeBannerArmedFor = -1;
        RefreshSpectatorScore();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    // The free cam's opening yaw: faces the defenders' end of the arena in
    // Missile Command, straight ahead otherwise.
    private float SpectatorStartYaw()
    {
        var missileCommand = MissileCommandDirector.Instance;
        // Without an active Missile Command director the camera faces yaw 0. Otherwise it faces 0
        // or 180 depending on which end the defenders hold.
        if (missileCommand == null || !missileCommand.IsActiveMode) return 0f;
        return missileCommand.DefendersOnLowZ.Value ? 0f : 180f;
    }

    // Missile Command: the mean of the generated metro centers. Otherwise the
    // playing player closest to the mean of every playing player's position,
    // snapped to the ground, falling back to GameManager.SpectatorAnchor and
    // then to the camera's own position.
    private Vector3 ComputeSpectatorAnchor()
    {
        var missileCommand = MissileCommandDirector.Instance;
        // Example: two metros at (0,0,0) and (100,0,40) give an anchor of (50,0,20). The metros'
        // height is kept as it is, with no ground snap.
        if (missileCommand != null && missileCommand.IsActiveMode && missileCommand.metroCount > 0)
        {
            Vector3 metroSum = Vector3.zero;
            for (int i = 0; i < missileCommand.metroCount; i++)
                metroSum += missileCommand.MetroCenter(i);
            return metroSum / missileCommand.metroCount;
        }

        int count = 0;
        Vector3 sum = Vector3.zero;
        foreach (var controller in FindObjectsOfType<PlayerController>())
        {
            // Skips this player and every spectator, so the average covers only players in battle.
            if (controller == this || controller.IsSpectating.Value)
                continue;
            sum += controller.transform.position;
            count++;
        }

        if (count > 0)
        {
            // Example: players at x = 0, 10 and 50 average to x = 20. The player at x = 10 is
            // nearest (distance 10, against 20 and 30), so the camera centers on a real player
            // rather than empty space between groups.
            Vector3 average = sum / count;
            Vector3 pick = average;
            float best = float.MaxValue;
            foreach (var controller in FindObjectsOfType<PlayerController>())
            {
                if (controller == this || controller.IsSpectating.Value)
                    continue;
                float d = (controller.transform.position - average).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    pick = controller.transform.position;
                }
            }

            // Only the height is replaced by the ground height under the chosen point; x and z
            // stay those of the chosen player.
            if (GameManager.Instance != null)
                pick.y = GameManager.Instance.GetGroundHeight(pick.x, pick.z);
            return pick;
        }

        if (GameManager.Instance != null)
        {
            Vector3 anchor = GameManager.Instance.SpectatorAnchor;
            anchor.y = GameManager.Instance.GetGroundHeight(anchor.x, anchor.z);
            return anchor;
        }

        // Last resort when there are no players in battle and no GameManager.
        return playerCamera != null ? playerCamera.transform.position : transform.position;
    }

    // Countdown to the whole-session match end -- see GameManager.MatchSecondsRemaining.
    // Hidden entirely once the server stops ticking it (-1).
    private void RefreshSpectatorMatchClock()
    {
        if (GameManager.Instance == null) return;
        int seconds = GameManager.Instance.MatchSecondsRemaining.Value;

        // A negative value hides the clock and returns early, so the clock is not created until a
        // real countdown exists.
        if (seconds < 0)
        {
            if (spectatorMatchClockText != null)
                spectatorMatchClockText.gameObject.SetActive(false);
            return;
        }

        // Created on first use; this can fail when the scoreboard text or its canvas is missing,
        // and the null check below covers that case.
        BuildSpectatorMatchClockIfNeeded();
        if (spectatorMatchClockText == null) return;

        // A showing announcement that can't share the slot with the clock
        // hides the clock until it fades out.
        bool suppressForAnnouncement = AnnouncementUI.Instance != null
            && AnnouncementUI.Instance.IsShowing
            && !AnnouncementUI.Instance.CoexistsWithClock;
        if (suppressForAnnouncement)
        {
            spectatorMatchClockText.gameObject.SetActive(false);
            return;
        }

        spectatorMatchClockText.gameObject.SetActive(true);
        spectatorMatchClockText.text = ScoreHUD.FormatMatchClock(seconds);
        // For example, 45 seconds shows in red and 61 seconds in white.
        spectatorMatchClockText.color = seconds <= SpectatorMatchClockWarnSeconds
            ? new Color(1f, 0.3f, 0.25f)
            : Color.white;
    }

    private void ToggleSpectatorModeBanner()
    {
        // A manual toggle also cancels any pending auto-hide, so a banner shown by hand stays up
        // until toggled again.
        spectatorModeBannerHidden = !spectatorModeBannerHidden;
        spectatorModeBannerHideAt = -1f;
        ApplySpectatorModeBannerVisibility();
    }

    private void ApplySpectatorModeBannerVisibility()
    {
        if (spectatorModeBanner == null) return;
        bool show = !spectatorModeBannerHidden;
        if (spectatorModeBanner.activeSelf != show) spectatorModeBanner.SetActive(show);
        LayoutSpectatorStackBelowBanner();
    }

    private void TickSpectatorModeBannerAutoHide()
    {
        // Runs only when the banner is visible and an auto-hide time is pending.
        if (spectatorModeBannerHidden || spectatorModeBannerHideAt < 0f) return;
        if (Time.time < spectatorModeBannerHideAt) return;
        spectatorModeBannerHidden = true;
        spectatorModeBannerHideAt = -1f;
        ApplySpectatorModeBannerVisibility();
    }

    private void RefreshSpectatorModeBanner()
    {
        if (GameManager.Instance == null) return;
        BuildSpectatorModeBannerIfNeeded();
        if (spectatorModeText == null || spectatorModeBanner == null) return;

        GameManager.GameMode liveMode = GameManager.Instance.Mode.Value;
        // A new mode re-arms the banner. For example, switching from Juggernaut to Missile Command
        // shows it again and sets it to hide 12 seconds later.
        if ((int)liveMode != spectatorModeBannerArmedFor)
        {
            spectatorModeBannerArmedFor = (int)liveMode;
            spectatorModeBannerHidden = false;
            spectatorModeBannerHideAt = Time.time + SpectatorModeBannerShowSeconds;
        }
        bool bannerVisible = !spectatorModeBannerHidden;
        if (spectatorModeBanner.activeSelf != bannerVisible)
            spectatorModeBanner.SetActive(bannerVisible);

        // Mode name on top, a smaller one-line description below it.
        string modeName = NetworkBootstrap.HostModeDisplayName(liveMode);
        string description = NetworkBootstrap.ModeBlurb(liveMode);
        // When the mode has a description, it goes on a second line at 76% size in a lighter
        // color; otherwise the banner shows only the mode name in capitals.
        spectatorModeText.text = string.IsNullOrEmpty(description)
            ? modeName.ToUpperInvariant()
            : modeName.ToUpperInvariant()
                + System.Environment.NewLine
                + "<size=76%><color=#EAEEF5>" + description + "</color></size>";

        FitSpectatorModeBannerToText();
    }

    // Sizes the banner to whatever height its text actually needs.
    private void FitSpectatorModeBannerToText()
    {
        if (spectatorModeBanner == null || spectatorModeText == null) return;
        RectTransform bannerRt = (RectTransform)spectatorModeBanner.transform;
        // The preferred size is measured at the text's usable width (banner width minus padding on
        // both sides), so wrapped lines add height.
        float availableTextWidth = bannerRt.sizeDelta.x - SpectatorModeBannerPadX * 2f;
        Vector2 preferred = spectatorModeText.GetPreferredValues(
            spectatorModeText.text, availableTextWidth, 0f);
        float desiredHeight = Mathf.Max(SpectatorModeBannerMinHeight,
            preferred.y + SpectatorModeBannerPadX);
        // The size is written only when it differs, so calling this every frame does not redo the
        // layout with the same values.
        if (!Mathf.Approximately(bannerRt.sizeDelta.y, desiredHeight))
            bannerRt.sizeDelta = new Vector2(bannerRt.sizeDelta.x, desiredHeight);
        LayoutSpectatorStackBelowBanner();
    }

    // Re-stacks the spectator HUD band top-down: join hint, mode banner, then
    // the match clock / announcement slot below them.
    private void LayoutSpectatorStackBelowBanner()
    {
        if (spectatorModeBanner == null) return;
        RectTransform modeRt = (RectTransform)spectatorModeBanner.transform;

        // The stack starts at the fixed top offset and moves down further if the leaderboard
        // reaches lower than that.
        float nextTopY = SpectatorModeBannerTop;
        float leaderboardBottom = SpectatorCameraController.LeaderboardBottomY;
        // NaN means no leaderboard position is known, so the fixed top is used. Example: a
        // leaderboard bottom at -120 moves the start to min(-96, -126) = -126.
        if (!float.IsNaN(leaderboardBottom))
            nextTopY = Mathf.Min(nextTopY, leaderboardBottom - SpectatorStackGap);

        if (spectatorJoinHint != null && spectatorJoinHint.activeSelf)
        {
            RectTransform hintRt = (RectTransform)spectatorJoinHint.transform;
            if (!Mathf.Approximately(hintRt.anchoredPosition.y, nextTopY))
                hintRt.anchoredPosition = new Vector2(hintRt.anchoredPosition.x, nextTopY);
            // With the example start of -126 and a 60-high hint, the banner moves to -126 - 66 =
            // -192.
            nextTopY -= hintRt.sizeDelta.y + SpectatorStackGap;
        }

        if (!Mathf.Approximately(modeRt.anchoredPosition.y, nextTopY))
            modeRt.anchoredPosition = new Vector2(modeRt.anchoredPosition.x, nextTopY);
        // A hidden banner takes up no height, so the clock and announcements move up. In the
        // example, a visible 72-high banner puts the clock at -192 - 72 - 6 = -270.
        float modeHeight = spectatorModeBanner.activeSelf ? modeRt.sizeDelta.y : 0f;
        float nextBottomY = nextTopY - modeHeight - SpectatorStackGap;

        if (spectatorMatchClockText != null)
        {
            RectTransform clockRt = (RectTransform)spectatorMatchClockText.transform;
            Vector2 target = new Vector2(clockRt.anchoredPosition.x, nextBottomY);
            if (clockRt.anchoredPosition != target) clockRt.anchoredPosition = target;
        }

        // The announcement UI is given the same slot as the clock, so the two stack under the
        // banner together.
        AnnouncementUI.Instance?.MoveToSpectatorSlot(nextBottomY);
    }

    private void BuildSpectatorModeBannerIfNeeded()
    {
        // Built at most once. It is parented to the scoreboard's canvas and not built when that
        // text or canvas is missing; callers null-check the result.
        if (spectatorModeBanner != null) return;
        // Parent the banner to the same canvas the spectator scoreboard lives on.
        if (spectatorTeam1ScoreText == null) return;
        Canvas targetCanvas = spectatorTeam1ScoreText.canvas;
        if (targetCanvas == null) return;

        spectatorModeBanner = new GameObject("SpectatorModeBanner", typeof(RectTransform));
        var rt = (RectTransform)spectatorModeBanner.transform;
        rt.SetParent(targetCanvas.transform, false);
        // Top-center anchors and a top pivot make anchoredPosition.y the distance of the banner's
        // top edge below the canvas top, which the stack layout relies on.
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, SpectatorModeBannerTop);
        rt.sizeDelta = new Vector2(SpectatorModeBannerWidth, SpectatorModeBannerMinHeight);

        var bg = spectatorModeBanner.AddComponent<UnityEngine.UI.Image>();
        bg.color = new Color(0f, 0f, 0f, 0.55f);
        // Banner and text have raycastTarget off, so they never block clicks on the spectator UI
        // beneath them.
        bg.raycastTarget = false;

        var textGo = new GameObject("SpectatorModeText", typeof(RectTransform));
        var textRt = (RectTransform)textGo.transform;
        textRt.SetParent(rt, false);
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = new Vector2(SpectatorModeBannerPadX, SpectatorModeBannerPadY);
        textRt.offsetMax = new Vector2(-SpectatorModeBannerPadX, -SpectatorModeBannerPadY);

        spectatorModeText = textGo.AddComponent<TextMeshProUGUI>();
        spectatorModeText.fontSize = 28f;
        spectatorModeText.fontStyle = FontStyles.Bold;
        spectatorModeText.alignment = TextAlignmentOptions.Top;
        spectatorModeText.color = new Color(1f, 0.72f, 0.28f);
        spectatorModeText.raycastTarget = false;
    }

    private void RefreshSpectatorJoinHint()
    {
        // Called every frame while the spectator UI is active. The text is rebuilt only when the
        // hint state changes.
        BuildSpectatorJoinHintIfNeeded();
        if (spectatorJoinHint == null) return;

        // The first time it is shown, the stack is laid out again so the banner moves down below
        // the hint.
        if (!spectatorJoinHint.activeSelf)
        {
            spectatorJoinHint.SetActive(true);
            LayoutSpectatorStackBelowBanner();
        }

        // 0 = free cam, 1 = following a player, 2 = riding along with a racer,
        // 3 = stepped out of a race.
        int hintState = RaceDirector.Active && RaceDirector.Instance.SteppedOut
            ? (RaceDirector.Instance.RidingAlong ? 2 : 3)
            : (SpectatorCameraController.IsFollowing ? 1 : 0);
        if (hintState == spectatorJoinHintShownFor) return;
        spectatorJoinHintShownFor = hintState;

        // The prompt asks for ESC twice in states 1 and 2 and once in states 0 and 3.
        string escPrompt = hintState == 1 || hintState == 2
            ? "<color=#FFFFFF>ESC</color> twice"
            : "<color=#FFFFFF>ESC</color>";
        string controls;
        switch (hintState)
        {
            case 3:
                controls = "WASD pan  ·  wheel zoom  ·  drag to look  ·  F ride with a racer  ·  H all keys";
                break;
            case 2:
                controls = "F next racer  ·  ESC free camera  ·  H all keys";
                break;
            case 1:
                controls = "Wheel zoom  ·  drag to look  ·  F next player  ·  H all keys";
                break;
            default:
                controls = "WASD pan  ·  wheel zoom  ·  drag to look  ·  F follow a player  ·  H all keys";
                break;
        }

        spectatorJoinHintText.text = "SPECTATING  —  press " + escPrompt
            + ", then <color=#FFFFFF>ENTER GAME</color> to play"
            + System.Environment.NewLine
            + "<size=62%><color=#C9D2DE>" + controls + "</color></size>";

        RectTransform hintRt = (RectTransform)spectatorJoinHint.transform;
        float availableTextWidth = hintRt.sizeDelta.x - SpectatorModeBannerPadX * 2f;
        // Height is the measured text height plus 12. The layout is redone only when that height
        // changes.
        float desiredHeight = spectatorJoinHintText.GetPreferredValues(
            spectatorJoinHintText.text, availableTextWidth, 0f).y + 12f;
        if (!Mathf.Approximately(hintRt.sizeDelta.y, desiredHeight))
        {
            hintRt.sizeDelta = new Vector2(hintRt.sizeDelta.x, desiredHeight);
            LayoutSpectatorStackBelowBanner();
        }
    }

    private void BuildSpectatorJoinHintIfNeeded()
    {
        if (spectatorJoinHint != null) return;
        if (spectatorTeam1ScoreText == null) return;
        Canvas targetCanvas = spectatorTeam1ScoreText.canvas;
        if (targetCanvas == null) return;

        spectatorJoinHint = new GameObject("SpectatorJoinHint", typeof(RectTransform));
        var rt = (RectTransform)spectatorJoinHint.transform;
        rt.SetParent(targetCanvas.transform, false);
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, SpectatorModeBannerTop);
        rt.sizeDelta = new Vector2(SpectatorModeBannerWidth, SpectatorJoinHintHeight);

        var bg = spectatorJoinHint.AddComponent<UnityEngine.UI.Image>();
        bg.color = new Color(0f, 0f, 0f, 0.7f);
        bg.raycastTarget = false;

        var textGo = new GameObject("SpectatorJoinHintText", typeof(RectTransform));
        var textRt = (RectTransform)textGo.transform;
        textRt.SetParent(rt, false);
        textRt.anchorMin = Vector2.zero;
        textRt.anchorMax = Vector2.one;
        textRt.offsetMin = new Vector2(SpectatorModeBannerPadX, 4f);
        textRt.offsetMax = new Vector2(-SpectatorModeBannerPadX, -4f);

        spectatorJoinHintText = textGo.AddComponent<TextMeshProUGUI>();
        spectatorJoinHintText.fontSize = 26f;
        spectatorJoinHintText.fontStyle = FontStyles.Bold;
        spectatorJoinHintText.alignment = TextAlignmentOptions.Center;
        spectatorJoinHintText.color = new Color(1f, 0.84f, 0.2f);
        spectatorJoinHintText.raycastTarget = false;
        spectatorJoinHintShownFor = -1;
    }

    private void BuildSpectatorMatchClockIfNeeded()
    {
        if (spectatorMatchClockText != null) return;
        if (spectatorTeam1ScoreText == null) return;
        Canvas targetCanvas = spectatorTeam1ScoreText.canvas;
        if (targetCanvas == null) return;

        var clockGo = new GameObject("SpectatorMatchClockText", typeof(RectTransform));
        var rt = (RectTransform)clockGo.transform;
        rt.SetParent(targetCanvas.transform, false);
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        // Starting position only; LayoutSpectatorStackBelowBanner moves the clock under the banner
        // every frame while spectating.
        rt.anchoredPosition = new Vector2(0f, -174f);
        rt.sizeDelta = new Vector2(220f, 34f);

        spectatorMatchClockText = clockGo.AddComponent<TextMeshProUGUI>();
        spectatorMatchClockText.fontSize = 30f;
        spectatorMatchClockText.fontStyle = FontStyles.Bold;
        spectatorMatchClockText.alignment = TextAlignmentOptions.Center;
        spectatorMatchClockText.color = Color.white;
        spectatorMatchClockText.raycastTarget = false;
    }

    /// <summary>
    /// Signatures match SyncVar OnChange; the old and new values are ignored because the panel
    /// reads every value fresh.
    /// </summary>
    private void OnMatchScoreChanged(int prev, int next, bool asServer) => RefreshSpectatorScore();
    private void OnMatchModeChanged(GameManager.GameMode prev, GameManager.GameMode next, bool asServer) => RefreshSpectatorScore();

    private void RefreshSpectatorScore()
    {
        if (GameManager.Instance == null) return;
        // Returns outside the spectator UI, so score changes during battle do no panel work.
        if (!spectatorUiActive) return;

        // Refreshed here so that the OnChange of Mode, which comes through this method, re-arms
        // the banner for the new mode.
        RefreshSpectatorModeBanner();

        bool circuitRace = GameManager.Instance.Mode.Value == GameManager.GameMode.CircuitRace;
        // The panel is shown in every mode except Circuit Race. It is flipped only when its state
        // is wrong, which is what activeSelf equal to circuitRace signals.
        if (spectatorScorePanel != null && spectatorScorePanel.activeSelf == circuitRace)
            spectatorScorePanel.SetActive(!circuitRace);
        if (circuitRace) return;

        if (GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut)
        {
            if (spectatorTeam1ScoreText != null)
            {
                spectatorTeam1ScoreText.gameObject.SetActive(true);
                PlayerController crownHolder = null;
                // The first crown holder in Active order is shown. With no holder the line reads
                // "--" in white.
                foreach (var p in Active)
                {
                    if (p.IsJuggernaut.Value)
                    {
                        crownHolder = p;
                        break;
                    }
                }
                spectatorTeam1ScoreText.text = crownHolder != null
                    ? "Rocket Queen: " + crownHolder.PlayerName.Value
                    : "Rocket Queen: --";
                spectatorTeam1ScoreText.color = crownHolder != null
                    ? TeamColor(crownHolder.Team.Value)
                    : Color.white;
            }
            if (spectatorTeam2ScoreText != null)
            {
                spectatorTeam2ScoreText.gameObject.SetActive(true);
                PlayerController leader = null;
                foreach (var p in Active)
                {
                    if (p.IsSpectating.Value) continue;
                    // A strict > keeps the earlier entry in Active on a tie. Spectators are
                    // skipped.
                    if (leader == null || p.JuggernautScore.Value > leader.JuggernautScore.Value)
                        leader = p;
                }
                spectatorTeam2ScoreText.text = leader != null
                    ? ScoreHUD.FormatLeader(leader.PlayerName.Value, leader.JuggernautScore.Value)
                    : "Leader: --";
                spectatorTeam2ScoreText.color = leader != null
                    ? TeamColor(leader.Team.Value)
                    : Color.white;
            }
            return;
        }

        if (GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet)
        {
            if (spectatorTeam1ScoreText != null)
            {
                spectatorTeam1ScoreText.gameObject.SetActive(true);
                spectatorTeam1ScoreText.color = Color.white;
                PlayerController racer = null;
                foreach (var p in Active)
                {
                    if (p.IsGauntletTurnActive.Value)
                    {
                        racer = p;
                        break;
                    }
                }
                if (racer != null)
                {
                    // This reads the racer's own stopwatch on this client, which starts the first
                    // time it is read after the attempt begins. Update calls this method every
                    // frame only in free-for-all modes; otherwise the text refreshes on score or
                    // mode changes.
                    float elapsed = GauntletElapsedSeconds(racer);
                    spectatorTeam1ScoreText.text =
                        $"Now Racing: {racer.PlayerName.Value} — {elapsed:0.00}s | CP {racer.GauntletCheckpointIndex.Value}/{GameManager.Instance.GauntletCheckpointCount}";
                }
                else
                {
                    spectatorTeam1ScoreText.text = "Waiting for the next race...";
                }
            }
            if (spectatorTeam2ScoreText != null)
            {
                spectatorTeam2ScoreText.gameObject.SetActive(true);
                spectatorTeam2ScoreText.color = Color.white;
                string nextRacer = GameManager.Instance.GauntletNextRacerName.Value;
                // An empty next-racer name shows nothing instead of "Next: ".
                spectatorTeam2ScoreText.text = string.IsNullOrEmpty(nextRacer) ? "" : "Next: " + nextRacer;
            }
            return;
        }

        if (GameManager.Instance.Mode.Value == GameManager.GameMode.GauntletBattle)
        {
            PlayerController leader = null;
            foreach (var p in Active)
            {
                if (p.IsSpectating.Value) continue;
                // Leader by rings collected, with ties kept by Active order as in Juggernaut.
                if (leader == null || p.GauntletBattleRings.Value > leader.GauntletBattleRings.Value)
                    leader = p;
            }
            if (spectatorTeam1ScoreText != null)
            {
                spectatorTeam1ScoreText.gameObject.SetActive(true);
                spectatorTeam1ScoreText.color = Color.white;
                spectatorTeam1ScoreText.text = leader != null
                    ? ScoreHUD.FormatLeader(leader.PlayerName.Value, leader.GauntletBattleRings.Value)
                    : "Leader: --";
            }
            if (spectatorTeam2ScoreText != null)
            {
                spectatorTeam2ScoreText.gameObject.SetActive(true);
                spectatorTeam2ScoreText.color = Color.white;
                spectatorTeam2ScoreText.text = $"Rings live: {GameManager.Instance.UnclaimedBattleRingCount()}";
            }
            return;
        }

        var director = MissileCommandDirector.Instance;
        if (GameManager.Instance.Mode.Value == GameManager.GameMode.MissileCommand && director != null)
        {
            MissileCommandDirector.Phase phase = director.PhaseNow;
            int metrosStanding = director.MetrosStanding();
            PlayerController best = null;
            foreach (var p in Active)
            {
                // Null, unspawned and spectating entries are skipped, because Active can hold
                // controllers that are not spawned.
                if (p == null || !p.IsSpawned || p.IsSpectating.Value) continue;
                if (best == null || p.McScore.Value > best.McScore.Value)
                    best = p;
            }

            if (spectatorTeam1ScoreText != null)
            {
                spectatorTeam1ScoreText.gameObject.SetActive(true);
                spectatorTeam1ScoreText.color = Color.white;
                // Rounded up and never negative, so 3.2 seconds shows as 4 and -0.5 shows as 0.
                int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(director.PhaseSecondsRemaining.Value));
                string status;
                switch (phase)
                {
                    case MissileCommandDirector.Phase.Briefing:
                        status = $"Round {director.RoundNumber.Value} — {director.VolleySizeThisRound.Value} inbound in {secondsLeft}s";
                        break;
                    case MissileCommandDirector.Phase.Incoming:
                        status = $"Round {director.RoundNumber.Value} — {director.IncomingInFlight.Value} incoming";
                        break;
                    case MissileCommandDirector.Phase.RoundTally:
                        status = $"Round {director.RoundNumber.Value} — survived";
                        break;
                    case MissileCommandDirector.Phase.Finished:
                        status = $"THE END — {director.RoundNumber.Value} rounds survived";
                        break;
                    default:
                        status = "Waiting for the next attack...";
                        break;
                }
                spectatorTeam1ScoreText.text = status;
            }
            if (spectatorTeam2ScoreText != null)
            {
                spectatorTeam2ScoreText.gameObject.SetActive(true);
                spectatorTeam2ScoreText.color = Color.white;
                // Between rounds and after the end, only the best player is shown; during a round
                // the cities standing come first.
                bool roundOver = phase == MissileCommandDirector.Phase.Finished
                    || phase == MissileCommandDirector.Phase.Idle;
                string bestLine = best != null
                    ? $"{best.PlayerName.Value} {best.McScore.Value} pts"
                    : "no defenders";
                spectatorTeam2ScoreText.text = roundOver
                    ? "Best: " + bestLine
                    : $"Cities {metrosStanding}/{director.metroCount}  ·  {bestLine}";
            }
            return;
        }

        // Every other mode shows team scores, red for team 1 and blue for team 2.
        if (spectatorTeam1ScoreText != null)
        {
            spectatorTeam1ScoreText.gameObject.SetActive(true);
            spectatorTeam1ScoreText.text = "Red Team: " + GameManager.Instance.Team1Score.Value;
            spectatorTeam1ScoreText.color = TeamColor(1);
        }
        if (spectatorTeam2ScoreText != null)
        {
            spectatorTeam2ScoreText.gameObject.SetActive(true);
            spectatorTeam2ScoreText.text = "Blue Team: " + GameManager.Instance.Team2Score.Value;
            spectatorTeam2ScoreText.color = TeamColor(2);
        }
    }

    private void ActivateBattleView()
    {
        // Cleared first, so score callbacks stop rebuilding the spectator panel.
        spectatorUiActive = false;
        if (spectatorCameraController != null) spectatorCameraController.Deactivate();

        if (playerCamera != null)
        {
            // The spectator camera may have reparented or moved the player camera, so it is put
            // back under cameraHolder at the zero local pose.
            if (cameraHolder != null) playerCamera.transform.SetParent(cameraHolder, false);
            playerCamera.transform.localPosition = Vector3.zero;
            playerCamera.transform.localRotation = Quaternion.identity;
            playerCamera.gameObject.SetActive(true);
        }

        if (hudCanvas != null) hudCanvas.SetActive(true);

        // Restores each HUD child saved by HideAllButPathTo to the state it had, then clears the
        // record so a later spectate records fresh states.
        if (hudChildStateBeforeSpectate.Count > 0)
        {
            foreach (var entry in hudChildStateBeforeSpectate)
            {
                if (entry.Key != null) entry.Key.SetActive(entry.Value);
            }
            hudChildStateBeforeSpectate.Clear();
        }

        if (enterBattlePanel != null) enterBattlePanel.SetActive(false);
        if (teamSelectPanel != null) teamSelectPanel.SetActive(false);
        if (spectatorScorePanel != null) spectatorScorePanel.SetActive(false);
        if (spectatorMatchClockText != null) spectatorMatchClockText.gameObject.SetActive(false);
        if (spectatorModeBanner != null) spectatorModeBanner.SetActive(false);
        if (spectatorJoinHint != null) spectatorJoinHint.SetActive(false);

        AnnouncementUI.Instance?.RestoreDefaultSlot();
        hitFeedback?.ClearWarningLocally();

        // Clears the UI selection, so a button clicked while spectating does not stay selected and
        // respond to keys during play.
        if (IsOwner && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);

        var connectionUi = FindObjectOfType<NetworkBootstrap>();
        if (connectionUi == null || !connectionUi.gameObject.activeInHierarchy)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // The cursor is locked again one frame later to hold the lock once this frame's input
            // and UI handling are done.
            if (IsOwner) StartCoroutine(ReassertBattleCursorLockNextFrame());
        }
    }

    private IEnumerator ReassertBattleCursorLockNextFrame()
    {
        yield return null;
        // Skipped if the player went back to spectating during that frame.
        if (!IsSpectating.Value)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    public void ShowTeamSelectFromPrompt()
    {
        // Free-for-all modes skip the team panel. The server picks a balanced team and ignores the
        // requested 1.
        if (GameManager.Instance != null && GameManager.ModeIsFreeForAll(GameManager.Instance.Mode.Value))
        {
            RequestEnterBattleServerRpc(1);
            return;
        }
        if (enterBattlePanel != null) enterBattlePanel.SetActive(false);
        if (teamSelectPanel != null) teamSelectPanel.SetActive(true);
    }

    private IEnumerator TeleportNextFrame(Vector3 position)
    {
        yield return null;
        Teleport(position, false);
        // Every time this runs (spawn, joining battle, gauntlet reveal), a siren watcher starts.
        // If the match has already begun, the siren plays right away.
        StartCoroutine(PlayMatchStartSirenWhenMatchBegins());
    }

    private IEnumerator PlayMatchStartSirenWhenMatchBegins()
    {
        // Waits frame by frame until a GameManager exists and reports the match as started.
        while (GameManager.Instance == null || !GameManager.Instance.HasMatchStarted)
            yield return null;
        PlayMatchStartSiren();
    }

    private void PlayMatchStartSiren()
    {
        if (!IsServerInitialized) return;
        // Server only, and no siren at all in Missile Command.
        if (GameManager.Instance != null
            && GameManager.Instance.Mode.Value == GameManager.GameMode.MissileCommand)
            return;
        if (IsOwner) PlaySirenLocally();
        else if (Owner.IsValid) PlayMatchStartSirenTargetRpc(Owner);
    }

    [TargetRpc]
    private void PlayMatchStartSirenTargetRpc(FishNet.Connection.NetworkConnection conn)
    {
        PlaySirenLocally();
    }

    public void PlaySirenLocally()
    {
        if (matchStartSiren == null) return;
        var go = new GameObject("MatchStartSirenSfx");
        go.transform.position = transform.position;
        var src = go.AddComponent<AudioSource>();
        src.clip = matchStartSiren;
        src.Play();
        // The source is faded and destroyed by this component's own coroutine, so destroying this
        // player first leaves the object behind.
        StartCoroutine(FadeOutAndDestroy(src, matchStartSiren.length, matchStartSirenFadeOutSeconds));
    }

    private IEnumerator FadeOutAndDestroy(AudioSource src, float clipLength, float fadeSeconds)
    {
        // Example: a 10-second clip with a 1.5-second fade plays at full volume for 8.5 seconds,
        // then fades to silence. A fade longer than the clip is clamped to the clip length.
        float actualFade = Mathf.Clamp(fadeSeconds, 0f, clipLength);
        yield return new WaitForSeconds(clipLength - actualFade);
        float startVolume = src.volume;
        float elapsed = 0f;
        // With a fade of zero the loop never runs, so there is no division by zero; the source is
        // simply destroyed.
        while (elapsed < actualFade)
        {
            elapsed += Time.deltaTime;
            src.volume = Mathf.Lerp(startVolume, 0f, elapsed / actualFade);
            yield return null;
        }
        Destroy(src.gameObject);
    }

    private void Update()
    {
        // Only the owning client reads input. Everything stops while the quit or difficulty menus
        // are open or the host is waiting to start.
        if (!IsOwner) return;
        if (QuitHandler.IsOpen || DifficultyTuner.IsOpen) return;
        if (NetworkBootstrap.IsHostWaitingForStart) return;

        // Spectators get only the banner, join hint, clock and X-ray updates; movement and combat
        // HUD are skipped.
        if (IsSpectating.Value)
        {
            TickSpectatorModeBannerAutoHide();
            if (spectatorUiActive) RefreshSpectatorJoinHint();
            if (spectatorUiActive && !ChatUI.IsComposing
                && Input.GetKeyDown(SpectatorModeBannerToggleKey))
                ToggleSpectatorModeBanner();
            LayoutSpectatorStackBelowBanner();
            RefreshSpectatorMatchClock();
            // Per-frame score refresh only in free-for-all modes, where leaders can change without
            // a team score event.
            if (GameManager.Instance != null && GameManager.ModeIsFreeForAll(GameManager.Instance.Mode.Value))
                RefreshSpectatorScore();
            UpdateXRayReveal();
            return;
        }

        RecoverStuckCharacterController();

        if (!ChatUI.IsComposing && Input.GetKeyDown(thirdPersonToggleKey))
            thirdPerson = !thirdPerson;
        if (!ChatUI.IsComposing && Input.GetKeyDown(unstuckKey))
            RequestUnstuckServerRpc();
        // The bot unstuck key is read only when this client is also the server; the RPC checks
        // again that the caller is the local client.
        if (IsServerInitialized && !ChatUI.IsComposing && Input.GetKeyDown(forceBotUnstuckKey))
            RequestForceBotUnstuckServerRpc();

        // Each active buff indicator is restarted once its particles run out, so the indicator
        // loops for as long as the buff lasts.
        KeepLooping(buffActiveShieldVfx);
        KeepLooping(buffActiveDecoyVfx);
        KeepLooping(buffActiveSpeedVfx);
        KeepLooping(buffActiveDoubleDamageVfx);
        KeepLooping(buffActiveXRayVfx);

        UpdateXRayReveal();
        UpdateJuggernautBonusDisplay();
        UpdateInterceptorStatusDisplay();
        UpdateBoostBarDisplay();

        // The HUD above still updates while locked. Movement and look resume early only when the
        // client predicted an unlock.
        if (IsLocked.Value && !clientPredictedUnlock) return;

        HandleMovement();
        HandleMouseLook();
        ApplyThirdPersonCamera();
    }

    // Restarts an active buff indicator's particle system once it has run out.
    private static void KeepLooping(ParticleSystem vfx)
    {
        if (vfx != null && vfx.gameObject.activeSelf && !vfx.IsAlive())
            vfx.Play();
    }

    private void RecoverStuckCharacterController()
    {
        if (cc == null) return;
        // An enabled controller or a locked player resets the stuck timer, since locks and
        // teleports turn the controller off on purpose.
        if (cc.enabled || IsLocked.Value)
        {
            ccDisabledSince = -1f;
            return;
        }
        // The first frame found disabled only records the time.
        if (ccDisabledSince < 0f)
        {
            ccDisabledSince = Time.time;
            return;
        }
        // Spawn hops and knockback turn the controller off on purpose. With the defaults, it is
        // switched back on only after 0.5 + 1.5 = 2 seconds disabled while unlocked.
        if (Time.time - ccDisabledSince < spawnHopDuration + stuckControllerGraceSeconds) return;

        Debug.LogWarning("[PlayerController] CharacterController for " + PlayerName.Value
            + " was disabled "
            + $"for {Time.time - ccDisabledSince:F1}s while unlocked and in battle — re-enabling "
            + "(would previously have needed the K unstuck key).");
        cc.enabled = true;
        ccDisabledSince = -1f;
    }

    private void HandleMovement()
    {
        // Typing in chat zeroes movement and jump input but still applies gravity.
        bool composing = ChatUI.IsComposing;
        float horizontal = composing ? 0f : Input.GetAxisRaw("Horizontal");
        float vertical = composing ? 0f : Input.GetAxisRaw("Vertical");
        Vector3 move = transform.right * horizontal + transform.forward * vertical;
        // Normalized only when longer than 1, so diagonals are no faster than straight moves while
        // a partial stick push keeps its smaller speed.
        if (move.sqrMagnitude > 1f) move.Normalize();

        bool grounded = cc.isGrounded;
        if (grounded) yVelocity = -1f;
        yVelocity += gravity * Time.deltaTime;

        bool jump = !composing && enableJumping && (Input.GetButtonDown("Jump") || PadInput.JumpDown);
        // Example: 5 × 3.6 = 18 units/s, or 36 with a speed boost of 2.
        float speed = moveSpeed * sprintMultiplier * (HasSpeedBoost.Value ? speedBoostMultiplier : 1f);
        cc.Move(StepMotion(move, speed, grounded, jump) * Time.deltaTime);
    }

    private void ApplyThirdPersonCamera()
    {
        // Skipped while the missile camera is in use, so the two do not both move the camera.
        if (missileCam != null && missileCam.IsActive) return;
        if (playerCamera == null || cameraHolder == null) return;

        Vector3 localPosition = Vector3.zero;
        if (thirdPerson)
        {
            Vector3 direction = thirdPersonOffset.normalized;
            float distance = thirdPersonOffset.magnitude;
            Vector3 worldDirection = cameraHolder.TransformDirection(direction);
            // The Player layer is excluded, so the player's own body never blocks the camera.
            int mask = ~LayerMask.GetMask("Player");
            if (Physics.Raycast(cameraHolder.position, worldDirection, out RaycastHit hit, distance,
                mask, QueryTriggerInteraction.Ignore))
            {
                // The camera stops 0.2 units short of the hit. A wall at 5 units gives 4.8. A wall
                // at 2.1 gives 1.9, which is below the minimum, so the camera drops to first
                // person.
                distance = Mathf.Max(hit.distance - 0.2f, 0f);
            }
            if (distance < minThirdPersonDistance) distance = 0f;
            localPosition = direction * distance;
        }

        playerCamera.transform.localPosition = localPosition;
        // The missile camera is given this pose as the one to return to.
        if (missileCam != null)
            missileCam.SetRestPosition(localPosition, playerCamera.transform.localRotation);
    }

    private void HandleMouseLook()
    {
        Vector2 stick = PadInput.LookStick;
        // The mouse axis is already a per-frame amount, while the stick value is a rate, so only
        // the stick is scaled by deltaTime at 150 degrees per second.
        float lookX = Input.GetAxis("Mouse X") * sensitivity + stick.x * 150f * Time.deltaTime;
        float lookY = Input.GetAxis("Mouse Y") * sensitivity + stick.y * 150f * Time.deltaTime;
        // Pitch subtracts the vertical input, since a negative x rotation tilts the camera up. It
        // is clamped to ±80 degrees.
        xRotation = Mathf.Clamp(xRotation - lookY, -80f, 80f);
        cameraHolder.localRotation = Quaternion.Euler(xRotation, 0f, 0f);
        transform.Rotate(0f, lookX, 0f);
    }

    // Hides every child under root except the chain leading to keep,
    // recording each touched child's previous state for ActivateBattleView.
    private void HideAllButPathTo(Transform root, Transform keep)
    {
        // keep.IsChildOf(child) is true when child is keep or one of its parents. Inactive parents
        // on the path are recorded as false and switched on. keep itself is neither recorded nor
        // changed.
        foreach (Transform child in root)
        {
            bool onPath = keep.IsChildOf(child);
            if (onPath && child != keep)
            {
                if (!child.gameObject.activeSelf)
                {
                    hudChildStateBeforeSpectate[child.gameObject] = false;
                    child.gameObject.SetActive(true);
                }
                // Recursion goes down only along the path to keep. Branches off the path are
                // hidden whole at their top object.
                HideAllButPathTo(child, keep);
            }
            else if (!onPath)
            {
                // Each hidden branch has its previous state saved, so ActivateBattleView can
                // restore it exactly.
                hudChildStateBeforeSpectate[child.gameObject] = child.gameObject.activeSelf;
                child.gameObject.SetActive(false);
            }
        }
    }

    public bool IsGroundedNow => cc != null && cc.isGrounded;

    public void ApplyBotMovement(Vector3 moveDirection, bool sprint, bool jump)
    {
        // Server only. Bots move on the server, and the result reaches other clients through
        // whatever syncs the transform.
        if (!IsServerInitialized) return;
        Vector3 move = moveDirection;
        // The vertical part of the requested direction is dropped, so bots never fly along a
        // sloped aim.
        move.y = 0f;
        if (move.sqrMagnitude > 1f) move.Normalize();

        bool grounded = cc.isGrounded;
        if (grounded) yVelocity = -1f;
        yVelocity += gravity * Time.deltaTime;

        // Example: 5 units/s, 10 with a boost, and times 3.6 when sprinting (18, or 36 with a
        // boost).
        float speed = moveSpeed * (HasSpeedBoost.Value ? speedBoostMultiplier : 1f);
        if (sprint) speed *= sprintMultiplier;
        cc.Move(StepMotion(move, speed, grounded, jump) * Time.deltaTime);
    }

    private Vector3 StepMotion(Vector3 dir, float speed, bool grounded, bool jump)
    {
        // A jump ends only when grounded and no longer rising, so the takeoff frame, still
        // grounded, does not end it at once.
        if (grounded && jumping && jumpVelocity <= 0f) jumping = false;
        if (grounded && jump && !jumping)
        {
            jumping = true;
            // Takeoff speed that reaches jumpHeight under jumpGravity: √(2 × 45 × 2.3) ≈ 14.39
            // units/s with the defaults.
            jumpVelocity = Mathf.Sqrt(2f * -jumpGravity * jumpHeight);
        }

        Vector3 motion = new Vector3(dir.x, 0f, dir.z) * speed;
        if (jumping)
        {
            jumpVelocity += jumpGravity * Time.deltaTime;
            motion.y = jumpVelocity;
            // While jumping, yVelocity stays at -1, so falling speed built up before the jump is
            // not added after it lands.
            yVelocity = -1f;
        }
        else
        {
            motion.y = yVelocity;
        }
        return motion;
    }

    public void ApplyBotAim(Vector3 lookTarget, float degreesPerSecond)
    {
        // Server only. Yaw and pitch each turn at most degreesPerSecond × deltaTime per call.
        if (!IsServerInitialized) return;
        Vector3 toTarget = lookTarget - transform.position;
        Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
        float maxStep = degreesPerSecond * Time.deltaTime;

        // When the target is straight above or below, the flat direction is near zero, so yaw is
        // left unchanged.
        if (flat.sqrMagnitude > 0.0001f)
        {
            float targetYaw = Quaternion.LookRotation(flat).eulerAngles.y;
            float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, targetYaw, maxStep);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        float horizontalDistance = flat.magnitude;
        // Negated because a positive x rotation looks down. A target 10 units up and 10 units away
        // gives -45 degrees.
        float targetPitch = -Mathf.Atan2(toTarget.y, horizontalDistance) * Mathf.Rad2Deg;
        xRotation = Mathf.MoveTowardsAngle(xRotation, Mathf.Clamp(targetPitch, -80f, 80f), maxStep);
        if (cameraHolder != null) cameraHolder.localRotation = Quaternion.Euler(xRotation, 0f, 0f);
    }

    public void ClientPredictUnlock()
    {
        // Lets the owner move at once; IsLocked.OnChange clears this when a lock arrives.
        clientPredictedUnlock = true;
    }

    public void SetLocked(bool value)
    {
        if (!IsServerInitialized) return;
        // Unlocking is refused during a death; DeathSequence does its own unlock at the end.
        // Locking is always allowed.
        if (!value && isDying) return;
        IsLocked.Value = value;
    }

    public bool Die(float explosionDuration, bool awardPoint = true, int pointValue = 1,
        string hitMessage = "YOU WERE HIT", bool ignoreInvincibility = false, PlayerController killer = null)
    {
        // Returns false when the hit is ignored: on a client, during invincibility, while already
        // dying, or after game over.
        if (!IsServerInitialized) return false;
        if (!ignoreInvincibility && Time.time < invincibleUntil) return false;
        if (isDying) return false;
        if (GameManager.Instance != null && GameManager.Instance.IsGameOver) return false;
        // The killer's kill counts before the death's point, which can end the match.
        killer?.AddKill();
        // Returns true as soon as the death starts; the scoring and respawn happen inside the
        // coroutine.
        StartCoroutine(DeathSequence(explosionDuration, awardPoint, pointValue, hitMessage));
        return true;
    }

    private IEnumerator DeathSequence(float explosionDuration, bool awardPoint, int pointValue, string hitMessage)
    {
        // Set first, so further hits, unlocks and spectate requests see the death at once.
        isDying = true;
        IsLocked.Value = true;

        // The hit message doubles as the cause of death. Only "YOU FELL" tells the Juggernaut
        // logic that a carrier fell.
        if (GameManager.Instance != null && hitMessage == "YOU FELL")
            GameManager.Instance.OnJuggernautCarrierFell(this);

        // Any missile this player is steering is released before death.
        gun?.OrphanActiveMissileIfAny();

        // The other team scores pointValue, except in the PracticeFlags and Juggernaut modes. Team
        // 1 gives the point to team 2, and any other team gives it to team 1.
        if (awardPoint
            && GameManager.Instance.Mode.Value != GameManager.GameMode.PracticeFlags
            && GameManager.Instance.Mode.Value != GameManager.GameMode.Juggernaut)
        {
            int scoringTeam = Team.Value == 1 ? 2 : 1;
            GameManager.Instance.AddScore(scoringTeam, pointValue);
        }
        if (!isBot) GameManager.Instance.ReportPlayerDeath(Team.Value);

        // Random flat knockback direction. A zero result falls back to forward so the hop still
        // moves.
        Vector2 flatDirection = Random.insideUnitCircle.normalized;
        if (flatDirection == Vector2.zero) flatDirection = Vector2.up;
        PlayHitKnockbackObserversRpc(new Vector3(flatDirection.x, 0f, flatDirection.y));

        float holdSeconds = explosionDuration > 0f ? explosionDuration : defaultExplosionHoldSeconds;
        // With the defaults and no explosion time: 2.5 + 1.5 + 0.2 + 0.5 = 4.7 seconds of bot
        // stun, which covers the whole sequence.
        float stunSeconds = holdSeconds + flickerDuration + 0.2f + spawnHopDuration;
        if (isBot && GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeFlags)
        {
            ApplyBotStunnedLocally(stunSeconds);
            NotifyBotStunnedObserversRpc(stunSeconds);
        }

        hitFeedback?.ShowHitMessage(true, hitMessage);
        // When there is an explosion time, the hit sound is delayed to match it; otherwise it
        // plays now on the server and on every client.
        if (explosionDuration > 0f)
        {
            StartCoroutine(PlayHitSoundDelayed(transform.position, explosionDuration));
        }
        else
        {
            ApplyHitSoundLocally(transform.position, Team.Value);
            PlayHitSoundObserversRpc(transform.position, Team.Value);
        }

        // Timeline: the explosion hold, then flicker for flickerDuration plus 0.2 seconds, then
        // the respawn teleport.
        yield return new WaitForSeconds(holdSeconds);
        StartFlickerObserversRpc(flickerDuration, flickerInterval);
        yield return new WaitForSeconds(flickerDuration + 0.2f);

        Teleport(GameManager.Instance.GetRandomRespawnPosition(Team.Value), false);
        // A one-frame wait lets the teleport reach clients before the body is shown again.
        yield return null;

        SetBodyVisibleObserversRpc(true);
        hitFeedback?.ShowHitMessage(false, "YOU WERE HIT");
        // Waits out the spawn hop, so the unlock comes after the player lands.
        yield return new WaitForSeconds(spawnHopDuration);

        // Cleared before the unlock, so SetLocked and other checks work again. After a game over
        // the player stays locked.
        isDying = false;
        if (GameManager.Instance == null || !GameManager.Instance.IsGameOver)
        {
            if (pendingSpectateRequest)
            {
                pendingSpectateRequest = false;
                ApplySpectateNow();
            }
            else
            {
                IsLocked.Value = false;
            }
        }
    }

    /// <summary>
    /// ExcludeServer stops the host from playing the sound twice, since the server already played
    /// it directly.
    /// </summary>
    [ObserversRpc(ExcludeServer = true)]
    private void PlayHitSoundObserversRpc(Vector3 pos, int victimTeam)
    {
        ApplyHitSoundLocally(pos, victimTeam);
    }

    private IEnumerator PlayHitSoundDelayed(Vector3 pos, float delaySeconds)
    {
        yield return new WaitForSeconds(delaySeconds);
        ApplyHitSoundLocally(pos, Team.Value);
        PlayHitSoundObserversRpc(pos, Team.Value);
    }

    // Plays the hit sound only for the local player on the victim's team.
    private void ApplyHitSoundLocally(Vector3 pos, int victimTeam)
    {
        // Finds this client's own player by scanning the scene for the owned controller; the sound
        // plays only if that player is in battle on the victim's team.
        PlayerController localPlayer = null;
        foreach (var controller in FindObjectsOfType<PlayerController>())
        {
            if (controller.IsOwner)
            {
                localPlayer = controller;
                break;
            }
        }
        if (localPlayer == null) return;
        if (localPlayer.IsSpectating.Value) return;
        if (localPlayer.Team.Value != victimTeam) return;

        // isBot describes the victim, so bot deaths use their own clip.
        AudioClip clip = isBot ? botHitSound : hitSound;
        if (clip == null) return;

        var go = new GameObject("HitSfx");
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = 0f;
        src.Play();
        Destroy(go, clip.length);
    }

    [ObserversRpc(ExcludeServer = true)]
    private void NotifyBotStunnedObserversRpc(float duration)
    {
        ApplyBotStunnedLocally(duration);
    }

    private void ApplyBotStunnedLocally(float duration)
    {
        StunUI.Instance?.ShowStun(duration);
    }

    [ObserversRpc]
    private void PlayHitKnockbackObserversRpc(Vector3 direction)
    {
        // Runs on every client and on the server, so each moves the victim along the same arc
        // locally.
        StartCoroutine(HitKnockbackCoroutine(direction));
    }

    // Bumps the victim along the hit direction with a short arcing hop,
    // driving the transform directly with the CharacterController disabled.
    private IEnumerator HitKnockbackCoroutine(Vector3 direction)
    {
        if (cc == null) yield break;
        // The controller is switched off so it cannot override the direct transform moves. It is
        // not switched back on here; the respawn hop and the stuck check turn it on again.
        cc.enabled = false;

        Vector3 start = transform.position;
        Vector3 end = start + direction * hitKnockbackDistance;

        float t = 0f;
        while (t < hitKnockbackDuration)
        {
            t += Time.deltaTime;
            float normalized = Mathf.Clamp01(t / hitKnockbackDuration);
            // Example: the arc 4h·n(1−n) peaks at the full hop height of 1.5 halfway through (n =
            // 0.5) and is zero at both ends.
            float arc = hitKnockbackHopHeight * 4f * normalized * (1 - normalized);
            transform.position = Vector3.Lerp(start, end, normalized) + Vector3.up * arc;
            yield return null;
        }
        transform.position = end;
    }

    [ObserversRpc]
    private void StartFlickerObserversRpc(float duration, float interval)
    {
        // A new flicker replaces any that is still running, so two never fight over the renderer.
        if (flickerCoroutine != null) StopCoroutine(flickerCoroutine);
        flickerCoroutine = StartCoroutine(FlickerCoroutine(duration, interval));
    }

    private IEnumerator FlickerCoroutine(float duration, float interval)
    {
        if (bodyRenderer == null) yield break;
        float t = 0f;
        while (t < duration)
        {
            // Example: a 1.5-second flicker at 0.1-second steps gives 15 toggles. It ends with the
            // body hidden until the visibility RPC after respawn.
            bodyRenderer.enabled = !bodyRenderer.enabled;
            yield return new WaitForSeconds(interval);
            t += interval;
        }
        bodyRenderer.enabled = false;
        flickerCoroutine = null;
    }

    [ObserversRpc]
    private void SetBodyVisibleObserversRpc(bool visible)
    {
        // Showing the body also stops any flicker, so a late toggle cannot hide it again.
        if (visible && flickerCoroutine != null)
        {
            StopCoroutine(flickerCoroutine);
            flickerCoroutine = null;
        }
        if (bodyRenderer != null) bodyRenderer.enabled = visible;
    }

    private float EffectiveShieldSeconds =>
        ShieldGrantSeconds.Value > 0f ? ShieldGrantSeconds.Value : shieldDuration;

    private void ApplyShieldVisuals(bool hasShield)
    {
        // Runs on every client. The bubble is visible to all, while the indicator and countdown
        // belong to the owner only.
        if (IsOwner && buffActiveShieldVfx != null)
            buffActiveShieldVfx.gameObject.SetActive(hasShield);
        if (shieldBubble != null) shieldBubble.SetActive(hasShield);

        // The flash always restarts, so a new grant times its warning from the new length.
        if (shieldFlashRoutine != null)
        {
            StopCoroutine(shieldFlashRoutine);
            shieldFlashRoutine = null;
        }
        if (hasShield)
            shieldFlashRoutine = StartCoroutine(ShieldFlashCoroutine(EffectiveShieldSeconds));

        if (IsOwner)
        {
            if (hasShield) StartBuffCountdown(EffectiveShieldSeconds);
            else StopBuffCountdown();
        }
    }

    public void GrantShield(float durationSeconds = -1f, bool persistThroughHits = false, int maxHits = 0)
    {
        if (!IsServerInitialized) return;
        // A new grant replaces the old timer entirely, including its hit settings.
        if (shieldTimeoutRoutine != null) StopCoroutine(shieldTimeoutRoutine);

        float seconds = durationSeconds > 0f ? durationSeconds : shieldDuration;
        shieldPersistsThroughHits = persistThroughHits;
        // Example: GrantShield(10, true, 3) absorbs three hits and ends on the third. maxHits 0
        // with persistence absorbs every hit until the 10 seconds run out. Without persistence,
        // the first hit ends it.
        shieldHitsRemaining = persistThroughHits ? Mathf.Max(0, maxHits) : 0;
        ShieldGrantSeconds.Value = seconds;
        HasShield.Value = true;
        shieldTimeoutRoutine = StartCoroutine(ShieldTimeoutCoroutine(seconds));
    }

    private IEnumerator ShieldTimeoutCoroutine(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        shieldTimeoutRoutine = null;
        // If a hit already took the shield, the expiry sound and buff-ended notice are skipped.
        if (!HasShield.Value) yield break;
        shieldPersistsThroughHits = false;
        shieldHitsRemaining = 0;
        HasShield.Value = false;
        GameManager.Instance.PlayBuffExpiredSfx(transform.position);
        GameManager.Instance.OnBuffEffectEnded(Team.Value);
    }

    // Flashes the bubble during the last few seconds before the shield expires.
    private IEnumerator ShieldFlashCoroutine(float durationSeconds)
    {
        float localExpiresAt = Time.time + durationSeconds;
        // Example: a 30-second shield with a 3-second warning waits 27 seconds, then toggles every
        // 0.08 seconds. A grant shorter than the warning starts flashing at once.
        float waitBeforeFlash = localExpiresAt - shieldFlashWarningSeconds - Time.time;
        if (waitBeforeFlash > 0f)
            yield return new WaitForSeconds(waitBeforeFlash);

        while (Time.time < localExpiresAt)
        {
            if (shieldBubble != null) shieldBubble.SetActive(!shieldBubble.activeSelf);
            yield return new WaitForSeconds(shieldFlashInterval);
        }

        // Ends with the bubble on; the HasShield change then hides it through ApplyShieldVisuals.
        if (shieldBubble != null) shieldBubble.SetActive(true);
        shieldFlashRoutine = null;
    }

    public void GrantSpeedBoost()
    {
        if (!IsServerInitialized) return;
        // Granting it again restarts the full duration on the server.
        if (speedBoostRoutine != null) StopCoroutine(speedBoostRoutine);
        speedBoostRoutine = StartCoroutine(SpeedBoostCoroutine());
    }

    private IEnumerator SpeedBoostCoroutine()
    {
        HasSpeedBoost.Value = true;
        yield return new WaitForSeconds(speedBoostDuration);
        HasSpeedBoost.Value = false;
        speedBoostRoutine = null;
        GameManager.Instance.PlayBuffExpiredSfx(transform.position);
        GameManager.Instance.OnBuffEffectEnded(Team.Value);
    }

    public void GrantDoubleDamage()
    {
        if (!IsServerInitialized) return;
        // No timer. It stays until ConsumeDoubleDamageForShot, a restart or a force unstuck clears
        // it.
        HasDoubleDamage.Value = true;
    }

    public void ConsumeDoubleDamageForShot()
    {
        if (!IsServerInitialized) return;
        // Without the buff, nothing happens, so the sound and buff-ended notice cannot fire twice.
        if (!HasDoubleDamage.Value) return;
        HasDoubleDamage.Value = false;
        GameManager.Instance.PlayBuffExpiredSfx(transform.position);
        GameManager.Instance.OnBuffEffectEnded(Team.Value);
    }

    public void GrantXRay()
    {
        if (!IsServerInitialized) return;
        if (xrayRoutine != null) StopCoroutine(xrayRoutine);
        xrayRoutine = StartCoroutine(XRayCoroutine());
    }

    private IEnumerator XRayCoroutine()
    {
        HasXRay.Value = true;
        yield return new WaitForSeconds(xrayDuration);
        HasXRay.Value = false;
        xrayRoutine = null;
        GameManager.Instance.PlayBuffExpiredSfx(transform.position);
        GameManager.Instance.OnBuffEffectEnded(Team.Value);
    }

    private bool TeamHasActiveXRay()
    {
        foreach (var p in Active)
        {
            // Checks every teammate, so one holder reveals enemies to the whole team.
            if (p.Team.Value == Team.Value && p.HasXRay.Value) return true;
        }
        return false;
    }

    // Shows a beacon over every enemy while a teammate holds X-Ray; a
    // spectator sees the players of whichever team the other team's X-Ray exposes.
    private void UpdateXRayReveal()
    {
        bool spectating = IsSpectating.Value;
        bool redHasXRay = false;
        bool blueHasXRay = false;

        if (spectating)
        {
            // A spectator works out which teams hold X-ray. With none held anywhere, all beacons
            // go.
            foreach (var p in Active)
            {
                if (!p.HasXRay.Value) continue;
                if (p.Team.Value == 1) redHasXRay = true;
                else if (p.Team.Value == 2) blueHasXRay = true;
            }
            if (!redHasXRay && !blueHasXRay)
            {
                if (xrayBeacons.Count > 0) ClearXRayBeacons();
                return;
            }
        }
        else if (!TeamHasActiveXRay())
        {
            if (xrayBeacons.Count > 0) ClearXRayBeacons();
            return;
        }

        if (xrayBeaconPrefab == null) return;

        staleXRayKeys.Clear();
        foreach (var key in xrayBeacons.Keys) staleXRayKeys.Add(key);

        foreach (var p in Active)
        {
            // This player and team 0 are never revealed.
            if (p == this || p.Team.Value == 0) continue;

            // Example for a spectator: if only red holds X-ray, blue players (team 2) get beacons.
            // A player in battle sees every player not on their team.
            bool reveal = spectating
                ? (p.Team.Value == 1 && blueHasXRay) || (p.Team.Value == 2 && redHasXRay)
                : p.Team.Value != Team.Value;
            if (!reveal) continue;

            // Removed from the stale list because this player is still revealed; whatever remains
            // afterwards loses its beacon.
            staleXRayKeys.Remove(p);
            if (!xrayBeacons.TryGetValue(p, out XRayBeacon beacon) || beacon == null)
            {
                beacon = Instantiate(xrayBeaconPrefab).GetComponent<XRayBeacon>();
                // The beacon takes the revealed player's team color.
                if (beacon != null) beacon.SetTeamColor(TeamColor(p.Team.Value));
                xrayBeacons[p] = beacon;
            }
            // Beacons follow their players every frame.
            if (beacon != null) beacon.transform.position = p.transform.position;
        }

        foreach (var key in staleXRayKeys) RemoveXRayBeacon(key);
    }

    private void RemoveXRayBeacon(PlayerController p)
    {
        if (!xrayBeacons.TryGetValue(p, out XRayBeacon beacon)) return;
        xrayBeacons.Remove(p);
        if (beacon != null) Destroy(beacon.gameObject);
    }

    private void ClearXRayBeacons()
    {
        foreach (var beacon in xrayBeacons.Values)
        {
            if (beacon != null) Destroy(beacon.gameObject);
        }
        xrayBeacons.Clear();
    }

    /// <summary>
    /// Team 1 gets red, and any other value, including 0, gets blue.
    /// </summary>
    private static Color TeamColor(int team) => team == 1 ? new Color(1f, 0.3f, 0.3f) : new Color(0.35f, 0.55f, 1f);

    /// <summary>
    /// This racer's own live elapsed time for the run they're currently on --
    /// the same <c>GauntletAttemptStartTime</c>-anchored local clock that
    /// drives the HUD's attempt timer.
    /// </summary>
    public float GauntletLiveElapsedSeconds()
    {
        // A negative server value means no attempt is running, which also clears the local stamp
        // for the next one.
        if (GauntletAttemptStartTime.Value < 0f)
        {
            localGauntletAttemptStartRealtime = -1f;
            return 0f;
        }
        if (localGauntletAttemptStartRealtime < 0f)
        {
            // The stopwatch starts the first time this client reads it after an attempt begins,
            // not at the server's start time. A new attempt is picked up only after the value has
            // gone below zero again.
            localGauntletAttemptStartRealtime = Time.time;
        }
        return Mathf.Max(0f, Time.time - localGauntletAttemptStartRealtime);
    }

    private static float GauntletElapsedSeconds(PlayerController racer)
    {
        return racer.GauntletLiveElapsedSeconds();
    }

    public void NotifyMissileShotDown(string killerName)
    {
        if (!IsServerInitialized) return;
        // killerName is inserted as given and shown only to this player.
        string message = $"{killerName} shot down your missile!";
        if (IsOwner)
            ShowMissileShotDownLocally(message);
        else if (Owner.IsValid)
            NotifyMissileShotDownTargetRpc(Owner, message);
    }

    [TargetRpc]
    private void NotifyMissileShotDownTargetRpc(FishNet.Connection.NetworkConnection conn, string message)
    {
        ShowMissileShotDownLocally(message);
    }

    private void ShowMissileShotDownLocally(string message)
    {
        AnnouncementUI.Instance?.Show(message, 2.5f);
    }

    public void NotifyBuffResult(BuffPickup.BuffType type)
    {
        if (!IsServerInitialized) return;
        if (IsOwner)
            ApplyBuffResultLocally(type);
        else if (Owner.IsValid)
            NotifyBuffResultTargetRpc(Owner, type);
    }

    [TargetRpc]
    private void NotifyBuffResultTargetRpc(FishNet.Connection.NetworkConnection conn, BuffPickup.BuffType type)
    {
        ApplyBuffResultLocally(type);
    }

    private void ApplyBuffResultLocally(BuffPickup.BuffType type)
    {
        if (buffRoulette != null)
            buffRoulette.PlayRoulette(type);

        // Decoys have no SyncVar here, so their indicator starts from this notice rather than from
        // a change callback.
        if (type == BuffPickup.BuffType.Decoy)
            ShowDecoyActiveIndicator();
    }

    private void ShowDecoyActiveIndicator()
    {
        if (buffActiveDecoyVfx == null) return;
        // A second decoy restarts the indicator and its countdown.
        if (decoyIndicatorRoutine != null) StopCoroutine(decoyIndicatorRoutine);
        decoyIndicatorRoutine = StartCoroutine(DecoyActiveIndicatorCoroutine());
    }

    private IEnumerator DecoyActiveIndicatorCoroutine()
    {
        buffActiveDecoyVfx.gameObject.SetActive(true);
        StartBuffCountdown(decoyActiveIndicatorDuration);
        yield return new WaitForSeconds(decoyActiveIndicatorDuration);
        buffActiveDecoyVfx.gameObject.SetActive(false);
        decoyIndicatorRoutine = null;
    }

    private void StartBuffCountdown(float durationSeconds)
    {
        if (buffCountdownText == null) return;
        // The one countdown text is shared by all buffs, so the latest to start takes it over.
        if (buffCountdownRoutine != null) StopCoroutine(buffCountdownRoutine);
        buffCountdownRoutine = StartCoroutine(BuffCountdownCoroutine(durationSeconds));
    }

    private void StopBuffCountdown()
    {
        if (buffCountdownRoutine != null)
        {
            StopCoroutine(buffCountdownRoutine);
            buffCountdownRoutine = null;
        }
        if (buffCountdownText != null) buffCountdownText.text = "";
    }

    private void ShowStaticBuffText(string text)
    {
        if (buffCountdownText == null) return;
        if (buffCountdownRoutine != null)
        {
            StopCoroutine(buffCountdownRoutine);
            buffCountdownRoutine = null;
        }
        buffCountdownText.text = text;
    }

    private IEnumerator BuffCountdownCoroutine(float durationSeconds)
    {
        float expiresAt = Time.time + durationSeconds;
        while (Time.time < expiresAt)
        {
            // Rounded up, so 29.2 seconds left shows "30" and the last shown value is "1".
            buffCountdownText.text = Mathf.CeilToInt(expiresAt - Time.time).ToString();
            yield return null;
        }
        buffCountdownText.text = "";
        buffCountdownRoutine = null;
    }

    // Server-side shield consumption. Returns true if a shield absorbed the
    // hit -- callers then ignore the hit entirely. soundDelaySeconds > 0 plays
    // the block sound that long after the call.
    public bool TryConsumeShield(float soundDelaySeconds = 0f)
    {
        if (!IsServerInitialized) return false;
        if (!HasShield.Value) return false;

        // The block sound always plays, delayed if asked, even when a hit-counted shield survives.
        if (soundDelaySeconds > 0f)
            StartCoroutine(PlayShieldBlockSoundDelayed(soundDelaySeconds));
        else
            PlayShieldBlockSoundObserversRpc(transform.position);

        if (shieldPersistsThroughHits)
        {
            // With hit counting on and none left to count, the shield absorbs without ending, so
            // only the timer can end it.
            if (shieldHitsRemaining <= 0) return true;
            shieldHitsRemaining--;
            // Example with 3 hits: after the first hit, 2 remain and the shield holds; after the
            // second, 1; the third reaches 0 and the shield is removed.
            if (shieldHitsRemaining > 0) return true;
            shieldPersistsThroughHits = false;
        }

        if (shieldTimeoutRoutine != null)
        {
            StopCoroutine(shieldTimeoutRoutine);
            shieldTimeoutRoutine = null;
        }
        HasShield.Value = false;
        // Unlike the timeout, no expiry sound plays here; only the buff-ended notice goes out.
        GameManager.Instance.OnBuffEffectEnded(Team.Value);
        return true;
    }

    public void ResetJuggernautShield()
    {
        juggernautShieldReadyAt = 0f;
    }

    public void GrantJuggernautCrownGrace(float seconds)
    {
        if (!IsServerInitialized || seconds <= 0f) return;
        // Max keeps a longer invincibility already set. With invincibility until 105, a 3-second
        // grace at time 100 leaves it at 105.
        invincibleUntil = Mathf.Max(invincibleUntil, Time.time + seconds);
        if (IsOwner)
            ApplyCrownGraceLocally(seconds);
        else if (Owner.IsValid)
            NotifyCrownGraceTargetRpc(Owner, seconds);
    }

    [TargetRpc]
    private void NotifyCrownGraceTargetRpc(FishNet.Connection.NetworkConnection conn, float seconds)
    {
        ApplyCrownGraceLocally(seconds);
    }

    private void ApplyCrownGraceLocally(float seconds)
    {
        // The announcement lasts as long as the grace, with the seconds rounded.
        if (AnnouncementUI.Instance != null)
            AnnouncementUI.Instance.Show(
                $"CROWN TAKEN — SHIELDED {Mathf.RoundToInt(seconds)}s",
                seconds);
    }

    public bool TryConsumeJuggernautShield(float soundDelaySeconds = 0f)
    {
        // Blocks only for the crown holder and only once per cooldown; the crown is not taken
        // away.
        if (!IsServerInitialized) return false;
        if (!IsJuggernaut.Value) return false;
        if (Time.time < juggernautShieldReadyAt) return false;

        // Example: a block at time 50 with the 20-second cooldown means the next block is possible
        // at 70.
        juggernautShieldReadyAt = Time.time + juggernautShieldCooldown;
        if (soundDelaySeconds > 0f)
            StartCoroutine(PlayShieldBlockSoundDelayed(soundDelaySeconds));
        else
            PlayShieldBlockSoundObserversRpc(transform.position);
        return true;
    }

    private IEnumerator PlayShieldBlockSoundDelayed(float delaySeconds)
    {
        yield return new WaitForSeconds(delaySeconds);
        PlayShieldBlockSoundObserversRpc(transform.position);
    }

    [ObserversRpc]
    private void PlayShieldBlockSoundObserversRpc(Vector3 pos)
    {
        AudioClip clip = GameManager.Instance != null
            ? GameManager.Instance.shieldBlockSfx
            : null;
        // PlayClipAtPoint makes a temporary positional source, so the block is heard from where
        // the player was.
        if (clip != null) AudioSource.PlayClipAtPoint(clip, pos);
    }

    // Client-side only: in Missile Command the bar shows the interceptor
    // laser charge; in ring modes it shows the locally tracked missile's nitro.
    private void UpdateBoostBarDisplay()
    {
        if (boostBarRoot == null) return;

        var director = MissileCommandDirector.Instance;
        // Looked up every frame. Without an InterceptorBattery, the bar uses the nitro branch
        // below.
        var chargeBattery = GetComponent<InterceptorBattery>();

        if (director != null && director.IsActiveMode && chargeBattery != null
            && !IsSpectating.Value)
        {
            if (!boostBarRoot.activeSelf) boostBarRoot.SetActive(true);
            if (boostBarFill != null)
            {
                boostBarFill.fillAmount = Mathf.Clamp01(chargeBattery.LaserCharge.Value);
                // Color priority: recharging red, then the active color while the laser fires,
                // otherwise the ready color.
                boostBarFill.color = chargeBattery.LaserLocked.Value ? new Color(0.85f, 0.2f, 0.15f)
                    : chargeBattery.LaserOn.Value ? boostBarActiveColor : boostBarReadyColor;
            }

            if (boostBarLabel == null)
            {
                // The label is created once and copies its font from any TMP text under this
                // player, so it matches the HUD.
                TMP_Text fontSource = GetComponentInChildren<TMP_Text>(true);
                var labelGo = new GameObject("LaserBarLabel", typeof(RectTransform));
                labelGo.transform.SetParent(boostBarRoot.transform, false);
                boostBarLabel = labelGo.AddComponent<TextMeshProUGUI>();
                if (fontSource != null)
                {
                    boostBarLabel.font = fontSource.font;
                    boostBarLabel.fontSharedMaterial = fontSource.fontSharedMaterial;
                }
                boostBarLabel.fontSize = 16f;
                boostBarLabel.alignment = TextAlignmentOptions.Center;
                boostBarLabel.raycastTarget = false;
                var labelRt = (RectTransform)labelGo.transform;
                labelRt.anchorMin = Vector2.zero;
                labelRt.anchorMax = Vector2.one;
                labelRt.offsetMin = labelRt.offsetMax = Vector2.zero;
            }

            boostBarLabel.text = chargeBattery.LaserLocked.Value
                ? "LASER - RECHARGING"
                : "LASER (HOLD RIGHT CLICK)";
            return;
        }
        // Outside the laser branch the label is emptied, so the nitro bar has no laser text.
        if (boostBarLabel != null) boostBarLabel.text = "";

        bool ringsMode = GameManager.Instance != null
            && GameManager.ModeUsesGauntletRings(GameManager.Instance.Mode.Value);
        Missile engagedMissile = gun != null ? gun.LocalTrackedMissile : null;
        // The nitro bar is shown only in ring modes while this client is tracking its own missile.
        bool showBar = ringsMode && engagedMissile != null;
        if (boostBarRoot.activeSelf != showBar) boostBarRoot.SetActive(showBar);
        if (!showBar || boostBarFill == null) return;

        boostBarFill.fillAmount = Mathf.Clamp01(engagedMissile.BoostCharge.Value);
        boostBarFill.color = engagedMissile.BoostActive.Value ? boostBarActiveColor : boostBarReadyColor;
    }

    public void NotifyInterceptorCooldown(float seconds)
    {
        // No server check here, so the host can run it directly; other clients get it by
        // TargetRpc.
        if (IsOwner)
            ApplyInterceptorCooldownLocally(seconds);
        else if (Owner.IsValid)
            NotifyInterceptorCooldownTargetRpc(Owner, seconds);
    }

    [TargetRpc]
    private void NotifyInterceptorCooldownTargetRpc(FishNet.Connection.NetworkConnection conn, float seconds)
    {
        ApplyInterceptorCooldownLocally(seconds);
    }

    private void ApplyInterceptorCooldownLocally(float seconds)
    {
        // Example: a cooldown of 0 becomes 0.01, so the laser shows as ready almost at once.
        interceptorLastCooldown = Mathf.Max(0.01f, seconds);
        interceptorReadyAtLocal = Time.time + interceptorLastCooldown;
    }

    // Client-side only: shows the interceptor laser status while this client
    // is tracking its own missile (hidden in the gauntlet, and in Juggernaut
    // for anyone but the crown holder).
    private void UpdateInterceptorStatusDisplay()
    {
        if (interceptorStatusText == null) return;

        bool tracking = gun != null && gun.LocalTrackedMissile != null;
        bool laserShown = true;
        // In the gauntlet the laser status is hidden; in Juggernaut only the crown holder sees it.
        if (GameManager.Instance != null)
        {
            GameManager.GameMode gameMode = GameManager.Instance.Mode.Value;
            if (gameMode == GameManager.GameMode.PracticeGauntlet)
                laserShown = false;
            else if (gameMode == GameManager.GameMode.Juggernaut)
                laserShown = IsJuggernaut.Value;
        }

        if (!tracking || !laserShown)
        {
            // Emptied only when not already empty, so idle frames do not rewrite the text.
            if (interceptorStatusText.text.Length > 0) interceptorStatusText.text = "";
            return;
        }

        float remaining = interceptorReadyAtLocal - Time.time;
        if (remaining <= 0f)
        {
            interceptorStatusText.text = "LASER READY";
            interceptorStatusText.color = interceptorReadyColor;
            return;
        }
        // One decimal, so 2.345 seconds left shows "LASER 2.3s".
        interceptorStatusText.text = $"LASER {remaining:0.0}s";
        interceptorStatusText.color = interceptorCoolingColor;
    }

    // Juggernaut: local crown clock, restarted whenever the server's
    // held-since stamp changes.
    private float CrownHeldSecondsLocal()
    {
        float serverTime = JuggernautCrownHeldSince.Value;
        if (serverTime < 0f)
        {
            localCrownHeldSinceRealtime = -1f;
            lastSeenCrownHeldSince = -1f;
            return 0f;
        }
        // Any change of the server stamp, such as ResetJuggernautCrownBonusClock, restarts the
        // local count, so server and client clocks are never compared.
        if (!Mathf.Approximately(serverTime, lastSeenCrownHeldSince) || localCrownHeldSinceRealtime < 0f)
        {
            lastSeenCrownHeldSince = serverTime;
            localCrownHeldSinceRealtime = Time.time;
        }
        return Mathf.Max(0f, Time.time - localCrownHeldSinceRealtime);
    }

    // One bonus tier per 10s of continuous crown hold (capped at 5), with a
    // rising-pitch tick each time a new tier is reached.
    private void UpdateJuggernautBonusDisplay()
    {
        if (!IsJuggernaut.Value || JuggernautCrownHeldSince.Value < 0f)
        {
            if (lastJuggernautBonusTier != -1)
            {
                lastJuggernautBonusTier = -1;
                if (juggernautBonusText != null) juggernautBonusText.text = "";
            }
            return;
        }

        // Example: 34 seconds held gives tier 3 and "+4". 70 seconds gives tier 7, clamped to 5,
        // and "+6".
        int tier = Mathf.Clamp(Mathf.FloorToInt(CrownHeldSecondsLocal() / 10f), 0, 5);
        int bonus = 1 + tier;
        if (juggernautBonusText != null)
            juggernautBonusText.text = $"CROWN BONUS +{bonus}";

        if (lastJuggernautBonusTier >= 0 && tier > lastJuggernautBonusTier
            && juggernautCrownSfxSource != null && juggernautBonusTickSfx != null)
        {
            // Pitch rises with the tier, so tier 3 plays at 1 + 3 × 0.12 = 1.36.
            juggernautCrownSfxSource.pitch = juggernautBonusTickBasePitch + tier * juggernautBonusTickPitchStep;
            juggernautCrownSfxSource.PlayOneShot(juggernautBonusTickSfx);
        }
        lastJuggernautBonusTier = tier;
    }

    private void PlayJuggernautOneShot(AudioClip clip)
    {
        if (clip == null || juggernautCrownSfxSource == null) return;
        // The tick changes the shared source's pitch, so it is reset before the gain and loss
        // sounds play.
        juggernautCrownSfxSource.pitch = 1f;
        juggernautCrownSfxSource.PlayOneShot(clip);
    }

    private void ApplyTeamColor(int team)
    {
        if (bodyRenderer != null)
        {
            Material bodyMaterial = team == 1 ? team1Material : team2Material;
            // Assigning .material gives this renderer its own copy; a missing material leaves the
            // current one in place.
            if (bodyMaterial != null) bodyRenderer.material = bodyMaterial;
        }
        if (shieldBubble != null)
        {
            Renderer bubbleRenderer = shieldBubble.GetComponent<Renderer>();
            Material bubbleMaterial = team == 1 ? shieldBubbleTeam1Material : shieldBubbleTeam2Material;
            if (bubbleRenderer != null && bubbleMaterial != null) bubbleRenderer.material = bubbleMaterial;
        }
    }

    /// <summary>
    /// Re-applies this player's own last choice between playing and
    /// spectating when a new match starts.
    /// </summary>
    public void ServerReassertChosenParticipation()
    {
        // Server only, for humans, and only with a GameManager present.
        if (!IsServerInitialized || isBot || Owner == null || GameManager.Instance == null) return;

        pendingSpectateRequest = false;

        if (wantsToPlay && IsSpectating.Value)
        {
            // Keeps a team-2 player on team 2 and anyone else on team 1. Free-for-all modes and
            // team 0 use a balanced team instead. AssignTeamForBattle has the final say.
            int preferredTeam = Team.Value == 2 ? 2 : 1;
            int pickedTeam = GameManager.ModeIsFreeForAll(GameManager.Instance.Mode.Value)
                || Team.Value == 0
                ? GameManager.Instance.GetBalancedTeam()
                : preferredTeam;
            Team.Value = GameManager.Instance.AssignTeamForBattle(Owner.ClientId, pickedTeam, PlayerName.Value);
            IsSpectating.Value = false;
            cc.enabled = true;
            IsLocked.Value = false;
        }
        else if (!wantsToPlay && !IsSpectating.Value)
        {
            // A player who chose to spectate but is still playing is moved to spectate now.
            ApplySpectateNow();
        }
    }

    public void ServerRestartForNewMatch()
    {
        if (!IsServerInitialized) return;

        if (hitFeedback != null)
        {
            // Warnings are cleared even for spectators; the reset below applies only to players in
            // battle.
            hitFeedback.ShowWarning(false);
            hitFeedback.ShowHitMessage(false, "YOU WERE HIT");
        }

        if (IsSpectating.Value)
        {
            return;
        }

        // The death state and pending spectate are dropped and the body is shown again. A death
        // coroutine still running on the server is not stopped here.
        isDying = false;
        pendingSpectateRequest = false;
        IsLocked.Value = false;
        if (bodyRenderer != null) bodyRenderer.enabled = true;
        SetBodyVisibleObserversRpc(true);

        if (shieldTimeoutRoutine != null)
        {
            StopCoroutine(shieldTimeoutRoutine);
            shieldTimeoutRoutine = null;
        }
        HasShield.Value = false;

        if (speedBoostRoutine != null)
        {
            StopCoroutine(speedBoostRoutine);
            speedBoostRoutine = null;
        }
        HasSpeedBoost.Value = false;

        HasDoubleDamage.Value = false;

        if (xrayRoutine != null)
        {
            StopCoroutine(xrayRoutine);
            xrayRoutine = null;
        }
        HasXRay.Value = false;

        // Kills, shootdowns and Juggernaut score go back to zero. Other counters, such as the
        // gauntlet and Missile Command ones, are left to their own code.
        Kills.Value = 0;
        ShootDowns.Value = 0;
        JuggernautScore.Value = 0;

        // The team spawn point is used, not a random respawn point.
        Teleport(GameManager.Instance.GetSpawnPoint(Team.Value));
    }

    private void Teleport(Vector3 position, bool playForceUnstuckSfx = false)
    {
        // Every teleport grants respawn invincibility on the server.
        invincibleUntil = Time.time + respawnInvincibilitySeconds;
        // Team 1 spawns facing yaw 180 and every other team faces yaw 0.
        Quaternion lookRotation = Team.Value == 1
            ? Quaternion.Euler(0f, 180f, 0f)
            : Quaternion.identity;
        // The server moves the player itself, and the RPC, which excludes the server, moves
        // everyone else's copy.
        ApplyTeleportLocally(position, lookRotation, playForceUnstuckSfx);
        TeleportObserversRpc(position, lookRotation, playForceUnstuckSfx);
    }

    public void ServerStationBot(Vector3 position)
    {
        // Only works on bots, on the server.
        if (!IsServerInitialized || !isBot) return;
        Teleport(position);
    }

    // Moves a playing character onto its team's spawn point.
    public void ServerRepositionToSpawn()
    {
        if (!IsServerInitialized) return;
        // Spectators are left where they are.
        if (IsSpectating.Value) return;
        Teleport(GameManager.Instance.GetSpawnPoint(Team.Value));
    }

    [ServerRpc]
    private void RequestSetPlayerNameServerRpc(string requestedName)
    {
        // Example: a 20-character name is trimmed and cut to its first 16 characters before
        // filtering.
        string cleaned = (requestedName ?? "").Trim();
        if (cleaned.Length > MaxPlayerNameLength)
            cleaned = cleaned.Substring(0, MaxPlayerNameLength);
        // Unacceptable names are swapped for a safe generated replacement.
        if (!NameFilter.IsAcceptable(cleaned))
        {
            string replacement = NameFilter.SafeReplacement();
            Debug.Log($"[NameFilter] refused name \"{cleaned}\" from client {Owner.ClientId}, using {replacement}");
            cleaned = replacement;
        }

        // An empty result keeps the current name. The GameManager is told the current name either
        // way.
        if (cleaned.Length > 0) PlayerName.Value = cleaned;
        GameManager.Instance?.OnPlayerNameKnown(Owner.ClientId, PlayerName.Value);
    }

    [ServerRpc]
    public void SendChatServerRpc(string text)
    {
        if (GameManager.Instance == null) return;
        string cleaned = (text ?? "").Trim();
        // Empty text is dropped before the cooldown check, so it does not start the cooldown.
        if (cleaned.Length == 0) return;
        if (Time.time < nextChatAllowedTime) return;
        // The cooldown starts before cleanup, so a message that becomes empty after cleanup still
        // uses it up.
        nextChatAllowedTime = Time.time + ChatCooldownSeconds;

        // Single line only, and no rich-text tags.
        cleaned = cleaned.Replace('\n', ' ').Replace('\r', ' ')
            .Replace("<", "").Replace(">", "");

        cleaned = cleaned.Trim();
        if (cleaned.Length == 0) return;
        // Example: a 200-character message is cut to its first 120 characters.
        if (cleaned.Length > MaxChatLength)
            cleaned = cleaned.Substring(0, MaxChatLength);

        GameManager.Instance.BroadcastChat(PlayerName.Value, cleaned, ChatUI.Kind.Player);
        // Any bot reply is scheduled only after the cleaned line has been broadcast.
        GameManager.Instance.ScheduleBotChatReply(this, cleaned);
    }

    // A spectator asking to play. `desiredTeam` (1 = Red, 2 = Blue) is used
    // in team modes; free-for-all modes auto-balance, and the gauntlet just
    // queues the player as a racer.
    [ServerRpc]
    public void RequestEnterBattleServerRpc(int desiredTeam)
    {
        // Ignored for players already in battle.
        if (!IsSpectating.Value) return;

        wantsToPlay = true;
        // In the gauntlet the player is only queued and stays a spectator until
        // RevealForGauntletQueue runs for their turn.
        if (GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet)
        {
            GameManager.Instance.EnqueueGauntletRacer(this);
            return;
        }

        int pickedTeam = GameManager.ModeIsFreeForAll(GameManager.Instance.Mode.Value)
            ? GameManager.Instance.GetBalancedTeam()
            : (desiredTeam == 2 ? 2 : 1);

        Team.Value = GameManager.Instance.AssignTeamForBattle(Owner.ClientId, pickedTeam, PlayerName.Value);
        IsSpectating.Value = false;
        cc.enabled = true;
        IsLocked.Value = false;

        StartCoroutine(TeleportNextFrame(GameManager.Instance.GetSpawnPoint(Team.Value)));
    }

    [ServerRpc]
    public void RequestSpectateServerRpc()
    {
        // Three outcomes: ignored when already spectating, stored for the next match after game
        // over, or deferred until the death ends.
        if (IsSpectating.Value)
        {
            Debug.Log("[PlayerController] RequestSpectateServerRpc ignored for " + PlayerName.Value
                + ": already spectating.");
            return;
        }

        if (GameManager.Instance != null && GameManager.Instance.IsGameOver)
        {
            // Only the preference is recorded; ServerReassertChosenParticipation applies it when
            // the next match starts.
            wantsToPlay = false;
            Debug.Log("[PlayerController] RequestSpectateServerRpc deferred for " + PlayerName.Value
                + ": game over (will apply at next match start).");
            return;
        }

        if (isDying)
        {
            // DeathSequence applies the spectate at its end instead of unlocking.
            pendingSpectateRequest = true;
            wantsToPlay = false;
            Debug.Log("[PlayerController] RequestSpectateServerRpc deferred for " + PlayerName.Value
                + ": isDying (will apply once death sequence ends).");
            return;
        }

        ApplySpectateNow();
        Debug.Log("[PlayerController] RequestSpectateServerRpc applied for " + PlayerName.Value + ".");
    }

    [ServerRpc]
    public void RequestForceEndMatchServerRpc()
    {
        GameManager.Instance?.ForceEndMatch();
    }

    [ServerRpc]
    public void RequestStartSkipVoteServerRpc()
    {
        GameManager.Instance?.ServerStartSkipVote(this);
    }

    [ServerRpc]
    public void RequestSkipVoteServerRpc(bool yes)
    {
        GameManager.Instance?.ServerCastSkipVote(this, yes);
    }

    private void ApplySpectateNow()
    {
        // The steered missile is released, and the unlock comes before spectating so a later
        // return to battle does not start locked.
        gun?.OrphanActiveMissileIfAny();
        IsLocked.Value = false;
        cc.enabled = false;
        // The server IsSpectating handler then drops the player from Juggernaut and gauntlet
        // bookkeeping.
        IsSpectating.Value = true;
        wantsToPlay = false;
    }

    public void AddKill()
    {
        if (!IsServerInitialized) return;
        Kills.Value++;
    }

    // Deducts one kill (floored at zero) for a self-kill -- see
    // GameManager.ApplySelfKillTeamPenalty for the matching team-side penalty.
    public void ApplySelfKillPenalty()
    {
        if (!IsServerInitialized) return;
        // Floored at zero, so a self-kill with no kills leaves the count at 0.
        Kills.Value = Mathf.Max(0, Kills.Value - 1);
        GameManager.Instance?.ApplySelfKillTeamPenalty(this);
    }

    public void AddJuggernautScore(int amount)
    {
        if (!IsServerInitialized) return;
        // Only positive amounts while a match is running are counted.
        if (amount <= 0) return;
        if (GameManager.Instance == null || GameManager.Instance.IsGameOver) return;
        JuggernautScore.Value += amount;

        // Example: with a target of 10, a player at 9 gaining 2 reaches 11 and ends the match as
        // the winner.
        if (JuggernautScore.Value >= GameManager.Instance.juggernautScoreToWin)
            GameManager.Instance.EndJuggernautMatch(this);
    }

    // Restarts the crown holder's bonus clock.
    public void ResetJuggernautCrownBonusClock()
    {
        if (!IsServerInitialized) return;
        if (!IsJuggernaut.Value) return;
        // Setting a new stamp makes every client restart its local crown clock.
        JuggernautCrownHeldSince.Value = Time.time;
    }

    public void DeductJuggernautScore(int amount)
    {
        if (!IsServerInitialized) return;
        if (amount <= 0) return;
        // Floored at zero, so taking 5 from 3 leaves 0.
        JuggernautScore.Value = Mathf.Max(0, JuggernautScore.Value - amount);
    }

    [ServerRpc(RequireOwnership = false)]
    private void RequestUnstuckServerRpc()
    {
        // Refused while dying, while a locked player still has a missile in flight, or after game
        // over.
        if (isDying) return;
        // Not while a locked player's missile is still in flight.
        if (IsLocked.Value && gun != null && gun.ActiveMissile != null) return;
        if (GameManager.Instance != null && GameManager.Instance.IsGameOver) return;

        // A gauntlet player waiting for their turn stays locked after unsticking.
        bool staysLockedWhileWaiting = GameManager.Instance != null
            && GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet
            && !IsGauntletTurnActive.Value;
        // In the gauntlet, a player waiting for their turn is teleported but stays locked; anyone
        // else is unlocked.
        IsLocked.Value = staysLockedWhileWaiting;
        Teleport(GameManager.Instance.GetRandomRespawnPosition(Team.Value), true);

        if (staysLockedWhileWaiting) NotifyGauntletQueuedWhileWaiting();
    }

    // Clears buffs, death state and locks, then drops the character at a
    // random respawn point.
    public void ServerForceUnstuck()
    {
        if (!IsServerInitialized) return;
        if (GameManager.Instance != null && GameManager.Instance.IsGameOver) return;

        // Stops every coroutine on this component on the server, including death, buff timers and
        // any gauntlet unlock waiting on the death, so the handles are cleared below.
        StopAllCoroutines();

        // Each active buff is cleared with its own buff-ended notice. Unlike a normal expiry, no
        // expiry sound plays.
        if (HasShield.Value)
        {
            HasShield.Value = false;
            GameManager.Instance.OnBuffEffectEnded(Team.Value);
        }
        if (HasSpeedBoost.Value)
        {
            HasSpeedBoost.Value = false;
            GameManager.Instance.OnBuffEffectEnded(Team.Value);
        }
        if (HasDoubleDamage.Value)
        {
            HasDoubleDamage.Value = false;
            GameManager.Instance.OnBuffEffectEnded(Team.Value);
        }
        if (HasXRay.Value)
        {
            HasXRay.Value = false;
            GameManager.Instance.OnBuffEffectEnded(Team.Value);
        }
        shieldTimeoutRoutine = null;
        speedBoostRoutine = null;
        xrayRoutine = null;

        gun?.OrphanActiveMissileIfAny();
        if (bodyRenderer != null) bodyRenderer.enabled = true;
        SetBodyVisibleObserversRpc(true);
        isDying = false;
        IsLocked.Value = false;
        // The teleport starts a new spawn hop, which turns the controller back on after the hop
        // that was just stopped.
        Teleport(GameManager.Instance.GetRandomRespawnPosition(Team.Value), true);
    }

    // Host recovery for stuck bots: force-unstucks every bot. Only the host's own call is taken.
    [ServerRpc(RequireOwnership = false)]
    private void RequestForceBotUnstuckServerRpc(FishNet.Connection.NetworkConnection caller = null)
    {
        // FishNet fills caller with the sending connection. IsLocalClient holds only for the
        // server's own local client, so remote callers are ignored.
        if (caller == null || !caller.IsLocalClient) return;
        foreach (var controller in FindObjectsOfType<BotController>())
            controller.GetComponent<PlayerController>()?.ServerForceUnstuck();
    }

    [ObserversRpc(ExcludeServer = true)]
    private void TeleportObserversRpc(Vector3 position, Quaternion rotation, bool playForceUnstuckSfx)
    {
        ApplyTeleportLocally(position, rotation, playForceUnstuckSfx);
    }

    private void ApplyTeleportLocally(Vector3 position, Quaternion rotation, bool playForceUnstuckSfx = false)
    {
        // The controller is switched off before the move, since an enabled CharacterController can
        // override direct transform changes. The spawn hop turns it back on.
        cc.enabled = false;
        transform.SetPositionAndRotation(position, rotation);
        yVelocity = 0f;
        xRotation = 0f;

        if (cameraHolder != null) cameraHolder.localRotation = Quaternion.identity;
        // The camera pose is reset only if the camera is still under cameraHolder, so a camera the
        // spectator controller took over is left alone.
        if (playerCamera != null && cameraHolder != null &&
            playerCamera.transform.parent == cameraHolder)
        {
            playerCamera.transform.localPosition = Vector3.zero;
            playerCamera.transform.localRotation = Quaternion.identity;
            if (missileCam != null) missileCam.SetRestPosition(Vector3.zero, Quaternion.identity);
        }

        // The spawn sound plays for everyone at the spawn point; the unstuck sound plays only when
        // asked for.
        if (spawnSound != null)
            AudioSource.PlayClipAtPoint(spawnSound, position);

        if (playForceUnstuckSfx && forceUnstuckSound != null)
            AudioSource.PlayClipAtPoint(forceUnstuckSound, position);

        // The owner also hears a 2D spawn sound that does not depend on distance, destroyed after
        // its length.
        if (IsOwner && ownerSpawnSound != null)
        {
            var go = new GameObject("OwnerSpawnSound");
            var src = go.AddComponent<AudioSource>();
            src.clip = ownerSpawnSound;
            src.spatialBlend = 0f;
            src.Play();
            Destroy(go, ownerSpawnSound.length);
        }

        StartCoroutine(SpawnHopCoroutine(position));
    }

    private IEnumerator SpawnHopCoroutine(Vector3 groundPosition)
    {
        float t = 0f;
        while (t < spawnHopDuration)
        {
            t += Time.deltaTime;
            float normalized = Mathf.Clamp01(t / spawnHopDuration);
            // The arc peaks at spawnHopHeight halfway through: 3 units at 0.25 seconds with the
            // defaults.
            float arc = spawnHopHeight * 4f * normalized * (1 - normalized);
            transform.position = groundPosition + Vector3.up * arc;
            yield return null;
        }
        transform.position = groundPosition;
        // Ends on the ground point and turns the controller back on, the step that
        // RecoverStuckCharacterController's grace time allows for.
        cc.enabled = true;
    }
}
