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

    [ObserversRpc]
    private void AnnounceFlagsChallengeResultObserversRpc(int flagsCollected)
    {
        ShowFlagsChallengeResultLocally(flagsCollected);
    }

    [ObserversRpc]
    private void ClearFinalGauntletRingObserversRpc()
    {
        ClearFinalGauntletRingLocally();
    }

    [ObserversRpc]
    private void ShowGauntletFireworksObserversRpc(Vector3[] redPositions, Vector3[] bluePositions, bool withSfx)
    {
        ApplyGauntletFireworksLocally(redPositions, bluePositions, withSfx);
    }

    [ObserversRpc]
    private void AnnounceGauntletLeaderboardObserversRpc(GameOverUI.GauntletRankingRow[] ranking, bool matchChainsAutomatically, string recordLine)
    {
        // The received array is copied into a new list, so the leaderboard code works on its own
        // collection rather than the RPC payload.
        ShowGauntletLeaderboardLocally(new List<GameOverUI.GauntletRankingRow>(ranking), matchChainsAutomatically, recordLine);
    }

    [ObserversRpc]
    private void AnnouncePlayerJoinedObserversRpc(string message, int joiningClientId)
    {
        // The joining player is skipped so they do not see their own join announcement; this
        // compares against the local client's connection, so it runs meaningfully only on a
        // client.
        if (InstanceFinder.ClientManager.Connection.ClientId == joiningClientId) return;
        AnnouncementUI.Instance?.Show(message, 4f, false);
        AnnouncementUI.Instance?.PlaySfx(playerJoinLeaveSound);
    }

    [ObserversRpc]
    private void BroadcastAnnouncementObserversRpc(string message, bool coexistWithClock)
    {
        // The display time is fixed at four seconds; only join announcements always pass false for
        // coexisting with the clock.
        AnnouncementUI.Instance?.Show(message, 4f, coexistWithClock);
        AnnouncementUI.Instance?.PlaySfx(playerJoinLeaveSound);
    }

    [ObserversRpc]
    private void BroadcastChatObserversRpc(string who, string what, int kind)
    {
        // The chat kind travels as an int and is cast back here, so sender and receiver must agree
        // on the ChatUI.Kind numbering.
        ChatUI.Instance?.Append(who, what, (ChatUI.Kind)kind);
    }

    /// <summary>
    /// Only the connection passed as conn receives this buff notice; every other RPC here goes to
    /// all observers.
    /// </summary>
    [TargetRpc]
    private void AnnounceBotBuffTargetRpc(NetworkConnection conn, string message)
    {
        AnnounceBuffLocally(message);
    }
}
