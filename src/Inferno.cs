using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TaldaRo;

/// <summary>
/// The inferno: a column of fire rising from a floor or wall point. It burns for
/// a few seconds, hurting enemies, players and valuables inside, dies down, and
/// leaves a lingering afterburn low in it.
/// </summary>
internal class Inferno : MonoBehaviour
{
    const float Tick = 0.5f;
    const float RiseSeconds = 0.35f;                // rise, oscillate, then flicker off
    const float FadeSeconds = 0.7f;
    const int Segments = 40;

    bool authority;                                 // this client does the hitting
    float age;
    float duration;
    float radius;
    float height;
    float nextTick = 0.25f;
    float nextBurn;
    float nextThaw;                                 // same pass clears chilled enemies inside
    Vector3 axis = Vector3.up;                      // along which this one burns
    Vector3 floor;
    Sound burn;
    AudioSource burnSource;
    float burnUntil;
    Transform outerTube;
    Transform innerTube;
    ParticleSystem flames;
    ParticleSystem core;
    ParticleSystem sparks;
    LineRenderer baseRing;
    Light[] lights;
    bool afterburnDone;
    readonly List<Mesh> meshes = [];
    readonly Dictionary<PhysGrabObjectImpactDetector, float> nextBreak = [];

    internal static void Spawn(Vector3 floor, Vector3 normal, bool authority, Sound cast, Sound burning)
    {
        GameObject gameObject = new GameObject("HWP Inferno");
        Inferno inferno = gameObject.AddComponent<Inferno>();
        // A normal shorter than 0.5, including a zero vector, falls back to straight up so the
        // column always has a usable axis.
        inferno.axis = normal.sqrMagnitude > 0.25f ? normal.normalized : Vector3.up;
        inferno.Setup(floor, authority, cast, burning);
    }

