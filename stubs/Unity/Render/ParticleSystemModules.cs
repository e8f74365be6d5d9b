// Stand-in for Unity's ParticleSystem value types and modules. As in Unity, a module is a struct that
// points back at its system, so `var e = ps.emission; e.enabled = false;` changes the system.
using System;

namespace UnityEngine;

public sealed partial class ParticleSystem
{
    // A number that may be a constant, a random pick between two constants, or a curve over the
    // particle's life scaled by a multiplier.
    public struct MinMaxCurve
    {
        /// <summary>
        /// Unity's MinMaxCurve also records a mode and a second curve, and exposes them through
        /// constant, constantMin, constantMax, curve and curveMultiplier. This stub keeps its
        /// values private, so nothing outside it can read them back.
        /// </summary>
        private float m_ConstantMin;
        private float m_ConstantMax;
        private float m_CurveMultiplier;
        private AnimationCurve m_Curve;

        public MinMaxCurve(float constant)
        {
            m_ConstantMin = constant;
            m_ConstantMax = constant;
            m_CurveMultiplier = 0f;
            m_Curve = null;
        }

        public MinMaxCurve(float min, float max)
        {
            m_ConstantMin = min;
            m_ConstantMax = max;
            m_CurveMultiplier = 0f;
            m_Curve = null;
        }

        public MinMaxCurve(float multiplier, AnimationCurve curve)
        {
            m_ConstantMin = 0f;
            m_ConstantMax = 0f;
            m_CurveMultiplier = multiplier;
            m_Curve = curve;
        }

        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

        // The largest value it can take, used as a particle's lifetime when counting particles.
        internal float Longest
        {
            // Longest has no counterpart in Unity. With no curve it is the larger constant, so (2,
            // 4) gives 4. With a curve it is the highest key value times the multiplier, so keys
            // 0.5 and 1 with multiplier 3 give 3. The search starts from 0, so an all-negative
            // curve gives 0, and the curve between keys is ignored.
            get
            {
                if (m_Curve == null)
                {
                    return Math.Max(m_ConstantMin, m_ConstantMax);
                }
                float most = 0f;
                foreach (Keyframe key in m_Curve.keys)
                {
                    most = Math.Max(most, key.value);
                }
                return most * m_CurveMultiplier;
            }
        }
    }

    // A colour that may be fixed, a random pick between two colours, or a gradient. Nothing is drawn and nothing
    // reads it back, so it keeps none of them.
    public struct MinMaxGradient
    {
        public MinMaxGradient(Color color)
        {
        }

        public MinMaxGradient(Color min, Color max)
        {
        }

        public MinMaxGradient(Gradient gradient)
        {
        }

        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

        public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
    }

    // A number of particles let out at once, at a time after the system starts.
    public struct Burst
    {
        /// <summary>
        /// Unity's Burst also carries a count curve, a cycle count, a repeat interval and a
        /// probability. This one keeps only a time and a min and max count, so it cannot describe a
        /// repeating or chance burst.
        /// </summary>
        public Burst(float _time, short _count)
        {
            time = _time;
            minCount = _count;
            maxCount = _count;
        }

        public float time { get; set; }
        public short minCount { get; set; }
        public short maxCount { get; set; }
    }

    // The settings, with Unity's defaults for a new system: a looping 5 s system playing on awake,
    // emitting 10 particles a second from a cone, particles living 5 s at speed 5 and size 1.
    private struct MainData
    {
        public float duration;
        public bool loop;
        public bool playOnAwake;
        public int maxParticles;
        public ParticleSystemSimulationSpace simulationSpace;
        public MinMaxCurve startLifetime;
        public MinMaxCurve startSpeed;
        public MinMaxCurve startSize;
        public MinMaxCurve startRotation;
        public MinMaxGradient startColor;
        public MinMaxCurve gravityModifier;

        public static MainData Defaults => new MainData
        {
            duration = 5f,
            loop = true,
            playOnAwake = true,
            maxParticles = 1000,
            simulationSpace = ParticleSystemSimulationSpace.Local,
            startLifetime = 5f,
            startSpeed = 5f,
            startSize = 1f,
            startRotation = 0f,
            startColor = Color.white,
            gravityModifier = 0f,
        };
    }

    private struct EmissionData
    {
        public bool enabled;
        public MinMaxCurve rateOverTime;
        public Burst[] bursts;

        public static EmissionData Defaults => new EmissionData { enabled = true, rateOverTime = 10f, bursts = new Burst[0] };
    }

