/*
 * Builds short-lived visual effects: orb models or a fallback glowing sphere, muzzle flashes,
 * bursts with sparks, explosions, laser flares, cone-shaped shockwaves and looping cooling smoke.
 * Most effects spawn a new GameObject and hand its lifetime to an attached component (Fade,
 * ShockwaveScreen or another effect component) that animates it and later destroys it. A lazily
 * created unlit material is shared by the fallback spheres and the shockwave mesh, and particle
 * renderers use it when no shared glow material exists. ShockwaveScreen builds a two-layer
 * cone-shell mesh once in Setup and rewrites its vertices and colours every frame until the wave
 * reaches its range and fades out.
 */
using UnityEngine;

namespace TaldaRo
{
    internal static class OrbFx
    {
        /// <summary>
        /// Cached for all callers; it stays null while the shader can't be found, so Unlit retries
        /// Shader.Find on every access until it succeeds.
        /// </summary>
        private static Material unlit;

        internal static Material Unlit
        {
            get
            {
                // Unity's overloaded == also treats a destroyed material as null, so a destroyed
                // cache is rebuilt here.
                if (unlit == null)
                {
                    var shader = Shader.Find("Sprites/Default");
                    if (shader != null)
                    {
                        unlit = new Material(shader) { name = "HWP Orb Glow" };
                    }
                }
                return unlit;
            }
        }

