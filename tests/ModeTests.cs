using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// <summary>Each mode, hosted from the menu, plays to its own end with bots and shows its result.</summary>
public class ModeTests
{
    [Fact]
    public void TeamBattleEndsWithTheResultScreen()
    {
        GameRun.Host(GameManager.GameMode.Multiplayer, gm => gm.scoreToWin = 3);
        Assert.True(GameRun.Until(() => GameManager.Instance.HasMatchStarted, 10f));
        Assert.True(PlayerController.Active.Count > 1);
        Assert.True(GameRun.Until(GameRun.ResultShown, 400f));
        Assert.True(GameManager.Instance.IsGameOver);
        Engine.Reset();
    }
}
