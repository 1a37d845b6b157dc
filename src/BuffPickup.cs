using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;

/// <summary>
/// A floating power-up orb. Only the host detects pickups and applies
/// their effects.
///
/// Pickups belong to a team: only the team named by Team can collect one,
/// and only that team's players see its beacon.
/// </summary>
[RequireComponent(typeof(SphereCollider))]
public class BuffPickup : NetworkBehaviour
{
    public enum BuffType { Shield, Decoy, Speed, DoubleDamage, XRay }
    /// <summary>
    /// 0 until set. Pickup, beacon visibility and the roll all compare against this team.
    /// </summary>
    public readonly SyncVar<int> Team = new SyncVar<int>(0);
    [Header("Visibility Beacon")]
    public Transform beacon;
    public float beaconPulseSpeed = 2f;
    public float beaconPulseAmount = 0.15f;
    private Vector3 beaconBaseScale;
    private bool beaconVisibilityApplied;

    /// <summary>
    /// Every live pickup registers here in Awake and leaves in OnDestroy.
    /// </summary>
    public static readonly List<BuffPickup> Active = new List<BuffPickup>();
    public float SpawnTime { get; private set; }
    public ParticleSystem visualVfx;

    // All buff types available in normal play.
    static readonly BuffType[] AllBuffTypes = { BuffType.Shield, BuffType.Decoy, BuffType.Speed, BuffType.DoubleDamage, BuffType.XRay };
    static readonly BuffType[] NoDecoyBuffTypes = { BuffType.Shield, BuffType.Speed, BuffType.DoubleDamage, BuffType.XRay };
    // Etsuko Town rotation is decoy, shield, double damage, speed. X-ray has its own chance outside that rotation.
    static readonly BuffType[] EtsukoOtherBuffTypes = { BuffType.Shield, BuffType.Decoy, BuffType.Speed, BuffType.DoubleDamage };
    static readonly BuffType[] EtsukoOtherNoDecoyBuffTypes = { BuffType.Shield, BuffType.Speed, BuffType.DoubleDamage };
    // Practice Flags mode only rolls shield and speed.
    static readonly BuffType[] FlagsBuffTypes = { BuffType.Shield, BuffType.Speed };
    const string EtsukoTownMapId = "etsuko_town";
    const float EtsukoXRayChance = 1f / 3f;

    void Awake()
    {
        if (beacon != null)
            beaconBaseScale = beacon.localScale;
        SpawnTime = Time.time;
        Active.Add(this);
    }

    void OnDestroy()
    {
        Active.Remove(this);
    }

    void Update()
    {
        if (!beaconVisibilityApplied)
            TryApplyBeaconVisibility();

        if (visualVfx != null && !visualVfx.IsAlive())
            visualVfx.Play();

        if (beacon != null)
        {
            float pulse = 1.0f + Mathf.Sin(Time.time * beaconPulseSpeed) * beaconPulseAmount;
            // Only x and z pulse; the height stays fixed.
            beacon.localScale = new Vector3(beaconBaseScale.x * pulse, beaconBaseScale.y, beaconBaseScale.z * pulse);
        }
    }

    void TryApplyBeaconVisibility()
    {
        if (beacon == null) { beaconVisibilityApplied = true; return; }
        foreach (var p in PlayerController.Active)
        {
            if (!p.IsOwner) continue;
            // While the local player is spectating, the beacon keeps its scene state and the check
            // runs again each frame.
            if (p.IsSpectating.Value) return; // do not set applied yet; keep polling if spectator may leave
            // The beacon shows only when the local owner's team matches this pickup's team.
            beacon.gameObject.SetActive(p.Team.Value == Team.Value);
            beaconVisibilityApplied = true;
            break;
        }
    }

    void OnTriggerEnter(Collider other)
    {
        // Only the host handles pickups.
        if (!IsServerInitialized) return;
        var player = other.GetComponentInParent<PlayerController>();
        if (player == null) return;
        // Players of the other team pass through without collecting.
        if (player.Team.Value != Team.Value) return;

        BuffType chosen = RollBuffType(Team.Value);
        switch (chosen)
        {
            case BuffType.Shield:     player.GrantShield(); break;
            case BuffType.Decoy:      GameManager.Instance.TriggerDecoyFlood(Team.Value); break;
            case BuffType.Speed:      player.GrantSpeedBoost(); break;
            case BuffType.DoubleDamage: player.GrantDoubleDamage(); break;
            case BuffType.XRay:       player.GrantXRay(); break;
        }
        // Sent after the effect is applied, so the result shown matches what was granted.
        player.NotifyBuffResult(chosen);
        // Tell the team what a bot picked up
        if (player.GetComponent<BotController>() != null)
            GameManager.Instance.AnnounceBotBuffToTeam(player.PlayerName.Value, chosen, Team.Value);
        GameManager.Instance.OnBuffCollected(this);
        // The decoy is instant, so its effect ends right away
        if (chosen == BuffType.Decoy)
            GameManager.Instance.OnBuffEffectEnded(Team.Value);
        // Despawn comes last, because every step above still reads this pickup.
        GetComponent<NetworkObject>().Despawn();
    }

    static BuffType RollBuffType(int collectingTeam)
    {
        // Practice Flags mode overrides map rules: shield or speed at 1/2 each.
        if (GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeFlags)
            return FlagsBuffTypes[Random.Range(0, FlagsBuffTypes.Length)];

        // Etsuko Town rotation, with its own X-ray chance.
        if (GameManager.Instance.SelectedMap.Value == EtsukoTownMapId)
        {
            // The decoy needs a human on the opposing team. This check assumes team numbers 1 and
            // 2.
            bool etsukoHasDecoyer = TeamHasRealPlayer(collectingTeam == 1 ? 2 : 1);

            // X-ray comes first at 1/3. The other 2/3 is split evenly, so each other buff gets 1/6
            // with a decoy possible and 2/9 without.
            if (Random.value < EtsukoXRayChance)
                return BuffType.XRay;

            BuffType[] etsukoChosen = etsukoHasDecoyer ? EtsukoOtherBuffTypes : EtsukoOtherNoDecoyBuffTypes;
            return etsukoChosen[Random.Range(0, etsukoChosen.Length)];
        }

        // The decoy is only rolled when the other team has a human player.
        bool hasDecoyer = TeamHasRealPlayer(collectingTeam == 1 ? 2 : 1);
        BuffType[] available = hasDecoyer ? AllBuffTypes : NoDecoyBuffTypes;
        // Uniform choice: 1/5 per buff with the decoy, 1/4 per buff without it.
        return available[Random.Range(0, available.Length)];
    }

    static bool TeamHasRealPlayer(int team)
    {
        foreach (var c in PlayerController.Active)
        {
            if (c.Team.Value != team) continue;
            // Bots do not count as human players.
            if (c.GetComponent<BotController>() == null) return true;
        }
        return false;
    }
}
