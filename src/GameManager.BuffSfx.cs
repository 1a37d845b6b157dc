using FishNet.Object;
using UnityEngine;

/// <summary>
/// GameManager's buff sounds: the observers RPCs that play the buff spawn, pickup and expiry
/// clips at a position on every machine.
/// </summary>
public partial class GameManager : NetworkBehaviour
{
    [ObserversRpc]
    private void PlayBuffSpawnSfxObserversRpc(Vector3 pos)
    {
        // A missing clip is skipped silently, so sound effects stay optional per scene.
        if (shieldSpawnSfx != null) AudioSource.PlayClipAtPoint(shieldSpawnSfx, pos);
    }

    [ObserversRpc]
    private void PlayBuffPickupSfxObserversRpc(Vector3 pos)
    {
        if (shieldPickupSfx != null) AudioSource.PlayClipAtPoint(shieldPickupSfx, pos);
    }

    [ObserversRpc]
    private void PlayBuffExpiredSfxObserversRpc(Vector3 pos)
    {
        if (buffExpiredSfx != null) AudioSource.PlayClipAtPoint(buffExpiredSfx, pos);
    }
}
