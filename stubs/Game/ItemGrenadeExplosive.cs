// Stand-in for the host game's ItemGrenadeExplosive: the explosive grenade's blast, through its ParticleScriptExplosion.
using UnityEngine;

public class ItemGrenadeExplosive : MonoBehaviour
{
    // The blast's reach in metres and what it does to players and enemies within it.
    public float explosionSize = 1.5f;
    public int playerDamage = 50;
    public int enemyDamage = 150;

    // Called by ItemGrenade when the grenade goes off.
    public void Explosion(Vector3 position)
    {
        ParticleScriptExplosion explosion = GetComponent<ParticleScriptExplosion>();
        if (explosion != null)
            explosion.Spawn(position, explosionSize, playerDamage, enemyDamage, 1f, false, false, 1f, 10f);
    }
}
