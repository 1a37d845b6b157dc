/*
 * Mounts a pulsing glow on an aircraft. Setup measures the aircraft's renderers, can give their
 * material instances an emissive tint, and builds a separate quad object with an additive
 * material. Each LateUpdate moves that quad toward the active camera, turns it to face the camera,
 * and sizes and fades it by a flash that decays after each period tick. The texture and quad mesh
 * are built once and shared by every beacon, while the disc object, its material and the tinted
 * instances belong to one beacon and are destroyed with it. If no shader loads, Setup makes no
 * disc and LateUpdate does nothing.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A pulsing beacon on an aircraft: an additive, camera-facing glow disc that
/// flashes once per period and decays to a steady glow, plus an optional
/// emissive tint on the aircraft's own materials.
/// </summary>
public class McCarrierBeacon : MonoBehaviour
{
    /// <summary>
    /// Shared by all beacons, created lazily by EnsureShared and never destroyed here.
    /// </summary>
    static Texture2D discTexture;
    static Mesh quadMesh;

    Color color;
    float flashSize;
    float glowSize;
    float flashSeconds;
    float glowAlpha;
    float period;
    float lastPulse;
    float pushTowardCamera;
    Transform disc;
    Material discMaterial;
    readonly List<Material> tintedInstances = new List<Material>();

    public void Setup(Color beaconColor, float flashSizeUnits, float glowSizeUnits, float flashDecaySeconds,
                      float steadyGlowAlpha, float periodSeconds, float emissionStrength)
    {
        color = beaconColor;
        flashSize = Mathf.Max(1f, flashSizeUnits);
        // The glow diameter is capped at the flash diameter, so the disc only shrinks as a flash
        // decays; for example, a flash of 0.5 is raised to 1, and a glow of 3 is then cut to 1.
        glowSize = Mathf.Clamp(glowSizeUnits, 0f, flashSize);
        flashSeconds = Mathf.Max(0.05f, flashDecaySeconds);
        glowAlpha = Mathf.Clamp01(steadyGlowAlpha);
        period = Mathf.Max(0.15f, periodSeconds);
        lastPulse = Time.time;
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        bool init = false;

        foreach (var r in GetComponentsInChildren<Renderer>())
        {
            // The first renderer seeds the bounds, so the zero-size starting box at the transform
            // is not counted.
            if (!init) { bounds = r.bounds; init = true; }
            else bounds.Encapsulate(r.bounds);
            if (emissionStrength > 0f)
            {
                // Per-instance emissive recolor; the instances are destroyed in OnDestroy.
                foreach (var mat in r.materials)
                {
                    if (mat == null || !mat.HasProperty("_EmissionColor")) continue;
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    mat.SetColor("_EmissionColor", color * emissionStrength);
                    tintedInstances.Add(mat);
                }
            }
        }

        // The disc is pushed out by 0.6 of the combined bounds' half-diagonal so it sits in front
        // of the hull; with no renderers it uses a fixed 5 units.
        pushTowardCamera = init ? bounds.extents.magnitude * 0.6f : 5f;

        EnsureShared();
        // A bundled shader is tried first, then two built-in additive particle shaders.
        var shader = Resources.Load<Shader>("McVfx/McBeaconAdditive");
        if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Additive");
        if (shader == null) shader = Shader.Find("Particles/Additive");
        if (shader == null) return;

        discMaterial = new Material(shader);
        discMaterial.mainTexture = discTexture;
        // Drawn after the world so the additive glow blends onto what it sits on.
        discMaterial.renderQueue = 3100;

        // The disc is not parented, so it inherits no scale or rotation; LateUpdate places it
        // every frame and OnDestroy removes it.
        var discObj = new GameObject("McSatelliteBeacon_" + name);
        discObj.layer = gameObject.layer;
        disc = discObj.transform;
        var discFilter = discObj.AddComponent<MeshFilter>();
        discFilter.sharedMesh = quadMesh;
        var discRenderer = discObj.AddComponent<MeshRenderer>();
        discRenderer.sharedMaterial = discMaterial;
        discRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        discRenderer.receiveShadows = false;
        discRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        discRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
    }

    /// <summary>Re-tints the already-mounted beacon.</summary>
    public void SetColor(Color c) { color = c; }

    void LateUpdate()
    {
        if (disc == null || discMaterial == null) return;
        var cam = Camera.main;
        if (cam == null)
        {
            var all = Camera.allCameras;
            if (all.Length > 0) cam = all[0];
        }
        if (cam == null) { disc.gameObject.SetActive(false); return; }
        disc.gameObject.SetActive(true);

        float since = Time.time - lastPulse;
        if (since >= period)
        {
            // lastPulse jumps forward by whole periods, so a long gap gives one fresh pulse and no
            // catch-up burst: with a period of 1 and since = 2.5, lastPulse moves by 2 and since
            // becomes 0.5.
            lastPulse += period * Mathf.Floor(since / period);
            since = Time.time - lastPulse;
        }
        // The decay constant is 0.4 of flashSeconds, so at since = flashSeconds the flash is
        // e^-2.5, about 0.08, and size and alpha are close to the steady glow.
        float flash = Mathf.Exp(-since / (flashSeconds * 0.4f));
        float diameter = Mathf.Lerp(glowSize, flashSize, flash);
        float alpha = Mathf.Lerp(glowAlpha, 1f, flash);

        Vector3 toCam = cam.transform.position - transform.position;
        float dist = toCam.magnitude;
        Vector3 dir = dist > 0.001f ? toCam / dist : -cam.transform.forward;

        // The offset is capped at half the camera distance, so the disc never passes the camera.
        disc.position = transform.position + dir * Mathf.Min(pushTowardCamera, dist * 0.5f);
        disc.rotation = Quaternion.LookRotation(-dir, cam.transform.up);
        disc.localScale = Vector3.one * diameter;

        // With a _TintColor property, both colour and alpha are halved; otherwise the main colour
        // takes the full values.
        if (discMaterial.HasProperty("_TintColor"))
            discMaterial.SetColor("_TintColor", new Color(color.r * 0.5f, color.g * 0.5f, color.b * 0.5f, alpha * 0.5f));
        else
            discMaterial.color = new Color(color.r, color.g, color.b, alpha);
    }

    void OnDestroy()
    {
        if (disc != null) Destroy(disc.gameObject);
        if (discMaterial != null) Destroy(discMaterial);
        for (int i = 0; i < tintedInstances.Count; i++)
            if (tintedInstances[i] != null) Destroy(tintedInstances[i]);
        tintedInstances.Clear();
    }

    static void EnsureShared()
    {
        // If either shared asset is missing, both are rebuilt.
        if (discTexture != null && quadMesh != null) return;

        const int size = 64;
        discTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        discTexture.wrapMode = TextureWrapMode.Clamp;
        discTexture.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres map to -1..1 and d is the squared radius; at an edge midpoint d is
                // about 1, so alpha is about 0.55·e^-4 ≈ 0.01 and the glow fades out before the
                // square's border.
                float u = (x + 0.5f) / size * 2f - 1f;
                float v = (y + 0.5f) / size * 2f - 1f;
                float d = u * u + v * v;
                // A tight, bright core over a wide soft halo.
                float core = Mathf.Exp(-d * 18f);
                float halo = 0.55f * Mathf.Exp(-d * 4f);
                float a = Mathf.Clamp01(core + halo);
                discTexture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        discTexture.Apply();

        quadMesh = new Mesh { name = "McBeaconQuad" };
        quadMesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f)
        };
        quadMesh.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
        };
        quadMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        quadMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        quadMesh.RecalculateBounds();
    }
}
