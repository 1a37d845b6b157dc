/*
 * Shows the rolled buff in a popup panel. PlayRoulette starts a coroutine that opens the panel and
 * cycles the swatch and label through the five buff types. It then shows the real result, holds
 * it, and hides the panel. ApplyOutcome maps each type to its inspector colour and text.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Brief on-screen readout of the buff you just grabbed: the swatch colours
/// shuffle, then settle on the rolled type.
/// </summary>
public class BuffRouletteUI : MonoBehaviour
{
    public GameObject panel;
    public Image swatch;
    public TMP_Text label;

    public Color shieldColor = new Color(0.25f, 0.55f, 1f, 0.9f);
    public Color decoyColor = new Color(0.05f, 0.85f, 0.15f, 0.9f);
    public Color speedColor = new Color(1f, 0.85f, 0.1f, 0.9f);
    public Color doubleDamageColor = new Color(0.9f, 0.2f, 0.1f, 0.9f);
    public Color xrayColor = new Color(0.75f, 0.15f, 0.9f, 0.9f);

    public string shieldLabel = "SHIELD";
    public string decoyLabel = "DECOY";
    public string speedLabel = "SPEED";
    public string doubleDamageLabel = "DOUBLE DMG";
    public string xrayLabel = "X-RAY";

    public float shuffleDuration = 1f;
    public float shuffleInterval = 0.07f;
    public float resultHoldDuration = 1f;

    Coroutine running;
    static readonly BuffPickup.BuffType[] AllOutcomes = { BuffPickup.BuffType.Shield, BuffPickup.BuffType.Decoy, BuffPickup.BuffType.Speed, BuffPickup.BuffType.DoubleDamage, BuffPickup.BuffType.XRay };

    public void PlayRoulette(BuffPickup.BuffType result)
    {
        // The panel and swatch are required; the label is optional.
        if (panel == null || swatch == null) return;
        // A new roll stops any roulette still running, so two coroutines never fight over the
        // swatch.
        if (running != null) StopCoroutine(running);
        running = StartCoroutine(RouletteCoroutine(result));
    }

    IEnumerator RouletteCoroutine(BuffPickup.BuffType result)
    {
        panel.SetActive(true);
        float t = 0f;
        int shuffleIndex = 0;
        // With the defaults of 1 s and 0.07 s, t steps 0, 0.07 … 0.98, giving 15 shuffle frames.
        while (t < shuffleDuration)
        {
            // The index is advanced before the first frame, so the shuffle starts on Decoy, not
            // Shield.
            shuffleIndex = (shuffleIndex + 1) % AllOutcomes.Length;
            ApplyOutcome(AllOutcomes[shuffleIndex]);
            yield return new WaitForSeconds(shuffleInterval);
            t += shuffleInterval;
        }
        ApplyOutcome(result);
        yield return new WaitForSeconds(resultHoldDuration);
        panel.SetActive(false);
        running = null;
    }

    void ApplyOutcome(BuffPickup.BuffType type)
    {
        Color color;
        string text;
        switch (type)
        {
            case BuffPickup.BuffType.Shield: color = shieldColor; text = shieldLabel; break;
            case BuffPickup.BuffType.Decoy: color = decoyColor; text = decoyLabel; break;
            case BuffPickup.BuffType.Speed: color = speedColor; text = speedLabel; break;
            case BuffPickup.BuffType.DoubleDamage: color = doubleDamageColor; text = doubleDamageLabel; break;
            // The default branch covers XRay and any other value.
            default: color = xrayColor; text = xrayLabel; break;
        }
        swatch.color = color;
        if (label != null) label.text = text;
    }
}
