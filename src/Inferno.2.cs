using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo;

/// <summary>Level 3 ground AoE: a column of fire that lingers for a set time. Host: damages enemies, props and (optionally) allies inside it once per tick.</summary>
internal class Inferno : MonoBehaviour
{
    private const float Tick = 0.5f;                 // seconds between damage ticks on the host
    private const float RiseSeconds = 0.35f;       // wall shoots up in this long
    private const float FadeSeconds = 0.7f;          // and fades out in this long
    // Radius is player-tuned (Settings.StaffRingRadius), read once at spawn.
    private const int Segments = 40;

    internal static void Spawn(Vector3 floor, bool authority, Sound cast, Sound burning)
    {
        new GameObject("HWP Inferno").AddComponent<Inferno>().Setup(floor, authority, cast, burning);
    }

    private bool authority;
    private float age;
    private float duration;
    private float radius;
    private float height;
    private float nextTick = 0.25f;                 // first damage a beat after the flames appear
    private readonly List<Mesh> meshes = new List<Mesh>();   // meshes made here, destroyed with the object
    private Vector3 floor;              // centre of the ring on the floor
    private Sound burn;                 // crackling loop, restarted while the column burns
    private AudioSource burnSource;     // latest loop source, cut once the column has faded
    private float burnUntil;
    private float nextBurn;             // when the next clip starts
    private Transform outerTube;        // the two nested fire tubes
    private Transform innerTube;
    private ParticleSystem flames;      // rising fire
    private ParticleSystem core;        // white hot core
    private ParticleSystem sparks;      // embers
    private LineRenderer baseRing;      // glowing ring on the floor
    private Light[] lights;             // point lights along the column

