using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo;

// The visual and audible shock on a single target: jagged arcs jumping between random points
// around its surface, a flickering light and a shower of sparks, plus a repeating crackle.
// The centre is read live every frame, so the effect follows the target it was put on.
internal class ShockEffect : MonoBehaviour
{
    // The number of arcs drawn around the target.
    private const int Arcs = 4;

    // The chance that an arc is drawn on a redraw, and the range of the redraw interval.
    private const float ArcProbability = 0.75f;
    private const float HopMin = 0.04f, HopMax = 0.09f;

    // What is being struck, so the shock can end early when it is gone.
    private Enemy enemy;
    private bool ended;

    // Where it is: a transform plus offset when following, a fixed point otherwise.
    private Transform follow;
    private Vector3 offset;
    private Vector3 point;
    private Vector3 extents;
    private float duration;
    private float age;

    // The jagged path reused for each arc, and when the arcs are next redrawn.
    private readonly List<Vector3> points = new List<Vector3>();
    private float nextDraw;

    // The crackle, played from the target and stopped early if the target goes.
    private float nextBuzz;
    private float lightScale;
    private Sound buzz;
    private AudioSource buzzSource;
    private float buzzUntil;

    // Built: the arcs, the flickering light and the sparks.
    private LineRenderer[] arcs;
    private Light flicker;
    private ParticleSystem sparks;

    // The shock on an enemy, sized to the bounds of its solid colliders and centred on them.
    internal static ShockEffect OnEnemy(
        Enemy enemy, Vector3 fallback, float duration, Sound buzz)
    {
        // Null when the enemy has no usable transform; the shock then sits at the fallback point
        // instead of following.
        Transform follow = LightningTargets.CentreTransform(enemy);

        // Default half-size used when there is no enemy or none of its colliders count.
        Vector3 extents = new Vector3(0.35f, 0.5f, 0.35f);
        Vector3 offset = Vector3.zero;
        if(enemy != null)
        {
            Component body = LightningTargets.Body(enemy);
            bool any = false;
            Bounds bounds = default;
            // Only enabled, non-trigger colliders shape the bounds, so detection zones do not
            // inflate the effect.
            foreach(Collider other in body.GetComponentsInChildren<Collider>())
            {
                if(other == null || !other.enabled || other.isTrigger)
                    continue;
                if(!any)
                {
                    bounds = other.bounds;
                    any = true;
                }
                else
                    bounds.Encapsulate(other.bounds);
            }

            if(any)
            {
                // Each axis is kept between 0.15 and 2 (2.5 vertically), so a tiny or huge body
                // still gets a visible but bounded shock.
                extents = new Vector3(
                    Mathf.Clamp(bounds.extents.x, 0.15f, 2f),
                    Mathf.Clamp(bounds.extents.y, 0.15f, 2.5f),
                    Mathf.Clamp(bounds.extents.z, 0.15f, 2f));
                // The offset is taken once here; later frames add it to the moving transform, so
                // it assumes the colliders keep their place relative to it.
                if(follow != null)
                    offset = bounds.center - follow.position;
            }
        }

        // The same argument is an offset when following and a world point when not; Create stores
        // it in both fields.
        ShockEffect effect = Create(follow, follow != null ? offset : fallback, extents,
            duration, buzz, 1f);
        // Set after Create, so the first LateUpdate run from Build does not yet check whether the
        // enemy is gone.
        effect.enemy = enemy;
        return effect;
    }

    internal static ShockEffect Create(
        Transform follow,
        Vector3   offsetOrPoint,
        Vector3   extents,
        float     duration,
        Sound     buzz,
        float     lightScale)
    {
        GameObject go = new GameObject("HWP Electrocuted");
        ShockEffect shock = go.AddComponent<ShockEffect>();
        shock.follow = follow;
        shock.offset = offsetOrPoint;
        // Both fields get the value because which one is read depends only on whether follow is
        // null.
        shock.point = offsetOrPoint;
        shock.extents = extents;
        shock.duration = duration;
        shock.buzz = buzz;
        shock.lightScale = lightScale;
        shock.Build();
        return shock;
    }

    // Read live: following the transform when there is one, the captured point when not.
    private Vector3 Centre =>
        follow != null ? follow.position + offset : point;

    private void Build()
    {
        // Arc width, light range and spark rate all derive from the largest extent.
        float size = Mathf.Max(extents.x, extents.y, extents.z);

        // Alternating core and glow coloured arcs.
        arcs = new LineRenderer[Arcs];
        for(int i = 0; i < Arcs; i++)
            arcs[i] = LightningLook.Line(
                transform, "Arc " + i, Mathf.Clamp(size * 0.06f, 0.008f, 0.04f),
                i % 2 == 0 ? LightningLook.Core : LightningLook.Glow);

        // The flickering light, its intensity set on every redraw.
        flicker = gameObject.AddComponent<Light>();
        flicker.type = LightType.Point;
        flicker.color = LightningWand.Yellow;
        // At least 0.5 so a very small target still lights its surroundings.
        flicker.range = Mathf.Max(0.5f, size * 4f);
        flicker.intensity = 0f;

        // Sparks thrown off the surface, simulated in world space.
        GameObject sparkGo = new GameObject("Sparks");
        sparkGo.transform.SetParent(transform, false);
        sparks = sparkGo.AddComponent<ParticleSystem>();
        // Stopped and cleared before configuring, since some main-module settings cannot change
        // while the system plays.
        sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = sparks.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.01f, 0.03f);
        main.startColor = new ParticleSystem.MinMaxGradient(LightningLook.Core, LightningWand.Yellow);
        main.gravityModifier = 0.6f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 150;

