using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class RaceRacer
{
    public static float MaxSpeed = 130f;             // m/s cap (~470 km/h)
    public static float Acceleration = 38f;          // m/s^2, held gas
    public static float BrakeDeceleration = 110f;    // hard stop — snap a slow corner without losing the inside
    public static float OverspeedDecay = 45f;        // settle back to MaxSpeed if above it
    public static float YawRateSlow = 150f;          // deg/s at standstill
    public static float YawRateFast = 95f;           // deg/s at MaxSpeed
    public static float MouseOverdrive = 1.3f;       // a twitch turns harder than held A/D
    public static float AlignAssist = 0.9f;          // heading relaxes toward the road, per second
    public static float BoostMultiplier = 1.45f;
    public static float BoostSeconds = 2.2f;
    public static float BoostAcceleration = 120f;
    public static float HoverHeight = 1.3f;
    public static float BodyHalfWidth = 1.1f;
    public static float WallBounce = 0.35f;
    public static float ScrapeDeceleration = 22f;    // tangential loss per second of scraping
    public static float SlopeGravity = 30f;          // m/s^2 pulling back down the road's slope
    public static float BankSlideRate = 25f;         // lateral slide down the bank, scaled by speed
    public static float LoopMinSpeed = 150f;         // below this the car can't hold the loop line
    public static float FallGravity = 60f;
    public static float RescueBoostSeconds = 4.5f;
    public static float DirtSpeedFactor = 0.62f;     // top-speed share that survives an off-tarmac strip
    public static float DirtDrag = 70f;              // drag per second while decelerating off tarmac
    public static float BlockHitFactor = 0.5f;       // speed kept when driving into a block
    public static float DraftMax = 0.06f;            // max speed share regained tucked in behind someone
    public static float DraftRange = 55f;            // m — gap larger than this and the tow is gone
    public static float DraftWidth = 3.2f;           // m — must be roughly in their line to draft

    // One material per colour, not one per racer.
    private static readonly Dictionary<Color, Material> paintCache = new Dictionary<Color, Material>();

    public string Name;
    public readonly Color Colour;
    public readonly bool IsLocal;

    public int Id;                // the racer's seat on the server, so network events know who they are about
    public bool IsBot;
    public int ColourIndex;
    public bool NetDriven;        // fed from the wire rather than simulated here
    public bool EverRaced;        // heard from at least once — cleared seats are "Empty", not "Racing"
    public float LastHeardAt;

    public float Progress;        // metres along the centreline
    public float LastProgress;    // where this racer was last frame — the step just covered
    public float Lateral;         // metres, +left
    public float Heading;         // radians, 0 = forward along road, +left
    public float Speed;
    public float YawRate;         // deg/s
    public bool OnDirt { get; private set; }   // off the tarmac
    public bool InBlock { get; private set; }  // standing against a block
    public int BoostsAvailable;
    public float BoostTimeLeft;
    public bool Boosting { get { return BoostTimeLeft > 0f; } }
    // Speed won back by the car ahead. The race, not a racer, knows the field,
    // so it is worked out in UpdateDrafts once per frame.
    public float DraftBonus;
    public static void UpdateDrafts(RaceTrack track, List<RaceRacer> field)
    {
        foreach (RaceRacer racer in field)
        {
            racer.DraftBonus = 0f;
            // A parked, falling or finished racer never gets a tow. A finished racer ahead can
            // still give one.
            if (racer.Parked || racer.Falling || racer.Finished) continue;

            float gap = DraftRange;
            foreach (RaceRacer ahead in field)
            {
                if (ahead == racer || ahead.Parked || ahead.Falling) continue;
                // The gap is measured with wrapping, so a car just past the line still counts as
                // ahead of one just before it.
                float along = RaceBot.WrappedGap(track, racer.Progress, ahead.Progress);
                // Not directly in front — too close, further than the best so far, or out of lane.
                if (along <= 4.8f || along >= gap) continue;
                if (Mathf.Abs(ahead.Lateral - racer.Lateral) > DraftWidth) continue;
                gap = along;
            }
            if (gap < DraftRange)
            {
                // Full tow at bumper-to-bumper, gone by the time they are out of range.
                racer.DraftBonus = DraftMax * (1f - gap / DraftRange);
            }
        }
    }

    public int LapsCompleted;
    public float[] LapTimes;      // -1 = not finished
    public float LapStartTime;
    public bool Finished;
    public float FinishTime = -1f;
    // The best lap this racer reported, used when no lap was recorded here.
    public float ReportedBestLap = -1f;
    public float SpeedFactor = 1f;   // 1 = normal bot, <1 = slower opponent

    public float WallImpactThisFrame; // 0..1, nonzero for one frame when we hit one
    public bool ScrapingThisFrame;    // grinding along a wall right now — for the sparks
    public int WallSide;              // the side we last scraped on
    public bool BlockHitThisFrame;    // hit a block for one frame
    public bool DirtEntryThisFrame;   // went onto dirt for one frame
    public bool Falling;              // off the track, tumbling — brakes don't work here
    public float FallTime;            // seconds since the fall started

    // Where along the track a racer fell from; the respawn point is found before it.
    public float FellAtProgress;

    // Whether a fall ended in an explosion; the fall itself is the Falling flag.
    public bool Exploded;
    private Vector3 fallPos;
    private Vector3 fallVel;
    private Vector3 fallSpin;
    private Quaternion fallRot;
    public Vector3 FallPosition { get { return fallPos; } }

    // Parked — out of the race itself. Clears the simulation so she sits still.
    public bool Parked { get; private set; }
    /// <summary>
    /// Any call resets motion, even when parked is unchanged. The engine is restarted only when
    /// unparking.
    /// </summary>
    public void Park(bool parked)
    {
        Parked = parked;
        Speed = 0f;
        Heading = 0f;
        YawRate = 0f;
        BoostTimeLeft = 0f;
        if (Root != null) Root.SetActive(!parked);
        if (!parked && engine != null && !engine.isPlaying) engine.Play();
    }

    // Visual only.
    public readonly GameObject Root;

    // Every racer carries her own engine.
    private readonly ParticleSystem trail;
    private readonly AudioSource engine;
    private readonly BoostPlume plume;
    private float roll; // degrees, eased

    public RaceRacer(string name, Color colour, bool isLocal, int laps,
                     GameObject missilePrefab, Transform parent)
    {
        Name = name;
        Colour = colour;
        IsLocal = isLocal;
        LapTimes = new float[laps];

        Root = new GameObject("Racer_" + name);
        Root.transform.SetParent(parent, false);

        // Copy the cruise missile's visual parts and smoke trail so they look identical.
        if (missilePrefab != null)
        {
            CopyChild(missilePrefab.transform, "Visual", Root.transform);

            Transform trailObj = CopyChild(missilePrefab.transform, "SmokeTrail", Root.transform);
            if (trailObj != null)
                trail = trailObj.GetComponent<ParticleSystem>();

            // Each racer gets her own engine source, cloned from the prefab's clip.
            AudioSource src = missilePrefab.GetComponent<AudioSource>();
            if (src != null && src.clip != null)
            {
                engine = Root.AddComponent<AudioSource>();
                engine.clip = src.clip;
                engine.loop = true;
                engine.playOnAwake = false;

                // 2D for the local racer, spatialised by distance for remote ones.
                engine.spatialBlend = isLocal ? 0f : 1f;
                engine.volume = isLocal ? 0.45f : 0.55f;
                engine.dopplerLevel = isLocal ? 0f : 0.6f;
                engine.rolloffMode = AudioRolloffMode.Linear;
                engine.minDistance = 6f;
                engine.maxDistance = 140f;
                engine.Play();
            }
        }

        if (trail != null)
        {
            var main = trail.main;
            // Modulate start colour toward the racer's colour so you can tell them apart.
            main.startColor = new ParticleSystem.MinMaxGradient(
                Color.Lerp(colour, Color.white, 0.55f), Color.white);

            // The plume exists only when a smoke trail was copied; UpdateVisual checks for null.
            plume = BoostPlume.On(trail);
        }

        if (!isLocal) PaintRocket(Root, colour);
    }

    // Local stays the red missile, but every opponent flies as a tinted rocket
    // so she's instantly recognizable in a mixed field. The body's material is
    // shared between instances, so the tint is given its own material.
    private static void PaintRocket(GameObject root, Color colour)
    {
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in renderers)
        {
            if (!(r is MeshRenderer)) continue;
            Material[] mats = r.sharedMaterials;
            bool touched = false;
            for (int i = 0; i < mats.Length; i++)
            {
                // Only the "Red" materials take the racer's colour.
                if (mats[i] == null || !mats[i].name.StartsWith("Red")) continue;
                Material paint;
                // The cache can hold a material destroyed with a scene; a null entry is rebuilt.
                if (!paintCache.TryGetValue(colour, out paint) || paint == null)
                {
                    paint = new Material(mats[i]);
                    paint.name = "Red (racer)";
                    if (paint.HasProperty("_Color")) paint.SetColor("_Color", colour);
                    paintCache[colour] = paint;
                }
                mats[i] = paint;
                touched = true;
            }
            // The array is assigned back only when changed, because sharedMaterials returns a
            // copy.
            if (touched) r.sharedMaterials = mats;
        }
    }

    // Copies a child GameObject (and everything under it) from the source prefab into
    // a new object parented under `parent`, preserving its local transform and
    // (for particles) the ParticleSystem component.
    private static Transform CopyChild(Transform prefabRoot, string childName, Transform parent)
    {
        Transform src = prefabRoot.Find(childName);
        if (src == null) return null;

        GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, parent);
        copy.name = childName;
        copy.transform.localPosition = src.localPosition;
        copy.transform.localRotation = src.localRotation;
        copy.transform.localScale = src.localScale;
        return copy.transform;
    }

    public void PlaceOnGrid(float progress, float lateral)
    {
        Progress = progress;
        // Setting LastProgress here keeps the placement from counting as distance driven.
        LastProgress = progress; // nothing was driven to get here
        Lateral = lateral;
        Heading = 0f;
        Speed = 0f;
        YawRate = 0f;
        BoostTimeLeft = 0f;
        LapsCompleted = 0;
        Finished = false;
        FinishTime = -1f;
        for (int i = 0; i < LapTimes.Length; i++) LapTimes[i] = -1f;
    }

    // Advances physics. steer: -1..1, mouseYawDeg: this frame's mouse delta in degrees.
    public void Simulate(RaceTrack track, float dt, float steer, float mouseYawDeg,
                         bool brake, bool boostPressed, bool throttle)
    {
        // The one-frame event flags are cleared before any return path, so they never stay set for
        // two frames.
        WallImpactThisFrame = 0f;
        ScrapingThisFrame = false;
        BlockHitThisFrame = false;
        DirtEntryThisFrame = false;
        // LastProgress is set before the early return, so a zero dt or a fall still reports a zero
        // step this frame.
        LastProgress = Progress;
        if (dt <= 0f) return;

        if (Falling)
        {
            FallTime += dt;
            fallVel += Vector3.down * FallGravity * dt;
            fallPos += fallVel * dt;
            fallRot = Quaternion.Euler(fallSpin * dt) * fallRot;
            return;
        }

        // A boost starts only when none is running and the throttle is held, so tapping boost
        // again never restarts or stacks one.
        if (boostPressed && BoostsAvailable > 0 && !Boosting && throttle)
        {
            BoostsAvailable--;
            BoostTimeLeft = BoostSeconds;
        }
        if (Boosting) BoostTimeLeft = Mathf.Max(0f, BoostTimeLeft - dt);

        // The draft bonus and boost multiply the target speed, not the speed directly. With both
        // active, the target is 130 * 1.45 * 1.06 ≈ 199.8 m/s.
        float targetSpeed = throttle
            ? MaxSpeed * SpeedFactor * (Boosting ? BoostMultiplier : 1f) * (1f + DraftBonus)
            : 0f;
        bool wasOnDirt = OnDirt;
        OnDirt = track.IsDirt(Progress, Lateral);
        DirtEntryThisFrame = OnDirt && !wasOnDirt;

        // Blocks cost speed only on the first frame of contact, or a block you
        // are pressed against would keep bleeding speed away.
        bool wasInBlock = InBlock;
        bool inBlock = track.IsBlocked(Progress, Lateral);
        if (inBlock && !wasInBlock)
        {
            Speed *= BlockHitFactor;
            WallImpactThisFrame = 1f;
            BlockHitThisFrame = true;
        }
        InBlock = inBlock;

        // A block cuts the top speed like dirt does, so a car pressed against a block stays slow
        // after the first hit.
        if (OnDirt || InBlock) targetSpeed *= DirtSpeedFactor;

        if (brake)
        {
            // Straight deceleration, not exponential drag: a brake takes the
            // same speed off at every speed.
            Speed = Mathf.Max(0f, Speed - BrakeDeceleration * dt);
        }
        else if (Speed < targetSpeed)
        {
            Speed = Mathf.Min(targetSpeed, Speed + (Boosting ? BoostAcceleration : Acceleration) * dt);
        }
        else
        {
            // The speed decays down to the target but never below it. Off tarmac, the decay is the
            // stronger DirtDrag.
            Speed = Mathf.Max(targetSpeed,
                Speed - (OnDirt || InBlock ? DirtDrag : OverspeedDecay) * dt);
        }

        // Turning rate eases off as speed builds, so the top of the speed
        // range stays survivable. A twitch (mouse) gets an overdrive factor.
        float speed01 = Mathf.Clamp01(Speed / MaxSpeed);
        float maxYaw = Mathf.Lerp(YawRateSlow, YawRateFast, speed01);
        float desiredYaw = -steer * maxYaw - mouseYawDeg;
        desiredYaw = Mathf.Clamp(desiredYaw, -maxYaw * MouseOverdrive, maxYaw * MouseOverdrive);
        // No turning while stopped — you can't rotate a car that isn't moving.
        desiredYaw *= Mathf.Clamp01(Speed / 12f);
        // Eases the yaw rate using a rate tied to dt, so the response time is the same at any
        // frame rate.
        YawRate = Mathf.Lerp(YawRate, desiredYaw, 1f - Mathf.Exp(-12f * dt));

        var frame = track.Sample(Progress);

        // The road climbs and falls; its slope pulls speed back on the way up.
        Speed = Mathf.Max(0f, Speed - SlopeGravity * frame.Tangent.y * dt);

        // Distance covered this frame, measured along the curved centreline.
        float kappa = frame.Curvature;
        // The apex: a line cutting the corner is marginally shorter per frame.
        float scale = Mathf.Max(0.2f, 1f - kappa * Lateral);
        float ahead = Speed * Mathf.Cos(Heading) / scale * dt;

        // Forward speed and slide both map onto centreline metres, not world-space metres.
        Progress += ahead;
        Lateral += Speed * Mathf.Sin(Heading) * dt;
        // Subtracting kappa * ahead keeps Heading relative to the road as the road bends under the
        // car. Without it, a car holding a fixed world direction would not drift toward the wall
        // on a curve.
        Heading += YawRate * Mathf.Deg2Rad * dt - kappa * ahead;

        // Bank pulls the racer down the slope, but only once she's slow —
        // at speed the lean is what keeps her on the line.
        float slack = Mathf.Clamp01(1f - Speed / (MaxSpeed * 0.65f));
        Lateral -= BankSlideRate * frame.Left.y * slack * dt;

        // Too slow for the bank → off the side and into a fall. Scaled by how
        // inverted she is, so low spots stay forgiving.
        float limit = LoopMinSpeed * Mathf.Clamp01((0.3f - frame.Upness) / 1.3f);
        if (limit > 0f && Speed < limit)
        {
            // Detach switches to world-space falling, so the steps below must not run this frame.
            Detach(track);
            return;
        }

        // Heading relaxes toward the road continuously — same input, same
        // result at any frame rate.
        Heading -= Heading * Mathf.Clamp01(AlignAssist * dt);
        // Wraps Heading into -PI..PI so Cos and Sin stay consistent and the align assist never
        // unwinds a full turn.
        Heading = Mathf.Repeat(Heading + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;

        // Walls bleed speed by how sideways you are hitting them.
        float wallHalf = track.HalfWidth - BodyHalfWidth;
        if (Mathf.Abs(Lateral) > wallHalf)
        {
            // Which side we scraped on is remembered for the wall sparks.
            int hitSide = Lateral > 0f ? 1 : -1;
            Lateral = hitSide * wallHalf;
            WallSide = hitSide;
            // The sine of Heading times the side gives the share of speed going into the wall. A
            // head-on hit (1) keeps 45% of speed; a glancing hit near 0.02 keeps about 97%.
            float intoWall = Mathf.Sin(Heading) * hitSide; // >0 means driving into it
            if (intoWall > 0.02f)
            {
                WallImpactThisFrame = Mathf.Clamp01(intoWall);
                Speed *= Mathf.Lerp(0.97f, 0.45f, WallImpactThisFrame);
                // Reflects the heading and shrinks it, so the car turns away from the wall instead
                // of staying pinned against it.
                Heading = -Heading * WallBounce;
            }
            else
            {
                ScrapingThisFrame = true;
                Speed = Mathf.Max(0f, Speed - ScrapeDeceleration * dt);
            }
        }
    }

    // Off the track — into a tumble.
    private void Detach(RaceTrack track)
    {
        var frame = track.Sample(Progress);
        Vector3 dir = (frame.Tangent * Mathf.Cos(Heading) + frame.Left * Mathf.Sin(Heading)).normalized;
        Falling = true;
        Exploded = false;
        FallTime = 0f;
        FellAtProgress = Progress;
        fallPos = frame.Position + frame.Left * Lateral + frame.Up * HoverHeight;
        fallVel = dir * Speed;
        fallRot = Quaternion.LookRotation(dir, frame.Up);
        fallSpin = new Vector3(UnityEngine.Random.Range(-240f, 240f),
                               UnityEngine.Random.Range(-120f, 120f),
                               UnityEngine.Random.Range(-300f, 300f));
        BoostTimeLeft = 0f;
    }

    public void RespawnOnTrack(RaceTrack track, float speed)
    {
        // Uses the progress saved when the fall began, not the current Progress.
        Progress = track.SafeRespawnBefore(FellAtProgress);
        Lateral = 0f;
        Heading = 0f;
        YawRate = 0f;
        Speed = speed;
        Falling = false;
        Exploded = false;
        FallTime = 0f;
        // A rescued racer gets at least one boost back.
        if (BoostsAvailable == 0) BoostsAvailable = 1;
        // A rescue at zero speed gets no boost time, only the restored boost.
        BoostTimeLeft = speed > 0f ? RescueBoostSeconds : 0f;
        if (Root != null) Root.SetActive(true);
    }

    // World-space position/orientation from track frame + local lateral/heading.
    public void UpdateVisual(RaceTrack track, float dt, float time)
    {
        if (Falling)
        {
            Root.transform.SetPositionAndRotation(fallPos, fallRot);
            return;
        }

        var frame = track.Sample(Progress);
        // Forward along the road's surface, even when its centreline climbs.
        Vector3 forwardDir = (frame.Tangent * Mathf.Cos(Heading) + frame.Left * Mathf.Sin(Heading)).normalized;

        // Tiny hover bob so the rocket feels alive.
        float bob = Mathf.Sin(time * 5.3f + Name.Length) * 0.07f;
        Vector3 pos = frame.Position + frame.Left * Lateral + frame.Up * (HoverHeight + bob);

        // Visual roll into the turn, eased.
        float targetRoll = Mathf.Clamp(YawRate * 0.32f, -38f, 38f);
        roll = Mathf.Lerp(roll, targetRoll, 1f - Mathf.Exp(-8f * dt));

        Root.transform.SetPositionAndRotation(pos,
            Quaternion.LookRotation(forwardDir, frame.Up)
            * Quaternion.AngleAxis(roll, Vector3.forward));

        if (engine != null)
        {
            float ratio = Speed / MaxSpeed;
            // At top speed, ratio * 0.85 gives a pitch of 1.345, plus 0.18 while boosting.
            engine.pitch = Mathf.Lerp(0.75f, 1.45f, Mathf.Clamp01(ratio * 0.85f))
                         + (Boosting ? 0.18f : 0f);
        }

        if (plume != null) plume.Boosting = Boosting;
    }

    // ---------------------------------------------------------------- autopilot

    // Steers toward a road point `aimLateral` metres off the centreline, and
    // decides whether to brake so the car can hold the sharpest corner it can
    // see coming.
    public void Autopilot(RaceTrack track, float aimLateral, out float steer, out bool brake,
                          float cornerMargin = 0.92f, float steerReach = 1f)
    {
        var frame = track.Sample(Progress);

        // The aim point looks at least 18 m ahead, and further at speed: 30 m at 100 m/s.
        float ahead = Mathf.Max(18f, Speed * 0.3f);
        Vector3 target = track.Sample(Progress + ahead).Position + track.Sample(Progress + ahead).Left * aimLateral;

        // Steer toward a point projected onto this frame's road surface.
        Vector3 toTarget = Vector3.ProjectOnPlane(target - (frame.Position + frame.Left * Lateral), frame.Up);
        float wanted = -Vector3.SignedAngle(frame.Tangent, toTarget, frame.Up) * Mathf.Deg2Rad;

        // Heading is positive to the left, and steer is negated in Simulate. A gain of 2.2
        // saturates at about 0.45 rad of error.
        steer = Mathf.Clamp((Heading - wanted) * 2.2f, -steerReach, steerReach);

        // Worst hairpin the car can hold at speed, looking further ahead the faster it is going.
        float look = Mathf.Max(40f, Speed * 1.2f);
        float peak = 0f;
        // Samples every 6 m over the look distance. A corner shorter than 6 m may fall between
        // samples.
        for (float s = 0f; s < look; s += 6f)
            peak = Mathf.Max(peak, Mathf.Abs(track.Sample(Progress + s).Curvature));
        // The sharpest curvature sets the speed: the fast yaw rate (95 deg/s ≈ 1.66 rad/s) divided
        // by curvature. A peak of 0.02 gives about 76 m/s at the default margin.
        float limit = peak > 0.0001f
            ? YawRateFast * steerReach * Mathf.Deg2Rad * cornerMargin / peak
            : float.PositiveInfinity;

        // The 4% band above the limit stops the car braking every frame around the threshold.
        brake = Speed > limit * 1.04f;
    }

    public Vector3 WorldDirection(RaceTrack track)
    {
        var frame = track.Sample(Progress);
        return (frame.Tangent * Mathf.Cos(Heading) + frame.Left * Mathf.Sin(Heading)).normalized;
    }

    // -------------------------------------------------------------------- laps

    public float BestLap()
    {
        float best = -1f;
        // Only completed laps with a positive time are counted; -1 marks an unfinished lap.
        for (int i = 0; i < LapsCompleted && i < LapTimes.Length; i++)
            if (LapTimes[i] > 0f && (best < 0f || LapTimes[i] < best)) best = LapTimes[i];

        // No laps recorded this sitting — fall back to whatever this racer last reported.
        return best > 0f ? best : ReportedBestLap;
    }

    // -------------------------------------------------------------------- wire

    public const byte FlagBoosting = 1;
    public const byte FlagFalling = 2;
    public const byte FlagExploded = 4;
    public const byte FlagParked = 8;
    public const byte FlagFinished = 16;

    // Beyond this gap a received state is snapped to rather than eased toward.
    public static float NetSnapDistance = 45f;

    private float netProgress;
    private float netLateral;
    private float netHeading;
    private Vector3 netFallTarget;
    private bool netPlaced;

    // What this racer looks like here, recomputed every send.
    public byte NetFlags()
    {
        byte f = 0;
        if (Boosting) f |= FlagBoosting;
        if (Falling)  f |= FlagFalling;
        if (Exploded) f |= FlagExploded;
        if (Parked)   f |= FlagParked;
        if (Finished) f |= FlagFinished;
        return f;
    }

    // What a message about this racer changed. Returned, not announced: this class
    // has no idea who is listening — the controller does.
    [Flags] public enum NetEvent : int { None = 0, StartedFalling = 1, Exploded = 2, BackOnTrack = 4 }

    // Applies a received state. `lead` pushes the received position forward by that
    // many seconds at her reported speed.
    public NetEvent ApplyNet(byte flags, int boosts, int laps, float progress, float lateral,
                             float heading, float speed, float yawRate, float finishTime,
                             float bestLap, Vector3 fallAt, float lead)
    {
        var ev = NetEvent.None;
        LastHeardAt = Time.time;

        bool parked = (flags & FlagParked) != 0;
        // Park zeroes Speed and Heading, so it runs before the received values are written.
        if (parked != Parked) Park(parked);

        Speed = speed;
        YawRate = yawRate;
        // Only the fact of boosting crosses the wire; 1 second keeps Boosting true until the next
        // message.
        BoostTimeLeft = (flags & FlagBoosting) != 0 ? 1f : 0f;
        BoostsAvailable = boosts;
        LapsCompleted = laps;
        Finished = (flags & FlagFinished) != 0;
        FinishTime = finishTime;
        ReportedBestLap = bestLap;

        bool falling = (flags & FlagFalling) != 0;
        if (falling)
        {
            // Fall state is set up only on the falling edge. Later messages only move the target,
            // so the spin is not rerolled.
            if (!Falling)
            {
                Falling = true;
                Exploded = false;
                FallTime = 0f;
                fallPos = fallAt;
                fallVel = Vector3.zero;
                fallRot = Root != null ? Root.transform.rotation : Quaternion.identity;
                fallSpin = new Vector3(UnityEngine.Random.Range(-240f, 240f),
                                       UnityEngine.Random.Range(-120f, 120f),
                                       UnityEngine.Random.Range(-300f, 300f));
                ev |= NetEvent.StartedFalling;
            }
            netFallTarget = fallAt;
            bool blew = (flags & FlagExploded) != 0;
            if (blew && !Exploded) { Exploded = true; ev |= NetEvent.Exploded; }
            // While falling, the track position fields are ignored; the fall target is the only
            // position used.
            return ev;
        }
        if (Falling)
        {
            // Back on track: the next state is placed, not eased toward.
            Falling = false;
            Exploded = false;
            FallTime = 0f;
            // Clearing netPlaced forces the first state after a fall to snap, because Progress is
            // stale after the fall.
            netPlaced = false;
            ev |= NetEvent.BackOnTrack;
        }

        // With progress 100, speed 50, heading 0 and lead 0.1, the target becomes 105. Only the
        // part of the speed along the road counts.
        netProgress = progress + speed * Mathf.Cos(heading) * lead;
        netLateral = lateral;
        netHeading = heading;

        // First state, or a real discontinuity: snap rather than slide.
        float error = netProgress - Progress;
        // Small errors are left for NetTick to ease out. Errors beyond 45 m, or the first state
        // after a spawn or fall, jump instead.
        if (!netPlaced || Mathf.Abs(error) > NetSnapDistance)
        {
            Progress = netProgress;
            // LastProgress moves with the snap, so the jump does not look like distance driven
            // this frame.
            LastProgress = Progress;
            Lateral = lateral;
            Heading = heading;
            netPlaced = true;
        }
        return ev;
    }

    // Between messages a remote racer advances at the speed she last reported, and
    // is pulled softly toward the last received state.
    public void NetTick(float dt)
    {
        if (dt <= 0f) return;

        if (Falling)
        {
            FallTime += dt;
            // Eased toward the reported fall position in world space.
            fallPos = Vector3.Lerp(fallPos, netFallTarget, 1f - Mathf.Exp(-10f * dt));
            fallRot = Quaternion.Euler(fallSpin * dt) * fallRot;
            return;
        }
        if (Parked) return;

        // The target is dead-reckoned at the same rate as Progress, so the pull only corrects the
        // error and does not hold the car back.
        netProgress += Speed * Mathf.Cos(netHeading) * dt;
        LastProgress = Progress;
        Progress += Speed * Mathf.Cos(netHeading) * dt;
        float pull = 1f - Mathf.Exp(-8f * dt);
        Progress += (netProgress - Progress) * pull;
        Lateral += (netLateral - Lateral) * pull;
        // LerpAngle works in degrees, so the ease takes the short way across the -PI/PI seam.
        Heading = Mathf.LerpAngle(Heading * Mathf.Rad2Deg, netHeading * Mathf.Rad2Deg, pull)
                  * Mathf.Deg2Rad;
    }

    public void SetEngineMuted(bool muted)
    {
        if (engine == null) return;
        if (muted && engine.isPlaying) engine.Pause();
        else if (!muted && !engine.isPlaying) engine.UnPause();
    }

    public void Destroy()
    {
        if (Root != null) UnityEngine.Object.Destroy(Root);
    }
}
