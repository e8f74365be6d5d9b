/*
 * Swept hit tests and direct damage for projectiles that move a short step each physics tick.
 * World sphere-casts one step against the world and enemy layers and skips the launcher's own
 * colliders. Player then checks the player list with a capsule-against-segment test, capped at the
 * world hit's distance, so a wall shields the players behind it. HurtPlayer and HurtEnemy apply
 * contact damage. Private game state (enemy health, the player disabled and dead flags) is read
 * through reflection fields resolved once when the class loads.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TaldaRo
{
    // Impact detection for slow projectiles: casts against the world and enemy layers and
    // damages what it hits directly.
    internal static class ProjectileHits
    {
        private const float PlayerRadius = 0.4f;
        private const float PlayerHeight = 1.6f;

        private static readonly FieldInfo EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
        private static readonly FieldInfo DisabledField = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo DeadField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");

        /// <summary>
        /// A field that reflection could not find reads as false, so without it every player counts
        /// as neither disabled nor dead.
        /// </summary>
        private static bool Flag(FieldInfo field, object target) =>
            field != null && (bool)field.GetValue(target);

        /// <summary>A real player that can still be hit, healed or loaded: active, not disabled, not dead.</summary>
        internal static bool Alive(PlayerAvatar p)
        {
            return p != null && p.gameObject.activeInHierarchy
                && !Flag(DisabledField, p) && !Flag(DeadField, p);
        }

        // World geometry and enemies, exactly the mask the game uses for vision obstruction.
        internal static int Mask =>
            SemiFunc.LayerMaskGetVisionObstruct().value | LayerMask.GetMask("Enemy");

        /// <summary>
        /// The avatar of the first player in the grab list, or null when the object is missing or
        /// nobody holds it; used to keep the shooter out of contact hits.
        /// </summary>
        internal static PlayerAvatar Holder(PhysGrabObject pgo)
        {
            if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0
                && pgo.playerGrabbing[0] != null)
            {
                return pgo.playerGrabbing[0].playerAvatar;
            }
            return null;
        }

        // Closest world hit along the step that is not part of the launcher itself.
        internal static bool World(Vector3 from, Vector3 step, float radius, PhysGrabObject self, out RaycastHit best)
        {
            best = default;
            float closest = float.MaxValue;
            // All hits along the step are gathered rather than only the first, so colliders of the
            // launcher itself can be filtered out before the nearest remaining one is picked;
            // trigger colliders are ignored.
            RaycastHit[] hits = Physics.SphereCastAll(from, radius, step.normalized, step.magnitude,
                Mask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null)
                {
                    continue;
                }
                if (self != null && hit.collider.GetComponentInParent<PhysGrabObject>() == self)
                {
                    continue;
                }
                // Unity reports a collider that already overlaps the sphere at the start with
                // distance 0 and point zero; such a hit counts as distance 0 and gets the cast
                // origin as its point, so it wins and detonation happens where the projectile
                // already is.
                float distance = hit.distance <= 0 && hit.point == Vector3.zero ? 0f : hit.distance;
                if (distance < closest)
                {
                    closest = distance;
                    best = hit;
                    if (hit.point == Vector3.zero)
                    {
                        best.point = from;
                    }
                }
            }
            // True only if a collider other than the launcher was hit; best stays default
            // otherwise.
            return closest < float.MaxValue;
        }

        // The nearest player (other than the shooter) whose body segment comes within reach of
        // the step, no farther than maxDistance.
        internal static bool Player(Vector3 from, Vector3 step, float radius, float maxDistance,
            PlayerAvatar shooter, out PlayerAvatar hitPlayer, out Vector3 point)
        {
            hitPlayer = null;
            point = default;
            // Starting at maxDistance means a player is taken only if the contact point is
            // strictly nearer than the world hit; passing float.MaxValue searches with no wall at
            // all.
            float closest = maxDistance;
            Vector3 end = from + step;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                // Same exclusions as Alive except the active check, plus players with no health
                // component, since HurtPlayer calls into it.
                if (player == null || player == shooter || player.playerHealth == null
                    || Flag(DisabledField, player) || Flag(DeadField, player))
                {
                    continue;
                }
                // The body axis runs from 0.4 to 1.2 above the avatar's origin; swollen by
                // PlayerRadius on every side it forms a capsule reaching from 0 to 1.6.
                Vector3 feet = player.transform.position + (Vector3.up * PlayerRadius);
                Vector3 head = player.transform.position + (Vector3.up * 1.2f);
                ClosestPoints(from, end, feet, head, out Vector3 rayPoint, out Vector3 bodyPoint);
                // A hit needs the two segments within both radii together: with the rocket's 0.07
                // that is 0.47, so a step passing 0.45 from the body axis hits and one passing 0.5
                // misses.
                float reach = PlayerRadius + radius;
                if ((rayPoint - bodyPoint).sqrMagnitude > reach * reach)
                {
                    continue;
                }
                // Distance is measured to the point on the step, not to the player, so among
                // several players the one the projectile reaches first along its path wins.
                float distance = Vector3.Distance(from, rayPoint);
                if (distance < closest)
                {
                    closest = distance;
                    hitPlayer = player;
                    point = rayPoint;
                }
            }
            return hitPlayer != null;
        }

        internal static void HurtPlayer(PlayerAvatar player, int damage, Vector3 point)
        {
            try
            {
                // Exceptions from the game's damage call are logged and swallowed so a failed hit
                // cannot stop the caller's detonation that follows.
                player.playerHealth.HurtOther(damage, point, false, -1, false);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Direct hit on player failed: {exception}");
            }
        }

        internal static void HurtEnemy(Collider hitCollider, int damage, Vector3 direction)
        {
            // Detonations with no collider (player hits, lifetime ends) pass null here and so deal
            // no enemy contact damage.
            if (hitCollider == null)
            {
                return;
            }
            EnemyRigidbody rigidbody = hitCollider.GetComponentInParent<EnemyRigidbody>();
            // The EnemyRigidbody link to its Enemy is tried first; without one the parent chain is
            // searched for an Enemy directly.
            Enemy enemy = rigidbody != null ? rigidbody.enemy : hitCollider.GetComponentInParent<Enemy>();
            if (enemy == null)
            {
                // Anything that is not an enemy gets a TargetDummyHit message with damage and
                // direction packed as four floats; objects with no such receiver ignore it.
                hitCollider.SendMessageUpwards("TargetDummyHit",
                    new float[] { damage, direction.x, direction.y, direction.z },
                    SendMessageOptions.DontRequireReceiver);
                return;
            }
            // Health comes from the private Health field when reflection found it, and from a
            // child search otherwise or when the field holds nothing.
            EnemyHealth health = EnemyHealthField != null ? EnemyHealthField.GetValue(enemy) as EnemyHealth : null;
            if (health == null)
            {
                health = enemy.GetComponentInChildren<EnemyHealth>();
            }
            if (health != null)
            {
                health.Hurt(damage, direction);
            }
        }

        // Closest points between segments a-b and c-d.
        private static void ClosestPoints(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            out Vector3 onFirst, out Vector3 onSecond)
        {
            // s and t are the positions along a-b and c-d, each kept in 0..1; a segment whose
            // squared length is at most 1e-8 is treated as a single point.
            Vector3 first = b - a;
            Vector3 second = d - c;
            Vector3 offset = a - c;
            float firstLengthSq = Vector3.Dot(first, first);
            float secondLengthSq = Vector3.Dot(second, second);
            float secondDotOffset = Vector3.Dot(second, offset);
            float s;
            float t;
            // The first segment is a point: t is the projection of a onto c-d, clamped, or 0 if
            // both are points.
            if (firstLengthSq <= 1e-08f)
            {
                s = 0f;
                t = secondLengthSq > 1e-08f ? Mathf.Clamp01(secondDotOffset / secondLengthSq) : 0f;
            }
            else
            {
                float firstDotOffset = Vector3.Dot(first, offset);
                // The second segment is a point: s is the projection of c onto a-b, clamped.
                if (secondLengthSq <= 1e-08f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-firstDotOffset / firstLengthSq);
                }
                else
                {
                    float firstDotSecond = Vector3.Dot(first, second);
                    // The denominator is zero for parallel segments; s then starts at 0 and t is
                    // found for that point.
                    float denominator = (firstLengthSq * secondLengthSq) - (firstDotSecond * firstDotSecond);
                    s = denominator > 1e-08f
                        ? Mathf.Clamp01(((firstDotSecond * secondDotOffset) - (firstDotOffset * secondLengthSq)) / denominator)
                        : 0f;
                    t = ((firstDotSecond * s) + secondDotOffset) / secondLengthSq;
                    // When t falls outside c-d it is clamped to the nearer end and s recomputed
                    // for that end. Example: a=(0,0,0), b=(2,0,0), c=(1,1,0), d=(1,3,0) gives
                    // s=0.5 and t=-0.5, so t becomes 0 and s stays 0.5, yielding (1,0,0) and
                    // (1,1,0), one unit apart.
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-firstDotOffset / firstLengthSq);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((firstDotSecond - firstDotOffset) / firstLengthSq);
                    }
                }
            }
            onFirst = a + (first * s);
            onSecond = c + (second * t);
        }
    }
}
