using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace TaldaRo;

// -----------------------------------------------------------------------------
// Status effects. An enemy is slowed by scaling the speed of his NavMeshAgent.
// The slowed speed is put back after the agent's Update, OverrideAgent and
// UpdateAgent, whenever something else has written over it. Master client only.
// -----------------------------------------------------------------------------

[HarmonyPatch]
internal static class EnemySlow
{
    private class State
    {
        // Time at which the slow ends.
        public float Until;
        // Speed multiplier while slowed.
        public float Factor;
        // The agent's speed before the slow.
        public float FullSpeed;
        /// <summary>
        /// The speed last written to the agent. While the agent's speed still matches it (within
        /// 0.001), nothing else has changed the speed since.
        /// </summary>
        public float Written;
        // Whether the slowed speed has been written to the agent.
        public bool Applied;
        public Enemy Enemy;
    }

    /// <summary>
    /// Keyed by the agent component, so each agent has at most one slow. Lookups by enemy have to
    /// scan the values.
    /// </summary>
    private static readonly Dictionary<EnemyNavMeshAgent, State> slowed = new Dictionary<EnemyNavMeshAgent, State>();

    private static readonly FieldInfo AgentField = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");
    private static readonly FieldInfo NavField = AccessTools.Field(typeof(Enemy), "NavMeshAgent");

    // Adds (or extends) a slow. The longer time is kept; the latest factor applies.
    internal static void Apply(Enemy enemy, float seconds, float factor)
    {
        // A zero or negative duration adds nothing. Only the master client or single player runs
        // the slow.
        if (enemy == null || seconds <= 0f || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // Uses the enemy's own agent field if the reflected field exists and is set; otherwise
        // searches the children.
        EnemyNavMeshAgent nav = NavField != null
            ? NavField.GetValue(enemy) as EnemyNavMeshAgent
            : null;
        if (nav == null)
        {
            nav = enemy.GetComponentInChildren<EnemyNavMeshAgent>();
        }

        if (nav == null)
        {
            // Nothing on the nav mesh to slow.
            Plugin.Log.LogInfo(
                $"Slow: {LightningTargets.Name(enemy)} doesn't walk on the nav mesh; not slowed.");
            return;
        }

        // Drop entries for enemies that are gone, restoring the speed of any
        // whose agent hasn't been destroyed yet.
        List<EnemyNavMeshAgent> stale = new List<EnemyNavMeshAgent>();
        foreach (KeyValuePair<EnemyNavMeshAgent, State> entry in slowed)
        {
            if (entry.Key == null || LightningTargets.Gone(entry.Value.Enemy))
            {
                stale.Add(entry.Key);
            }
        }
        // Entries are collected first and removed in a second loop, because removing from a
        // Dictionary while enumerating it throws.
        foreach (EnemyNavMeshAgent dead in stale)
        {
            NavMeshAgent agent = dead != null && AgentField != null
                ? AgentField.GetValue(dead) as NavMeshAgent
                : null;
            State gone = slowed[dead];
            // Restores the full speed only if the agent still holds the slowed value. If anything
            // else has written a speed since, that speed is left alone.
            if (agent != null && gone.Applied && Mathf.Abs(agent.speed - gone.Written) < 0.001f)
            {
                agent.speed = gone.FullSpeed;
            }
            slowed.Remove(dead);
        }

        if (LightningTargets.Gone(enemy))
        {
            // The target itself is gone; nothing to slow.
            return;
        }

        State state;
        if (!slowed.TryGetValue(nav, out state))
        {
            slowed[nav] = state = new State();
        }

        state.Enemy = enemy;
        // A slow with 3s left, hit by a 1s slow, keeps its 3s.
        state.Until = Mathf.Max(state.Until, Time.time + seconds);
        // A factor of 0 becomes 0.05, so the enemy is never fully stopped. A factor above 1
        // becomes 1, so a slow never speeds him up.
        state.Factor = Mathf.Clamp(factor, 0.05f, 1f);

        // Applied at once rather than waiting for the agent's next Update.
        Enforce(nav, state);
    }

    internal static bool IsSlowed(Enemy enemy)
    {
        if (enemy == null)
        {
            return false;
        }

        foreach (KeyValuePair<EnemyNavMeshAgent, State> entry in slowed)
        {
            if (entry.Value.Enemy == enemy && Time.time < entry.Value.Until)
            {
                return true;
            }
        }
        return false;
    }

    // Ends the slow on the enemy immediately.
    internal static void Clear(Enemy enemy)
    {
        if (enemy == null)
        {
            return;
        }

        // Enforce restores the captured speed and removes the entry once the time
        // has run out, or when the enemy is gone.
        foreach (KeyValuePair<EnemyNavMeshAgent, State> entry in new List<KeyValuePair<EnemyNavMeshAgent, State>>(slowed))
        {
            if (entry.Value.Enemy == enemy)
            {
                // An end time of 0 makes Enforce's time check pass, so it restores the speed and
                // drops the entry.
                entry.Value.Until = 0f;
                if (entry.Key != null)
                {
                    Enforce(entry.Key, entry.Value);
                }
                else
                {
                    slowed.Remove(entry.Key);
                }
            }
        }
    }

    // Keeps the slowed speed in place, restoring the full speed when the time is up
    // or the enemy has gone away.
    private static void Enforce(EnemyNavMeshAgent agent, State st)
    {
        NavMeshAgent nav = AgentField != null
            ? AgentField.GetValue(agent) as NavMeshAgent
            : null;
        if (nav == null)
        {
            return;
        }

        // An expired or gone entry is removed here, so the dictionary holds only live slows.
        if (Time.time >= st.Until || LightningTargets.Gone(st.Enemy))
        {
            if (st.Applied && Mathf.Abs(nav.speed - st.Written) < 0.001f)
            {
                nav.speed = st.FullSpeed;
            }
            slowed.Remove(agent);
            return;
        }

        // The speed was written over by something else (or not slowed yet):
        // take it as the full speed and slow it again.
        if (!st.Applied || Mathf.Abs(nav.speed - st.Written) > 0.001f)
        {
            // For example, an agent at 3.5 with factor 0.4 is written 1.4. If the game then sets
            // 5, the full speed becomes 5 and 2 is written.
            st.FullSpeed = nav.speed;
            st.Written = nav.speed * st.Factor;
            nav.speed = st.Written;
            st.Applied = true;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyNavMeshAgent), "Update")]
    private static void UpdatePostfix(EnemyNavMeshAgent __instance)
    {
        After(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyNavMeshAgent), "OverrideAgent")]
    private static void OverridePostfix(EnemyNavMeshAgent __instance)
    {
        After(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyNavMeshAgent), "UpdateAgent")]
    private static void UpdateAgentPostfix(EnemyNavMeshAgent __instance)
    {
        After(__instance);
    }

    private static void After(EnemyNavMeshAgent agent)
    {
        // Runs after every agent's Update, so it returns early when nothing is slowed.
        if (slowed.Count == 0 || agent == null)
        {
            return;
        }

        State st;
        if (slowed.TryGetValue(agent, out st))
        {
            Enforce(agent, st);
        }
    }
}
