using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Drives a bot player on the server through the player's bot API: it keeps a fighting distance
/// from the nearest enemy, aims, fires a missile and steers it onto the target, and shoots
/// interceptors at enemy missiles where the mode allows. In the gauntlet modes it flies its missile
/// through the rings; in Missile Command it holds a station behind the cities and fires the
/// interceptor battery at incoming warheads. Circuit race rivals are driven by RaceBot instead.
/// </summary>
public class BotController : NetworkBehaviour
{
    public enum BotDifficulty { Easy, Normal, Hard }

    public static string[] BotNames { get; } =
    {
        "Maverick", "Viper", "Iceman", "Goose", "Jester", "Cougar", "Hollywood", "Wolfman",
        "Sundown", "Merlin", "Slider", "Stinger", "Hondo", "Phoenix", "Rooster", "Hangman",
        "Bob", "Payback", "Fanboy", "Coyote", "Warlock", "Nova", "Rogue", "Blaze"
    };

    public BotDifficulty difficulty = BotDifficulty.Normal;
    public float preferredRange = 140f;

    private PlayerController pc;
    private RadarGun gun;
    private InterceptorBattery battery;
    private PlayerController target;
    private Missile hunted;          // the enemy missile our hunter missile is after
    private float nextFireAt;
    private float nextInterceptAt;
    private float nextRetargetAt;
    private float aimLift;           // extra launch elevation after a missile hit an obstacle
    private float strafeSign = 1f;
    private float curveSide;         // which way the current missile swings out on its way in
    private float closestMiss;       // the current missile's nearest pass at its target so far
    private float nextStrafeFlip;
    private Vector3 lastPos;
    private float stuckSince = -1f;
    private bool stationed;

    /// <summary>A callsign nobody in the game has yet; numbered once the list runs out.</summary>
    public static string PickRandomBotName()
    {
        var taken = new HashSet<string>();
        foreach (PlayerController p in PlayerController.Active)
            if (p != null) taken.Add(p.PlayerName.Value);
        var free = new List<string>();
        foreach (string n in BotNames)
            if (!taken.Contains(n)) free.Add(n);
        if (free.Count > 0) return free[Random.Range(0, free.Count)];
        string baseName = BotNames[Random.Range(0, BotNames.Length)];
        for (int i = 2; ; i++)
            if (!taken.Contains(baseName + " " + i)) return baseName + " " + i;
    }

    public override void Awake()
    {
        pc = GetComponent<PlayerController>();
        gun = GetComponent<RadarGun>();
        battery = GetComponent<InterceptorBattery>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // No shot before the bot has been placed on its spawn point.
        nextFireAt = Time.time + FirePause;
    }

    /// <summary>The value for this bot's difficulty.</summary>
    private float ByDifficulty(float easy, float normal, float hard) =>
        difficulty == BotDifficulty.Easy ? easy : difficulty == BotDifficulty.Hard ? hard : normal;

    private float AimSpeed => ByDifficulty(90f, 180f, 300f);
    private float FirePause => ByDifficulty(4f, 2f, 1f);
    private float SteerGain => ByDifficulty(1.5f, 2.5f, 4f);
    private float SteerLimit => ByDifficulty(0.8f, 1.2f, 1.6f);

    /// <summary>Server: a new match began; forget the last one's target, station and timers.</summary>
    public void ServerRestartForNewMatch()
    {
        target = null;
        stationed = false;
        aimLift = 0f;
        nextFireAt = Time.time + FirePause;
        stuckSince = -1f;
    }

    /// <summary>Missile Command: the bot died at its station and picks a new one after respawning.</summary>
    public void ForgetMissileCommandStation()
    {
        stationed = false;
    }

    /// <summary>The last missile hit terrain: launch higher and move before the next shot.</summary>
    public void NotifyMissileBlockedByObstacle()
    {
        aimLift = Mathf.Min(aimLift + 10f, 40f);
        strafeSign = -strafeSign;
    }

    public void NotifyMissileHitPlayer()
    {
        aimLift = 0f;
    }

    private void Update()
    {
        if (!IsServerInitialized || pc == null) return;
        GameManager gm = GameManager.Instance;
        if (gm == null || !gm.HasMatchStarted || gm.IsGameOver || pc.IsSpectating.Value
            || gm.Mode.Value == GameManager.GameMode.CircuitRace)
            return;

        Missile m = gun != null ? gun.ActiveMissile : null;
        switch (gm.Mode.Value)
        {
            case GameManager.GameMode.MissileCommand:
                TickMissileCommand();
                return;
            case GameManager.GameMode.PracticeGauntlet:
                Transform ring = gm.GetGauntletCheckpointFor(pc);
                if (ring != null) TickRingRun(m, ring.position);
                else if (!pc.IsLocked.Value) pc.ApplyBotMovement(Vector3.zero, false, false);
                return;
            case GameManager.GameMode.GauntletBattle:
                if (gm.TryGetNearestUnclaimedBattleRing(m != null ? m.transform.position : transform.position, out Vector3 battleRing))
                {
                    TickRingRun(m, battleRing);
                    InterceptEnemyMissiles(m);
                    return;
                }
                break;
        }
        TickBattle(gm, m);
    }

