/*
 * Builds and animates a translucent ice shell around an enemy. Encase either extends the live
 * encasement for that enemy, found in a static map, or creates a new GameObject for it. Setup
 * sizes that object from the enemy's body bounds, builds a jagged mesh seeded by the enemy and
 * adds a point light. Each LateUpdate advances age, follows the enemy's centre transform and
 * scales the shell in over GrowSeconds. When the hold time runs out or the enemy is gone, it calls
 * Shatter, after which the shell swells slightly and fades over ShatterSeconds, then destroys
 * itself. OnDestroy frees the mesh and drops the map entry.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace TaldaRo;

//
// An ice encasement around an enemy - his centre, sized to his body - that grows
// to its full shell over the first 0.3s and fades out with a shatter sound some
// time later.
//
internal class IceEncasement : MonoBehaviour
{
    private const float GrowSeconds = 0.3f;
    private const float ShatterSeconds = 0.2f;
    private static readonly Color IceDeep = new Color(0.40f, 0.75f, 0.97f, 0.62f);
    private static readonly Color IceLight = new Color(0.85f, 0.97f, 1f, 0.40f);
    /// <summary>
    /// One entry per enemy, removed in OnDestroy; a shattering shell stays in the map until
    /// destroyed, but Encase and IsEncased treat it as absent because its shatterAge is no longer
    /// negative.
    /// </summary>
    private static readonly Dictionary<Enemy, IceEncasement> active = new Dictionary<Enemy, IceEncasement>();

    private Transform follow;
    private Vector3 localOffset;
    private Quaternion localRotation = Quaternion.identity;
    private Vector3 extents;
    private Vector3 point;
    /// <summary>
    /// Negative means not shattered; from 0 it counts the seconds of the fade.
    /// </summary>
    private float shatterAge = -1f;
    /// <summary>
    /// Measured against age, the shell's own lifetime in seconds, not Time.time; -1 holds the ice
    /// until something shatters it.
    /// </summary>
    private float until = -1f;
    private Transform shell;
    private MeshRenderer shellRenderer;
    private MaterialPropertyBlock block;
    private Mesh mesh;
    private Light coldLight;
    private float age;
    private Sound crash;
    private Enemy enemy;

    // Encases the enemy, sized to his body. A new time extends an encasement
    // already in place (the longer hold wins); a time of zero or less holds it
    // until it's shattered.
    internal static IceEncasement Encase(Enemy enemy, Sound crash, float seconds)
    {
        if (LightningTargets.Gone(enemy))
        {
            return null;
        }

        // A shattering shell is not reused: a new one is created and overwrites its map entry, and
        // the old one's OnDestroy then leaves the new entry alone.
        if (active.TryGetValue(enemy, out IceEncasement existing)
            && existing != null && existing.shatterAge < 0f)
        {
            if (seconds <= 0f)
            {
                existing.until = -1f;
            }
            else if (existing.until >= 0f)
            {
                // Example: age 1.0, until 2.0, seconds 3 gives until = max(2, 4) = 4. An
                // indefinite hold (until -1) stays indefinite.
                existing.until = Mathf.Max(existing.until, existing.age + seconds);
            }
            return existing;
        }

        GameObject go = new GameObject("HWP Ice Encasement");
        var created = go.AddComponent<IceEncasement>();
        created.crash = crash;
        created.enemy = enemy;
        // A new shell starts at age 0, so until is just the hold length.
        created.until = seconds > 0f ? seconds : -1f;
        created.Setup(enemy);
        active[enemy] = created;
        return created;
    }

    private void Setup(Enemy enemy)
    {
        follow = LightningTargets.CentreTransform(enemy);
        LightningTargets.BodyBounds(enemy, out Bounds body);
        // Half-sizes are padded by 15% (10% vertically) plus 0.06 and clamped; a body x extent of
        // 1 gives 1.21.
        extents = new Vector3(
            Mathf.Clamp(body.extents.x * 1.15f + 0.06f, 0.25f, 2.50f),
            Mathf.Clamp(body.extents.y * 1.10f + 0.06f, 0.30f, 3.00f),
            Mathf.Clamp(body.extents.z * 1.15f + 0.06f, 0.25f, 2.50f));
        point = body.center;
        if (follow != null)
        {
            // Offset and rotation are kept in the followed transform's local space so the shell
            // turns with the enemy; without a transform it stays at point.
            localOffset = Quaternion.Inverse(follow.rotation) * (body.center - follow.position);
            localRotation = Quaternion.Inverse(follow.rotation);
        }

        // Seeding with the instance ID gives the same enemy object the same jagged shape every
        // time.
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
        // Starts invisible; LateUpdate grows it.
        shell.localScale = Vector3.zero;

        coldLight = gameObject.AddComponent<Light>();
        coldLight.type = LightType.Point;
        coldLight.color = new Color(0.55f, 0.9f, 1f);
        coldLight.range = Mathf.Max(1.5f, Mathf.Max(extents.x, extents.y, extents.z) * 3f);
        coldLight.intensity = 0f;
        // Placing and scaling the shell right away avoids a frame at the origin; this also
        // advances age by one frame's delta.
        LateUpdate();
    }

    // A jagged ice shell: rings of jittered radius from pole to pole, joined in
    // triangles, each tinted at random between deep and light ice.
    private Mesh Shell(System.Random rng)
    {
        const int Latitudes = 6;
        const int Longitudes = 9;
        Vector3[,] ring = new Vector3[Latitudes + 1, Longitudes];
        for (int i = 0; i <= Latitudes; i++)
        {
            for (int j = 0; j < Longitudes; j++)
            {
                // Every other ring is offset by half a step, so the surface
                // facets instead of ribbing; latitude 0 is the top pole.
                float lat = Mathf.PI * i / Latitudes;
                float lon = 2f * Mathf.PI * (j + i % 2 * 0.5f) / Longitudes;
                // Poles get no jitter, so all nine pole vertices meet at one point.
                float jitter = (i == 0 || i == Latitudes) ? 1f : 0.90f + 0.20f * (float)rng.NextDouble();
                Vector3 dir = new Vector3(
                    Mathf.Sin(lat) * Mathf.Cos(lon),
                    Mathf.Cos(lat),
                    Mathf.Sin(lat) * Mathf.Sin(lon)) * jitter;
                // Raising each component to the power 0.8 pushes points toward the box corners,
                // squaring off the ellipsoid; a component of 0.5 becomes about 0.574.
                dir = new Vector3(
                    Mathf.Sign(dir.x) * Mathf.Pow(Mathf.Abs(dir.x), 0.8f),
                    Mathf.Sign(dir.y) * Mathf.Pow(Mathf.Abs(dir.y), 0.8f),
                    Mathf.Sign(dir.z) * Mathf.Pow(Mathf.Abs(dir.z), 0.8f));
                ring[i, j] = Vector3.Scale(dir, extents);
            }
        }

        List<Vector3> verts = new List<Vector3>();
        List<Color> colors = new List<Color>();
        List<int> tris = new List<int>();
        // Each triangle gets three vertices of its own, so colours stay flat per facet; the third
        // vertex is lifted 15% toward white.
        void Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            float tone = (float)rng.NextDouble();
            Color col = Color.Lerp(IceDeep, IceLight, tone);
            int start = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c);
            colors.Add(col); colors.Add(col); colors.Add(Color.Lerp(col, Color.white, 0.15f));
            tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
        }
        for (int i = 0; i < Latitudes; i++)
        {
            for (int j = 0; j < Longitudes; j++)
            {
                // Wraps the last column back to the first to close each band.
                int k = (j + 1) % Longitudes;
                Tri(ring[i, j], ring[i, k], ring[i + 1, j]);
                Tri(ring[i, k], ring[i + 1, k], ring[i + 1, j]);
            }
        }

        Mesh result = new Mesh();
        result.name = "HWP Ice Encasement";
        result.SetVertices(verts);
        result.SetColors(colors);
        result.SetTriangles(tris, 0);
        result.RecalculateBounds();
        return result;
    }

    // Whether the enemy is currently encased.
    internal static bool IsEncased(Enemy enemy)
    {
        return enemy != null && active.TryGetValue(enemy, out IceEncasement ice)
            && ice != null && ice.shatterAge < 0f;
    }

    // Shatters the enemy's ice, if he's encased in any.
    internal static void ShatterOn(Enemy enemy)
    {
        if (enemy != null && active.TryGetValue(enemy, out IceEncasement ice) && ice != null)
        {
            ice.Shatter();
        }
    }

    // Shatters the ice (a spray of shards, the shatter sound) and fades it out.
    // Does nothing if it's already shattered.
    internal void Shatter()
    {
        if (shatterAge >= 0f)
        {
            return;
        }

        shatterAge = 0f;
        Vector3 center = transform.position;
        IceShatter.Spawn(center);
        // Five more shards spawn at random points 80% of the way out on the shell's ellipsoid.
        for (int i = 0; i < 5; i++)
        {
            IceShatter.Spawn(center + Vector3.Scale(UnityEngine.Random.onUnitSphere, extents) * 0.8f);
        }
        if (crash != null)
        {
            // A failing sound is only logged, so the shatter state is already set and the fade
            // still runs.
            try
            {
                crash.Play(center);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Ice encasement sound failed: {e}");
            }
        }
    }

    private void LateUpdate()
    {
        age += Time.deltaTime;

        // When the encased enemy is gone, pin the shell where he was and shatter
        // it.
        if (shatterAge < 0f && LightningTargets.Gone(enemy))
        {
            if (follow != null)
            {
                // The enemy's last position is captured before follow is cleared, so the shell
                // fades where he was.
                point = follow.position + follow.rotation * localOffset;
            }
            follow = null;
            Shatter();
        }

        if (follow != null)
        {
            transform.position = follow.position + follow.rotation * localOffset;
            transform.rotation = follow.rotation * localRotation;
        }
        else
        {
            transform.position = point;
        }

        // Shatters once the shell's age reaches the hold time.
        if (until >= 0f && age >= until && shatterAge < 0f)
        {
            Shatter();
        }

        float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / GrowSeconds));
        float alive = 1f;
        if (shatterAge >= 0f)
        {
            shatterAge += Time.deltaTime;
            float frac = Mathf.Clamp01(shatterAge / ShatterSeconds);
            // During the fade the shell swells by up to 12% while alpha and light drop to zero; at
            // 0.1s, frac is 0.5, scale is grow × 1.06 and alive is 0.5.
            grow *= 1f + 0.12f * frac;
            alive = 1f - frac;
            if (frac >= 1f)
            {
                Destroy(gameObject);
                // Returning here keeps the code below from touching components of the destroyed
                // object.
                return;
            }
        }

        shell.localScale = Vector3.one * grow;
        // The alpha goes through a property block, so the shared Glow material is left unchanged.
        block.SetColor("_Color", new Color(1f, 1f, 1f, alive));
        shellRenderer.SetPropertyBlock(block);
        coldLight.intensity = 1.2f * grow * alive;
    }

    private void OnDestroy()
    {
        if (mesh != null)
        {
            Destroy(mesh);
        }
        // The usual case: this shell is still the one mapped to its enemy.
        if (enemy != null && active.TryGetValue(enemy, out IceEncasement entry) && entry == this)
        {
            active.Remove(enemy);
        }
        else
        {
            // Otherwise drop any entry that points at this shell, at a destroyed
            // shell or at a destroyed enemy.
            List<Enemy> stale = new List<Enemy>();
            foreach (KeyValuePair<Enemy, IceEncasement> kv in active)
            {
                if (kv.Key == null || kv.Value == null || kv.Value == this)
                {
                    stale.Add(kv.Key);
                }
            }
            foreach (Enemy gone in stale)
            {
                active.Remove(gone);
            }
        }
    }
}
