using UnityEngine;

namespace TaldaRo;

/// <summary>
/// A Frost Wand icicle: flies straight until it hits a wall, an enemy or a player, hurts
/// whoever it hit (an enemy is also frozen and stunned for a moment), and then shatters
/// into a burst of ice on the spot. Only the side with authority runs its hits.
/// </summary>
public class Icicle : MonoBehaviour
{
    const float HitRadius = 0.05f;

    FrostWand wand;
    int id;
    bool authority;
    float age;
    bool done;
    PlayerAvatar caster;

    /// <summary>
    /// Without a wand, the damage falls back to the setting.
    /// </summary>
    int Damage => wand != null ? wand.IcicleDamage : Settings.FrostIcicleDamage.Value;
    static float Speed => Settings.FrostIcicleSpeed.Value;
    static float Lifetime => Settings.FrostIcicleLifetime.Value;

    // the icicle's cold glow
    static readonly Color Cyan = new Color(0.4f, 0.85f, 1f);

    // the ice model with a cold glow about it
    internal static GameObject CreateVisual(string name)
    {
        var shell = new GameObject(name);
        var mesh = WandBuilder.IcicleModel;
        if (mesh != null)
            MeshLibrary.Attach(mesh, shell.transform, "Mesh", WandBuilder.MaterialTemplate, default);
        else
            Plugin.Log.LogWarning("Icicle model not loaded; icicles have no visuals.");
        var glow = shell.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = Cyan;
        glow.range = 1.2f;
        glow.intensity = 0.8f;
        return shell;
    }

    internal static Icicle Spawn(FrostWand wand, int id, Vector3 position, Quaternion rotation, bool authority)
    {
        var shell = CreateVisual("HWP Icicle " + id);
        shell.transform.SetPositionAndRotation(position, rotation);   // pointy end out the barrel
        // a thin trail of cold sparks streaming off the tip
        var trail = shell.AddComponent<TrailRenderer>();
        trail.time = 0.12f;
        trail.startWidth = HitRadius;
        trail.endWidth = 0f;
        // These match the hit radius, so the trail is as wide as the icicle's hit sweep.
        trail.minVertexDistance = HitRadius;
        if (FireballFx.Glow != null) trail.sharedMaterial = FireballFx.Glow;
        trail.startColor = new Color(0.75f, 0.95f, 1f, 0.6f);
        trail.endColor = new Color(0.4f, 0.85f, 1f, 0f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var ice = shell.AddComponent<Icicle>();
        ice.wand = wand;
        ice.id = id;
        ice.authority = authority;
        ice.caster = ProjectileHits.Holder(wand != null ? wand.PhysGrabObject : null);
        return ice;
    }

    void FixedUpdate()
    {
        if (done) return;
        float dt = Time.fixedDeltaTime;
        age += dt;
        var pos = transform.position;
        var delta = transform.forward * Speed * dt;

        if (authority)
        {
            var held = wand != null ? wand.PhysGrabObject : null;
            bool world = ProjectileHits.World(pos, delta, HitRadius, held, out var worldHit);
            // The world distance limits the player check, so a player behind a wall is not hit.
            float worldDist = world ? Vector3.Distance(pos, worldHit.point) : float.MaxValue;
            if (ProjectileHits.Player(pos, delta, HitRadius, worldDist, caster, out var victim, out var at))
            {
                ProjectileHits.HurtPlayer(victim, Damage, at);
                Finish(at);
                return;
            }
            else if (world)
            {
                // The icicle hurts whatever it hit; the freeze and stun below apply only to a live
                // target.
                ProjectileHits.HurtEnemy(worldHit.collider, Damage, delta.normalized);
                var target = LightningTargets.Of(worldHit.collider);
                // An enemy set alight within the elemental grace resists the freeze and stun.
                if (target != null && !LightningTargets.IsDead(target) && Elements.CanIce(target))
                {
                    float secs = Settings.FrostStunSeconds.Value;
                    // a failed freeze must not stop the stun
                    try { target.Freeze(secs); }
                    catch (System.Exception e) { Plugin.Log.LogWarning($"Icicle freeze failed: {e}"); }
                    LightningTargets.Stun(target, secs);
                }
                // The impact point is pushed 3 cm off the surface, so the shatter is not inside
                // the wall.
                Finish(worldHit.point + worldHit.normal * 0.03f);
                return;
            }
            else if (age >= Lifetime)
            {
                Finish(pos);   // never struck: splinters in the air
                return;
            }
        }
        else if (age >= Lifetime + 1.5f)
        {
            if (wand != null) wand.Forget(id);   // the host's impact never showed up
            Destroy(gameObject);
            return;
        }
        transform.position = pos + delta;
    }

    void Finish(Vector3 position)
    {
        // This is set first, so FixedUpdate never runs a second hit while the wand handles the
        // impact.
        done = true;
        if (wand != null)
        {
            wand.HostImpact(id, position);   // the wand handles the impact
        }
        else
        {
            IceShatter.Spawn(position);
            IcicleStun.Apply(position);
            // With no wand, the impact is done here and the nearest enemy is encased.
            IceEncasement.Encase(Elements.IcicleImpact(position), null, Settings.FrostStunSeconds.Value);
            Destroy(gameObject);
        }
    }
}

/// <summary>
/// A burst of ice splinters and a little cyan flash: what happens when an icicle hits
/// something.
/// </summary>
internal class IceShatter : MonoBehaviour
{
    const float Duration = 0.6f;
    float t;
    Light flash;

    internal static void Spawn(Vector3 position)
    {
        new GameObject("HWP Ice Shatter") { transform = { position = position } }.AddComponent<IceShatter>();
    }

    void Awake()
    {
        flash = gameObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(0.5f, 0.9f, 1f);
        flash.range = 2f;
        flash.intensity = 3f;
        var ps = gameObject.AddComponent<ParticleSystem>();
        // The system starts playing as it is added, so it is stopped and cleared before its
        // settings change, then played again.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.duration = 0.1f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.04f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.97f, 1f), new Color(0.4f, 0.85f, 1f));
        main.gravityModifier = 1f;   // splinters fall; it's ice
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var e = ps.emission;
        e.rateOverTime = 0f;
        // It is one burst of 18 particles with no steady emission; the 0.6 s lifetime covers the
        // longest particle at 0.5 s.
        e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)18) });
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.03f;
        var r = GetComponent<ParticleSystemRenderer>();
        if (FireballFx.Glow != null) r.sharedMaterial = FireballFx.Glow;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
    }

    void Update()
    {
        t += Time.deltaTime;
        // The flash fades from 3 to 0 over its first 0.15 s.
        if (flash != null) flash.intensity = 3f * Mathf.Clamp01(1f - t / 0.15f);
        if (t >= Duration) Destroy(gameObject);
    }
}
