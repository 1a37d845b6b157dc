using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

// Purely visual incoming missile for the Missile Command arcade. It is not a NetworkObject and
// not a Missile: each copy is launched locally from the same launch values and computes its
// trajectory independently. Any Missile, DecoyMissile or NetworkObject component is stripped
// on launch, audio is silenced and colliders are disabled. Only the server copy reports the
// impact; every copy is destroyed when the director asks local objects to retire.
public class IncomingMissile : MonoBehaviour
{
    /// <summary>
    /// Awake adds and OnDestroy removes, so this holds exactly the copies that still exist.
    /// </summary>
    public static readonly List<IncomingMissile> Active = new List<IncomingMissile>();

    const float LateralConvergeExponent = 1.6f;

    public int Id { get; private set; }
    public Vector3 Target { get { return target; } }
    // Normalized flight progress along the same arc as PositionAt below.
    public float Progress { get { return duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration); } }
    public float SecondsToImpact { get { return Mathf.Max(0f, duration - elapsed); } }

    // Future position along the deterministic arc, the given number of seconds from now.
    public Vector3 PredictPosition(float secondsFromNow)
    {
        if (duration <= 0f) return transform.position;
        float t = Mathf.Clamp01((elapsed + Mathf.Max(0f, secondsFromNow)) / duration);
        return PositionAt(t);
    }

    Vector3 origin;
    Vector3 target;
    float duration;
    float arc;
    float lateral;
    Vector3 lateralAxis;
    float elapsed;
    bool isServerCopy;
    bool retired;

    void Awake()
    {
        Active.Add(this);
    }

    void OnDestroy()
    {
        Active.Remove(this);
    }

    public void Launch(int id, Vector3 from, Vector3 to, float speed, float arcHeight,
        float lateralOffset, bool serverCopy)
    {
        Id = id;
        origin = from;
        target = to;
        arc = arcHeight;
        lateral = lateralOffset;
        isServerCopy = serverCopy;
        elapsed = 0f;
        retired = false;

        Vector3 horizontal = to - from; horizontal.y = 0f;
        // A purely vertical shot has no horizontal heading to cross with up, so a fixed axis keeps
        // the lateral offset defined.
        lateralAxis = horizontal.sqrMagnitude < 0.001f
            ? Vector3.right
            : Vector3.Cross(Vector3.up, horizontal.normalized);

        float dist = Vector3.Distance(from, to);
        // Speed is floored at 1 and duration at 0.1 s, so zero or negative speed, or identical
        // endpoints, never cause a division by zero; 50 units at speed 10 gives 5 s.
        duration = Mathf.Max(0.1f, dist / Mathf.Max(1f, speed));

        StripBorrowedComponents();
        transform.position = PositionAt(0f);
    }

    // Removes the Missile, DecoyMissile and NetworkObject components the prefab may carry,
    // silences and disables every AudioSource, and disables every collider so nothing
    // mistakes this for a live warhead.
    void StripBorrowedComponents()
    {
        Missile missile = GetComponent<Missile>();
        if (missile != null) Destroy(missile);
        DecoyMissile decoy = GetComponent<DecoyMissile>();
        if (decoy != null) Destroy(decoy);
        NetworkObject networkObject = GetComponent<NetworkObject>();
        if (networkObject != null) Destroy(networkObject);
        foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
        {
            source.Stop();
            source.enabled = false;
        }
        foreach (Collider col in GetComponentsInChildren<Collider>(true)) col.enabled = false;
    }

    void Update()
    {
        // This check runs before the impact test, so a missile retired on its final frame reports
        // nothing.
        if (MissileCommandDirector.ShouldRetireLocalObjects)
        {
            Destroy(gameObject);
            return;
        }

        elapsed += Time.deltaTime;
        float t = Mathf.Clamp01(elapsed / duration);

        // Computed, not integrated, so every copy follows the same path.
        Vector3 here = PositionAt(t);
        // Looking 2% further along the arc orients the nose along the flight path; the rotation is
        // left unchanged when the step is too short to give a direction.
        Vector3 ahead = PositionAt(Mathf.Min(1f, t + 0.02f));
        if ((ahead - here).sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation((ahead - here).normalized);
        transform.position = here;

        // The retired flag keeps the impact from being reported again on later frames once t stays
        // clamped at 1.
        if (t >= 1f && !retired)
        {
            retired = true;
            // The server copy alone reports the impact, from its own position.
            if (isServerCopy && MissileCommandDirector.Instance != null)
                MissileCommandDirector.Instance.ServerIncomingImpact(Id, transform.position);
        }
    }

    Vector3 PositionAt(float t)
    {
        Vector3 p = Vector3.Lerp(origin, target, t);
        // 4t(1-t) peaks at 1 when t = 0.5, so arcHeight is the exact apex height above the
        // straight line between the two points.
        p.y += arc * 4f * t * (1f - t);
        if (lateral != 0f)
        {
            // The sine of t^1.6 is zero at both ends, so the sideways swing leaves the launch
            // point and lands on the target exactly; the exponent pushes the widest swing past the
            // midpoint (t ≈ 0.65).
            float converge = Mathf.Sin(Mathf.PI * Mathf.Pow(t, LateralConvergeExponent));
            p += lateralAxis * (lateral * converge);
        }
        return p;
    }
}
