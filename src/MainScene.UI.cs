/*
 * Builds the main menu canvas, the in-game canvas and the player prefab entirely in code, and
 * wires each created object into the fields of the component that drives it. Every UI node goes
 * through Ui, which sets anchor and pivot to one point and puts the node on the UI layer; Fill,
 * Text, Img, Panel and Btn each add one thing on top of it. Button clicks are recorded in a
 * PersistentCalls component and bound by method name when that component wakes. Panels that must
 * start hidden are switched off only after their children are built, so their references are
 * filled either way.
 */
using System;
using System.Reflection;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The canvases, the menu and the player prefab with its camera and HUD.</summary>
public static partial class MainScene
{
    /// <summary>
    /// Shared anchor points, passed to Ui as both anchor and pivot, so a position is measured from
    /// that point of the parent to the same point of the element.
    /// </summary>
    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f), Top = new Vector2(0.5f, 1f), Bottom = new Vector2(0.5f, 0f);
    static readonly Vector2 TopLeft = new Vector2(0f, 1f), TopRight = new Vector2(1f, 1f), BottomLeft = Vector2.zero,
        BottomRight = new Vector2(1f, 0f);
    /// <summary>
    /// Dark, 92 percent opaque backdrop used by every Panel and by the end-screen and pause window
    /// backgrounds.
    /// </summary>
    static readonly Color PanelColour = new Color(0.08f, 0.09f, 0.11f, 0.92f);

    /// <summary>
    /// Stands in for the buttons' persistent onClick calls set in the inspector: on wake, each
    /// button calls its target's method by name (references are remapped when a prefab is copied).
    /// </summary>
    sealed class PersistentCalls : MonoBehaviour
    {
        /// <summary>
        /// Four parallel arrays: index i in each describes one binding, and Add appends to all four
        /// together so their lengths stay equal. They start empty rather than null so Append can
        /// resize them.
        /// </summary>
        public Button[] buttons = new Button[0];
        public Component[] targets = new Component[0];
        public string[] methods = new string[0];
        public object[][] args = new object[0][];

        /// <summary>
        /// Binds only the entries present when it runs. The method is looked up once here, not on
        /// each click, and the search includes non-public instance methods.
        /// </summary>
        void Awake()
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                // These locals are declared inside the loop, so each lambda captures its own
                // target, arguments and method rather than the last iteration's.
                Component target = targets[i];
                object[] a = args[i];
                MethodInfo m = target.GetType().GetMethod(methods[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // An entry added with no extra arguments holds an empty array, which matches a
                // parameterless method; the team buttons store a single boxed int.
                buttons[i].onClick.AddListener(() => m.Invoke(target, a));
            }
        }

        /// <summary>
        /// Example: Add(teamButton, pc, "RequestEnterBattleServerRpc", 1) stores args {1}, which
        /// Awake later passes to Invoke.
        /// </summary>
        public void Add(Button b, Component target, string method, params object[] a)
        {
            buttons = Append(buttons, b); targets = Append(targets, target);
            methods = Append(methods, method); args = Append(args, a);
        }

        /// <summary>
        /// Array.Resize allocates a new array one longer and copies the old items, then the new
        /// item goes in the last slot; each Add reallocates all four arrays.
        /// </summary>
        static T[] Append<T>(T[] arr, T item)
        {
            Array.Resize(ref arr, arr.Length + 1);
            arr[^1] = item;
            return arr;
        }
    }

    // ─── UI helpers ──────────────────────────────────────────────────────────

    /// <summary>A UI object under parent, anchored and pivoted at anchor, with the given components.</summary>
    static RectTransform Ui(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size, params Type[] components)
    {
        // The RectTransform is requested at creation, so the cast of go.transform cannot fail.
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        // Passing false keeps the local layout values as set below instead of preserving a world
        // position.
        rt.SetParent(parent, false);
        // With min, max and pivot at one point the element has a fixed size. Example: anchor Top
        // with pos (0, -20) puts the element's top centre 20 units below the parent's top centre.
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        // Layer 5 is Unity's built-in UI layer.
        go.layer = 5;
        foreach (Type t in components) go.AddComponent(t);
        return rt;
    }

    /// <summary>A child stretched over its whole parent.</summary>
    static RectTransform Fill(Transform parent, string name, params Type[] components)
    {
        // Starts as a zero-size centred node, then stretches its anchors to the parent's corners;
        // with zero offsets and zero size delta its rect equals the parent's.
        RectTransform rt = Ui(parent, name, Mid, Vector2.zero, Vector2.zero, components);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        return rt;
    }

    /// <summary>
    /// Text is centred at 28 points by default; callers that need left or right alignment override
    /// it on the returned object.
    /// </summary>
    static TMP_Text Text(Transform parent, string name, string text, Vector2 anchor, Vector2 pos, Vector2 size, float fontSize = 28f)
    {
        var t = Ui(parent, name, anchor, pos, size, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = fontSize;
        t.alignment = TextAlignmentOptions.Center;
        return t;
    }

    static Image Img(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size, Color colour)
    {
        var img = Ui(parent, name, anchor, pos, size, typeof(Image)).GetComponent<Image>();
        img.color = colour;
        return img;
    }

    /// <summary>A panel: an Image backdrop, hidden or shown as its owner decides.</summary>
    static GameObject Panel(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size)
        => Img(parent, name, anchor, pos, size, PanelColour).gameObject;

    static Button Btn(Transform parent, string name, string label, Vector2 pos, float width = 240f)
    {
        // Every button is anchored at its parent's centre, 44 units tall and orange; only the x
        // width changes.
        Image img = Img(parent, name, Mid, pos, new Vector2(width, 44f), new Color(0.85f, 0.42f, 0.12f));
        Button b = img.gameObject.AddComponent<Button>();
        // Gives the button a graphic to tint for its pressed and hover transitions.
        b.targetGraphic = img;
        // The label is a child of the same size, so it covers the whole button face.
        Text(img.transform, "Label", label, Mid, Vector2.zero, new Vector2(width, 44f), 22f);
        return b;
    }

    /// <summary>A root screen-space canvas scaled from 1920x1080, asleep until Build wakes it.</summary>
    static GameObject CanvasRoot(string name, int order, params Type[] components)
    {
        // Sorting order decides which root canvas draws on top: the menu uses 50, the game canvas
        // 20 and the player HUD 10.
        GameObject go = Scene(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        go.layer = 5;
        go.GetComponent<Canvas>().sortingOrder = order;
        CanvasScaler scaler = go.GetComponent<CanvasScaler>();
        // Scales the layout from a 1920x1080 design with width and height weighted equally.
        // Example: on a 3840x1080 screen the width factor is 2 and the height factor 1, and the
        // blended scale comes out near 1.41.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    // ─── Menu ────────────────────────────────────────────────────────────────

    static GameObject BuildMenu(Prefabs p)
    {
        // The NetworkBootstrap component goes on this canvas root itself, so its gameObject is the
        // menu canvas. HelpOverlay ignores its key while that object is active.
        GameObject canvas = CanvasRoot("NetworkBootstrapCanvas", 50);
        Transform c = canvas.transform;
        NetworkBootstrap nb = canvas.AddComponent<NetworkBootstrap>();
        nb.playerPrefab = p.player;

        // Main panel buttons are spaced 60 units apart, from y 100 down to -80, with the name line
        // below them.
        nb.mainPanel = Panel(c, "MainPanel", Mid, Vector2.zero, new Vector2(520f, 460f));
        Transform m = nb.mainPanel.transform;
        Text(m, "Title", "MISSILE TANKS", Top, new Vector2(0f, -20f), new Vector2(480f, 60f), 44f);
        nb.singlePlayerButton = Btn(m, "SinglePlayerButton", "SINGLE PLAYER", new Vector2(0f, 100f));
        nb.hostButton = Btn(m, "HostButton", "HOST", new Vector2(0f, 40f));
        nb.joinButton = Btn(m, "JoinButton", "JOIN", new Vector2(0f, -20f));
        nb.quitButton = Btn(m, "QuitButton", "QUIT", new Vector2(0f, -80f));
        nb.statusText = Text(m, "StatusText", "", Bottom, new Vector2(0f, 20f), new Vector2(480f, 60f), 20f);
        nb.playerNameText = Text(m, "PlayerNameText", "", Mid, new Vector2(0f, -130f), new Vector2(440f, 36f), 22f);

        nb.joinPanel = Panel(c, "JoinPanel", Mid, Vector2.zero, new Vector2(520f, 300f));
        Transform j = nb.joinPanel.transform;
        Text(j, "Title", "JOIN A GAME", Top, new Vector2(0f, -20f), new Vector2(480f, 50f), 34f);
        // The address text starts with whatever joinAddress already holds on the new component.
        nb.joinAddressText = Text(j, "AddressText", nb.joinAddress, Mid, new Vector2(0f, 40f), new Vector2(440f, 44f), 26f);
        nb.joinConnectButton = Btn(j, "ConnectButton", "CONNECT", new Vector2(0f, -30f));
        nb.joinBackButton = Btn(j, "BackButton", "BACK", new Vector2(0f, -90f));

        nb.hostWaitingPanel = Panel(c, "HostWaitingPanel", Mid, Vector2.zero, new Vector2(760f, 620f));
        Transform h = nb.hostWaitingPanel.transform;
        nb.hostWaitingText = Text(h, "HostWaitingText", "", Top, new Vector2(0f, -20f), new Vector2(720f, 200f), 24f);
        // Two columns at x -130 and +130; buttons are 240 wide, leaving a 20-unit gap, and rows
        // sit 55 units apart.
        nb.prevModeButton = Btn(h, "PrevModeButton", "< MODE", new Vector2(-130f, 60f));
        nb.nextModeButton = Btn(h, "NextModeButton", "MODE >", new Vector2(130f, 60f));
        nb.prevMapButton = Btn(h, "PrevMapButton", "< MAP", new Vector2(-130f, 5f));
        nb.nextMapButton = Btn(h, "NextMapButton", "MAP >", new Vector2(130f, 5f));
        nb.botsButton = Btn(h, "BotsButton", "BOTS", new Vector2(-130f, -50f));
        nb.difficultyButton = Btn(h, "DifficultyButton", "DIFFICULTY", new Vector2(130f, -50f));
        nb.lapsButton = Btn(h, "LapsButton", "LAPS", new Vector2(-130f, -105f));
        nb.rivalsButton = Btn(h, "RivalsButton", "RIVALS", new Vector2(130f, -105f));
        nb.goButton = Btn(h, "GoButton", "GO!", new Vector2(0f, -170f));
        nb.hostBackButton = Btn(h, "BackButton", "BACK", new Vector2(0f, -230f));
        // Only the main panel stays active, so the menu opens on its first screen.
        nb.joinPanel.SetActive(false);
        nb.hostWaitingPanel.SetActive(false);
        return canvas;
    }

    // ─── In-game canvas ──────────────────────────────────────────────────────

    /// <summary>
    /// The scene's game canvas: announcements, stun, help, chat, the Missile Command tally, the
    /// end screen, the quit/pause dialogs and the skip-match ballot, plus the click sound.
    /// </summary>
    static GameObject BuildGameUi(GameManager gm, out McTallyBoard tally)
    {
        // One AudioSource on the canvas root is shared by the click sound, the announcements and
        // the end screen.
        GameObject canvas = CanvasRoot("GameCanvas", 20, typeof(AudioSource));
        Transform c = canvas.transform;
        AudioSource sfx = canvas.GetComponent<AudioSource>();
        ButtonClickSfx click = canvas.AddComponent<ButtonClickSfx>();
        click.sfxSource = sfx;

        // Each UI component sits on its own full-canvas child, with its panel as a child of that,
        // so hiding the panel leaves the component running.
        AnnouncementUI ann = Fill(c, "Announcement", typeof(AnnouncementUI)).GetComponent<AnnouncementUI>();
        ann.panel = Panel(ann.transform, "AnnouncementPanel", Top, new Vector2(0f, -160f), new Vector2(900f, 90f));
        ann.messageText = Text(ann.panel.transform, "MessageText", "", Mid, Vector2.zero, new Vector2(880f, 80f), 40f);
        ann.sfxSource = sfx;

        StunUI stun = Fill(c, "Stun", typeof(StunUI)).GetComponent<StunUI>();
        stun.panel = Panel(stun.transform, "StunPanel", Mid, new Vector2(0f, 120f), new Vector2(520f, 70f));
        stun.text = Text(stun.panel.transform, "StunText", "", Mid, Vector2.zero, new Vector2(500f, 60f), 34f);

        HelpOverlay help = Fill(c, "Help", typeof(HelpOverlay)).GetComponent<HelpOverlay>();
        help.panel = Panel(help.transform, "HelpPanel", Mid, Vector2.zero, new Vector2(900f, 700f));
        // Created with empty text, so HelpOverlay.Awake fills it with its own key list.
        help.text = Text(help.panel.transform, "HelpText", "", Mid, Vector2.zero, new Vector2(860f, 660f), 22f);

        ChatUI chat = Fill(c, "Chat", typeof(ChatUI)).GetComponent<ChatUI>();
        chat.logText = Text(chat.transform, "ChatLog", "", BottomLeft, new Vector2(20f, 260f), new Vector2(640f, 240f), 20f);
        chat.logText.alignment = TextAlignmentOptions.Left;
        chat.inputRow = Panel(chat.transform, "ChatInputRow", BottomLeft, new Vector2(20f, 220f), new Vector2(640f, 34f));
        chat.inputText = Text(chat.inputRow.transform, "ChatInput", "", Mid, Vector2.zero, new Vector2(630f, 30f), 20f);
        chat.inputText.alignment = TextAlignmentOptions.Left;

        tally = Fill(c, "McTally", typeof(McTallyBoard)).GetComponent<McTallyBoard>();
        tally.panel = Panel(tally.transform, "TallyPanel", Mid, new Vector2(0f, 80f), new Vector2(700f, 220f));
        tally.label = Text(tally.panel.transform, "TallyText", "", Mid, Vector2.zero, new Vector2(680f, 200f), 34f);
        // The tally starts hidden.
        tally.panel.SetActive(false);

        GameOverUI over = Fill(c, "GameOver", typeof(GameOverUI)).GetComponent<GameOverUI>();
        // A full-screen Image tinted 60 percent black sits behind the end-screen window.
        over.panel = Fill(over.transform, "GameOverPanel", typeof(Image)).gameObject;
        Transform gp = over.panel.transform;
        over.tintImage = over.panel.GetComponent<Image>();
        over.tintImage.color = new Color(0f, 0f, 0f, 0.6f);
        // The 820x640 orange border holds an 800x620 backdrop, which leaves a 10-unit frame. It is
        // created before the texts so it draws behind them.
        over.windowBorder = Img(gp, "WindowBorder", Mid, Vector2.zero, new Vector2(820f, 640f), new Color(0.85f, 0.42f, 0.12f)).gameObject;
        Img(over.windowBorder.transform, "WindowBg", Mid, Vector2.zero, new Vector2(800f, 620f), PanelColour);
        over.winnerText = Text(gp, "WinnerText", "", Mid, new Vector2(0f, 240f), new Vector2(760f, 80f), 48f);
        over.finalScoreText = Text(gp, "FinalScoreText", "", Mid, new Vector2(0f, 160f), new Vector2(760f, 90f), 28f);
        over.scoreboardContainer = Ui(gp, "Scoreboard", Mid, new Vector2(0f, 100f), new Vector2(600f, 300f));
        // The pivot moves to the top after Ui has set it to the centre. With the anchor still
        // central, pos (0, 100) puts the container's top edge 100 units above the window centre.
        over.scoreboardContainer.pivot = Top;
        // The row template hangs from the container's top, with the name on its left half and the
        // score on its right.
        over.scoreboardRowTemplate = Ui(over.scoreboardContainer, "RowTemplate", Top, Vector2.zero, new Vector2(600f, 26f));
        Text(over.scoreboardRowTemplate, "NameText", "", new Vector2(0f, 0.5f), Vector2.zero, new Vector2(420f, 26f), 20f)
            .alignment = TextAlignmentOptions.Left;
        Text(over.scoreboardRowTemplate, "ScoreText", "", new Vector2(1f, 0.5f), Vector2.zero, new Vector2(170f, 26f), 20f)
            .alignment = TextAlignmentOptions.Right;
        // The template is hidden; only its copies are meant to show.
        over.scoreboardRowTemplate.gameObject.SetActive(false);
        over.countdownText = Text(gp, "CountdownText", "", Mid, new Vector2(0f, -230f), new Vector2(760f, 50f), 28f);
        over.playAgainButton = Btn(gp, "PlayAgainButton", "PLAY AGAIN", new Vector2(-130f, -280f)).gameObject;
        over.quitButton = Btn(gp, "QuitButton", "QUIT", new Vector2(130f, -280f)).gameObject;
        over.sfxSource = sfx;

        QuitHandler quit = Fill(c, "Quit", typeof(QuitHandler)).GetComponent<QuitHandler>();
        // This PersistentCalls on the game canvas collects every binding made below, including the
        // end-screen ones added last.
        PersistentCalls calls = canvas.AddComponent<PersistentCalls>();
        quit.confirmPanel = Panel(quit.transform, "ConfirmPanel", Mid, Vector2.zero, new Vector2(560f, 340f));
        Transform q = quit.confirmPanel.transform;
        quit.confirmPromptText = Text(q, "PromptText", "QUIT MATCH?", Top, new Vector2(0f, -20f), new Vector2(520f, 60f), 34f);
        // YES and the end screen's QUIT both call ConfirmQuit; NO and RESUME both call CancelQuit.
        calls.Add(Btn(q, "YesButton", "YES", new Vector2(-130f, 40f)), quit, "ConfirmQuit");
        calls.Add(Btn(q, "NoButton", "NO", new Vector2(130f, 40f)), quit, "CancelQuit");
        // The button objects are also kept on QuitHandler, apparently so it can show or hide them;
        // their click binding goes through calls.
        Button b = Btn(q, "ExitToDesktopButton", "EXIT TO DESKTOP", new Vector2(0f, -20f));
        calls.Add(b, quit, "ExitToDesktop");
        quit.exitToDesktopButton = b.gameObject;
        b = Btn(q, "EnterGameButton", "ENTER GAME", new Vector2(-130f, -80f));
        calls.Add(b, quit, "EnterGame");
        quit.enterGameButton = b.gameObject;
        b = Btn(q, "SpectateButton", "SPECTATE", new Vector2(130f, -80f));
        calls.Add(b, quit, "SpectateFromPause");
        quit.confirmPanelSpectateButton = b.gameObject;

        // The pause panel has no Image of its own, so it adds no tint; its visible window is the
        // bordered child, 640x420 with an 8-unit frame.
        quit.networkPausePanel = Fill(quit.transform, "NetworkPausePanel").gameObject;
        Transform np = quit.networkPausePanel.transform;
        GameObject border = Img(np, "WindowBorder", Mid, Vector2.zero, new Vector2(640f, 420f), new Color(0.85f, 0.42f, 0.12f)).gameObject;
        Img(border.transform, "WindowBg", Mid, Vector2.zero, new Vector2(624f, 404f), PanelColour);
        Text(np, "Title", "PAUSED", Mid, new Vector2(0f, 160f), new Vector2(600f, 60f), 40f);
        calls.Add(Btn(np, "ResumeButton", "RESUME", new Vector2(0f, 90f)), quit, "CancelQuit");
        // These two keep their Button references on QuitHandler as well as being bound through
        // calls.
        quit.networkPauseEnterGameButton = Btn(np, "EnterGameButton", "ENTER GAME", new Vector2(-130f, 30f));
        calls.Add(quit.networkPauseEnterGameButton, quit, "EnterGame");
        quit.networkPauseSpectateButton = Btn(np, "SpectateButton", "SPECTATE", new Vector2(130f, 30f));
        calls.Add(quit.networkPauseSpectateButton, quit, "SpectateFromPause");
        // Of the quit dialogs built so far, only the network pause panel is switched off here.
        quit.networkPausePanel.SetActive(false);

        // The skip ballot hangs 260 units below the top of the screen, with its prompt at the top
        // and the next-up line at the bottom.
        quit.skipMatchPanel = Panel(quit.transform, "SkipMatchPanel", Top, new Vector2(0f, -260f), new Vector2(640f, 120f));
        Text(quit.skipMatchPanel.transform, "Prompt", "SKIP TO THE NEXT MATCH?  Y / N", Top, new Vector2(0f, -10f), new Vector2(620f, 44f), 28f);
        quit.skipMatchNextUpText = Text(quit.skipMatchPanel.transform, "NextUpText", "", Bottom, new Vector2(0f, 10f), new Vector2(620f, 44f), 22f);

        // The end screen's buttons: PLAY AGAIN asks the server for the next match, QUIT leaves it.
        calls.Add(over.playAgainButton.GetComponent<Button>(), gm, "RequestRestartServerRpc");
        // The end-screen QUIT takes the same path as the pause dialog's YES.
        calls.Add(over.quitButton.GetComponent<Button>(), quit, "ConfirmQuit");
        return canvas;
    }

    // ─── Player ──────────────────────────────────────────────────────────────

    /// <summary>
    /// The player tank: body, eye-level camera holder with the camera and the gun's barrel tip,
    /// the crown and shield markers, and the HUD canvas (scores, buff readouts, minimap, the
    /// spectator's enter-battle and team-select panels).
    /// </summary>
    static GameObject BuildPlayer(Prefabs p)
    {
        // The root carries the network identity, the movement capsule and an AudioSource that the
        // controller also uses for the crown sound.
        GameObject go = Prefab("Player", typeof(NetworkObject), typeof(CharacterController), typeof(AudioSource));
        go.layer = PlayerLayer;
        Transform t = go.transform;
        CharacterController cc = go.GetComponent<CharacterController>();
        // With height 2 and centre one unit up, the capsule spans from the root's origin at the
        // feet up to y 2.
        cc.height = 2f;
        cc.radius = 0.5f;
        cc.center = Vector3.up;

        GameObject body = Shape(t, "Body", PrimitiveType.Capsule, Vector3.up, Vector3.one);
        Transform holder = Point(t, "CameraHolder", Vector3.zero);
        // The camera holder sits at eye height, 1.6 above the feet; the camera and barrel tip are
        // its children, so both turn with the look.
        holder.localPosition = new Vector3(0f, 1.6f, 0f);
        holder.gameObject.layer = PlayerLayer;
        GameObject camGo = new GameObject("PlayerCamera", typeof(Camera), typeof(AudioListener));
        camGo.transform.SetParent(holder, false);
        Transform barrel = Point(holder, "BarrelTip", Vector3.zero);
        // The barrel tip is 0.3 below and 2 in front of the eye, in the holder's space.
        barrel.localPosition = new Vector3(0f, -0.3f, 2f);
        // The crown floats 3 units up and the shield sphere is 3.5 wide around the body centre;
        // both start hidden.
        GameObject crown = Shape(t, "JuggernautCrown", PrimitiveType.Cylinder, new Vector3(0f, 3f, 0f), new Vector3(1f, 0.3f, 1f));
        crown.SetActive(false);
        GameObject bubble = Shape(t, "ShieldBubble", PrimitiveType.Sphere, Vector3.up, Vector3.one * 3.5f);
        bubble.SetActive(false);

        PlayerController pc = go.AddComponent<PlayerController>();
        RadarGun gun = go.AddComponent<RadarGun>();
        MissileCamera mcam = go.AddComponent<MissileCamera>();
        WarningSystem warn = go.AddComponent<WarningSystem>();
        // The fullscreen effects are blank placeholders.
        ScreenOverlays overlays = go.AddComponent<ScreenOverlays>();
        // Each fullscreen effect gets its own prefab object.
        overlays.deathPrefab = Prefab("DeathOverlay");
        overlays.targetedPrefab = Prefab("TargetedOverlay");
        overlays.speedPrefab = Prefab("SpeedOverlay");
        overlays.shieldPrefab = Prefab("ShieldOverlay");
        overlays.otherBuffPrefab = Prefab("OtherBuffOverlay");
        pc.spectatorCameraController = go.AddComponent<SpectatorCameraController>();
        MinimapUI minimap = go.AddComponent<MinimapUI>();
        go.AddComponent<InterceptorBattery>().shotPrefab = p.interceptorShot;

        pc.cameraHolder = holder;
        // The controller and the missile camera share one Camera instance.
        pc.playerCamera = mcam.playerCamera = camGo.GetComponent<Camera>();
        pc.bodyRenderer = body.GetComponent<Renderer>();
        pc.juggernautCrownMarker = crown;
        pc.shieldBubble = bubble;
        pc.juggernautCrownSfxSource = go.GetComponent<AudioSource>();
        pc.xrayBeaconPrefab = p.xrayBeacon;
        gun.missilePrefab = p.missile;
        gun.barrelTip = barrel;

        // The HUD: an overlay canvas riding on the player, sized to the reference screen.
        var hud = (RectTransform)new GameObject("HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)).transform;
        // The HUD is a child of the player root with its own Canvas. Its scaler keeps its default
        // mode, unlike the scaled root canvases.
        hud.SetParent(t, false);
        hud.gameObject.layer = 5;
        hud.sizeDelta = new Vector2(1920f, 1080f);
        // Order 10 draws the HUD under the game canvas (20) and the menu (50).
        hud.GetComponent<Canvas>().sortingOrder = 10;
        pc.hudCanvas = hud.gameObject;

        ScoreHUD score = hud.gameObject.AddComponent<ScoreHUD>();
        // TopLeft with (40, -20) puts the text's top-left corner 40 right of and 20 below the
        // screen's top-left corner; TopRight with (-40, -20) mirrors it.
        score.team1ScoreText = Text(hud, "Team1ScoreText", "", TopLeft, new Vector2(40f, -20f), new Vector2(300f, 50f), 36f);
        score.myTeamText = Text(hud, "MyTeamText", "", Top, new Vector2(0f, -20f), new Vector2(600f, 50f), 30f);
        score.team2ScoreText = Text(hud, "Team2ScoreText", "", TopRight, new Vector2(-40f, -20f), new Vector2(300f, 50f), 36f);
        Img(hud, "Crosshair", Mid, Vector2.zero, new Vector2(6f, 6f), Color.white);

        warn.warningText = Text(hud, "WarningText", "", Mid, new Vector2(0f, 200f), new Vector2(800f, 60f), 40f);
        warn.hitText = Text(hud, "HitText", "", Mid, new Vector2(0f, 140f), new Vector2(800f, 60f), 36f);
        pc.buffCountdownText = Text(hud, "BuffCountdownText", "", Bottom, new Vector2(0f, 120f), new Vector2(400f, 40f), 26f);
        pc.juggernautBonusText = Text(hud, "JuggernautBonusText", "", Top, new Vector2(0f, -80f), new Vector2(500f, 40f), 26f);
        pc.interceptorStatusText = Text(hud, "InterceptorStatusText", "", Bottom, new Vector2(0f, 80f), new Vector2(400f, 34f), 22f);
        // The boost bar is a 60 percent black track with a white Image child stretched over it as
        // the fill; the whole bar starts hidden.
        pc.boostBarRoot = Img(hud, "BoostBar", Bottom, new Vector2(0f, 40f), new Vector2(300f, 22f), new Color(0f, 0f, 0f, 0.6f)).gameObject;
        pc.boostBarFill = Fill(pc.boostBarRoot.transform, "Fill", typeof(Image)).GetComponent<Image>();
        pc.boostBarRoot.SetActive(false);

        BuffRouletteUI roulette = Ui(hud, "BuffRoulette", Mid, new Vector2(0f, -160f), new Vector2(320f, 60f), typeof(BuffRouletteUI))
            .GetComponent<BuffRouletteUI>();
        roulette.panel = Panel(roulette.transform, "RoulettePanel", Mid, Vector2.zero, new Vector2(320f, 60f));
        // Anchored at the panel's left middle, so x 10 sets the swatch's left edge 10 units in
        // from the panel's left edge.
        roulette.swatch = Img(roulette.panel.transform, "Swatch", new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(40f, 40f), Color.white);
        roulette.label = Text(roulette.panel.transform, "Label", "", Mid, new Vector2(25f, 0f), new Vector2(250f, 50f), 28f);
        roulette.panel.SetActive(false);
        pc.buffRoulette = roulette;

        // Minimap: the panel and its map square, the markers, and inactive stamp templates.
        minimap.panel = Panel(hud, "MinimapPanel", BottomRight, new Vector2(-20f, 20f), new Vector2(260f, 300f));
        // The 240x280 map area inside the 260x300 panel leaves a 10-unit margin on each side.
        RectTransform area = minimap.mapArea = Ui(minimap.panel.transform, "MapArea", Mid, Vector2.zero, new Vector2(240f, 280f), typeof(Image));
        area.GetComponent<Image>().color = new Color(0.2f, 0.3f, 0.2f, 0.8f);
        // The flag, buff and player dots start active as live markers; the rest start inactive.
        minimap.blockhouseDotPrefab = Dot(area, "BlockhouseDot", new Color(0.6f, 0.6f, 0.6f), false);
        minimap.gauntletRingDot = Dot(area, "GauntletRingDot", new Color(1f, 0.92f, 0.016f), false);
        minimap.streetLinePrefab = Dot(area, "StreetLine", new Color(0.74f, 0.76f, 0.8f), false);
        minimap.flagDot = Dot(area, "FlagDot", new Color(0f, 1f, 0f), true);
        minimap.buffDot = Dot(area, "BuffDot", new Color(0f, 1f, 1f), true);
        minimap.decoyDot = Dot(area, "DecoyDot", Color.red, false);
        minimap.teammateDot = Dot(area, "TeammateDot", new Color(0f, 0f, 1f), false);
        minimap.incomingMissileDot = Dot(area, "IncomingMissileDot", Color.red, false);
        minimap.crownDot = Dot(area, "CrownDot", new Color(1f, 0.82f, 0.1f), false);
        minimap.playerDot = Dot(area, "PlayerDot", Color.white, true);

        // Spectator panels: ENTER GAME leads to the team choice, which asks the server to play.
        PersistentCalls calls = hud.gameObject.AddComponent<PersistentCalls>();
        pc.enterBattlePanel = Panel(hud, "EnterBattlePanel", Bottom, new Vector2(0f, 160f), new Vector2(300f, 64f));
        calls.Add(Btn(pc.enterBattlePanel.transform, "EnterBattleButton", "ENTER GAME", Vector2.zero), pc, "ShowTeamSelectFromPrompt");
        pc.teamSelectPanel = Panel(hud, "TeamSelectPanel", Mid, Vector2.zero, new Vector2(560f, 160f));
        // The extra argument, 1 or 2, is the team number passed to the server call when the button
        // is clicked.
        calls.Add(Btn(pc.teamSelectPanel.transform, "Team1Button", "TEAM 1", new Vector2(-130f, 0f)), pc, "RequestEnterBattleServerRpc", 1);
        calls.Add(Btn(pc.teamSelectPanel.transform, "Team2Button", "TEAM 2", new Vector2(130f, 0f)), pc, "RequestEnterBattleServerRpc", 2);
        pc.spectatorScorePanel = Panel(hud, "SpectatorScorePanel", Top, new Vector2(0f, -20f), new Vector2(600f, 60f));
        // Left-middle and right-middle anchors with 10-unit insets put the two spectator scores at
        // opposite ends of the panel.
        pc.spectatorTeam1ScoreText = Text(pc.spectatorScorePanel.transform, "Team1Score", "", new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(280f, 50f), 30f);
        pc.spectatorTeam2ScoreText = Text(pc.spectatorScorePanel.transform, "Team2Score", "", new Vector2(1f, 0.5f), new Vector2(-10f, 0f), new Vector2(280f, 50f), 30f);
        // All three spectator panels start hidden.
        pc.enterBattlePanel.SetActive(false);
        pc.teamSelectPanel.SetActive(false);
        pc.spectatorScorePanel.SetActive(false);
        return go;
    }

    /// <summary>
    /// Every dot is an 8x8 Image at the centre of the map area until it is moved; active decides
    /// whether it starts visible.
    /// </summary>
    static RectTransform Dot(RectTransform area, string name, Color colour, bool active)
    {
        RectTransform rt = Img(area, name, Mid, Vector2.zero, new Vector2(8f, 8f), colour).rectTransform;
        rt.gameObject.SetActive(active);
        return rt;
    }
}
