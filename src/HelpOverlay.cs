using TMPro;
using UnityEngine;

/// <summary>
/// The list of every key, over the game. H or the pad's Y toggles it; Esc closes it.
/// </summary>
public class HelpOverlay : MonoBehaviour
{
    public static bool IsOpen { get; private set; }
    /// <summary>The frame on which Esc closed the overlay, so no other Esc handler acts on it.</summary>
    public static int EscapeConsumedFrame { get; private set; } = -1;

    public GameObject panel;
    public TMP_Text text;
    public KeyCode toggleKey = KeyCode.H;

    private const string Keys =
        "WASD move  ·  Space jump  ·  mouse look  ·  Z third person\n" +
        "Left mouse fire a missile, then steer it with the mouse  ·  left mouse in flight: interceptor\n" +
        "Right mouse or WASD abort the missile  ·  gauntlet: hold right mouse to boost\n" +
        "Missile Command: left mouse battery, hold right mouse laser\n" +
        "Enter chat  ·  Tab scoreboard  ·  V skip vote (Y / N)  ·  M mode banner\n" +
        "K unstuck  ·  B unstuck the bots  ·  F follow (spectating)  ·  Esc menu  ·  H this help";

    private void Awake()
    {
        if (text != null && string.IsNullOrEmpty(text.text)) text.text = Keys;
        Show(false);
    }

    private void Update()
    {
        if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            EscapeConsumedFrame = Time.frameCount;
            Show(false);
            return;
        }
        // Keys typed into the chat line or the menu (the name, the join address) are text.
        if (ChatUI.IsComposing || QuitHandler.IsOpen
            || (NetworkBootstrap.Instance != null && NetworkBootstrap.Instance.gameObject.activeInHierarchy)) return;
        if (Input.GetKeyDown(toggleKey) || PadInput.HelpDown) Show(!IsOpen);
    }

    private void Show(bool on)
    {
        IsOpen = on;
        if (panel != null) panel.SetActive(on);
    }

    private void OnDestroy()
    {
        IsOpen = false;
    }
}
