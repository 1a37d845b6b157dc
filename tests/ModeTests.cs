using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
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

        // Only its owner sets a missile off: the player's call on a bot's missile is refused.
        PlayerController me = GameRun.LocalPlayer();
        Missile theirs = null;
        Assert.True(GameRun.Until(() => (theirs = Missile.Active.FirstOrDefault(m => m.ShooterGun != me.Gun)) != null, 30f));
        theirs.RequestSelfDestructServerRpc();
        Assert.True(theirs.IsSpawned);
        Assert.True(GameRun.Until(() => me.Gun.CanFire && !me.IsLocked.Value, 10f));
        me.Gun.ServerFire(me.transform.rotation);
        Missile mine = me.Gun.ActiveMissile;
        mine.RequestSelfDestructServerRpc();
        Assert.False(mine.IsSpawned);
        Assert.True(GameRun.Until(GameRun.ResultShown, 400f));
        Assert.True(GameManager.Instance.IsGameOver);
        string winner = GameManager.Instance.Team1Score.Value >= 3 ? "Red" : "Blue";
        Assert.Equal("GAME OVER\n" + winner + " Team Wins!", GameOverUI.Instance.winnerText.text);
        Engine.Reset();
    }

    /// <summary>
    /// Battle royale: the bridges are up, Play Again is refused while the match runs, the clock
    /// ends it on the standings, and Play Again then starts the next match.
    /// </summary>
    [Fact]
    public void BattleRoyaleEndsOnTheClockAndPlayAgainStartsTheNext()
    {
        GameRun.Host(GameManager.GameMode.BattleRoyale, gm => { gm.deathmatchTimeLimitSeconds = 15f; gm.scoreToWin = 100; });
        GameManager gm = GameManager.Instance;
        GameRun.Run(1f);
        Assert.NotEmpty(gm.ActiveCanyonBridges);
        gm.AddScore(2, 50);
        gm.RequestRestartServerRpc();
        Assert.True(gm.Team2Score.Value >= 50);

        Assert.True(GameRun.Until(GameRun.ResultShown, 20f));
        Assert.True(gm.Team2Score.Value > gm.Team1Score.Value);
        Assert.Contains("Blue Team Wins!", GameOverUI.Instance.winnerText.text);

        // The end screen's PLAY AGAIN button.
        GameOverUI.Instance.playAgainButton.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Engine.Step();
        Assert.False(GameRun.ResultShown());
        Assert.False(gm.IsGameOver);
        Assert.Equal(0, gm.Team2Score.Value);
        Assert.Equal(15, gm.MatchSecondsRemaining.Value);
        Engine.Reset();
    }

    /// <summary>
    /// The dedicated server: a team battle ends on its clock, the rotation's next match (a
    /// juggernaut) follows the countdown, and that too ends on its clock.
    /// </summary>
    [Fact]
    public void DedicatedServerChainsTheNextMatchAfterTheCountdown()
    {
        GameRun.Boot(batchMode: true);
        GameManager gm = GameManager.Instance;
        gm.deathmatchTimeLimitSeconds = 5f;
        gm.dedicatedServerRestartDelay = 3f;
        Assert.True(GameRun.Until(() => gm.HasMatchStarted, 10f));
        GameManager.GameMode first = gm.Mode.Value;
        Assert.True(GameRun.Until(() => gm.IsGameOver, 10f));
        Assert.True(GameRun.ResultShown());
        Assert.StartsWith("Next Game Starts in", GameOverUI.Instance.countdownText.text);
        Assert.True(GameRun.Until(() => !gm.IsGameOver, 5f));
        Assert.Equal(GameManager.GameMode.Multiplayer, first);
        Assert.Equal(GameManager.GameMode.Juggernaut, gm.Mode.Value);
        Assert.False(GameRun.ResultShown());

        // Juggernaut's clock ends it on the players' own scores.
        Assert.True(GameRun.Until(GameRun.ResultShown, 10f));
        Assert.StartsWith("GAME OVER\n", GameOverUI.Instance.winnerText.text);
        Engine.Reset();
    }

    /// <summary>Flags challenge: a flag is collected for a point, the third death ends it, and the run joins the top 5.</summary>
    [Fact]
    public void FlagsChallengeEndsAfterThreeLivesWithTheTopFive()
    {
        GameRun.Host(GameManager.GameMode.PracticeFlags, gm => gm.flagsChallengeSpawnInterval = 5f);
        GameManager gm = GameManager.Instance;
        PlayerController me = GameRun.LocalPlayer();
        GameRun.Run(1f);
        Assert.True(GameRun.Until(() => UnityEngine.Object.FindObjectsOfType<BonusFlag>().Length > 0, 10f));
        me.transform.position = UnityEngine.Object.FindObjectsOfType<BonusFlag>()[0].transform.position;
        Assert.True(GameRun.Until(() => gm.Team1Score.Value == 1, 2f));
        // A bot's death on the player's team spends none of the player's lives.
        Assert.True(PlayerController.Active.First(p => p.IsBot && p.Team.Value == 1).Die(0f, ignoreInvincibility: true));
        Assert.Equal(0, gm.FlagsChallengeDeaths.Value);

        // An enemy bot's missile takes the player's three lives.
        PlayerController enemy = PlayerController.Active.First(p => p.Team.Value == 2);
        Assert.True(GameRun.Until(() =>
        {
            if (GameRun.ResultShown()) return true;
            if (!me.IsDying) BlastAt(enemy, me);
            return false;
        }, 60f));
        Assert.Equal(3, gm.FlagsChallengeDeaths.Value);
        Assert.StartsWith("CHALLENGE COMPLETE\nFlags Collected: 1", GameOverUI.Instance.winnerText.text);
        Assert.StartsWith("1|", PlayerPrefs.GetString("FlagsTopScores", ""));
        Engine.Reset();
    }

    /// <summary>
    /// Gauntlet time trial: the human races first (the test flies the missile through each
    /// ring), then each bot in turn; the leaderboard ranks by time and the map's best is kept.
    /// </summary>
    [Fact]
    public void GauntletTimeTrialRanksRacersAndKeepsTheMapBest()
    {
        HostAfterASecond(GameManager.GameMode.PracticeGauntlet, nb => nb.RotationGauntletBots = 1);
        GameManager gm = GameManager.Instance;
        PlayerController me = GameRun.LocalPlayer();
        Assert.True(me.IsGauntletTurnActive.Value);
        Assert.DoesNotContain(PlayerController.Active, p => p != me && p.IsGauntletTurnActive.Value);

        Assert.True(GameRun.Until(() => !me.IsLocked.Value, 5f));
        me.Gun.ServerFire(Quaternion.identity);
        Missile m = me.Gun.ActiveMissile;
        Assert.True(GameRun.Until(() =>
        {
            Transform ring = gm.GetGauntletCheckpointFor(me);
            if (ring == null || m == null) return true;
            Vector3 dir = (ring.position - m.transform.position).normalized;
            m.transform.SetPositionAndRotation(ring.position - dir * 2f, Quaternion.LookRotation(dir));
            return false;
        }, 10f));
        Assert.True(me.GauntletBestTime.Value > 0f);

        Assert.True(GameRun.Until(GameRun.ResultShown, 200f));
        Assert.Equal("COURSE COMPLETE", GameOverUI.Instance.winnerText.text);
        string[] ranks = GameOverUI.Instance.scoreboardContainer.GetComponentsInChildren<TMP_Text>()
            .Select(t => t.text).Where(t => t.StartsWith("1. ") || t.StartsWith("2. ")).ToArray();
        Assert.Equal(2, ranks.Length);
        Assert.Contains("Player", ranks[0]);
        Assert.Equal(me.GauntletBestTime.Value, PlayerPrefs.GetFloat("GauntletBestTime_" + gm.SelectedMap.Value, -1f));
        Assert.All(PlayerController.Active, p => Assert.True(p.GauntletRunsUsed.Value == 1));

        // PLAY AGAIN races the same field again: the one bot, seated once.
        GameOverUI.Instance.playAgainButton.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        GameRun.Run(1f);
        Assert.Single(PlayerController.Active, p => p.IsBot && p.GauntletRunsUsed.Value == 0);
        Assert.Equal(2, PlayerController.Active.Count);
        Engine.Reset();
    }

    /// <summary>A run whose missile ends after the first ring is a DNF, and the next racer's turn starts at once.</summary>
    [Fact]
    public void GauntletRunEndingMidCourseIsADnfAndHandsOver()
    {
        HostAfterASecond(GameManager.GameMode.PracticeGauntlet, nb => nb.RotationGauntletBots = 1);
        GameManager gm = GameManager.Instance;
        PlayerController me = GameRun.LocalPlayer();
        PlayerController bot = PlayerController.Active.Single(p => p.IsBot);
        Assert.True(GameRun.Until(() => !me.IsLocked.Value, 5f));
        me.Gun.ServerFire(Quaternion.identity);
        Missile m = me.Gun.ActiveMissile;
        Transform ring = gm.GetGauntletCheckpointFor(me);
        Vector3 dir = (ring.position - m.transform.position).normalized;
        m.transform.SetPositionAndRotation(ring.position - dir * 2f, Quaternion.LookRotation(dir));
        Assert.True(GameRun.Until(() => me.GauntletCheckpointIndex.Value == 1, 1f));
        Assert.True(me.GauntletAttemptStartTime.Value >= 0f);

        m.ForceExplodeNow();
        Assert.False(me.IsGauntletTurnActive.Value);
        Assert.True(bot.IsGauntletTurnActive.Value);
        Assert.Equal(-1f, me.GauntletBestTime.Value);
        Assert.Equal(1, me.GauntletRunsUsed.Value);

        // The minimap shows the whole field here: the bot's missile has its dot on either half.
        MinimapUI map = me.GetComponent<MinimapUI>();
        int Dots() => map.mapArea.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("IncomingMissileDot"));
        Assert.True(GameRun.Until(() => bot.Gun.ActiveMissile != null, 10f));
        foreach (float z in new[] { 500f, -800f })
        {
            bot.Gun.ActiveMissile.transform.position = new Vector3(500f, 60f, z);
            Engine.Step();
            Assert.Equal(1, Dots());
        }
        Engine.Reset();
    }

    /// <summary>A racer who queues during a finish's fireworks waits for them; the turns still run one at a time.</summary>
    [Fact]
    public void GauntletRacerQueuedDuringTheFinishShowWaitsForIt()
    {
        HostAfterASecond(GameManager.GameMode.PracticeGauntlet, nb => nb.RotationGauntletBots = 1);
        GameManager gm = GameManager.Instance;
        PlayerController me = GameRun.LocalPlayer();
        PlayerController bot = PlayerController.Active.Single(p => p.IsBot);
        Assert.True(GameRun.Until(() => !me.IsLocked.Value, 5f));
        gm.OnGauntletRunEnded(me, true, 30f);

        // The player steps out and back in while the fireworks play.
        me.RequestSpectateServerRpc();
        me.RequestEnterBattleServerRpc(1);
        Assert.False(bot.IsGauntletTurnActive.Value);
        Assert.True(GameRun.Until(() => bot.IsGauntletTurnActive.Value, 15f));
        Assert.False(me.IsGauntletTurnActive.Value);
        Engine.Reset();
    }

    /// <summary>
    /// Juggernaut: a crown is handed out at the start, only a kill of its carrier takes it, and
    /// the first to the target score wins.
    /// </summary>
    [Fact]
    public void JuggernautCrownChangesHandsAndTheTargetScoreWins()
    {
        GameRun.Host(GameManager.GameMode.Juggernaut, gm => gm.juggernautScoreToWin = 2);
        PlayerController Carrier() => PlayerController.Active.FirstOrDefault(p => p.IsJuggernaut.Value);
        Assert.True(GameRun.Until(() => Carrier() != null, 2f));
        // Through the crown's shield and grace, blasts on the new carrier leave the crown where it is.
        PlayerController first = Carrier(), other = PlayerController.Active.First(p => p != first);
        Assert.False(GameRun.Until(() =>
        {
            if (other.Gun.CanFire) BlastAt(other, first);
            return !first.IsJuggernaut.Value;
        }, 2f));

        // Once they are worn down, the kill takes the crown.
        PlayerController thief = null, robbed = null;
        Assert.True(GameRun.Until(() =>
        {
            PlayerController carrier = Carrier();
            if (thief != null) return true;
            if (carrier == null || carrier.IsDying) return false;
            PlayerController shooter = PlayerController.Active.FirstOrDefault(p => p != carrier && p.Gun.CanFire && !p.IsDying);
            if (shooter == null) return false;
            BlastAt(shooter, carrier);
            if (carrier.IsDying) { thief = shooter; robbed = carrier; }
            return thief != null;
        }, 30f));
        Assert.True(thief.IsJuggernaut.Value);
        Assert.False(robbed.IsJuggernaut.Value);

        Assert.True(GameRun.Until(GameRun.ResultShown, 150f));
        PlayerController winner = PlayerController.Active.OrderByDescending(p => p.JuggernautScore.Value).First();
        // A kill bonus can carry the winner past the target.
        Assert.True(winner.JuggernautScore.Value >= 2);
        Assert.Contains(winner.PlayerName.Value + " Wins!", GameOverUI.Instance.winnerText.text);
        Engine.Reset();
    }

    /// <summary>Gauntlet battle: bots claim rings, and when the clock runs out the most rings wins.</summary>
    [Fact]
    public void GauntletBattleMostRingsWinsOnTheClock()
    {
        GameRun.Host(GameManager.GameMode.GauntletBattle, gm => gm.gauntletBattleTimeLimitSeconds = 30f);
        Assert.True(GameRun.Until(GameRun.ResultShown, 35f));
        int top = PlayerController.Active.Max(p => p.GauntletBattleRings.Value);
        Assert.True(top > 0);
        PlayerController[] leaders = PlayerController.Active.Where(p => p.GauntletBattleRings.Value == top).ToArray();
        if (leaders.Length == 1)
            Assert.StartsWith("GAME OVER\n" + leaders[0].PlayerName.Value + " Wins!", GameOverUI.Instance.winnerText.text);
        else
            Assert.Equal("GAME OVER\nIt's a Tie!", GameOverUI.Instance.winnerText.text);
        Engine.Reset();
    }

    // ─── Rules the modes rest on ─────────────────────────────────────────────

    /// <summary>
    /// A blast on an enemy scores for the shooter's team; not on one already dying or shielded,
    /// and a blast that catches the shooter costs their team a point.
    /// </summary>
    [Fact]
    public void MissileBlastScoresOnlyRealKillsAndPunishesSelfBlasts()
    {
        GameRun.Host(GameManager.GameMode.Multiplayer, gm => gm.scoreToWin = 100);
        GameManager gm = GameManager.Instance;
        GameRun.Run(3f);
        PlayerController me = GameRun.LocalPlayer();
        int myTeam = me.Team.Value;
        int Score() => myTeam == 1 ? gm.Team1Score.Value : gm.Team2Score.Value;
        PlayerController Enemy() => PlayerController.Active.First(p => p.Team.Value != myTeam && !p.IsDying);

        // Returns what the blast did to the team score.
        int Blast(PlayerController victim)
        {
            Assert.True(GameRun.Until(() => me.Gun.CanFire && !me.IsLocked.Value, 10f));
            int before = Score();
            BlastAt(me, victim);
            return Score() - before;
        }

        PlayerController victim = Enemy();
        Assert.Equal(1, Blast(victim));
        Assert.True(victim.IsDying);
        Assert.Equal(1, me.Kills.Value);

        Assert.Equal(0, Blast(victim));
        Assert.Equal(1, me.Kills.Value);

        victim = Enemy();
        victim.GrantShield();
        Assert.Equal(0, Blast(victim));
        Assert.False(victim.HasShield.Value);
        Assert.False(victim.IsDying);

        // The shooter's own blast counts once the missile has flown far enough.
        gm.AddScore(myTeam, 1);
        Assert.True(GameRun.Until(() => me.Gun.CanFire && !me.IsLocked.Value, 10f));
        me.Gun.ServerFire(me.transform.rotation * Quaternion.Euler(-15f, 0f, 0f));
        Missile m = me.Gun.ActiveMissile;
        GameRun.Run(1.5f);
        int score = Score();
        m.transform.position = me.transform.position + Vector3.up;
        m.ForceExplodeNow();
        Assert.Equal(score - 1, Score());
        Assert.True(me.IsDying);
        Assert.Equal(0, me.Kills.Value);

        // The kill that wins the match is on the end screen.
        Assert.True(GameRun.Until(() => me.Gun.CanFire && !me.IsLocked.Value, 20f));
        gm.AddScore(myTeam, 99 - Score());
        Assert.Equal(1, Blast(Enemy()));
        string[] rows = GameOverUI.Instance.scoreboardContainer.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
        Assert.Equal("1 kill", rows[Array.FindIndex(rows, t => t.Contains(me.PlayerName.Value)) + 1]);
        Engine.Reset();
    }

    /// <summary>
    /// Each team's buff: the other team passes through it, the collector gets its effect, and
    /// once that ends the next buff spawns after the delay.
    /// </summary>
    [Fact]
    public void TeamBuffIsTakenByItsTeamAndRespawnsAfterTheEffect()
    {
        GameRun.Host(GameManager.GameMode.Multiplayer, gm =>
        {
            gm.scoreToWin = 100;
            gm.shieldBuffFirstSpawnDelay = 1f;
            gm.buffRespawnDelay = 2f;
        });
        PlayerController me = GameRun.LocalPlayer();
        int myTeam = me.Team.Value;
        BuffPickup Mine() => BuffPickup.Active.FirstOrDefault(b => b.Team.Value == myTeam);
        Assert.True(GameRun.Until(() => Mine() != null && BuffPickup.Active.Count == 2, 3f));
        BuffPickup buff = Mine();

        PlayerController enemy = PlayerController.Active.First(p => p.Team.Value != myTeam);
        enemy.transform.position = buff.transform.position;
        GameRun.Run(0.1f);
        Assert.True(buff != null);

        me.shieldDuration = me.speedBoostDuration = me.xrayDuration = 1f;
        me.transform.position = buff.transform.position;
        Assert.True(GameRun.Until(() => buff == null, 1f));
        bool buffed = me.HasShield.Value || me.HasSpeedBoost.Value || me.HasDoubleDamage.Value || me.HasXRay.Value;
        Assert.True(buffed || UnityEngine.Object.FindObjectsOfType<DecoyMissile>().Length > 0);
        // The buff's screen overlay shows under the player's camera.
        Engine.Step();
        Assert.Equal(buffed, me.playerCamera.GetComponentsInChildren<Transform>().Any(t => t.name.Contains("Overlay")));
        if (me.HasDoubleDamage.Value) me.Gun.ServerFire(me.transform.rotation);

        GameRun.Run(1.5f);
        Assert.Null(Mine());
        Assert.True(GameRun.Until(() => Mine() != null, 2f));
        Engine.Reset();
    }

    /// <summary>
    /// The shooter's missile (fired now unless one is in flight) is carried to the victim and
    /// goes off there.
    /// </summary>
    static void BlastAt(PlayerController shooter, PlayerController victim)
    {
        if (shooter.Gun.CanFire) shooter.Gun.ServerFire(shooter.transform.rotation);
        Missile m = shooter.Gun.ActiveMissile;
        m.transform.position = victim.transform.position + Vector3.up;
        m.ForceExplodeNow();
    }

    /// <summary>GameRun.Host, with the second a person takes on the waiting panel before GO.</summary>
    static void HostAfterASecond(GameManager.GameMode mode, Action<NetworkBootstrap> configure)
    {
        NetworkBootstrap nb = GameRun.Boot();
        configure(nb);
        nb.StartSinglePlayer();
        GameRun.Until(() => nb.hostWaitingPanel.activeInHierarchy, 15f);
        nb.SelectModeForTest(mode, RaceTracks.MapIds()[0]);
        GameRun.Run(1f);
        nb.ConfirmStartHostedMatch();
    }
}
