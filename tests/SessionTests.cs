/*
 * Tests the session layer around matches through the headless engine host. Each test boots or
 * hosts a game with GameRun and drives it by invoking button handlers, tapping or typing through
 * InputState and stepping frames. It then checks UI state, network manager state, PlayerPrefs,
 * files on disk and the captured console log. LogTap swaps Console.Out for the life of a test and
 * restores it on dispose, so log lines can be counted and scanned for exceptions. Most tests end
 * with Engine.Reset so the next one starts from a fresh engine, and BootServer resets first and
 * writes a server.cfg so the game boots as a batch-mode dedicated server.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FishNet;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using Xunit;

/// <summary>The session around the matches: menu, chat, skip vote, records, names, dedicated server, pause menu.</summary>
public class SessionTests
{
    /// <summary>Copies the game's log (Console) while a test runs, so its lines can be checked.</summary>
    sealed class LogTap : TextWriter
    {
        /// <summary>
        /// Field initializers run before the constructor body, so inner holds the writer that was
        /// current before Console.SetOut(this), and Dispose puts that writer back.
        /// </summary>
        readonly TextWriter inner = Console.Out;
        public readonly StringBuilder Text = new StringBuilder();
        public LogTap() { Console.SetOut(this); }
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Each write goes both to Text and to the previous writer, so the output still reaches the
        /// normal test console.
        /// </summary>
        public override void Write(char value) { Text.Append(value); inner.Write(value); }
        public override void Write(string value) { Text.Append(value); inner.Write(value); }
        /// <summary>
        /// The '\n' appended here is what Count and NoExceptions split on, so one WriteLine call
        /// becomes one checked line.
        /// </summary>
        public override void WriteLine(string value) { Text.Append(value).Append('\n'); inner.WriteLine(value); }
        /// <summary>
        /// Counts lines that contain s, not occurrences: a line holding s twice counts once.
        /// </summary>
        public int Count(string s) => Text.ToString().Split('\n').Count(l => l.Contains(s));
        /// <summary>
        /// Lines beginning with '[' are exempt, so a tagged log line that merely quotes "Exception:
        /// " does not fail the test; any other line containing it does.
        /// </summary>
        public void NoExceptions() => Assert.DoesNotContain(Text.ToString().Split('\n'), l => l.StartsWith("[") == false && l.Contains("Exception: "));
        protected override void Dispose(bool disposing) { Console.SetOut(inner); base.Dispose(disposing); }
    }

    /// <summary>
    /// Advances the engine by whole frames, one by default.
    /// </summary>
    static void Step(int frames = 1) { for (int i = 0; i < frames; i++) Engine.Step(); }

    /// <summary>
    /// Counts live bot controllers and skips null entries left in PlayerController.Active.
    /// </summary>
    static int Bots() => PlayerController.Active.Count(p => p != null && p.IsBot);

    [Fact]
    public void MenuButtonsStartTheChosenModeOnTheChosenMap()
    {
        // A using declaration disposes the tap at the end of the method even when an assertion
        // throws, so Console.Out is always restored.
        using var log = new LogTap();
        NetworkBootstrap nb = GameRun.Boot();
        Assert.True(nb.gameObject.activeInHierarchy && nb.mainPanel.activeSelf && nb.IsAtTopLevelMenu());
        Assert.False(InstanceFinder.ServerManager.Started);

        nb.hostButton.onClick.Invoke();
        Assert.True(GameRun.Until(() => nb.hostWaitingPanel.activeInHierarchy, 5f));
        Assert.True(NetworkBootstrap.IsHostWaitingForStart);
        // The next-mode button is pressed as many times as Juggernaut's enum value, and the
        // assertions below require that count to land on Juggernaut.
        for (int i = 0; i < (int)GameManager.GameMode.Juggernaut; i++) nb.nextModeButton.onClick.Invoke();
        // One next-map press moves off the mode's first playable map, which the check after GO
        // confirms.
        nb.nextMapButton.onClick.Invoke();
        // The panel text is captured before GO because the menu object is inactive once the match
        // starts.
        string panel = nb.hostWaitingText.text;
        Assert.Contains(NetworkBootstrap.HostModeDisplayName(GameManager.GameMode.Juggernaut), panel);

        GameManager gm = GameManager.Instance;
        // A six-second limit lets the match end inside the ten-second wait for the result screen
        // below.
        gm.deathmatchTimeLimitSeconds = 6f;
        nb.goButton.onClick.Invoke();
        Assert.True(GameRun.Until(() => gm.HasMatchStarted && Bots() >= 3, 10f));
        Assert.Equal(GameManager.GameMode.Juggernaut, gm.Mode.Value);
        Assert.Contains(nb.MapDisplayName(gm.SelectedMap.Value), panel);
        Assert.NotEqual(GameManager.MapsPlayableForMode(GameManager.GameMode.Juggernaut)[0], gm.SelectedMap.Value);
        Assert.NotNull(GameRun.LocalPlayer());
        Assert.False(nb.gameObject.activeSelf);

        // A hosted game chains its matches: the countdown, END GAME for the host, then the
        // rotation's next mode after the chosen one.
        Assert.True(GameRun.Until(GameRun.ResultShown, 10f));
        // In a hosted game there is no play-again button, and the quit button reads END GAME for
        // the host.
        Assert.False(GameOverUI.Instance.playAgainButton.activeSelf);
        Assert.Equal("END GAME", GameOverUI.Instance.quitButton.GetComponentInChildren<TMPro.TMP_Text>().text);
        // After gm.dedicatedServerRestartDelay the next match must start by itself, with
        // PracticeGauntlet as the rotation's mode after Juggernaut.
        Assert.True(GameRun.Until(() => !gm.IsGameOver, gm.dedicatedServerRestartDelay + 1f));
        Assert.Equal(GameManager.GameMode.PracticeGauntlet, gm.Mode.Value);
        log.NoExceptions();
        Engine.Reset();
    }

    [Fact]
    public void ChatLineShowsOnceAndBotsMayAnswer()
    {
        using var log = new LogTap();
        GameRun.Host(GameManager.GameMode.Multiplayer);
        Assert.True(GameRun.Until(() => GameRun.LocalPlayer() != null && Bots() > 0, 10f));
        string me = GameRun.LocalPlayer().PlayerName.Value;
        // The first Return opens the composer, the typed text fills it, and the second Return
        // sends it; Step(2) gives the send time to be processed.
        InputState.Tap(KeyCode.Return);
        Step();
        Assert.True(ChatUI.IsComposing);
        InputState.Type("hello bots");
        Step();
        InputState.Tap(KeyCode.Return);
        Step(2);
        Assert.False(ChatUI.IsComposing);
        // Four seconds of play give the bots time to reply before lines are counted.
        GameRun.Run(4f);
        // Exactly one console line and one chat panel line must carry the message, whatever the
        // bots answer.
        Assert.Equal(1, log.Count($"[Chat] {me}: hello bots"));
        Assert.Single(ChatUI.Instance.logText.text.Split('\n'), l => l.Contains("hello bots"));
        // Any bot answer is a Bot line, never another copy of ours.
        Assert.True(log.Count("[Chat] ") <= 1 + Bots());
        log.NoExceptions();
        Engine.Reset();
    }

    [Fact]
    public void SkipVoteYesEndsTheMatch()
    {
        using var log = new LogTap();
        GameRun.Host(GameManager.GameMode.Multiplayer);
        GameManager gm = GameManager.Instance;
        Assert.True(GameRun.Until(() => gm.HasMatchStarted && GameRun.LocalPlayer() != null, 10f));
        GameRun.Run(1f);
        // V opens the skip ballot for everyone, and a single Y from the host is enough here to end
        // the match within five seconds.
        InputState.Tap(KeyCode.V);
        Step(2);
        Assert.True(gm.SkipVoteActive.Value);
        Assert.True(QuitHandler.IsSkipBallotOpen);
        InputState.Tap(KeyCode.Y);
        Assert.True(GameRun.Until(GameRun.ResultShown, 5f));
        Assert.True(gm.IsGameOver);
        Assert.False(gm.SkipVoteActive.Value);
        Assert.False(QuitHandler.IsSkipBallotOpen);
        log.NoExceptions();
        Engine.Reset();
    }

    [Fact]
    public void SkipVoteNoOrDeadlineCancels()
    {
        GameRun.Host(GameManager.GameMode.Multiplayer);
        GameManager gm = GameManager.Instance;
        Assert.True(GameRun.Until(() => gm.HasMatchStarted && GameRun.LocalPlayer() != null, 10f));
        PlayerController me = GameRun.LocalPlayer();
        InputState.Tap(KeyCode.V);
        Step(2);
        // N votes against, and the vote must close within two seconds.
        InputState.Tap(KeyCode.N);
        Assert.True(GameRun.Until(() => !gm.SkipVoteActive.Value, 2f));
        // A vote opens over the pause menu; when both have closed, the cursor is locked for play again.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // With the pause menu open, the second vote is started through the server RPC directly.
        InputState.Tap(KeyCode.Escape);
        Step();
        Assert.True(QuitHandler.IsOpen);
        me.RequestStartSkipVoteServerRpc();
        Step();
        Assert.True(gm.SkipVoteActive.Value);
        // The vote must still be open until one second before skipVoteWindowSeconds has passed and
        // closed within two seconds after, without ending the match.
        Assert.False(GameRun.Until(() => !gm.SkipVoteActive.Value, gm.skipVoteWindowSeconds - 1f));
        Assert.True(GameRun.Until(() => !gm.SkipVoteActive.Value, 2f));
        GameRun.Run(1f);
        Assert.False(gm.IsGameOver);
        InputState.Tap(KeyCode.Escape);
        Step();
        // Escape closes the pause menu; the cursor must be locked again once both the vote and the
        // menu are gone.
        Assert.False(QuitHandler.IsOpen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Engine.Reset();
    }

    [Fact]
    public void RecordIsWrittenAndShownAtGameOver()
    {
        GameRun.Host(GameManager.GameMode.Multiplayer, gm => gm.deathmatchTimeLimitSeconds = 8f);
        GameManager g = GameManager.Instance;
        Assert.True(GameRun.Until(() => g.HasMatchStarted && GameRun.LocalPlayer() != null, 10f));
        PlayerController me = GameRun.LocalPlayer();
        // 999 kills is set straight on the network variable so the result beats any stored record
        // and the game-over text announces one.
        me.Kills.Value = 999;
        Assert.True(GameRun.Until(GameRun.ResultShown, 15f));
        Assert.Contains("Single Player record", GameOverUI.Instance.finalScoreText.text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("kills", GameOverUI.Instance.finalScoreText.text);
        // Records persist in match_records.json under persistentDataPath, keyed by kind and
        // context joined with '|'.
        string file = Path.Combine(Application.persistentDataPath, "match_records.json");
        Assert.Contains("TeamDeathmatchKills|SinglePlayer", File.ReadAllText(file));

        // QUIT leaves for the menu with no result screen over it.
        GameOverUI.Instance.quitButton.GetComponent<Button>().onClick.Invoke();
        // A single frame after QUIT must already show the top-level menu with no result screen.
        Step();
        Assert.True(NetworkBootstrap.Instance.IsAtTopLevelMenu());
        Assert.False(GameRun.ResultShown());
        Engine.Reset();
    }

    [Fact]
    public void UnacceptableSavedNameIsReplaced()
    {
        // The name is typed on the main panel and kept for the next start.
        // An erased name is not kept, so every reader falls back to its default name.
        GameRun.Host(GameManager.GameMode.Multiplayer, _ =>
        {
            // This runs in the host setup callback before the match. "Ace" followed by three
            // backspaces leaves an empty name, which is not saved, so reading the key with a
            // default of "Player" returns "Player".
            InputState.Type("Ace"); Step(); InputState.Type("\b\b\b"); Step();
            Assert.Equal("Player", PlayerPrefs.GetString("PlayerDisplayName", "Player"));
            // Traced: "Adm", two backspaces leave "A", and "dm1n" makes "Adm1n".
            InputState.Type("Adm\b\bdm1n"); Step();
        });
        // The saved name stays as typed even though it is refused in play.
        Assert.Equal("Adm1n", PlayerPrefs.GetString(PlayerController.PlayerNamePrefsKey));
        Assert.True(GameRun.Until(() => GameRun.LocalPlayer() != null, 10f));
        Step(2);
        // In game the refused name is replaced by the "Pilot " form that
        // NameFilter.SafeReplacement produces.
        Assert.StartsWith("Pilot ", GameRun.LocalPlayer().PlayerName.Value);
        Engine.Reset();
    }

    /// <summary>GameRun.Boot(batchMode: true) with a server.cfg beside the data folder first.</summary>
    static NetworkBootstrap BootServer(string cfg)
    {
        // Resetting first keeps state from an earlier test out of the server boot.
        Engine.Reset();
        // A fixed seed makes random choices repeat between runs.
        UnityEngine.Random.InitState(1);
        // Batch mode is what the asserts below expect to make the bootstrap run as a dedicated
        // server with no client.
        Engine.BatchModeOverride = true;
        string root = Path.Combine(Path.GetTempPath(), "gametest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "server.cfg"), cfg);
        // GAME_DATA_DIR points at the new root so the server finds the server.cfg just written
        // there.
        Environment.SetEnvironmentVariable("GAME_DATA_DIR", root);
        Engine.Boot(typeof(GameManager).Assembly);
        // One step lets the bootstrap's startup run before its instance is returned.
        Engine.Step();
        return NetworkBootstrap.Instance;
    }

    [Fact]
    public void DedicatedServerPlaysTheRotationWithBotsAndLogsEvents()
    {
        using var log = new LogTap();
        // The config mixes a '#' line, spaced and unspaced key=value lines and a comma-separated
        // mode list; the asserts expect modes and bots to take effect.
        BootServer("# test\nmodes = Juggernaut, Multiplayer\nbots=5\npresence_seconds=4\n");
        GameManager gm = GameManager.Instance;
        gm.deathmatchTimeLimitSeconds = 6f;
        Assert.True(NetworkBootstrap.IsDedicatedServer && NetworkBootstrap.MatchRotationActive);
        Assert.True(InstanceFinder.ServerManager.Started);
        // Server only: no client is started and no local player exists.
        Assert.False(InstanceFinder.ClientManager.Started);
        Assert.True(GameRun.Until(() => gm.HasMatchStarted && Bots() == 5, 10f));
        Assert.Null(GameRun.LocalPlayer());
        Assert.Equal(GameManager.GameMode.Juggernaut, gm.Mode.Value);
        Assert.True(GameRun.Until(() => gm.IsGameOver, 15f));
        // After the first game over, the rotation's next entry, Multiplayer, must begin within
        // thirty seconds with at least four bots.
        Assert.True(GameRun.Until(() => !gm.IsGameOver && gm.Mode.Value == GameManager.GameMode.Multiplayer, 30f));
        Assert.True(Bots() >= 4);

        // The log is read from the parent of Application.dataPath. Two match_start lines mean one
        // per match so far, and presence_seconds=4 gives a presence line within this run.
        string events = File.ReadAllText(Path.Combine(Directory.GetParent(Application.dataPath).FullName, "events.jsonl"));
        Assert.Contains("\"server_start\"", events);
        Assert.Equal(2, events.Split('\n').Count(l => l.Contains("\"match_start\"")));
        Assert.Contains("\"presence\"", events);
        log.NoExceptions();
        Engine.Reset();
    }

    [Fact]
    public void JoiningAnotherAddressIsRefusedAndTheMenuStays()
    {
        using var log = new LogTap();
        NetworkBootstrap nb = GameRun.Boot();
        nb.joinButton.onClick.Invoke();
        Step();
        Assert.True(nb.joinPanel.activeInHierarchy);
        // Backspaces as many as the prefilled address's length clear the field before the new
        // address is typed.
        InputState.Type(new string('\b', nb.joinAddress.Length) + "203.0.113.7");
        Step();
        InputState.Tap(KeyCode.Return);
        Step(2);
        // The port 7770 is appended to the typed address in the log line. The refusal must leave
        // the client stopped and the menu at its top level.
        Assert.Equal(1, log.Count("203.0.113.7:7770 refused"));
        Assert.Contains("Could not connect to 203.0.113.7", nb.statusText.text);
        Assert.False(InstanceFinder.ClientManager.Started);
        Assert.True(nb.gameObject.activeSelf && nb.IsAtTopLevelMenu());
        Engine.Reset();
    }

    [Fact]
    public void PauseMenuSettingsHelpAndLeaveToMenu()
    {
        using var log = new LogTap();
        NetworkBootstrap nb = GameRun.Host(GameManager.GameMode.Multiplayer, gm => gm.deathmatchTimeLimitSeconds = 8f);
        Assert.True(GameRun.Until(() => GameRun.LocalPlayer() != null && Bots() >= 3, 10f));
        QuitHandler quit = UnityEngine.Object.FindObjectOfType<QuitHandler>();
        PlayerController me = GameRun.LocalPlayer();

        // Spectate: the seat is refilled by a bot placed at its spawn, so the free camera does not
        // open over the map's origin (the camera sits 96 m behind its focus).
        quit.SpectateFromPause();
        // The spectate request is applied over later frames, so the test waits up to two seconds
        // for IsSpectating.
        Assert.True(GameRun.Until(() => me.IsSpectating.Value, 2f));
        Step();
        Vector3 cam = me.playerCamera.transform.position;
        // Measures the camera's horizontal distance from the point at x 0, z 96 and needs it above
        // 300 m.
        Assert.True(new Vector2(cam.x, cam.z - 96f).magnitude > 300f, "camera at " + cam);

        // H opens the help overlay. Escape then closes only the overlay, and a frame later the
        // pause menu must still be shut.
        InputState.Tap(KeyCode.H);
        Step();
        Assert.True(HelpOverlay.IsOpen);
        InputState.Tap(KeyCode.Escape);
        Step();
        Assert.False(HelpOverlay.IsOpen);
        Step();
        Assert.False(QuitHandler.IsOpen);

        // A further Escape opens the pause menu, whose confirm panel holds the settings controls.
        InputState.Tap(KeyCode.Escape);
        Step();
        Assert.True(QuitHandler.IsOpen && quit.confirmPanel.activeSelf);
        // Changing the slider and toggles writes PlayerPrefs at once, with no save step, as the
        // three reads below require.
        quit.confirmPanel.GetComponentsInChildren<Slider>(true)[0].value = 0.25f;
        Toggle[] toggles = quit.confirmPanel.GetComponentsInChildren<Toggle>(true);
        toggles.First(t => t.name == "MuteToggle").isOn = true;
        toggles.First(t => t.name == "NamesToggle").isOn = false;
        Assert.Equal(0.25f, PlayerPrefs.GetFloat("MasterVolume", 1f));
        Assert.Equal(1, PlayerPrefs.GetInt("MusicMuted", 0));
        Assert.Equal(0, PlayerPrefs.GetInt("PlayerNameplates", 1));

        // YesButton leaves for the menu: server and client must both stop and no player controller
        // may remain.
        quit.confirmPanel.GetComponentsInChildren<Button>(true).First(b => b.name == "YesButton").onClick.Invoke();
        Step();
        Assert.False(QuitHandler.IsOpen);
        Assert.True(nb.gameObject.activeSelf && nb.mainPanel.activeSelf && nb.IsAtTopLevelMenu());
        Assert.False(InstanceFinder.ServerManager.Started);
        Assert.False(InstanceFinder.ClientManager.Started);
        Assert.DoesNotContain(PlayerController.Active, p => p != null);

        // The menu starts a fresh session afterwards, with no clock, decoys or result until GO.
        nb.singlePlayerButton.onClick.Invoke();
        GameRun.Run(10f);
        // A remaining time of -1 shows no clock has been started before GO, and no spawn errors
        // may be logged.
        Assert.Equal(-1, GameManager.Instance.MatchSecondsRemaining.Value);
        Assert.False(GameRun.ResultShown());
        Assert.Equal(0, log.Count("Cannot spawn"));
        nb.goButton.onClick.Invoke();
        Assert.True(GameRun.Until(() => GameManager.Instance.HasMatchStarted && GameRun.LocalPlayer() != null && Bots() >= 3, 10f));
        // Exactly one human player is present; every other seat is a bot.
        Assert.Single(PlayerController.Active, p => p != null && !p.IsBot);
        Engine.Reset();
    }

    [Fact]
    public void ChatStripsMarkupAndRateLimits()
    {
        using var log = new LogTap();
        GameRun.Host(GameManager.GameMode.Multiplayer);
        Assert.True(GameRun.Until(() => GameRun.LocalPlayer() != null, 10f));
        PlayerController me = GameRun.LocalPlayer();
        // Traced: "  <b>one</b>\ntwo  " is trimmed, loses its '<' and '>' characters, and has its
        // newline turned to a space, giving "bone/b two". "too soon" arrives inside the rate limit
        // and is dropped.
        me.SendChatServerRpc("  <b>one</b>\ntwo  ");
        me.SendChatServerRpc("too soon");
        GameRun.Run(1f);
        me.SendChatServerRpc("   ");
        // After one second "later" gets through and is logged once.
        me.SendChatServerRpc("later");
        Assert.Equal(1, log.Count($"[Chat] {me.PlayerName.Value}: bone/b two"));
        Assert.Equal(0, log.Count("too soon"));
        Assert.Equal(1, log.Count($"[Chat] {me.PlayerName.Value}: later"));
        Engine.Reset();
    }

    [Fact]
    public void RotationOnlyPicksMapsTheModeCanBePlayedOn()
    {
        NetworkBootstrap nb = GameRun.Boot();
        var seen = new System.Collections.Generic.HashSet<string>();
        // Over 28 rotation steps, each peek must equal the mode actually advanced to. Each
        // overridden map must not be banned for its mode, and gauntlet-ring modes must get maps
        // with a gauntlet course.
        for (int i = 0; i < 28; i++)
        {
            GameManager.GameMode peek = nb.PeekNextMode();
            GameManager.GameMode mode = nb.AdvanceModeRotationAndGetMode();
            Assert.Equal(peek, mode);
            string map = nb.OverrideMapForMode(mode, nb.AdvanceMapRotationAndGetId());
            Assert.False(GameManager.MapIsBannedForMode(mode, map), mode + " on " + map);
            if (GameManager.ModeUsesGauntletRings(mode)) Assert.True(GameManager.MapHasGauntletCourse(map), mode + " on " + map);
            seen.Add(map);
        }
        // More than one distinct map shows the map rotation really advances.
        Assert.True(seen.Count > 1);
        Engine.Reset();
    }

    [Fact]
    public void NameFilterFoldsDisguisesAndRefusesMarkup()
    {
        // An empty name is acceptable; disguised spellings and names containing markup are
        // refused.
        Assert.True(NameFilter.IsAcceptable(""));
        Assert.True(NameFilter.IsAcceptable("Ace Pilot 7"));
        Assert.False(NameFilter.IsAcceptable("F.u.C-k"));
        Assert.False(NameFilter.IsAcceptable("m0d3rat0r"));
        Assert.False(NameFilter.IsAcceptable("<b>Bob"));
        Assert.Matches(@"^Pilot \d{4}$", NameFilter.SafeReplacement());
    }

    [Fact]
    public void MatchRecordsKeepTheBestEachWayRound()
    {
        // A fresh GUID scope keeps these records apart from any already held in the process-wide
        // table.
        string scope = Guid.NewGuid().ToString("N");
        var ctx = MatchRecords.Context.Hosted;
        // For fastest lap, lower wins. A slower time and a tie are both refused, so a tie keeps
        // the first holder. 40 then beats 50 and reports 50 as the previous value.
        Assert.True(MatchRecords.Submit(MatchRecords.Kind.RaceFastestLap, ctx, 50, "A", out _, scope));
        Assert.False(MatchRecords.Submit(MatchRecords.Kind.RaceFastestLap, ctx, 60, "B", out _, scope));
        Assert.False(MatchRecords.Submit(MatchRecords.Kind.RaceFastestLap, ctx, 50, "B", out _, scope));
        Assert.True(MatchRecords.Submit(MatchRecords.Kind.RaceFastestLap, ctx, 40, "C", out var prev, scope));
        Assert.Equal(50, prev.Value);
        // For score, higher wins. A zero score is refused even in a scope with no record yet.
        Assert.True(MatchRecords.Submit(MatchRecords.Kind.MissileCommandScore, ctx, 10, "A", out _, scope));
        Assert.False(MatchRecords.Submit(MatchRecords.Kind.MissileCommandScore, ctx, 5, "B", out _, scope));
        Assert.False(MatchRecords.Submit(MatchRecords.Kind.MissileCommandScore, ctx, 0, "B", out _, scope + "x"));
        MatchRecords.Record r = MatchRecords.Get(MatchRecords.Kind.RaceFastestLap, ctx, scope);
        Assert.Equal("C", r.PlayerName);
        // Records are kept per context, so the Hosted lap record is not visible under Server.
        Assert.False(MatchRecords.Get(MatchRecords.Kind.RaceFastestLap, MatchRecords.Context.Server, scope).Exists);
    }
}
