using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo
{
    /// <summary>
    /// Glacial shell over one enemy (the ice kiss). Low-poly skin of flat-shaded
    /// facets, each with its own frosty tint, over the body, then shatters
    /// (blue shards + crash). The shell is triangles on a radius-bumped sphere.
    /// </summary>
    internal class IceEncasement : MonoBehaviour
    {
        const float GrowSeconds = 0.3f;
        const float ShatterSeconds = 0.2f;
        static readonly Color IceDeep = new Color(0.4f, 0.75f, 0.97f, 0.62f);
        static readonly Color IceLight = new Color(0.85f, 0.97f, 1f, 0.4f);

        static readonly Dictionary<Enemy, IceEncasement> active = new Dictionary<Enemy, IceEncasement>();

        Transform follow;
        Quaternion localRotation = Quaternion.identity;
        Vector3 localOffset;
        Vector3 extents;
        Vector3 point;
        Transform shell;
        MeshRenderer shellRenderer;
        MaterialPropertyBlock block;
        Mesh mesh;
        Light coldLight;
        float age;
        float shatterAge = -1f;
        float until = -1f;   // thaw time; < 0 = no thaw
        Sound crash;
        Enemy enemy;

        /// <summary>One encasement per enemy: a second ice kiss extends, not stacks. Zero or
        /// fewer seconds clears the pending thaw.</summary>
        internal static IceEncasement Encase(Enemy enemy, Sound crash, float seconds)
        {
            if (LightningTargets.Gone(enemy))
            {
                return null;
            }
            // A shell that is already shattering does not count. A new kiss on that enemy builds a
            // fresh shell and takes over its entry in the map.
            if (active.TryGetValue(enemy, out IceEncasement existing) && existing != null && existing.shatterAge < 0f)
            {
                if (seconds <= 0f)
                {
                    existing.until = -1f;  // manual ice: no thaw
                }
                else if (existing.until >= 0f)
                {
                    // A positive time only extends a pending thaw and never shortens it; ice with
                    // no thaw stays that way. The deadline is on this shell's own age: at age 2
                    // with until 3, a new 4 s kiss gives max(3, 6) = 6.
                    existing.until = Mathf.Max(existing.until, existing.age + seconds);
                }
                return existing;
            }
            IceEncasement ice = new GameObject("HWP Ice Encasement").AddComponent<IceEncasement>();
            ice.crash = crash;
            ice.enemy = enemy;
            // The thaw time counts from age 0 of this shell, not from game time.
            ice.until = seconds > 0f ? seconds : -1f;
            ice.Setup(enemy);
            active[enemy] = ice;
            return ice;
        }

        void Setup(Enemy enemy)
        {
            follow = LightningTargets.CentreTransform(enemy);
            LightningTargets.BodyBounds(enemy, out Bounds b);
            // The shell is padded past the body bounds and clamped so tiny or huge bodies still
            // get a sensible shell. An x extent of 0.5 gives 0.5 * 1.15 + 0.06 = 0.635.
            extents = new Vector3(
                Mathf.Clamp(b.extents.x * 1.15f + 0.06f, 0.25f, 2.5f),
                Mathf.Clamp(b.extents.y * 1.1f + 0.06f, 0.3f, 3f),
                Mathf.Clamp(b.extents.z * 1.15f + 0.06f, 0.25f, 2.5f));
            point = b.center;
            if (follow != null)
            {
                // The offset is kept in the followed transform's local frame, so the shell stays
                // on the same spot of the body as it turns.
                localOffset = Quaternion.Inverse(follow.rotation) * (b.center - follow.position);
                // This cancels the followed transform's rotation at the time of encasing. The
                // shell starts out aligned with the world and turns only as the body turns
                // afterwards.
                localRotation = Quaternion.Inverse(follow.rotation);
            }
            // The seed is the instance id, so one enemy gets the same facet shape and tints each
            // time it is frozen.
            mesh = Shell(new System.Random(enemy.GetInstanceID()));
            shell = new GameObject("Shell").transform;
            shell.SetParent(transform, false);
            shell.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            shellRenderer = shell.gameObject.AddComponent<MeshRenderer>();
            if (FireballFx.Glow != null)
            {
                shellRenderer.sharedMaterial = FireballFx.Glow;
            }
            shellRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shellRenderer.receiveShadows = false;
            block = new MaterialPropertyBlock();
            // The scale starts at zero so the shell grows in over GrowSeconds.
            shell.localScale = Vector3.zero;

            coldLight = gameObject.AddComponent<Light>();
            coldLight.type = LightType.Point;
            coldLight.color = new Color(0.55f, 0.9f, 1f);
            // For example, a largest extent of 1 gives a range of 3. Small bodies never go below
            // 1.5.
            coldLight.range = Mathf.Max(1.5f, Mathf.Max(extents.x, extents.y, extents.z) * 3f);
            coldLight.intensity = 0f;
            // This places the shell and sets its colour at once, so it does not show at the origin
            // for a frame.
            LateUpdate();
        }

        /// <summary>Low-poly shell: a sphere, each vertex between the poles pushed by a little random
        /// noise, each facet tinted at random. Deterministic from the enemy id.</summary>
        Mesh Shell(System.Random rng)
        {
            const int rings = 6;
            const int segments = 9;
            Vector3[,] p = new Vector3[rings + 1, segments];
            for (int r = 0; r <= rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    float theta = Mathf.PI * r / rings;
                    // Odd rings are offset by half a segment, which staggers the vertices into
                    // triangles instead of a grid.
                    float phi = 2f * Mathf.PI * (s + (r % 2) * 0.5f) / segments;
                    // The pole rows are never bumped, so each pole stays one point and the cap
                    // closes without gaps.
                    float bump = r == 0 || r == rings ? 1f : 0.9f + 0.2f * (float)rng.NextDouble();
                    Vector3 unit = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * bump;
                    // Raising each coordinate to the power 0.8 pushes the sphere toward a box,
                    // which gives a chunkier, more crystal-like outline.
                    unit = new Vector3(
                        Mathf.Sign(unit.x) * Mathf.Pow(Mathf.Abs(unit.x), 0.8f),
                        Mathf.Sign(unit.y) * Mathf.Pow(Mathf.Abs(unit.y), 0.8f),
                        Mathf.Sign(unit.z) * Mathf.Pow(Mathf.Abs(unit.z), 0.8f));
                    p[r, s] = Vector3.Scale(unit, extents);
                }
            }

            List<Vector3> verts = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> tris = new List<int>();
            // Each triangle gets its own three vertices, so facet colours never blend and every
            // facet reads as flat. That makes 6 * 9 * 2 = 108 triangles and 324 vertices.
            void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                float t = (float)rng.NextDouble();
                Color col = Color.Lerp(IceDeep, IceLight, t);
                int i = verts.Count;
                verts.Add(a);
                verts.Add(b);
                verts.Add(c);
                colors.Add(col);
                colors.Add(col);
                colors.Add(Color.Lerp(col, Color.white, 0.15f));  // glint on the last vertex
                tris.Add(i);
                tris.Add(i + 1);
                tris.Add(i + 2);
            }
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int s1 = (s + 1) % segments;
                    Tri(p[r, s], p[r, s1], p[r + 1, s]);
                    Tri(p[r, s1], p[r + 1, s1], p[r + 1, s]);
                }
            }
            Mesh m = new Mesh { name = "HWP Ice Encasement" };
            m.SetVertices(verts);
            m.SetColors(colors);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Breaks the shell: shards, crash, then fade out.</summary>
        internal void Shatter()
        {
            // Shattering more than once is a no-op, since the melt, a new hit and death may all
            // ask for it.
            if (shatterAge >= 0f)
            {
                return;
            }
            shatterAge = 0f;
            Vector3 p = transform.position;
            IceShatter.Spawn(p);
            for (int i = 0; i < 5; i++)
            {
                IceShatter.Spawn(p + Vector3.Scale(Random.onUnitSphere, extents) * 0.8f);
            }
            if (crash != null)
            {
                // A failing sound must not stop the break. shatterAge is already set, so the fade
                // still runs.
                try
                {
                    crash.Play(p);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Ice encasement sound failed: {e}");
                }
            }
        }

        void LateUpdate()
        {
            age += Time.deltaTime;
            // Once the enemy is gone, follow is cleared so the shards stay put and do not trail
            // the body.
            if (shatterAge < 0f && LightningTargets.Gone(enemy))
            {
                // Shatter where the body was, not where the killed enemy went.
                if (follow != null)
                {
                    point = follow.position + (follow.rotation * localOffset);
                }
                follow = null;
                Shatter();
            }
            if (follow != null)
            {
                transform.position = follow.position + (follow.rotation * localOffset);
                transform.rotation = follow.rotation * localRotation;
            }
            else
            {
                transform.position = point;
            }
            // Ice with no thaw (until < 0) only breaks on death or an explicit Shatter.
            if (until >= 0f && age >= until && shatterAge < 0f)
            {
                Shatter();   // it melts
            }
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / GrowSeconds));
            float alpha = 1f;
            if (shatterAge >= 0f)
            {
                shatterAge += Time.deltaTime;
                float p = Mathf.Clamp01(shatterAge / ShatterSeconds);
                // The shell swells by up to 12% while it fades out over ShatterSeconds.
                grow *= 1f + 0.12f * p;
                alpha = 1f - p;
                if (p >= 1f)
                {
                    Destroy(gameObject);
                    // Destroy is deferred to the end of the frame. Returning here keeps this frame
                    // from setting scale and light again.
                    return;
                }
            }
            shell.localScale = Vector3.one * grow;
            block.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
            shellRenderer.SetPropertyBlock(block);
            coldLight.intensity = 1.2f * grow * alpha;
        }

        void OnDestroy()
        {
            if (mesh != null)
            {
                Destroy(mesh);
            }
            // The entry is removed only if it still points at this shell, since a newer shell may
            // have replaced it.
            if (enemy != null && active.TryGetValue(enemy, out IceEncasement cur) && cur == this)
            {
                active.Remove(enemy);
            }
            else
            {
                // Otherwise the enemy is gone or was replaced, so every dead or matching entry is
                // swept out to keep the map from holding stale keys.
                List<Enemy> stale = new List<Enemy>();
                foreach (KeyValuePair<Enemy, IceEncasement> e in active)
                {
                    if (e.Key == null || e.Value == null || e.Value == this)
                    {
                        stale.Add(e.Key);
                    }
                }
                foreach (Enemy e in stale)
                {
                    active.Remove(e);
                }
            }
        }
    }
}
