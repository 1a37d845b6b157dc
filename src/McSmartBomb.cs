using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A smart bomb: a warhead that steers itself onto one building, swerving around obstacles,
/// dodging interceptor bursts it sees coming and jinking as it flies. Every copy steers the same
/// way; the server streams snapshots that keep client copies in step (<see cref="ApplySnapshot"/>).
/// Only the server copy reports the impact; every copy is destroyed when the director asks local
/// objects to retire.
/// </summary>
public class McSmartBomb : MonoBehaviour
{
    /// <summary>Every live bomb, maintained by Awake/OnDestroy.</summary>
    public static readonly List<McSmartBomb> Active = new List<McSmartBomb>();

    public int Id { get; private set; }
    public bool IsServerCopy { get; private set; }
    public float HitRadius { get; private set; }
    public Vector3 Velocity { get; private set; }

    // Steering settings, set by the director before Launch.
    public float AvoidMargin { get; set; } = 20f;
    public float AvoidStrength { get; set; } = 1.5f;
    public float MinForward { get; set; } = 0.35f;
    public float TurnRateDegrees { get; set; } = 90f;
    public float ShotAwarenessSeconds { get; set; } = 1.2f;
    public float JinkUnitsPerSecond { get; set; } = 14f;
    public float JinkHz { get; set; } = 0.7f;
    public float DodgeSpeedMultiplier { get; set; } = 1.6f;

    Vector3 target;
    Vector3 heading;
    float speed;
    float jinkPhase;
    float age;
    bool impacted;

    void Awake() { Active.Add(this); }
    void OnDestroy() { Active.Remove(this); }

    public void Launch(int id, Vector3 from, Vector3 to, int metro, int slot, float speed, float hitRadius, bool isServerCopy)
    {
        Id = id;
        target = to;
        this.speed = Mathf.Max(1f, speed);
        HitRadius = Mathf.Max(0.5f, hitRadius);
        IsServerCopy = isServerCopy;
        // Deterministic per id, so every copy jinks in step.
        jinkPhase = (id * 0.618034f % 1f) * Mathf.PI * 2f;
        transform.position = from;
        heading = (to - from).sqrMagnitude > 0.001f ? (to - from).normalized : Vector3.down;
        Velocity = heading * this.speed;
        transform.rotation = Quaternion.LookRotation(heading);
    }

    /// <summary>A plain glowing sphere of the given size, without a collider.</summary>
    public void BuildVisual(float visualSize)
    {
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        body.name = "Visual";
        Destroy(body.GetComponent<Collider>());
        body.transform.SetParent(transform, false);
        body.transform.localScale = Vector3.one * Mathf.Max(0.1f, visualSize);
        MeshRenderer r = body.GetComponent<MeshRenderer>();
        if (r != null) r.material.color = new Color(1f, 0.3f, 0.9f);
    }

    /// <summary>The warble loop, attached so it follows the bomb. Skipped in batch mode.</summary>
    public void AttachLoop(AudioClip clip, float volume, float maxDistance)
    {
        if (clip == null || Application.isBatchMode) return;
        AudioSource loop = gameObject.AddComponent<AudioSource>();
        loop.clip = clip;
        loop.loop = true;
        loop.spatialBlend = 1f;
        loop.rolloffMode = AudioRolloffMode.Linear;
        loop.minDistance = 40f;
        loop.maxDistance = maxDistance;
        loop.volume = volume;
        loop.Play();
    }

    /// <summary>Server snapshot for a client copy: small errors are halved, large ones snap.</summary>
    public void ApplySnapshot(Vector3 newPos, Vector3 newVel)
    {
        transform.position = (newPos - transform.position).sqrMagnitude > 20f * 20f
            ? newPos
            : Vector3.Lerp(transform.position, newPos, 0.5f);
        Velocity = newVel;
        if (newVel.sqrMagnitude > 0.01f) heading = newVel.normalized;
    }

    void Update()
    {
        if (MissileCommandDirector.ShouldRetireLocalObjects)
        {
            Destroy(gameObject);
            return;
        }
        if (impacted) return;
        float dt = Time.deltaTime;
        age += dt;
        Vector3 pos = transform.position;
        Vector3 toTarget = target - pos;
        float dist = toTarget.magnitude;

        // Arrived (or dove past the ground point): the server copy reports the impact once; the
        // client copies wait for the retire message.
        if (dist <= HitRadius || pos.y < target.y - 1f)
        {
            impacted = true;
            Velocity = Vector3.zero;
            if (IsServerCopy && MissileCommandDirector.Instance != null)
                MissileCommandDirector.Instance.ServerSmartBombImpact(Id, pos);
            return;
        }

        Vector3 straight = toTarget / dist;
        Vector3 desired = straight;
        bool dodging = false;
        // Inside one second of flight it dives straight in, so it never circles its target.
        bool terminal = dist < speed;
        if (!terminal)
        {
            // Obstacles ahead push it off along the surface normal.
            if (dist > AvoidMargin * 2f && Physics.SphereCast(pos, HitRadius, heading, out RaycastHit hit,
                    AvoidMargin + speed * 0.5f, LayerMask.GetMask("Default", "Obstacle"), QueryTriggerInteraction.Ignore))
                desired += hit.normal * AvoidStrength;

            // Bursts it sees coming: where it will be when the shot bursts, against the burst zone.
            for (int i = 0; i < InterceptorShot.Active.Count; i++)
            {
                InterceptorShot shot = InterceptorShot.Active[i];
                if (shot == null || !shot.IsBattery) continue;
                float eta = shot.SecondsToBurst;
                if (eta > ShotAwarenessSeconds) continue;
                Vector3 away = pos + Velocity * eta - shot.BurstPoint;
                float danger = shot.BurstRadius + HitRadius + AvoidMargin;
                if (away.sqrMagnitude > danger * danger) continue;
                away.y *= 0.5f;
                if (away.sqrMagnitude < 0.01f) away = Vector3.Cross(Vector3.up, heading);
                desired += away.normalized * AvoidStrength;
                dodging = true;
            }
            desired.Normalize();
            // Never turn further from the target than MinForward allows.
            float forward = Vector3.Dot(desired, straight);
            if (forward < MinForward) desired = (desired + straight * (MinForward - forward + 0.05f)).normalized;
            // Turn-rate limit: at most TurnRateDegrees per second toward the wanted heading.
            float angle = Vector3.Angle(heading, desired);
            float step = TurnRateDegrees * dt;
            heading = (angle <= step ? desired : Vector3.Slerp(heading, desired, step / angle)).normalized;
        }
        else
        {
            heading = straight;
        }

        Vector3 velocity = heading * speed * (dodging ? Mathf.Max(1f, DodgeSpeedMultiplier) : 1f);
        if (!terminal && JinkUnitsPerSecond > 0f)
        {
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            if (side.sqrMagnitude > 0.001f)
                velocity += side.normalized * (Mathf.Sin(age * JinkHz * Mathf.PI * 2f + jinkPhase) * JinkUnitsPerSecond);
        }
        Velocity = velocity;
        transform.position = pos + velocity * dt;
        if (velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(velocity.normalized);
    }
}
