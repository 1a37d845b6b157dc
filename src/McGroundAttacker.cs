using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One ground attacker from drop to contact. Each instance registers itself in Active while it
/// exists, so other code can scan the live set without a lookup.
/// </summary>
public class McGroundAttacker : MonoBehaviour
{
    public enum Variant { Crawler = 0, Runner = 1, Brute = 2 }

    public static readonly List<McGroundAttacker> Active = new List<McGroundAttacker>();

    public int Id { get; private set; }
    public Variant Kind { get; private set; }
    public bool IsServerCopy { get; private set; }
    public float HitRadius { get; private set; }
    public float ReachRadius { get; private set; }

    public PlayerController Target { get; private set; }

    public bool Airborne { get; private set; }
    public float GroundedSeconds
    {
        get { return Airborne ? 0f : Time.time - landedAt; }
    }

    float baseSpeed;
    float fallSpeed = 45f;                      // how hard the sky takes it back
    float zigStrength = 1f;                     // side-to-side weave against the beam — the
    float zigFrequency = 2.4f;                  //   insect harassing, not the clean charge
    Vector3 drift;                              // how it left the mothership, bleeds off
    float landedAt;
    int targetObjectId = -1;
    float legPhase;
    int lastFootfall;
    Transform[] legs;
    Material bodyMat, eyeMat;
    Vector3 correction;
    bool hasCorrection;

    // What it sounds like: a chitter the whole time it hunts you, scrabbling steps, and a
    // heavy thump when it lands.
    AudioSource chitter;
    AudioSource feet;
    AudioClip[] stepClips;
    int stepRoundRobin;

    float zigPhase;

    void Awake() { Active.Add(this); }
    void OnDestroy()
    {
        Active.Remove(this);
        // The body's runtime materials go with it.
        if (bodyMat != null) Destroy(bodyMat);
        if (eyeMat != null) Destroy(eyeMat);
    }

    public void Launch(int id, Variant kind, Vector3 at, Vector3 releaseVelocity, int targetObjId,
        float moveSpeed, float hitRadius, float reachRadius, bool serverCopy)
    {
        Id = id;
        Kind = kind;
        IsServerCopy = serverCopy;
        HitRadius = hitRadius;
        ReachRadius = reachRadius;
        baseSpeed = moveSpeed;
        targetObjectId = targetObjId;
        transform.position = at;

        // It comes out of the mothership already moving, then the ground takes over.
        drift = new Vector3(releaseVelocity.x, 0f, releaseVelocity.z) * 0.5f;
        // It is airborne only when released more than 1.5 units above its floor; anything lower is
        // snapped to the ground at the end of Launch instead of falling.
        Airborne = at.y > FloorAt(at) + 1.5f;
        landedAt = Time.time;
        legPhase = Random.Range(0f, 10f);
        // Seed the footfall counter from the random starting phase, so the first leg cycle does
        // not fire a step sound on the very first frame.
        lastFootfall = Mathf.FloorToInt(legPhase / Mathf.PI);

        BuildBody();
        // The target is resolved by object id here; if that player is not in
        // PlayerController.Active yet, Update retries every frame while Target is null.
        ResolveTarget();
        if (!Airborne) transform.position = new Vector3(at.x, FloorAt(at), at.z);
    }

    // Tuned by the authoring so change the value and watch, do not recompile to do it.
    public void ConfigureFall(float fallSpeedUnits) { fallSpeed = Mathf.Max(5f, fallSpeedUnits); }
    public void ConfigureMotion(float strength, float frequency)
    {
        // Runners weave harder and faster and brutes weave less. ConfigureMotion reads Kind, so it
        // must be called after Launch.
        float weaveScale = Kind == Variant.Runner ? 1.3f : Kind == Variant.Brute ? 0.6f : 1f;
        zigStrength = Mathf.Max(0f, strength) * weaveScale;
        zigFrequency = Mathf.Max(0.1f, frequency)
            * (Kind == Variant.Runner ? 1.25f : Kind == Variant.Brute ? 0.75f : 1f);
        // Deterministic per ID so a client that missed the Launch packet still weaves in step.
        zigPhase = (Id * 0.618034f % 1f) * Mathf.PI * 2f;
    }

