/*
 * A single rocket that moves itself in FixedUpdate rather than through physics. On the host each
 * step casts ahead for world and player hits, applies contact damage and hands the detonation to
 * its launcher, which explodes it on every client by id. On other clients it only moves and waits
 * to be removed, or removes itself after a grace period. The mesh and material come from
 * RocketLauncherBuilder; the trail material is made per rocket and freed in OnDestroy.
 */
using UnityEngine;

namespace TaldaRo
{
    // One flying rocket: the rocket-head mesh off the shooter's launcher, with a hot exhaust
    // trail, flying straight and slow from the muzzle. Contact damage and the world-hit cast
    // are resolved on the host; cosmetic copies on other clients destroy themselves when the
    // lifetime runs out or the host runs the explosion.
    public class RocketProjectile : MonoBehaviour
    {
        /// <summary>
        /// Radius of the swept sphere and of the player reach test.
        /// </summary>
        private const float HitRadius = 0.07f;

        private RocketLauncher launcher;
        private int id;
        private bool authority;
        private float age;
        /// <summary>
        /// Set by Detonate so a rocket left waiting for the explosion RPC to destroy it runs no
        /// further steps.
        /// </summary>
        private bool done;
        /// <summary>
        /// Whoever held the launcher at spawn; the player test skips them so the rocket cannot hit
        /// its own shooter.
        /// </summary>
        private PlayerAvatar shooter;

        internal static int ContactDamage => Settings.RocketContactDamage.Value;

        internal static RocketProjectile Spawn(RocketLauncher launcher, int id, Vector3 position,
            Quaternion rotation, bool authority)
        {
            MeshLibrary.Model model = RocketLauncherBuilder.RocketModel;
            if (model == null)
            {
                Plugin.Log.LogWarning("Rocket model not loaded; rocket has no visuals.");
            }
            var go = new GameObject("HWP Rocket " + id);
            go.transform.SetPositionAndRotation(position, rotation);
            if (model != null)
            {
                // The mesh is offset by minus the chambered rocket's center, so that center lands
                // on this object's origin, which OnShot placed at the same point in the launcher.
                MeshLibrary.Attach(model, go.transform, "Mesh",
                    RocketLauncherBuilder.MaterialTemplate, -RocketLauncherBuilder.LoadedRocketCenter);
            }

            // Exhaust behind the warhead: a warm point light and a short fading trail.
            var exhaust = new GameObject("Exhaust");
            exhaust.transform.SetParent(go.transform, false);
            exhaust.transform.localPosition = new Vector3(0f, 0f, -0.3f);
            var light = exhaust.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = 3f;
            light.intensity = 3f;
            var trail = exhaust.AddComponent<TrailRenderer>();
            trail.time = 0.35f;
            trail.startWidth = 0.09f;
            trail.endWidth = 0.25f;
            trail.minVertexDistance = 0.05f;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                // Without the shader the trail keeps its default material; with it, a new material
                // is made for this rocket alone.
                trail.material = new Material(shader);
            }
            trail.startColor = new Color(1f, 0.75f, 0.45f, 0.9f);
            trail.endColor = new Color(0.55f, 0.55f, 0.55f, 0f);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var projectile = go.AddComponent<RocketProjectile>();
            projectile.launcher = launcher;
            projectile.id = id;
            projectile.authority = authority;
            projectile.shooter = ProjectileHits.Holder(launcher != null ? launcher.PhysGrabObject : null);
            return projectile;
        }

        private void FixedUpdate()
        {
            if (done)
            {
                return;
            }
            float step = Time.fixedDeltaTime;
            age += step;
            Vector3 from = transform.position;
            // Example: at speed 20 and a 0.02 s fixed step the rocket covers 0.4 per tick, and the
            // casts sweep exactly that segment.
            Vector3 travel = transform.forward * RocketLauncher.RocketSpeed * step;

            if (authority)
            {
                PhysGrabObject self = launcher != null ? launcher.PhysGrabObject : null;
                bool hitWorld = ProjectileHits.World(from, travel, HitRadius, self, out RaycastHit worldHit);
                // The world hit's distance caps the player search, so a player behind a wall is
                // ignored while one in front of it is hit first.
                float worldDistance = hitWorld ? Vector3.Distance(from, worldHit.point) : float.MaxValue;
                if (ProjectileHits.Player(from, travel, HitRadius, worldDistance, shooter,
                    out PlayerAvatar playerHit, out Vector3 point))
                {
                    ProjectileHits.HurtPlayer(playerHit, ContactDamage, point);
                    // The explosion is pulled 0.15 back along the flight path here, and for world
                    // hits pushed 0.15 out along the surface normal, so the blast starts in open
                    // space.
                    Detonate(point - (travel.normalized * 0.15f), null, travel.normalized);
                    return;
                }
                if (hitWorld)
                {
                    Detonate(worldHit.point + (worldHit.normal * 0.15f), worldHit.collider, travel.normalized);
                    return;
                }
                if (age >= RocketLauncher.RocketLifetime)
                {
                    // The lifetime ran out without a hit, so the rocket explodes where it is.
                    Detonate(from, null, travel.normalized);
                    return;
                }
            }
            else if (age >= RocketLauncher.RocketLifetime + 1.5f)
            {
                // Cosmetic copy missed its exploded RPC (e.g. it arrived at a lagging client).
                if (launcher != null)
                {
                    // A cosmetic copy gets 1.5 s past the lifetime before it removes itself and
                    // its dictionary entry.
                    launcher.Forget(id);
                }
                Object.Destroy(gameObject);
                return;
            }

            // Reached only when nothing detonated, so the rocket never moves into what it hit.
            transform.position = from + travel;
        }

        private void Detonate(Vector3 position, Collider hitCollider, Vector3 direction)
        {
            done = true;
            // Only world hits pass a collider, so only they deal enemy contact damage; player and
            // timeout detonations pass null.
            ProjectileHits.HurtEnemy(hitCollider, ContactDamage, direction);
            if (launcher != null)
            {
                // The launcher explodes the rocket on every client and destroys this object
                // through its dictionary; without a launcher the explosion runs locally and the
                // rocket removes itself.
                launcher.HostExplode(id, position);
                return;
            }
            RocketExplosion.Spawn(position);
            Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Each rocket builds its own trail material, so it goes with the rocket.
            TrailRenderer trail = GetComponentInChildren<TrailRenderer>();
            if (trail != null && trail.sharedMaterial != null)
            {
                Object.Destroy(trail.sharedMaterial);
            }
        }
    }
}