    private struct ShapeData
    {
        public ParticleSystemShapeType shapeType;
        public float angle;
        public float radius;
        public float radiusThickness;
        public Vector3 scale;

        public static ShapeData Defaults => new ShapeData
        {
            shapeType = ParticleSystemShapeType.Cone,
            angle = 25f,
            radius = 1f,
            radiusThickness = 1f,
            scale = new Vector3(1f, 1f, 1f),
        };
    }

    private struct VelocityData
    {
        public bool enabled;
        public ParticleSystemSimulationSpace space;
        public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, radial;

        public static VelocityData Defaults => new VelocityData
        {
            space = ParticleSystemSimulationSpace.Local,
            x = 0f, y = 0f, z = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f,
        };
    }

    private struct LimitVelocityData
    {
        public bool enabled;
        public MinMaxCurve limit;
        public float dampen;

        public static LimitVelocityData Defaults => new LimitVelocityData { limit = 1f, dampen = 0f };
    }

    private struct NoiseData
    {
        public bool enabled;
        public MinMaxCurve strength;
        public float frequency;
        public int octaveCount;
        public MinMaxCurve scrollSpeed;

        public static NoiseData Defaults => new NoiseData { strength = 1f, frequency = 0.5f, octaveCount = 1, scrollSpeed = 0f };
    }

    private struct SizeData
    {
        public bool enabled;
        public MinMaxCurve size;

        public static SizeData Defaults => new SizeData { size = 1f };
    }

    private struct RotationData
    {
        public bool enabled;
        public MinMaxCurve z;

        // 45 degrees a second, in radians as the API takes it.
        public static RotationData Defaults => new RotationData { z = 45f * (float)Math.PI / 180f };
    }

    private struct ColorData
    {
        public bool enabled;
        public MinMaxGradient color;

        public static ColorData Defaults => new ColorData { color = Color.white };
    }

    /// <summary>
    /// Unity's MainModule has many more settings, such as startDelay, prewarm and simulationSpeed;
    /// only these exist here.
    /// </summary>
    public struct MainModule
    {
        private readonly ParticleSystem m_System;

        internal MainModule(ParticleSystem system) => m_System = system;

        public float duration { get => m_System.m_Main.duration; set => m_System.m_Main.duration = value; }
        public bool loop { get => m_System.m_Main.loop; set => m_System.m_Main.loop = value; }
        public bool playOnAwake { get => m_System.m_Main.playOnAwake; set => m_System.m_Main.playOnAwake = value; }
        public int maxParticles { get => m_System.m_Main.maxParticles; set => m_System.m_Main.maxParticles = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_Main.simulationSpace; set => m_System.m_Main.simulationSpace = value; }
        public MinMaxCurve startLifetime { get => m_System.m_Main.startLifetime; set => m_System.m_Main.startLifetime = value; }
        public MinMaxCurve startSpeed { get => m_System.m_Main.startSpeed; set => m_System.m_Main.startSpeed = value; }
        public MinMaxCurve startSize { get => m_System.m_Main.startSize; set => m_System.m_Main.startSize = value; }
        public MinMaxCurve startRotation { get => m_System.m_Main.startRotation; set => m_System.m_Main.startRotation = value; }
        public MinMaxGradient startColor { get => m_System.m_Main.startColor; set => m_System.m_Main.startColor = value; }
        public MinMaxCurve gravityModifier { get => m_System.m_Main.gravityModifier; set => m_System.m_Main.gravityModifier = value; }
    }

    /// <summary>
    /// Unity's EmissionModule also offers GetBursts, burstCount and rateOverDistance; here bursts
    /// can only be set.
    /// </summary>
    public struct EmissionModule
    {
        private readonly ParticleSystem m_System;

        internal EmissionModule(ParticleSystem system) => m_System = system;

        public bool enabled { get => m_System.m_Emission.enabled; set => m_System.m_Emission.enabled = value; }
        public MinMaxCurve rateOverTime { get => m_System.m_Emission.rateOverTime; set => m_System.m_Emission.rateOverTime = value; }

        // Kept as a copy, so changing the caller's array afterwards changes nothing (as in Unity).
        public void SetBursts(Burst[] bursts) => m_System.m_Emission.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
    }

    public struct ShapeModule
    {
        private readonly ParticleSystem m_System;

        internal ShapeModule(ParticleSystem system) => m_System = system;

