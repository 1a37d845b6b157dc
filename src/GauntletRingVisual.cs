/*
 * Drives one ring's look from its state. Awake gives every segment renderer one shared material,
 * and each state picks a colour for that material and the light, plus a light intensity. SetState
 * switches state at once, while Update keeps the light pulsing in the Active and Claimed states.
 * PlayClearedAnimation runs a coroutine that shrinks the ring, dims its light and then hides the
 * object; a later SetState cancels it and restores full scale.
 */
using System.Collections;
using UnityEngine;

public class GauntletRingVisual : MonoBehaviour
{
    public enum RingState
    {
        Upcoming,
        Active,
        Cleared,
        Claimed
    }

    public Light ringLight;
    public Renderer[] segmentRenderers;
    public Shader ringShader;
    public Color upcomingColor = new Color(0.35f, 0.4f, 0.45f, 1f);
    public Color activeColor = new Color(1f, 0.82f, 0.15f, 1f);
    public Color clearedColor = new Color(0.25f, 1f, 0.35f, 1f);
    public Color claimedColor = new Color(1f, 0.12f, 0.08f, 1f);
    public float claimedLightIntensity = 4f;
    public float claimedPulseSpeed = 2.2f;
    public float upcomingLightIntensity = 0.6f;
    public float activeLightIntensity = 3f;
    public float clearedLightIntensity = 6f;
    public float activePulseSpeed = 4f;
    public float activePulseAmount = 0.35f;
    public float clearedAnimationDuration = 0.5f;

    private Material ringMaterial;
    private RingState state = RingState.Upcoming;
    private Coroutine clearedRoutine;

    private void Awake()
    {
        // Falls back to the built-in Unlit/Color shader when none is assigned; the one material
        // then goes to every non-null segment, so a colour change reaches all of them at once.
        ringMaterial = new Material(ringShader != null
            ? ringShader
            : Shader.Find("Unlit/Color"));
        if (segmentRenderers != null)
        {
            foreach (var r in segmentRenderers)
            {
                if (r != null) r.material = ringMaterial;
            }
        }
        ApplyState(RingState.Upcoming);
    }

    private void OnDestroy()
    {
        // The material instance made in Awake goes with the ring.
        if (ringMaterial != null) Destroy(ringMaterial);
    }

    public void SetState(RingState newState)
    {
        // Stops a running clear animation so it cannot later overwrite the new colour or scale, or
        // hide the ring; the scale reset undoes any partial shrink.
        if (clearedRoutine != null)
        {
            StopCoroutine(clearedRoutine);
            clearedRoutine = null;
        }
        transform.localScale = Vector3.one;
        state = newState;
        ApplyState(newState);
    }

    private void ApplyState(RingState s)
    {
        Color c = s switch
        {
            RingState.Claimed => claimedColor,
            RingState.Cleared => clearedColor,
            RingState.Active => activeColor,
            _ => upcomingColor
        };

        float intensity = s switch
        {
            RingState.Claimed => claimedLightIntensity,
            RingState.Cleared => clearedLightIntensity,
            RingState.Active => activeLightIntensity,
            _ => upcomingLightIntensity
        };

        if (ringMaterial != null) ringMaterial.color = c;
        if (ringLight != null)
        {
            ringLight.color = c;
            ringLight.intensity = intensity;
        }
    }

    private void Update()
    {
        if (ringLight == null) return;

        if (state == RingState.Active)
        {
            // The sine swings the light around its base value: with defaults, 3 × (1 ± 0.35) runs
            // from 1.95 to 4.05.
            float pulse = 1f + Mathf.Sin(Time.time * activePulseSpeed) * activePulseAmount;
            ringLight.intensity = activeLightIntensity * pulse;
        }
        else if (state == RingState.Claimed)
        {
            // Claimed uses a fixed swing of 0.4, so with defaults 4 × (1 ± 0.4) runs from 2.4 to
            // 5.6.
            float pulse = 1f + Mathf.Sin(Time.time * claimedPulseSpeed) * 0.4f;
            ringLight.intensity = claimedLightIntensity * pulse;
        }
    }

    public void PlayClearedAnimation()
    {
        // Activated first because a coroutine cannot be started on an inactive object; a second
        // call restarts the animation from the beginning.
        gameObject.SetActive(true);
        if (clearedRoutine != null) StopCoroutine(clearedRoutine);
        clearedRoutine = StartCoroutine(ClearedRoutine());
    }

    private IEnumerator ClearedRoutine()
    {
        state = RingState.Cleared;
        ApplyState(RingState.Cleared);

        float t = 0f;
        while (t < clearedAnimationDuration)
        {
            t += Time.deltaTime;
            // Linear fade: with a 0.5 s duration, at t = 0.25 progress is 0.5, so scale is 0.5 and
            // intensity is 6 × 0.5 = 3. Update leaves the light alone in the Cleared state, so
            // nothing else changes the intensity during this fade.
            float progress = t / clearedAnimationDuration;
            transform.localScale = Vector3.one * (1f - progress);
            if (ringLight != null)
            {
                ringLight.intensity = clearedLightIntensity * (1f - progress);
            }
            yield return null;
        }

        // Deactivating stops this coroutine from being resumed, but the rest of this step still
        // runs: the ring is back at full scale and the routine is cleared.
        gameObject.SetActive(false);
        transform.localScale = Vector3.one;
        clearedRoutine = null;
    }
}
