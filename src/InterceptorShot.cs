using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An interceptor round. As a Missile Command battery shot (<see cref="LaunchAsBattery"/>) it
/// flies straight to its planned burst point and bursts there (<see cref="InterceptorBurst"/>);
/// the server's copy resolves the burst's hits. Fired from a missile (<see cref="Launch"/>) it
/// flies straight up to its range and, on the server, shoots down the first other missile it
/// passes within its hit radius of.
/// </summary>
public class InterceptorShot : MonoBehaviour
{
    /// <summary>Every shot in flight, maintained by Awake/OnDestroy.</summary>
    public static readonly List<InterceptorShot> Active = new List<InterceptorShot>();

    public bool IsBattery { get; private set; }
    public Vector3 BurstPoint { get { return origin + direction * range; } }
    public float BurstRadius { get { return burstRadius; } }
    public float SecondsToBurst { get { return Mathf.Max(0f, range - travelled) / speed; } }

    Vector3 origin;
    Vector3 direction;
    float speed;
    float range;
    float travelled;
    float burstRadius;
    float columnHalfHeight;
    float hitRadius;
    bool serverResolvesHits;
    PlayerController owner;
    GameObject burstVfxPrefab;
    Missile launcher;
    RadarGun shooter;

    void Awake() { Active.Add(this); }
    void OnDestroy() { Active.Remove(this); }

    /// <summary>
    /// Plans a battery shot's burst distance along its straight flight line: every hostile is
    /// taken where it will be when the shot gets level with it, and a burst there is scored by how
    /// many hostiles it would catch. A player's shot bursts at the nearest point that catches any;
    /// with <paramref name="maximiseHits"/> (bots) it bursts where it catches the most. With
    /// nothing to catch it bursts at the end of the ray.
    /// </summary>
    public static float PlanBatteryBurst(Vector3 origin, Vector3 dir, float shotSpeed, float rayLen, float burstRadius,
                                         float burstColumnHalfHeight, out int burstHits, bool maximiseHits)
    {
        dir = dir.normalized;
        shotSpeed = Mathf.Max(1f, shotSpeed);
        List<Vector3> hostiles = new List<Vector3>();
        List<float> reach = new List<float>();
        List<bool> ground = new List<bool>();
        foreach (IncomingMissile m in IncomingMissile.Active)
            if (m != null) AddPredicted(hostiles, reach, ground, origin, dir, shotSpeed, m.PredictPosition, 0f, false, m.transform.position);
        foreach (McCarrier c in McCarrier.Active)
            if (c != null) AddPredicted(hostiles, reach, ground, origin, dir, shotSpeed, c.PredictPosition, c.HitRadius, false, c.transform.position);
        foreach (McSmartBomb b in McSmartBomb.Active)
            if (b != null) AddPredicted(hostiles, reach, ground, origin, dir, shotSpeed, t => b.transform.position + b.Velocity * t,
                b.HitRadius, false, b.transform.position);
        foreach (McGroundAttacker g in McGroundAttacker.Active)
            if (g != null) AddPredicted(hostiles, reach, ground, origin, dir, shotSpeed, g.PredictPosition, g.HitRadius, true, g.transform.position);

        float best = rayLen;
        burstHits = 0;
        for (int i = 0; i < hostiles.Count; i++)
        {
            float along = Mathf.Clamp(Vector3.Dot(hostiles[i] - origin, dir), 1f, rayLen);
            Vector3 point = origin + dir * along;
            int hits = 0;
            for (int j = 0; j < hostiles.Count; j++)
                if (InterceptorBurst.Catches(point, burstRadius, ground[j] ? 0f : burstColumnHalfHeight, hostiles[j], reach[j])) hits++;
            if (hits == 0) continue;
            bool better = burstHits == 0 || (maximiseHits ? hits > burstHits || (hits == burstHits && along < best) : along < best);
            if (better)
            {
                best = along;
                burstHits = hits;
            }
        }
        return best;
    }

    static void AddPredicted(List<Vector3> hostiles, List<float> reach, List<bool> ground, Vector3 origin, Vector3 dir,
                             float shotSpeed, System.Func<float, Vector3> predict, float radius, bool onGround, Vector3 now)
    {
        float along = Vector3.Dot(now - origin, dir);
        if (along < 0f) return;
        // One refinement: where it will be when the shot reaches its current distance.
        Vector3 p = predict(along / shotSpeed);
        p = predict(Mathf.Max(0f, Vector3.Dot(p - origin, dir)) / shotSpeed);
        hostiles.Add(p);
        reach.Add(radius);
        ground.Add(onGround);
    }

    /// <summary>A battery shot: flies to <paramref name="burstAt"/> along the direction and bursts.</summary>
    public void LaunchAsBattery(Vector3 origin, Vector3 direction, float shotSpeed, float burstAt, float burstRadius,
                                float burstColumnHalfHeight, PlayerController owner, GameObject burstVfxPrefab, bool serverResolvesHits)
    {
        IsBattery = true;
        Begin(origin, direction, shotSpeed, Mathf.Max(0f, burstAt), serverResolvesHits);
        this.burstRadius = burstRadius;
        columnHalfHeight = burstColumnHalfHeight;
        this.owner = owner;
        this.burstVfxPrefab = burstVfxPrefab;
    }

    /// <summary>A missile's interceptor: flies up to its range and takes down a missile it meets.</summary>
    public void Launch(Vector3 origin, Vector3 direction, float interceptorSpeed, float interceptorRange, float interceptorHitRadius,
                       Missile missile, RadarGun shooter, bool serverResolvesHits)
    {
        IsBattery = false;
        Begin(origin, direction, interceptorSpeed, Mathf.Max(0f, interceptorRange), serverResolvesHits);
        hitRadius = Mathf.Max(0.1f, interceptorHitRadius);
        launcher = missile;
        this.shooter = shooter;
    }

    void Begin(Vector3 from, Vector3 dir, float shotSpeed, float distance, bool resolves)
    {
        origin = from;
        direction = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        speed = Mathf.Max(1f, shotSpeed);
        range = distance;
        travelled = 0f;
        serverResolvesHits = resolves;
        // Visual only: nothing on the shot may collide.
        foreach (Collider col in GetComponentsInChildren<Collider>(true)) col.enabled = false;
        transform.position = from;
        transform.rotation = Quaternion.LookRotation(direction);
    }

    void Update()
    {
        Vector3 before = transform.position;
        travelled = Mathf.Min(range, travelled + speed * Time.deltaTime);
        Vector3 here = origin + direction * travelled;
        transform.position = here;

        if (IsBattery)
        {
            if (travelled < range) return;
            InterceptorBurst.Spawn(here, burstRadius, owner, burstVfxPrefab, serverResolvesHits, true, columnHalfHeight, true);
            Destroy(gameObject);
            return;
        }

        // A missile's interceptor: the first live missile (not the launcher, not the shooter's own)
        // within the hit radius of this frame's path.
        for (int i = 0; i < Missile.Active.Count; i++)
        {
            Missile m = Missile.Active[i];
            if (m == null || m == launcher || m.IsDead || (shooter != null && m.ShooterGun == shooter)) continue;
            if (DistanceToSegment(m.transform.position, before, here) > hitRadius) continue;
            if (serverResolvesHits)
                m.ServerDestroyedBy(shooter != null ? shooter.GetComponent<PlayerController>() : null);
            Destroy(gameObject);
            return;
        }
        if (travelled >= range) Destroy(gameObject);
    }

    static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(p, a + ab * t);
    }
}
