/*
 * Holds the built-in track definitions keyed by map id, built once on the first lookup or listing.
 * Each track is written with the Course builder, which chains control points (x, z, optional
 * height and bank) and vertical loops, then copies them into a RaceTrackDef. RaceTrack adds each
 * point's height to the draped ground and scales each bank, in degrees, by the bend.
 */
using System.Collections.Generic;
using UnityEngine;

public static class RaceTracks
{
    /// <summary>
    /// Null until For or MapIds first calls Build.
    /// </summary>
    static Dictionary<string, RaceTrackDef> defs;

    public static RaceTrackDef For(string mapId)
    {
        // A null or empty id returns null without building; an unknown id also gives null.
        if (string.IsNullOrEmpty(mapId)) return null;
        if (defs == null) Build();
        defs.TryGetValue(mapId, out var d);
        return d;
    }

    public static bool Has(string mapId) => For(mapId) != null;
    /// <summary>
    /// Returns a fresh list, so callers may change it without touching the registry.
    /// </summary>
    public static List<string> MapIds() { if (defs == null) Build(); return new List<string>(defs.Keys); }

    static void Build()
    {
        defs = new Dictionary<string, RaceTrackDef>();

        // Loop heading (0, -1) matches the run just before it, from z -60 down to -120. With shift
        // 30 the loop exits at (780, height 30, -120), and the next point at x 781 carries on from
        // there.
        var canyon = new Course()
            .Add(330, 930).Add(520, 930).Add(700, 930)
            .Add(820, 918, 6, 30).Add(900, 870, 12, 50).Add(930, 790, 10, 45).Add(920, 690, 3, 15)
            .Add(870, 610).Add(790, 560).Add(770, 480).Add(830, 400).Add(880, 320).Add(870, 230).Add(810, 160)
            .Add(760, 90, 8).Add(752, 20, 22).Add(750, -60, 30).Add(750, -120, 30)
            .Loop(new Vector2(0, -1), 38, 30)
            .Add(781, -200, 28).Add(772, -330, 18).Add(765, -470, 5)
            .Add(830, -560).Add(900, -660).Add(910, -780).Add(870, -880).Add(900, -980)
            .Add(880, -1100, 8, 25).Add(800, -1190, 16, 55).Add(650, -1230, 18, 60).Add(480, -1220, 18, 60)
            .Add(360, -1180, 12, 45).Add(300, -1100, 4, 20)
            .Add(390, -1000).Add(400, -900).Add(300, -840).Add(230, -760).Add(200, -650).Add(250, -540)
            .Add(250, -420, 8).Add(250, -330, 22).Add(250, -270, 30).Add(250, -210, 30)
            .Loop(new Vector2(0, 1), 38, 30)
            .Add(219, -130, 28).Add(228, 0, 18).Add(245, 140, 5)
            .Add(190, 250).Add(130, 380).Add(150, 520).Add(230, 600).Add(240, 700).Add(170, 790).Add(160, 870)
            .Add(220, 925);
        defs["classic_canyon"] = canyon.Into(
            new RaceTrackDef { mapId = "classic_canyon", displayName = "Canyon Circuit", permanent = true, layout = 3 });

        var skyway = new Course()
            .Add(400, 905, 26).Add(560, 905, 26).Add(700, 895, 28)
            .Add(840, 850, 32, 45).Add(905, 740, 34, 50).Add(900, 620, 36).Add(870, 520, 36).Add(820, 400, 34)
            .Add(860, 280, 34, 30).Add(800, 180, 28).Add(755, 90, 24).Add(750, 10, 30)
            .Add(750, -60, 32).Add(750, -120, 32)
            .Loop(new Vector2(0, -1), 38, 30)
            .Add(781, -200, 30).Add(772, -320, 26).Add(765, -430, 28)
            .Add(840, -520, 34, 40).Add(900, -650, 34).Add(880, -850, 34, 30).Add(900, -1000, 32)
            .Add(820, -1110, 30, 55).Add(650, -1160, 28, 55).Add(480, -1165, 28, 50).Add(320, -1130, 30, 50)
            .Add(170, -1020, 34, 40).Add(120, -850, 34).Add(180, -700, 34).Add(120, -560, 34, 30)
            .Add(200, -450, 28).Add(245, -360, 28).Add(250, -290, 32).Add(250, -230, 32)
            .Loop(new Vector2(0, 1), 38, 30)
            .Add(219, -150, 30).Add(228, -20, 26).Add(245, 120, 26)
            .Add(180, 250, 32, 35).Add(130, 420, 34).Add(200, 560, 34, 30).Add(130, 700, 34)
            .Add(160, 820, 32, 40).Add(270, 890, 28, 30);
        defs["etsuko_town"] = skyway.Into(
            new RaceTrackDef { mapId = "etsuko_town", displayName = "Neon Skyway", permanent = true, layout = 2 });

        var grove = new Course()
            .Add(400, 820).Add(560, 820).Add(680, 810)
            .Add(790, 770, 0, 20).Add(880, 680, 3, 30).Add(900, 540).Add(850, 440).Add(880, 320, 4)
            .Add(860, 210, 8, 35).Add(790, 120, 12, 20).Add(755, 40, 22).Add(750, -50, 30).Add(750, -110, 30)
            .Loop(new Vector2(0, -1), 38, 30)
            .Add(781, -190, 28).Add(772, -320, 16).Add(770, -440, 6)
            .Add(860, -540).Add(900, -620).Add(900, -700).Add(870, -790).Add(820, -900, 8)
            .Add(880, -1040, 0, 25).Add(780, -1130, 0, 20).Add(620, -1110).Add(450, -1110)
            .Add(300, -1150, 4, 35).Add(170, -1060, 6, 40).Add(130, -880).Add(220, -730)
            .Add(160, -580, 6).Add(240, -460, 10).Add(250, -360, 22).Add(250, -290, 30).Add(250, -230, 30)
            .Loop(new Vector2(0, 1), 38, 30)
            .Add(219, -150, 28).Add(228, -20, 20).Add(245, 80, 10).Add(250, 160, 4)
            .Add(170, 300).Add(130, 470).Add(160, 630, 10, 20).Add(230, 760).Add(300, 820, 0, 20);
        defs["nature_grove"] = grove.Into(
            new RaceTrackDef { mapId = "nature_grove", displayName = "Grove Loop", permanent = true, layout = 2 });

        var dust = new Course()
            .Add(380, 800).Add(560, 800).Add(700, 790)
            .Add(820, 740, 6, 45).Add(890, 640, 10, 65).Add(880, 520, 8, 60).Add(800, 440, 2, 20)
            .Add(740, 340).Add(820, 230, 0, 25).Add(780, 120, 8).Add(752, 40, 22).Add(750, -50, 30).Add(750, -110, 30)
            .Loop(new Vector2(0, -1), 38, 30)
            .Add(781, -190, 28).Add(772, -330, 16).Add(770, -450, 4)
            .Add(870, -560, 0, 20).Add(900, -720).Add(840, -860, 0, 25).Add(900, -1000, 6, 40)
            .Add(820, -1120, 10, 60).Add(640, -1140, 10, 60).Add(460, -1140, 10, 55).Add(300, -1090, 14, 40)
            .Add(180, -960, 20).Add(150, -800, 22, 30).Add(230, -680, 20, 30).Add(150, -560, 18, 30)
            .Add(230, -440, 20).Add(250, -340, 28).Add(250, -280, 30).Add(250, -220, 30)
            .Loop(new Vector2(0, 1), 38, 30)
            .Add(219, -140, 28).Add(228, 0, 18).Add(245, 130, 6)
            .Add(180, 260, 0, 20).Add(140, 420).Add(220, 560, 0, 25).Add(150, 700).Add(210, 790, 0, 20)
            .Add(290, 810);
        defs["desolation_canyon"] = dust.Into(
            new RaceTrackDef { mapId = "desolation_canyon", displayName = "Dust Bowl", permanent = true, layout = 2 });
    }

