using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Managing.Logging;
using FishNet.Managing.Timing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using Random = UnityEngine.Random;

/// <summary>
/// Networked game rules manager.
/// It runs the score, round timer, pickups, and who can restart after a match.
/// The server owns timers/scoring; observer clients receive score and cleanup RPCs.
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
