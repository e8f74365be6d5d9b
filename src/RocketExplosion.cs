/*
 * Explosions for rockets and smaller projectiles, built from two game assets that Init loads once.
 * A persistent ParticleScriptExplosion borrows the explosive grenade's preset for the visual
 * burst, and an inactive clone of the pulse grenade's hurt collider serves as the template every
 * blast copies. Spawn draws the burst and then the two-ring rocket blast; SpawnBlastOnly,
 * SpawnSmall and EnemyHit combine effect and damage in other ways. Blast is the shared step that
 * copies the template, sizes its sphere and fills in the damage fields. Until Init has run, or if
 * an asset was missing, the effect or the damage part is skipped with a log entry.
 */
using HarmonyLib;
using UnityEngine;

namespace TaldaRo
{
    // Shared detonation pieces for the rockets: the explosive grenade's burst effect, plus a
    // damage blast built from a copy of the pulse grenade's hurt collider.
    internal static class RocketExplosion
    {
        /// <summary>
        /// Lives on a hidden object that survives scene loads, so one instance serves every
        /// explosion.
        /// </summary>
        private static ParticleScriptExplosion effects;
        /// <summary>
        /// Kept inactive so Blast can copy it and set the copy's fields before its components
        /// start.
        /// </summary>
        private static GameObject hurtTemplate;

        internal static float SplashRadius => Settings.RocketSplashRadius.Value;
        /// <summary>
        /// Settings are read on every access, so a config change applies to the next blast; the
        /// core ring is always half the splash radius, e.g. 3 for a splash of 6.
        /// </summary>
        internal static float CloseRadius => SplashRadius / 2f;
        internal static int EdgeDamage => Settings.RocketSplashEdgeDamage.Value;
        internal static int CloseDamage => Settings.RocketSplashCloseDamage.Value;
        internal static float Knockback => Settings.RocketSplashKnockback.Value;

        internal static void Init()
        {
            var host = new GameObject("TaldaRo.Explosions");
            Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;

            GameObject grenade = Resources.Load<GameObject>("Items/Item Grenade Explosive");
            ParticleScriptExplosion source = grenade != null
                ? grenade.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
            // Added even when the grenade is missing; the callers check the preset, so a component
            // without one just draws nothing.
            effects = host.AddComponent<ParticleScriptExplosion>();
            if (source != null)
            {
                effects.explosionPreset = source.explosionPreset;
            }
            else
            {
                Plugin.Log.LogWarning("Explosive grenade not found; rockets will explode without the usual effect.");
            }

            GameObject pulse = Resources.Load<GameObject>("Items/Item Grenade Shockwave");
            ItemGrenadeShockwave pulseGrenade = pulse != null ? pulse.GetComponent<ItemGrenadeShockwave>() : null;
            HurtCollider prefab = pulseGrenade != null && pulseGrenade.shockwavePrefab != null
                ? pulseGrenade.shockwavePrefab.GetComponentInChildren<HurtCollider>(true) : null;
            if (prefab == null)
            {
                Plugin.Log.LogError("Pulse grenade hurt collider not found; rockets will do no splash damage.");
                return;
            }
            var holder = new GameObject("TaldaRo.HurtTemplate");
            // The holder is deactivated before the clone is made, so the clone is never active in
            // the hierarchy and its components never run on the template itself.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
            hurtTemplate = Object.Instantiate(prefab.gameObject, holder.transform);
            hurtTemplate.name = "HWP Rocket Blast";
            hurtTemplate.transform.localScale = Vector3.one;
            hurtTemplate.SetActive(false);
        }

