using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Score display. Reads team scores off the GameManager SyncVars.
public class ScoreHUD : MonoBehaviour {
    public TMP_Text team1ScoreText;
    public TMP_Text myTeamText;
    public TMP_Text team2ScoreText;

    // Per-match countdown ("3:00") in the top centre of the HUD, built at runtime and anchored
    // above the score row. Shown only while the match clock is running; warning colour once
    // matchClockWarnSeconds or fewer remain.
    [Header("Match Clock (built at runtime — no scene/prefab wiring needed)")]
    public int matchClockWarnSeconds = 60;
    private TMP_Text matchClockText;

    // Runtime-built Missile Command artillery crosshair — four tick marks plus a centre dot,
    // shown while the local racer is alive in MISSILE COMMAND. Built once.
    public float mcCrosshairArm = 16f;             // px, length of each tick
    public float mcCrosshairGap = 7f;              // px, from centre to each tick inner end
    public float mcCrosshairThickness = 2.5f;      // px
    public Color mcCrosshairColor = new Color(1.00f, 0.95f, 0.40f, 0.95f); // gold
    private GameObject mcCrosshair;
    // Round prefab crosshair (Canvas child named "Crosshair"), found once and disabled while
    // MC mode owns the crosshair role so the two don't draw on top of each other.
    private GameObject prefabCrosshair;
    private bool prefabCrosshairSearched;

    // Runtime-built held-Tab leaderboard overlay (built once, shown only while Tab is held).
    [Header("Held-Tab Gauntlet Leaderboard (built at runtime — no scene/prefab wiring needed)")]
    public float gauntletLeaderboardRefreshInterval = 0.3f;
    private GameObject gauntletLeaderboardPanel;
    private RectTransform gauntletLeaderboardContainer;
    private TMP_Text gauntletLeaderboardTitleText;
    // Mode label under the title ("CIRCUIT RACE", "CAPTURE THE FLAG", …).
    private TMP_Text gauntletLeaderboardModeText;
    private TMP_Text gauntletLeaderboardRecordText;
    private const float GauntletLeaderboardRowHeight = 26f;
    private readonly System.Collections.Generic.List<RectTransform> gauntletLeaderboardRowInstances = new System.Collections.Generic.List<RectTransform>();
    private float nextGauntletLeaderboardRefreshTime;

    private static readonly Color GauntletYourTurnColor = new Color(1f, 0.85f, 0.2f);
    private static readonly Color GauntletIdleColor = Color.white;
    private static readonly Color GauntletTimeoutWarnColor = new Color(1f, 0.3f, 0.25f);
    private static readonly Color MatchClockWarnColor = new Color(1f, 0.3f, 0.25f);

    private static Color TeamColor(int team) {
        return team == 1 ? new Color(1f, 0.3f, 0.3f) : new Color(0.35f, 0.55f, 1f);
    }

    private static string TeamName(int team) {
        return team == 1 ? "Red Team" : "Blue Team";
    }

    // Max name length for the leader readout before it's tail-truncated with an ellipsis.
    public const int MaxLeaderNameChars = 12;

    private const float NameRowLift = 52f; // px — see LateUpdate
    private const float NameRowGap = 16f;  // px

    // Formats "Leader: <name> (<score>)". `name` truncates at MaxLeaderNameChars with an
    // ellipsis; "(<score>)" never gets cut.
    public static string FormatLeader(string name, int score) {
        string truncName = name ?? "";
        // Eleven characters plus the one-character ellipsis gives exactly MaxLeaderNameChars (12);
        // a null name turns into an empty string.
        if (truncName.Length > MaxLeaderNameChars) truncName = truncName.Substring(0, 11) + "…"; // "…" is a 1-char ellipsis glyph; total ≤ MaxLeaderNameChars.
        return string.Format("Leader: {0} ({1})", truncName, score);
    }
    private PlayerController myPlayer;

    private static float GauntletElapsedSeconds(PlayerController racer) {
        return racer.GauntletLiveElapsedSeconds();
    }