    void Setup(Vector3 floorPoint, bool authority, Sound cast, Sound burning)
    {
        this.authority = authority;
        burn = burning;

        if (cast != null)
        {
            try { cast.Play(floorPoint + axis * 0.5f, 1f, 1f, 1f, 1f); }
            catch (Exception e) { Plugin.Log.LogWarning($"Inferno cast sound failed: {e}"); }
        }

        floor = floorPoint;
        duration = Settings.StaffInfernoSeconds.Value;
        radius = Settings.StaffInfernoRadius.Value;
        // Local Y becomes the column axis. Every child below is built along local Y and inherits
        // this rotation.
        transform.SetPositionAndRotation(floor, Quaternion.FromToRotation(Vector3.up, axis));

        height = Settings.StaffInfernoMaxHeight.Value;
        int hitMask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        // The ray starts 0.1 off the surface so it cannot hit the surface the column stands on. A
        // hit caps the column at the ceiling or opposite wall.
        if (Physics.Raycast(floor + axis * 0.1f, axis, out RaycastHit hit, height, hitMask,
                QueryTriggerInteraction.Ignore))
        {
            // A hit at 2.3 gives a height of 2.4, so the column pokes slightly into the obstacle.
            // A hit at 0.2 is raised to 0.6, the shortest column allowed.
            height = Mathf.Max(0.6f, hit.distance + 0.1f);
        }

        // Two tubes up the column, an orange outer one and a brighter inner core,
        // each fading out toward the top; LateUpdate wobbles and counter-rotates them.
        outerTube = Tube("Outer Fire", radius, new Color(1.0f, 0.38f, 0.05f),
            new[] { 0.55f, 0.4f, 0.18f, 0f });
        // The core tube is 0.55 of the outer radius. Its alpha is brighter at the base.
        innerTube = Tube("Core Fire", radius * 0.55f, new Color(1.0f, 0.8f, 0.3f),
            new[] { 0.6f, 0.38f, 0.12f, 0f });

        // Flame particles rising through the column, a wider outer layer and a
        // brighter core, plus rising embers.
        float riseSpeed = Mathf.Max(2.5f, height / 1.1f);
        // Radius 0.8 is the reference size. At radius 1.6, size is 2^1.5, about 2.83, and scale is
        // 1.5. A column of height 4.4 rises at 4 units/s, and short columns never rise slower than
        // 2.5.
        float size = Mathf.Clamp(Mathf.Pow(radius / 0.8f, 1.5f), 0.5f, 5f);
        float scale = Mathf.Clamp(0.5f + 0.5f * radius / 0.8f, 0.6f, 2.5f);
        // Emission grows with height and size. Height 4 at size 1 gives (120 + 120) = 240 flame
        // particles per second.
        flames = Flames("Flames", 0.95f * radius, riseSpeed, RiseSeconds * scale, 0.75f * scale,
            (120f + 30f * height) * size, new Color(1.0f, 0.85f, 0.45f), new Color(1.0f, 0.45f, 0.08f),
            new Color(0.75f, 0.12f, 0.03f));
        core = Flames("Core Flames", 0.45f * radius, riseSpeed * 1.15f, 0.25f * scale, 0.5f * scale,
            (60f + 15f * height) * size, new Color(1.0f, 0.97f, 0.8f), new Color(1.0f, 0.75f, 0.25f),
            new Color(1.0f, 0.35f, 0.05f));
        sparks = Embers(transform, radius, riseSpeed * 0.8f, riseSpeed * 1.3f, 0.015f, 0.04f);
        // Continuous rising sparks for the whole duration, scaled with the column.
        var sparkEmission = sparks.emission;
        sparkEmission.rateOverTime = (40f + 4f * height) * size;

        // Base ring: unit circle scaled by the radius, on the magical glow material.
        GameObject ringObject = new GameObject("Floor Ring");
        ringObject.transform.SetParent(transform, false);
        baseRing = ringObject.AddComponent<LineRenderer>();
        baseRing.useWorldSpace = false;
        baseRing.loop = true;
        baseRing.positionCount = Segments;
        baseRing.alignment = LineAlignment.TransformZ;
        // This turns the ring's local XY plane across the column axis, so the circle lies flat on
        // the surface. TransformZ alignment makes the ribbon's width lie in that plane.
        ringObject.transform.localRotation = Quaternion.LookRotation(Vector3.up);
        // The ring is lifted 0.03 so it sits just off the surface it is drawn on.
        ringObject.transform.localPosition = Vector3.up * 0.03f;
        for (int i = 0; i < Segments; i++)
        {
            float angle = i * Mathf.PI * 2f / Segments;
            baseRing.SetPosition(i, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f));
        }
        baseRing.widthMultiplier = 0.1f;
        if (FireballFx.Glow != null) baseRing.sharedMaterial = FireballFx.Glow;
        baseRing.startColor = baseRing.endColor = new Color(1f, 0.55f, 0.1f, 0.9f);
        baseRing.shadowCastingMode = ShadowCastingMode.Off;
        ringObject.transform.localScale = Vector3.one * radius;

        // A few unshadowed lights up the column: warmth and a little spread on
        // the surrounding geometry (no shadow casters, staying under the light
        // budget). Intensity follows the pulse.
        int lightCount = height > 4f ? 3 : 2;
        lights = new Light[lightCount];
        for (int i = 0; i < lightCount; i++)
        {
            GameObject lightObject = new GameObject("Fire Light " + i);
            lightObject.transform.SetParent(transform, false);
            // Lights sit at 0.4, 2.2 and 4.0 along the axis, never above height - 0.2. Columns
            // taller than 4 get the third light. In a 0.6 column both lights end up at 0.4.
            lightObject.transform.localPosition = Vector3.up * Mathf.Min(height - 0.2f, 0.4f + i * 1.8f);
            lights[i] = lightObject.AddComponent<Light>();
            lights[i].type = LightType.Point;
            lights[i].color = new Color(1f, 0.45f, 0.12f);
            lights[i].range = Mathf.Max(6f, radius * 4f);
            lights[i].intensity = 0f;
        }

