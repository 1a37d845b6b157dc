using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ButtonClickSfx : MonoBehaviour
{
    /// <summary>
    /// The last instance to wake becomes Instance.
    /// </summary>
    public static ButtonClickSfx Instance { get; private set; }

    public AudioClip clickSfx;
    public AudioSource sfxSource;

    private readonly HashSet<Button> wiredButtons = new HashSet<Button>();

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        // Wire every button already in a loaded scene; UI built later is
        // wired through WireButtonsUnder.
        foreach (var b in Resources.FindObjectsOfTypeAll<Button>())
            if (b.gameObject.scene.IsValid()) WireButton(b);
    }

    /// <summary>Call after instantiating UI that needs the click sound.</summary>
    public void WireButtonsUnder(GameObject root)
    {
        if (root == null) return;
        foreach (var b in root.GetComponentsInChildren<Button>(true))
            WireButton(b);
    }

    private void WireButton(Button b)
    {
        // The set keeps one listener per button, so a button wired twice still plays once.
        if (b == null || !wiredButtons.Add(b)) return;
        b.onClick.AddListener(PlayClick);
    }

    private void PlayClick()
    {
        if (clickSfx != null && sfxSource != null)
            sfxSource.PlayOneShot(clickSfx);
    }
}