    private void Setup(Vector3 floorPoint, bool authority, Sound cast, Sound burning)
    {
        this.authority = authority;
        burn = burning;

        if (cast != null)
        {
            try { cast.Play(floorPoint + Vector3.up * 0.5f, 1f, 1f, 1f, 1f); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Inferno cast sound failed: {e}"); }
        }

        floor = floorPoint;
        duration = Settings.StaffInfernoSeconds.Value;
        radius = Settings.StaffRingRadius.Value;   // read once at spawn so the flames keep the size they were cast at
        transform.position = floor;

        height = Settings.StaffInfernoMaxHeight.Value;
        int mask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        // The column is capped at the first ceiling hit within the configured max height, but
        // never lower than 0.6 so a low hit still leaves visible flames.
        if (Physics.Raycast(floor + Vector3.up * 0.1f, Vector3.up, out var hit, height, mask, QueryTriggerInteraction.Ignore))
        {
            height = Mathf.Max(0.6f, hit.distance + 0.1f); // so flames appear to stop at the ceiling
        }

        outerTube = Tube("Outer Fire", radius, new Color(1f, 0.38f, 0.05f), new[] { 0.55f, 0.4f, 0.18f, 0f });
        innerTube = Tube("Core Fire", radius * 0.55f, new Color(1f, 0.8f, 0.3f), new[] { 0.6f, 0.38f, 0.12f, 0f });

        // Particle speed; the lifetime is height / speed, so the flames reach the top of the column as they die.
        float laneHeight = Mathf.Max(2.5f, height / 1.1f);
        // Relative to the 0.8 default radius: emission grows with radius^1.5 (0.5x to 5x), particle size linearly (0.6x to 2.5x).
        float radiusFactor = Mathf.Clamp(Mathf.Pow(radius / 0.8f, 1.5f), 0.5f, 5f);
        // At the 0.8 default both factors are 1; at radius 1.6, radiusFactor is 2^1.5 ≈ 2.83 and
        // radiusScale is 1.5.
        float radiusScale = Mathf.Clamp(0.5f + 0.5f * (radius / 0.8f), 0.6f, 2.5f);
        flames = Flames("Flames", radius * 0.95f, laneHeight, RiseSeconds * radiusScale, 0.75f * radiusScale,
            (120f + 30f * height) * radiusFactor, new Color(1f, 0.85f, 0.45f), new Color(1f, 0.45f, 0.08f), new Color(0.75f, 0.12f, 0.03f));
        core = Flames("Core Flames", radius * 0.45f, laneHeight * 1.15f, 0.25f * radiusScale, 0.5f * radiusScale,
            (60f + 15f * height) * radiusFactor, new Color(1f, 0.97f, 0.8f), new Color(1f, 0.75f, 0.25f), new Color(1f, 0.35f, 0.05f));
        sparks = Embers(transform, radius, laneHeight * 0.8f, laneHeight * 1.3f, 0.015f, 0.04f);
        var sparkEmission = sparks.emission;
        sparkEmission.rateOverTime = (40f + 4f * height) * radiusFactor;

        // Glowing ring of fire on the floor around the column
        GameObject ringObj = new GameObject("Floor Ring");
        ringObj.transform.SetParent(transform, false);
        baseRing = ringObj.AddComponent<LineRenderer>();
        baseRing.useWorldSpace = false;
        baseRing.loop = true;
        baseRing.positionCount = Segments;
        baseRing.alignment = LineAlignment.TransformZ;        // lies flat, facing along the ring's local Z (up)
        // LookRotation(up) turns the ring's local Z upwards, so the circle drawn in local XY lies
        // flat on the floor.
        ringObj.transform.localRotation = Quaternion.LookRotation(Vector3.up);
        ringObj.transform.localPosition = Vector3.up * 0.03f;
        for (int i = 0; i < Segments; i++)
        {
            float a = i * Mathf.PI * 2f / Segments;
            baseRing.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
        }
        baseRing.widthMultiplier = 0.1f;
        if (FireballFx.Glow != null) baseRing.sharedMaterial = FireballFx.Glow;
        baseRing.endColor = baseRing.startColor = new Color(1f, 0.55f, 0.1f, 0.9f);
        baseRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Scaling the ring object also scales the line width, so widthMultiplier is effectively in
        // units of radius.
        ringObj.transform.localScale = Vector3.one * radius;   // unit circle scaled to the ring radius

        // Point lights along the flame column, the lowest one brightest.
        int lightCount = height > 4f ? 3 : 2;
        lights = new Light[lightCount];
        for (int i = 0; i < lightCount; i++)
        {
            var lightObj = new GameObject("Fire Light " + i);
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = Vector3.up * Mathf.Min(height - 0.2f, 0.4f + i * 1.8f);
            lights[i] = lightObj.AddComponent<Light>();
            lights[i].type = LightType.Point;
            lights[i].color = new Color(1f, 0.45f, 0.12f);
            lights[i].range = Mathf.Max(6f, radius * 4f);
            lights[i].intensity = 0f;
        }
        // Called once here so the tubes, ring and lights get their first-frame scale and intensity
        // before anything renders.
        LateUpdate();
    }

    /// <summary>Cylinder surface of the column's height, its vertex alpha fading towards the top.</summary>
    private Transform Tube(string name, float r, Color color, float[] alphas)
    {
        float[] rows = { 0f, 0.15f, 0.5f, 1f };
        int rowCount = rows.Length;
        // One extra column repeats the first vertex at angle 2π, so the last quad closes the seam
        // without wrapping indices.
        int cols = Segments + 1;   // close the circle seam
        var verts = new Vector3[rowCount * cols];
        var cols_ = new Color[verts.Length];
        for (int ri = 0; ri < rowCount; ri++)
        {
            for (int i = 0; i < cols; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                verts[ri * cols + i] = new Vector3(Mathf.Cos(a) * r, rows[ri] * height, Mathf.Sin(a) * r);
                cols_[ri * cols + i] = new Color(color.r, color.g, color.b, alphas[ri]);
            }
        }
        // Two triangles per quad between each pair of rows: 3 bands × 40 segments × 6 = 720
        // indices.
        var tris = new int[(rowCount - 1) * Segments * 6];
        int t = 0;
        for (int ri = 0; ri < rowCount - 1; ri++)
            for (int i = 0; i < Segments; i++)
            {
                int a0 = ri * cols + i, a1 = a0 + 1, b0 = a0 + cols, b1 = b0 + 1;
                tris[t++] = a0; tris[t++] = b0; tris[t++] = a1;
                tris[t++] = a1; tris[t++] = b0; tris[t++] = b1;
            }
        var mesh = new Mesh { name = "HWP " + name, vertices = verts, colors = cols_, triangles = tris };
        mesh.RecalculateBounds();
        meshes.Add(mesh);

        var obj = new GameObject(name);
        obj.transform.SetParent(transform, false);
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        var rend = obj.AddComponent<MeshRenderer>();
        if (FireballFx.Glow != null) rend.sharedMaterial = FireballFx.Glow;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        // Y scale 0 hides the tube until LateUpdate applies the rise; LateUpdate itself never
        // scales below 0.001.
        obj.transform.localScale = new Vector3(1f, 0f, 1f);    // flat until LateUpdate grows it
        return obj.transform;
    }

    /// <summary>Particle system rising from a disc through the column, with a glow material.</summary>
    /// <param name="speed">particle speed; the lifetime is height / speed so the particles reach the top as they die</param>
    /// <param name="minSize">smallest particle at birth</param>
    /// <param name="maxSize">biggest particle at birth</param>
    /// <param name="rate">particles per second</param>
    private ParticleSystem Flames(string name, float discRadius, float speed, float minSize, float maxSize, float rate,
        Color hot, Color mid, Color cool)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(transform, false);
        obj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);   // so the ParticleSystemShapeType.Cone emits along the column (+localY)
        var ps = obj.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);   // stopped so the modules are set up before it plays

        var main = ps.main;
        // Lifetime spans 75-100% of height / speed, so particles fade near the top of the column.
        float lane = height / speed;
        main.startLifetime = new ParticleSystem.MinMaxCurve(lane * 0.75f, lane);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.85f, speed * 1.1f);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);   // random start rotation so the particles don't look alike
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Caps particle count when a large radius drives the emission rate up.
        main.maxParticles = 4000;

        var emission = ps.emission;
        emission.rateOverTime = rate;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 2f;
        shape.radius = discRadius;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(hot, 0f), new GradientColorKey(mid, 0.35f), new GradientColorKey(cool, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.08f), new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var size = ps.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.35f)));   // grows briefly as the flare lifts off, then shrinks

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.35f;
        noise.frequency = 1.2f;
        noise.scrollSpeed = 1.5f;

        var renderer = obj.GetComponent<ParticleSystemRenderer>();
        Material glow = SoftGlow.SharedMaterial;
        // Falls back to FireballFx.Glow when SoftGlow has no material; both may be null, leaving
        // the renderer's default.
        renderer.sharedMaterial = glow != null ? glow : FireballFx.Glow;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
        return ps;
    }

    /// <summary>Ember system shooting up out of a disc; its emission rate starts at 0 and is set by the caller.</summary>
    internal static ParticleSystem Embers(Transform parent, float discRadius, float minSpeed, float maxSpeed, float minSize, float maxSize)
    {
        var obj = new GameObject("Embers");
        obj.transform.SetParent(parent, false);
        obj.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        var ps = obj.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        // Floors keep the speeds above zero so embers always leave the disc.
        main.startSpeed = new ParticleSystem.MinMaxCurve(Mathf.Max(0.05f, minSpeed), Mathf.Max(0.1f, maxSpeed));
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.4f), new Color(1f, 0.35f, 0.05f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 600;

        var emission = ps.emission;
        // Emission starts at 0; the caller sets its own rate, as Setup does.
        emission.rateOverTime = 0f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 15f;
        shape.radius = Mathf.Max(0.01f, discRadius);

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.6f;
        noise.frequency = 2f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.3f, 0.05f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var renderer = obj.GetComponent<ParticleSystemRenderer>();
        if (FireballFx.Glow != null) renderer.sharedMaterial = FireballFx.Glow;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
        return ps;
    }

    private void LateUpdate()
    {
        age += Time.deltaTime;
        // Destroyed 1.5 s after the fade ends, so particles already in flight (lifetime up to
        // about height / laneHeight) can finish before the systems go with the object.
        if (age >= duration + FadeSeconds + 1.5f)
        {
            Destroy(gameObject);    // a little after the fade, so the last particles have died out
            return;
        }

        float progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / RiseSeconds));            // rise over RiseSeconds
        // Fade is 1 until the column's duration has passed, then falls linearly to 0 over
        // FadeSeconds; with duration 5, it is 0.5 at age 5.35.
        float fade = Mathf.Clamp01((duration + FadeSeconds - age) / FadeSeconds);

        // wobble so the wall looks alive
        float wobble = 1f + 0.06f * Mathf.Sin(age * 23f) + 0.04f * Mathf.Sin(age * 37f + 1f);
        float rise = progress * fade;
        outerTube.localScale = new Vector3(wobble, Mathf.Max(0.001f, rise), wobble);
        // 2 - wobble mirrors the outer wobble around 1, so the tubes pulse in opposite directions.
        innerTube.localScale = new Vector3(2f - wobble, Mathf.Max(0.001f, rise * 0.9f), 2f - wobble);   // wobbles against the outer one
        // slow spin, the inner one the other way and faster
        outerTube.Rotate(0f, 40f * Time.deltaTime, 0f, Space.Self);
        innerTube.Rotate(0f, -70f * Time.deltaTime, 0f, Space.Self);

        baseRing.widthMultiplier = 0.1f * rise * wobble;
        foreach (var l in lights)
            l.intensity = (l == lights[0] ? 4f : 2.5f) * rise * Random.Range(0.85f, 1.15f);

        if (age > duration)
        {
            // Runs on every frame after the duration; disabling emission again is harmless.
            foreach (var ps in new[] { flames, core, sparks })
            {
                var em = ps.emission;
                em.enabled = false;                 // stop emitting; the particles in flight die out
            }
        }

        if (burn != null && age < duration && age >= nextBurn)
        {
            var clip = burn.Sounds != null && burn.Sounds.Length > 0 ? burn.Sounds[0] : null;
            float len = clip != null ? clip.length : 2f;
            // Clips overlap by 0.8 s so the loop has no gap; the 0.5 s floor keeps a short or
            // missing clip (2 s assumed) from restarting every frame.
            nextBurn = age + Mathf.Max(0.5f, len - 0.8f);   // next clip starts a beat before this one ends
            try { burnSource = burn.Play(floor + Vector3.up * 1f, 1f, 1f, 1f, 1f); burnUntil = Time.time + len; }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Inferno sound failed: {e}"); burn = null; }
        }
        // Once the column has faded, cut a clip that is still playing.
        if (burnSource != null && age > duration + FadeSeconds)
        {
            // Only stops a clip that still has more than 0.05 s to run; burnSource is cleared
            // either way so this runs once.
            if (Time.time < burnUntil - 0.05f && burnSource.isPlaying)
                burnSource.Stop();
            burnSource = null;
        }

        // Only the host damages. nextTick advances by a fixed Tick rather than from age, so a long
        // frame fires one tick now and catches up on the following frames instead of skipping.
        if (authority && age >= nextTick && age <= duration)
        {
            nextTick += Tick;
            Burn();
        }
    }

    /// <summary>Host: every <see cref="Tick"/>, damage everything in the column, pushing enemies away from its centre.</summary>
    private void Burn()
    {
        // Settings give damage per second; each tick deals a rounded share, e.g. 30 dps at 0.5 s
        // ticks gives 15. A small dps can round to 0.
        int dps = Mathf.RoundToInt(Settings.StaffInfernoEnemyDps.Value * Tick);
        int allyDps = Mathf.RoundToInt(Settings.StaffInfernoAllyDps.Value * Tick);
        Vector3 top = floor + Vector3.up * height;

        var enemies = new HashSet<Enemy>();
        // Keyed by rigidbody, else root transform, so a prop with several colliders is hit only
        // once per tick.
        var dummies = new HashSet<Transform>();            // other props, hit once per physics body/root
        foreach (var c in Physics.OverlapCapsule(floor, top, radius, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c == null) continue;
            var enemy = LightningTargets.Of(c);
            if (enemy != null) { enemies.Add(enemy); continue; }
            // Players are skipped here so ally damage only comes from the separate, optional pass
            // below.
            if (c.GetComponentInParent<PlayerAvatar>() != null) continue;   // players are handled below
            var root = c.attachedRigidbody != null ? c.attachedRigidbody.transform : c.transform.root;
            if (dummies.Add(root))
                c.SendMessageUpwards("TargetDummyHit", new float[] { dps, 0f, 1f, 0f }, SendMessageOptions.DontRequireReceiver);
        }
        foreach (var e in enemies)
        {
            Vector3 dir = LightningTargets.Centre(e) - floor;
            dir.y = 0f;
            // Push direction is horizontal from the centre; an enemy exactly at the centre is
            // pushed up instead.
            LightningTargets.Hurt(e, dps, dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up);
        }

        // Ally damage is off when its per-tick share rounds to 0.
        if (allyDps <= 0)
            return;

        // Allies standing inside the column.
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null || p.playerHealth == null) continue;
            Vector3 rel = p.transform.position - floor;
            // Uses a slightly wider radius (+0.3) than the overlap capsule and allows the player's
            // position to be up to 1 below the floor point.
            if (new Vector2(rel.x, rel.z).magnitude > radius + 0.3f || rel.y < -1f || rel.y > height) continue;
            ProjectileHits.HurtPlayer(p, allyDps, p.transform.position + Vector3.up);
        }
    }

    private void OnDestroy()
    {
        // The meshes made in Tube don't go with the object on their own
        foreach (var m in meshes)
            if (m != null) Destroy(m);
    }
}