    // The insect dithering against the beam. Close in, it comes straight.
    Vector3 WeaveDirection(Vector3 straight, float dist)
    {
        // Inside 14 units, or with zero strength, the unchanged straight vector is returned.
        // Update relies on that equality to drop the speed bonus.
        if (zigStrength <= 0f || dist < 14f) return straight;
        float t = GroundedSeconds;
        // Two sines at a 1:1.7 frequency ratio give an irregular wave, peaking near ±1.5, so the
        // weave does not look periodic.
        float wave = Mathf.Sin(t * zigFrequency + zigPhase)
                   + 0.5f * Mathf.Sin(t * zigFrequency * 1.7f + zigPhase * 2f);
        // This is straight rotated 90 degrees in the ground plane, giving the sideways axis of the
        // weave.
        Vector3 lateral = new Vector3(-straight.z, 0f, straight.x);
        return (straight + lateral * (wave * zigStrength)).normalized;
    }

    public float CurrentSpeed { get { return baseSpeed; } }

    /// <summary>Where it will be after the given time: falling straight down while airborne,
    /// otherwise a straight line toward its target, stopping short of reach.</summary>
    public Vector3 PredictPosition(float secondsAhead)
    {
        Vector3 pos = transform.position;
        if (Airborne)
        {
            // The fall is never predicted below the floor, and a negative look-ahead is treated as
            // zero.
            pos.y = Mathf.Max(FloorAt(pos), pos.y - fallSpeed * Mathf.Max(0f, secondsAhead));
            return pos;
        }
        if (Target == null) return pos;
        Vector3 to = Target.transform.position - pos;
        to.y = 0f;
        float dist = to.magnitude;
        if (dist < 0.05f) return pos;
        // Like Update, travel stops at 60% of ReachRadius from the target, and prediction ignores
        // the weave and its speed bonus.
        float travel = Mathf.Min(CurrentSpeed * Mathf.Max(0f, secondsAhead),
            Mathf.Max(0f, dist - ReachRadius * 0.6f));
        return pos + (to / dist) * travel;
    }

    public void Retarget(PlayerController next)
    {
        Target = next;
        targetObjectId = next != null ? next.ObjectId : -1;
    }

    public int TargetObjectId { get { return targetObjectId; } }

    /// <summary>
    /// The target is re-resolved only when the id changes, so repeated corrections with the same
    /// target cost no player search.
    /// </summary>
    public void Correct(Vector3 serverPosition, int targetObjId)
    {
        correction = serverPosition;
        hasCorrection = true;
        if (targetObjId != targetObjectId)
        {
            targetObjectId = targetObjId;
            ResolveTarget();
        }
    }

    void ResolveTarget()
    {
        Target = null;
        // A negative id means no target; the attacker then holds its position on the ground.
        if (targetObjectId < 0) return;
        foreach (PlayerController candidate in PlayerController.Active)
        {
            if (candidate != null && candidate.ObjectId == targetObjectId) { Target = candidate; return; }
        }
    }

    float FloorAt(Vector3 at)
    {
        GameManager game = GameManager.Instance;
        if (game == null) return at.y;
        // The body height rises with BodyScale, so larger variants stand higher. With no
        // GameManager, the current height counts as the floor and the attacker lands at once.
        return game.GetGroundHeight(at.x, at.z) - 2f + 0.9f * BodyScale;
    }

    void Update()
    {
        if (MissileCommandDirector.ShouldRetireLocalObjects)
        {
            Destroy(gameObject);
            return;
        }
        if (Target == null) ResolveTarget();

        Vector3 pos = transform.position;

        // A position correction ramps in rather than snapping — unless we are wildly off.
        if (hasCorrection)
        {
            float off = Vector3.Distance(pos, correction);
            // An error over 15 units snaps into place; otherwise the position closes about
            // 4×deltaTime of the gap each frame. The correction is cleared once it lies within 0.5
            // units.
            pos = off > 15f ? correction : Vector3.Lerp(pos, correction, Time.deltaTime * 4f);
            hasCorrection = off > 0.5f;
        }

        Vector3 faceDirection = Vector3.zero;
        if (Airborne)
        {
            pos += drift * Time.deltaTime;
            // The step is proportional to the current magnitude, so drift decays roughly
            // exponentially at 1.5 per second rather than linearly.
            drift = Vector3.MoveTowards(drift, Vector3.zero, drift.magnitude * 1.5f * Time.deltaTime);
            pos.y -= fallSpeed * Time.deltaTime;
            float floor = FloorAt(pos);
            if (pos.y <= floor)
            {
                pos.y = floor;
                Airborne = false;
                landedAt = Time.time;
                PlayLanding();
            }
            if (Target != null) faceDirection = Target.transform.position - pos;
        }
        else if (Target != null)
        {
            Vector3 to = Target.transform.position - pos;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist > 0.05f)
            {
                Vector3 straight = to / dist;
                Vector3 heading = WeaveDirection(straight, dist);
                // Weaving moves a little faster so the zigzag doesn't lose ground on the
                // straight line.
                float pace = CurrentSpeed * (heading == straight ? 1f : 1f + 0.35f * zigStrength);
                // The clamp stops it at 60% of reach from the target instead of overshooting into
                // the player.
                float advance = Mathf.Min(pace * Time.deltaTime,
                    Mathf.Max(0f, dist - ReachRadius * 0.6f));
                pos += heading * advance;
                faceDirection = heading;
            }
        }