        internal static void Spawn(Vector3 position)
        {
            try
            {
                if (effects != null && effects.explosionPreset != null)
                {
                    // Only the effect sits in this try, so a failing effect still leaves the blast
                    // to spawn below.
                    effects.Spawn(position, 1.4f, 0, 0, 0f, true, false, 1.2f, 12f);
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Rocket explosion effect failed: {exception}");
            }
            SpawnBlastOnly(position);
        }

        // The rocket's blast without its effect, for a caller that draws its own (the Orb Cannon's
        // large orb).
        internal static void SpawnBlastOnly(Vector3 position)
        {
            if (hurtTemplate == null)
            {
                Plugin.Log.LogWarning("Rocket blast template missing; no splash damage.");
                return;
            }
            try
            {
                // Edge damage and knockback over the whole radius; players are only thrown
                // around, not damaged, by the blast.
                Blast(position, SplashRadius, EdgeDamage, 0, Knockback, true);
                // Example: with close damage 100 and edge damage 40, the core ring adds 60, so an
                // enemy within half the radius takes 100 in total and one farther out takes 40; if
                // close damage is not above edge damage, only the edge ring exists.
                int remainder = CloseDamage - EdgeDamage;
                if (remainder > 0)
                {
                    // Higher damage only at the core: a second, smaller burst on top of the
                    // rim damage (same enemies get hurt twice close in; that is the point).
                    Blast(position, CloseRadius, remainder, 0, 0f, false);
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Rocket blast failed: {exception}");
            }
        }

        // A smaller blast for other projectiles: their own burst effect and their own damage.
        internal static void SpawnSmall(Vector3 position, float effectSize, float radius, int damage,
            float knockback)
        {
            try
            {
                if (effects != null && effects.explosionPreset != null)
                {
                    effects.Spawn(position, effectSize, 0, 0, 0f, true, false, 0.4f, 6f);
                }
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Explosion effect failed: {exception}");
            }

            if (hurtTemplate == null)
            {
                Plugin.Log.LogWarning("Blast template missing; no splash damage.");
                return;
            }
            try
            {
                // Unlike the rocket blast, this one damages players as well as enemies, by the
                // same amount, and pushes physics objects too.
                Blast(position, radius, damage, damage, knockback, true);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Blast failed: {exception}");
            }
        }

        // A blast that hurts and knocks back enemies only, for a hit that deals with players
        // itself (the Orb Cannon's shockwave).
        internal static void EnemyHit(Vector3 position, float radius, int damage, float force)
        {
            if (hurtTemplate == null)
            {
                Plugin.Log.LogWarning("Blast template missing; no splash damage.");
                return;
            }
            try
            {
                // With no player damage and push false, playerLogic and physLogic both stay off,
                // so only enemies are hurt and shoved.
                Blast(position, radius, damage, 0, force, false);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Blast failed: {exception}");
            }
        }

        private static void Blast(Vector3 position, float radius, int enemyDamage, int playerDamage, float force,
            bool push)
        {
            // Copying an inactive template gives an inactive copy, so every field below is set
            // before the HurtCollider wakes; SetActive(true) at the end starts it.
            var go = Object.Instantiate(hurtTemplate, position, Quaternion.identity);
            go.transform.localScale = Vector3.one;

            // Writing the sphere radius is what sizes the blast; a template without a sphere
            // collider keeps its original shape.
            var collider = go.GetComponent<SphereCollider>();
            if (collider != null)
            {
                collider.center = Vector3.zero;
                collider.radius = radius;
                collider.isTrigger = true;
            }
            HurtCollider hurt = go.GetComponent<HurtCollider>();
            hurt.enemyDamage = enemyDamage;
            hurt.enemyStun = false;
            hurt.enemyHitForce = force;
            hurt.enemyHitTorque = force;
            hurt.enemyLogic = true;
            // Players are handled only when the blast pushes or damages them, and never killed
            // outright.
            hurt.playerLogic = push || playerDamage > 0;
            hurt.playerKill = false;
            hurt.playerDamage = playerDamage;
            hurt.playerTumbleForce = force;
            hurt.playerTumbleTorque = force;
            hurt.playerHitForce = force;
            hurt.physLogic = push;
            hurt.physHitForce = force;
            hurt.physHitTorque = force;
            // The collider gets a 0.25 s timer flagged to destroy it when it ends; the one-second
            // Destroy below removes the object in any case.
            hurt.hasTimer = true;
            hurt.timer = 0.25f;
            hurt.destroyOnTimerEnd = true;
            go.SetActive(true);
            Object.Destroy(go, 1f);
        }
    }
}
