/*
 * Visuals and flight logic for the Plasma Rifle's shots. The rifle creates each bolt through Spawn
 * with a numeric id and an authority flag. Only the authority copy runs hit tests each physics
 * tick, deals damage, and hands its end point to Finish. Finish passes that point to the rifle, or
 * shows an impact flash itself when there is no rifle. PlasmaImpactFlash grows and fades in place,
 * and PlasmaMuzzleGlow follows the muzzle as a camera-facing quad. All three destroy themselves
 * when their timer runs out; bolt materials and the glow texture are built once and shared.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TaldaRo;

/// One Plasma Rifle bolt: flies straight ahead at bolt speed. Only the authoritative bolt looks for hits
/// and deals damage; when it hits a body, a wall or runs out of time, the rifle is told where it ended.
/// Other copies fly on their own until the impact arrives or they time out.
public class PlasmaBolt : MonoBehaviour
{
    /// <summary>
    /// Used as the sweep radius for hit tests, the trail's start width and vertex spacing, and the
    /// distance an impact point is pushed off a wall.
    /// </summary>
    private const float HitRadius = 0.05f;

    private static readonly Color Cyan = new(0.25f, 0.85f, 1f);

    private PlasmaRifle rifle;
    private int id;
    private bool authority;
    private float age;
    private bool done;
    private PlayerAvatar shooter;

    /// <summary>
    /// Read from Settings on every access, so a changed value also applies to bolts already in
    /// flight.
    /// </summary>
    internal static int Damage => Settings.PlasmaDamage.Value;
    internal static float Speed => Settings.PlasmaBoltSpeed.Value;
    private static float Lifetime => Settings.PlasmaBoltLifetime.Value;

    /// Shared unlit material for the bolt's glow and trail.
    private static Material glowMaterial;
    private static Material GlowMaterial
    {
        get
        {
            // Built on first use and shared by every bolt. If the shader is not found it stays
            // null, the next call tries again, and renderers keep their default material.
            if (glowMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                glowMaterial = shader != null ? new Material(shader) : null;
            }
            return glowMaterial;
        }
    }

    /// Collider-less sphere tinted through a property block.
    private static GameObject GlowSphere(string name, Transform parent, Vector3 scale, Color color)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        go.name = name;
        // DestroyImmediate removes the sphere's collider at once rather than at the end of the
        // frame.
        DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localScale = scale;
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        if (GlowMaterial != null)
        {
            renderer.sharedMaterial = GlowMaterial;
        }
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        MaterialPropertyBlock block = new();
        // A property block lets every sphere share one material while each has its own tint and
        // alpha.
        block.SetColor("_Color", color);
        renderer.SetPropertyBlock(block);
        return go;
    }

    internal static PlasmaBolt Spawn(PlasmaRifle rifle, int id, Vector3 position, Quaternion rotation, bool authority)
    {
        GameObject go = new("HWP Plasma Bolt " + id);
        go.transform.SetPositionAndRotation(position, rotation);
        // Stretched along local z, the flight direction, so the glow reads as a streak.
        GlowSphere("Glow", go.transform, new Vector3(0.07f, 0.07f, 0.32f), new Color(Cyan.r, Cyan.g, Cyan.b, 0.75f));
        GlowSphere("Core", go.transform, new Vector3(0.035f, 0.035f, 0.24f), Color.white);
        Light light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = Cyan;
        light.range = 2.5f;
        light.intensity = 3f;
        TrailRenderer trail = go.AddComponent<TrailRenderer>();
        trail.time = 0.06f;
        trail.startWidth = HitRadius;
        trail.endWidth = 0f;
        trail.minVertexDistance = HitRadius;
        if (GlowMaterial != null)
        {
            trail.sharedMaterial = GlowMaterial;
        }
        trail.startColor = new Color(Cyan.r, Cyan.g, Cyan.b, 0.8f);
        trail.endColor = new Color(Cyan.r, Cyan.g, Cyan.b, 0f);
        trail.shadowCastingMode = ShadowCastingMode.Off;
        PlasmaBolt bolt = go.AddComponent<PlasmaBolt>();
        bolt.rifle = rifle;
        bolt.id = id;
        bolt.authority = authority;
        // The holder is resolved once at spawn, so every player test uses whoever held the rifle
        // when it fired.
        bolt.shooter = ProjectileHits.Holder(rifle != null ? rifle.PhysGrabObject : null);
        return bolt;
    }

    private void FixedUpdate()
    {
        if (done)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        age += dt;
        Vector3 position = transform.position;
        // The segment swept this tick: at a speed of 40 and a step of 0.02 s, delta is 0.8 m
        // forward.
        Vector3 delta = transform.forward * Speed * dt;
        if (authority)
        {
            PhysGrabObject owner = rifle != null ? rifle.PhysGrabObject : null;
            bool hitWorld = ProjectileHits.World(position, delta, HitRadius, owner, out RaycastHit hit);
            // The wall distance is passed to the player test; with no wall hit it is
            // float.MaxValue. A player hit is checked first and wins over the wall.
            float worldDistance = hitWorld ? Vector3.Distance(position, hit.point) : float.MaxValue;
            if (ProjectileHits.Player(position, delta, HitRadius, worldDistance, shooter, out PlayerAvatar player, out Vector3 playerPoint))
            {
                ProjectileHits.HurtPlayer(player, Damage, playerPoint);
                Finish(playerPoint);
                return;
            }
            else if (hitWorld)
            {
                ProjectileHits.HurtEnemy(hit.collider, Damage, delta.normalized);
                // Pulled back along the surface normal by HitRadius, so the flash sits 0.05 m in
                // front of the wall.
                Finish(hit.point + (hit.normal * HitRadius));
                return;
            }
            else if (age >= Lifetime)
            {
                // A timeout ends at the current position, before this tick's move.
                Finish(position);
                return;
            }
        }
        else if (age >= Lifetime + 1f)
        {
            if (rifle != null)
            {
                rifle.Forget(id);
            }
            Destroy(gameObject);
            return;
        }
        // The bolt moves only when no check ended it, so a hitting tick leaves it at the segment
        // start.
        transform.position = position + delta;
    }

    private void Finish(Vector3 position)
    {
        // Setting done first makes every later FixedUpdate return at once. With a rifle present,
        // this method leaves the bolt object in place and shows no flash.
        done = true;
        if (rifle != null)
        {
            rifle.HostImpact(id, position);
        }
        else
        {
            SpawnImpactFlash(position);
            Destroy(gameObject);
        }
    }

    internal static void SpawnImpactFlash(Vector3 position)
    {
        // The object initializer sets the position; the flash's Awake builds everything else.
        new GameObject("HWP Plasma Impact") { transform = { position = position } }.AddComponent<PlasmaImpactFlash>();
    }
}

/// Short flash where a bolt ended.
internal class PlasmaImpactFlash : MonoBehaviour
{
    private const float Duration = 0.18f;

    private static readonly Color Cyan = new(0.25f, 0.85f, 1f);

    private float t;
    private Light flash;
    private MeshRenderer ball;
    private MaterialPropertyBlock block;

    private void Awake()
    {
        flash = gameObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = Cyan;
        flash.range = 3f;
        flash.intensity = 5f;
        GameObject ballGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        DestroyImmediate(ballGo.GetComponent<Collider>());
        ballGo.transform.SetParent(transform, false);
        ball = ballGo.GetComponent<MeshRenderer>();
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            // Each flash owns its own material, unlike the bolt, and OnDestroy removes it.
            ball.sharedMaterial = new Material(shader);
        }
        ball.shadowCastingMode = ShadowCastingMode.Off;
        block = new MaterialPropertyBlock();
        // Calling Update once here gives the first rendered frame its start scale, colour and
        // light.
        Update();
    }

    private void Update()
    {
        t += Time.deltaTime;
        // k runs from 0 to 1 over 0.18 s. At t = 0.09, k = 0.5, which gives scale 0.23, alpha 0.4
        // and intensity 2.5.
        float k = Mathf.Clamp01(t / Duration);
        ball.transform.localScale = Vector3.one * Mathf.Lerp(0.06f, 0.4f, k);
        block.SetColor("_Color", new Color(Cyan.r, Cyan.g, Cyan.b, 0.8f * (1f - k)));
        ball.SetPropertyBlock(block);
        flash.intensity = 5f * (1f - k);
        if (k >= 1f)
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        // The material is null when the shader was not found, so there is nothing to destroy.
        if (ball != null && ball.sharedMaterial != null)
        {
            Destroy(ball.sharedMaterial);
        }
    }
}

/// Short glowing puff that follows the muzzle.
internal class PlasmaMuzzleGlow : MonoBehaviour
{
    private const float Duration = 0.16f;

    private static readonly Color Blue = new(0.25f, 0.6f, 1f);

    private static Texture2D gradient;
    private static Material material;

    internal static void Spawn(Transform muzzle)
    {
        // The muzzle is assigned after AddComponent, so Awake's first LateUpdate sees it as null.
        // The initializer has already placed the object at the muzzle.
        new GameObject("HWP Plasma Muzzle Glow") { transform = { position = muzzle.position } }
            .AddComponent<PlasmaMuzzleGlow>().muzzle = muzzle;
    }

    /// Round gradient: a hot white center that shades into blue with a darker blue rim.
    private static Texture2D Gradient
    {
        get
        {
            if (gradient != null)
            {
                return gradient;
            }
            const int size = 64;
            Texture2D tex = new(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "HWP Plasma Glow"
            };
            Color white = new(0.85f, 0.95f, 1f);
            Color deep = new(0.1f, 0.3f, 1f);
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to -1..1, and r is the distance from the centre, clamped
                    // to 1. The colour is full Blue at r = 0.45 and reaches deep at r = 1. Alpha
                    // is (1 - r)^1.8: about 0.29 at r = 0.5, and 0 at the corners.
                    float px = (x + 0.5f) / size * 2f - 1f;
                    float py = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Clamp01(Mathf.Sqrt(px * px + (py * py)));
                    Color c = Color.Lerp(white, Blue, Mathf.SmoothStep(0f, 1f, r / 0.45f));
                    c = Color.Lerp(c, deep, Mathf.Clamp01((r - 0.45f) / 0.55f));
                    c.a = Mathf.Pow(1f - r, 1.8f);
                    pixels[(y * size) + x] = c;
                }
            }
            tex.SetPixels(pixels);
            // The second argument marks the texture non-readable, so its CPU copy can be freed
            // after upload.
            tex.Apply(false, true);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return gradient = tex;
        }
    }

    private static Material Material
    {
        get
        {
            if (material != null)
            {
                return material;
            }
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                // Returning without caching lets a later call try the shader again.
                return null;
            }
            Material mat = new(shader)
            {
                mainTexture = Gradient,
                name = "HWP Plasma Glow"
            };
            UnityEngine.Object.DontDestroyOnLoad(mat);
            return material = mat;
        }
    }

    private float t;
    private Transform muzzle;
    private Transform quad;
    private Light glowLight;
    private MeshRenderer quadRenderer;
    private MaterialPropertyBlock block;

    private void Awake()
    {
        glowLight = gameObject.AddComponent<Light>();
        glowLight.type = LightType.Point;
        glowLight.color = Blue;
        glowLight.range = 3f;
        glowLight.intensity = 4f;
        GameObject quadGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quadGo.name = "Glow";
        DestroyImmediate(quadGo.GetComponent<Collider>());
        quadGo.transform.SetParent(transform, false);
        quad = quadGo.transform;
        quadRenderer = quadGo.GetComponent<MeshRenderer>();
        if (Material != null)
        {
            quadRenderer.sharedMaterial = Material;
        }
        quadRenderer.shadowCastingMode = ShadowCastingMode.Off;
        quadRenderer.receiveShadows = false;
        block = new MaterialPropertyBlock();
        LateUpdate();
    }

    private void LateUpdate()
    {
        t += Time.deltaTime;
        float k = Mathf.Clamp01(t / Duration);
        // The fade is quadratic: at half the duration k = 0.5 and activity is still 0.75, then it
        // drops quickly.
        float activity = 1f - (k * k);
        if (muzzle != null)
        {
            transform.position = muzzle.position;
        }
        Camera cam = Camera.main;
        if (cam != null)
        {
            // This turns the quad's +z away from the camera, so its visible -z face points at the
            // viewer.
            quad.rotation = Quaternion.LookRotation(quad.position - cam.transform.position, cam.transform.up);
        }
        // The size grows fastest at first: at k = 0.25, sqrt gives 0.5 and the scale is 0.30.
        quad.localScale = Vector3.one * Mathf.Lerp(0.22f, 0.38f, Mathf.Sqrt(k));
        block.SetColor("_Color", new Color(1f, 1f, 1f, activity));
        quadRenderer.SetPropertyBlock(block);
        glowLight.intensity = 4f * activity;
        if (k >= 1f)
        {
            Destroy(gameObject);
        }
    }
}
