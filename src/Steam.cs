/*
 * Spawn makes a short-lived object whose Steam component builds a one-shot particle system of
 * white puffs that drift upward, scaled by the given size, and plays the shared hiss if one
 * exists. Update counts time and destroys the object once Duration has passed. HissClip builds a
 * mono noise clip on first use and caches it in a static field.
 */
using System;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// A short burst of white steam billowing up, with its hiss.
/// </summary>
internal class Steam : MonoBehaviour
{
    /// <summary>
    /// 0.35 s of emission plus the longest 1.6 s lifetime is 1.95 s, so the last puffs fade out
    /// before the object is destroyed.
    /// </summary>
    private const float Duration = 2.2f;
    private float t;
    private static AudioClip hissClip;

    internal static void Spawn(Vector3 position, float size)
    {
        var fx = new GameObject("HWP Steam") { transform = { position = position } };
        var steam = fx.AddComponent<Steam>();
        steam.Setup(size);

        if (Elements.Hiss != null)
        {
            try { Elements.Hiss.Play(position, 1f, 1f, 1f, 1f); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Steam sound failed: {e}");
                // Clearing the shared sound after a failure keeps later steam silent instead of
                // throwing again on every spawn.
                Elements.Hiss = null;
            }
        }
    }

    private void Setup(float size)
    {
        var ps = gameObject.AddComponent<ParticleSystem>();
        // A freshly added system starts playing, and main.duration can't be set while it plays, so
        // it is stopped and cleared first.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.duration = 0.35f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.1f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.25f * size, 0.55f * size);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new Color(0.95f, 0.97f, 1f, 0.55f);
        // Negative gravity makes the steam rise.
        main.gravityModifier = -0.12f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;

        var emission = ps.emission;
        emission.rateOverTime = 70f * size;
        // The opening burst scales with size: a size of 1.5 gives 24 particles.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(16f * size)) });

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.35f * size;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(0.85f, 0.88f, 0.92f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.6f, 0.12f),
                new GradientAlphaKey(0.25f, 0.6f), new GradientAlphaKey(0f, 1f),
            });
        col.color = g;

        var sizeOverLifetime = ps.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // Each puff grows from half to 1.8 times its start size, a 3.6-fold rise over its life.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.8f)));

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.25f;
        noise.frequency = 0.8f;
        noise.scrollSpeed = 0.6f;

        var r = GetComponent<ParticleSystemRenderer>();
        Material glow = SoftGlow.SharedMaterial;
        r.sharedMaterial = glow != null ? glow : FireballFx.Glow;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        ps.Play();
    }

    private void Update()
    {
        t += Time.deltaTime;
        if (t >= Duration) Destroy(gameObject);
    }

    internal static AudioClip HissClip
    {
        get
        {
            // The fixed seed makes every build the same clip.
            if (hissClip != null) return hissClip;
            const int rate = 44100;
            const int n = 35280;        // 0.8 s
            var data = new float[n];
            var rnd = new System.Random(4321);
            float lp = 0f, prev = 0f;
            for (var i = 0; i < n; i++)
            {
                float tt = i / (float)rate;
                float w = (float)(rnd.NextDouble() * 2 - 1);
                // A one-pole low-pass filter; subtracting the previous value below leaves the
                // high, hissing part.
                lp += (w - lp) * 0.55f;
                float high = lp - prev;     // the sizzle is the airy top
                prev = lp;
                // A 20 ms fade-in, then an exponential decay to about 3.5% by 0.8 s, with a slight
                // wobble.
                float env = Mathf.Clamp01(tt / 0.02f)
                    * Mathf.Exp(-tt * 4.2f) * (1f + 0.25f * Mathf.Sin(tt * 37f));
                data[i] = Mathf.Clamp(high * 1.6f * env, -1f, 1f) * 0.8f;
            }
            hissClip = AudioClip.Create("HWP Steam Hiss", n, 1, rate, false);
            hissClip.SetData(data, 0);
            // Keeps the runtime-made clip from being freed by an unused-asset sweep while the
            // cache still holds it.
            hissClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return hissClip;
        }
    }
}