        internal static GameObject OrbModel(Transform parent, string name, int which, float diameter)
        {
            // A negative or too-large index, or an empty slot, falls back to the procedural glow
            // ball instead of throwing.
            var prefab = which >= 0 && which < OrbCannonBuilder.OrbModels.Length
                ? OrbCannonBuilder.OrbModels[which]
                : null;
            if (prefab == null) return GlowBall(parent, name, diameter);

            var orb = Object.Instantiate(prefab, parent, false);
            orb.name = name;
            orb.transform.localPosition = Vector3.zero;
            orb.transform.localRotation = Quaternion.identity;
            // diameter becomes a uniform local scale, so the prefab's own modelled size is
            // multiplied by it.
            orb.transform.localScale = Vector3.one * diameter;
            // Every child, inactive ones included, takes the parent's layer so the orb matches the
            // parent's camera culling and layer rules; with no parent, layer 0 is used.
            var layer = parent != null ? parent.gameObject.layer : 0;
            foreach (var t in orb.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            orb.SetActive(true);
            return orb;
        }

        internal static GameObject GlowBall(Transform parent, string name, float diameter)
        {
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ball.name = name;
            // DestroyImmediate removes the primitive's collider in this frame, so the visual
            // sphere never takes part in physics; Destroy would leave it in place until the end of
            // the frame.
            Object.DestroyImmediate(ball.GetComponent<Collider>());
            ball.transform.SetParent(parent, false);
            ball.transform.localScale = Vector3.one * diameter;
            Paint(ball.GetComponent<MeshRenderer>(), new Color(1f, 0.35f, 0.75f, 0.85f));

            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = name + " Core";
            Object.DestroyImmediate(core.GetComponent<Collider>());
            core.transform.SetParent(ball.transform, false);
            // The core scale is relative to the shell, so with diameter 1 the pale core is 0.6
            // across inside the translucent pink shell.
            core.transform.localScale = Vector3.one * 0.6f;
            Paint(core.GetComponent<MeshRenderer>(), new Color(1f, 0.85f, 0.95f, 1f));

            return ball;
        }

        /// <summary>
        /// If Unlit is null, the renderer keeps the primitive's default material. The colour is
        /// passed through a property block, so renderers can share one material without creating
        /// per-renderer material copies.
        /// </summary>
        private static void Paint(Renderer r, Color c)
        {
            if (Unlit != null)
                r.sharedMaterial = Unlit;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var block = new MaterialPropertyBlock();
            block.SetColor("_Color", c);
            r.SetPropertyBlock(block);
        }

        internal static void LaserFlare(Vector3 at, Vector3 dir, Color color, Color light)
        {
            // A near-zero direction falls back to world forward, because LookRotation cannot build
            // a rotation from a zero vector.
            var go = new GameObject("HWP Cannon Laser Flare")
                { transform = { position = at, rotation =
                    Quaternion.LookRotation(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward) } };
            go.AddComponent<LaserFlareFx>().Setup(color, light);
        }

        // A quick flare + self-fading light for the muzzle.
        internal static void MuzzleFlash(Vector3 at, Vector3 dir, float size)
        {
            // Pushed 0.05 units along dir; a zero dir normalizes to zero, so the flash then sits
            // exactly at the given point.
            var go = new GameObject("HWP Orb Muzzle Flash") { transform = { position = at + dir.normalized * 0.05f } };
            var glow = SoftGlow.Create(go.transform, Vector3.zero, "Flash");
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = OrbCannon.Pink;
            light.range = 3f * size;
            light.shadows = LightShadows.None;
            // Fades over 0.25 s with a glow based on 0.7 × size and a light that starts at
            // intensity 3.
            go.AddComponent<Fade>().Setup(glow, light, 0.25f, size * 0.7f, 3f, OrbCannon.PinkLight);
        }

        internal static void PlasmaExplosion(Vector3 at, float radius)
        {
            var go = new GameObject("HWP Plasma Explosion") { transform = { position = at } };
            // The radius is raised to at least 0.5, so a zero or negative radius still gives a
            // visible blast.
            go.AddComponent<PlasmaBlast>().Setup(Mathf.Max(0.5f, radius));
        }

        // A small flash plus a soft light burst that fades, with sparks.
        internal static void Burst(Vector3 at, float size)
        {
            var go = new GameObject("HWP Orb Burst") { transform = { position = at } };
            var glow = SoftGlow.Create(go.transform, Vector3.zero, "Burst");
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = OrbCannon.Pink;
            light.range = 4f * size;
            light.shadows = LightShadows.None;
            // Fades over 0.4 s with a glow based on size and a light that starts at intensity 4;
            // the sparks are parented to this object and are destroyed with it.
            go.AddComponent<Fade>().Setup(glow, light, 0.4f, size, 4f, OrbCannon.Pink);
            Sparks(go.transform, size);
        }

        internal static void Sparks(Transform parent, float size)
        {
            var go = new GameObject("Sparks");
            // Kept inactive while the modules are configured, so nothing plays with default
            // settings before the setup is finished.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            // Speed and particle size scale with size; for example, size 1 gives speeds of 1.5–5
            // and sizes of 0.03–0.07.
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * size, 5f * size);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f * size + 0.01f, 0.06f * size + 0.01f);
            main.startColor = new ParticleSystem.MinMaxGradient(OrbCannon.Pink, OrbCannon.PinkLight);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.gravityModifier = 0.3f;
            var emission = ps.emission;
            emission.rateOverTime = 0;
            // A single burst at time 0 of 18 × size + 8 particles, clamped to 8..60; size 1 gives
            // 26, size 0 gives 8, and size 3 would give 62 but is capped at 60.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0, (short)Mathf.Clamp(18 * size + 8, 8, 60)) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.05f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // White colour keys leave the start colours unchanged, while alpha falls linearly from
            // 1 to 0 over each particle's life.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                SoftGlow.SharedMaterial != null ? SoftGlow.SharedMaterial : Unlit;
            go.SetActive(true);
            ps.Play();
        }

