using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo;

// The ice that forms on an enemy the frost hits: a handful of shards grow out
// of the target's body and melt back away, with falling flakes, a thin mist
// and a cold glow. A target that moves keeps the shards where they formed:
// they hang on the body by their local offsets, orientation and all.
internal class FrostEffect : MonoBehaviour
{
    private const float GrowSeconds = 0.25f;
    private const float MeltSeconds = 0.35f;

    private Enemy enemy;
    private Transform follow;
    private Vector3 point;
    private Vector3 extents;
    private Vector3 localOffset;
    private float duration;
    private float age;
    private Transform[] shards;
    private Vector3[] shardOffsets;
    private Quaternion[] shardRotations;
    private float[] shardSizes;
    private Light glow;
    private ParticleSystem flakes;
    private ParticleSystem mist;

    private static readonly Color Pale = new Color(0.75f, 0.95f, 1f, 1f);
    private static readonly Color Ice = new Color(0.4f, 0.85f, 1f, 1f);
    /// <summary>
    /// One effect per enemy, so a second hit extends the existing freeze instead of stacking a
    /// second one.
    /// </summary>
    private static readonly Dictionary<Enemy, FrostEffect> active = new Dictionary<Enemy, FrostEffect>();

    // Freezes whatever enemy stands at (or within a hand's reach of) a point; a
    // no-op where there is none, and topping up rather than stacking one
    // already frozen.
    internal static void Near(Vector3 position, float seconds)
    {
        if (seconds <= 0f) return;
        Enemy enemy = NearestEnemy(position);
        if (enemy != null) Apply(enemy, seconds);
    }

