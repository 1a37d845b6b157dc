/*
 * Server-moved decoy that flies straight ahead and explodes when its lifetime runs out, listed in
 * a static registry while alive. Clients tint it by team and mute it unless it is shown on the
 * minimap, and explosion effects play silently everywhere.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public class DecoyMissile : NetworkBehaviour {
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy, so it holds every instance not yet destroyed.
    /// </summary>
    public static readonly List<DecoyMissile> Active = new List<DecoyMissile>();

    public float forwardSpeed = 50f;
    public float lifetime = 18f;
    public GameObject explosionVfx;
    public readonly SyncVar<bool> VisibleOnMinimap = new SyncVar<bool>(false);
    public readonly SyncVar<int> ColourTeam = new SyncVar<int>(1);

    float timer;

    public override void Awake() {
        base.Awake();
        Active.Add(this);
    }

    void OnDestroy() {
        Active.Remove(this);
    }

    public override void OnStartClient() {
        base.OnStartClient();
        MissileTeamColour.Apply(gameObject, ColourTeam.Value);

        if (VisibleOnMinimap.Value)
            return;

        AudioSource a = GetComponent<AudioSource>();
        if (a != null) {
            a.Stop();
            a.enabled = false;
        }
    }

    void Update() {
        if (!IsServerInitialized)
            return;

        // Only the server advances the timer; with defaults it explodes after 18 s, about 900
        // units from its start.
        timer += Time.deltaTime;
        transform.position += transform.forward * forwardSpeed * Time.deltaTime;

        if (timer >= lifetime)
            Explode();
    }

    void Explode() {
        ApplyExplosionVfxLocally();
        // ExcludeServer stops the server spawning the effect twice; Despawn comes after, so the
        // RPC goes out while the object is still spawned.
        ShowExplosionObserversRpc();
        GetComponent<NetworkObject>().Despawn();
    }

    [ObserversRpc(ExcludeServer = true)]
    void ShowExplosionObserversRpc() {
        ApplyExplosionVfxLocally();
    }

    void ApplyExplosionVfxLocally() {
        if (explosionVfx == null)
            return;

        GameObject go = Instantiate(explosionVfx, transform.position, Quaternion.identity);
        // Passing true also silences sources on inactive children.
        AudioSource[] audioSources = go.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < audioSources.Length; i++) {
            AudioSource a = audioSources[i];
            a.Stop();
            a.enabled = false;
        }
    }
}
