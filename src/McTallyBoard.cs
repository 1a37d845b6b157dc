using TMPro;
using UnityEngine;

/// <summary>
/// Missile Command's round tally on screen: the cities saved and the award counting up, hidden
/// again after a hold. The scene creates it (a panel with a text) and the director shows it for
/// every round it tallies.
/// </summary>
public class McTallyBoard : MonoBehaviour
{
    [Header("Wiring")]
    public GameObject panel;
    public TMP_Text label;

    public float countUpSeconds = 1.5f;
    public float holdSeconds = 4f;

    int round, metros, award, multiplier;
    float startedAt = -1f;
    float hideAt = -1f;
    bool counting;

    public void Begin(int round, int metrosStanding, int award, int multiplier)
    {
        this.round = round;
        metros = metrosStanding;
        this.award = award;
        this.multiplier = multiplier;
        startedAt = Time.time;
        hideAt = Time.time + countUpSeconds + holdSeconds;
        Refresh(0f);
    }

    void Update()
    {
        if (hideAt < 0f) return;
        if (counting) Refresh(countUpSeconds <= 0f ? 1f : Mathf.Clamp01((Time.time - startedAt) / countUpSeconds));
        if (Time.time < hideAt) return;
        hideAt = -1f;
        if (panel != null) panel.SetActive(false);
    }

    void Refresh(float t)
    {
        int shown = Mathf.RoundToInt(award * t);
        string text = "ROUND " + round + " CLEAR\n" + metros + " CIT" + (metros == 1 ? "Y" : "IES") + " SAVED"
            + (multiplier > 1 ? "   ×" + multiplier : "") + "\n+" + shown;
        if (panel != null) panel.SetActive(true);
        if (label != null) label.text = text;
        counting = t < 1f;
    }
}
