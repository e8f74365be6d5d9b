using UnityEngine;

namespace TaldaRo;

// A blob of fire, drawn by hand rather than taken from the game's particle
// library: three nested additive balls with slightly different phases, little
// tongues darting out of the surface, and a pulsing point light. Flying, it
// also wears a trail and leaves embers behind; resting, it can be drawn smaller.
//
// Everything here is generic Unity, so none of it can fail against a shifted
// game definition.
internal class FireballFx : MonoBehaviour
{
    // Full-size ball radius; a Size below one shrinks it.
    internal const float FullRadius = 0.1f;

    /// <summary>
    /// Created once on first use and kept across scene loads, so every fireball and frost effect
    /// shares it.
    /// </summary>
    private static Material material;

    // One shared glow material for every FireballFx, instead of a fresh
    // Sprites/Default copy per layer – nine per fireball.
    internal static Material Glow
    {
        get
        {
            // If the shader is missing this stays null, and callers fall back to the primitive's
            // own material.
            if (material == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    material = new Material(shader) { name = "HWP Fireball" };
                    Object.DontDestroyOnLoad(material);
                }
            }
            return material;
        }
    }

    internal static FireballFx Create(string name, Vector3 position, Quaternion rotation, bool flying)
    {
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(position, rotation);
        var fx = go.AddComponent<FireballFx>();
        fx.Build(flying);
        return fx;
    }

    private Transform core, mid, outer;
    private Transform[] tongues;
    // A pulsing point light inside the fire.
    private Light glowLight;
    private float seed;

    // Scale of the whole fire, from none to full.
    internal float Size { get => size; set => size = Mathf.Clamp01(value); }
    private float size = 1f;

    private static readonly Color Core = new Color(1f, 0.93f, 0.6f, 1.00f);  // hot and near-white
    private static readonly Color Mid = new Color(1f, 0.45f, 0.05f, 0.85f);  // orange
    private static readonly Color Outer = new Color(0.95f, 0.12f, 0.02f, 0.45f);  // deep red haze
    private static readonly Color Ember = new Color(1f, 0.55f, 0.10f, 1.00f);

    private Transform Layer(string name, Color color)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = name;
        // DestroyImmediate, not Destroy, so the collider is gone before the ball can touch
        // anything in the same frame.
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(transform, false);

        var r = go.GetComponent<MeshRenderer>();
        if (Glow != null) r.sharedMaterial = Glow;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // Colour goes through a property block so layers keep one shared material yet each gets
        // its own tint.
        var block = new MaterialPropertyBlock();
        block.SetColor("_Color", color);
        r.SetPropertyBlock(block);
        return go.transform;
    }

    // flying is off for the resting flame: no trail and no embers left behind.
    private void Build(bool flying)
    {
        // A random phase offset keeps fireballs that spawn together from flickering in step.
        seed = Random.value * 100f;

        outer = Layer("Outer", Outer);
        mid = Layer("Body", Mid);
        core = Layer("Core", Core);

        tongues = new Transform[4];
        for (int i = 0; i < tongues.Length; i++)
            tongues[i] = Layer("Tongue", i % 2 == 0 ? Mid : Outer);

        glowLight = gameObject.AddComponent<Light>();
        glowLight.type = LightType.Point;
        glowLight.color = new Color(1f, 0.45f, 0.15f);

        if (!flying) return;

        // A short trail fading from orange to a dark red-brown behind the ball.
        var trail = gameObject.AddComponent<TrailRenderer>();
        trail.time = 0.25f;
        trail.startWidth = 0.16f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.04f;
        if (Glow != null) trail.sharedMaterial = Glow;
        var grad = new Gradient();
        grad.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(1f, 0.6f, 0.10f), 0f),
                new GradientColorKey(new Color(0.9f, 0.15f, 0.02f), 0.5f),
                new GradientColorKey(new Color(0.2f, 0.05f, 0.02f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0.8f, 0f),
                new GradientAlphaKey(0.5f, 0.5f),
                new GradientAlphaKey(0f, 1f),
            });
        trail.colorGradient = grad;
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // A few embers left behind in the wake.
        var emberGo = new GameObject("Embers");
        emberGo.transform.SetParent(transform, false);
        var ps = emberGo.AddComponent<ParticleSystem>();
        // Stopped before configuring, since a freshly added system may already be playing and some
        // main settings can't be changed while it plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.028f);
        main.startColor = Ember;
        // World space makes the embers stay where they were shed rather than riding along with the
        // ball.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 60;
        // A slight negative gravity lets the embers drift gently upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);

        var emission = ps.emission;
        emission.rateOverTime = 45f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.06f;

        var color = ps.colorOverLifetime;
        color.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Ember, 0f), new GradientColorKey(new Color(0.8f, 0.1f, 0.02f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        color.color = fade;

        var renderer = emberGo.GetComponent<ParticleSystemRenderer>();
        if (Glow != null) renderer.sharedMaterial = Glow;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
    }

    private void LateUpdate()
    {
        float t = Time.time * 9f + seed;

        // An uneven flicker: two sines out of phase read as irregular fire
        // rather than a heartbeat.
        float flicker = 1f + 0.08f * Mathf.Sin(t) + 0.05f * Mathf.Sin(t * 2.3f + 1f);

        // Everything is scaled off this radius, so Size 0.5 halves the whole fire.
        float r = FullRadius * size;

        core.localScale = new Vector3(0.9f, 0.9f, 0.95f) * r * flicker;
        // The body uses (2 - flicker), so it shrinks as core and haze swell; at flicker 1.1 the
        // core is 1.1x and the body 0.9x.
        mid.localScale = new Vector3(1.5f, 1.5f, 1.85f) * r * (2f - flicker);
        // The bigger layers trail a little behind the core, streaming back the
        // way the ball came.
        mid.localPosition = new Vector3(0f, 0f, -0.12f * r);
        outer.localScale = new Vector3(2f, 2f, 2.9f) * r * flicker;
        outer.localPosition = new Vector3(0f, 0f, -0.3f * r);

        // Tongues that swing and pulse on their own schedules, fanned out around
        // the ball so it never reads as a perfect sphere. They trail behind –
        // a fireball's flame streams back the way it came – and sweep side to
        // side as they go.
        for (int i = 0; i < tongues.Length; i++)
        {
            // Base angles 90° apart, each wobbling ±0.4 rad, so the four tongues stay spread
            // around the axis.
            float a = i * Mathf.PI * 0.5f + 0.4f * Mathf.Sin(t * 0.7f + i);
            float len = 1f + 0.2f * Mathf.Sin(t * 1.3f + i * 2f);
            tongues[i].localPosition = new Vector3(
                Mathf.Cos(a) * 0.35f * r, Mathf.Sin(a) * 0.35f * r, -1.4f * r * len);
            tongues[i].localScale = new Vector3(0.75f, 0.75f, 2.6f * len) * r;
        }

        // At full Size the light reaches 4 m with intensity 3 times flicker; at Size 0 it is 0.5 m
        // and intensity 1.
        glowLight.range = 0.5f + 3.5f * size;
        glowLight.intensity = (1f + 2f * size) * flicker;
    }
}
