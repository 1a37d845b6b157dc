using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using Xunit;

/// <summary>Missile Command hosted from the menu with assist bots, and the rules its rounds rest on.</summary>
public class MissileCommandTests
{
    /// <summary>Turns the local player's view onto a point with one frame of mouse movement.</summary>
    static void LookAt(PlayerController p, Vector3 point)
    {
        Vector3 d = point - p.cameraHolder.position;
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        float nowPitch = -Mathf.Asin(Mathf.Clamp(p.cameraHolder.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        InputState.SetAxis("Mouse X", Mathf.DeltaAngle(p.transform.eulerAngles.y, yaw) / p.sensitivity);
        InputState.SetAxis("Mouse Y", (nowPitch - pitch) / p.sensitivity);
        Engine.Step();
        InputState.ClearAxis("Mouse X");
        InputState.ClearAxis("Mouse Y");
    }

    /// <summary>Runs a job with the game's log (Console) caught, passes the log on, and fails on a logged exception.</summary>
    static void NoExceptionsIn(Action job)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { job(); }
        finally { Console.SetOut(console); console.Write(log.ToString()); Engine.Reset(); }
        Assert.DoesNotContain("Exception: ", log.ToString());
    }

    [Fact]
    public void RunGoesThroughRoundsWithEveryThreatAndEndsWithResultAndRecord() => NoExceptionsIn(() =>
    {
        GameRun.Host(GameManager.GameMode.MissileCommand, gm =>
        {
            // A small board, short phases, a light first round and every threat from round 1.
            MissileCommandDirector d = MissileCommandDirector.Instance;
            d.metroCount = 4;
            d.buildingsPerMetro = 1;
            d.volleyBase = 1;
            d.volleyPerRound = 10;
            d.firstBriefingSeconds = 1f;
            d.briefingSeconds = 1f;
            d.roundTallySeconds = 1f;
            d.endScreenDelaySeconds = 1f;
            d.siloHoldMaxSeconds = 3f;
            d.normalTuning.smartBombFirstLevel = 1;
            d.escalationTable = new[] { new MissileCommandDirector.EscalationStep { fromRound = 1, bombers = 1, satellites = 1, spidersPerBomber = 2 } };
        });
        MissileCommandDirector mcd = MissileCommandDirector.Instance;
        PlayerController me = GameRun.LocalPlayer();
        InterceptorBattery battery = me.GetComponent<InterceptorBattery>();
        Assert.True(PlayerController.Active.Count > 1);
        bool tally = false, carrier = false, smart = false, spider = false;
        Func<bool> watch = () =>
        {
            tally |= mcd.PhaseNow == MissileCommandDirector.Phase.RoundTally;
            carrier |= McCarrier.Active.Count > 0;
            smart |= McSmartBomb.Active.Count > 0;
            spider |= McGroundAttacker.Active.Count > 0;
            return GameRun.ResultShown();
        };

        // The briefing, then the laser: hold RMB.
        Assert.True(GameRun.Until(() => mcd.PhaseNow == MissileCommandDirector.Phase.Briefing, 5f));
        Assert.StartsWith($"ROUND 1 — {mcd.VolleySizeThisRound.Value} INBOUND", AnnouncementUI.Instance.messageText.text);
        InputState.HoldMouse(1);
        Assert.True(GameRun.Until(() => battery.LaserOn.Value, 0.5f));
        GameRun.Until(watch, 0.3f);
        InputState.ReleaseMouse(1);
        Assert.True(battery.LaserCharge.Value < 1f);

        // The battery: aim the mouse at a warhead in range and click LMB until something is shot down.
        bool fired = false;
        float until = Time.time + 120f;
        while (me.McIntercepts.Value == 0 && !watch() && Time.time < until)
        {
            IncomingMissile target = null;
            float nearest = battery.shotRange * 0.8f;
            foreach (IncomingMissile m in IncomingMissile.Active)
            {
                float dist = m != null ? Vector3.Distance(m.transform.position, me.cameraHolder.position) : float.MaxValue;
                if (dist < nearest) { nearest = dist; target = m; }
            }
            if (target == null || me.McBatteryAmmo.Value == 0) { GameRun.Until(watch, 0.2f); continue; }
            LookAt(me, target.transform.position);
            int ammo = me.McBatteryAmmo.Value;
            InputState.Tap(KeyCode.Mouse0);
            GameRun.Until(() => watch() || me.McIntercepts.Value > 0, 1f);
            fired |= me.McBatteryAmmo.Value < ammo;
        }
        Assert.True(fired);
        Assert.True(me.McIntercepts.Value > 0);
        Assert.True(me.McScore.Value >= mcd.pointsPerIntercept);

        Assert.True(GameRun.Until(watch, 400f));
        Assert.Equal("TCSG", $"{(tally ? 'T' : '-')}{(carrier ? 'C' : '-')}{(smart ? 'S' : '-')}{(spider ? 'G' : '-')}");
        Assert.True(mcd.RoundNumber.Value >= 2);
        Assert.Equal(MissileCommandDirector.Phase.Finished, mcd.PhaseNow);
        Assert.Equal(0, mcd.MetrosStanding());
        MatchRecords.Record rec = MatchRecords.Get(MatchRecords.Kind.MissileCommandScore, NetworkBootstrap.CurrentMatchContext);
        // MatchRecords caches its table per process: an earlier test's higher score may still hold.
        Assert.True(rec.Exists && rec.Value >= me.McScore.Value);
        Assert.Equal(me.PlayerName.Value, rec.PlayerName);
    });

    [Fact]
    public void RoundMathGrowsTheVolleyClimbsTheLadderAndCountsLevelledMetros()
    {
        GameRun.Host(GameManager.GameMode.MissileCommand, gm => MissileCommandDirector.Instance.firstBriefingSeconds = 30f);
        MissileCommandDirector d = MissileCommandDirector.Instance;
        Assert.True(GameRun.Until(() => d.PhaseNow == MissileCommandDirector.Phase.Briefing, 5f));

        // Volley: base on round 1 with one defender, +volleyPerRound a round, scaled per extra defender, capped.
        Assert.Equal(d.volleyBase, d.VolleyFor(1, 1));
        Assert.Equal(d.volleyBase + 2 * d.volleyPerRound, d.VolleyFor(3, 1));
        Assert.Equal(Mathf.RoundToInt(d.volleyBase * (1f + 2f * d.volleyPerExtraDefender)), d.VolleyFor(1, 3));
        Assert.Equal(d.volleyMax, d.VolleyFor(100, 8));
        // The ladder: x1 for rounds 1-2, x2 for 3-4, ... never past x6.
        Assert.Equal(new[] { 1, 1, 2, 2, 3, 6, 6 }, new[] { 1, 2, 3, 4, 5, 11, 30 }.Select(d.MultiplierForRound).ToArray());

        // One building down leaves its metro standing; all of a metro's buildings down levels it.
        int metros = d.MetrosStanding();
        Assert.Equal(d.metroCount, metros);
        Assert.Equal(1, d.ServerApplyBlast(d.BuildingPosition(1, 0), 0.5f));
        Assert.Equal(metros, d.MetrosStanding());
        for (int b = 0; b < d.buildingsPerMetro; b++) d.ServerApplyBlast(d.BuildingPosition(0, b), 0.5f);
        Assert.True(d.MetroIsLevelled(0));
        Assert.False(d.MetroIsLevelled(1));
        Assert.Equal(metros - 1, d.MetrosStanding());
        Assert.Equal(d.metroCount * d.buildingsPerMetro - d.buildingsPerMetro - 1, d.BuildingsStanding());
        Engine.Reset();
    }
}
