// Stand-in for the host game's PlayerHealth: a player's health between 0 and its maximum, hurt and healed by others.
using System;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    // Read by name by the plug-in (the Healing Wand skips players at full health).
    public int health = 100;
    public int maxHealth = 100;

    // Seconds left during which hurts are ignored (InvincibleSet).
    private float invincibleTimer;

    private PlayerAvatar avatar;

    private void Awake()
    {
        avatar = GetComponent<PlayerAvatar>();
    }

    private void Update()
    {
        if (invincibleTimer > 0f)
        {
            invincibleTimer = Mathf.Max(0f, invincibleTimer - Time.deltaTime);
        }
    }

    // Damage dealt to this player by something else (a weapon, an enemy). savingGrace keeps a last point of
    // health instead of killing. enemyIndex (-1 for none) and the last flag only tell the game who did it; the
    // stand-in has no use for them.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByOther)
    {
        if (damage <= 0 || health <= 0 || invincibleTimer > 0f || Dead)
        {
            return;
        }
        int floor = savingGrace && health > 1 ? 1 : 0;
        health = Math.Max(floor, health - damage);
        Console.Out.WriteLine($"[game] {Name} took {damage} damage ({health}/{maxHealth})");
        if (health <= 0 && avatar != null)
        {
            avatar.PlayerDeath();
        }
    }

    // Healing from someone else; never above the maximum, and a dead player cannot be healed back.
    // The flag asks for the heal effect, which the stand-in does not draw.
    public void HealOther(int amount, bool effect)
    {
        if (amount <= 0 || Dead)
        {
            return;
        }
        health = Math.Min(maxHealth, health + amount);
    }

    // Ignores hurts for this many seconds from now; a shorter call does not cut a longer one short.
    public void InvincibleSet(float time)
    {
        invincibleTimer = Mathf.Max(invincibleTimer, time);
    }

    private bool Dead => avatar != null && avatar.deadSet;

    private string Name => avatar != null ? avatar.playerName : name;
}