    // The nearest enemy with a solid collider within a hand's span of the
    // point, or null.
    internal static Enemy NearestEnemy(Vector3 position)
    {
        Enemy best = null;
        float bestDist = float.MaxValue;
        // Triggers are ignored so only solid colliders count; distance is measured to the nearest
        // surface, not to the pivot.
        foreach (Collider col in Physics.OverlapSphere(position, 0.6f,
            Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            Enemy e = LightningTargets.Of(col);
            if (e == null) continue;
            float d = Vector3.Distance(position, col.ClosestPoint(position));
            if (d < bestDist)
            {
                bestDist = d;
                best = e;
            }
        }
        return best;
    }

    // Freezes an enemy for the given seconds: a fresh effect, or the one
    // already on extended so it lasts at least that much longer. A no-op on
    // the dead and already gone.
    internal static void Apply(Enemy enemy, float seconds)
    {
        if (seconds <= 0f || LightningTargets.Gone(enemy)) return;
        // A destroyed effect still in the map reads as null and falls through to make a fresh one.
        if (active.TryGetValue(enemy, out var fx) && fx != null)
        {
            // Duration counts from the effect's birth, so adding to age keeps it frozen at least
            // this many more seconds; a shorter top-up never cuts the freeze short.
            fx.duration = Mathf.Max(fx.duration, fx.age + seconds);
            return;
        }

        fx = new GameObject("HWP Frozen").AddComponent<FrostEffect>();
        fx.Setup(enemy, seconds);
        active[enemy] = fx;
    }

    private void Setup(Enemy e, float seconds)
    {
        enemy = e;
        duration = seconds;
        follow = LightningTargets.CentreTransform(e);
        point = follow != null ? follow.position : e.transform.position;
        // Fallback shell when the body has no usable colliders: 0.35 wide and deep, 0.5 tall.
        extents = new Vector3(MeltSeconds, 0.5f, MeltSeconds);

        // The target's shape: the bounds of the body's enabled, solid colliders.
        Vector3 target = point;
        bool measured = false;
        Bounds box = default;
        foreach (Collider col in LightningTargets.Body(e).GetComponentsInChildren<Collider>())
        {
            if (col == null || !col.enabled || col.isTrigger) continue;
            if (!measured) { box = col.bounds; measured = true; }
            else box.Encapsulate(col.bounds);
        }
        if (measured)
        {
            // Clamped so a tiny or huge collider set still gives a visible, bounded shell.
            extents = new Vector3(
                Mathf.Clamp(box.extents.x, 0.15f, 2f),
                Mathf.Clamp(box.extents.y, 0.15f, 2.5f),
                Mathf.Clamp(box.extents.z, 0.15f, 2f));
            target = box.center;
        }

        // Where the shell's centre is, read in the followed body's local frame,
        // so the effect stays with the target as it walks, turns or hops; with
        // no body to follow there is no offset.
        localOffset = follow != null
            ? Quaternion.Inverse(follow.rotation) * (target - follow.position)
            : Vector3.zero;
        float size = Mathf.Max(extents.x, extents.y, extents.z);

        // A handful of ice shards, each aimed radially out through the body's
        // shape and kept in the body's local frame while a body follows. The
        // count follows the body's size, so a bigger body gets more of them.
        int shardCount = Mathf.Clamp(Mathf.RoundToInt(size * 12f), 5, 12);
        shards = new Transform[shardCount];
        shardOffsets = new Vector3[shardCount];
        shardRotations = new Quaternion[shardCount];
        shardSizes = new float[shardCount];
        Quaternion toLocal = follow != null ? Quaternion.Inverse(follow.rotation) : Quaternion.identity;
        for (int i = 0; i < shardCount; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            // Folded to the upper half with a 0.1 lift, so shards never point down into the floor.
            dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
            dir.Normalize();

            Vector3 onShell = Vector3.Scale(dir, extents) * 0.85f;
            // Dividing by the extents gives the ellipsoid's surface normal, so shards stand out of
            // a long body rather than along it.
            Vector3 normal = Vector3.Scale(dir, new Vector3(1f / extents.x, 1f / extents.y, 1f / extents.z)).normalized;
            // A little jitter, so the shards don't all point straight out.
            normal = (normal + Random.insideUnitSphere * MeltSeconds).normalized;
            // Stored in the body's local frame, so shards keep their place as the body turns.
            shardOffsets[i] = toLocal * ((target - (follow != null ? follow.position : target)) + onShell);
            shardRotations[i] = toLocal * Quaternion.LookRotation(normal);
            shardSizes[i] = Mathf.Clamp(size * 0.45f, 0.2f, 0.6f) * Random.Range(0.6f, 1.1f);

            // The icicle's visual serves as the shard, without its light,
            // grown from nothing in LateUpdate.
            var shardGo = Icicle.CreateVisual("Frost Shard");
            var shardLight = shardGo.GetComponent<Light>();
            if (shardLight != null) Destroy(shardLight);
            // World position is kept while parenting, then the scale is zeroed so the shard grows
            // from nothing.
            shardGo.transform.SetParent(transform, true);
            shardGo.transform.localScale = Vector3.zero;
            shards[i] = shardGo.transform;
        }

        glow = gameObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = Ice;
        glow.range = Mathf.Max(1f, size * 4f);
        glow.intensity = 0f;

        // Cold flakes float down through the body; a thinner cloud of mist hugs
        // it while it stands frozen.
        flakes = Particles("Frost Flakes", size, minSize: 0.01f, maxSize: 0.035f,
            minLife: 0.6f, maxLife: 1.4f, minSpeed: 0.05f, maxSpeed: 0.4f,
            rate: Mathf.Clamp(size * 50f, 10f, 50f), a: Pale, b: Ice, gravity: 1f);
        mist = Particles("Cold Mist", size, minSize: 0.15f, maxSize: MeltSeconds,
            minLife: 0.8f, maxLife: 1.6f, minSpeed: 0.05f, maxSpeed: 0.2f,
            rate: Mathf.Clamp(size * 12f, 4f, 14f), a: new Color(0.8f, 0.95f, 1f, 0.12f),
            b: new Color(0.6f, 0.9f, 1f, 0.06f), gravity: -0.05f);

        // Run once now so shards and glow are placed before the first frame renders.
        LateUpdate();
    }

    private ParticleSystem Particles(string name, float size, float minSize, float maxSize,
        float minLife, float maxLife, float minSpeed, float maxSpeed, float rate,
        Color a, Color b, float gravity)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(transform, false);

        var ps = holder.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
        main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
        main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        // Gravity is scaled to a tenth, so 1 sinks the flakes slowly and -0.05 lifts the mist
        // barely.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity * 0.1f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;

        var emission = ps.emission;
        emission.rateOverTime = rate;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 1f;
        // A unit sphere stretched by the extents, so particles spawn across the body's own shape.
        shape.scale = extents;

        // Alpha breathes with life: nothing at birth, full by a fifth in, gone
        // by the end, so the cloud thins instead of piling at a point.
        var over = ps.colorOverLifetime;
        over.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.2f),
                new GradientAlphaKey(0f, 1f),
            });
        over.color = fade;

        var renderer = holder.GetComponent<ParticleSystemRenderer>();
        if (FireballFx.Glow != null) renderer.sharedMaterial = FireballFx.Glow;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
        return ps;
    }

    private void LateUpdate()
    {
        age += Time.deltaTime;

        // A target that went away early: the shards lose their anchor and
        // melt where they are.
        if (age < duration && LightningTargets.Gone(enemy))
        {
            // Ending now starts the melt; the anchor is dropped so the shards stay put instead of
            // following a destroyed transform.
            duration = age;
            if (follow != null)
            {
                point = follow.position;
                follow = null;
            }
        }

        if (age >= duration + MeltSeconds)
        {
            // Fully melted.
            Destroy(gameObject);
            return;
        }

        // Where it forms, and where it melts down to.
        Vector3 origin = follow != null ? follow.position : point;
        Quaternion rot = follow != null ? follow.rotation : Quaternion.identity;
        transform.position = origin + rot * localOffset;
        float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / GrowSeconds));
        // Fade is 1 until the freeze ends, then drops to 0 over MeltSeconds; scale is growth times
        // fade.
        float fade = Mathf.Clamp01((duration + MeltSeconds - age) / MeltSeconds);
        float scale = t * fade;

        for (int i = 0; i < shards.Length; i++)
        {
            if (shards[i] == null) continue;
            shards[i].SetPositionAndRotation(origin + rot * shardOffsets[i], rot * shardRotations[i]);
            // The shard's own size, grown and melted together with the glow.
            float s = shardSizes[i] * scale;
            shards[i].localScale = new Vector3(s, s, s);
        }
        glow.intensity = (1.4f + 0.2f * Mathf.Sin(age * 5f)) * scale;

        // Once the time is up the flakes and mist stop; those already out live
        // on, so the cloud trails off.
        if (age > duration)
        {
            var emission = flakes.emission;
            emission.enabled = false;
            var mistEmission = mist.emission;
            mistEmission.enabled = false;
        }
    }

    private void OnDestroy()
    {
        // Release the target only if this is still the effect recorded for it –
        // anything else would cut a re-applied freeze short.
        if (enemy != null && active.TryGetValue(enemy, out var current) && current == this)
            active.Remove(enemy);
        else
        {
            // Otherwise sweep out entries whose enemy or effect is gone, or that
            // still point here: a dead entry would block every later freeze on
            // that enemy.
            var stale = new List<Enemy>();
            foreach (var kvp in active)
                if (kvp.Key == null || kvp.Value == null || kvp.Value == this) stale.Add(kvp.Key);
            foreach (var key in stale) active.Remove(key);
        }
    }
}
