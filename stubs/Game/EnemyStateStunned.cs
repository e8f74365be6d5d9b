// Stand-in for the host game's EnemyStateStunned: an enemy's stunned state, which lasts for a set time.
using UnityEngine;

public class EnemyStateStunned : MonoBehaviour
{
    // Whether the enemy is stunned now, and for how many more seconds.
    public bool stunned;
    public float stunTimer;

    // Stunned for exactly this long from now; Set(0) ends a stun (the plug-in does that when fire thaws an enemy).
    public void Set(float time)
    {
        stunTimer = Mathf.Max(0f, time);
        stunned = stunTimer > 0f;
    }

    private void Update()
    {
        if (!stunned)
        {
            return;
        }
        stunTimer -= Time.deltaTime;
        if (stunTimer <= 0f)
        {
            stunTimer = 0f;
            stunned = false;
        }
    }
}
