using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace TaldaRo;

/// <summary>
/// Slowing a NavMesh-walking enemy to the given factor of its movement speed for the given time.
///
/// The slowed speed is written onto the enemy's <c>NavMeshAgent</c> after each of <c>EnemyNavMeshAgent.Update()</c>,
/// <c>OverrideAgent()</c> and <c>UpdateAgent()</c>, so the game's own speed writes don't undo it. When the speed changes
/// to something other than what we wrote, the new value is taken as the full speed and slowed again.
///
/// Enemies without an <c>EnemyNavMeshAgent</c> aren't slowed.
/// </summary>
[HarmonyPatch]
internal static class EnemySlow
{
    private class State
    {
        public Enemy Enemy;
        public float Until;
        /// <summary>
        /// Clamped so a slowed enemy never fully stops.
        /// </summary>
        public float Factor;          // fraction of full speed, clamped to [0.05, 1]
        public float FullSpeed;       // speed before our slow, restored when it ends
        public float Written;         // slowed speed we last wrote, to tell our own write apart from a new speed set by the game
        public bool Applied;
    }

    private static readonly Dictionary<EnemyNavMeshAgent, State> slowed = new Dictionary<EnemyNavMeshAgent, State>();
    private static readonly FieldInfo AgentField = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");
    private static readonly FieldInfo NavField = AccessTools.Field(typeof(Enemy), "NavMeshAgent");
    private const float MinSpeed = 0.05f;

    /// <summary>Host: start or refresh the slow.</summary>
    internal static void Apply(Enemy enemy, float seconds, float factor)
    {
        // Host only; non-positive durations are ignored.
        if (enemy == null || seconds <= 0f || !SemiFunc.IsMasterClientOrSingleplayer())
            return;

        // Reads the enemy's own field first and falls back to a child search when the field is
        // missing or null.
        var nav = (NavField != null ? NavField.GetValue(enemy) as EnemyNavMeshAgent : null)
                  ?? enemy.GetComponentInChildren<EnemyNavMeshAgent>();
        if (nav == null)
        {
            Plugin.Log.LogInfo($"Slow: {LightningTargets.Name(enemy)} doesn't walk on the nav mesh; not slowed.");
            return;
        }

        // Reap states for agents that vanished (level change) or whose enemy despawned.
        var dead = new List<EnemyNavMeshAgent>();
        foreach (var kv in slowed)
            if (kv.Key == null || LightningTargets.Gone(kv.Value.Enemy))
                dead.Add(kv.Key);
        foreach (var d in dead)
        {
            var agent = d != null && AgentField != null ? AgentField.GetValue(d) as NavMeshAgent : null;
            var st = slowed[d];
            // Restores full speed only if the agent still holds our value; a speed the game set
            // since is left alone.
            if (agent != null && st.Applied && Mathf.Abs(agent.speed - st.Written) < 0.001f) agent.speed = st.FullSpeed;
            slowed.Remove(d);
        }

        if (LightningTargets.Gone(enemy)) // died or despawned: nothing to slow
            return;
        if (!slowed.TryGetValue(nav, out var s)) slowed[nav] = s = new State();
        s.Enemy = enemy;
        // Refreshing never shortens a running slow, but the newest factor always replaces the old
        // one.
        s.Until = Mathf.Max(s.Until, Time.time + seconds);
        s.Factor = Mathf.Clamp(factor, MinSpeed, 1f);
        Enforce(nav, s);
    }

    private static void Enforce(EnemyNavMeshAgent nav, State s)
    {
        var agent = AgentField != null ? AgentField.GetValue(nav) as NavMeshAgent : null;
        if (agent == null) return;
        if (Time.time >= s.Until || LightningTargets.Gone(s.Enemy))
        {
            if (s.Applied && Mathf.Abs(agent.speed - s.Written) < 0.001f) agent.speed = s.FullSpeed;
            slowed.Remove(nav);
            return;
        }
        // A speed differing from our last write is taken as the game's new full speed and slowed
        // again, so the game's speed changes carry through the slow.
        if (!s.Applied || Mathf.Abs(agent.speed - s.Written) > 0.001f)
        {
            s.FullSpeed = agent.speed;
            s.Written = agent.speed * s.Factor;
            agent.speed = s.Written;
            s.Applied = true;
        }
    }

    private static void After(EnemyNavMeshAgent instance)
    {
        // Cheap exit so unslowed agents cost almost nothing every frame.
        if (slowed.Count == 0 || instance == null) return;
        if (slowed.TryGetValue(instance, out var s)) Enforce(instance, s);
    }

    // Three patch points, so the slowed speed is rewritten after each place the agent's speed may be set.
    [HarmonyPostfix, HarmonyPatch(typeof(EnemyNavMeshAgent), "Update")]
    private static void UpdatePostfix(EnemyNavMeshAgent __instance) => After(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(EnemyNavMeshAgent), "OverrideAgent")]
    private static void OverridePostfix(EnemyNavMeshAgent __instance) => After(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(EnemyNavMeshAgent), "UpdateAgent")]
    private static void UpdateAgentPostfix(EnemyNavMeshAgent __instance) => After(__instance);
}
