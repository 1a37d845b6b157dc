using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives one racer: a rival on the host, or the local car under <see cref="RaceDirector.Autopilot"/>.
/// It follows the line (inside of the coming bend), brakes for the corners it can see, picks up
/// pads when it is short of boosts and fires one on the run-up to every loop, which cannot be
/// ridden at top speed. Difficulty sets its pace, its margins and how well it uses its boosts.
/// </summary>
public sealed class RaceBot
{
    public RaceRacer Racer { get; }

    readonly BotController.BotDifficulty difficulty;
    readonly float pace;          // SpeedFactor before the rubber band
    readonly float cornerMargin;  // share of the fastest cornering speed it dares
    readonly float reaction;      // seconds off the line after the lights
    readonly float lineOffset;    // its own lane on a straight
    readonly float wander;        // how far it drifts off its line
    readonly float wanderPhase;

    public RaceBot(RaceRacer racer, BotController.BotDifficulty difficulty, System.Random rng)
    {
        Racer = racer;
        this.difficulty = difficulty;
        float jitter = (float)rng.NextDouble();
        switch (difficulty)
        {
            case BotController.BotDifficulty.Easy:
                pace = 0.88f; cornerMargin = 0.8f; reaction = 0.6f; wander = 2.5f; break;
            case BotController.BotDifficulty.Hard:
                pace = 1f; cornerMargin = 0.95f; reaction = 0.15f; wander = 0.5f; break;
            default:
                pace = 0.95f; cornerMargin = 0.88f; reaction = 0.35f; wander = 1.2f; break;
        }
        reaction += jitter * 0.25f;
        lineOffset = ((float)rng.NextDouble() - 0.5f) * 8f;
        wanderPhase = (float)rng.NextDouble() * 10f;
    }

    /// <summary>Signed distance along the lap from `from` to `to`, the short way round:
    /// positive when `to` is ahead, never more than half a lap either way.</summary>
    public static float WrappedGap(RaceTrack track, float from, float to)
    {
        float d = track.Wrap(to - from);
        return d > track.Length * 0.5f ? d - track.Length : d;
    }

    /// <summary>One step of driving. `lead` is the furthest-round person (null: race flat out);
    /// `throttle` is held once the bot has reacted to the start.</summary>
    public void Drive(RaceTrack track, List<RaceRacer> racers, RaceRacer lead, RaceBoostPickups pickups,
        float clock, float h, out float steer, out bool brake, out bool boost, out bool throttle)
    {
        var r = Racer;
        throttle = clock >= reaction;
        boost = false;

        // Pace, with a rubber band on the nearest person: far ahead it eases off, far behind it
        // pushes a little harder.
        float factor = pace;
        if (lead != null && !ReferenceEquals(lead, r))
        {
            float ahead = r.Progress - lead.Progress;
            if (ahead > 120f) factor *= Mathf.Lerp(1f, 0.9f, (ahead - 120f) / 400f);
            else if (ahead < -150f) factor *= Mathf.Lerp(1f, 1.04f, (-ahead - 150f) / 400f);
        }
        r.SpeedFactor = factor;

        // The line: the inside of the bend coming up, its own lane on a straight.
        float reachAhead = Mathf.Max(25f, r.Speed * 0.5f);
        float kappa = track.Sample(r.Progress + reachAhead).Curvature;
        float room = track.HalfWidth - 3f;
        float inside = Mathf.Clamp(kappa * 400f, -1f, 1f);
        float aim = Mathf.Lerp(lineOffset, Mathf.Sign(inside) * room, Mathf.Abs(inside))
                    + Mathf.Sin(clock * 0.4f + wanderPhase) * wander;

        float toLoop = track.DistanceToNextLoop(r.Progress);
        int wanted = difficulty == BotController.BotDifficulty.Easy ? 1 : RaceDirector.MaxBoosts;
        // Short of boosts: make for the next pad, harder when a loop is coming and none is left.
        if (pickups != null && r.BoostsAvailable < wanted
            && pickups.NextPad(r.Progress, r.Lateral, 140f, out float padLateral, out float padDistance)
            && (r.BoostsAvailable == 0 || difficulty != BotController.BotDifficulty.Easy))
            aim = padDistance < 60f || r.BoostsAvailable == 0 ? padLateral : Mathf.Lerp(aim, padLateral, 0.6f);

        // Round a slower car in the way rather than run up its back.
        foreach (var other in racers)
        {
            if (ReferenceEquals(other, r) || other.Parked || other.Falling) continue;
            float gap = WrappedGap(track, r.Progress, other.Progress);
            if (gap <= 0f || gap > 18f || other.Speed >= r.Speed) continue;
            if (Mathf.Abs(other.Lateral - aim) > 2.6f) continue;
            aim = other.Lateral + (other.Lateral > 0f ? -3.2f : 3.2f);
        }
        aim = Mathf.Clamp(aim, -room, room);

        r.Autopilot(track, aim, out steer, out brake, cornerMargin, 1f);

        // Boosts: one on the run-up to a loop, timed so it peaks on the way round. A spare one
        // goes on a long straight when more are held than the next loop needs.
        if (r.BoostsAvailable > 0 && !r.Boosting && throttle && !brake)
        {
            if (toLoop < r.Speed * 0.9f + 25f && toLoop > 5f) boost = true;
            else if (difficulty != BotController.BotDifficulty.Easy && toLoop > 700f
                     && r.BoostsAvailable >= (difficulty == BotController.BotDifficulty.Hard ? 2 : RaceDirector.MaxBoosts)
                     && r.Speed > RaceRacer.MaxSpeed * 0.85f && Straight(track, r.Progress, 350f))
                boost = true;
        }
    }

    static bool Straight(RaceTrack track, float progress, float length)
    {
        for (float s = 0f; s < length; s += 10f)
            if (Mathf.Abs(track.Sample(progress + s).Curvature) > 0.004f) return false;
        return true;
    }
}
