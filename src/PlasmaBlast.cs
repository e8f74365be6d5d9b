/*
 * Builds and animates a one-shot plasma hit burst whose size is set by the radius passed to Setup.
 * Setup creates the child pieces: two primitive spheres, a generated ring mesh dropped toward the
 * floor, a point light, three particle clouds, sparks, and twelve arc line pairs. Setup then calls
 * Tick once. Each Update advances the elapsed time t and calls Tick, which re-poses every piece
 * from t alone. Tick skips any piece that has not been built, through its null checks. One
 * MaterialPropertyBlock is shared by every renderer, so its colour is set immediately before each
 * push.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo
{
    // Hit burst for the Plasma Dischargers: a fast expanding plasma sphere with a rolling
    // shock shell, a flat ring expanding along the floor, layered pink and blue plasma
    // puffs, and a dozen jagged pink and blue arcs that jump along random chords,
    // flicker and snap off. Bright with a short light flash, a couple of seconds
    // total.
    internal class PlasmaBlast : MonoBehaviour
    {
        /// <summary>
        /// Arcs, the light and the cloud lifetimes are timed against this. The object itself lives
        /// for Life + 1.2 seconds.
        /// </summary>
        private const float Life = 1.1f;
        /// <summary>
        /// Sizes every arc array. Even indices are pink and odd ones are blue.
        /// </summary>
        private const int Arcs = 12;

        /// <summary>
        /// radius scales every piece of the burst, and t is the number of seconds since Setup.
        /// </summary>
        private float radius, t;
        private Transform core, shell, ring;
        /// <summary>
        /// Shared by the core, the shell and the ring, so each caller overwrites _Color before
        /// calling SetPropertyBlock.
        /// </summary>
        private MaterialPropertyBlock block;
        private Renderer coreR, shellR, ringR;
        private Light glow;

        // Arcs: a pink one and a blue one alternating, each with a whitened core and a
        // coloured glow.
        private static readonly Color ArcPink = new Color(1f, 0.38f, 0.9f, 1f);
        private static readonly Color ArcBlue = new Color(0.55f, 0.65f, 1f, 1f);
        private readonly LineRenderer[] arcCore = new LineRenderer[Arcs];
        private readonly LineRenderer[] arcGlow = new LineRenderer[Arcs];
        /// <summary>
        /// Arc end offsets are stored relative to the blast centre, and Tick adds the current
        /// position to them.
        /// </summary>
        private readonly Vector3[] arcEnd = new Vector3[Arcs];
        /// <summary>
        /// Time, in the same clock as t, at which each arc picks a new endpoint.
        /// </summary>
        private readonly float[] arcNext = new float[Arcs];
        /// <summary>
        /// Scratch list for the arc points, reused for every arc on every frame.
        /// </summary>
        private readonly List<Vector3> path = new List<Vector3>();

        internal void Setup(float radius)
        {
            this.radius = radius;
            block = new MaterialPropertyBlock();
            core = Sphere("Core", out coreR);
            shell = Sphere("Shock Shell", out shellR);
            ring = Ring(out ringR);

            var lampObj = new GameObject("Light");
            lampObj.transform.SetParent(transform, false);
            glow = lampObj.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.85f, 0.45f, 1f);
            glow.range = radius * 3f;
            glow.shadows = LightShadows.None;

            Clouds("Pink Plasma", new Color(1f, 0.28f, 0.78f, 0.75f),
                new Color(0.78f, 0.3f, 1f, 0.7f), 26);
            Clouds("Blue Plasma", new Color(0.35f, 0.55f, 1f, 0.7f),
                new Color(0.6f, 0.45f, 1f, 0.65f), 20);
            Clouds("Hot Core Wisps", new Color(1f, 0.85f, 1f, 0.6f),
                new Color(0.8f, 0.85f, 1f, 0.55f), 8, 0.5f);
            OrbFx.Sparks(transform, radius * 0.9f);

            for (int i = 0; i < Arcs; i++)
            {
                Color arcColor = i % 2 == 0 ? ArcPink : ArcBlue;
                // The glow line is wider and translucent, and it is created before the core line
                // for the same arc.
                arcGlow[i] = LightningLook.Line(transform, "Arc Glow " + i, 0.09f,
                    new Color(arcColor.r, arcColor.g, arcColor.b, 0.35f));
                arcCore[i] = LightningLook.Line(transform, "Arc " + i, 0.025f,
                    Color.Lerp(arcColor, Color.white, 0.35f));
                // Seeds an endpoint and a re-pick time so the first Tick has something to draw.
                NewArc(i);
            }
            // Poses everything for t = 0 so the first rendered frame does not show primitives at
            // their default scale.
            Tick();
        }

        private Transform Sphere(string name, out Renderer r)
        {
            var obj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            obj.name = name;
            // Removed immediately, not at end of frame, so the sphere never takes part in physics.
            Object.DestroyImmediate(obj.GetComponent<Collider>());
            obj.transform.SetParent(transform, false);
            r = obj.GetComponent<MeshRenderer>();
            r.sharedMaterial = OrbFx.Unlit;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return obj.transform;
        }

        private Transform Ring(out Renderer r)
        {
            const int segments = 48;
            // Three vertex rings at 0.75, 0.9 and 1 of the unit radius, with alpha 0, 1 and 0,
            // give a band that is brightest at 0.9 and fades toward both edges.
            float[] heights = { 0.75f, 0.9f, 1f };
            float[] alphas = { 0f, 1f, 0f };
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            // Running to s == segments makes 49 columns, and the last one repeats angle 2π, so the
            // seam closes without wrapping indices.
            for (int s = 0; s <= segments; s++)
            {
                float ang = s * Mathf.PI * 2f / segments;
                var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                for (int i = 0; i < 3; i++)
                {
                    verts.Add(dir * heights[i]);
                    cols.Add(new Color(1f, 1f, 1f, alphas[i]));
                }
            }
            for (int s = 0; s < segments; s++)
                for (int i = 0; i < 2; i++)
                {
                    // a is a vertex in column s and b is the same height in the next column. Each
                    // quad gets two triangles in each winding, so it shows from above and below.
                    // For s = 0 and i = 0 this gives (0,3,4), (0,4,1), (0,4,3) and (0,1,4).
                    int a = s * 3 + i, b = a + 3;
                    tris.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1,
                        a, b + 1, b, a, a + 1, b + 1 });
                }
            var mesh = new Mesh { name = "HWP Shock Ring" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            var obj = new GameObject("Shock Ring");
            obj.transform.SetParent(transform, false);
            // Sits 0.05 above the floor hit found below the centre, or 0.05 above the centre when
            // nothing is hit.
            obj.transform.localPosition = new Vector3(0f, 0.05f - FloorDrop(), 0f);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            r = obj.AddComponent<MeshRenderer>();
            r.sharedMaterial = OrbFx.Unlit;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return obj.transform;
        }

        private float FloorDrop()
        {
            // Casts down at most radius against the vision-obstruct layers, ignoring triggers. It
            // returns 0 when nothing is within reach.
            if (Physics.Raycast(transform.position, Vector3.down, out var hit, radius,
                SemiFunc.LayerMaskGetVisionObstruct().value, QueryTriggerInteraction.Ignore))
                return hit.distance;
            return 0f;
        }

        private void Clouds(string name, Color a, Color b, int count, float scale = 1f)
        {
            var obj = new GameObject(name);
            // Kept inactive while the modules are configured. The burst only starts with the
            // explicit Play at the end.
            obj.SetActive(false);
            obj.transform.SetParent(transform, false);
            var ps = obj.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.15f;
            // Particles live at most Life seconds, which is well inside the object's Life + 1.2
            // second lifespan.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, Life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f * radius * scale, 1.9f * radius * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.30f * radius * scale, 0.65f * radius * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = count * 2;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // One burst of count particles at time 0, with no continuous emission.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius * 0.12f;
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Speeds are clamped toward a quarter of the radius with damping 0.2, so puffs burst
            // out fast and then drift.
            limit.limit = new ParticleSystem.MinMaxCurve(radius * 0.25f);
            limit.dampen = 0.2f;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = radius * 0.6f;
            noise.frequency = 1.4f;
            noise.scrollSpeed = 1.5f;
            noise.octaveCount = 2;
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
            var sizeOverLife = ps.sizeOverLifetime;
            sizeOverLife.enabled = true;
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.7f));
            var colorOverLife = ps.colorOverLifetime;
            colorOverLife.enabled = true;
            var grad = new Gradient();
            // Alpha fades in by 8% of a particle's life, eases to 0.7 at 55% and reaches 0 at the
            // end.
            grad.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f) },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.7f, 0.55f),
                    new GradientAlphaKey(0f, 1f) });
            colorOverLife.color = new ParticleSystem.MinMaxGradient(grad);
            var pr = obj.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = SoftGlow.SharedMaterial != null
                ? SoftGlow.SharedMaterial : OrbFx.Unlit;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            obj.SetActive(true);
            ps.Play();
        }

        private void NewArc(int i)
        {
            // Picks a random direction at 0.35 to 0.95 of the radius, to be re-picked after 30 to
            // 80 ms.
            var dir = Random.onUnitSphere;
            arcEnd[i] = dir * radius * Random.Range(0.35f, 0.95f);
            arcNext[i] = t + Random.Range(0.03f, 0.08f);
        }

        private void Update()
        {
            t += Time.deltaTime;
            Tick();
            // Destroyed at 2.3 seconds, after the arcs and light have ended and every particle has
            // expired.
            if (t >= Life + 1.2f)
                Destroy(gameObject);
        }

        private void Tick()
        {
            // Plasma core: quick swell to a smaller bright-pink core that holds and dims.
            float coreT = Mathf.Clamp01(t / 0.30f);
            // The square root front-loads the swell. At t = 0 the diameter is 0.135 × radius, and
            // from t = 0.3 it holds at 0.405 × radius. Alpha reaches 0 at the same time, which
            // makes Paint hide the core.
            float coreDiameter = Mathf.Lerp(0.3f, 0.9f, Mathf.Sqrt(coreT)) * radius * 0.45f;
            Paint(coreR, core, coreDiameter, new Color(1f, 0.92f, 1f, 1f - coreT));

            // Shell: expands fast to twice the charge radius while fading.
            float shellT = Mathf.Clamp01(t / 0.30f);
            // The scale is the rendered diameter because the primitive sphere is one unit across.
            Paint(shellR, shell, Mathf.Lerp(0.3f, 2f, shellT) * radius,
                new Color(0.85f, 0.6f, 1f, 0.16f * (1f - shellT)));

            // Shock ring along the floor.
            float ringT = Mathf.Clamp01(t / 0.45f);
            if (ring != null)
            {
                // Quadratic ease-out. For example, ringT = 0.5 gives grow = 0.75 and a scale of
                // 1.025 × radius, and the outer edge finally reaches 1.3 × radius.
                float grow = 1f - (1f - ringT) * (1f - ringT);
                ring.localScale = Vector3.one * Mathf.Lerp(0.2f, 1.3f, grow) * radius;
                block.SetColor("_Color", new Color(0.95f, 0.5f, 1f, 0.8f * (1f - ringT)));
                ringR.SetPropertyBlock(block);
            }

            // Arcs: strong at first, guttering out.
            float life01 = Mathf.Clamp01(1f - (t - 0.15f) / (Life - 0.15f));
            var pos = transform.position;
            for (int i = 0; i < Arcs; i++)
            {
                if (arcCore[i] == null) continue;
                // An arc shows on a given frame with chance 0.35 + 0.6 × life01, which is 95%
                // early and 35% near the end. Re-rolling this every frame produces the flicker.
                bool hot = life01 > 0f && Random.value < 0.35f + 0.6f * life01;
                arcCore[i].enabled = arcGlow[i].enabled = hot;
                if (!hot) continue;
                // Endpoints are re-picked only on visible frames, so a hidden arc keeps its old
                // end until it shows again.
                if (t >= arcNext[i])
                    NewArc(i);
                // The origin is re-jittered within 15% of the radius on every visible frame, so
                // the arc's path changes even while its end stays fixed.
                var origin = pos + Random.insideUnitSphere * radius * 0.15f;
                LightningLook.Jag(path, origin, pos + arcEnd[i], 0.28f);
                LightningLook.Apply(arcCore[i], path);
                LightningLook.Apply(arcGlow[i], path);
                // Widths shrink from 1.5× down to 0.5× of the base width as life01 falls.
                arcCore[i].widthMultiplier = 0.025f * (0.5f + life01);
                arcGlow[i].widthMultiplier = 0.09f * (0.5f + life01);
            }

            if (glow != null)
            {
                // Perlin flicker between 0.7 and 1 scales an intensity that drops linearly to 0 at
                // Life, while the colour swings between pink and blue.
                float flick = 0.7f + 0.3f * Mathf.PerlinNoise(t * 30f, 0.5f);
                glow.intensity = 9f * Mathf.Clamp01(1f - t / Life) * flick;
                glow.color = Color.Lerp(new Color(1f, 0.4f, 0.85f), new Color(0.5f, 0.6f, 1f),
                    0.5f + 0.5f * Mathf.Sin(t * 25f));
            }
        }

        private void Paint(Renderer r, Transform tr, float diameter, Color c)
        {
            if (r == null) return;
            // Clamped above zero so the scale never collapses fully. The renderer is hidden once
            // alpha is at or below 0.003.
            tr.localScale = Vector3.one * Mathf.Max(0.001f, diameter);
            r.enabled = c.a > 0.003f;
            block.SetColor("_Color", c);
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// The ring mesh is created per instance, and destroying the GameObject does not free a
        /// Mesh asset, so it is destroyed here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (ring != null)
            {
                var mf = ring.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null)
                    Destroy(mf.sharedMesh);
            }
        }
    }
}
