using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Handles Escape key to show quit confirmation dialog.
/// </summary>
public class QuitHandler : MonoBehaviour
{
    private CursorLockMode previousLockState;
    private bool previousCursorVisible;
    private static QuitHandler instance;

    public GameObject confirmPanel;
    public TMP_Text confirmPromptText;
    public GameObject exitToDesktopButton;
    public GameObject enterGameButton;
    public GameObject confirmPanelSpectateButton;
    public static bool IsOpen { get; private set; }

    /// <summary>Cursor state to restore when the open menu closes.</summary>
    public static bool TryGetRestoreCursor(out CursorLockMode lockMode, out bool visible)
    {
        // Closed or never created: report a free, visible cursor and false, so callers fall back
        // to their own state.
        if (instance == null || !IsOpen) { lockMode = CursorLockMode.None; visible = true; return false; }
        lockMode = instance.previousLockState;
        visible = instance.previousCursorVisible;
        return true;
    }

    /// <summary>
    /// Replaces the cursor state that closing the menu will restore.
    /// Returns false if the menu isn't open.
    /// </summary>
    public static bool AdoptRestoreCursor(CursorLockMode lockMode, bool visible)
    {
        // Only an open menu has a pending restore; writing into a closed one would be lost or
        // restored at the wrong time.
        if (instance == null || !IsOpen) return false;
        instance.previousLockState = lockMode;
        instance.previousCursorVisible = visible;
        return true;
    }

    private void Start()
    {
        // Ensure confirm panel is hidden at start
        if (confirmPanel != null)
        {
            confirmPanel.SetActive(false);
        }
        if (skipMatchPanel != null)
        {
            skipMatchPanel.SetActive(false);
        }
    }

    private void Update()
    {
        // With a gamepad connected, keep the selection on a button of the open menu.
        FocusPadSelection();

        // Keep the vote panel in step with the server's vote state.
        SyncSkipVotePanelWithServer();
        // Recomputed every frame from the panel itself, so other scripts read the ballot state
        // without holding a reference here.
        IsSkipBallotOpen = skipMatchPanel != null && skipMatchPanel.activeSelf;

        if (IsSkipBallotOpen)
        {
            // Typing Y or N into chat must not cast a vote.
            if (!ChatUI.IsComposing)
            {
                if (Input.GetKeyDown(KeyCode.Y) || PadInput.YesDown)
                    CastSkipVote(true);
                else if (Input.GetKeyDown(KeyCode.N) || PadInput.NoDown)
                    CastSkipVote(false);
                else if (Input.GetKeyDown(KeyCode.Escape) || PadInput.StartDown)
                    HideSkipMatchPrompt();
            }

            // While the ballot is up, no other key below is handled: Escape only closes the
            // ballot, and V cannot start another vote.
            return;
        }

        // Don't toggle the panel in the same frame a spectator avenue (free-roam or
        // a Spectate-hotkey ride-along) or the chat box or the help overlay already
        // consumed Escape this frame, or the global menu toggle would wrongly fire.
        bool escHandledBySpectator = SpectatorCameraController.IsFollowing
                                  || SpectatorCameraController.EscapeConsumedFrame == Time.frameCount
                                  || RaceDirector.RideAlongClaimsEscape
                                  || RaceDirector.EscapeConsumedFrame == Time.frameCount;
        // Each overlay counts both while it is open and on the frame it consumed Escape, because
        // closing it clears the open flag in the same frame the key is still down.
        bool escHandledByChatOrHelp = ChatUI.IsComposing
                                   || ChatUI.EscapeConsumedFrame == Time.frameCount
                                   || HelpOverlay.IsOpen
                                   || HelpOverlay.EscapeConsumedFrame == Time.frameCount
                                   || DifficultyTuner.IsOpen
                                   || DifficultyTuner.EscapeConsumedFrame == Time.frameCount;

        // Either panel counts as open; the pad Back button may close a menu but never opens one.
        bool menuOpen = (confirmPanel != null && confirmPanel.activeSelf)
                     || (networkPausePanel != null && networkPausePanel.activeSelf);
        if ((Input.GetKeyDown(KeyCode.Escape) || PadInput.StartDown
             // Back also closes an open menu.
             || (menuOpen && PadInput.BackDown))
            && !escHandledBySpectator && !escHandledByChatOrHelp)
        {
            // Check which panel exists
            if ((confirmPanel != null) || (networkPausePanel != null))
            {
                // Escape toggles: with either panel showing it closes both, otherwise it opens
                // whichever one ShowConfirm picks.
                if ((confirmPanel != null && confirmPanel.activeSelf)
                    || (networkPausePanel != null && networkPausePanel.activeSelf))
                {
                    HideConfirm();
                }
                else
                {
                    ShowConfirm();
                }
            }
        }

        // Skip-match: V asks the server to start a vote on moving to the next match.
        if (!ChatUI.IsComposing
            && (Input.GetKeyDown(KeyCode.V) || PadInput.VoteDown)
            && !IsOpen)
        {
            // The vote key does nothing in a scene without a ballot panel, since the ballot could
            // never be shown.
            if (skipMatchPanel != null)
                RequestSkipVote();
        }
    }

    private void FocusPadSelection()
    {
        // Pad navigation needs a selected button inside the open menu.
        if (!PadInput.Present)
            return;

        EventSystem es = EventSystem.current;
        if (es == null)
            return;

        // The network pause panel wins if both happen to be active.
        GameObject panel =
            (networkPausePanel != null && networkPausePanel.activeSelf) ? networkPausePanel
            : (confirmPanel != null && confirmPanel.activeSelf) ? confirmPanel
            : null;
        if (panel == null)
            return;

        GameObject cur = es.currentSelectedGameObject;
        // Leave a valid selection alone so the pad can move between buttons; only reselect when
        // nothing in the open panel is selected.
        if (cur != null && cur.activeInHierarchy && cur.transform.IsChildOf(panel.transform))
            return;

        // Picks the first interactable, active button in hierarchy order; inactive children are
        // skipped by the false argument.
        foreach (Button b in panel.GetComponentsInChildren<Button>(false))
        {
            if (b.interactable && b.gameObject.activeInHierarchy)
            {
                es.SetSelectedGameObject(b.gameObject);
                return;
            }
        }
    }

