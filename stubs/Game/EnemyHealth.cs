// Stand-in for the host game's EnemyHealth: an enemy's health; at 0 the enemy dies and leaves the level.
using System;
using UnityEngine;

public class EnemyHealth : MonoBehaviour
{
    public int health = 200;
    // Read by name by the plug-in, which stops targeting dead enemies.
    public bool dead;

    private Enemy enemy;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    // Damage from a hit travelling along hurtDirection (the stand-in does not knock enemies back).
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0)
        {
            return;
        }
        health = Math.Max(0, health - damage);
        Console.Out.WriteLine($"[game] {EnemyName} took {damage} damage ({health} left)");
        if (health == 0)
        {
            Death();
        }
    }

    // The game despawns a dead enemy: it no longer counts as spawned and its object goes inactive, so nothing
    // targets, sees or hits it any more.
    private void Death()
    {
        dead = true;
        EnemyParent parent = enemy != null ? enemy.EnemyParent : GetComponentInParent<EnemyParent>();
        if (parent != null)
        {
            parent.Spawned = false;
        }
        Console.Out.WriteLine($"[game] {EnemyName} died");
        gameObject.SetActive(false);
    }

    private string EnemyName
    {
        get
        {
            EnemyParent parent = enemy != null ? enemy.EnemyParent : null;
            return parent != null && !string.IsNullOrEmpty(parent.enemyName) ? parent.enemyName : name;
        }
    }
}
