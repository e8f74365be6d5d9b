// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer: the system holds the module
// settings written through its module structs, plays and stops, and counts the particles it emits
// (each lives for the longest start lifetime); nothing moves or is drawn.
using System;

namespace UnityEngine;

public enum ParticleSystemShapeType
{
    Sphere = 0,
    Cone = 4,
    Box = 5,
}

public enum ParticleSystemSimulationSpace
{
    Local = 0,
    World = 1,
}

public enum ParticleSystemStopBehavior
{
    StopEmittingAndClear = 0,
}

// Unity adds the renderer together with the system.
[RequireComponent(typeof(ParticleSystemRenderer))]
public sealed partial class ParticleSystem : Component
{
    // One emission: how many particles, when, and how long they last.
    private readonly struct Batch
    {
        public readonly float Time;
        public readonly int Count;
        public readonly float Lifetime;

        public Batch(float time, int count, float lifetime)
        {
            Time = time;
            Count = count;
            Lifetime = lifetime;
        }
    }

    // The settings live in value-type fields of the system; the module structs write through to
    // them, and a copy made by Instantiate gets its own.
    private MainData m_Main = MainData.Defaults;
    private EmissionData m_Emission = EmissionData.Defaults;
    private ShapeData m_Shape = ShapeData.Defaults;
    private VelocityData m_Velocity = VelocityData.Defaults;
    private LimitVelocityData m_LimitVelocity = LimitVelocityData.Defaults;
    private NoiseData m_Noise = NoiseData.Defaults;
    private SizeData m_Size = SizeData.Defaults;
    private RotationData m_Rotation = RotationData.Defaults;
    private ColorData m_Color = ColorData.Defaults;

    private bool m_Playing;
    private float m_PlayStart;
    private Batch[] m_Batches = new Batch[0];

    public MainModule main => new MainModule(this);
    public EmissionModule emission => new EmissionModule(this);
    public ShapeModule shape => new ShapeModule(this);
    public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
    public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
    public NoiseModule noise => new NoiseModule(this);
    public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
    public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
    public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

    // Playing until stopped; a system that does not loop also stops by itself once its duration is
    // over and its last particle has died, as in Unity. An inactive object plays nothing.
    public bool isPlaying
    {
        get
        {
            if (!m_Playing || !gameObject.activeInHierarchy)
            {
                return false;
            }
            if (m_Main.loop || Time.time - m_PlayStart < m_Main.duration || particleCount > 0)
            {
                return true;
            }
            m_Playing = false;
            return false;
        }
    }

    // Particles emitted and not yet past their lifetime.
    public int particleCount
    {
        get
        {
            float now = Time.time;
            int alive = 0;
            bool anyDead = false;
            foreach (Batch b in m_Batches)
            {
                if (now - b.Time < b.Lifetime)
                {
                    alive += b.Count;
                }
                else
                {
                    anyDead = true;
                }
            }
            // Dead batches are dropped so the list stays short on long-running systems.
            if (anyDead)
            {
                m_Batches = Array.FindAll(m_Batches, b => now - b.Time < b.Lifetime);
            }
            return alive;
        }
    }

    // Playing an already playing system changes nothing; otherwise it (re)starts, and its bursts
    // go off (all at once: there is no simulation clock to spread them over the duration).
    // Child systems play too, as Unity's Play() does by default.
    public void Play()
    {
        foreach (ParticleSystem system in gameObject.GetComponentsInChildren<ParticleSystem>())
        {
            system.PlaySelf();
        }
    }

    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        if (!withChildren)
        {
            StopSelf(stopBehavior);
            return;
        }
        foreach (ParticleSystem system in gameObject.GetComponentsInChildren<ParticleSystem>(true))
        {
            system.StopSelf(stopBehavior);
        }
    }

    // Emits at once, playing or not, up to maxParticles alive.
    public void Emit(int count)
    {
        if (count <= 0 || !gameObject.activeInHierarchy)
        {
            return;
        }
        AddParticles(count);
    }

    private void PlaySelf()
    {
        if (!gameObject.activeInHierarchy || isPlaying)
        {
            return;
        }
        m_Playing = true;
        m_PlayStart = Time.time;
        if (m_Emission.enabled)
        {
            foreach (Burst burst in m_Emission.bursts)
            {
                AddParticles(burst.maxCount);
            }
        }
    }

    private void StopSelf(ParticleSystemStopBehavior stopBehavior)
    {
        m_Playing = false;
        if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
        {
            m_Batches = new Batch[0];
        }
    }

    private void AddParticles(int count)
    {
        int room = m_Main.maxParticles - particleCount;
        count = Math.Min(count, room);
        if (count <= 0)
        {
            return;
        }
        Batch[] next = new Batch[m_Batches.Length + 1];
        Array.Copy(m_Batches, next, m_Batches.Length);
        next[m_Batches.Length] = new Batch(Time.time, count, m_Main.startLifetime.Longest);
        m_Batches = next;
    }

    // Unity starts a system that plays on awake when its object first becomes active (the engine
    // calls this then, for copies too).
    internal override void EngineAwake()
    {
        if (m_Main.playOnAwake)
        {
            PlaySelf();
        }
    }
}

public sealed class ParticleSystemRenderer : Renderer
{
}
