// Stand-in for the host game's ParticleScriptExplosion and its preset: an explosion that hurts what is within its size.
using System.Collections.Generic;
using UnityEngine;

// The look of an explosion (particles, sounds) in the game. The stand-in draws and plays nothing, so the preset
// carries no settings; the plug-in only copies it from the explosive grenade and checks it is there.
public class ExplosionPresetStandIn : ScriptableObject
{
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPresetStandIn explosionPreset;

    // How hard forceMulti 1 shoves the local player (with PlayerController.BodyMass 10: 4 m/s).
    private const float ForcePerMulti = 40f;

    // An explosion at position, reaching `size` metres. Unless only the effect is asked for, every player within
    // reach takes `damage` and every enemy `enemyDamage`, and the local player is shoved away by forceMulti. The
    // sound and camera-shake arguments belong to the effect, which the stand-in does not play.
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti,
        bool onlyParticleEffect, bool disableSound, float cameraShakeMultiplier, float cameraShakeDistance)
    {
        if (onlyParticleEffect || size <= 0f)
        {
            return;
        }
        var done = new HashSet<Object>();
        foreach (Collider found in Physics.OverlapSphere(position, size, ~0, QueryTriggerInteraction.Collide))
        {
            if (found == null)
            {
                continue;
            }
            HurtCollider.Resolve(found, out PlayerAvatar player, out Enemy enemy, out PhysGrabObject _);
            if (player != null && done.Add(player))
            {
                HitPlayer(player, position, damage, forceMulti);
            }
            else if (enemy != null && done.Add(enemy) && enemyDamage > 0)
            {
                EnemyHealth health = enemy.Health != null ? enemy.Health : enemy.GetComponent<EnemyHealth>();
                Vector3 at = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
                if (health != null)
                {
                    health.Hurt(enemyDamage, (at - position).normalized);
                }
            }
        }
    }

    private static void HitPlayer(PlayerAvatar player, Vector3 position, int damage, float forceMulti)
    {
        if (player.deadSet)
        {
            return;
        }
        if (damage > 0 && player.playerHealth != null)
        {
            player.playerHealth.HurtOther(damage, position, false, -1, false);
        }
        if (forceMulti > 0f && player == PlayerAvatar.instance && PlayerController.instance != null)
        {
            Vector3 away = player.transform.position + Vector3.up * 0.9f - position;
            away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up;
            PlayerController.instance.ForceImpulse(away * (ForcePerMulti * forceMulti));
        }
    }
}