        // Never below the ground again, whatever either of the above did.
        if (!Airborne) pos.y = FloorAt(pos);

        faceDirection.y = 0f;
        if (faceDirection.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(faceDirection.normalized), Time.deltaTime * 6f);

        transform.position = pos;
        AnimateLegs();
    }

    // ---------------- Look ----------------

    // Jointed legs, sitting on the ground and pumping.

    float BodyScale { get { return Kind == Variant.Runner ? 0.8f : Kind == Variant.Brute ? 1.7f : 1.1f; } }

    void BuildBody()
    {
        float scale = BodyScale;

        // Each variant reads by colour from above: the runner magenta, the brute dark red,
        // the crawler near-black.
        Color body = Kind == Variant.Runner ? new Color(0.55f, 0.10f, 0.60f)
                   : Kind == Variant.Brute ? new Color(0.35f, 0.05f, 0.05f)
                   : new Color(0.08f, 0.08f, 0.10f);
        bodyMat = MakeMaterial(body, body * 0.35f);
        eyeMat = MakeMaterial(new Color(1f, 0.85f, 0.10f), new Color(1f, 0.7f, 0.1f) * 2.5f);

        Part(PrimitiveType.Sphere, "Abdomen", new Vector3(0f, 0f, -0.55f * scale), new Vector3(1.5f, 1.0f, 1.9f) * scale, bodyMat);
        Part(PrimitiveType.Sphere, "Head", new Vector3(0f, 0.05f * scale, 0.75f * scale), new Vector3(0.9f, 0.7f, 0.9f) * scale, bodyMat);
        Part(PrimitiveType.Sphere, "EyeL", new Vector3(-0.22f * scale, 0.2f * scale, 1.15f * scale), Vector3.one * 0.22f * scale, eyeMat);
        Part(PrimitiveType.Sphere, "EyeR", new Vector3(0.22f * scale, 0.2f * scale, 1.15f * scale), Vector3.one * 0.22f * scale, eyeMat);

        legs = new Transform[8];
        for (int i = 0; i < 8; i++)
        {
            int side = i < 4 ? -1 : 1;
            // Per side, along gives offsets of -1.5, -0.5, 0.5 and 1.5 times 0.45·scale, spacing
            // the four legs evenly front to back.
            float along = ((i % 4) - 1.5f) * 0.45f * scale;
            Transform pivot = new GameObject("Leg" + i).transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = new Vector3(side * 0.6f * scale, 0f, along);

            // A cylinder runs from its pivot out and DOWN to the ground — angled down from the body.
            Part(PrimitiveType.Cylinder, "Upper", new Vector3(side * 0.6f * scale, 0.35f * scale, 0f),
                new Vector3(1.3f * scale, 0.14f * scale, 0.14f * scale), bodyMat, pivot,
                Quaternion.Euler(0f, 0f, side * -30f));
            // The lower joint kinks back down — the jointed look, and it reaches the ground.
            Part(PrimitiveType.Cylinder, "Lower", new Vector3(side * 1.35f * scale, -0.15f * scale, 0f),
                new Vector3(0.14f * scale, 1.5f * scale, 0.14f * scale), bodyMat, pivot,
                Quaternion.Euler(0f, 0f, side * 12f));

            legs[i] = pivot;
        }
    }

    Transform Part(PrimitiveType type, string name, Vector3 localPos, Vector3 localScale, Material mat,
        Transform parent = null, Quaternion? localRot = null)
    {
        GameObject p = GameObject.CreatePrimitive(type);
        p.name = name;
        // Colliders are removed so body parts cannot block raycasts or physics. The beam skips
        // attackers separately as well.
        Destroy(p.GetComponent<Collider>());
        p.transform.SetParent(parent != null ? parent : transform, false);
        p.transform.localPosition = localPos;
        p.transform.localScale = localScale;
        if (localRot.HasValue) p.transform.localRotation = localRot.Value;
        MeshRenderer renderer = p.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return p.transform;
    }

    static Material MakeMaterial(Color color, Color emission)
    {
        Shader shader = Shader.Find("Standard");
        // Falls back to Diffuse when Standard is not present in the build; emission and gloss are
        // then skipped, as Diffuse has no such properties.
        Material mat = new Material(shader != null ? shader : Shader.Find("Diffuse"));
        mat.color = color;
        if (shader != null)
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", emission);
            mat.SetFloat("_Glossiness", 0.25f);
        }
        return mat;
    }

    void AnimateLegs()
    {
        if (legs == null) return;

        // The runner earns its name by LOOKING like it. The brute barely moves.
        float rate = Kind == Variant.Runner ? 16f : Kind == Variant.Brute ? 7f : 11f;

        if (Airborne)
        {
            // All eight thrashing at once while it falls.
            legPhase += Time.deltaTime * rate * 2.2f;
            for (int i = 0; i < legs.Length; i++)
            {
                if (legs[i] == null) continue;
                float kick = legPhase + i * 0.8f;
                legs[i].localRotation = Quaternion.Euler(
                    Mathf.Sin(kick) * 35f,
                    Mathf.Cos(kick * 1.3f) * 25f,
                    0f);
            }
            // The counter is kept in sync during the fall so landing does not trigger a burst of
            // step sounds from the thrashing phase.
            lastFootfall = Mathf.FloorToInt(legPhase / Mathf.PI);
            return;
        }

        legPhase += Time.deltaTime * rate;
        for (int i = 0; i < legs.Length; i++)
        {
            if (legs[i] == null) continue;
            // Alternating sides, the way a gallop reads.
            float phase = legPhase + (i % 2 == 0 ? 0f : Mathf.PI) + (i < 4 ? 0f : Mathf.PI * 0.5f);
            legs[i].localRotation = Quaternion.Euler(
                Mathf.Sin(phase) * 18f,
                Mathf.Cos(phase) * 14f,
                0f);
        }

        // A step sounds each time the phase crosses a multiple of π, which is twice per leg cycle.
        int footfall = Mathf.FloorToInt(legPhase / Mathf.PI);
        if (footfall != lastFootfall)
        {
            lastFootfall = footfall;
            PlayStep(1f);
        }
    }

    // ---------------- Sound ----------------

    /// <summary>A looping chitter while it hunts.</summary>
    public void AttachChitter(AudioClip clip, float volume, float maxDistance, float pitch)
    {
        // Batch mode has no audio output, so no source is created.
        if (clip == null || Application.isBatchMode) return;
        chitter = gameObject.AddComponent<AudioSource>();
        chitter.clip = clip;
        chitter.loop = true;
        chitter.spatialBlend = 1f;
        chitter.rolloffMode = AudioRolloffMode.Linear;
        chitter.minDistance = 12f;
        chitter.maxDistance = maxDistance;
        chitter.volume = volume;
        chitter.pitch = pitch;
        chitter.Play();
    }

    public void AttachSteps(AudioClip[] clips, float volume, float maxDistance, float pitch)
    {
        if (clips == null || clips.Length == 0 || Application.isBatchMode) return;
        stepClips = clips;
        feet = gameObject.AddComponent<AudioSource>();
        feet.playOnAwake = false;
        feet.spatialBlend = 1f;
        feet.rolloffMode = AudioRolloffMode.Linear;
        feet.minDistance = 8f;
        feet.maxDistance = maxDistance;
        feet.volume = volume;
        feet.pitch = pitch;
        feet.dopplerLevel = 0f;
    }

    void PlayStep(float volumeScale)
    {
        if (feet == null || stepClips == null || stepClips.Length == 0) return;
        // The round-robin walks the clips in order; the counter could overflow only after billions
        // of steps.
        AudioClip clip = stepClips[stepRoundRobin++ % stepClips.Length];
        if (clip != null) feet.PlayOneShot(clip, volumeScale);
    }

    void PlayLanding()
    {
        // The landing thump — every step clip stacked at once.
        if (feet == null || stepClips == null) return;
        for (int i = 0; i < stepClips.Length; i++)
            if (stepClips[i] != null) feet.PlayOneShot(stepClips[i], 1.4f);
    }
}
