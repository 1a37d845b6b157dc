using UnityEngine;

/// <summary>
/// The BEAM, drawn: the authored Hovl laser prefab's line and particle effects, re-aimed every
/// frame from the muzzle to the first world surface it hits, with a looping sound that fades in
/// while the beam is being fed and out when it stops.
/// </summary>
public class McLaserStream : MonoBehaviour
{
    const string PrefabResource = "McVfx/McLaserBeamHovl";
    const string LoopResource = "McVfx/McLaserLoop";
    /// <summary>
    /// Owners must call SetBeam every frame. If the gap reaches this many seconds, the beam hides
    /// and the sound fades out.
    /// </summary>
    const float Stale = 0.4f;                // no SetBeam for this long = beam off

    static GameObject prefab;
    static AudioClip loop;
    /// <summary>
    /// Loading is attempted only once per session, so a missing prefab is warned about once and not
    /// reloaded on every Create.
    /// </summary>
    static bool loaded;

    LineRenderer line;
    Transform hitFx;
    ParticleSystem[] allFx;
    ParticleSystem[] hitSystems;
    Material mat;
    AudioSource src;
    float volume;
    float maxVolume = 0.55f;
    float lastSet = -999f;

    // Beam start and direction, as last set by SetBeam.
    Vector3 from, dir;
    Transform ignoreRoot;
    bool visible;

    // (mesh width, side texture's U repeats per metre)
    float baseWidth = 0.2f, mainTile = 0.1f, noiseTile = 0.5f;
    float range = 450f;                      // authoring max, overridden in Init
    float hitOffset = 0.01f;                 // HovlLaserFiller.hitOffset, without the filler

    public static McLaserStream Create(bool localOwner, float beamRange, Transform ignore)
    {
        // Headless servers draw nothing, so callers must handle a null stream.
        if (Application.isBatchMode) return null;
        if (!loaded)
        {
            loaded = true;
            prefab = Resources.Load<GameObject>(PrefabResource);
            loop = Resources.Load<AudioClip>(LoopResource);
            if (prefab == null)
                Debug.LogWarning("[McLaser] " + PrefabResource + " missing from Resources — no beam visual.");
        }
        if (prefab == null) return null;

        GameObject go = Instantiate(prefab);
        go.name = "McLaserStream";
        McLaserStream stream = go.AddComponent<McLaserStream>();
        stream.Init(localOwner, beamRange, ignore);
        return stream;
    }

    void Init(bool localOwner, float beamRange, Transform ignore)
    {
        range = beamRange;
        ignoreRoot = ignore;

        // Read the authored tuning off the prefab's own script, then remove that script.
        Component authored = GetComponent("Hovl_Laser");
        if (authored != null)
        {
            System.Type t = authored.GetType();
            mainTile = HovlFloat(t, authored, "MainTextureLength", mainTile);
            noiseTile = HovlFloat(t, authored, "NoiseTextureLength", noiseTile);
            hitOffset = HovlFloat(t, authored, "HitOffset", hitOffset);
            System.Reflection.FieldInfo f = t.GetField("HitEffect");
            GameObject hit = f != null ? f.GetValue(authored) as GameObject : null;
            if (hit != null) hitFx = hit.transform;
            // DestroyImmediate removes it before Init reads the LineRenderer, so it cannot run an
            // Update of its own this frame.
            DestroyImmediate(authored);
        }

        line = GetComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.enabled = false;
        baseWidth = line.widthMultiplier;
        mat = line.material;                 // instance copy — scrolling/tiling must not stick on the asset

        // All effects start off until the beam is fed.
        allFx = GetComponentsInChildren<ParticleSystem>();
        hitSystems = hitFx != null ? hitFx.GetComponentsInChildren<ParticleSystem>()
                                   : new ParticleSystem[0];
        SetFx(false);

        src = gameObject.AddComponent<AudioSource>();
        src.clip = loop;
        src.loop = true;
        src.playOnAwake = false;
        src.volume = 0f;
        // The owner hears its own beam unspatialised and a little quieter; other players' beams
        // are mostly 3D.
        src.spatialBlend = localOwner ? 0f : 0.85f;
        src.minDistance = 15f;
        src.maxDistance = 400f;
        src.rolloffMode = AudioRolloffMode.Linear;
        maxVolume = localOwner ? 0.45f : 0.6f;
    }

    static float HovlFloat(System.Type t, Component c, string field, float fallback)
    {
        System.Reflection.FieldInfo f = t.GetField(field);
        // If the field is missing or not a float, the fallback is used, which keeps the current
        // default.
        return f != null && f.GetValue(c) is float v ? v : fallback;
    }

    // ---------------- Beam math ----------------

