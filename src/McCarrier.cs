using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An enemy aircraft drifting across the arena (bomber or missile satellite).
/// Purely VISUAL: it travels in a straight line between the two points it was
/// launched with, at the given speed, and can carry a looping or repeating
/// spatial sound. <see cref="IsServerCopy"/> tells gameplay code which copy it
/// is talking to; the motion itself is identical for both.
/// </summary>
public class McCarrier : MonoBehaviour
{
    public enum Kind { Bomber, Satellite }

    // Every live aircraft, maintained by Awake/OnDestroy.
    public static readonly List<McCarrier> Active = new List<McCarrier>();

    /// <summary>The id this aircraft was launched with.</summary>
    public int Id { get; private set; }

    public Kind CarrierKind { get; private set; }

    /// <summary>
    /// <c>true</c> on the server's copy; <c>false</c> on a local visual-only
    /// copy.
    /// </summary>
    public bool IsServerCopy { get; private set; }

    /// <summary>Display-only speed flag, set by callers.</summary>
    public bool Fast { get; set; }

    /// <summary>
    /// This aircraft's world-space hit radius, set once at
    /// <see cref="Launch"/>.
    /// </summary>
    public float HitRadius { get; private set; }

    /// <summary>
    /// World-space velocity along the leg: net displacement over the leg's
    /// duration. <see cref="Vector3.zero"/> when the duration is not positive.
    /// </summary>
    public Vector3 Velocity
    {
        get
        {
            // Guards against dividing by zero, although Launch never lets duration fall below 0.1.
            if (duration <= 0f) return Vector3.zero;
            return (end - start) / duration;
        }
    }

    /// <summary>
    /// How far along its straight leg this aircraft currently is,
    /// <c>0..1</c> — the clamped <c>elapsed / duration</c>.
    /// </summary>
    public float Progress
    {
        // Zero duration counts as already at the end.
        get { return duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration); }
    }

    /// <summary>
    /// <c>true</c> once this aircraft has reached the end of its leg
    /// (<c>Progress >= 1</c>).
    /// </summary>
    public bool Finished { get { return Progress >= 1f; } }

    /// <summary>
    /// Seconds remaining on this aircraft's leg, never below zero.
    /// </summary>
    public float SecondsToExit { get { return Mathf.Max(0f, duration - elapsed); } }

    /// <summary>
    /// Where this aircraft will be on its leg
    /// <paramref name="secondsFromNow"/> from now, clamped to the leg's
    /// endpoints. Purely a read — it does not advance the aircraft.
    /// </summary>
    public Vector3 PredictPosition(float secondsFromNow)
    {
        // With no leg set up, the current transform stands in for the prediction.
        if (duration <= 0f) return transform.position;
        // A negative lookahead is treated as "now", so this never predicts backwards.
        float t = Mathf.Clamp01((elapsed + Mathf.Max(0f, secondsFromNow)) / duration);
        // Same straight-line path Update() follows.
        return Vector3.LerpUnclamped(start, end, t);
    }

    Vector3 start;
    Vector3 end;
    float duration;
    float elapsed;

    void Awake() { Active.Add(this); }
    void OnDestroy() { Active.Remove(this); }

    public void Launch(int id, Kind kind, Vector3 from, Vector3 to, float speed, float hitRadius, bool serverCopy)
    {
        Id = id;
        CarrierKind = kind;
        IsServerCopy = serverCopy;
        HitRadius = hitRadius;
        start = from;
        end = to;
        elapsed = 0f;
        // Travel time is distance over speed, e.g. 300 units at 50 gives 6 s. Speed is floored at
        // 1 and the time at 0.1 s, so equal endpoints still finish shortly.
        duration = Mathf.Max(0.1f, Vector3.Distance(from, to) / Mathf.Max(1f, speed));

        // Visual-only, never a target — strip anything that could
        // collide/register a hit.
        foreach (var col in GetComponentsInChildren<Collider>(true)) col.enabled = false;
        foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);

        transform.position = from;
        var dir = to - from;
        // Heading is flattened so a climbing or diving leg does not pitch the model.
        dir.y = 0f;
        // A near-vertical or zero-length leg keeps its previous rotation rather than calling
        // LookRotation with a zero vector.
        if (dir.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }

    /// <summary>
    /// An engine-hum loop attached to this aircraft so it follows its
    /// position. Skipped in batch mode.
    /// </summary>
    public void AttachLoop(AudioClip clip, float volume, float maxDistance)
    {
        if (clip == null || Application.isBatchMode) return;

        // Each call adds a new AudioSource and overwrites the field, so calling it twice, or
        // together with AttachRepeating, leaves an extra source playing.
        loop = gameObject.AddComponent<AudioSource>();
        loop.clip = clip;
        loop.loop = true;
        loop.spatialBlend = 1f;
        loop.rolloffMode = AudioRolloffMode.Linear;
        loop.minDistance = 60f;
        loop.maxDistance = maxDistance;
        loop.dopplerLevel = 0.6f;
        loop.volume = volume;
        loop.Play();
    }

    // A repeating one-shot cue on this aircraft, re-issued by Update() at a
    // fixed interval. Skipped in batch mode.
    AudioSource loop;
    AudioClip repeatClip;
    float repeatInterval;
    float nextRepeatAt;

    public void AttachRepeating(AudioClip clip, float volume, float maxDistance, float intervalSeconds)
    {
        if (clip == null || Application.isBatchMode) return;
        loop = gameObject.AddComponent<AudioSource>();
        loop.clip = clip;
        loop.loop = false;
        loop.playOnAwake = false;
        loop.spatialBlend = 1f;
        loop.rolloffMode = AudioRolloffMode.Linear;
        loop.minDistance = 60f;
        loop.maxDistance = maxDistance;
        // Doppler is off so the repeated cue plays at its own pitch while the aircraft moves.
        loop.dopplerLevel = 0f;
        loop.volume = volume;
        repeatClip = clip;
        // Floored at 0.15 s so a tiny or zero interval cannot fire the cue every frame.
        repeatInterval = Mathf.Max(0.15f, intervalSeconds);
        // Zero makes the first cue fire on the next Update.
        nextRepeatAt = 0f;
    }

    void Update()
    {
        if (MissileCommandDirector.ShouldRetireLocalObjects) { Destroy(gameObject); return; }
        elapsed += Time.deltaTime;

        // Straight-line travel along the leg, clamped at its end.
        transform.position = Vector3.LerpUnclamped(start, end, Progress);

        // Re-issue the repeating cue once its interval has passed.
        if (repeatClip != null && loop != null && Time.time >= nextRepeatAt)
        {
            loop.PlayOneShot(repeatClip);
            nextRepeatAt = Time.time + repeatInterval;
        }
    }
}