        // A cone-shaped shockwave
        internal static void Shockwave(Vector3 from, Vector3 dir, float range, float angle, float speed)
        {
            var go = new GameObject("HWP Orb Shockwave");
            go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(dir));
            go.AddComponent<ShockwaveScreen>().Setup(range, angle, speed);
            MuzzleFlash(from, dir, 0.9f);
        }

        /// <summary>
        /// The returned system is active, but emission is switched off below, so no smoke appears
        /// until the caller enables ps.emission. It then loops at 22 particles per second with up
        /// to 120 alive.
        /// </summary>
        internal static ParticleSystem Smoke(Transform parent, Vector3 localPos, Vector3 localDir)
        {
            var go = new GameObject("Cooling Smoke");
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.LookRotation(localDir);

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = true;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.42f, 0.42f, 0.45f, 0.55f), new Color(0.6f, 0.6f, 0.62f, 0.4f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // A small negative gravity makes the smoke drift slowly upward.
            main.gravityModifier = -0.06f;
            main.maxParticles = 120;

            var emission = ps.emission;
            emission.rateOverTime = 22f;
            emission.enabled = false;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 18f;
            shape.radius = 0.04f;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows linearly from 0.6× to 2.4× its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.6f, 1f, 2.4f));

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = SoftGlow.SharedMaterial != null ? SoftGlow.SharedMaterial : Unlit;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            go.SetActive(true);
            return ps;
        }

        /// <summary>
        /// Animates one flash. Setup runs Tick immediately, so the first frame already shows a glow
        /// at half the diameter, full alpha and full light. As f goes 0→1, the glow grows to 1.5×
        /// the diameter while alpha and light intensity fall linearly to 0; for MuzzleFlash with
        /// size 1, that is 0.35 → 1.05 over 0.25 s.
        /// </summary>
        private class Fade : MonoBehaviour
        {
            private SoftGlow glow;
            private Light light;
            private float life, size, intensity, t;
            private Color colour;

            internal void Setup(SoftGlow g, Light l, float seconds, float diameter, float lightIntensity, Color c)
            {
                glow = g;
                light = l;
                life = seconds;
                size = diameter;
                intensity = lightIntensity;
                colour = c;
                Tick();
            }

            private void Update()
            {
                t += Time.deltaTime;
                Tick();
                if (t >= life)
                    Destroy(gameObject);
            }

            private void Tick()
            {
                var f = Mathf.Clamp01(t / life);
                if (glow != null)
                { glow.SetSize(size * (0.5f + f)); glow.SetColor(new Color(colour.r, colour.g, colour.b, 1f - f)); }
                if (light != null) light.intensity = intensity * (1f - f);
            }
        }
    }

    /// <summary>
    /// Draws a translucent expanding cone shell: a spherical cap whose half-angle is half the given
    /// angle, pushed outward at speed and then faded out.
    /// </summary>
    internal class ShockwaveScreen : MonoBehaviour
    {
        private const int Rings = 10, Around = 36;   // a low-poly shell, drawn both sides
        private const float FadeSeconds = 0.18f;

        private float range, half, speed, t;
        private Mesh mesh;
        private Vector3[] dirs;
        private float[] polar;
        private readonly System.Collections.Generic.List<Vector3> verts = new();
        private readonly System.Collections.Generic.List<Color> cols = new();

        internal void Setup(float range, float angle, float speed)
        {
            this.range = range;
            // The angle is clamped to 5..179 and halved into the apex-to-rim tilt; for example, 60
            // gives 30° per side.
            half = Mathf.Clamp(angle, 5f, 179f) / 2f;
            // A speed of at least 1 keeps range / speed finite.
            this.speed = Mathf.Max(1f, speed);
            mesh = new Mesh { name = "HWP Shockwave Screen" };
            // Marked dynamic because Fill rewrites the vertices and colours every frame.
            mesh.MarkDynamic();

            // 11 rings × 36 = 396 vertices per copy; Fill appends a second copy, so the mesh holds
            // 792 vertices.
            const int vertsPerCopy = (Rings + 1) * Around;
            dirs = new Vector3[vertsPerCopy];
            polar = new float[vertsPerCopy];
            for (var i = 0; i <= Rings; i++)
                for (var k = 0; k < Around; k++)
                {
                    // Ring i tilts forward by p degrees around X and is then spun around Z in 10°
                    // steps; every vertex of ring 0 falls on the forward axis, forming the apex.
                    var p = half * i / Rings;
                    var dir = Quaternion.AngleAxis(360f * k / Around, Vector3.forward) *
                              Quaternion.AngleAxis(p, Vector3.right);
                    dirs[i * Around + k] = dir * Vector3.forward;
                    polar[i * Around + k] = (float)i / Rings;     // 0 apex .. 1 rim
                }

            var tris = new System.Collections.Generic.List<int>();
            for (var copy = 0; copy < 2; copy++)
            {
                var o = copy * vertsPerCopy;
                for (var i = 0; i < Rings; i++)
                    for (var k = 0; k < Around; k++)
                    {
                        var k1 = (k + 1) % Around;
                        var a = o + i * Around + k;
                        var b = o + i * Around + k1;
                        var c = o + (i + 1) * Around + k;
                        var d = o + (i + 1) * Around + k1;
                        // Each quad is emitted with both windings, so the shell shows from inside
                        // and outside even with back-face culling.
                        tris.AddRange(new[] { a, c, d, a, d, b, a, d, c, a, b, d });
                    }
            }

            // Fill must run before SetTriangles, because Unity rejects triangle indices that refer
            // to vertices not yet in the mesh.
            Fill();
            mesh.SetTriangles(tris, 0);

            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = OrbFx.Unlit;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
        }

        private void Update()
        {
            t += Time.deltaTime;
            Fill();
            // Lifetime is travel time plus the fade; for example, range 6 and speed 12 give 0.5 s
            // of travel and destruction after 0.68 s.
            if (t >= range / speed + FadeSeconds)
                Destroy(gameObject);
        }

        private void Fill()
        {
            var dist = Mathf.Max(0.15f, speed * t);                 // shell front, held at the tip
            var hold = range / speed;                               // when the shell hits its range
            // During the fade dist keeps growing, so the shell drifts up to speed × 0.18 past its
            // range while vanishing.
            var fade = t <= hold ? 1f : 1f - Mathf.Clamp01((t - hold) / FadeSeconds);
            // Reaches full strength after 1/12 s, about 0.083 s.
            var emerge = Mathf.Clamp01(t * 12f);                    // grows out of the focus point

            verts.Clear();
            cols.Clear();
            for (var copy = 0; copy < 2; copy++)
            {
                // The second copy is an inner echo at 90% of the radius and 45% of the opacity.
                var gap = copy == 0 ? dist : dist * 0.9f;
                var strength = (copy == 0 ? 1f : 0.45f) * fade * emerge;
                for (var v = 0; v < dirs.Length; v++)
                {
                    var p = polar[v];
                    var around = (v % Around) / (float)Around * Mathf.PI * 2f;
                    // The ripple varies the radius by ±2.5% in five lobes around the cone, moving
                    // with time and with the ring.
                    var ripple = 1f + 0.025f * Mathf.Sin(around * 5f + t * 40f + p * 9f);
                    verts.Add(dirs[v] * gap * ripple);

                    var jag = 0.5f + 0.5f * Mathf.Sin(p * 18f - t * 60f);
                    var core = Mathf.Pow(p, 2.2f);
                    var edge = 1f - Mathf.Clamp01((p - 0.92f) / 0.08f);
                    // Alpha combines travelling bands (jag), a weight that rises toward the rim
                    // (p^2.2) and a taper over the last 8% that reaches zero exactly at the rim;
                    // for example, at p = 0.5 the core term is about 0.065, so a ≈ (0.115 + 0.10 ×
                    // jag) × strength.
                    var a = (0.05f + 0.10f * jag + 0.30f * core) * edge * strength;
                    cols.Add(new Color(0.92f, 0.86f, 1f, a));
                }
            }

            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            // Bounds are recomputed so culling follows the growing shell.
            mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            // A mesh created at runtime isn't freed with its GameObject, so it is destroyed here.
            if (mesh != null) Destroy(mesh);
        }
    }
}
