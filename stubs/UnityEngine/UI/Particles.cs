// Stand-in for UnityEngine's ParticleSystem and ParticleSystemRenderer: draws nothing; keeps every
// setting in plain fields on the system (the module structs write through to them, as in Unity) and
// tracks only whether it plays and how long emitted particles would live.
using System;

namespace UnityEngine
{
    /// <summary>Stand-in for UnityEngine's AnimationCurve: only carried by MinMaxCurve.</summary>
    public class AnimationCurve
    {
    }

    /// <summary>
    /// Each system's run state is three fields: m_Playing, the Play start time, and m_AliveUntil,
    /// the time until which particles emitted so far would live. Play, Stop, Clear, Emit and
    /// IsAlive only move these values, on the system alone or with its child systems. isPlaying and
    /// IsAlive compare them with Time.time. Unlike Unity, no particles are simulated, so only
    /// lifetime, duration, loop, simulation speed and playOnAwake change what these report.
    /// </summary>
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopAction { None }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemAnimationMode { Grid }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemRenderSpace { View }
    public enum ParticleSystemSortMode { None, Distance }

    // Unity gives every particle system a renderer.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Main module
        float m_Duration = 5f;
        bool m_Loop = true;
        bool m_PlayOnAwake = true;
        int m_MaxParticles = 1000;
        MinMaxCurve m_StartLifetime = 5f;
        MinMaxCurve m_StartSize = 1f;
        MinMaxCurve m_StartSpeed = 5f;
        MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        MinMaxCurve m_GravityModifier = 0f;
        ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        ParticleSystemStopAction m_StopAction = ParticleSystemStopAction.None;
        ParticleSystemCullingMode m_CullingMode = ParticleSystemCullingMode.Automatic;
        float m_SimulationSpeed = 1f;
        // Emission, shape, colour over lifetime, texture sheet
        bool m_EmissionEnabled = true;
        MinMaxCurve m_RateOverTime = 10f;
        MinMaxCurve m_RateOverDistance = 0f;
        bool m_ShapeEnabled = true;
        float m_ShapeRadius = 1f;
        bool m_ColorEnabled;
        MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(Color.white);
        bool m_SheetEnabled;
        ParticleSystemAnimationMode m_SheetMode;
        int m_TilesX = 1, m_TilesY = 1;
        ParticleSystemAnimationType m_SheetAnimation;
        MinMaxCurve m_FrameOverTime = 0f;
        MinMaxCurve m_StartFrame = 0f;
        int m_CycleCount = 1;

        // Run state: a copy made by Instantiate starts afresh (OnEngineAdded), as in Unity.
        [NonSerialized] bool m_Playing;
        [NonSerialized] float m_PlayStart;
        /// <summary>
        /// Takes the place of Unity's particle list: a time rather than particles, so IsAlive stays
        /// true after playing ends only while Time.time is below it.
        /// </summary>
        [NonSerialized] float m_AliveUntil = float.NegativeInfinity;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        /// <summary>
        /// Every time estimate here uses this lifetime: the constant, or constantMax in any other
        /// mode, so curve modes use constantMax (0 unless set) instead of sampling the curve as
        /// Unity does. It is divided by simulation speed floored at 1e-4, so 5 s at speed 2 gives
        /// 2.5 s, and speed 0 gives 50000 s.
        /// </summary>
        float MaxLifetime => (m_StartLifetime.mode == ParticleSystemCurveMode.Constant
            ? m_StartLifetime.constant : m_StartLifetime.constantMax) / Mathf.Max(m_SimulationSpeed, 1e-4f);

        /// <summary>Playing: looping, or within duration plus the particles' lifetime since Play.</summary>
        public bool isPlaying => m_Playing
            && (m_Loop || Time.time < m_PlayStart + m_Duration / Mathf.Max(m_SimulationSpeed, 1e-4f) + MaxLifetime);

        internal override void OnEngineAdded()
        {
            base.OnEngineAdded();
            m_Playing = false;
            m_AliveUntil = float.NegativeInfinity;
            // Play on awake when added or copied (there is no activation hook for plain components).
            if (m_PlayOnAwake) Play(false);
        }

