using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A supply crate drifting down to its landing spot. Purely VISUAL: it is
/// launched with a landing point, drop height and fall speed, falls at a
/// constant rate with a little sway, and owns its GameObject's lifetime.
/// <see cref="IsServerCopy"/> tells callers whether this is the server's copy
/// or a local visual-only one.
/// </summary>
public class McAmmoCrate : MonoBehaviour
{
    // Every live crate, maintained by Awake/OnDestroy.
    public static readonly List<McAmmoCrate> Active = new List<McAmmoCrate>();

    /// <summary>The id this crate was launched with.</summary>
    public int Id { get; private set; }

    /// <summary>
    /// <c>true</c> on the server's copy; <c>false</c> on a local visual-only
    /// copy.
    /// </summary>
    public bool IsServerCopy { get; private set; }

    /// <summary>
    /// Still descending (altitude above <see cref="landing"/>, i.e. not
    /// parked at ground level yet).
    /// </summary>
    public bool Airborne { get { return transform.position.y > landing.y + 0.05f; } }

    /// <summary>Where it comes to a stop.</summary>
    public Vector3 Landing { get { return landing; } }

    Vector3 landing;
    float startHeight;
    float fallSpeed;
    float elapsed;
    float bob;

    void Awake() { Active.Add(this); }
    void OnDestroy() { Active.Remove(this); }

    public void Launch(int id, Vector3 landAt, float dropHeight, float fallSpeedUnits, bool serverCopy)
    {
        Id = id;
        IsServerCopy = serverCopy;
        landing = landAt;
        // A negative drop height is treated as zero, so the crate starts on its landing point.
        startHeight = landAt.y + Mathf.Max(0f, dropHeight);
        // A floor of 1 unit per second keeps the fall from stalling at zero or rising with a
        // negative speed.
        fallSpeed = Mathf.Max(1f, fallSpeedUnits);
        elapsed = 0f;
        // A random phase, roughly one full turn in radians, so crates launched together do not
        // sway in step.
        bob = Random.Range(0f, 6.28f);

        // Visual-only, never a target. Strip anything that could
        // collide/register a hit, same as McCarrier.Launch.
        foreach (var col in GetComponentsInChildren<Collider>(true)) col.enabled = false;
        foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);

        transform.position = new Vector3(landAt.x, startHeight, landAt.z);
    }

    void Update()
    {
        // Checked before moving, so every local crate is removed when the director asks for it.
        if (MissileCommandDirector.ShouldRetireLocalObjects) { Destroy(gameObject); return; }
        elapsed += Time.deltaTime;

        // Constant fall until ground level — no bounce.
        float y = Mathf.Max(landing.y, startHeight - fallSpeed * elapsed);
        // Uses the same 0.05 tolerance as Airborne, so the sway stops exactly when Airborne turns
        // false.
        bool stillDropping = y > landing.y + 0.05f;

        // A little sway while falling, steady once parked — purely cosmetic.
        float sway = stillDropping ? Mathf.Sin(elapsed * 1.7f + bob) * 1.5f : 0f;
        transform.position = new Vector3(landing.x + sway, y, landing.z);
        // Keeps spinning around Y after landing. Only the tilt stops.
        transform.rotation = Quaternion.Euler(
            0f,
            elapsed * 40f,
            stillDropping ? Mathf.Sin(elapsed * 1.7f + bob) * 12f : 0f);
    }
}
