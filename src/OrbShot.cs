using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// The Orb Cannon's fired shot: a pink glowing ball that flies straight ahead, bursts on the
/// first thing it meets or at the end of its life, and splashes its damage around it (the large
/// orb without the splash).
/// </summary>
public class OrbShot : MonoBehaviour
{
    /// <summary>
    /// A private field read through reflection. If it is not found, the held-item check is skipped.
    /// </summary>
    static readonly FieldInfo HeldField = AccessTools.Field(typeof(PhysGrabObject), "grabbed");

    OrbCannon cannon;
    /// <summary>
    /// Must match the cannon's record of this shot for HostImpact and Forget.
    /// </summary>
    int id;
    OrbCannon.Kind kind;
    float speed;
    float radius;
    float age;
    /// <summary>
    /// Only the authority copy tests hits and bursts. Other copies just fly until the cannon
    /// handles the impact or their grace time runs out.
    /// </summary>
    bool authority;
    bool done;
    PlayerAvatar shooter;

    internal static OrbShot Spawn(OrbCannon cannon, int id, OrbCannon.Kind kind, Vector3 position,
        Quaternion rotation, float speed, float radius, bool authority, PlayerAvatar shooter)
    {
        var go = new GameObject("HWP Orb " + id);
        go.transform.SetPositionAndRotation(position, rotation);

        //The soul orb's own model, cloned (no valuable/physics/scripts in it); plain glow if it lacks one
        OrbFx.OrbModel(go.transform, "Orb", kind == OrbCannon.Kind.Large ? 2 : 0, radius * 2f);
        OrbFx.GlowBall(go.transform, "Orb Glow", radius * 1.3f);

        //The pink atmosphere: a halo, a light and a trail, all following the ball.
        var halo = SoftGlow.Create(go.transform, Vector3.zero, "Orb Halo");
        halo.SetColor(new Color(OrbCannon.Pink.r, OrbCannon.Pink.g, OrbCannon.Pink.b, 0.6f));
        halo.SetSize(radius * 5f);

        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = OrbCannon.Pink;
        light.range = kind == OrbCannon.Kind.Large ? 5f : 2.5f;
        light.intensity = 4f;
        light.shadows = LightShadows.None;

        var trail = go.AddComponent<TrailRenderer>();
        trail.time = kind == OrbCannon.Kind.Large ? 0.5f : 0.3f;
        trail.startWidth = radius * 1.6f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.04f;
        if (OrbFx.Unlit != null)
            trail.sharedMaterial = OrbFx.Unlit;
        trail.startColor = new Color(1f, 0.5f, 0.82f, 0.85f);
        trail.endColor = new Color(1f, 0.3f, 0.7f, 0f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var shot = go.AddComponent<OrbShot>();
        shot.cannon = cannon;
        shot.id = id;
        shot.kind = kind;
        shot.speed = speed;
        shot.radius = radius;
        shot.authority = authority;
        shot.shooter = shooter;
        return shot;
    }

    void FixedUpdate()
    {
        if (done)
            return;

        var dt = Time.fixedDeltaTime;
        age += dt;
        var from = transform.position;
        var step = transform.forward * speed * dt;

        if (authority)
        {
            var self = cannon != null ? cannon.PhysGrabObject : null;
            // Example: a 0.3 m large orb collides as a 0.15 m ball, so it fits through gaps its
            // visuals overlap.
            var worldRadius = Mathf.Min(radius, 0.15f);          //the ball's radius, capped at 15 cm

            //The world first; a player counts only if nearer than the world hit.
            var worldHit = WorldHit(from, step, worldRadius, self, out var hit);
            // With no world hit the limit is MaxValue, so any player on the path counts.
            var worldDist = worldHit ? Vector3.Distance(from, hit.point) : float.MaxValue;

            if (ProjectileHits.Player(from, step, worldRadius, worldDist, shooter, out var player, out var where))
            {
                // Backed off 5 cm against the flight so the burst is not placed inside the player.
                Burst(where - step.normalized * 0.05f, null, player, step.normalized);
                return;
            }

            if (worldHit)
            {
                // Pushed 5 cm off the surface along its normal so the burst sits in front of the
                // wall.
                Burst(hit.point + hit.normal * 0.05f, hit.collider, null, step.normalized);
                return;
            }

            //Out of lifetime: it detonates where it is.
            if (age >= Settings.OrbLifetime.Value)
            {
                Burst(from, null, null, step.normalized);
                return;
            }
        }
        else if (age >= Settings.OrbLifetime.Value + 1.5f)
        {
            //The host's impact never came: let it go
            if (cannon != null)
                cannon.Forget(id);
            Destroy(gameObject);
            return;
        }

        // Moves only after the checks, so a burst happens at the pre-step position or on the path,
        // never beyond it.
        transform.position = from + step;
        travelled += step.magnitude;
    }

    /// <summary>The nearest collider the swept ball meets this step, skipping this cannon, players
    /// and held items (enemies count even while held). Until the ball is armed, only enemies and
    /// scenery without a PhysGrabObject count, and never an overlap at the ball's start.</summary>
    bool WorldHit(Vector3 from, Vector3 step, float r, PhysGrabObject self, out RaycastHit best)
    {
        best = default;
        var bestDist = float.MaxValue;
        // Not armed until 0.6 m from the muzzle, so the ball does not burst on whatever it spawns
        // next to.
        var armed = travelled >= ArmDistance;
        foreach (var h in Physics.SphereCastAll(from, r, step.normalized, step.magnitude,
                     ProjectileHits.Mask, QueryTriggerInteraction.Ignore))
        {
            var col = h.collider;
            if (col == null)
                continue;

            //This cannon's own parts
            var grab = col.GetComponentInParent<PhysGrabObject>();
            if (self != null && grab == self)
                continue;

            //Never a player, by component as well as by layer
            if (col.GetComponentInParent<PlayerAvatar>() != null || col.GetComponentInParent<PlayerController>() != null
                || LayerMask.LayerToName(col.gameObject.layer).StartsWith("Player"))
                continue;

            //Enemies are shootable even while grabbed; held items are not.
            var isEnemy = col.GetComponentInParent<EnemyRigidbody>() != null
                       || col.GetComponentInParent<Enemy>() != null;
            if (!isEnemy && grab != null && HeldField != null && (bool)HeldField.GetValue(grab))
                continue;

            //An overlap at the start of the sweep reports distance 0 and a zero point.
            var startOverlap = h.distance <= 0f && h.point == Vector3.zero;
            // Before arming, start overlaps and grabbable non-enemy objects are ignored.
            if (!armed && (startOverlap || (!isEnemy && grab != null)))
                continue;

            var d = startOverlap ? 0f : h.distance;
            if (d < bestDist)
            {
                bestDist = d;
                best = h;
                if (startOverlap)
                    best.point = from;
            }
        }
        // Logged only for hits within 1.5 m of leaving.
        if (bestDist < float.MaxValue && travelled < 1.5f && Settings.OrbDebugLog.Value)
            Plugin.Log.LogInfo($"Orb Cannon: {kind} orb hit '{best.collider.name}' (layer "
                + $"{LayerMask.LayerToName(best.collider.gameObject.layer)}, "
                + $"under '{best.collider.transform.root.name}') only {travelled + bestDist:0.00} m after leaving.");
        return bestDist < float.MaxValue;
    }

    const float ArmDistance = 0.6f;

    float travelled;

    /// <summary>Detonates here: hurts what it hit, splashes around (not the large orb), and hands
    /// the impact to the cannon, or removes the ball if there is none.</summary>
    void Burst(Vector3 at, Collider hitCollider, PlayerAvatar hitPlayer, Vector3 dir)
    {
        // Set first so FixedUpdate does nothing more even while the object still exists.
        done = true;
        var big = kind == OrbCannon.Kind.Large;
        var damage = big ? Settings.OrbBigDamage.Value
            : Settings.OrbBurstDamage.Value;
        // Shared with Splash so the direct target is not damaged a second time.
        var hit = new HashSet<UnityEngine.Object>();
        if (hitPlayer != null)
        {
            ProjectileHits.HurtPlayer(hitPlayer, damage, at);
            hit.Add(hitPlayer);
        }
        else if (hitCollider != null)
        {
            ProjectileHits.HurtEnemy(hitCollider, damage, dir);
            hit.Add(EnemyKey(hitCollider));
        }

        // The large orb has no splash, only the direct hit.
        if (!big)
            Splash(at, damage, dir, hit);

        if (Settings.OrbDebugLog.Value)
            Plugin.Log.LogInfo($"Orb Cannon: {kind} orb burst at {at}"
                + (hitPlayer != null ? $", hit {SafeName(hitPlayer)}" : hitCollider != null ? $", hit '{hitCollider.name}'" : "")
                + $", {hit.Count} target(s) damaged.");

        if (cannon != null)
            cannon.HostImpact(id, kind, at);
        else
            Destroy(gameObject);
    }

    /// <summary>Splash damage around the detonation: enemies and other hittable things in the
    /// radius (not items, valuables or players), then living players within reach.</summary>
    void Splash(Vector3 at, int damage, Vector3 dir, HashSet<UnityEngine.Object> damaged)
    {
        var splashR = Settings.OrbBurstSplashRadius.Value;
        if (splashR <= 0f)
            return;

        // Unlike the flight sweep, this includes triggers and the PhysGrabObject layer.
        foreach (var col in Physics.OverlapSphere(at, splashR,
                     ProjectileHits.Mask | LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Collide))
        {
            if (col == null)
                continue;
            if (col.GetComponentInParent<ItemAttributes>() != null
                || col.GetComponentInParent<ValuableObject>() != null)
                continue;
            var key = EnemyKey(col);
            if (damaged.Contains(key))
                continue;

            //Players are hurt below, once each
            var isEnemy = col.GetComponentInParent<EnemyRigidbody>() != null
                            || col.GetComponentInParent<Enemy>() != null;
            // Anything that is neither an enemy nor a player is also hurt. Players are handled
            // only in the loop below.
            var other = !isEnemy && col.GetComponentInParent<PlayerAvatar>() == null;
            if (isEnemy || other)
            {
                // Keyed by EnemyKey, so an enemy with several colliders is hurt once.
                damaged.Add(key);
                ProjectileHits.HurtEnemy(col, damage, dir);
            }
        }

        // Players are tested by distance, not colliders, and the shooter is included.
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!ProjectileHits.Alive(player) || damaged.Contains(player))
                continue;
            if (!player.gameObject.activeInHierarchy)
                continue;
            //the body as a segment from 0.4 m to 1.2 m above the feet, 0.4 m thick
            var feet = player.transform.position + Vector3.up * 0.4f;
            var head = player.transform.position + Vector3.up * 1.2f;
            var closest = ClosestOnSegment(feet, head, at);
            // Example: a 2 m splash reaches a player whose body segment comes within 2.4 m of the
            // burst.
            if ((closest - at).sqrMagnitude > (splashR + 0.4f) * (splashR + 0.4f))
                continue;
            damaged.Add(player);
            ProjectileHits.HurtPlayer(player, damage, at);
        }
    }

    /// <summary>The identity a collider's thing dedups by: its rigidbody's enemy, else its Enemy,
    /// else its root.</summary>
    static UnityEngine.Object EnemyKey(Collider c)
    {
        var rb = c.GetComponentInParent<EnemyRigidbody>();
        if (rb != null && rb.enemy != null)
            return rb.enemy;
        var enemy = c.GetComponentInParent<Enemy>();
        if (enemy != null)
            return enemy;
        // Falls back to the root, so all colliders of one object share a key.
        return c.transform.root;
    }

    /// <summary>The point on segment a→b closest to p.</summary>
    static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        var ab = b - a;
        // A zero-length segment returns a.
        var t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return a + ab * t;
    }

    static string SafeName(PlayerAvatar p)
    {
        // If the name lookup throws, the object's own name is used, or "?" when there is no
        // player.
        try { return SemiFunc.PlayerGetName(p); } catch { return p != null ? p.name : "?"; }
    }
}
