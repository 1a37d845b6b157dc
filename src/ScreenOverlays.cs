using UnityEngine;

/// <summary>
/// Five full-screen overlays (Hovl Studio Fullscreen effects): Death, Targeted, and one each for the speed buff,
/// the shield buff and the other buffs (double damage or X-ray). The owner's buff state drives the buff overlays every frame.
/// Each overlay is created once under the player's camera, re-pointed at that camera, and only toggled afterwards.
/// </summary>
public class ScreenOverlays : MonoBehaviour
{
    public enum Kind { Death, Targeted, SpeedBuff, ShieldBuff, OtherBuff }

    [Header("Prefabs — Assets/Hovl Studio/Fullscreen effects/Prefabs")]
    public GameObject deathPrefab;
    public GameObject targetedPrefab;
    public GameObject speedPrefab;
    public GameObject shieldPrefab;
    public GameObject otherBuffPrefab;

    /// <summary>
    /// Indexed by (int)Kind, so the five slots must follow the enum order; a new Kind needs both
    /// arrays grown.
    /// </summary>
    private readonly GameObject[] instances = new GameObject[5];
    private readonly bool[] wanted = new bool[5];
    private PlayerController player;

    private void Awake()
    {
        player = GetComponent<PlayerController>();
    }

    /// <summary>Turns an overlay on or off; does nothing when the state is unchanged, since <see cref="Apply"/> restarts its particles.</summary>
    public void Set(Kind kind, bool on)
    {
        int i = (int)kind;
        if (wanted[i] == on) return;
        wanted[i] = on;
        Apply(kind, on);
    }

    private void Update()
    {
        // Only the owning client drives overlays from its own buff state; remote copies of the
        // player never create them.
        if (player == null || !player.IsOwner) return;
        // Spectating hides everything and clears the wanted flags, so the next Set after
        // spectating ends shows the overlay again.
        if (player.IsSpectating.Value) { HideAll(); return; }
        Set(Kind.SpeedBuff, player.HasSpeedBoost.Value);
        Set(Kind.ShieldBuff, player.HasShield.Value);
        // Double damage and X-ray share one overlay, which stays on while either is held.
        Set(Kind.OtherBuff, player.HasDoubleDamage.Value || player.HasXRay.Value);
    }

    private void Apply(Kind kind, bool on)
    {
        // An instance is only created when turning on; turning off an overlay that was never built
        // does nothing.
        var go = Resolve(kind, creating: on);
        // Nothing could be built yet (no camera or prefab): the overlay counts as off, so the
        // next Set(on) tries again.
        if (go == null) { wanted[(int)kind] = false; return; }
        go.SetActive(on);
        if (!on) return;
        // Clear before Play restarts effects from the beginning rather than resuming the particles
        // left from the last showing.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) { ps.Clear(true); ps.Play(true); }
    }

    private GameObject Resolve(Kind kind, bool creating)
    {
        int i = (int)kind;
        if (instances[i] != null) return instances[i];
        if (!creating) return null;
        var prefab = PrefabFor(kind);
        var cam = player != null ? player.playerCamera : null;
        // Without a prefab or a camera nothing is stored, so a later Set(on) tries creating again.
        if (prefab == null || cam == null) return null;
        instances[i] = Instantiate(prefab, cam.transform, false);
        AdoptCamera(instances[i], cam);
        // Kept inactive here; Apply decides visibility right after.
        instances[i].SetActive(false);
        return instances[i];
    }

    /// <summary>Points every HS_ScreenEffect in the instance at the given camera and keeps its fallback distance
    /// at least 1.5 times the camera's near plane.</summary>
    private static void AdoptCamera(GameObject instance, Camera cam)
    {
        foreach (var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Matched by type name and set through reflection, so this builds without a
            // compile-time reference to HS_ScreenEffect; fields that are missing or of another
            // type are skipped.
            if (behaviour == null || behaviour.GetType().Name != "HS_ScreenEffect") continue;
            var type = behaviour.GetType();
            var cameraField = type.GetField("sourceCamera");
            if (cameraField != null && cameraField.FieldType == typeof(Camera)) cameraField.SetValue(behaviour, cam);
            var distanceField = type.GetField("fallbackDistance");
            if (distanceField != null && distanceField.FieldType == typeof(float))
            {
                // Never lowers an existing value; with a near plane of 0.3 the floor is 0.45.
                float target = Mathf.Max((float)distanceField.GetValue(behaviour), cam.nearClipPlane * 1.5f);
                distanceField.SetValue(behaviour, target);
            }
        }
    }

    private GameObject PrefabFor(Kind kind)
    {
        switch (kind)
        {
            case Kind.Death: return deathPrefab;
            case Kind.Targeted: return targetedPrefab;
            case Kind.SpeedBuff: return speedPrefab;
            case Kind.ShieldBuff: return shieldPrefab;
            // Any kind not listed, OtherBuff included, uses the other-buff prefab.
            default: return otherBuffPrefab;
        }
    }

    private void HideAll()
    {
        for (int i = 0; i < instances.Length; i++)
        {
            wanted[i] = false;
            if (instances[i] != null) instances[i].SetActive(false);
        }
    }
}
