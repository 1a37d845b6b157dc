using FishNet.Connection;
using FishNet.Object;
using TMPro;
using UnityEngine;

/// <summary>
/// The "missile incoming" warning and the "you were hit" message on a player's own screen. The
/// server calls it on any player object; the call reaches that player's owner (directly on the
/// host, by TargetRpc elsewhere; bots have no screen) and shows through the ScreenOverlays'
/// Targeted and Death overlays plus the two texts.
/// </summary>
public class WarningSystem : NetworkBehaviour
{
    public TMP_Text warningText;
    public TMP_Text hitText;
    public string warningMessage = "MISSILE INCOMING!";

    private ScreenOverlays overlays;
    private float flashUntil = -1f;

    public override void Awake()
    {
        overlays = GetComponent<ScreenOverlays>();
        SetText(warningText, false, null);
        SetText(hitText, false, null);
    }

    /// <summary>Server: an enemy missile is (or no longer is) heading for this player.</summary>
    public void ShowWarning(bool on)
    {
        if (IsOwner) ApplyWarning(on);
        else if (IsServerInitialized && Owner.IsValid) WarningTargetRpc(Owner, on);
    }

    /// <summary>Server: shows or clears the hit message while the player is down.</summary>
    public void ShowHitMessage(bool on, string message)
    {
        if (IsOwner) ApplyHit(on, message);
        else if (IsServerInitialized && Owner.IsValid) HitTargetRpc(Owner, on, message);
    }

    /// <summary>Server: a short hit flash that clears itself after the given seconds.</summary>
    public void FlashHit(string message, float seconds)
    {
        if (IsOwner) ApplyFlash(message, seconds);
        else if (IsServerInitialized && Owner.IsValid) FlashTargetRpc(Owner, message, seconds);
    }

    /// <summary>Clears both on this machine only (a teleport, a respawn).</summary>
    public void ClearWarningLocally()
    {
        ApplyWarning(false);
        ApplyHit(false, null);
    }

    [TargetRpc]
    private void WarningTargetRpc(NetworkConnection conn, bool on) { ApplyWarning(on); }

    [TargetRpc]
    private void HitTargetRpc(NetworkConnection conn, bool on, string message) { ApplyHit(on, message); }

    [TargetRpc]
    private void FlashTargetRpc(NetworkConnection conn, string message, float seconds) { ApplyFlash(message, seconds); }

    private void ApplyWarning(bool on)
    {
        SetText(warningText, on, warningMessage);
        if (overlays != null) overlays.Set(ScreenOverlays.Kind.Targeted, on);
    }

    private void ApplyHit(bool on, string message)
    {
        flashUntil = -1f;
        SetText(hitText, on, message);
        if (overlays != null) overlays.Set(ScreenOverlays.Kind.Death, on);
    }

    private void ApplyFlash(string message, float seconds)
    {
        SetText(hitText, true, message);
        flashUntil = Time.time + seconds;
    }

    private void Update()
    {
        if (flashUntil >= 0f && Time.time >= flashUntil)
        {
            flashUntil = -1f;
            SetText(hitText, false, null);
        }
    }

    private static void SetText(TMP_Text t, bool on, string message)
    {
        if (t == null) return;
        if (on && message != null) t.text = message;
        t.gameObject.SetActive(on);
    }
}