    // Keeps the centred local-player row (myTeamText) clear of the two score texts: while its
    // rendered text would come within NameRowGap of either shown score text horizontally, it
    // is lifted by NameRowLift. The overlap test and the lift both start from the captured
    // resting y, so the row cannot see-saw between lifted and unlifted.
    private void LateUpdate() {
        if (myTeamText == null) return;
        RectTransform mtRect = myTeamText.rectTransform;
        // The base y is captured on the first LateUpdate only; every later frame adds the lift to
        // this same value, never to the current position, so a lift is never stacked on itself.
        if (float.IsNaN(myTeamTextBaseY)) myTeamTextBaseY = mtRect.anchoredPosition.y;
        bool lift = false;
        RectTransform hud = (myTeamText.canvas != null)
            ? myTeamText.canvas.transform as RectTransform
            : null;
        if (hud != null && myTeamText.gameObject.activeInHierarchy
            && !string.IsNullOrEmpty(myTeamText.text)) {
            float canvasW = hud.rect.width;
            // preferredWidth can exceed the box, so it is capped at the box width; the caller
            // measures the rendered text, not the whole rect.
            float halfW = Mathf.Min(myTeamText.preferredWidth,
                mtRect.rect.width) * 0.5f;
            // The row is taken as centred on the canvas, so its rendered span is canvasW/2 ±
            // halfW; e.g. canvasW 1920 and halfW 150 give 810..1110.
            float teamLeft = canvasW * 0.5f - halfW;
            float teamRight = canvasW * 0.5f + halfW;
            // Lift when the centred row's left edge comes within NameRowGap of team1's rendered
            // right edge, or its right edge within NameRowGap of team2's rendered left edge; a
            // hidden or empty score text never causes a lift.
            lift = (Showing(team1ScoreText) && teamLeft < RenderedRight(team1ScoreText, canvasW) + NameRowGap) || (Showing(team2ScoreText) && teamRight > RenderedLeft(team2ScoreText, canvasW) - NameRowGap);
        }
        // Recomputed from the base each frame, so the row drops back as soon as the overlap
        // clears.
        float y = myTeamTextBaseY + (lift ? NameRowLift : 0f);
        // The position is only written when it differs, which avoids dirtying the layout every
        // frame.
        if (!Mathf.Approximately(mtRect.anchoredPosition.y, y))
            mtRect.anchoredPosition = new Vector2(mtRect.anchoredPosition.x, y);
    }
    private static bool Showing(TMP_Text t) {
        return t != null && t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text);
    }

    // Left edge of a text box in canvas space, measured from the canvas's left side.
    private static float BoxLeft(RectTransform rt, float canvasWidth) {
        // Assumes anchorMin.x equals anchorMax.x, so the anchor is a point on the canvas; e.g.
        // anchor 0, x 20, width 300, pivot 0.5 gives -130.
        return rt.anchorMin.x * canvasWidth + rt.anchoredPosition.x - rt.rect.width * rt.pivot.x;
    }

    // Right edge of the rendered text (not the box), honouring its horizontal alignment.
    private static float RenderedRight(TMP_Text t, float canvasWidth) {
        RectTransform rt = t.rectTransform;
        float left = BoxLeft(rt, canvasWidth);
        float boxW = rt.rect.width;
        float textW = Mathf.Min(t.preferredWidth, boxW);
        switch (t.horizontalAlignment) {
            // A centred text starts (boxW - textW)/2 in and ends (boxW + textW)/2 in; e.g. box
            // 300, text 100 gives left+100..left+200.
            case HorizontalAlignmentOptions.Center: return left + (boxW + textW) * 0.5f;
            case HorizontalAlignmentOptions.Right: return left + boxW;
            // Left and other alignments are measured as if the text starts at the box's left edge.
            default: return left + textW;
        }
    }

    // Left edge of the rendered text (not the box), honouring its horizontal alignment.
    private static float RenderedLeft(TMP_Text t, float canvasWidth) {
        RectTransform rt = t.rectTransform;
        float left = BoxLeft(rt, canvasWidth);
        float boxW = rt.rect.width;
        float textW = Mathf.Min(t.preferredWidth, boxW);
        switch (t.horizontalAlignment) {
            case HorizontalAlignmentOptions.Center: return left + (boxW - textW) * 0.5f;
            case HorizontalAlignmentOptions.Right: return left + boxW - textW;
            default: return left;
        }
    }

    /// <summary>
    /// -1 means "not captured"; the Refresh branches scale the font only when a positive default
    /// was read in Start, so a missing text never gets a zero font size.
    /// </summary>
    private float myTeamTextDefaultFontSize = -1f;
    private float team1ScoreTextDefaultFontSize = -1f;
    // Captured once: the resting y of the local-player row — see LateUpdate.
    private float myTeamTextBaseY = float.NaN;

    private void Start() {
        // Defaults are read once, before Refresh starts rescaling; every mode then sets its size
        // as a multiple of this value, so switching modes never compounds the scaling.
        if (myTeamText != null) myTeamTextDefaultFontSize = myTeamText.fontSize;
        if (team1ScoreText != null) team1ScoreTextDefaultFontSize = team1ScoreText.fontSize;
        myPlayer = GetComponentInParent<PlayerController>();
        if (myPlayer != null) {
            // Refreshes on a team or name change so the centre row and team colour follow the
            // synced values.
            myPlayer.Team.OnChange += (_, _, _) => Refresh();
            myPlayer.PlayerName.OnChange += (_, _, _) => Refresh();
        }
        // Without a GameManager no score callbacks are wired, and Update and Refresh return early
        // every frame.
        if (GameManager.Instance == null) {
            Debug.LogWarning("[ScoreHUD] No GameManager found in scene.");
            return;
        }
        GameManager.Instance.Mode.OnChange += (_, _, _) => Refresh();
        GameManager.Instance.Team1Score.OnChange += (_, _, _) => Refresh();
        GameManager.Instance.Team2Score.OnChange += (_, _, _) => Refresh();
        GameManager.Instance.FlagsChallengeDeaths.OnChange += (_, _, _) => Refresh();
        // One initial Refresh so the labels show current values before any SyncVar changes.
        Refresh();
    }

    private void Update() {
        if (GameManager.Instance == null) return;
        // Close the held-Tab board when spectating or once Tab is no longer held; hide the clock while spectating.
        if (gauntletLeaderboardPanel != null && gauntletLeaderboardPanel.activeSelf && (IsSpectating || (!Input.GetKey(KeyCode.Tab) && !PadInput.ScoreHeld))) {
            gauntletLeaderboardPanel.SetActive(false);
        }
        if (IsSpectating) {
            // The clock is hidden while spectating; the return below also skips clock, crosshair
            // and tick refresh for spectators.
            if (matchClockText != null && matchClockText.gameObject.activeSelf) matchClockText.gameObject.SetActive(false);
            return;
        }
        RefreshMatchClock();
        RefreshMissileCommandCrosshair();
        bool gauntletTickRefresh = GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet;
        bool juggernautTickRefresh = GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut;
        bool gauntletBattleTickRefresh = GameManager.Instance.Mode.Value == GameManager.GameMode.GauntletBattle;
        bool missileCommandTickRefresh = GameManager.Instance.Mode.Value == GameManager.GameMode.MissileCommand;
        bool circuitRaceTickRefresh = GameManager.Instance.Mode.Value == GameManager.GameMode.CircuitRace;
        // These modes show values that change every frame (live timers, ammo, phase countdowns)
        // rather than only on SyncVar changes, so they are refreshed each frame.
        if (gauntletTickRefresh || juggernautTickRefresh || gauntletBattleTickRefresh
            || missileCommandTickRefresh || circuitRaceTickRefresh) Refresh();
        HandleGauntletLeaderboard();
    }

    // "3:00" / "0:45" from a whole-seconds remainder; empty for a negative value.
    public static string FormatMatchClock(int secondsRemaining) {
        // A negative remainder means the clock is off; RefreshMatchClock hides the label instead
        // of drawing it.
        if (secondsRemaining < 0) return "";
        // Integer division and remainder split whole seconds into minutes and seconds; e.g. 45
        // gives "0:45" and 180 gives "3:00"; minutes are not capped, so 3600 gives "60:00".
        int m = secondsRemaining / 60, s = secondsRemaining % 60;
        return string.Format("{0}:{1:00}", m, s);
    }

    // Match clock — host-authoritative remainder, shown only while MatchSecondsRemaining >= 0.
    // Built lazily and parented to the score canvas, same runtime-build pattern as the hold-Tab board.
    private void RefreshMatchClock() {
        if (GameManager.Instance == null) return;
        int secs = GameManager.Instance.MatchSecondsRemaining.Value;
        // The clock is hidden whenever the remainder is negative, without building the label, so a
        // match that never runs the clock never creates it.
        if (secs < 0) {
            if (matchClockText != null) matchClockText.gameObject.SetActive(false);
            return;
        }
        BuildMatchClockIfNeeded();
        if (matchClockText == null) return;
        matchClockText.gameObject.SetActive(true);
        matchClockText.text = FormatMatchClock(secs);
        // The boundary is inclusive: with matchClockWarnSeconds 60 the label turns to the warning
        // colour at "1:00".
        matchClockText.color = secs <= matchClockWarnSeconds ? MatchClockWarnColor : Color.white;
    }

    // Missile Command artillery crosshair. While the local owner is alive in an active MC round
    // the prefab crosshair is hidden and the runtime McCrosshair is shown; otherwise the runtime
    // crosshair is hidden and the prefab crosshair restored. Spectators get no crosshair change.
    private void RefreshMissileCommandCrosshair() {
        MissileCommandDirector dir = MissileCommandDirector.Instance;
        // Only the owning client's HUD takes over the crosshair; the "alive" check here is limited
        // to not spectating.
        bool aliveInMc = dir != null && dir.IsActiveMode && !IsSpectating
            && myPlayer != null && myPlayer.IsOwner;
        // The runtime crosshair is hidden before the spectator return, so a player who starts
        // spectating mid-round loses it.
        if (mcCrosshair != null && !aliveInMc && mcCrosshair.activeSelf) mcCrosshair.SetActive(false);
        // While spectating the prefab crosshair's active flag is left as it is.
        if (IsSpectating) return;
        if (!aliveInMc) {
            // Outside MC: make sure the prefab crosshair is shown again (only the active flag is touched).
            if (prefabCrosshair != null && !prefabCrosshair.activeSelf) prefabCrosshair.SetActive(true);
            return;
        }
        // The canvas search runs only on the first frame spent in MC mode, not on every frame.
        FindPrefabCrosshair();
        // MC owns the crosshair role while it's on. Hide the prefab so we don't draw two
        // overlapping crosshairs.
        if (prefabCrosshair != null && prefabCrosshair.activeSelf) prefabCrosshair.SetActive(false);
        if (mcCrosshair == null) BuildMissileCommandCrosshair();
        if (mcCrosshair != null && !mcCrosshair.activeSelf) mcCrosshair.SetActive(true);
    }
    private void FindPrefabCrosshair() {
        if (prefabCrosshairSearched) return;
        // The flag is set before searching, so a canvas with no "Crosshair" child is searched only
        // once and later calls return at once.
        prefabCrosshairSearched = true;
        if (team1ScoreText == null) return;
        Canvas canvas = team1ScoreText.canvas;
        if (canvas == null) return;
        // Inactive children are included, so the prefab crosshair is found even if it is hidden at
        // search time. Only the first child named "Crosshair" is used.
        foreach (var t in canvas.GetComponentsInChildren<Transform>(true)) {
            if (t.name == "Crosshair") { prefabCrosshair = t.gameObject; return; }
        }
    }

    // Build the four-tick "artillery" crosshair once — parented to the score canvas, centered
    // (anchor + pivot 0.5/0.5, anchoredPosition 0/0). Each tick is a black shadow Image (slightly
    // larger, behind) and a gold Image (on top). Ticks: top, bottom, left, right, with a small
    // dot at dead-center (drawn last so it reads on top).
    private void BuildMissileCommandCrosshair() {
        if (team1ScoreText == null) return;
        Canvas canvas = team1ScoreText.canvas;
        if (canvas == null) return;
        mcCrosshair = new GameObject("McCrosshair", typeof(RectTransform));
        RectTransform rt = (RectTransform)mcCrosshair.transform;
        rt.SetParent(canvas.transform, false);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        // A zero-size root keeps only its position; each tick sets its own size around it.
        rt.sizeDelta = Vector2.zero;

        // Tick centre sits gap + arm/2 from the core, so the inner end is exactly mcCrosshairGap
        // out; with defaults 7 + 8 = 15 px, spanning 7..23 px.
        float longHalf = mcCrosshairGap + mcCrosshairArm * 0.5f;
        // Vertical ticks (top + bottom): mcCrosshairArm tall, mcCrosshairThickness wide.
        MakeTick(rt, new Vector2(0f, longHalf), new Vector2(mcCrosshairThickness, mcCrosshairArm));
        MakeTick(rt, new Vector2(0f, -longHalf), new Vector2(mcCrosshairThickness, mcCrosshairArm));
        // Horizontal ticks (left + right): mcCrosshairArm wide, mcCrosshairThickness tall.
        MakeTick(rt, new Vector2(-longHalf, 0f), new Vector2(mcCrosshairArm, mcCrosshairThickness));
        MakeTick(rt, new Vector2(longHalf, 0f), new Vector2(mcCrosshairArm, mcCrosshairThickness));
        // Center dot — small isolated quad at the crosshair core, drawn last so it reads on top.
        MakeTick(rt, Vector2.zero, new Vector2(mcCrosshairThickness, mcCrosshairThickness));
    }
    private void MakeTick(RectTransform parent, Vector2 pos, Vector2 size) {
        // Black shadow first (behind), gold tick second (in front). `pos` may be non-zero
        // for the four ticks (offset from center) or exactly Vector2.zero for the center dot.
        for (int layer = 0; layer < 2; layer++) {
            var go = new GameObject(layer == 0 ? "TickShadow" : "Tick", typeof(RectTransform));
            RectTransform childRt = (RectTransform)go.transform;
            childRt.SetParent(parent, false);
            childRt.anchorMin = new Vector2(0.5f, 0.5f);
            childRt.anchorMax = new Vector2(0.5f, 0.5f);
            childRt.pivot = new Vector2(0.5f, 0.5f);
            childRt.anchoredPosition = pos;
            // The shadow is 2 px wider and taller, leaving a 1 px dark rim on each side of the
            // gold quad.
            childRt.sizeDelta = layer == 0 ? size + new Vector2(2f, 2f) : size;
            Image img = go.AddComponent<Image>();
            img.color = layer == 0 ? new Color(0f, 0f, 0f, 0.55f) : mcCrosshairColor;
            // Not a raycast target, so the crosshair never blocks clicks on UI beneath it.
            img.raycastTarget = false;
        }
    }

    private void BuildMatchClockIfNeeded() {
        if (matchClockText != null) return;
        if (team1ScoreText == null) return;
        Canvas canvas = team1ScoreText.canvas;
        if (canvas == null) return;
        // One label anchored top-center so it sits in the free strip above the score row.
        GameObject rootGO = new GameObject("MatchClockText", typeof(RectTransform));
        RectTransform rt = (RectTransform)rootGO.transform;
        rt.SetParent(canvas.transform, false);
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        // Sits 4 px below the top edge; the leaderboard panel starts at -40, so the two don't
        // overlap.
        rt.anchoredPosition = new Vector2(0f, -4f);
        rt.sizeDelta = new Vector2(220f, 34f);
        matchClockText = rootGO.AddComponent<TextMeshProUGUI>();
        matchClockText.fontSize = 30f;
        matchClockText.fontStyle = FontStyles.Bold;
        matchClockText.alignment = TextAlignmentOptions.Center;
        matchClockText.color = Color.white;
        matchClockText.raycastTarget = false;
    }

    /// Hold-Tab leaderboard.
    /// Pressing Tab (or the pad score button) outside chat shows the panel; releasing hides it.
    /// Refreshes every gauntletLeaderboardRefreshInterval while held.
    private void HandleGauntletLeaderboard() {
        // The key-down check comes first and ignores presses while chat is composing, so typing a
        // Tab in chat never opens the board.
        if (!ChatUI.IsComposing && (Input.GetKeyDown(KeyCode.Tab) || PadInput.ScoreDown)) {
            BuildGauntletLeaderboardPanelIfNeeded();
            if (gauntletLeaderboardPanel != null) gauntletLeaderboardPanel.SetActive(true);
            RefreshGauntletLeaderboard();
            // Restarts the refresh timer from the open frame, so the next rebuild waits a full
            // interval.
            nextGauntletLeaderboardRefreshTime = Time.time + gauntletLeaderboardRefreshInterval;
        } else if (Input.GetKeyUp(KeyCode.Tab) || PadInput.ScoreUp) {
            if (gauntletLeaderboardPanel != null) gauntletLeaderboardPanel.SetActive(false);
        } else if ((Input.GetKey(KeyCode.Tab) || PadInput.ScoreHeld) && Time.time >= nextGauntletLeaderboardRefreshTime) {
            RefreshGauntletLeaderboard();
            nextGauntletLeaderboardRefreshTime = Time.time + gauntletLeaderboardRefreshInterval;
        }
        // While the panel is up, keep announcements below its bottom edge. Runs every frame
        // so it follows the panel as it resizes.
        if (gauntletLeaderboardPanel != null && gauntletLeaderboardPanel.activeInHierarchy) {
            // Corner 0 of GetWorldCorners is bottom-left; an 8 px margin under it is handed to the
            // announcement UI.
            Vector3[] corners = new Vector3[4];
            ((RectTransform)gauntletLeaderboardPanel.transform).GetWorldCorners(corners);
            AnnouncementUI.Instance?.KeepBelowScreenY(corners[0].y - 8f);
        }
    }

    /// Build the Tab leaderboard panel once at runtime.
    /// Parented to team1ScoreText.canvas, anchored top-center.
    private void BuildGauntletLeaderboardPanelIfNeeded() {
        if (gauntletLeaderboardPanel != null) return;
        if (team1ScoreText == null) return;
        Canvas canvas = team1ScoreText.canvas;
        if (canvas == null) return;
        gauntletLeaderboardPanel = new GameObject("GauntletLeaderboardPanel", typeof(RectTransform));
        RectTransform panelRt = (RectTransform)gauntletLeaderboardPanel.transform;
        panelRt.SetParent(canvas.transform, false);
        panelRt.anchorMin = new Vector2(0.5f, 1f);
        panelRt.anchorMax = new Vector2(0.5f, 1f);
        panelRt.pivot = new Vector2(0.5f, 1f);
        panelRt.anchoredPosition = new Vector2(0f, -40f);
        panelRt.sizeDelta = new Vector2(420f, 60f);
        Image bg = gauntletLeaderboardPanel.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.75f);
        GameObject titleGo = new GameObject("Title", typeof(RectTransform));
        RectTransform titleRt = (RectTransform)titleGo.transform;
        titleRt.SetParent(panelRt, false);
        titleRt.anchorMin = new Vector2(0f, 1f);
        titleRt.anchorMax = new Vector2(1f, 1f);
        titleRt.pivot = new Vector2(0.5f, 1f);
        titleRt.anchoredPosition = new Vector2(0f, -6f);
        // A -20 width delta on a stretched anchor insets 10 px on each side.
        titleRt.sizeDelta = new Vector2(-20f, 28f);
        gauntletLeaderboardTitleText = titleGo.AddComponent<TextMeshProUGUI>();
        gauntletLeaderboardTitleText.fontSize = 20f;
        gauntletLeaderboardTitleText.fontStyle = FontStyles.Bold;
        gauntletLeaderboardTitleText.alignment = TextAlignmentOptions.Center;
        gauntletLeaderboardTitleText.color = Color.white;
        // Mode label under the title.
        GameObject modeGo = new GameObject("Mode", typeof(RectTransform));
        RectTransform modeRt = (RectTransform)modeGo.transform;
        modeRt.SetParent(panelRt, false);
        modeRt.anchorMin = new Vector2(0f, 1f);
        modeRt.anchorMax = new Vector2(1f, 1f);
        modeRt.pivot = new Vector2(0.5f, 1f);
        modeRt.anchoredPosition = new Vector2(0f, -32f);
        modeRt.sizeDelta = new Vector2(-20f, 18f);
        gauntletLeaderboardModeText = modeGo.AddComponent<TextMeshProUGUI>();
        gauntletLeaderboardModeText.fontSize = 13f;
        gauntletLeaderboardModeText.alignment = TextAlignmentOptions.Center;
        gauntletLeaderboardModeText.color = new Color(0.8f, 0.85f, 0.95f);
        gauntletLeaderboardModeText.raycastTarget = false;
        GameObject containerGo = new GameObject("Rows", typeof(RectTransform));
        gauntletLeaderboardContainer = (RectTransform)containerGo.transform;
        gauntletLeaderboardContainer.SetParent(panelRt, false);
        gauntletLeaderboardContainer.anchorMin = new Vector2(0f, 1f);
        gauntletLeaderboardContainer.anchorMax = new Vector2(1f, 1f);
        gauntletLeaderboardContainer.pivot = new Vector2(0.5f, 1f);
        gauntletLeaderboardContainer.anchoredPosition = new Vector2(0f, -54f);
        // Zero height: rows are laid out below its top edge by index, and the panel height is
        // sized to fit them in RefreshGauntletLeaderboard.
        gauntletLeaderboardContainer.sizeDelta = new Vector2(-20f, 0f);
        GameObject recordGo = new GameObject("Record", typeof(RectTransform));
        RectTransform recordRt = (RectTransform)recordGo.transform;
        recordRt.SetParent(panelRt, false);
        recordRt.anchorMin = new Vector2(0f, 0f);
        recordRt.anchorMax = new Vector2(1f, 0f);
        recordRt.pivot = new Vector2(0.5f, 0f);
        recordRt.anchoredPosition = new Vector2(0f, 4f);
        recordRt.sizeDelta = new Vector2(-20f, 20f);
        gauntletLeaderboardRecordText = recordGo.AddComponent<TextMeshProUGUI>();
        gauntletLeaderboardRecordText.fontSize = 15f;
        gauntletLeaderboardRecordText.alignment = TextAlignmentOptions.Center;
        gauntletLeaderboardRecordText.color = new Color(1f, 0.86f, 0.45f);
        gauntletLeaderboardRecordText.raycastTarget = false;
        gauntletLeaderboardRecordText.text = "";
        // Built hidden; the caller activates it right after building.
        gauntletLeaderboardPanel.SetActive(false);
    }

    // Record line at the bottom of the panel (GameManager.CurrentRecordLine). Hidden when
    // empty; reports the extra panel height it needs through panelExtraHeight.
    private void RefreshLeaderboardRecordFooter(TMP_Text label, ref float panelExtraHeight) {
        // Reset first, so an absent label or empty line never leaves stale extra height.
        panelExtraHeight = 0f;
        if (label == null) {
            return;
        }
        string line = GameManager.Instance != null ? GameManager.Instance.CurrentRecordLine.Value : "";
        // A null record line is shown as empty and the footer is hidden.
        label.text = line ?? "";
        bool show = !string.IsNullOrEmpty(label.text);
        // SetActive is only called when visibility changes.
        if (label.gameObject.activeSelf != show) {
            label.gameObject.SetActive(show);
        }
        if (show) {
            panelExtraHeight = 22f;
        }
    }

    /// Rebuild the panel rows: best-time ranking in the Gauntlet, the general scoreboard otherwise.
    private void RefreshGauntletLeaderboard() {
        if (gauntletLeaderboardContainer == null || GameManager.Instance == null) return;
        // All rows are destroyed and rebuilt on every refresh; the list is the only record of
        // them, so it is cleared afterwards.
        foreach (var row in gauntletLeaderboardRowInstances) {
            if (row != null) Destroy(row.gameObject);
        }
        gauntletLeaderboardRowInstances.Clear();
        GameManager.GameMode mode = GameManager.Instance.Mode.Value;
        // PracticeGauntlet alone uses best-time ranking; every other mode goes through the general
        // scoreboard rows.
        bool gauntletMode = mode == GameManager.GameMode.PracticeGauntlet;
        if (gauntletLeaderboardModeText != null) {
            gauntletLeaderboardModeText.text = NetworkBootstrap.HostModeDisplayName(mode);
        }
        if (gauntletLeaderboardTitleText != null) {
            gauntletLeaderboardTitleText.text =
                  mode == GameManager.GameMode.GauntletBattle ? "RINGS CLAIMED"
                : mode == GameManager.GameMode.Juggernaut ? "ROCKET QUEEN STANDINGS"
                : gauntletMode ? "GAUNTLET STANDINGS"
                : "SCOREBOARD";
        }
        int count;
        if (!gauntletMode) {
            var rows = GameManager.Instance.BuildScoreboardRows();
            for (int i = 0; i < rows.Count; i++) {
                var row = rows[i];
                AddGauntletLeaderboardRow(i, GameOverUI.ScoreboardNameText(row),
                    GameOverUI.ScoreboardValueText(mode, row),
                    GameOverUI.ScoreboardNameColor(mode, row.Team));
            }
            count = rows.Count;
        } else {
            var rows = GameManager.Instance.BuildGauntletRankingRows();
            for (int i = 0; i < rows.Count; i++) {
                var row = rows[i];
                // The local row is matched by player name, so another player with the same name is
                // also highlighted.
                Color rowColor = myPlayer != null && row.PlayerName == myPlayer.PlayerName.Value
                    ? new Color(1f, 0.85f, 0.2f)
                    : Color.white;
                // A negative best time means no finished run and is shown as "DNF".
                string timeText = row.BestTime >= 0f
                    ? string.Format("{0:0.00}s", row.BestTime)
                    : "DNF";
                AddGauntletLeaderboardRow(i, GameOverUI.NameWithHumanTag(row.PlayerName, row.IsBot), timeText, rowColor);
            }
            count = rows.Count;
        }
        float recordExtraH = 0f;
        RefreshLeaderboardRecordFooter(gauntletLeaderboardRecordText, ref recordExtraH);
        gauntletLeaderboardPanel.GetComponent<RectTransform>().sizeDelta = new Vector2(420f,
            54f + count * GauntletLeaderboardRowHeight + 12f + recordExtraH);
    }

    private void AddGauntletLeaderboardRow(int index, string playerName, string valueText, Color color) {
        GameObject rowGo = new GameObject("Row_" + index, typeof(RectTransform));
        RectTransform rowRt = (RectTransform)rowGo.transform;
        rowRt.SetParent(gauntletLeaderboardContainer, false);
        rowRt.anchorMin = new Vector2(0f, 1f);
        rowRt.anchorMax = new Vector2(1f, 1f);
        rowRt.pivot = new Vector2(0.5f, 1f);
        // Rows stack downward from the container top, 26 px apart; row 0 sits at 0, row 3 at -78.
        rowRt.anchoredPosition = new Vector2(0f, -index * GauntletLeaderboardRowHeight);
        rowRt.sizeDelta = new Vector2(0f, GauntletLeaderboardRowHeight);
        GameObject nameGo = new GameObject("NameText", typeof(RectTransform));
        RectTransform nameRt = (RectTransform)nameGo.transform;
        nameRt.SetParent(rowRt, false);
        nameRt.anchorMin = Vector2.zero;
        nameRt.anchorMax = Vector2.one;
        nameRt.offsetMin = Vector2.zero;
        nameRt.offsetMax = Vector2.zero;
        TextMeshProUGUI nameText = nameGo.AddComponent<TextMeshProUGUI>();
        nameText.text = playerName;
        nameText.color = color;
        nameText.fontSize = 16f;
        nameText.alignment = TextAlignmentOptions.Left;
        GameObject valueGo = new GameObject("ValueText", typeof(RectTransform));
        RectTransform valueRt = (RectTransform)valueGo.transform;
        valueRt.SetParent(rowRt, false);
        // Name and value share the full row rect; left and right alignment keep them apart.
        valueRt.anchorMin = Vector2.zero;
        valueRt.anchorMax = Vector2.one;
        valueRt.offsetMin = Vector2.zero;
        valueRt.offsetMax = Vector2.zero;
        TextMeshProUGUI valueTextObj = valueGo.AddComponent<TextMeshProUGUI>();
        valueTextObj.text = valueText;
        valueTextObj.color = color;
        valueTextObj.fontSize = 16f;
        valueTextObj.alignment = TextAlignmentOptions.Right;
        gauntletLeaderboardRowInstances.Add(rowRt);
    }

    private bool IsSpectating { get { return myPlayer != null && myPlayer.IsSpectating.Value; } }

    private void Refresh() {
        if (GameManager.Instance == null) return;
        // While spectating, the score texts are left untouched.
        if (IsSpectating) return;
        bool flagsMode = GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeFlags;
        bool gauntletMode = GameManager.Instance.Mode.Value == GameManager.GameMode.PracticeGauntlet;
        bool juggernautMode = GameManager.Instance.Mode.Value == GameManager.GameMode.Juggernaut;
        bool gauntletBattleMode = GameManager.Instance.Mode.Value == GameManager.GameMode.GauntletBattle;
        // The second score text is hidden only in PracticeFlags; every other branch writes it.
        if (team2ScoreText != null) team2ScoreText.gameObject.SetActive(!flagsMode);
        // Circuit Race: all three score rows are cleared.
        MissileCommandDirector mc = MissileCommandDirector.Instance;
        bool missileCommandMode = mc != null && mc.IsActiveMode;
        // Circuit Race clears all three rows and returns before any mode branch; empty text also
        // turns off the name-row lift.
        if (GameManager.Instance.Mode.Value == GameManager.GameMode.CircuitRace) {
            if (team1ScoreText != null) team1ScoreText.text = "";
            if (myTeamText != null) myTeamText.text = "";
            if (team2ScoreText != null) team2ScoreText.text = "";
            return;
        }
        // MC mode is tested before the GameMode flags, so an active director overrides the
        // Juggernaut, Gauntlet and other branches.
        if (missileCommandMode) {
            // Missile Command mode labels:
            //  - team1 label = round number (+ scoring multiplier when > 1) + phase status
            //  - myTeamText  = battery ammo, points and intercepts (amber when ammo is low)
            //  - team2 label = cities standing / total + blocks left
            MissileCommandDirector.Phase phaseMc = mc.PhaseNow;
            if (team1ScoreText != null) {
                if (team1ScoreTextDefaultFontSize > 0f)
                    team1ScoreText.fontSize = team1ScoreTextDefaultFontSize * 0.8f;
                // The countdown rounds up and is floored at 0, so 0.2 s left shows "1s", never a
                // negative value.
                int secs = Mathf.Max(0, Mathf.CeilToInt(mc.PhaseSecondsRemaining.Value));
                int mult = mc.ScoreMultiplier;
                string roundPart = mult > 1
                    ? string.Format("Round {0} \u00d7{1}", mc.RoundNumber.Value, mult)
                    : string.Format("Round {0}", mc.RoundNumber.Value);
                string line;
                switch (phaseMc) {
                    case MissileCommandDirector.Phase.Briefing:
                        line = string.Format("{0} — {1} INBOUND in {2}s",
                            roundPart, mc.VolleySizeThisRound.Value, secs);
                        break;
                    case MissileCommandDirector.Phase.Incoming:
                        line = string.Format("{0} — {1} INCOMING",
                            roundPart, mc.IncomingInFlight.Value);
                        // While a ground notice is active it replaces the in-flight count for this
                        // phase.
                        if (mc.GroundNoticeActive) {
                            line = roundPart + " — " + mc.GroundNotice;
                        }
                        break;
                    case MissileCommandDirector.Phase.RoundTally:
                        line = roundPart + " — SURVIVED"; break;
                    case MissileCommandDirector.Phase.Finished:
                        line = "THE END"; break;
                    default:
                        line = roundPart; break;
                }
                team1ScoreText.text = line;
            }
            if (myTeamText != null && myPlayer != null) {
                if (myTeamTextDefaultFontSize > 0f)
                    myTeamText.fontSize = myTeamTextDefaultFontSize * 0.55f;
                myTeamText.text = string.Format("BATTERY {0}   ·   ", myPlayer.McBatteryAmmo.Value)
                    + string.Format("{0} pt{2}   ·   {1} down",
                        myPlayer.McScore.Value, myPlayer.McIntercepts.Value, myPlayer.McScore.Value == 1 ? "" : "s");
                // Five shells or fewer count as low and switch the text to amber.
                bool scarce = myPlayer.McBatteryAmmo.Value <= 5;
                myTeamText.color = scarce ? new Color(1f, 0.65f, 0.15f) : new Color(0.85f, 0.88f, 0.94f);
            }
            if (team2ScoreText != null) {
                int metroUp = mc.MetrosStanding();
                team2ScoreText.text = string.Format("Cities  {0}/{1}  ·  {2} blocks left", metroUp, mc.metroCount, mc.BuildingsStanding());
            }
            return;
        }
        if (juggernautMode) {
            if (team1ScoreText != null) {
                if (team1ScoreTextDefaultFontSize > 0f) team1ScoreText.fontSize = team1ScoreTextDefaultFontSize;
                team1ScoreText.text = string.Format("Race to {0} pts", GameManager.Instance.juggernautScoreToWin);
            }
            if (myTeamText != null && myPlayer != null) {
                if (myTeamTextDefaultFontSize > 0f) myTeamText.fontSize = myTeamTextDefaultFontSize;
                string crown = myPlayer.IsJuggernaut.Value ? " [CROWN]" : "";
                myTeamText.text = string.Format("{0}: {1} pt{2}{3}", myPlayer.PlayerName.Value, myPlayer.JuggernautScore.Value, myPlayer.JuggernautScore.Value == 1 ? "" : "s", crown);
                myTeamText.color = TeamColor(myPlayer.Team.Value);
            }
            if (team2ScoreText != null) {
                PlayerController leader = null;
                foreach (var pc in PlayerController.Active) {
                    if (pc.IsSpectating.Value) continue;
                    // The comparison is strict, so in a tie the first player in
                    // PlayerController.Active stays leader.
                    if (leader == null || pc.JuggernautScore.Value > leader.JuggernautScore.Value) leader = pc;
                }
                team2ScoreText.text = leader != null ? FormatLeader(leader.PlayerName.Value, leader.JuggernautScore.Value) : "Leader: --";
            }
        }
        else if (gauntletMode) {
            if (myPlayer != null && myPlayer.IsGauntletTurnActive.Value) {
                // Local player's turn: start warning or run counter, live time + checkpoints, best time.
                if (team1ScoreText != null) {
                    if (team1ScoreTextDefaultFontSize > 0f) team1ScoreText.fontSize = team1ScoreTextDefaultFontSize * 0.75f;
                    float grace = GameManager.Instance.GauntletStartSecondsRemaining(myPlayer);
                    // The warning shows only while the grace value is non-negative, the player is
                    // unlocked and grace is within gauntletStartWarnSeconds; otherwise the run
                    // counter is shown.
                    if (grace >= 0f && !myPlayer.IsLocked.Value && grace <= GameManager.Instance.gauntletStartWarnSeconds) {
                        team1ScoreText.text = string.Format("START NOW — {0}s", Mathf.CeilToInt(grace));
                        team1ScoreText.color = GauntletTimeoutWarnColor;
                    } else {
                        // Runs are shown one-based: with none used the label reads "Run 1/N".
                        team1ScoreText.text = string.Format("YOUR TURN — Run {0}/{1}", myPlayer.GauntletRunsUsed.Value + 1, GameManager.Instance.GauntletMaxRunsPerPlayer.Value);
                        team1ScoreText.color = GauntletYourTurnColor;
                    }
                }
                if (myTeamText != null) {
                    float elapsed = GauntletElapsedSeconds(myPlayer);
                    if (myTeamTextDefaultFontSize > 0f) myTeamText.fontSize = myTeamTextDefaultFontSize * 0.55f;
                    myTeamText.text = string.Format("{0:0.00}s  |  CP {1}/{2}", elapsed, myPlayer.GauntletCheckpointIndex.Value, GameManager.Instance.GauntletCheckpointCount);
                }
                if (team2ScoreText != null) {
                    float best = myPlayer.GauntletBestTime.Value;
                    team2ScoreText.text = best >= 0f ? string.Format("Best: {0:0.00}s", best) : "Best: --";
                }
            } else {
                PlayerController runner = null;
                foreach (var pc in PlayerController.Active) {
                    // Only the first active-turn player found is shown.
                    if (pc.IsGauntletTurnActive.Value) { runner = pc; break; }
                }
                if (team1ScoreText != null) {
                    if (team1ScoreTextDefaultFontSize > 0f) team1ScoreText.fontSize = team1ScoreTextDefaultFontSize * 0.6f;
                    team1ScoreText.color = GauntletIdleColor;
                    if (runner != null) {
                        float elapsed = GauntletElapsedSeconds(runner);
                        team1ScoreText.text = string.Format("Now Racing: {0} — {1:0.00}s | CP {2}/{3}", runner.PlayerName.Value, elapsed, runner.GauntletCheckpointIndex.Value, GameManager.Instance.GauntletCheckpointCount);
                    } else {
                        team1ScoreText.text = "Waiting for the next race...";
                    }
                }
                if (myTeamText != null) {
                    if (myTeamTextDefaultFontSize > 0f) myTeamText.fontSize = myTeamTextDefaultFontSize * 0.55f;
                    string next = GameManager.Instance.GauntletNextRacerName.Value;
                    myTeamText.text = string.IsNullOrEmpty(next) ? "" : "Next: " + next;
                }
                if (team2ScoreText != null && myPlayer != null) {
                    float best = myPlayer.GauntletBestTime.Value;
                    team2ScoreText.text = best >= 0f ? string.Format("Your Best: {0:0.00}s", best) : "Your Best: --";
                }
            }
        } else if (flagsMode) {
            // Practice — Flags: score = flags collected; myTeamText = lives left out of 3.
            if (team1ScoreText != null) {
                if (team1ScoreTextDefaultFontSize > 0f) team1ScoreText.fontSize = team1ScoreTextDefaultFontSize;
                team1ScoreText.text = string.Format("Flags Collected: {0}", GameManager.Instance.Team1Score.Value);
            }
            if (myTeamText != null) {
                if (myTeamTextDefaultFontSize > 0f) myTeamText.fontSize = myTeamTextDefaultFontSize;
                // Three lives is fixed here; deaths above 3 would show a negative count.
                int livesLeft = 3 - GameManager.Instance.FlagsChallengeDeaths.Value;
                myTeamText.text = string.Format("Lives: {0}/{1}", livesLeft, 3);
            }
        } else if (gauntletBattleMode) {
            if (team1ScoreText != null) {
                if (team1ScoreTextDefaultFontSize > 0f) team1ScoreText.fontSize = team1ScoreTextDefaultFontSize;
                team1ScoreText.color = GauntletIdleColor;
                int claimed = 0;
                // -1 marks an unclaimed ring; "live" rings are total minus claimed, e.g. 8 rings
                // with 3 owned shows "5/8".
                foreach (var o in GameManager.Instance.GauntletBattleRingOwners) { if (o != -1) claimed++; }
                int total = GameManager.Instance.GauntletBattleRingOwners.Count;
                team1ScoreText.text = string.Format("Rings Live: {0}/{1}", total - claimed, total);
            }
            if (myTeamText != null && myPlayer != null) {
                if (myTeamTextDefaultFontSize > 0f) myTeamText.fontSize = myTeamTextDefaultFontSize;
                int rings = myPlayer.GauntletBattleRings.Value;
                myTeamText.text = string.Format("{0}: {1} ring{2}", myPlayer.PlayerName.Value, rings, rings == 1 ? "" : "s");
                myTeamText.color = TeamColor(myPlayer.Team.Value);
            }
            if (team2ScoreText != null) {
                PlayerController top = null;
                foreach (var pc in PlayerController.Active) {
                    if (pc.IsSpectating.Value) continue;
                    if (top == null || pc.GauntletBattleRings.Value > top.GauntletBattleRings.Value) top = pc;
                }
                team2ScoreText.text = top != null ? FormatLeader(top.PlayerName.Value, top.GauntletBattleRings.Value) : "Leader: --";
            }
        } else {
            // Top-left: Team 1 score with red.
            if (team1ScoreText != null) {
                if (team1ScoreTextDefaultFontSize > 0f) team1ScoreText.fontSize = team1ScoreTextDefaultFontSize;
                team1ScoreText.text = string.Format("{0}: {1}", TeamName(1), GameManager.Instance.Team1Score.Value);
                team1ScoreText.color = TeamColor(1);
            }

            // Top-right: Team 2 score with blue.
            if (team2ScoreText != null) {
                team2ScoreText.text = string.Format("{0}: {1}", TeamName(2), GameManager.Instance.Team2Score.Value);
                team2ScoreText.color = TeamColor(2);
            }

            // Top-middle: local player info with their TEAM color.
            if (myTeamText != null && myPlayer != null) {
                if (myTeamTextDefaultFontSize > 0f) myTeamText.fontSize = myTeamTextDefaultFontSize;
                myTeamText.text = myPlayer.PlayerName.Value;
                myTeamText.color = TeamColor(myPlayer.Team.Value);
            }
        }
    }
}
