/*
 * Draws one short-lived lightning strike between two points, either of which can follow a moving
 * transform. Spawn creates the object, stores the ends and lifetime, and calls Build. Build makes
 * three line renderers and two point lights, then runs LateUpdate once so the bolt appears on its
 * first frame. Each LateUpdate ages the bolt and destroys it when its life is over. It also
 * re-reads the end transforms and re-jags the path every Redraw seconds, sometimes adding a fork.
 * Widths and light intensities are scaled by a closing fade and a random flicker.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// One strike between two points. The path is re-jagged a few times a
/// second and fades out over the bolt's life; a light at each end
/// flickers and fades with it.
/// </summary>
internal class LightningBolt : MonoBehaviour
{
    private readonly List<Vector3> points = new List<Vector3>();
    private readonly List<Vector3> forkPoints = new List<Vector3>();
    private Transform fromT;
    private Transform toT;
    private Vector3 from;
    private Vector3 to;
    private float duration;
    private float age;
    private float nextDraw;
    private LineRenderer glow;
    private LineRenderer core;
    private LineRenderer fork;
    private Light startLight;
    private Light endLight;

    // Seconds between redraws of the jagged path.
    private const float Redraw = 0.045f;

    internal static void Spawn(Transform fromT, Vector3 from, Transform toT, Vector3 to, float duration)
    {
        var bolt = new GameObject("HWP Lightning Bolt").AddComponent<LightningBolt>();
        bolt.fromT = fromT;
        bolt.from = from;
        bolt.toT = toT;
        bolt.to = to;
        // Keeps the life at least 0.05 seconds, so a zero or negative duration still shows
        // briefly, and the fade's divisor in LateUpdate is never zero.
        bolt.duration = Mathf.Max(0.05f, duration);
        bolt.Build();
    }

    private void Build()
    {
        glow = LightningLook.Line(transform, "Glow", 0.1f, LightningLook.Glow);
        core = LightningLook.Line(transform, "Core", 0.03f, LightningLook.Core);
        fork = LightningLook.Line(transform, "Fork", 0.02f, LightningLook.Core);

        startLight = MakeLight("Start Light", 2f);
        endLight = MakeLight("End Light", 3f);

        // Draws the path and places the lights at once; without this the lines would have no
        // positions until the next frame's LateUpdate.
        LateUpdate();
    }

    private Light MakeLight(string name, float range)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(transform, false);
        var light = obj.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = LightningWand.Yellow;
        light.range = range;
        // LateUpdate sets the real intensity every frame from the fade and flicker.
        light.intensity = 0f;
        return light;
    }

    private void LateUpdate()
    {
        age += Time.deltaTime;
        if (age >= duration)
        {
            Destroy(gameObject);
            return;
        }

        // A destroyed transform compares equal to null in Unity, so the end then stays at the last
        // position read.
        if (fromT != null)
        {
            from = fromT.position;
        }

        if (toT != null)
        {
            to = toT.position;
        }

        // nextDraw starts at zero, so the first call always draws.
        if (age >= nextDraw)
        {
            nextDraw = age + Redraw;
            LightningLook.Jag(points, from, to, 0.12f);
            LightningLook.Apply(glow, points);
            LightningLook.Apply(core, points);

            // Now and then a short fork branches off a point along the bolt.
            if (points.Count > 4 && Random.value < 0.6f)
            {
                // Random.Range with ints excludes the upper bound, so the fork starts between
                // index 1 and Count - 3, never at either end. The Count > 4 test keeps that range
                // non-empty.
                Vector3 start = points[Random.Range(1, points.Count - 2)];
                // Example: ends 2 m apart with a factor of 0.2 give a 0.4 m fork; the length never
                // exceeds 0.8 m.
                float forkLength = Mathf.Min(0.8f,
                    Vector3.Distance(from, to) * Random.Range(0.12f, 0.3f));
                Vector3 forkDirection = ((to - from).normalized + Random.insideUnitSphere * 0.9f)
                    .normalized;
                LightningLook.Jag(forkPoints, start, start + forkDirection * forkLength, 0.25f);
                LightningLook.Apply(fork, forkPoints);
                fork.enabled = true;
            }
            else
            {
                fork.enabled = false;
            }
        }

        // Stays 1 for the first 60% of the life, then falls linearly to 0. With duration 0.5 and
        // age 0.4: 0.1 / 0.2 = 0.5.
        float fade = Mathf.Clamp01((duration - age) / (duration * 0.4f));
        float flicker = Random.Range(0.75f, 1.15f);
        glow.widthMultiplier = 0.1f * fade * flicker;
        core.widthMultiplier = 0.03f * fade * flicker;
        // The fork gets the fade but no flicker.
        fork.widthMultiplier = 0.018f * fade;

        startLight.transform.position = from;
        startLight.intensity = 2f * fade * flicker;
        endLight.transform.position = to;
        endLight.intensity = 3.5f * fade * flicker;
    }
}
