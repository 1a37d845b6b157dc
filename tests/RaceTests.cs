using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Host;
using Xunit;
using Xunit.Abstractions;

/// <summary>The circuit race hosted from the menu, and the rules its rivals and pads rest on.</summary>
public class RaceTests
{
    readonly ITestOutputHelper output;
    public RaceTests(ITestOutputHelper output) { this.output = output; }

    [Fact]
    public async Task SinglePlayerRaceWithRivalsFinishesKeepsRecordsAndPostsStats()
    {
        // The stats page: a loopback listener on a free port, named to the game by RACE_STATS_URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/stats/api/race/";
        probe.Stop();
        using var stats = new HttpListener();
        stats.Prefixes.Add(url);
        stats.Start();
        Task<string> posted = Task.Run(() =>
        {
            HttpListenerContext c = stats.GetContext();
            string body = c.Request.HttpMethod + " " + new StreamReader(c.Request.InputStream).ReadToEnd();
            c.Response.Close();
            return body;
        });
        Environment.SetEnvironmentVariable("RACE_STATS_URL", url);
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // No autopilot: a run the local player drives (the throttle is always on) keeps records.
            string map = RaceTracks.MapIds()[0];
            GameRun.Host(GameManager.GameMode.CircuitRace, gm => NetworkBootstrap.Instance.RotationRaceLaps = 1, map);
            Assert.True(GameRun.Until(() => RaceDirector.Active, 10f));
            Assert.True(GameRun.Until(GameRun.ResultShown, 200f));
            output.WriteLine(RaceDirector.Instance.DebugLine());
            Assert.Contains("finished", RaceDirector.Instance.DebugLine());
            Assert.Contains("6 racers", RaceDirector.Instance.DebugLine());

            MatchRecords.Context ctx = NetworkBootstrap.CurrentMatchContext;
            MatchRecords.Record race = MatchRecords.Get(MatchRecords.Kind.RaceFastestTime, ctx, RaceDirector.RaceRecordScope(map, 1));
            MatchRecords.Record lap = MatchRecords.Get(MatchRecords.Kind.RaceFastestLap, ctx, RaceDirector.LapRecordScope(map));
            Assert.True(race.Exists && lap.Exists);
            // (MatchRecords caches its table per process, so an earlier test's faster time may hold.)
            Assert.Equal(GameRun.LocalPlayer().PlayerName.Value, race.PlayerName);

            Assert.Same(posted, await Task.WhenAny(posted, Task.Delay(10000)));
            string json = posted.Result;
            output.WriteLine(json);
            Assert.StartsWith("POST {\"map\":\"" + map + "\"", json);
            Assert.Contains("\"laps\":1,\"rivals\":5,", json);
            Assert.Contains("\"finished\":true", json);
        }
        finally
        {
            Console.SetOut(console);
            console.Write(log.ToString());
            Environment.SetEnvironmentVariable("RACE_STATS_URL", null);
            Engine.Reset();
        }
        Assert.DoesNotContain("Exception: ", log.ToString());
    }

    [Fact]
    public void WrappedGapIsSignedAndTakesTheShortWayRoundTheSeam()
    {
        var track = new RaceTrack(RaceTracks.For(RaceTracks.MapIds()[0]));
        float L = track.Length;
        Assert.Equal(10f, RaceBot.WrappedGap(track, 10f, 20f), 3);
        Assert.Equal(-10f, RaceBot.WrappedGap(track, 20f, 10f), 3);
        // Across the start line, and from a later lap's running total.
        Assert.Equal(20f, RaceBot.WrappedGap(track, L - 10f, 10f), 2);
        Assert.Equal(-20f, RaceBot.WrappedGap(track, 10f, L - 10f), 2);
        Assert.Equal(10f, RaceBot.WrappedGap(track, 2f * L + 5f, 15f), 2);
        // Never more than half a lap either way.
        Assert.Equal(-0.4f * L, RaceBot.WrappedGap(track, 0f, 0.6f * L), 1);
    }

    [Fact]
    public void APadGivesOneBoostToTheFirstRiderThenIsGoneUntilItRespawns()
    {
        Engine.Reset();
        var track = new RaceTrack(RaceTracks.For(RaceTracks.MapIds()[0]));
        var pads = new RaceBoostPickups(track, new GameObject("Pads").transform, 6);
        Assert.True(pads.NextPad(0f, 0f, track.Length, out float lateral, out float s));
        // A racer whose last step ran over the pad; lap is which lap's running total it is on.
        RaceRacer Over(int lap, int boosts)
        {
            var r = new RaceRacer("R", Color.red, false, 3, null, null);
            r.PlaceOnGrid(lap * track.Length + s - 1f, lateral);
            r.Progress += 2f;
            r.BoostsAvailable = boosts;
            return r;
        }
        RaceRacer first = Over(0, 0);
        int pad = pads.TryCollectPad(first, 1f);
        Assert.True(pad >= 0);
        Assert.Equal(1, first.BoostsAvailable);
        RaceRacer second = Over(0, 0);
        Assert.Equal(-1, pads.TryCollectPad(second, 2f));
        Assert.Equal(0, second.BoostsAvailable);
        // Full of boosts: the respawned pad stays for someone else.
        Assert.Equal(-1, pads.TryCollectPad(Over(1, RaceDirector.MaxBoosts), 1f + RaceBoostPickups.RespawnSeconds));
        RaceRacer later = Over(2, 1);
        Assert.Equal(pad, pads.TryCollectPad(later, 1f + RaceBoostPickups.RespawnSeconds));
        Assert.Equal(2, later.BoostsAvailable);
        Engine.Reset();
    }
}