    /// <summary>
    /// Distance to the first hit on the Default layer. Ground attackers and anything under
    /// <paramref name="ignore"/> don't stop the beam; with no hit it runs the full range.
    /// </summary>
    public static float BeamEnd(Vector3 origin, Vector3 direction, float maxRange,
        Transform ignore, out Vector3 normal)
    {
        // A beam with no hit has its normal pointing back at the shooter; Update then places no
        // impact effect.
        normal = -direction;                 // no hit: the normal faces back along the beam
        // Hits come back unordered, so the loop keeps the nearest one that counts. At most 24 are
        // seen per cast.
        int n = Physics.RaycastNonAlloc(origin, direction, hitBuffer, maxRange,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
        float nearest = maxRange;
        for (int i = 0; i < n; i++)
        {
            RaycastHit hit = hitBuffer[i];
            if (hit.distance >= nearest) continue;
            if (hit.collider.GetComponentInParent<McGroundAttacker>() != null) continue;
            if (ignore != null && hit.collider.transform.IsChildOf(ignore)) continue;
            nearest = hit.distance;
            normal = hit.normal;
        }
        return nearest;
    }

    /// <summary>The muzzle: a little to the right of, below and ahead of the eye along the
    /// aim.</summary>
    public static Vector3 MuzzleFor(Vector3 eye, Vector3 direction)
    {
        Vector3 right = Vector3.Cross(Vector3.up, direction);
        // When aiming almost straight up or down, the cross product collapses, so world right is
        // used.
        if (right.sqrMagnitude < 0.001f) right = Vector3.right;   // straight up/down the ship
        right.Normalize();
        return eye + right * 0.45f + Vector3.down * 0.5f + direction * 0.7f;
    }

    /// <summary>Feeds the beam for this frame: aimed along <paramref name="aim"/>, starting at
    /// the muzzle beside <paramref name="eye"/>.</summary>
    public void SetBeam(Vector3 eye, Quaternion aim)
    {
        dir = aim * Vector3.forward;
        from = MuzzleFor(eye, dir);
        lastSet = Time.time;
    }

    // ---------------- Per frame ----------------

    void SetFx(bool on)
    {
        if (allFx == null) return;
        foreach (ParticleSystem p in allFx)
        {
            if (p == null) continue;
            if (on) { if (!p.isPlaying) p.Play(); }
            else if (p.isPlaying) p.Stop();
        }
    }

    void Update()
    {
        bool wantVisible = Time.time - lastSet < Stale;
        volume = Mathf.MoveTowards(volume, wantVisible ? maxVolume : 0f,
            Time.deltaTime * (wantVisible ? 12f : 7f));
        if (src != null && src.clip != null)
        {
            src.volume = volume;
            if (volume > 0.001f && !src.isPlaying) src.Play();
            else if (volume <= 0.001f && src.isPlaying) src.Pause();
        }

        // Enabling and playing are toggled only on a change, so particle systems are not restarted
        // every frame.
        if (wantVisible != visible)
        {
            visible = wantVisible;
            line.enabled = wantVisible;
            SetFx(wantVisible);
        }
        if (!wantVisible) return;

        Vector3 normal;
        float hitDist = BeamEnd(from, dir, range, ignoreRoot, out normal);
        Vector3 end = from + dir * hitDist;

        // Both endpoints explicit: from the muzzle to where the beam stops.
        line.SetPosition(0, from);
        line.SetPosition(1, end);

        // The whole assembly — streak and hit effect — sits at the muzzle pointed down the beam.
        transform.position = from;
        transform.rotation = Quaternion.LookRotation(dir);

        // Widen the line with camera distance (up to four times) so it stays visible far away.
        Camera cam = Camera.main;
        float distance = cam != null ? Vector3.Distance(cam.transform.position, from) : 0f;
        // Up to 4 units from the camera, the base width is kept; at 16 units or more it is four
        // times wider.
        line.widthMultiplier = baseWidth * Mathf.Clamp(distance / 4f, 1f, 4f);
        transform.localScale = Vector3.one * 0.7f;

        // Keep the texture's world METRE RATE whatever the beam's length.
        mat.SetTextureScale("_MainTex", new Vector2(mainTile * hitDist, 1f));
        mat.SetTextureScale("_Noise", new Vector2(noiseTile * hitDist, 1f));

        // The impact effect sits just off the hit surface, facing out of it, and plays only while
        // the beam stops short of its full range.
        if (hitFx != null)
        {
            // A beam that stops at full range has hit nothing, so the impact particles are stopped
            // and left at the tip.
            bool impact = hitDist < range - 0.01f;
            hitFx.position = end + (impact ? normal * hitOffset : Vector3.zero);
            if (impact) hitFx.LookAt(end + normal);
            foreach (ParticleSystem p in hitSystems)
            {
                if (p == null) continue;
                if (impact) { if (!p.isPlaying) p.Play(); }
                else if (p.isPlaying) p.Stop();
            }
        }
    }

    void OnDestroy()
    {
        // Accessing line.material made a per-instance copy, which is owned here and must be
        // destroyed with the stream.
        if (mat != null) Destroy(mat);
    }

    // Reused by BeamEnd so the raycast allocates nothing.
    static readonly RaycastHit[] hitBuffer = new RaycastHit[24];
}
