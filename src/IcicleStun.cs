/*
 * Keeps one hidden, inactive copy of a melee weapon's hurt-collider object and, on each Apply
 * call, spawns a small configured copy of it at a world position. Init must run first; if it
 * fails, template stays null and Apply does nothing. Apply clones the template, shrinks its root
 * colliders to a small trigger, strips damage, kill, ignore-list and event settings, then
 * activates it with two ways of removing it.
 */
using UnityEngine;

namespace TaldaRo
{
    /// <summary>
    /// Icicle detonation stun. Clones the sledgehammer's HurtCollider object
    /// as a template. Each impact spawns a copy with damage, kills and the death
    /// pit cleared and the same self-destruct timer the sledgehammer uses.
    /// </summary>
    internal static class IcicleStun
    {
        private const float Radius = 0.3f;
        private static GameObject template;

        internal static void Init()
        {
            // The two resource paths are tried in turn; if neither loads, source stays null and
            // Init returns with template null.
            GameObject prefab = Resources.Load<GameObject>("Items/Item Melee Sledge Hammer");
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>("Items/Item Melee Sledgehammer");
            }
            // Passing true also finds a HurtCollider on a disabled child.
            HurtCollider source = prefab != null ? prefab.GetComponentInChildren<HurtCollider>(true) : null;
            if (source == null)
            {
                Plugin.Log.LogWarning("Sledgehammer not found; icicles won't stun.");
                return;
            }

            GameObject holder = new GameObject("TaldaRo.IcicleStunTemplate");
            // Because the holder is inactive, the clone placed under it is inactive in the
            // hierarchy and its components do not wake up.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;

            // Clone the hurt collider's GameObject and drop its children.
            template = Object.Instantiate(source.gameObject, holder.transform);
            template.name = "HWP Icicle Stun";
            // The template is also inactive itself, so every copy made from it starts inactive
            // until Apply activates it.
            template.SetActive(false);
            foreach (Transform child in template.transform)
            {
                // Destroy is deferred to the end of the frame, so removing children inside this
                // loop does not disturb it.
                Object.Destroy(child.gameObject);
            }

            Plugin.Log.LogInfo(string.Format("Icicle stun copied from the sledgehammer: enemy stun {0} ({1}s), ", source.enemyStun, source.enemyStunTime)
                + string.Format("player tumble {0}s, stun {1}s.", source.playerTumbleTime, source.playerStunTime));
        }

        internal static void Apply(Vector3 position)
        {
            if (template == null)
            {
                return;
            }

            GameObject impact = Object.Instantiate(template, position, Quaternion.identity);
            // Instantiate copies the template's local scale, so it is reset here to keep Radius in
            // world units.
            impact.transform.localScale = Vector3.one;
            // Only colliders on the root object are resized; its children were destroyed in Init.
            foreach (Collider c in impact.GetComponents<Collider>())
            {
                c.isTrigger = true;
                if (c is SphereCollider s)
                {
                    s.center = Vector3.zero;
                    s.radius = Radius;
                }
                else if (c is BoxCollider b)
                {
                    b.center = Vector3.zero;
                    // A box edge of 2 × 0.3 = 0.6 matches the sphere's diameter.
                    b.size = Vector3.one * Radius * 2f;
                }
                else if (c is CapsuleCollider cap)
                {
                    cap.center = Vector3.zero;
                    cap.radius = Radius;
                    // With height equal to the diameter (0.6), the capsule is effectively a sphere
                    // of radius 0.3.
                    cap.height = Radius * 2f;
                }
            }

            HurtCollider hurtCollider = impact.GetComponent<HurtCollider>();
            if (hurtCollider == null)
            {
                // Without a HurtCollider there is nothing to configure, so the copy is removed.
                Object.Destroy(impact);
                return;
            }

            // No damage, no kills, no death pit; the stun settings stay as copied.
            hurtCollider.enemyDamage = 0;
            hurtCollider.playerDamage = 0;
            hurtCollider.playerKill = false;
            hurtCollider.enemyKill = false;
            hurtCollider.deathPit = false;
            hurtCollider.enemyHost = null;
            if (hurtCollider.ignoreObjects != null)
            {
                hurtCollider.ignoreObjects.Clear();
            }
            if (hurtCollider.ignorePlayers != null)
            {
                hurtCollider.ignorePlayers.Clear();
            }

            // Empty the clone's event lists so no sledgehammer logic comes along.
            hurtCollider.onImpactAny = new UnityEngine.Events.UnityEvent();
            hurtCollider.onImpactEnemy = new UnityEngine.Events.UnityEvent();
            hurtCollider.onImpactPlayer = new UnityEngine.Events.UnityEvent();
            hurtCollider.onImpactPhysObject = new UnityEngine.Events.UnityEvent();

            hurtCollider.hasTimer = true;
            // The 0.15 second timer is the primary removal; Destroy after 1.0 second below is a
            // backstop.
            hurtCollider.timer = 0.15f;
            hurtCollider.destroyOnTimerEnd = true;

            // Activation comes last, so the components first run with the cleared values already
            // set.
            impact.SetActive(true);
            Object.Destroy(impact, 1.0f);
        }
    }
}