    private void ShowSkipMatchPrompt()
    {
        FindBootstrap();
        // The ballot is not shown over the bootstrap menu canvas.
        if (bootstrapCanvas != null && bootstrapCanvas.activeSelf) return;

        // Captured before the cursor is freed so HideSkipMatchPrompt can put it back. With the
        // pause menu already open, its saved state is the one to put back.
        if (!IsOpen)
        {
            previousLockState = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
        }

        RefreshSkipVoteText();
        skipMatchPanel.SetActive(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // IsOpen is shared with the pause menu, so hiding either one clears it for both.
        IsOpen = true;
    }

    /// <summary>
    /// Ask the server to start a unanimity vote. The caller's name shows to everyone;
    /// the Y/N ballot appears here and on every other machine.
    /// </summary>
    private void RequestSkipVote()
    {
        FindBootstrap();
        // Outside a match there is no vote to start.
        if (bootstrapCanvas != null && bootstrapCanvas.activeSelf) return;

        PlayerController local = FindLocalPlayer();
        if (local == null) return;
        local.RequestStartSkipVoteServerRpc();
    }

    /// <summary>Cast (or change) this player's ballot. One vote each, switchable while the panel is open.</summary>
    private void CastSkipVote(bool yes)
    {
        PlayerController local = FindLocalPlayer();
        if (local == null) return;
        // Remembered locally only so the prompt can show the player's own choice; the tallies
        // still come from the server.
        castVoteThisRound = true;
        lastVoteWasYes = yes;
        local.RequestSkipVoteServerRpc(yes);
        RefreshSkipVoteText();
    }

    /// <summary>
    /// The panel follows the server's vote state rather than local input.
    /// </summary>
    private void SyncSkipVotePanelWithServer()
    {
        if (skipMatchPanel == null) return;

        // No GameManager counts as no active vote, which closes any open ballot.
        bool active = GameManager.Instance != null && GameManager.Instance.SkipVoteActive.Value;

        // Acts only on transitions, so the panel opens or closes once per server change rather
        // than every frame.
        if (active && !skipVoteWasActive)
        {
            // A fresh ballot — nobody has voted on it yet.
            castVoteThisRound = false;
            ShowSkipMatchPrompt();
        }
        else if (!active && skipVoteWasActive)
        {
            HideSkipMatchPrompt(); // vote passed, failed, or its caller left
        }

        skipVoteWasActive = active;

        // Counts arrive over the network, so the text is refreshed every frame while the ballot
        // shows.
        if (active && skipMatchPanel.activeSelf)
            RefreshSkipVoteText();
    }

    /// <summary>Show who called it and the tallies, read from the synced state.</summary>
    private void RefreshSkipVoteText()
    {
        if (skipMatchNextUpText == null || GameManager.Instance == null) return;

        string upNext = GameManager.Instance.NextMatchPreview.Value;
        string text = string.IsNullOrEmpty(upNext) ? "" : "Up Next: " + upNext + "\n";

        string caller = GameManager.Instance.SkipVoteCaller.Value;
        if (!string.IsNullOrEmpty(caller))
            text = "Called by " + caller + "\n" + text;

        int yes = GameManager.Instance.SkipVoteYes.Value;
        int no = GameManager.Instance.SkipVoteNo.Value;
        int expected = GameManager.Instance.SkipVoteExpected.Value;
        // Example: 2 yes and 1 no with 4 expected gives "YES 2 / NO 1   (3 of 4 voted)".
        int voted = yes + no;
        string tally = "YES " + yes + " / NO " + no + "   (" + voted + " of " + expected + " voted)";

        // Say what our own vote is, so switching is discoverable.
        string mine = castVoteThisRound
            ? "You voted " + (lastVoteWasYes ? "YES" : "NO") + " — Y / N to change"
            : "Y = yes    N = no";

        skipMatchNextUpText.text = text + tally + "\n" + mine;
    }

    private void HideSkipMatchPrompt()
    {
        if (skipMatchPanel != null)
            skipMatchPanel.SetActive(false);
        // Must run before IsOpen is cleared, since the end screen's restore path depends on this
        // menu's saved state.
        RestoreCursorOrHandToEndScreen();
        IsOpen = false;
    }

    // Sibling index the pause panel held before it was raised above the end screen.
    private int pauseHomeSiblingIndex = -1; // -1 = at its authored parent position

    /// <summary>
    /// Moves the pause panel above the end screen panel when the end screen is showing
    /// and both share a parent, so the pause buttons stay clickable.
    /// </summary>
    private void RaisePauseAboveEndScreen()
    {
        if (networkPausePanel == null || GameOverUI.Instance == null || GameOverUI.Instance.panel == null)
            return;
        if (!GameOverUI.Instance.IsShowing)
            return;
        Transform self = networkPausePanel.transform;
        Transform menu = GameOverUI.Instance.panel.transform;
        // Sibling order only decides drawing between children of the same parent, so other layouts
        // are left alone.
        if (self.parent != menu.parent)
            return;
        int menuIndex = menu.GetSiblingIndex();
        if (self.GetSiblingIndex() >= menuIndex)
            return; // already drawn on top
        // Saved before moving so RestorePauseLayer can return it. Taking the end screen's index
        // pushes that panel down one, leaving pause drawn and hit-tested above it.
        pauseHomeSiblingIndex = self.GetSiblingIndex();
        self.SetSiblingIndex(menuIndex);
    }

    /// <summary>
    /// Called when the end screen appears; keeps an open pause panel above it.
    /// </summary>
    public static void OnEndScreenShown()
    {
        // Does nothing unless the network pause panel is the menu currently showing.
        if (instance == null || !IsOpen || instance.networkPausePanel == null || !instance.networkPausePanel.activeSelf)
            return;
        instance.RaisePauseAboveEndScreen();
    }

    private void RestorePauseLayer()
    {
        if (pauseHomeSiblingIndex < 0 || networkPausePanel == null)
            return;
        // Assumes the parent's children have not been reordered in between; the slot is reused as
        // saved.
        networkPausePanel.transform.SetSiblingIndex(pauseHomeSiblingIndex);
        pauseHomeSiblingIndex = -1;
    }

    /// <summary>
    /// Restores the cursor captured when the menu opened, or hands that state to the
    /// end screen if it is showing and keeps the cursor free for it.
    /// </summary>
    private void RestoreCursorOrHandToEndScreen()
    {
        // The end screen still needs a free cursor, so it takes over the saved state and restores
        // it when it closes.
        if (GameOverUI.Instance != null && GameOverUI.Instance.IsShowing)
        {
            GameOverUI.Instance.AdoptRestoreCursor(previousLockState, previousCursorVisible);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            Cursor.lockState = previousLockState;
            Cursor.visible = previousCursorVisible;
        }
    }

    // Closes the skip prompt and asks the server to end the current match.
    private void ConfirmSkipMatch()
    {
        PlayerController local = FindLocalPlayer();
        // Looked up before hiding so the request still goes out after the prompt closes.
        HideSkipMatchPrompt();
        if (local != null)
            local.RequestForceEndMatchServerRpc();
    }

    private void FindBootstrap()
    {
        // Searched once per lifetime, including inactive objects, because the canvas is switched
        // off while the menu is open. A null result is cached too.
        if (foundBootstrapCanvas) return;
        bootstrapScript = FindObjectOfType<NetworkBootstrap>(true);
        bootstrapCanvas = bootstrapScript != null ? bootstrapScript.gameObject : null;
        foundBootstrapCanvas = true;
    }

    private GameObject bootstrapCanvas;
    private NetworkBootstrap bootstrapScript;
    private bool foundBootstrapCanvas;
    /// <summary>
    /// True only when ShowConfirm turned the bootstrap canvas off, so HideConfirm reactivates only
    /// what it hid.
    /// </summary>
    private bool hidBootstrapCanvas;
    [Header("Network Match Pause Dialog")] public GameObject networkPausePanel;
    public Button networkPauseEnterGameButton;
    public Button networkPauseSpectateButton;

    [Header("Skip To Next Match (testing aid)")]
    public GameObject skipMatchPanel;
    public TMP_Text skipMatchNextUpText;
    private bool castVoteThisRound;
    private bool lastVoteWasYes;
    /// <summary>
    /// Whether a unanimity ballot is open — the ballot keys (Y/N and pad Y/N) act only then.
    /// </summary>
    public static bool IsSkipBallotOpen { get; private set; }
    private bool skipVoteWasActive;
    private bool pauseButtonsArranged;
    /// <summary>
    /// Keyed by panel because each pause panel gets its own built controls; a destroyed entry reads
    /// as null and is rebuilt.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<GameObject, GameObject> leaveButtons =
        new System.Collections.Generic.Dictionary<GameObject, GameObject>();

    // --- Volume control ---
    // Sliders across the bottom of every pause menu, persisted to PlayerPrefs. The sound
    // slider drives AudioListener.volume, the global volume for every sound.
    // Dedicated servers never play audio; the control isn't built there at all.
    private const string VolumePrefKey = "MasterVolume";
    private const float DefaultVolume = 1f;

    private readonly System.Collections.Generic.Dictionary<GameObject, Slider> volumeSliders =
        new System.Collections.Generic.Dictionary<GameObject, Slider>();
    private readonly System.Collections.Generic.Dictionary<GameObject, Toggle> muteToggles =
        new System.Collections.Generic.Dictionary<GameObject, Toggle>();
    private readonly System.Collections.Generic.Dictionary<GameObject, Toggle> namesToggles =
        new System.Collections.Generic.Dictionary<GameObject, Toggle>();
    private readonly System.Collections.Generic.Dictionary<GameObject, Slider> musicSliders =
        new System.Collections.Generic.Dictionary<GameObject, Slider>();
    private TMP_Text volumeValueLabel;
    /// <summary>Control reminder under the pause window.</summary>
    private TMP_Text pauseHintText;
    /// <summary>Set once the pause frame has been made tall enough for its hint row.</summary>
    private bool pauseFrameGrownForHint;
    private const float PauseHintExtraFrameHeight = 40f;

    // --- Music volume + its own mute toggle ---
    // Music gets a separate volume and a separate mute so the soundtrack can be turned
    // down or off while the game's own sounds keep playing. Static so it can be read
    // whether or not the pause panel has ever been built.
    private const string MutePrefKey = "MusicMuted";
    private const string MusicVolumePrefKey = "MusicVolume";
    /// <summary>Whether the soundtrack is muted. Persisted. Separate from <see cref="MusicVolume"/>.</summary>
    public static bool MusicMuted { get; private set; }
    /// <summary>Soundtrack volume, 0..1. Persisted.</summary>
    public static float MusicVolume { get; private set; } = 1f;

    private void Awake()
    {
        instance = this;
        // The dedicated server skips restoring audio settings; instance is still set first so the
        // static queries work there.
        if (NetworkBootstrap.IsDedicatedServer) return;

        // Restore the saved audio settings.
        AudioListener.volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumePrefKey, DefaultVolume));
        MusicMuted = PlayerPrefs.GetInt(MutePrefKey, 0) != 0;
        MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumePrefKey, 1f));
    }

    /// <summary>
    /// Shows a one-line hint under the network pause window, building it on first use.
    /// An empty message hides it.
    /// </summary>
    private void ShowPauseHint(string message)
    {
        if (networkPausePanel == null)
            return;

        if (pauseHintText == null)
        {
            GameObject go = new GameObject("PauseHint", typeof(RectTransform));
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(networkPausePanel.transform, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Pivot at the top, 124 units below centre, so the hint hangs under the window body.
            rt.anchoredPosition = new Vector2(0f, -124f);
            rt.sizeDelta = new Vector2(610f, 24f);
            pauseHintText = go.AddComponent<TextMeshProUGUI>();
            pauseHintText.fontSize = 16f;
            pauseHintText.alignment = TextAlignmentOptions.Center;
            pauseHintText.color = new Color(0.78f, 0.8f, 0.86f);
            pauseHintText.raycastTarget = false;
        }

        // Null is treated as empty, which hides the hint row.
        pauseHintText.text = message ?? "";
        bool visible = !string.IsNullOrEmpty(pauseHintText.text);
        if (pauseHintText.gameObject.activeSelf != visible)
            pauseHintText.gameObject.SetActive(visible);
        if (visible)
            GrowPauseFrameForHint();
    }

    /// <summary>Makes the pause window frame taller once, to fit the hint row.</summary>
    private void GrowPauseFrameForHint()
    {
        if (pauseFrameGrownForHint || networkPausePanel == null)
            return;
        // Set before the lookups so a missing frame is not searched for again on every show.
        pauseFrameGrownForHint = true;

        Transform border = networkPausePanel.transform.Find("WindowBorder");
        RectTransform borderRt = border != null ? border.GetComponent<RectTransform>() : null;
        if (borderRt == null)
            return;
        Vector2 borderSize = borderRt.sizeDelta;
        // Grows once only; sizes are never reduced, so the frame stays taller once any hint has
        // been shown.
        borderSize.y += PauseHintExtraFrameHeight;
        borderRt.sizeDelta = borderSize;

        Transform bg = border.Find("WindowBg");
        RectTransform bgRt = bg != null ? bg.GetComponent<RectTransform>() : null;
        if (bgRt != null)
        {
            Vector2 bgSize = bgRt.sizeDelta;
            bgSize.y += PauseHintExtraFrameHeight;
            bgRt.sizeDelta = bgSize;
        }
    }

    private void ShowConfirm()
    {
        // Capture the cursor to restore on close. If the end screen holds a saved
        // cursor state, take that one instead of the current cursor.
        if (GameOverUI.Instance == null || !GameOverUI.Instance.TryGetRestoreCursor(out previousLockState, out previousCursorVisible))
        {
            previousLockState = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
        }

        FindBootstrap();
        // Opening from the bootstrap menu hides that canvas; this flag also marks the quit prompt
        // as being shown outside a match.
        hidBootstrapCanvas = bootstrapCanvas != null && bootstrapCanvas.activeSelf;
        if (hidBootstrapCanvas)
        {
            bootstrapCanvas.SetActive(false);
        }

        // At the top menu level the prompt quits the application; deeper in, the same button backs
        // out of a submenu.
        bool showingQuitBackButton = hidBootstrapCanvas && bootstrapScript != null && bootstrapScript.IsAtTopLevelMenu();

        // Inside a real network match the network pause panel replaces the quit prompt entirely.
        if (!hidBootstrapCanvas && networkPausePanel != null && NetworkBootstrap.IsRealNetworkMatch)
        {
            ShowNetworkPause();
            return;
        }

        if (confirmPromptText != null)
            confirmPromptText.text = showingQuitBackButton ? "QUIT TO DESKTOP?" : "QUIT MATCH?";
        if (exitToDesktopButton != null)
            exitToDesktopButton.SetActive(!showingQuitBackButton);
        if (enterGameButton != null || confirmPanelSpectateButton != null)
        {
            // Outside a match there is no player, so both join and spectate buttons are hidden.
            PlayerController local = !hidBootstrapCanvas ? FindLocalPlayer() : null;
            if (enterGameButton != null)
                enterGameButton.SetActive(local != null && local.IsSpectating.Value);
            if (confirmPanelSpectateButton != null)
                confirmPanelSpectateButton.SetActive(local != null && !local.IsSpectating.Value);
        }

        // With no quit prompt in the scene there is nothing to show: the menu canvas comes back.
        if (confirmPanel == null)
        {
            HideConfirm();
            return;
        }

        confirmPanel.SetActive(true);
        // Controls are added after activation, so the first open builds them and later opens only
        // refresh their values.
        EnsureVolumeSlider(confirmPanel);
        EnsureMuteCheckbox(confirmPanel);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        IsOpen = true;
    }

    /// <summary>The locally owned player, if any.</summary>
    private static PlayerController FindLocalPlayer()
    {
        PlayerController[] all = FindObjectsOfType<PlayerController>();
        foreach (PlayerController candidate in all)
        {
            // The first owned PlayerController wins; every call scans the whole scene.
            if (candidate.IsOwner) return candidate;
        }
        return null;
    }

    private void ShowNetworkPause()
    {
        PlayerController local = FindLocalPlayer();
        bool spectating = local != null && local.IsSpectating.Value;
        if (networkPauseEnterGameButton != null)
            networkPauseEnterGameButton.interactable = spectating;
        if (networkPauseSpectateButton != null)
        {
            networkPauseSpectateButton.interactable = !spectating;
            // SetActive is called only when the state actually changes.
            if (networkPauseSpectateButton.gameObject.activeSelf == spectating)
                networkPauseSpectateButton.gameObject.SetActive(!spectating);
        }
        ShowPauseHint(spectating
            ? "You are spectating — click ENTER GAME to play, or ESC to keep watching"
            : "");
        networkPausePanel.SetActive(true);
        // Runs after activation so the end screen check uses the shown panel.
        RaisePauseAboveEndScreen();
        EnsureLeaveGameButton(networkPausePanel);
        // Must follow EnsureLeaveGameButton: arranging needs the leave button to exist and returns
        // early without it.
        ArrangePauseButtons();
        EnsureVolumeSlider(networkPausePanel);
        EnsureMuteCheckbox(networkPausePanel);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        IsOpen = true;
    }

    /// <summary>
    /// Once: puts LEAVE GAME in the spectate button's slot, moves SPECTATE to the bottom
    /// row, and gives LEAVE GAME the spectate button's look and label size.
    /// </summary>
    private void ArrangePauseButtons()
    {
        if (pauseButtonsArranged || networkPauseSpectateButton == null)
            return;
        GameObject leave;
        if (!leaveButtons.TryGetValue(networkPausePanel, out leave) || leave == null)
            return;
        // Marked done only once both buttons exist, so a failed try is retried on the next open.
        pauseButtonsArranged = true;

        RectTransform spectateRt = (RectTransform)networkPauseSpectateButton.transform;
        RectTransform leaveRt = (RectTransform)leave.transform;
        Vector2 anchorMin = spectateRt.anchorMin;
        Vector2 anchorMax = spectateRt.anchorMax;
        Vector2 pivot = spectateRt.pivot;
        Vector2 anchored = spectateRt.anchoredPosition;
        Vector2 size = spectateRt.sizeDelta;
        // The spectate button's layout is copied before it moves, since the leave button takes
        // exactly that slot.
        int sibling = spectateRt.GetSiblingIndex();

        leaveRt.SetParent(spectateRt.parent, false);
        leaveRt.anchorMin = anchorMin;
        leaveRt.anchorMax = anchorMax;
        leaveRt.pivot = pivot;
        leaveRt.anchoredPosition = anchored;
        leaveRt.sizeDelta = size;
        leaveRt.SetSiblingIndex(sibling);
        spectateRt.SetParent(networkPausePanel.transform, false);
        spectateRt.anchorMin = new Vector2(0.5f, 0f);
        spectateRt.anchorMax = new Vector2(0.5f, 0f);
        spectateRt.pivot = new Vector2(0.5f, 0f);
        // 136 up is the leave button's built position, so the two buttons swap places.
        spectateRt.anchoredPosition = new Vector2(0f, 136f);
        spectateRt.sizeDelta = new Vector2(240f, 44f);
        spectateRt.SetAsLastSibling();

        TMP_Text leaveLabel = leave.GetComponentInChildren<TMP_Text>(true);
        TMP_Text specLabel = networkPauseSpectateButton.GetComponentInChildren<TMP_Text>(true);
        if (leaveLabel != null && specLabel != null)
        {
            // The leave label takes spectate's original size before spectate is set to 22, the
            // leave label's built size.
            float fontSize = specLabel.fontSize;
            leaveLabel.fontSize = fontSize;
            specLabel.fontSize = 22f;
        }

        Image specImg = networkPauseSpectateButton.GetComponent<Image>();
        Image leaveImg = leave.GetComponent<Image>();
        if (specImg != null && leaveImg != null)
        {
            leaveImg.sprite = specImg.sprite;
            leaveImg.type = specImg.type;
            leaveImg.color = specImg.color;
        }
    }

    public void SpectateFromPause()
    {
        PlayerController local = FindLocalPlayer();
        // The player is found first, then the menu closes and restores the cursor before the
        // server call.
        HideConfirm();
        if (local != null)
            local.RequestSpectateServerRpc();
    }

    public void EnterGame()
    {
        PlayerController local = FindLocalPlayer();
        HideConfirm();
        if (local != null)
            local.ShowTeamSelectFromPrompt();
    }

    /// <summary>
    /// Builds a LEAVE GAME button once per network pause panel, so the prefab needs no
    /// manual wiring.
    /// </summary>
    private void EnsureLeaveGameButton(GameObject panel)
    {
        if (panel == null) return;
        GameObject built;
        if (leaveButtons.TryGetValue(panel, out built) && built != null)
            return;

        GameObject go = new GameObject("LeaveGameButton", typeof(RectTransform));
        RectTransform rt = go.transform as RectTransform;
        rt.SetParent(panel.transform, false);
        rt.anchorMin = new Vector2(0.5f, 0f);
        rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        // 136 up from the bottom edge, above the volume row at 60 and the checkbox row at 18.
        rt.anchoredPosition = new Vector2(0f, 136f);
        rt.sizeDelta = new Vector2(240f, 44f);

        Image img = go.AddComponent<Image>();
        img.color = new Color(0.22f, 0.22f, 0.25f, 0.95f);
        Button btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        btn.onClick.AddListener(OnLeaveGameClicked);

        GameObject labelGo = new GameObject("Label", typeof(RectTransform));
        RectTransform labelRt = labelGo.transform as RectTransform;
        labelRt.SetParent(rt, false);
        labelRt.anchorMin = Vector2.zero;
        labelRt.anchorMax = Vector2.one;
        labelRt.offsetMin = Vector2.zero;
        labelRt.offsetMax = Vector2.zero;
        TextMeshProUGUI label = labelGo.AddComponent<TextMeshProUGUI>();
        label.text = "LEAVE GAME";
        label.fontSize = 22f;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(0.92f, 0.92f, 0.95f);
        label.raycastTarget = false;

        leaveButtons[panel] = go;
    }

    private void OnLeaveGameClicked()
    {
        HideConfirm();
        FindBootstrap();
        // Goes through the bootstrap so the network session is shut down on the way to the menu;
        // without one, nothing further happens.
        if (bootstrapScript != null) bootstrapScript.QuitMatchToMenu();
    }

    /// <summary>
    /// Sound and music sliders across the bottom of a pause menu. Built once per panel;
    /// on later opens the existing sliders are just refreshed.
    /// </summary>
    private void EnsureVolumeSlider(GameObject panel)
    {
        if (panel == null || NetworkBootstrap.IsDedicatedServer)
        {
            return;
        }
        Slider existing;
        if (volumeSliders.TryGetValue(panel, out existing) && existing != null)
        {
            // Written without notify so a refresh does not trigger a save or the sync loop.
            existing.SetValueWithoutNotify(AudioListener.volume);
            SetColumnLabel(existing.transform.parent, VolumeLabelFor(AudioListener.volume));
            Slider existingMusic;
            if (musicSliders.TryGetValue(panel, out existingMusic) && existingMusic != null)
            {
                existingMusic.SetValueWithoutNotify(MusicVolume);
                SetColumnLabel(existingMusic.transform.parent, MusicLabelFor(MusicVolume));
            }
            return;
        }

        GameObject row = new GameObject("VolumeRow", typeof(RectTransform));
        RectTransform rt = row.transform as RectTransform;
        rt.SetParent(panel.transform, false);
        rt.anchorMin = new Vector2(0.5f, 0f);
        rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, 60f);
        rt.sizeDelta = new Vector2(420f, 46f);

        // Two 190-wide columns centred at -105 and +105 fill the 420-wide row with a 20-unit gap
        // between them.
        volumeSliders[panel] = BuildSliderColumn(rt, "VolumeColumn", -105f, 190f,
            AudioListener.volume, OnVolumeChanged, VolumeLabelFor(AudioListener.volume));
        musicSliders[panel] = BuildSliderColumn(rt, "MusicColumn", 105f, 190f,
            MusicVolume, OnMusicVolumeChanged, MusicLabelFor(MusicVolume));
    }

    private static Slider BuildSliderColumn(RectTransform rowRt, string name, float centerX,
        float width, float initial, UnityEngine.Events.UnityAction<float> onChanged, string labelText)
    {
        GameObject colGo = new GameObject(name, typeof(RectTransform));
        RectTransform colRt = colGo.transform as RectTransform;
        colRt.SetParent(rowRt, false);
        colRt.anchorMin = new Vector2(0.5f, 0f);
        colRt.anchorMax = new Vector2(0.5f, 0f);
        colRt.pivot = new Vector2(0.5f, 0f);
        colRt.anchoredPosition = new Vector2(centerX, 0f);
        colRt.sizeDelta = new Vector2(width, 46f);

        GameObject labelGo = new GameObject("VolumeLabel", typeof(RectTransform));
        RectTransform labelRt = labelGo.transform as RectTransform;
        labelRt.SetParent(colRt, false);
        labelRt.anchorMin = new Vector2(0f, 1f);
        labelRt.anchorMax = new Vector2(1f, 1f);
        labelRt.pivot = new Vector2(0.5f, 1f);
        labelRt.anchoredPosition = Vector2.zero;
        labelRt.sizeDelta = new Vector2(0f, 22f);
        TextMeshProUGUI label = labelGo.AddComponent<TextMeshProUGUI>();
        label.fontSize = 18f;
        label.alignment = TextAlignmentOptions.Center;
        label.color = new Color(0.85f, 0.88f, 0.94f);
        label.raycastTarget = false;
        label.text = labelText;

        GameObject go = new GameObject("VolumeSlider", typeof(RectTransform));
        RectTransform sliderRt = go.transform as RectTransform;
        sliderRt.SetParent(colRt, false);
        sliderRt.anchorMin = new Vector2(0f, 0f);
        sliderRt.anchorMax = new Vector2(1f, 0f);
        sliderRt.pivot = new Vector2(0.5f, 0f);
        sliderRt.anchoredPosition = Vector2.zero;
        sliderRt.sizeDelta = new Vector2(0f, 16f);

        GameObject bgGo = new GameObject("Background", typeof(RectTransform));
        RectTransform bgRt = bgGo.transform as RectTransform;
        bgRt.SetParent(sliderRt, false);
        Stretch(bgRt);
        bgGo.AddComponent<Image>().color = new Color(0.15f, 0.15f, 0.17f, 0.9f);

        GameObject fillAreaGo = new GameObject("Fill Area", typeof(RectTransform));
        RectTransform fillAreaRt = fillAreaGo.transform as RectTransform;
        fillAreaRt.SetParent(sliderRt, false);
        Stretch(fillAreaRt);

        GameObject fillGo = new GameObject("Fill", typeof(RectTransform));
        RectTransform fillRt = fillGo.transform as RectTransform;
        fillRt.SetParent(fillAreaRt, false);
        Stretch(fillRt);
        fillGo.AddComponent<Image>().color = new Color(0.85f, 0.42f, 0.12f);

        GameObject slideAreaGo = new GameObject("Handle Slide Area", typeof(RectTransform));
        RectTransform slideAreaRt = slideAreaGo.transform as RectTransform;
        slideAreaRt.SetParent(sliderRt, false);
        Stretch(slideAreaRt);

        GameObject handleGo = new GameObject("Handle", typeof(RectTransform));
        RectTransform handleRt = handleGo.transform as RectTransform;
        handleRt.SetParent(slideAreaRt, false);
        handleRt.sizeDelta = new Vector2(14f, 0f);
        Image handleImg = handleGo.AddComponent<Image>();
        handleImg.color = new Color(0.95f, 0.95f, 0.95f);

        Slider slider = go.AddComponent<Slider>();
        slider.fillRect = fillRt;
        slider.handleRect = handleRt;
        slider.targetGraphic = handleImg;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = 0f;
        slider.maxValue = 1f;
        // Set before the listener is attached, so building the slider never fires a change.
        slider.SetValueWithoutNotify(Mathf.Clamp01(initial));
        slider.onValueChanged.AddListener(onChanged);
        return slider;
    }

    private static void SetColumnLabel(Transform column, string text)
    {
        if (column == null)
        {
            return;
        }
        Transform labelTf = column.Find("VolumeLabel");
        TMP_Text label = labelTf != null ? labelTf.GetComponent<TMP_Text>() : null;
        if (label != null)
        {
            label.text = text;
        }
    }

    private void OnMusicVolumeChanged(float value)
    {
        value = Mathf.Clamp01(value);
        MusicVolume = value;
        PlayerPrefs.SetFloat(MusicVolumePrefKey, value);
        // Saved on every drag step so the value survives a crash or a forced quit.
        PlayerPrefs.Save();

        foreach (System.Collections.Generic.KeyValuePair<GameObject, Slider> kv in musicSliders)
        {
            if (kv.Value == null)
            {
                continue;
            }
            // Skips sliders already at the value, including the one being dragged.
            if (!Mathf.Approximately(kv.Value.value, value))
            {
                kv.Value.SetValueWithoutNotify(value);
            }
            SetColumnLabel(kv.Value.transform.parent, MusicLabelFor(value));
        }
    }

    private static string MusicLabelFor(float value)
    {
        // Example: 0.456 gives "MUSIC  46%".
        return "MUSIC  " + Mathf.RoundToInt(value * 100f) + "%";
    }

    private static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
    }

    private void OnVolumeChanged(float value)
    {
        value = Mathf.Clamp01(value);
        AudioListener.volume = value;
        PlayerPrefs.SetFloat(VolumePrefKey, value);
        PlayerPrefs.Save();
        // Each pause panel has its own slider; keep them all showing the same number.
        foreach (System.Collections.Generic.KeyValuePair<GameObject, Slider> kv in volumeSliders)
        {
            if (kv.Value != null && !Mathf.Approximately(kv.Value.value, value))
            {
                kv.Value.SetValueWithoutNotify(value);
            }
        }
        // Labels run in a second pass, after every slider holds the new value.
        foreach (System.Collections.Generic.KeyValuePair<GameObject, Slider> kv in volumeSliders)
        {
            if (kv.Value != null)
            {
                SetColumnLabel(kv.Value.transform.parent, VolumeLabelFor(value));
            }
        }
    }

    private void UpdateVolumeLabel(Transform row, float value)
    {
        if (row == null)
        {
            return;
        }
        Transform columnTf = row.Find("VolumeColumn");
        if (columnTf != null)
        {
            SetColumnLabel(columnTf, VolumeLabelFor(value));
        }
    }

    /// <summary>
    /// Checkboxes for muting the soundtrack and showing player names, built once per
    /// pause panel below the volume sliders.
    /// </summary>
    private void EnsureMuteCheckbox(GameObject panel)
    {
        // The dedicated server builds no checkboxes; toggles are keyed per panel like the sliders.
        if (panel == null || NetworkBootstrap.IsDedicatedServer) return;
        Toggle existing;
        if (muteToggles.TryGetValue(panel, out existing) && existing != null)
        {
            existing.SetIsOnWithoutNotify(MusicMuted);
            Toggle existingNames;
            if (namesToggles.TryGetValue(panel, out existingNames) && existingNames != null)
                existingNames.SetIsOnWithoutNotify(PlayerNameplates.Enabled);
            return;
        }

        GameObject row = new GameObject("MuteRow", typeof(RectTransform));
        RectTransform rowRt = row.transform as RectTransform;
        rowRt.SetParent(panel.transform, false);
        rowRt.anchorMin = new Vector2(0.5f, 0f);
        rowRt.anchorMax = new Vector2(0.5f, 0f);
        rowRt.pivot = new Vector2(0.5f, 0f);
        rowRt.anchoredPosition = new Vector2(0f, 18f);
        rowRt.sizeDelta = new Vector2(400f, 26f);

        // Two checkboxes side by side:
        //   [ ] MUTE MUSIC             [ ] SHOW PLAYER NAMES
        // The Names column is wider to give its longer label room without wrapping.
        Toggle muteToggle = BuildCheckbox(rowRt, "Mute", "MUTE MUSIC", -182f, 120f);
        // Initial state is set before the listener so building the toggle saves nothing.
        muteToggle.SetIsOnWithoutNotify(MusicMuted);
        muteToggle.onValueChanged.AddListener(OnMuteChanged);
        muteToggles[panel] = muteToggle;

        Toggle namesToggle = BuildCheckbox(rowRt, "Names", "SHOW PLAYER NAMES", -18f, 190f);
        namesToggle.SetIsOnWithoutNotify(PlayerNameplates.Enabled);
        namesToggle.onValueChanged.AddListener(OnNamesChanged);
        namesToggles[panel] = namesToggle;
    }

    /// <summary>
    /// A small square checkbox plus its label, both children of <paramref name="rowRt"/>
    /// and both rooted in it (shared by the mute and player-names controls).
    /// </summary>
    private static Toggle BuildCheckbox(RectTransform rowRt, string id, string text,
        float leftX, float labelWidth)
    {
        GameObject togGo = new GameObject(id + "Toggle", typeof(RectTransform));
        RectTransform togRt = togGo.transform as RectTransform;
        togRt.SetParent(rowRt, false);
        togRt.anchorMin = new Vector2(0.5f, 0.5f);
        togRt.anchorMax = new Vector2(0.5f, 0.5f);
        togRt.pivot = new Vector2(0f, 0.5f);
        togRt.anchoredPosition = new Vector2(leftX, 0f);
        // Width is a 28-unit box column plus the label, so clicking the label also flips the
        // toggle.
        togRt.sizeDelta = new Vector2(28f + labelWidth, 26f);
        // A fully transparent image gives the whole toggle area something to receive clicks.
        togGo.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

        GameObject boxGo = new GameObject(id + "Box", typeof(RectTransform));
        RectTransform boxRt = boxGo.transform as RectTransform;
        boxRt.SetParent(togRt, false);
        boxRt.anchorMin = new Vector2(0f, 0.5f);
        boxRt.anchorMax = new Vector2(0f, 0.5f);
        boxRt.pivot = new Vector2(0.5f, 0.5f);
        boxRt.anchoredPosition = new Vector2(10f, 0f);
        boxRt.sizeDelta = new Vector2(20f, 20f);
        Image boxImg = boxGo.AddComponent<Image>();
        boxImg.color = new Color(0.15f, 0.15f, 0.17f, 0.95f);

        GameObject checkGo = new GameObject(id + "Check", typeof(RectTransform));
        RectTransform checkRt = checkGo.transform as RectTransform;
        checkRt.SetParent(boxRt, false);
        checkRt.anchorMin = Vector2.zero;
        checkRt.anchorMax = Vector2.one;
        checkRt.offsetMin = new Vector2(4f, 4f);
        checkRt.offsetMax = new Vector2(-4f, -4f);
        Image checkImg = checkGo.AddComponent<Image>();
        checkImg.color = new Color(0.85f, 0.42f, 0.12f);

        GameObject labelGo = new GameObject(id + "Label", typeof(RectTransform));
        RectTransform labelRt = labelGo.transform as RectTransform;
        labelRt.SetParent(togRt, false);
        labelRt.anchorMin = new Vector2(0f, 0.5f);
        labelRt.anchorMax = new Vector2(0f, 0.5f);
        labelRt.pivot = new Vector2(0f, 0.5f);
        labelRt.anchoredPosition = new Vector2(28f, 0f);
        labelRt.sizeDelta = new Vector2(labelWidth, 22f);
        TextMeshProUGUI label = labelGo.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = 16f;
        label.alignment = TextAlignmentOptions.Left;
        label.color = new Color(0.85f, 0.88f, 0.94f);
        label.raycastTarget = false;

        Toggle toggle = togGo.AddComponent<Toggle>();
        toggle.targetGraphic = boxImg;
        toggle.graphic = checkImg;
        return toggle;
    }

    private void OnNamesChanged(bool on)
    {
        // Persisting, if any, is left to PlayerNameplates; unlike music mute, nothing is written
        // here.
        PlayerNameplates.SetEnabled(on);
        // Each pause panel has its own toggle; keep them all showing the same value.
        foreach (System.Collections.Generic.KeyValuePair<GameObject, Toggle> kv in namesToggles)
        {
            if (kv.Value != null && kv.Value.isOn != on)
                kv.Value.SetIsOnWithoutNotify(on);
        }
    }

    private void OnMuteChanged(bool muted)
    {
        MusicMuted = muted;
        PlayerPrefs.SetInt(MutePrefKey, muted ? 1 : 0);
        PlayerPrefs.Save();
        // Each pause panel has its own toggle; keep them all showing the same value.
        foreach (System.Collections.Generic.KeyValuePair<GameObject, Toggle> kv in muteToggles)
        {
            // The toggle that raised the event already matches, so only the other panels' copies
            // are updated.
            if (kv.Value != null && kv.Value.isOn != muted)
                kv.Value.SetIsOnWithoutNotify(muted);
        }
    }

    private static string VolumeLabelFor(float value)
    {
        // Example: 0.8 gives "SOUND  80%".
        return "SOUND  " + Mathf.RoundToInt(value * 100f) + "%";
    }

    private void HideConfirm()
    {
        if (confirmPanel != null) confirmPanel.SetActive(false);
        if (networkPausePanel != null) networkPausePanel.SetActive(false);
        // Restores the layer order after the panel is hidden so the end screen sits on top again.
        RestorePauseLayer();
        RestoreCursorOrHandToEndScreen();
        IsOpen = false;

        // Only a canvas this menu hid is shown again; one that was already inactive stays that
        // way.
        if (hidBootstrapCanvas && bootstrapCanvas != null)
        {
            bootstrapCanvas.SetActive(true);
        }
        hidBootstrapCanvas = false;
    }

    public void ConfirmQuit()
    {
        // Unlike HideConfirm, this does not hand the cursor to the end screen or restore the pause
        // layer.
        confirmPanel.SetActive(false);

        Cursor.lockState = previousLockState;
        Cursor.visible = previousCursorVisible;
        IsOpen = false;

        if (hidBootstrapCanvas)
        {
            // Shown again before backing out so the menu can act on its submenu. If there is no
            // submenu to leave, or no bootstrap script, the application quits.
            bootstrapCanvas.SetActive(true);
            hidBootstrapCanvas = false;

            if (bootstrapScript == null || !bootstrapScript.BackOutOfSubmenu())
            {
                ExitApplication();
            }
        }
        else
        {
            // In a match, QUIT MATCH leaves through the bootstrap so the network
            // session is shut down and the game returns to the menu.
            FindBootstrap();
            if (bootstrapScript != null)
            {
                bootstrapScript.QuitMatchToMenu();
            }
            else
            {
                ExitApplication();
            }
        }
    }

    private static void ExitApplication()
    {
        Application.Quit();
    }

    public void CancelQuit()
    {
        HideConfirm();
    }

    public void ExitToDesktop()
    {
        ExitApplication();
    }
}
