using TMPro;
using FishNet.Object;
using UnityEngine.SceneManagement;
using UnityEngine;

public class MissileCamera : NetworkBehaviour
{
    [Header("Camera")]
    public Camera playerCamera;

    [Header("Missile Chase Offset")]
    public Vector3 chaseOffset = new Vector3(0f, 0.8f, -4f);
    public float lookAheadDistance = 10f;

    [Header("Mouse-wheel zoom")]
    public float maxChaseZoom = 2.5f;
    public float chaseZoomPerNotch = 0.15f;

    private Transform originalParent;
    private Vector3 originalLocalPos;
    private Quaternion originalLocalRot;

    private Missile trackedMissile;

    // Current zoom multiplier, multiplied into chaseOffset whenever it's applied.
    // Static so it persists across missiles, restarts, and trigger swaps.
    private static float chaseZoom = 1f;

    // Distance ahead of the missile's pivot for the nose view, measured from the
    // missile's renderer bounds (1 when nothing could be measured).
    private float noseDistance = 1f;

    public bool IsActive => trackedMissile != null;

    public override void Awake()
    {
        base.Awake();

        if (playerCamera == null) return;

        // Cache the player camera's rest transform so we can put it back when the missile ends.
        originalParent = playerCamera.transform.parent;
        originalLocalPos = playerCamera.transform.localPosition;
        originalLocalRot = playerCamera.transform.localRotation;
    }

    private void LateUpdate()
    {
        // Only the owning client moves its camera.
        if (!IsOwner) return;
        if (trackedMissile == null) return;
        if (!trackedMissile.IsSpawned) return;

        // Mouse-wheel zoom toward / away from the missile. Ignore while chat / pause menu is open.
        float wheel = Input.mouseScrollDelta.y;
        if (wheel != 0f && !ChatUI.IsComposing && !QuitHandler.IsOpen)
            chaseZoom = Mathf.Clamp(chaseZoom - wheel * chaseZoomPerNotch, 0f, maxChaseZoom);

        Transform missileTransform = trackedMissile.transform;

        // Camera position:
        //   chaseZoom == 0: just in front of the nose, looking forward
        //   0 < chaseZoom < 1: blends from the forward spot back toward the rear chase spot
        //   chaseZoom >= 1: scales the rear chase offset further back
        Vector3 forwardPos = missileTransform.position + missileTransform.forward * noseDistance;
        Vector3 chasePos;
        if (chaseZoom >= 1f)
        {
            chasePos = missileTransform.position + missileTransform.TransformDirection(chaseOffset * chaseZoom);
        }
        else
        {
            Vector3 rearPos = missileTransform.position + missileTransform.TransformDirection(chaseOffset);
            // At zoom 0.5 the camera sits halfway between the nose spot and the unscaled rear
            // offset, so zooming stays continuous across 1.
            chasePos = Vector3.Lerp(forwardPos, rearPos, chaseZoom);
        }

        // If the chase camera would sit inside a wall, pull it in front of the hit so it stays visible.
        if (chaseZoom > 0.05f)
        {
            Vector3 toCam = chasePos - missileTransform.position;
            float d = toCam.magnitude;
            // Skips the ray when the camera is on the pivot, which would divide by a near-zero
            // length.
            if (d > 0.01f)
            {
                // Everything except the Player layer can block the camera.
                int ignoreMask = ~LayerMask.GetMask("Player");
                float wall = d;
                foreach (RaycastHit camHit in Physics.RaycastAll(missileTransform.position, toCam / d, d, ignoreMask, QueryTriggerInteraction.Ignore))
                {
                    // Ignore our own missile colliders (prefab-internal) — those aren't walls.
                    if (camHit.transform.root != missileTransform.root && camHit.distance < wall)
                        wall = camHit.distance;
                }
                if (wall < d)
                    chasePos = missileTransform.position + (toCam / d) * Mathf.Max(wall - 0.3f, 0.5f);
            }
        }

        playerCamera.transform.position = chasePos;

        // Aim the chase camera at a point in front of the missile rather than the
        // missile itself, so it never frames the prefab's own geometry/collider.
        playerCamera.transform.LookAt(missileTransform.position + missileTransform.forward * lookAheadDistance);
    }

    private static float MeasureNoseDistance(Missile missile)
    {
        Bounds? bounds = null;
        foreach (Renderer r in missile.GetComponentsInChildren<Renderer>())
        {
            if (r is MeshRenderer || r is SkinnedMeshRenderer)
            {
                if (!bounds.HasValue) bounds = r.bounds;
                else
                {
                    Bounds b = bounds.Value;
                    b.Encapsulate(r.bounds);
                    bounds = b;
                }
            }
        }
        if (!bounds.HasValue) return 1f;
        Vector3 ext = bounds.Value.extents;
        // Half the largest extent of the combined bounds plus a 0.3 margin, e.g. extents (0.2,
        // 0.2, 1.5) give 1.8, so the nose view starts just past the mesh.
        return Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)) + 0.3f;
    }

    public void TrackMissile(Missile missile)
    {
        if (missile == null) return;
        trackedMissile = missile;
        noseDistance = MeasureNoseDistance(missile);

        // Detach the player camera from the weapon so the chase camera can move independently.
        playerCamera.transform.SetParent(null, true);
    }

    public void ReturnToPlayer()
    {
        // Cleared first so LateUpdate stops driving the camera even if it can't be reparented.
        trackedMissile = null;

        if (playerCamera == null || originalParent == null) return;

        // Reparents without keeping the world position, then restores the cached local pose.
        playerCamera.transform.SetParent(originalParent);
        playerCamera.transform.localPosition = originalLocalPos;
        playerCamera.transform.localRotation = originalLocalRot;
    }

    /// <summary>
    /// Only changes where ReturnToPlayer puts the camera; the parent stays as cached in Awake.
    /// </summary>
    public void SetRestPosition(Vector3 localPosition, Quaternion localRotation)
    {
        originalLocalPos = localPosition;
        originalLocalRot = localRotation;
    }
}