    // ─── Team battle, juggernaut, royale, flags ─────────────────────────────

    private void TickBattle(GameManager gm, Missile m)
    {
        if (target == null || target.IsSpectating.Value || Time.time >= nextRetargetAt)
        {
            target = NearestEnemy(gm);
            nextRetargetAt = Time.time + 3f;
        }

        if (m == null && gun != null && gun.CanFire && !pc.IsLocked.Value)
        {
            // A missile homing on us is answered with a hunter of our own.
            hunted = null;
            foreach (Missile other in Missile.Active)
                if (other.Target == pc && !other.IsDead) hunted = other;
            if (hunted != null)
            {
                gun.ServerFire(Quaternion.LookRotation(hunted.transform.position - (transform.position + Vector3.up * 1.6f)));
                m = gun.ActiveMissile;
                if (m != null) m.MarkAsBotMissileHunter();
            }
        }
        if (m != null && m.IsBotMissileHunter && hunted != null && !hunted.IsDead)
        {
            // A hunter flies at the missile coming for us and shoots it down.
            Steer(m, hunted.transform.position);
            InterceptEnemyMissiles(m);
            return;
        }
        if (m != null)
        {
            // Guiding: the body stands still while the missile homes in, swinging out to one side
            // while far away so it does not meet the enemy's missiles head-on.
            if (target != null)
            {
                Vector3 aim = target.transform.position + Vector3.up;
                Vector3 toAim = aim - m.transform.position;
                float far = new Vector2(toAim.x, toAim.z).magnitude;
                // Far out it also cruises high, over the roads and bridges, and dives at the end.
                if (far > 60f)
                    aim += Vector3.Cross(Vector3.up, toAim.normalized) * curveSide * Mathf.Min(far * 0.35f, 90f)
                         + Vector3.up * Mathf.Min(far * 0.15f, 35f);
                Steer(m, aim);

                // Set it off at its closest pass inside the blast, as a player's abort would.
                float miss = toAim.magnitude;
                if (miss < m.blastRadius * 0.8f && miss > closestMiss)
                    m.ForceExplodeNow();
                closestMiss = Mathf.Min(closestMiss, miss);
            }
            InterceptEnemyMissiles(m);
            return;
        }
        if (target == null)
        {
            if (!pc.IsLocked.Value) pc.ApplyBotMovement(Vector3.zero, false, false);
            return;
        }

        Vector3 to = target.transform.position - transform.position;
        Vector3 flat = new Vector3(to.x, 0f, to.z);
        float dist = flat.magnitude;
        if (Time.time >= nextStrafeFlip)
        {
            strafeSign = Random.value < 0.5f ? -1f : 1f;
            nextStrafeFlip = Time.time + Random.Range(2f, 5f);
        }
        Vector3 dir = dist > 0.01f ? flat / dist : transform.forward;
        Vector3 side = Vector3.Cross(Vector3.up, dir) * strafeSign;
        Vector3 move = dist > preferredRange * 1.3f ? dir + side * 0.3f
                     : dist < preferredRange * 0.6f ? -dir + side * 0.5f
                     : side;
        if (!pc.IsLocked.Value) pc.ApplyBotMovement(move, dist > preferredRange * 2f, UpdateStuck());

        Vector3 aimPoint = target.transform.position + Vector3.up * (1f + dist * Mathf.Tan(aimLift * Mathf.Deg2Rad));
        pc.ApplyBotAim(aimPoint, AimSpeed);
        if (gun != null && gun.CanFire && !pc.IsLocked.Value && Time.time >= nextFireAt)
        {
            nextFireAt = Time.time + FirePause + Random.Range(0f, FirePause);
            curveSide = Random.Range(-1f, 1f);
            closestMiss = float.MaxValue;
            gun.ServerFire(Quaternion.LookRotation(aimPoint - (transform.position + Vector3.up * 1.6f)));
        }
    }

