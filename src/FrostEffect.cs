/*
 * Freezes one enemy at a time and draws the ice around it, keeping one component per enemy in a
 * static registry. Apply either lengthens the effect already registered for that enemy or builds a
 * new one, and Near first picks the enemy closest to a point. Setup sizes the shards, the glow and
 * two particle systems from the enemy's collider bounds. Every LateUpdate then advances the age,
 * follows the enemy's centre, grows the shards in, holds them until the duration runs out and
 * shrinks them over the melt window before destroying itself. OnDestroy takes the entry out of the
 * registry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// A frozen-enemy effect: ice shards bloom around the enemy's body, with drifting frost
/// flakes, a cold mist and a blue glow, all following the enemy until the ice melts. One
/// effect per enemy; applying it again extends the one already there.
/// </summary>
internal class FrostEffect : MonoBehaviour
{
    /// <summary>
    /// Shards scale from zero to full size over this many seconds; after the duration ends, they
    /// shrink back to zero over the melt seconds.
    /// </summary>
    private const float GrowSeconds = 0.25f;
    private const float MeltSeconds = 0.35f;

    private Enemy enemy;
    private Transform follow;
    private Vector3 point;
    private Vector3 extents;
    private Vector3 localOffset;
    /// <summary>
    /// Measured on the same clock as age, so the freeze holds while age &lt; duration and melts
    /// from duration to duration + MeltSeconds.
    /// </summary>
    private float duration;
    private float age;
    private Transform[] shards;
    private Vector3[] shardOffsets;
    private Quaternion[] shardRotations;
    private float[] shardSizes;
    private Light glow;
    private ParticleSystem flakes;
    private ParticleSystem mist;

    internal static void Near(Vector3 position, float seconds)
    {
        if (seconds <= 0f)
        {
            return;
        }
        Enemy target = NearestEnemy(position);
        if (target != null)
        {
            Apply(target, seconds);
        }
    }

    /// <summary>
    /// Searches all layers within 0.6 units and ignores triggers, then ranks hits by the distance
    /// to each collider's closest point. Several colliders of one enemy may match; the result is
    /// null when none do.
    /// </summary>
    internal static Enemy NearestEnemy(Vector3 position)
    {
        Enemy nearest = null;
        float best = float.MaxValue;
        foreach (var col in Physics.OverlapSphere(position, 0.6f, -1, QueryTriggerInteraction.Ignore))
        {
            Enemy e = LightningTargets.Of(col);
            if (e == null)
            {
                continue;
            }
            float distance = Vector3.Distance(position, col.ClosestPoint(position));
            if (distance < best)
            {
                best = distance;
                nearest = e;
            }
        }
        return nearest;
    }

    internal static bool IsOn(Enemy enemy)
    {
        return enemy != null && active.TryGetValue(enemy, out var fx) && fx != null && fx.age < fx.duration;
    }

    /// <summary>
    /// Setting duration to the current age starts the melt on the next frame rather than removing
    /// the ice at once.
    /// </summary>
    internal static void Melt(Enemy enemy)
    {
        if (enemy != null && active.TryGetValue(enemy, out var fx) && fx != null && fx.age < fx.duration)
        {
            fx.duration = fx.age;
        }
    }

    internal static void Apply(Enemy enemy, float seconds)
    {
        if (seconds <= 0f || LightningTargets.Gone(enemy))
        {
            return;
        }
        if (active.TryGetValue(enemy, out var fx) && fx != null)
        {
            // Extends but never shortens: with age 1 and duration 3, reapplying 1 second keeps 3,
            // while reapplying 4 seconds gives 5.
            fx.duration = Mathf.Max(fx.duration, fx.age + seconds);
            return;
        }
        // Reached when no entry exists or the registered effect has been destroyed; the new effect
        // replaces that entry.
        var go = new GameObject("HWP Frozen");
        fx = go.AddComponent<FrostEffect>();
        fx.Setup(enemy, seconds);
        active[enemy] = fx;
    }

    private void Setup(Enemy e, float seconds)
    {
        enemy = e;
        duration = seconds;
        // The body's own colliders bound the ice instead of guessing a size.
        follow = LightningTargets.CentreTransform(e);
        point = follow != null ? follow.position : e.transform.position;
        // Fallback half-size, used when the body has no enabled, non-trigger collider.
        extents = new Vector3(0.35f, 0.5f, 0.35f);
        var center = point;
        bool found = false;
        Bounds box = default;
        foreach (var col in LightningTargets.Body(e).GetComponentsInChildren<Collider>())
        {
            if (col == null || !col.enabled || col.isTrigger)
            {
                continue;
            }
            if (!found)
            {
                box = col.bounds;
                found = true;
            }
            else
            {
                box.Encapsulate(col.bounds);
            }
        }
        if (found)
        {
            // Each half-size is clamped, so a y extent of 3 becomes 2.5 and a tiny x extent
            // becomes 0.15.
            extents = new Vector3(Mathf.Clamp(box.extents.x, 0.15f, 2f),
                Mathf.Clamp(box.extents.y, 0.15f, 2.5f),
                Mathf.Clamp(box.extents.z, 0.15f, 2f));
            center = box.center;
        }
        // Stored in the followed transform's own frame, so LateUpdate can rotate it back with
        // follow.rotation and keep the ice on the body as the enemy turns.
        localOffset = follow != null ? Quaternion.Inverse(follow.rotation) * (center - follow.position)
            : Vector3.zero;
        float size = Mathf.Max(extents.x, extents.y, extents.z);
        // About 12 shards per unit of the largest half-size, kept between 5 and 12: size 0.5 gives
        // 6, size 1.2 gives 14, clamped to 12.
        int count = Mathf.Clamp(Mathf.RoundToInt(size * 12f), 5, 12);
        shards = new Transform[count];
        shardOffsets = new Vector3[count];
        shardRotations = new Quaternion[count];
        shardSizes = new float[count];
        Quaternion toLocal = follow != null ? Quaternion.Inverse(follow.rotation) : Quaternion.identity;
        for (int i = 0; i < count; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            // Forces y into 0.1–0.9 before normalizing, so the shards sit mostly on the upper half
            // of the body.
            dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
            dir.Normalize();
            Vector3 at = Vector3.Scale(dir, extents) * 0.85f;
            // Pointing outward from the body's surface, with a little jitter.
            Vector3 aim = Vector3.Scale(dir, new Vector3(1f / extents.x, 1f / extents.y, 1f / extents.z)).normalized;
            aim = (aim + Random.insideUnitSphere * 0.35f).normalized;
            // Kept relative to the followed position and in its local frame, matching how
            // LateUpdate rebuilds origin + rot * offset.
            shardOffsets[i] = toLocal * (center - (follow != null ? follow.position : center) + at);
            shardRotations[i] = toLocal * Quaternion.LookRotation(aim);
            // For size 1: 0.45 times a random 0.6–1.1, so between 0.27 and 0.495.
            shardSizes[i] = Mathf.Clamp(size * 0.45f, 0.2f, 0.6f) * Random.Range(0.6f, 1.1f);
            var shard = Icicle.CreateVisual("Frost Shard");
            // The shards' own lights go; the single glow below lights the ice.
            var shardLight = shard.GetComponent<Light>();
            if (shardLight != null)
            {
                Destroy(shardLight);
            }
            shard.transform.SetParent(transform, true);
            // Starts at zero scale, so nothing shows until the grow phase scales it up.
            shard.transform.localScale = Vector3.zero;
            shards[i] = shard.transform;
        }

        // A blue point light around the middle of the frozen enemy.
        glow = gameObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = Ice;
        glow.range = Mathf.Max(1f, size * 4f);
        glow.intensity = 0f;

        flakes = Particles("Frost Flakes", size, 0.01f, 0.035f, 0.6f, 1.4f, 0.05f, 0.4f,
            Mathf.Clamp(size * 50f, 10f, 50f), Pale, Ice, 1f);
        mist = Particles("Cold Mist", size, 0.15f, 0.35f, 0.8f, 1.6f, 0.05f, 0.2f,
            Mathf.Clamp(size * 12f, 4f, 14f), new Color(0.8f, 0.95f, 1f, 0.12f),
            new Color(0.6f, 0.9f, 1f, 0.06f), -0.05f);
        // Places everything once right away, so the first rendered frame is already on the enemy;
        // this also adds one deltaTime to age.
        LateUpdate();
    }

    private ParticleSystem Particles(string name, float size, float minSize, float maxSize,
        float minLife, float maxLife, float minSpeed, float maxSpeed, float rate,
        Color a, Color b, float gravity)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<ParticleSystem>();
        // Stopped and cleared so it is configured before any emission; Play at the end starts it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
        main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        // Scaled by a tenth, so the flakes get 0.1 gravity and the mist −0.005, drifting gently
        // upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity * 0.1f);
        // World space leaves emitted particles where they were emitted, so they trail behind a
        // moving enemy and fade on their own.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;
        var emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere; // an ellipsoid stretched by scale
        shape.radius = 1f;
        shape.scale = extents;
        var fade = ps.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;
        var renderer = go.GetComponent<ParticleSystemRenderer>();
        // Without that shared material, the renderer keeps its default one.
        if (FireballFx.Glow != null)
        {
            renderer.sharedMaterial = FireballFx.Glow;
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
        return ps;
    }

    private void LateUpdate()
    {
        age += Time.deltaTime;
        // Enemy gone: melt on the spot instead of following it.
        if (age < duration && LightningTargets.Gone(enemy))
        {
            duration = age;
            if (follow != null)
            {
                point = follow.position;
                follow = null;
            }
        }
        // The melt window has run out, so the effect destroys itself.
        if (age >= duration + MeltSeconds)
        {
            Destroy(gameObject);
            return;
        }

        Vector3 origin = follow != null ? follow.position : point;
        Quaternion rot = follow != null ? follow.rotation : Quaternion.identity;
        transform.position = origin + rot * localOffset;

        // With age 0.125, grow is SmoothStep of 0.5, which is 0.5. With duration 2 and age 2.175,
        // wane is (2.35 − 2.175) / 0.35 = 0.5. Before duration, wane is clamped to 1.
        float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / GrowSeconds));
        float wane = Mathf.Clamp01((duration + MeltSeconds - age) / MeltSeconds);
        float alive = grow * wane;
        for (int i = 0; i < shards.Length; i++)
        {
            if (shards[i] == null)
            {
                continue;
            }
            shards[i].SetPositionAndRotation(origin + rot * shardOffsets[i], rot * shardRotations[i]);
            float s = shardSizes[i] * alive;
            shards[i].localScale = new Vector3(s, s, s); // collapses into the body
        }

        // Pulses between 1.2 and 1.6 and is scaled by alive, so the light fades with the ice.
        glow.intensity = (1.4f + 0.2f * Mathf.Sin(age * 5f)) * alive;
        // Emitting only until the ice melts, so a freeze renewed while melting starts it again; what
        // is in the air fades out.
        var flakeEmission = flakes.emission;
        flakeEmission.enabled = age <= duration;
        var mistEmission = mist.emission;
        mistEmission.enabled = age <= duration;
    }

    private void OnDestroy()
    {
        // Usual case: this is the registered effect for its enemy, so only its own entry goes.
        if (enemy != null && active.TryGetValue(enemy, out var current) && current == this)
        {
            active.Remove(enemy);
            return;
        }
        // Not the registered effect: sweep stale entries and any that point at this one.
        var dead = new List<Enemy>();
        // Destroyed enemies or effects compare equal to null under Unity's equality. Keys are
        // gathered first, because removing entries while enumerating the dictionary would throw.
        foreach (var pair in active)
        {
            if (pair.Key == null || pair.Value == null || pair.Value == this)
            {
                dead.Add(pair.Key);
            }
        }
        foreach (var d in dead)
        {
            active.Remove(d);
        }
    }

    private static readonly Color Pale = new(0.75f, 0.95f, 1f, 1f);
    private static readonly Color Ice = new(0.4f, 0.85f, 1f, 1f);

    /// <summary>
    /// Holds one effect per enemy; Apply writes to it, IsOn and Melt read it, and OnDestroy removes
    /// from it.
    /// </summary>
    private static readonly Dictionary<Enemy, FrostEffect> active = new();
}
