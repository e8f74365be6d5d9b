/*
 * Moves a fireball forward each physics step at the configured speed. Only the copy with authority
 * tests for hits: it sweeps for the world first, then for players no farther than that world hit.
 * A player hit takes precedence, a world hit damages any enemy collider, and reaching the lifetime
 * bursts the ball in place. Burst hands the impact to the wand through HostImpact, or explodes and
 * removes the ball itself when there is no wand. Copies without authority only fly, then tell the
 * wand to forget their id and remove themselves.
 */
using UnityEngine;

namespace TaldaRo
{
    /// <summary>
    /// A fireball in flight. On the side with authority it moves forward each
    /// physics step, hurts the first player or enemy it hits and bursts there,
    /// or bursts after its lifetime; elsewhere it only flies and is cleaned up
    /// a little after its lifetime.
    /// </summary>
    public class Fireball : MonoBehaviour
    {
        /// <summary>
        /// Radius of the swept hit tests.
        /// </summary>
        private const float HitRadius = 0.08f;

        private ChargedWand wand;

        /// <summary>
        /// Shared with the wand to identify this ball in HostImpact and Forget.
        /// </summary>
        private int id;

        private bool authority;

        private float age;

        /// <summary>
        /// Set on burst so the ball stops moving and testing while the impact is handled.
        /// </summary>
        private bool done;

        /// <summary>
        /// Holder of the wand when the ball spawned, passed to the player check. Null without a
        /// wand.
        /// </summary>
        private PlayerAvatar caster;

        /// <summary>
        /// Read from the settings on every access.
        /// </summary>
        internal static int DirectDamage => Settings.EmberDirectDamage.Value;
        internal static float Speed => Settings.EmberFireballSpeed.Value;
        private static float Lifetime => Settings.EmberFireballLifetime.Value;

        internal static Fireball Spawn(
            ChargedWand wand,
            int id,
            Vector3 position,
            Quaternion rotation,
            bool authority)
        {
            var ball = FireballFx.Create(
                "HWP Fireball " + id, position, rotation, true).gameObject.AddComponent<Fireball>();
            ball.wand = wand;
            ball.id = id;
            ball.authority = authority;
            ball.caster = ProjectileHits.Holder(wand != null ? wand.PhysGrabObject : null);
            return ball;
        }

        private void FixedUpdate()
        {
            if (done)
            {
                return;
            }
            var delta = Time.fixedDeltaTime;
            age += delta;

            var start = transform.position;
            var move = transform.forward * Speed * delta;
            if (authority)
            {
                var wandGrab = wand != null ? wand.PhysGrabObject : null;
                // The wand's own grab object is passed to the world test. The world hit's distance
                // limits the player test, so a player behind a wall is not hit.
                var hitWorld = ProjectileHits.World(start, move, HitRadius, wandGrab, out var worldHit);
                var limit = hitWorld ? Vector3.Distance(start, worldHit.point) : float.MaxValue;
                if (ProjectileHits.Player(start, move, HitRadius, limit, caster, out var victim, out var point))
                {
                    ProjectileHits.HurtPlayer(victim, DirectDamage, point);
                    // Player bursts are pulled back 0.1 along the flight path, and world bursts
                    // are pushed 0.1 off the surface.
                    Burst(point - move.normalized * 0.1f);
                    return;
                }
                if (hitWorld)
                {
                    ProjectileHits.HurtEnemy(worldHit.collider, DirectDamage, move.normalized);
                    Burst(worldHit.point + worldHit.normal * 0.1f);
                    return;
                }
                if (age >= Lifetime)
                {
                    Burst(start);
                    return;
                }
            }
            else if (age >= Lifetime + 1.5f)
            {
                if (wand != null)
                {
                    wand.Forget(id);
                }
                Destroy(gameObject);
                return;
            }
            // Reached only when nothing hit, so the ball never moves into a target.
            transform.position = start + move;
        }

        private void Burst(Vector3 position)
        {
            // With a wand, the wand handles the impact; without one, the ball explodes in place
            // and destroys itself.
            done = true;
            if (wand != null)
            {
                wand.HostImpact(id, position);
            }
            else
            {
                Explode(position);
                Destroy(gameObject);
            }
        }

        // The wand's fire sound plays at the explosion; a ball that lost its wand bursts silently.
        internal static void Explode(Vector3 position, Sound sound = null)
        {
            // The second argument is 60% of the splash radius, clamped to 0.3–3. A radius of 2
            // gives 1.2.
            var radius = Settings.EmberSplashRadius.Value;
            RocketExplosion.SpawnSmall(
                position,
                Mathf.Clamp(radius * 0.6f, 0.3f, 3f),
                radius,
                Settings.EmberSplashDamage.Value,
                Settings.EmberKnockback.Value);
            sound?.Play(position, 1f, 1f, 1f, 1f);
        }
    }
}