    private PlayerController NearestEnemy(GameManager gm)
    {
        bool freeForAll = GameManager.ModeIsFreeForAll(gm.Mode.Value);
        PlayerController best = null;
        float bestDist = float.MaxValue;
        foreach (PlayerController p in PlayerController.Active)
        {
            if (p == null || p == pc || p.IsSpectating.Value) continue;
            if (!freeForAll && p.Team.Value == pc.Team.Value) continue;
            // In Rocket Queen everyone hunts the crown.
            if (gm.Mode.Value == GameManager.GameMode.Juggernaut && !pc.IsJuggernaut.Value && !p.IsJuggernaut.Value) continue;
            float d = (p.transform.position - transform.position).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    /// <summary>Shoots an interceptor at the nearest enemy missile within reach of our own.</summary>
    private void InterceptEnemyMissiles(Missile m)
    {
        if (m == null || Time.time < nextInterceptAt) return;
        foreach (Missile other in Missile.Active)
        {
            if (other == m || other.IsDead || other.ShooterTeam == pc.Team.Value && !GameManager.ModeIsFreeForAll(GameManager.Instance.Mode.Value)) continue;
            if ((other.transform.position - m.transform.position).sqrMagnitude > 150f * 150f) continue;
            nextInterceptAt = Time.time + ByDifficulty(1.5f, 1.5f, 0.5f);
            m.ServerFireInterceptorAt(other.transform.position, ByDifficulty(6f, 3f, 1f));
            return;
        }
    }

    // ─── Gauntlet rings ─────────────────────────────────────────────────────

    private void TickRingRun(Missile m, Vector3 ring)
    {
        if (m != null)
        {
            Steer(m, ring);
            // Boost on the straight when the ring is well ahead.
            Vector3 local = Quaternion.Inverse(m.transform.rotation) * (ring - m.transform.position).normalized;
            m.ServerSetBoost(local.z > 0.95f && (ring - m.transform.position).sqrMagnitude > 80f * 80f);
            return;
        }
        pc.ApplyBotAim(ring, AimSpeed);
        if (!pc.IsLocked.Value) pc.ApplyBotMovement(Vector3.zero, false, false);
        if (gun != null && gun.CanFire && !pc.IsLocked.Value && Time.time >= nextFireAt)
        {
            nextFireAt = Time.time + 1f;
            gun.ServerFire(Quaternion.LookRotation(ring - (transform.position + Vector3.up * 1.6f)));
        }
    }

    /// <summary>Turns the missile toward a point the way a mouse would: yaw and pitch rates from the offset.</summary>
    private void Steer(Missile m, Vector3 point)
    {
        Vector3 local = Quaternion.Inverse(m.transform.rotation) * (point - m.transform.position).normalized;
        float x = local.z < 0f ? Mathf.Sign(local.x == 0f ? 1f : local.x) : local.x * SteerGain;
        float y = local.y * SteerGain;
        // Keep off the ground until the target is close.
        Vector3 flat = point - m.transform.position;
        flat.y = 0f;
        if (m.transform.position.y < 6f && y < 0.3f && flat.sqrMagnitude > 40f * 40f) y = 0.5f;
        m.SetExternalSteerInput(new Vector2(Mathf.Clamp(x, -SteerLimit, SteerLimit), Mathf.Clamp(y, -SteerLimit, SteerLimit)));
    }

    // ─── Missile Command ────────────────────────────────────────────────────

    private void TickMissileCommand()
    {
        if (!stationed)
        {
            stationed = true;
            pc.ServerStationBot(GameManager.Instance.GetSpawnPoint(pc.Team.Value));
            return;
        }
        IncomingMissile best = null;
        float bestEta = float.MaxValue;
        foreach (IncomingMissile inc in IncomingMissile.Active)
        {
            if (inc == null) continue;
            float d = (inc.transform.position - transform.position).magnitude;
            if (battery != null && d > battery.shotRange) continue;
            if (inc.SecondsToImpact < bestEta) { bestEta = inc.SecondsToImpact; best = inc; }
        }
        if (battery == null) return;
        Vector3 origin = pc.cameraHolder != null ? pc.cameraHolder.position : transform.position + Vector3.up * 2f;
        // Spiders that reach the guns get the laser while it has charge.
        foreach (McGroundAttacker spider in McGroundAttacker.Active)
            if (spider != null && !battery.LaserLocked.Value
                && (spider.transform.position - origin).magnitude < battery.laserRange)
            {
                battery.ServerBotBeam(Quaternion.LookRotation(spider.transform.position - origin));
                return;
            }
        if (best == null) return;
        float flight = (best.transform.position - origin).magnitude / Mathf.Max(1f, battery.shotSpeed);
        Vector3 lead = best.PredictPosition(flight);
        pc.ApplyBotAim(lead, AimSpeed);
        if (Time.time >= nextFireAt)
        {
            nextFireAt = Time.time + FirePause * 0.5f;
            battery.ServerFire(Quaternion.LookRotation(lead - origin));
        }
    }

    private bool UpdateStuck()
    {
        bool moved = (transform.position - lastPos).sqrMagnitude > 0.01f;
        lastPos = transform.position;
        if (moved) { stuckSince = -1f; return false; }
        if (stuckSince < 0f) stuckSince = Time.time;
        return Time.time - stuckSince > 1f && pc.IsGroundedNow;
    }
}
