using System;
using System.IO;
using UnityEngine;
using UnityEngine.Host;

/// <summary>Starts the game the way the runner does (the start class, then frames) for a test.</summary>
public static class GameRun
{
    /// <summary>A fresh engine, a fresh data folder, then the game's own start.</summary>
    public static NetworkBootstrap Boot(bool batchMode = false)
    {
        Engine.Reset();
        // One seed for every boot, so a test plays the same game on every run and in any order.
        UnityEngine.Random.InitState(1);
        Engine.BatchModeOverride = batchMode;
        Environment.SetEnvironmentVariable("GAME_DATA_DIR",
            Path.Combine(Path.GetTempPath(), "gametest_" + Guid.NewGuid().ToString("N")));
        // Finished races are posted to loopback, never to the stats page's real address.
        if (Environment.GetEnvironmentVariable("RACE_STATS_URL") == null)
            Environment.SetEnvironmentVariable("RACE_STATS_URL", "http://127.0.0.1:9/stats/api/race");
        Engine.Boot(typeof(GameManager).Assembly);
        Engine.Step();
        return NetworkBootstrap.Instance;
    }

    /// <summary>Single player from the menu: the waiting panel, the mode and map, then GO.</summary>
    /// <param name="configure">Sets inspector values on the scene's GameManager before GO.</param>
    public static NetworkBootstrap Host(GameManager.GameMode mode, Action<GameManager> configure = null, string map = null)
    {
        NetworkBootstrap nb = Boot();
        configure?.Invoke(GameManager.Instance);
        nb.StartSinglePlayer();
        Until(() => nb.hostWaitingPanel.activeInHierarchy, 15f);
        nb.SelectModeForTest(mode, map ?? RaceTracks.MapIds()[0]);
        nb.ConfirmStartHostedMatch();
        return nb;
    }

    /// <summary>Runs frames until the condition holds or the game-time limit passes; returns the condition.</summary>
    public static bool Until(Func<bool> done, float seconds)
    {
        float end = Time.time + seconds;
        while (!done() && Time.time < end) Engine.Step();
        return done();
    }

    public static void Run(float seconds) => Until(() => false, seconds);

    public static PlayerController LocalPlayer()
    {
        foreach (PlayerController p in PlayerController.Active)
            if (p != null && p.IsOwner && !p.IsBot) return p;
        return null;
    }

    public static bool ResultShown() => GameOverUI.Instance != null && GameOverUI.Instance.IsShowing;
}