        ParticleSystem.EmissionModule emitterModule = sparks.emission;
        emitterModule.rateOverTime = Mathf.Clamp(size * 60f, 8f, 60f);

        ParticleSystem.ShapeModule shape = sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 1f;
        // A unit sphere scaled by the extents, so sparks leave the same ellipsoid the arcs are
        // drawn on.
        shape.scale = extents;

        ParticleSystemRenderer renderer = sparkGo.GetComponent<ParticleSystemRenderer>();
        if(FireballFx.Glow != null)
            renderer.sharedMaterial = FireballFx.Glow;
        renderer.shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off;
        sparks.Play();

        // The first crackle plays straight away.
        nextBuzz = 0f;
        // Run once at build time so the arcs, light and first crackle appear on the spawn frame
        // rather than one frame late.
        LateUpdate();
    }

    // A random point on the ellipsoid given by the extents around the centre.
    private Vector3 OnSurface() =>
        Centre + Vector3.Scale(Random.onUnitSphere, extents);

    private void LateUpdate()
    {
        age += Time.deltaTime;
        // The life is counted in frame time, so a duration of zero or less destroys the effect on
        // its first update.
        if(age >= duration)
        {
            Destroy(gameObject);
            return;
        }

        // The enemy died, left the level or was destroyed: stop following it and wind down.
        if(!ended && enemy is not null && LightningTargets.Gone(enemy))
            EndNow();

        // Every arc and the light are built around the centre, so they all translate with it.
        transform.position = Centre;

        // Everything fades over the last 0.3 seconds of the life.
        float fade = Mathf.Clamp01((duration - age) / 0.3f);

        if(age >= nextDraw)
        {
            // Redraw times are random between 0.04 and 0.09 seconds, so the arcs do not pulse at a
            // steady beat.
            nextDraw = age + Random.Range(HopMin, HopMax);
            for(int i = 0; i < arcs.Length; i++)
            {
                // Not every arc is drawn on every pass, so they flicker in and out.
                bool draw = Random.value < ArcProbability;
                arcs[i].enabled = draw;
                if(!draw)
                    continue;

                Vector3 from = OnSurface();
                Vector3 to = OnSurface();
                // Two random points can come out nearly on top of each other; run the arc
                // to the centre instead.
                if(Vector3.Distance(from, to) < 0.05f)
                    to = Centre;

                LightningLook.Jag(points, from, to, 0.25f);
                LightningLook.Apply(arcs[i], points);
            }

            flicker.intensity = Random.Range(0.6f, 2.2f)
                * lightScale * fade;
        }

        // Width is reapplied every frame so the fade shrinks the arcs smoothly between redraws.
        float size = Mathf.Max(extents.x, extents.y, extents.z);
        for(int i = 0; i < arcs.Length; i++)
            arcs[i].widthMultiplier = Mathf.Clamp(size * 0.06f, 0.008f, 0.04f) * fade;
        // Once fading starts, emission is switched off and the sparks already thrown live out
        // their own lifetime.
        if(fade < 1f)
        {
            ParticleSystem.EmissionModule emitterModule = sparks.emission;
            emitterModule.enabled = false;
        }

        // The crackle re-fires off its own clip length, so it plays back to back.
        if(buzz != null && age >= nextBuzz && age < duration - 0.4f)
        {
            // Without a usable first clip, 0.7 seconds is assumed for spacing.
            float clipLength = buzz.Sounds != null && buzz.Sounds.Length > 0 &&
                buzz.Sounds[0] != null
                    ? buzz.Sounds[0].length
                    : 0.7f;
            // The next crackle comes 0.1 seconds before this one ends so they overlap slightly,
            // but never less than 0.3 seconds apart.
            nextBuzz = age + Mathf.Max(0.3f, clipLength - 0.1f);
            // Heard from the target, or from the captured point when there is none.
            try
            {
                buzzSource = follow != null
                    ? buzz.Play(follow, 1f, 1f, 1f, 1f)
                    : buzz.Play(Centre, 1f, 1f, 1f, 1f);
                buzzUntil = Time.time + clipLength;
            }
            catch(System.Exception exception)
            {
                Plugin.Log.LogWarning($"Lightning crackle failed: {exception}");
                // One failure turns the crackle off for the rest of this effect instead of
                // retrying and logging every time.
                buzz = null;
            }
        }
    }

    // Called the moment the enemy is known to be gone: the effect stays where it was, the
    // crackle stops and the rest fades out quickly.
    private void EndNow()
    {
        ended = true;
        enemy = null;

        if(follow is not null)
        {
            // The last live centre is captured before follow is cleared, so the effect stays where
            // the enemy was; a destroyed transform leaves the centre it was last moved to.
            point = follow != null ? Centre : transform.position;
            follow = null;
        }

        // Only ever shortens the life: at most 0.3 seconds more, which is exactly the fade window.
        duration = Mathf.Min(duration, age + 0.3f);

        // Stopped only while its own clip should still be playing; past that point the source may
        // already serve another sound.
        if(buzzSource != null && Time.time < buzzUntil - 0.05f && buzzSource.isPlaying)
            buzzSource.Stop();
        buzzSource = null;
        buzz = null;

        if(sparks != null)
        {
            ParticleSystem.EmissionModule emitterModule = sparks.emission;
            emitterModule.enabled = false;
        }
    }

    private void OnDestroy()
    {
        if(buzzSource != null && Time.time < buzzUntil - 0.05f && buzzSource.isPlaying)
            buzzSource.Stop();
    }
}
