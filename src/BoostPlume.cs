using UnityEngine;

/// <summary>
/// Billows the live afterburner trail into a "ball of death" while the rider is boosting, and on
/// the rising edge of a boost snaps extra particles outward into a spherical puff.
/// Drives any ParticleSystem.
///
/// All boosted values are derived from the trail's crisp baseline captured at Awake, then
/// eased in/out. Clearing Boosting eases back to the baseline, so the bike settles into its
/// normal trail; disabling the component snaps straight back to it.
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public class BoostPlume : MonoBehaviour
{
    /// <summary>Push the boosted look while true.</summary>
    public bool Boosting;

    /// <summary>
    /// Statics are shared by every BoostPlume, so changing one retunes all vehicles.
    /// </summary>
    public static float SizeScale = 2.4f;
    public static float LifetimeScale = 1.8f;
    public static float RateScale = 1.6f;
    public static float SpreadRadius = 0.6f;
    public static float SpreadSpeed = 2.2f;
    public static int IgnitionPuffs = 14;
    public static float IgnitionPuffSize = 3.2f;

    ParticleSystem ps;
    ParticleSystem.MinMaxCurve baseSize;
    ParticleSystem.MinMaxCurve baseLifetime;
    ParticleSystem.MinMaxCurve baseSpeed;
    ParticleSystem.MinMaxCurve baseRate;
    float baseRadius;
    int baseMax;

    /// <summary>
    /// Starts at -1 so the first LateUpdate always differs from blend and applies once.
    /// </summary>
    float applied = -1f;
    float blend;
    bool wasBoosting;

    /// <summary>
    /// Returns the existing component when present, so repeated calls never stack duplicates.
    /// </summary>
    public static BoostPlume On(ParticleSystem trail)
    {
        if (trail == null) return null;
        var p = trail.GetComponent<BoostPlume>();
        return p != null ? p : trail.gameObject.AddComponent<BoostPlume>();
    }

    void Awake()
    {
        ps = GetComponent<ParticleSystem>();
        var main = ps.main;
        baseSize     = main.startSize;
        baseLifetime = main.startLifetime;
        baseSpeed    = main.startSpeed;
        baseMax      = main.maxParticles;
        baseRate     = ps.emission.rateOverDistance;
        baseRadius   = ps.shape.radius;
    }

    void OnDisable()
    {
        // Resetting wasBoosting makes the next boost after re-enable count as a fresh rising edge.
        Boosting = false;
        wasBoosting = false;
        blend = 0f;
        Apply(0f);
    }

    void LateUpdate()
    {
        // Ignite runs only on the false-to-true edge, so holding Boosting does not re-burst each
        // frame.
        if (Boosting && !wasBoosting) Ignite();
        wasBoosting = Boosting;

        float target = Boosting ? 1f : 0f;
        // Ramp up fast, settle back more slowly
        float rate = Boosting ? 9f : 2.5f;
        blend = Mathf.MoveTowards(blend, target, rate * Time.deltaTime);
        // The 0.01 threshold skips tiny updates, but the second test makes sure the exact baseline
        // is written when easing finishes at 0.
        if (Mathf.Abs(blend - applied) > 0.01f || (blend == 0f && applied != 0f)) Apply(blend);
    }

    void Apply(float k)
    {
        if (ps == null) return;
        applied = k;

        var main = ps.main;
        main.startSize     = Scaled(baseSize,     Mathf.Lerp(1f, SizeScale, k));
        main.startLifetime = Scaled(baseLifetime, Mathf.Lerp(1f, LifetimeScale, k));
        // Fray the speed range as it billows so the gas ball doesn't hold one velocity
        if (k > 0f)
        {
            // A curve-mode base speed has no single constant, so constantMax serves as the
            // midpoint; at k near 0 both ends sit at that value.
            float baseMid = baseSpeed.mode == ParticleSystemCurveMode.Constant
                ? baseSpeed.constant : baseSpeed.constantMax;
            main.startSpeed = new ParticleSystem.MinMaxCurve(
                Mathf.Lerp(baseMid, SpreadSpeed * 0.5f, k),
                Mathf.Lerp(baseMid, SpreadSpeed, k));
        }
        else main.startSpeed = baseSpeed;
        // Lifetime scales, so a billowing trail needs proportionally more live particles
        main.maxParticles  = Mathf.Max(baseMax, Mathf.CeilToInt(baseMax * LifetimeScale * RateScale * k));

        var em = ps.emission;
        em.rateOverDistance = Scaled(baseRate, Mathf.Lerp(1f, RateScale, k));

        var sh = ps.shape;
        sh.radius = Mathf.Lerp(baseRadius, SpreadRadius, k);
    }

    /// <summary>One-shot: burst puffs outward in a sphere on the boost rising edge.</summary>
    void Ignite()
    {
        // Emit on a stopped system would spawn puffs with no trail behind them, so the burst is
        // skipped.
        if (ps == null || !ps.isPlaying) return;
        var backward = -transform.forward;
        var emit = new ParticleSystem.EmitParams();
        for (int i = 0; i < IgnitionPuffs; i++)
        {
            // Full sphere, weighted toward the back so the ball pours out behind the bike
            var dir = (Random.onUnitSphere + backward * 0.8f).normalized;
            emit.velocity = dir * Random.Range(3f, 7f);
            emit.startSize = IgnitionPuffSize * Random.Range(0.75f, 1.25f);
            // With LifetimeScale 1.8 the base is 1.08 s, giving 0.86 to 1.30 s; the 0.5 floor
            // applies when LifetimeScale drops below about 0.83.
            emit.startLifetime = Mathf.Max(0.5f, LifetimeScale * 0.6f) * Random.Range(0.8f, 1.2f);
            ps.Emit(emit, 1);
        }
    }

    /// <summary>
    /// Only the multiplier scales in curve modes; the curve shapes stay shared with the baseline.
    /// </summary>
    static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve c, float s)
    {
        switch (c.mode)
        {
            case ParticleSystemCurveMode.Constant:
                return new ParticleSystem.MinMaxCurve(c.constant * s);
            case ParticleSystemCurveMode.TwoConstants:
                return new ParticleSystem.MinMaxCurve(c.constantMin * s, c.constantMax * s);
            case ParticleSystemCurveMode.Curve:
                return new ParticleSystem.MinMaxCurve(c.curveMultiplier * s, c.curve);
            default:
                return new ParticleSystem.MinMaxCurve(c.curveMultiplier * s, c.curveMin, c.curveMax);
        }
    }
}