        ParticleSystem[] Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (ps.isPlaying) continue;
                ps.m_Playing = true;
                ps.m_PlayStart = Time.time;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // Stopping keeps particles alive from the moment emission ended, which for a
            // non-looping system is no later than start plus duration. With start 0, duration 5,
            // lifetime 5 and Stop at time 8, that is min(8, 5) + 5 = 10. A looping system gives 8
            // + 5 = 13.
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                // Particles already out live their lifetime after emission stops.
                if (ps.m_Playing && stopBehavior == ParticleSystemStopBehavior.StopEmitting)
                    ps.m_AliveUntil = Mathf.Max(ps.m_AliveUntil, Mathf.Min(Time.time,
                        ps.m_Loop ? Time.time : ps.m_PlayStart + ps.m_Duration) + ps.MaxLifetime);
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_AliveUntil = float.NegativeInfinity;
                ps.m_Playing = false;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_AliveUntil = float.NegativeInfinity;
        }

        public void Emit(int count)
        {
            // No particles are made, unlike Unity, which creates count particles; only the alive
            // time moves out, e.g. to 15 for time 10 and lifetime 5.
            if (count > 0) m_AliveUntil = Mathf.Max(m_AliveUntil, Time.time + MaxLifetime);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            if (count <= 0) return;
            float life = emitParams.m_LifetimeSet ? emitParams.startLifetime / Mathf.Max(m_SimulationSpeed, 1e-4f) : MaxLifetime;
            m_AliveUntil = Mathf.Max(m_AliveUntil, Time.time + life);
        }

        public bool IsAlive() => IsAlive(true);

        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                if (ps.isPlaying || Time.time < ps.m_AliveUntil) return true;
            return false;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curveMin;
            public AnimationCurve curveMax;

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The scalar a module's *Multiplier property reads and writes.</summary>
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants
                    ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        constantMin = constantMax != 0f ? constantMin * value / constantMax : value;
                        constantMax = value;
                    }
                    else if (mode == ParticleSystemCurveMode.Constant) constantMax = value;
                    else curveMultiplier = value;
                }
            }
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { colorMax = color; colorMin = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }

            public Color color { get => colorMax; set => colorMax = value; }
        }

        public struct EmitParams
        {
            internal bool m_LifetimeSet;
            float m_StartLifetime;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }

            public float startLifetime
            {
                get => m_StartLifetime;
                set { m_StartLifetime = value; m_LifetimeSet = true; }
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }

            public float duration { get => ps.m_Duration; set => ps.m_Duration = value; }
            public bool loop { get => ps.m_Loop; set => ps.m_Loop = value; }
            public bool playOnAwake { get => ps.m_PlayOnAwake; set => ps.m_PlayOnAwake = value; }
            public int maxParticles { get => ps.m_MaxParticles; set => ps.m_MaxParticles = value; }
            public MinMaxCurve startLifetime { get => ps.m_StartLifetime; set => ps.m_StartLifetime = value; }
            public MinMaxCurve startSize { get => ps.m_StartSize; set => ps.m_StartSize = value; }
            public MinMaxCurve startSpeed { get => ps.m_StartSpeed; set => ps.m_StartSpeed = value; }
            public MinMaxGradient startColor { get => ps.m_StartColor; set => ps.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => ps.m_GravityModifier; set => ps.m_GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_SimulationSpace; set => ps.m_SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.m_ScalingMode; set => ps.m_ScalingMode = value; }
            public ParticleSystemStopAction stopAction { get => ps.m_StopAction; set => ps.m_StopAction = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.m_CullingMode; set => ps.m_CullingMode = value; }
            public float simulationSpeed { get => ps.m_SimulationSpeed; set => ps.m_SimulationSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.m_EmissionEnabled; set => ps.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.m_RateOverTime; set => ps.m_RateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.m_RateOverDistance; set => ps.m_RateOverDistance = value; }

            public float rateOverTimeMultiplier
            {
                get => ps.m_RateOverTime.Multiplier;
                set => ps.m_RateOverTime.Multiplier = value;
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.m_ShapeEnabled; set => ps.m_ShapeEnabled = value; }
            public float radius { get => ps.m_ShapeRadius; set => ps.m_ShapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.m_ColorEnabled; set => ps.m_ColorEnabled = value; }
            public MinMaxGradient color { get => ps.m_ColorOverLifetime; set => ps.m_ColorOverLifetime = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled { get => ps.m_SheetEnabled; set => ps.m_SheetEnabled = value; }
            public ParticleSystemAnimationMode mode { get => ps.m_SheetMode; set => ps.m_SheetMode = value; }
            public int numTilesX { get => ps.m_TilesX; set => ps.m_TilesX = value; }
            public int numTilesY { get => ps.m_TilesY; set => ps.m_TilesY = value; }
            public ParticleSystemAnimationType animation { get => ps.m_SheetAnimation; set => ps.m_SheetAnimation = value; }
            public MinMaxCurve frameOverTime { get => ps.m_FrameOverTime; set => ps.m_FrameOverTime = value; }
            public MinMaxCurve startFrame { get => ps.m_StartFrame; set => ps.m_StartFrame = value; }
            public int cycleCount { get => ps.m_CycleCount; set => ps.m_CycleCount = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode = ParticleSystemSortMode.None;
        public float minParticleSize;
        public float maxParticleSize = 0.5f;
    }
}
