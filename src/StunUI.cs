/*
 * Shows a panel for a set number of seconds: ShowStun stores the end time and shows the panel, and
 * Update writes the seconds left with one decimal each frame until that time passes, then hides
 * it.
 */
using TMPro;
using UnityEngine;

/// <summary>The "STUNNED" banner with its countdown, shown while a player is knocked out.</summary>
public class StunUI : MonoBehaviour
{
    public static StunUI Instance { get; private set; }

    public GameObject panel;
    public TMP_Text text;

    /// <summary>
    /// Negative means no stun is running, and Update then does nothing.
    /// </summary>
    private float until = -1f;

    private void Awake()
    {
        Instance = this;
        if (panel != null) panel.SetActive(false);
    }

    public void ShowStun(float duration)
    {
        until = Time.time + duration;
        if (panel != null) panel.SetActive(true);
    }

    private void Update()
    {
        if (until < 0f) return;
        float left = until - Time.time;
        if (left <= 0f)
        {
            until = -1f;
            if (panel != null) panel.SetActive(false);
            return;
        }
        if (text != null) text.text = $"STUNNED {left:0.0}";
    }
}
