/*
 * Spectator camera that orbits a focus point. Yaw, pitch and distance fix where the camera sits,
 * and Place puts it there. Awake switches the component off until Activate, which detaches the
 * player's camera and seeds the orbit. Each LateUpdate on the owner's copy handles following, Esc,
 * look, zoom and pan, then calls Place. The static IsFollowing and EscapeConsumedFrame values let
 * other code read this state.
 */
using UnityEngine;

/// <summary>
/// The spectator's free camera on the local player: it orbits a focus point (drag to look, wheel
/// to zoom, WASD to pan) or follows a player (F picks the next one, Esc goes back to the free
/// camera). Enabled by Activate, switched off by Deactivate; the player puts its camera back.
/// </summary>
public class SpectatorCameraController : MonoBehaviour
{
    /// <summary>True while the camera rides with a player.</summary>
    public static bool IsFollowing { get; private set; }
    /// <summary>
    /// Frame number on which Escape or the pad's back button left follow mode, so other code can
    /// tell the key was used that frame. It stays -1 until that first happens.
    /// </summary>
    public static int EscapeConsumedFrame { get; private set; } = -1;
    /// <summary>Screen y of the bottom of a spectator leaderboard; NaN, as this camera shows none.</summary>
    public static float LeaderboardBottomY => float.NaN;

    public float lookSpeed = 3f;
    public float panSpeed = 80f;
    public float zoomSpeed = 40f;
    public Vector2 distanceRange = new Vector2(15f, 1200f);
    public float followDistance = 25f;

    private PlayerController owner;
    private Vector3 focus;
    private float yaw, pitch, distance;
    private PlayerController followed;

    private void Awake()
    {
        owner = GetComponent<PlayerController>();
        enabled = false;
    }

    public void Activate(Vector3 focusPoint)
    {
        // Reuses the last orbit. On first use distance is 0 and pitch is 0, giving 150 and 50. A
        // pitch of exactly 0 is also replaced by 50.
        Activate(focusPoint, yaw, distance > 0f ? distance : 150f, pitch != 0f ? pitch : 50f);
    }

    public void Activate(Vector3 focusPoint, float startYaw, float startDistance, float startPitch)
    {
        focus = focusPoint;
        yaw = startYaw;
        distance = Mathf.Clamp(startDistance, distanceRange.x, distanceRange.y);
        pitch = Mathf.Clamp(startPitch, -10f, 89f);
        StopFollowing();
        Camera cam = Cam();
        if (cam != null)
        {
            // Unparents the camera and keeps its world pose, so it stops moving with the player's
            // body.
            cam.transform.SetParent(null, true);
            cam.gameObject.SetActive(true);
        }
        enabled = true;
        Place();
    }

    public void Deactivate()
    {
        StopFollowing();
        enabled = false;
    }

    private Camera Cam() => owner != null ? owner.playerCamera : null;

    private void StopFollowing()
    {
        followed = null;
        IsFollowing = false;
    }

    private void LateUpdate()
    {
        if (owner == null || !owner.IsOwner) return;
        bool typing = ChatUI.IsComposing || QuitHandler.IsOpen;

        if (!typing && !RaceDirector.Active && (Input.GetKeyDown(KeyCode.F) || PadInput.FollowDown))
            FollowNext();
        if (IsFollowing && (followed == null || followed.IsSpectating.Value)) StopFollowing();
        if (IsFollowing && !typing && (Input.GetKeyDown(KeyCode.Escape) || PadInput.BackDown))
        {
            EscapeConsumedFrame = Time.frameCount;
            // The free camera picks up around the spot where the target last stood.
            focus = followed.transform.position;
            StopFollowing();
        }

        if (!typing)
        {
            if (Input.GetMouseButton(0) || Input.GetMouseButton(1))
            {
                yaw += Input.GetAxis("Mouse X") * lookSpeed;
                pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * lookSpeed, -10f, 89f);
            }
            yaw += PadInput.LookStick.x * lookSpeed;
            distance = Mathf.Clamp(distance - Input.mouseScrollDelta.y * zoomSpeed, distanceRange.x, distanceRange.y);
            if (!IsFollowing)
            {
                Vector3 input = new Vector3(Input.GetAxisRaw("Horizontal"), 0f, Input.GetAxisRaw("Vertical"));
                if (input.sqrMagnitude > 1f) input.Normalize();
                Vector3 pan = Quaternion.Euler(0f, yaw, 0f) * input;
                // Pan speed grows with zoom. At distance 150 the focus moves 80 units a second,
                // and at 15 it moves 8.
                focus += pan * panSpeed * (distance / 150f) * Time.deltaTime;
            }
        }
        if (IsFollowing) focus = followed.transform.position + Vector3.up * 2f;
        Place();
    }

    private void FollowNext()
    {
        var list = PlayerController.Active;
        // IndexOf gives -1 when there is no target or it has left the list, so the search starts
        // at index 0.
        int start = followed != null ? list.IndexOf(followed) : -1;
        for (int k = 1; k <= list.Count; k++)
        {
            // Wraps round the list. With 3 players and the current target at 2, k = 1 picks index
            // 0. The search ends after one full pass if nobody is eligible.
            PlayerController p = list[(start + k + list.Count) % list.Count];
            if (p == null || p == owner || p.IsSpectating.Value) continue;
            followed = p;
            IsFollowing = true;
            // Zooms in to the follow distance but keeps a closer zoom if one is already set.
            distance = Mathf.Min(distance, followDistance);
            return;
        }
    }

    private void Place()
    {
        Camera cam = Cam();
        if (cam == null) return;
        Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
        // Steps back from the focus along the view direction, so the focus stays in the centre of
        // the screen.
        cam.transform.SetPositionAndRotation(focus - rot * Vector3.forward * distance, rot);
    }
}
