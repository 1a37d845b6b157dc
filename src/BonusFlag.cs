using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

// A team bonus flag that bobs, spins and pulses its beacon. When a player of the same
// team touches it on the server, it plays a pickup sound on all observers, adds 1 to
// that team's score and notifies GameManager.
[RequireComponent(typeof(SphereCollider))]
public class BonusFlag : NetworkBehaviour
{
    public float bobHeight = 0.4f, bobSpeed = 2f, spinDegreesPerSecond = 45f, beaconPulseSpeed = 2f,
                 beaconPulseAmount = 0.15f;

    [Header("Bob/Spin (purely cosmetic, runs identically on every client — no sync needed)")]
    public Transform visual; // child specifically for bob/spin

    [Header("Visibility Beacon")]
    public Transform beacon; // pulsing marker

    [Header("Pickup")]
    public AudioClip pickupSfx;

    /// <summary>
    /// Only the server writes the team; it stays 0 until set.
    /// </summary>
    public readonly SyncVar<int> Team = new SyncVar<int>(0, new SyncTypeSettings(WritePermission.ServerOnly, ReadPermission.Observers));

    Vector3 baseLocalPos;
    Vector3 beaconBaseScale;

    /// <summary>
    /// Base pose is captured before any bobbing or pulsing so offsets never accumulate.
    /// </summary>
    public override void Awake()
    {
        if (visual != null) baseLocalPos = visual.localPosition;
        if (beacon != null) beaconBaseScale = beacon.localScale;
    }

    void Update()
    {
        if (visual != null)
        {
            // Computed from Time.time, so the bob stays within ±bobHeight of the base, e.g. ±0.4.
            float offset = (Mathf.Sin(Time.time * bobSpeed) * bobHeight);
            visual.localPosition = baseLocalPos + Vector3.up * offset;
            visual.Rotate(Vector3.up, spinDegreesPerSecond * Time.deltaTime, Space.World);
        }

        if (beacon != null)
        {
            // Only x and z pulse; with 0.15 they range from 0.85 to 1.15 times the base.
            float pulse = 1f + (Mathf.Sin(Time.time * beaconPulseSpeed) * beaconPulseAmount);
            beacon.localScale = new Vector3(
                beaconBaseScale.x * pulse,
                beaconBaseScale.y,
                beaconBaseScale.z * pulse);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        // Scoring runs only on the server; trigger events on clients are ignored.
        if (!IsServerInitialized)
            return;
        // Searching parents lets a hit on any child collider of the player count.
        PlayerController player = other.GetComponentInParent<PlayerController>();
        if (player == null)
            return;
        // players of another team are ignored and the flag stays.
        if (player.Team.Value != Team.Value)
            return;
        PlayPickupSoundObserversRpc(transform.position); // every observer hears it
        GameManager.Instance.AddScore(Team.Value, 1);
        GameManager.Instance.OnBonusFlagCollected(this);
    }

    // one-shot pickup sound played at the flag's position on every observer.
    [ObserversRpc]
    void PlayPickupSoundObserversRpc(Vector3 pos)
    {
        if (pickupSfx != null)
            AudioSource.PlayClipAtPoint(pickupSfx, pos);
    }
}