    /// <summary>
    /// Points and Banks always grow together, so each bank lines up with its point as RaceTrack
    /// expects.
    /// </summary>
    sealed class Course
    {
        public readonly List<Vector3> Points = new List<Vector3>();
        public readonly List<float> Banks = new List<float>();

        public Course Add(float x, float z, float height = 0, float bank = 0)
        {
            // The authored height becomes y, which RaceTrack treats as height above the draped
            // ground.
            Points.Add(new Vector3(x, height, z));
            Banks.Add(bank);
            return this;
        }

        /// <summary>
        /// Needs at least one existing point, which becomes the loop's entry.
        /// </summary>
        public Course Loop(Vector2 heading, float radius, float shift)
        {
            var start = Points[Points.Count - 1];
            var fwd = new Vector3(heading.x, 0, heading.y).normalized;
            var lateral = new Vector3(-fwd.z, 0, fwd.x);
            const int seg = 8;
            for (int i = 1; i <= seg; i++)
            {
                // Eight points at a = i * pi/4, ending at a full turn. Example with radius 38 and
                // shift 30: at i = 4 the point is level with the entry in forward, 76 m up and 15
                // m aside. At i = 8 it is back at entry height and 30 m aside, so the exit runs
                // beside the entry.
                float a = i * Mathf.PI / (seg / 2f);
                Points.Add(start + fwd * (radius * Mathf.Sin(a))
                                 + Vector3.up * (radius - radius * Mathf.Cos(a))
                                 + lateral * (shift * a / (2 * Mathf.PI)));
                // Loop points carry no authored bank.
                Banks.Add(0);
            }
            return this;
        }

        /// <summary>
        /// Fills and returns the same def, with arrays copied from the lists as they stand now.
        /// </summary>
        public RaceTrackDef Into(RaceTrackDef def)
        {
            def.points = Points.ToArray();
            def.banks = Banks.ToArray();
            return def;
        }
    }
}
