using UnityEngine;

namespace TaldaRo;

/// <summary>
/// A plasma bolt: flies along its ray, dies at a wall or a body. Only
/// `authority` instances (the host's) hurt anything: the client-side
/// instances of a network bolt just live out their short time.
/// </summary>
public class PlasmaBolt : MonoBehaviour
{
    /// <summary>
    /// Settings are read on every access, so changes reach bolts already in flight.
    /// </summary>
    internal static int Damage => Settings.PlasmaDamage.Value;
    internal static float Speed => Settings.PlasmaBoltSpeed.Value;
    private static float Lifetime => Settings.PlasmaBoltLifetime.Value;
    const float HitRadius = 0.05f;

    private PlasmaRifle rifle;
    private int id;
    private bool authority;
    private float age;
    private bool done;
    // Holder of the rifle when the bolt was fired; the bolt never hits them.
    private PlayerAvatar shooter;

    private static readonly Color Cyan = new(0.25f, 0.85f, 1f);

    static Material glowMaterial;
    private static Material GlowMaterial
    {
        get
        {
            // Null when the shader is missing; the spheres and trail then keep their default
            // material.
            if (glowMaterial == null)
            {
                var shader = Shader.Find("Sprites/Default");
                glowMaterial = shader != null ? new Material(shader) : null;
            }
            return glowMaterial;
        }
    }

    private static GameObject GlowSphere(string name, Transform parent, Vector3 scale, Color color)
    {
        var obj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        obj.name = name;
        // Removed at once so the bolt's own casts and physics never meet its visuals.
        Object.DestroyImmediate(obj.GetComponent<Collider>());
        obj.transform.SetParent(parent, false);
        obj.transform.localScale = scale;
        var rend = obj.GetComponent<MeshRenderer>();
        if (GlowMaterial != null) rend.sharedMaterial = GlowMaterial;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        // A property block gives each sphere its colour while every bolt shares one material.
        var mpb = new MaterialPropertyBlock();
        mpb.SetColor("_Color", color);
        rend.SetPropertyBlock(mpb);
        return obj;
    }

    internal static PlasmaBolt Spawn(PlasmaRifle rifle, int id, Vector3 position, Quaternion rotation, bool authority)
    {
        var go = new GameObject("HWP Plasma Bolt " + id);
        go.transform.SetPositionAndRotation(position, rotation);
        // Stretched along local z, the flight direction.
        GlowSphere("Glow", go.transform, new Vector3(0.07f, 0.07f, 0.32f),
            new Color(Cyan.r, Cyan.g, Cyan.b, 0.75f));
        GlowSphere("Core", go.transform, new Vector3(0.035f, 0.035f, 0.24f), Color.white);

        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = Cyan;
        light.range = 2.5f;
        light.intensity = 3f;

        var trail = go.AddComponent<TrailRenderer>();
        trail.time = 0.06f;
        trail.startWidth = 0.05f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.05f;
        if (GlowMaterial != null) trail.sharedMaterial = GlowMaterial;
        trail.startColor = new Color(Cyan.r, Cyan.g, Cyan.b, 0.8f);
        trail.endColor = new Color(Cyan.r, Cyan.g, Cyan.b, 0f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var bolt = go.AddComponent<PlasmaBolt>();
        bolt.rifle = rifle;
        bolt.id = id;
        bolt.authority = authority;
        // The shooter is fixed at spawn, so the holder stays exempt even if the rifle changes
        // hands mid-flight.
        bolt.shooter = ProjectileHits.Holder(rifle != null ? rifle.PhysGrabObject : null);
        return bolt;
    }

    private void FixedUpdate()
    {
        if (done) return;
        var dt = Time.fixedDeltaTime;
        age += dt;
        var from = transform.position;
        // Distance per fixed step, e.g. 30 m/s × 0.02 s = 0.6 m.
        var move = transform.forward * Speed * dt;

        // Only the host copy tests hits. Client copies fly until one second past Lifetime.
        if (authority)
        {
            var own = rifle != null ? rifle.PhysGrabObject : null;
            var wall = ProjectileHits.World(from, move, HitRadius, own, out var wallHit);
            var wallDist = wall ? Vector3.Distance(from, wallHit.point) : float.MaxValue;
            // Players count only when nearer than the wall, so someone standing in front of a wall
            // takes the hit.
            if (ProjectileHits.Player(from, move, HitRadius, wallDist, shooter, out var foe, out var playerPoint))
            {
                ProjectileHits.HurtPlayer(foe, Damage, playerPoint);
                Finish(playerPoint);
                return;
            }
            if (wall)
            {
                // A wall hit also tries to hurt an enemy owning that collider.
                ProjectileHits.HurtEnemy(wallHit.collider, Damage, move.normalized);
                // The flash sits 5 cm off the surface, along its normal.
                Finish(wallHit.point + wallHit.normal * 0.05f);
                return;
            }
            if (age >= Lifetime) { Finish(from); return; }
        }
        else if (age >= Lifetime + 1f)
        {
            // Client copy outlived its time: vanish locally without an impact effect.
            if (rifle != null) rifle.Forget(id);
            Destroy(gameObject);
            return;
        }
        // Moves only on steps with no hit.
        transform.position = from + move;
    }

    private void Finish(Vector3 position)
    {
        // Set first so later FixedUpdates stop even if the object is not destroyed at once.
        done = true;
        // With a rifle, impact and removal go through it. Without one, the flash is local only.
        if (rifle != null) rifle.HostImpact(id, position);
        else { SpawnImpactFlash(position); Destroy(gameObject); }
    }

    /// <summary>Local impact flash; used directly when the rifle is already gone.</summary>
    internal static void SpawnImpactFlash(Vector3 position)
    {
        var flash = new GameObject("HWP Plasma Impact") { transform = { position = position } };
        flash.AddComponent<PlasmaImpactFlash>();
    }
}