        public ParticleSystemShapeType shapeType { get => m_System.m_Shape.shapeType; set => m_System.m_Shape.shapeType = value; }
        public float angle { get => m_System.m_Shape.angle; set => m_System.m_Shape.angle = value; }
        public float radius { get => m_System.m_Shape.radius; set => m_System.m_Shape.radius = value; }
        public float radiusThickness { get => m_System.m_Shape.radiusThickness; set => m_System.m_Shape.radiusThickness = value; }
        public Vector3 scale { get => m_System.m_Shape.scale; set => m_System.m_Shape.scale = value; }
    }

    public struct VelocityOverLifetimeModule
    {
        private readonly ParticleSystem m_System;

        internal VelocityOverLifetimeModule(ParticleSystem system) => m_System = system;

        public bool enabled { get => m_System.m_Velocity.enabled; set => m_System.m_Velocity.enabled = value; }
        public ParticleSystemSimulationSpace space { get => m_System.m_Velocity.space; set => m_System.m_Velocity.space = value; }
        public MinMaxCurve x { get => m_System.m_Velocity.x; set => m_System.m_Velocity.x = value; }
        public MinMaxCurve y { get => m_System.m_Velocity.y; set => m_System.m_Velocity.y = value; }
        public MinMaxCurve z { get => m_System.m_Velocity.z; set => m_System.m_Velocity.z = value; }
        public MinMaxCurve orbitalX { get => m_System.m_Velocity.orbitalX; set => m_System.m_Velocity.orbitalX = value; }
        public MinMaxCurve orbitalY { get => m_System.m_Velocity.orbitalY; set => m_System.m_Velocity.orbitalY = value; }
        public MinMaxCurve orbitalZ { get => m_System.m_Velocity.orbitalZ; set => m_System.m_Velocity.orbitalZ = value; }
        public MinMaxCurve radial { get => m_System.m_Velocity.radial; set => m_System.m_Velocity.radial = value; }
    }

    public struct LimitVelocityOverLifetimeModule
    {
        private readonly ParticleSystem m_System;

        internal LimitVelocityOverLifetimeModule(ParticleSystem system) => m_System = system;

        public bool enabled { get => m_System.m_LimitVelocity.enabled; set => m_System.m_LimitVelocity.enabled = value; }
        public MinMaxCurve limit { get => m_System.m_LimitVelocity.limit; set => m_System.m_LimitVelocity.limit = value; }
        public float dampen { get => m_System.m_LimitVelocity.dampen; set => m_System.m_LimitVelocity.dampen = value; }
    }

    public struct NoiseModule
    {
        private readonly ParticleSystem m_System;

        internal NoiseModule(ParticleSystem system) => m_System = system;

        public bool enabled { get => m_System.m_Noise.enabled; set => m_System.m_Noise.enabled = value; }
        public MinMaxCurve strength { get => m_System.m_Noise.strength; set => m_System.m_Noise.strength = value; }
        public float frequency { get => m_System.m_Noise.frequency; set => m_System.m_Noise.frequency = value; }
        public int octaveCount { get => m_System.m_Noise.octaveCount; set => m_System.m_Noise.octaveCount = value; }
        public MinMaxCurve scrollSpeed { get => m_System.m_Noise.scrollSpeed; set => m_System.m_Noise.scrollSpeed = value; }
    }

    public struct SizeOverLifetimeModule
    {
        private readonly ParticleSystem m_System;

        internal SizeOverLifetimeModule(ParticleSystem system) => m_System = system;

        public bool enabled { get => m_System.m_Size.enabled; set => m_System.m_Size.enabled = value; }
        public MinMaxCurve size { get => m_System.m_Size.size; set => m_System.m_Size.size = value; }
    }

    public struct RotationOverLifetimeModule
    {
        private readonly ParticleSystem m_System;

        internal RotationOverLifetimeModule(ParticleSystem system) => m_System = system;

        public bool enabled { get => m_System.m_Rotation.enabled; set => m_System.m_Rotation.enabled = value; }
        public MinMaxCurve z { get => m_System.m_Rotation.z; set => m_System.m_Rotation.z = value; }
    }

    public struct ColorOverLifetimeModule
    {
        private readonly ParticleSystem m_System;

        internal ColorOverLifetimeModule(ParticleSystem system) => m_System = system;

        public bool enabled { get => m_System.m_Color.enabled; set => m_System.m_Color.enabled = value; }
        public MinMaxGradient color { get => m_System.m_Color.color; set => m_System.m_Color.color = value; }
    }
}