        // One step runs now so the tubes, ring and lights get their starting scale and intensity
        // before the first render. This also adds one deltaTime to age.
        LateUpdate();
    }

    /// <summary>A tube of the given radius along the local Y axis, in one color
    /// whose alpha runs through the given values from the base up to the top,
    /// on the additive glow material.</summary>
    Transform Tube(string name, float r, Color color, float[] alphas)
    {
        // Ring heights as fractions of the column height.
        float[] heights = { 0f, 0.15f, 0.5f, 1f };
        // The alphas array is indexed per ring, so it needs at least as many entries as there are
        // heights, which is 4.
        int rings = heights.Length;
        // The seam vertex is duplicated (angle 2π lands on angle 0) so that i + 1 never needs to
        // wrap back to 0.
        int perRing = Segments + 1;
        Vector3[] vertices = new Vector3[rings * perRing];
        Color[] colors = new Color[vertices.Length];
        for (int j = 0; j < rings; j++)
        {
            for (int i = 0; i < perRing; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                vertices[j * perRing + i] =
                    new Vector3(Mathf.Cos(angle) * r, heights[j] * height, Mathf.Sin(angle) * r);
                colors[j * perRing + i] = new Color(color.r, color.g, color.b, alphas[j]);
            }
        }
        // 3 bands × 40 segments × 2 triangles × 3 indices = 720 entries.
        int[] triangles = new int[(rings - 1) * Segments * 6];
        int t = 0;
        for (int j = 0; j < rings - 1; j++)
        {
            for (int i = 0; i < Segments; i++)
            {
                int a = j * perRing + i;
                int b = a + 1;
                int c = a + perRing;
                int d = c + 1;
                triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
            }
        }

        Mesh mesh = new Mesh { name = "HWP " + name, vertices = vertices, colors = colors, triangles = triangles };
        mesh.RecalculateBounds();
        // These meshes are created at runtime and are not released with the GameObject. OnDestroy
        // frees them from this list.
        meshes.Add(mesh);

        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        if (FireballFx.Glow != null) renderer.sharedMaterial = FireballFx.Glow;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // A Y scale of 0 starts the tube flat until LateUpdate raises it.
        go.transform.localScale = new Vector3(1f, 0f, 1f);
        return go.transform;
    }

    /// <summary>
    /// A disc of soft particles launched straight up the column. Each particle
    /// fades in, swells, shifts from the hot to the cool color and fades out;
    /// its life is locked to the rise speed so the flames top out near the
    /// column's height.
    /// </summary>
    ParticleSystem Flames(string name, float discRadius, float speed, float minSize, float maxSize,
        float rate, Color hot, Color mid, Color cool)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        // Rotate the emitter so the cone axis becomes our local Y, the column's
        // direction.
        go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // A freshly added system is stopped and cleared so nothing is emitted with default
        // settings. Play at the end starts it once it is configured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        // 0.75-1.0 x tip height at riseSpeed, so each particle's own life says
        // how far it climbs.
        float life = height / speed;
        // Height 4.4 at speed 4 gives a life of 1.1 s, so particles live 0.825 to 1.1 s.
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.75f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.85f, speed * 1.1f);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 4000;

        var emission = ps.emission;
        emission.rateOverTime = rate;

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 2f;
        shape.radius = discRadius;

        var colorOverLifetime = ps.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        // Fades in quickly, holds, then fades out toward the end of life.
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(hot, 0f), new GradientColorKey(mid, RiseSeconds),
                new GradientColorKey(cool, 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.08f),
                new GradientAlphaKey(0.5f, 0.6f), new GradientAlphaKey(0f, 1f)
            });
        colorOverLifetime.color = gradient;

        // Swell-and-settle over the life: wisp, flame at full girth, smoke.
        var sizeOverLifetime = ps.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        AnimationCurve swell = new AnimationCurve(
            new Keyframe(0f, 0.7f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.35f));
        // A multiplier of 1 applies the swell curve as is: 70% size at birth, full size at 20% of
        // life, 35% at death.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, swell);

        // A little scrolling noise so adjacent particles don't trace identical
        // paths.
        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.35f;
        noise.frequency = 1.2f;
        noise.scrollSpeed = 1.5f;

        ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
        Material sharedMaterial = SoftGlow.SharedMaterial;
        // When the soft material is unavailable, the glow material is used instead.
        psr.sharedMaterial = sharedMaterial != null ? sharedMaterial : FireballFx.Glow;
        psr.shadowCastingMode = ShadowCastingMode.Off;
        psr.receiveShadows = false;

        ps.Play();
        return ps;
    }

    /// <summary>
    /// Drifting embers: small noise-wobbled specks rising out of a disc under
    /// the given parent, fading from white to red over their life. Emission
    /// starts at zero; callers set the rate.
    /// </summary>
    internal static ParticleSystem Embers(Transform parent, float discRadius, float minSpeed, float maxSpeed,
        float minSize, float maxSize)
    {
        GameObject go = new GameObject("Embers");
        go.transform.SetParent(parent, false);
        go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        // The minimums keep both speeds positive even when the caller passes zero or less.
        main.startSpeed = new ParticleSystem.MinMaxCurve(Mathf.Max(0.05f, minSpeed),
            Mathf.Max(0.1f, maxSpeed));
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.4f),
            new Color(1.0f, 0.35f, 0.05f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 600;

        var emission = ps.emission;
        // This stays at zero until the caller sets a rate, so an ember system emits nothing on its
        // own.
        emission.rateOverTime = 0f;

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 15f;
        shape.radius = Mathf.Max(0.01f, discRadius);

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.6f;
        noise.frequency = 2f;

        var colorOverLifetime = ps.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(1f, 0.3f, 0.05f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f),
                new GradientAlphaKey(0f, 1f)
            });
        colorOverLifetime.color = gradient;

        ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
        if (FireballFx.Glow != null) psr.sharedMaterial = FireballFx.Glow;
        psr.shadowCastingMode = ShadowCastingMode.Off;

        ps.Play();
        return ps;
    }

    void LateUpdate()
    {
        age += Time.deltaTime;

        // The extra 1.5 s lets particles emitted at the end finish their lives. Flame life never
        // exceeds 1.1 s, and embers live at most 1.4 s. With a 5 s duration the object goes at 7.2
        // s.
        if (age >= duration + FadeSeconds + 1.5f)
        {
            Destroy(gameObject);
            return;
        }

        // grow eases from 0 to 1 over the first 0.35 s. fade stays at 1 until the duration ends,
        // then falls linearly to 0 over 0.7 s. With a 5 s duration, fade is 0.5 at 5.35 s.
        float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / RiseSeconds));
        float fade = Mathf.Clamp01((duration + FadeSeconds - age) / FadeSeconds);
        float visible = grow * fade;

        // Tubes: rise to full column, wobble, fade in place, counter-rotating
        // around the column axis.
        float wobble = 1f + 0.06f * Mathf.Sin(age * 23f) + 0.04f * Mathf.Sin(age * 37f + 1f);
        // The Y scale never quite reaches zero, so the tube's transform stays non-degenerate.
        outerTube.localScale = new Vector3(wobble, Mathf.Max(0.001f, visible), wobble);
        // wobble stays within 0.9 to 1.1. 2 - wobble makes the core swell while the outer tube
        // shrinks.
        innerTube.localScale = new Vector3(2f - wobble, Mathf.Max(0.001f, visible * 0.9f), 2f - wobble);
        outerTube.Rotate(0f, 40f * Time.deltaTime, 0f, Space.Self);
        innerTube.Rotate(0f, -70f * Time.deltaTime, 0f, Space.Self);

        baseRing.widthMultiplier = 0.1f * visible * wobble;

        for (int i = 0; i < lights.Length; i++)
        {
            // Each frame picks a fresh ±15% flicker, and the lowest light burns brightest.
            lights[i].intensity = (i == 0 ? 4f : 2.5f) * visible * UnityEngine.Random.Range(0.85f, 1.15f);
        }

        if (age > duration)
        {
            // Flames die down for good; the afterburn takes over.
            foreach (ParticleSystem ps in new[] { flames, core, sparks })
            {
                var emission = ps.emission;
                emission.enabled = false;
            }
            // Emission is switched off on every frame past the duration, but this flag makes the
            // afterburn spawn only once.
            if (!afterburnDone)
            {
                afterburnDone = true;
                Afterburn();
            }
        }

        if (burn != null && age < duration && age >= nextBurn)
        {
            AudioClip clip = burn.Sounds != null && burn.Sounds.Length > 0 ? burn.Sounds[0] : null;
            float clipLength = clip != null ? clip.length : 2f;
            // Each new roar starts 0.8 s before the previous clip ends, so the clips overlap. A 3
            // s clip repeats every 2.2 s. Without a clip, 2 s is assumed, and the repeat is never
            // shorter than 0.5 s.
            nextBurn = age + Mathf.Max(0.5f, clipLength - 0.8f);
            try
            {
                burnSource = burn.Play(floor + axis * 1f, 1f, 1f, 1f, 1f);
                burnUntil = Time.time + clipLength;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Inferno sound failed: {e}");
                burn = null;   // only this cast's roar is out, the fire stays hot
            }
        }

        // The roar ends when the fire does: flames out means sound out.
        if (age > duration + FadeSeconds && burnSource != null)
        {
            // Only the latest roar is tracked; earlier overlapping clips play out on their own. A
            // clip with less than 0.05 s left is left to finish.
            if (Time.time < burnUntil - 0.05f && burnSource.isPlaying) burnSource.Stop();
            burnSource = null;
        }

        // Only the authority client deals damage. Ticks fall at 0.25, 0.75, 1.25 s and so on, so a
        // 5 s column hits 10 times. Adding Tick to nextTick, not to age, keeps that schedule, and
        // a long frame is caught up one tick per frame.
        if (authority && age >= nextTick && age <= duration)
        {
            nextTick += Tick;
            Burn();
        }

        // Thawing has no authority check, so it runs on every client, every 0.25 s.
        if (age >= nextThaw && age <= duration)
        {
            nextThaw = age + 0.25f;
            ThawInside();
        }
    }

    /// <summary>Ignites chilled enemies; anywhere in the column counts.</summary>
    void ThawInside()
    {
        HashSet<Enemy> seen = [];
        foreach (Collider col in Physics.OverlapCapsule(floor, floor + axis * height, radius,
                     ~0, QueryTriggerInteraction.Ignore))
        {
            Enemy enemy = col != null ? LightningTargets.Of(col) : null;
            // One enemy can own several colliders, and the set ignites it once per pass.
            if (enemy == null || !seen.Add(enemy)) continue;
            if (Elements.IsChilled(enemy)) Burning.Ignite(enemy);
        }
    }

    void Burn()
    {
        // Each tick deals half the per-second value, rounded. 30 dps gives 15 per tick, and a rate
        // under 1 rounds to 0.
        int enemyDamage = Mathf.RoundToInt(Settings.StaffInfernoEnemyDps.Value * Tick);
        int playerDamage = Mathf.RoundToInt(Settings.StaffInfernoPlayerDps.Value * Tick);
        Vector3 top = floor + axis * height;

        // Everything inside the column, deduped.
        HashSet<Enemy> enemies = [];
        HashSet<Transform> dummiesHit = [];   // the non-combat dummy path, below
        HashSet<PhysGrabObjectImpactDetector> inside = [];
        foreach (Collider col in Physics.OverlapCapsule(floor, top, radius, ~0, QueryTriggerInteraction.Ignore))
        {
            if (col == null) continue;
            Enemy enemy = LightningTargets.Of(col);
            if (enemy != null) { enemies.Add(enemy); continue; }
            // Players are skipped here and hurt only by the position test below.
            if (col.GetComponentInParent<PlayerAvatar>() != null) continue;
            ValuableObject valuable = col.GetComponentInParent<ValuableObject>();
            if (valuable != null)
            {
                PhysGrabObjectImpactDetector detector = valuable
                    .GetComponentInChildren<PhysGrabObjectImpactDetector>();
                if (detector != null) inside.Add(detector);
                continue;
            }
            // Non-combat dummies: the enemy damage, once per object.
            Transform root = col.attachedRigidbody != null
                ? col.attachedRigidbody.transform
                : col.transform.root;
            // The rigidbody, or failing that the hierarchy root, is the key, so a dummy with many
            // colliders is hit once per tick.
            if (dummiesHit.Add(root))
            {
                col.SendMessageUpwards("TargetDummyHit", new[] { enemyDamage, 0f, 1f, 0f },
                    SendMessageOptions.DontRequireReceiver);
            }
        }
        BurnValuables(inside);

        foreach (Enemy enemy in enemies)
        {
            Vector3 radial = LightningTargets.Centre(enemy) - floor;
            // The axis component is removed so the push points straight out from the column. An
            // enemy exactly on the axis is pushed along world up.
            radial -= axis * Vector3.Dot(radial, axis);
            LightningTargets.Hurt(enemy, enemyDamage,
                radial.sqrMagnitude > 0.0001f ? radial.normalized : Vector3.up);
        }

        // This return comes after enemies and valuables are done, so a zero ally rate spares only
        // players.
        if (playerDamage <= 0) return;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player == null || player.playerHealth == null) continue;
            // Anywhere along the player's height counts, knees to head.
            bool inFire = false;
            // The three sample points are measured along world up from the player's position,
            // whatever the column's axis.
            foreach (float along in new[] { 0.2f, 0.9f, 1.6f })
            {
                Vector3 rel = player.transform.position + Vector3.up * along - floor;
                float t = Vector3.Dot(rel, axis);
                if (t < -1f || t > height) continue;
                // Points from 1 below the base up to the top count. The reach is radius + 0.3, so
                // a 1.5 column reaches 1.8 from its axis.
                if ((rel - axis * t).magnitude <= radius + 0.3f) { inFire = true; break; }
            }
            if (!inFire) continue;
            ProjectileHits.HurtPlayer(player, playerDamage, player.transform.position + Vector3.up);
        }
    }

    /// <summary>
    /// Breaks the valuables inside the column at the configured strength, each
    /// at most once per configured interval.
    /// </summary>
    void BurnValuables(HashSet<PhysGrabObjectImpactDetector> inside)
    {
        int strength = Settings.StaffInfernoValuableBreak.Value;
        // Zero or less turns valuable damage off.
        if (strength <= 0) return;
        foreach (PhysGrabObjectImpactDetector detector in inside)
        {
            if (detector == null) continue;
            if (nextBreak.TryGetValue(detector, out float next) && age < next) continue;
            // The first contact breaks at once. After that, each valuable waits its own interval,
            // never shorter than 0.25 s.
            nextBreak[detector] = age + Mathf.Max(0.25f, Settings.StaffInfernoValuableBreakSeconds.Value);
            Vector3 position = detector.transform.position;
            try
            {
                if (strength >= 3) detector.BreakHeavy(position, true, 0f);
                else if (strength == 2) detector.BreakMedium(position, true);
                else detector.BreakLight(position, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Inferno: burning '{detector.name}' failed: {e}");
            }
        }
    }

    /// <summary>
    /// The afterburn: live fire low in the column, so it keeps burning after the
    /// flames die. On a floor strike that's one patch; on a wall (or anywhere
    /// off the floor, including a ceiling) it's a stack of patches along the
    /// column.
    /// </summary>
    void Afterburn()
    {
        float seconds = Settings.StaffInfernoAfterburnSeconds.Value;
        if (seconds <= 0f) return;
        try
        {
            // An axis with y ≥ 0.7, within about 45° of up, counts as a floor. Walls and ceilings
            // fall through to the stack.
            if (axis.y >= 0.7f)
            {
                FireArea.Spawn(floor + axis * 0.3f, burn, radius, seconds);
                return;
            }
            float spread = Mathf.Clamp(radius * 0.6f, 0.6f, 2f);
            float gap = spread * 1.4f;
            // Radius 1.5 gives a spread of 0.9 and a gap of 1.26. A 4 high column then gets
            // ceil(3.17) = 4 patches at 0.72, 1.98, 3.24 and 3.8, the last one capped at height -
            // 0.2.
            int perSide = Mathf.Clamp(Mathf.CeilToInt(height / gap), 1, 10);
            for (int i = 0; i < perSide; i++)
            {
                float up = Mathf.Min(height - 0.2f, spread * 0.8f + i * gap);
                // Only the first patch carries the burning sound.
                FireArea.Spawn(floor + axis * Mathf.Max(0.3f, up), i == 0 ? burn : null,
                    spread, seconds);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Inferno afterburn failed: {e}");
        }
    }

    void OnDestroy()
    {
        foreach (Mesh m in meshes) if (m != null) Destroy(m);
    }
}
