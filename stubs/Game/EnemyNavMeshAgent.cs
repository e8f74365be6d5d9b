// Stand-in for the host game's EnemyNavMeshAgent: drives an enemy's NavMeshAgent at the speed the enemy wants.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

// Each frame Update writes the enemy's own speed (DefaultSpeed, or an override for a while) into the agent, as the
// game does; the plug-in's slow then scales it in postfixes on Update, OverrideAgent and UpdateAgent. Those three
// are kept from inlining so that the Harmony patches take.
// (Stand-in enemies stand still, so the speed is only ever read, by the plug-in and tests.)
public class EnemyNavMeshAgent : MonoBehaviour
{
    // Read by name by the plug-in.
    public NavMeshAgent Agent;

    // The enemy's own walking speed. (The game's methods also take an acceleration; the stand-in's agent has
    // only a speed, so the accelerations are accepted and not used.)
    public float DefaultSpeed = 3.5f;

    private float overrideTimer;
    private float overrideSpeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (overrideTimer > 0f)
        {
            overrideTimer = Mathf.Max(0f, overrideTimer - Time.deltaTime);
        }
        Apply();
    }

    // Walks at this speed for `time` seconds, then back to the enemy's own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
        Apply();
    }

    // Changes the enemy's own speed (an override still running keeps precedence until it ends).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAgent(float speed, float acceleration)
    {
        DefaultSpeed = speed;
        Apply();
    }

    private void Apply()
    {
        if (Agent == null)
        {
            return;
        }
        bool overridden = overrideTimer > 0f;
        Agent.speed = overridden ? overrideSpeed : DefaultSpeed;
    }
}
