/*
 * Plays one chain of bolts across an ordered list of targets, either as the master with authority
 * or as a client that follows it. Spawn builds the object, and Setup reads the settings, applies
 * any Options, and runs Update once. Each Update moves target positions to their enemies and
 * strikes target 0 once age reaches zero. Target i becomes due once age reaches i times the delay.
 * The master then checks the jump and reports the jump or the stop through the wand. A client
 * instead waits for RemoteJump or RemoteStop and gives up after ClientWait. The master keeps
 * struck targets stunned until their stun ends, then deals damage. The object destroys itself when
 * nothing is pending, and OnDestroy tells the wand to forget it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// One loose bolt's chain of strikes. The master times and decides and tells
/// the others; nothing else changes a target. A client plays the same
/// bolts when a jump arrives, and cuts a bolt off when the master does, so
/// its chain can never run on past what the master saw.
/// </summary>
internal class LightningChain : MonoBehaviour
{
    /// <summary>
    /// The number the master sends with HostJumped and HostStopped to name this chain.
    /// </summary>
    internal int Id { get; private set; }

    private LightningWand wand;
    private Transform tip;
    /// <summary>
    /// Last known tip position; it is kept after the tip transform is destroyed.
    /// </summary>
    private Vector3 tipPosition;
    private List<Target> targets;
    private bool authority;
    private Sound zap;
    private Sound buzz;
    /// <summary>
    /// Can start below zero from Options.StartDelay, which holds back target 0 until age reaches
    /// zero.
    /// </summary>
    private float age;
    private float delay;
    private float stunSeconds;
    private float boltSeconds;
    /// <summary>
    /// Age at which the master next re-applies stuns; it is advanced by 0.25 after each Update loop
    /// that reaches it.
    /// </summary>
    private float nextRestun;
    private int damagePerCharge;
    private int maxDamageCharges;
    private bool instantDamage;

    /// <summary>
    /// A target ends up struck or cancelled, never both: Cancel passes over struck targets, and
    /// every strike path skips cancelled ones.
    /// </summary>
    internal class Target
    {
        public Enemy Enemy;
        public int Charges;
        public Vector3 Position;
        public bool Struck;
        public bool Cancelled;
        public float StruckAt;
        public bool Damaged;
    }

    internal class Options
    {
        public float StartDelay;
        public bool InstantDamage;
        /// <summary>
        /// The value -1 means the setting is kept. Setup accepts MaxDamageCharges only above zero,
        /// and DamagePerCharge from zero up.
        /// </summary>
        public int MaxDamageCharges = -1;
        public int DamagePerCharge = -1;
    }

    /// <summary>How long a client waits on a jump signal before assuming it was lost.</summary>
    private const float ClientWait = 3f;

    internal static LightningChain Spawn(LightningWand wand, int id, Transform tip,
        List<Target> targets, bool authority, Sound zap, Sound buzz, Options options = null)
    {
        var chain = new GameObject("HWP Lightning Chain").AddComponent<LightningChain>();
        chain.Setup(wand, id, tip, targets, authority, zap, buzz, options);
        return chain;
    }

    /// <summary>
    /// A bolt into empty space with no target. With no tip, the bolt starts at the end point and
    /// has zero length.
    /// </summary>
    internal static void SpawnMiss(Transform tip, Vector3 end, Sound zap)
    {
        LightningBolt.Spawn(tip, tip != null ? tip.position : end, null, end,
            Settings.LightningBoltSeconds.Value);
        ShockEffect.Create(null, end, Vector3.one * 0.12f, 0.35f, null, 1f);
        PlayAt(zap, end);
    }

    private void Setup(LightningWand wand, int id, Transform tip,
        List<Target> targets, bool authority, Sound zap, Sound buzz, Options options)
    {
        this.wand = wand;
        Id = id;
        this.tip = tip;
        tipPosition = tip != null ? tip.position : transform.position;
        this.targets = targets;
        this.authority = authority;
        this.zap = zap;
        this.buzz = buzz;
        delay = Settings.LightningChainDelay.Value;
        stunSeconds = Settings.LightningStunSeconds.Value;
        boltSeconds = Settings.LightningBoltSeconds.Value;
        damagePerCharge = Settings.LightningDamagePerCharge.Value;
        // At least one charge is always counted toward damage.
        maxDamageCharges = Mathf.Max(1, Settings.LightningMaxDamageCharges.Value);
        if (options != null)
        {
            // Example: a StartDelay of 0.5 sets age to -0.5. Target 0 then strikes half a second
            // later, and every jump time shifts by the same amount.
            age = -Mathf.Max(0f, options.StartDelay);
            instantDamage = options.InstantDamage;
            if (options.MaxDamageCharges > 0)
            {
                maxDamageCharges = options.MaxDamageCharges;
            }

            if (options.DamagePerCharge >= 0)
            {
                damagePerCharge = options.DamagePerCharge;
            }
        }

        // Strikes target 0 in this same frame when there is no start delay.
        Update();
    }

    internal void RemoteJump(int index)
    {
        // Index 0 is never signalled, because each side strikes the first target by its own
        // timing.
        if (authority || index <= 0 || index >= targets.Count)
        {
            return;
        }

        // Catch up on every jump up to the one signalled.
        for (int i = 1; i <= index; i++)
        {
            if (!targets[i].Struck && !targets[i].Cancelled)
            {
                Strike(i);
            }
        }
    }

    internal void RemoteStop(int index)
    {
        if (authority)
        {
            return;
        }

        // Cancel clamps negative indices to zero, so any index is accepted.
        Cancel(index);
    }

    private void Cancel(int from)
    {
        // Marks this target and every later one; targets that were already struck keep playing
        // out.
        for (int i = Mathf.Max(0, from); i < targets.Count; i++)
        {
            if (!targets[i].Struck)
            {
                targets[i].Cancelled = true;
            }
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (tip != null)
        {
            tipPosition = tip.position;
        }

        // The targets move with their bodies; follow them.
        foreach (Target target in targets)
        {
            if (target.Enemy != null)
            {
                target.Position = LightningTargets.Centre(target.Enemy);
            }
        }

        // Cleared by anything still waiting: a delay, a signal, or a running stun.
        bool allDone = true;
        for (int i = 0; i < targets.Count; i++)
        {
            Target target = targets[i];
            if (target.Cancelled)
            {
                continue;
            }

            if (!target.Struck)
            {
                if (i == 0)
                {
                    if (age < 0f)
                    {
                        allDone = false;
                        continue;
                    }

                    Strike(0);
                }
                else
                {
                    // Example: with a delay of 0.2, target 3 becomes due at age 0.6.
                    if (age < i * delay)
                    {
                        allDone = false;
                        continue;
                    }

                    if (authority)
                    {
                        HostTryJump(i);
                    }
                    else if (age > i * delay + ClientWait)
                    {
                        // The signal did not come: nothing here gets a bolt
                        // that the host never sees.
                        Cancel(i);
                        continue;
                    }
                    else
                    {
                        allDone = false;
                        continue;
                    }
                }

                // HostTryJump may cancel instead of striking, so the target is checked again
                // before the stun step.
                if (!target.Struck)
                {
                    continue;
                }
            }

            // The host keeps a struck target stunned until its stun time
            // runs out, then applies the damage.
            float remaining = target.StruckAt + stunSeconds - age;
            // Example: a target struck at age 0.4 with a 2-second stun takes damage at age 2.4.
            // Targets already damaged by InstantDamage skip this block and no longer hold the
            // chain open.
            if (authority && !target.Damaged)
            {
                if (remaining > 0f)
                {
                    // nextRestun is shared by the whole loop, so every stunned target is refreshed
                    // on the same frame, at most four times a second.
                    if (age >= nextRestun)
                    {
                        LightningTargets.Stun(target.Enemy, remaining);
                    }

                    allDone = false;
                    continue;
                }

                // Set before the damage is dealt, so each target is hurt only once.
                target.Damaged = true;
                // Example: 5 charges, a cap of 3 and 10 damage per charge give 30 damage.
                int hitCharges = Mathf.Min(target.Charges, maxDamageCharges);
                int damage = damagePerCharge * hitCharges;
                // The hit direction points from the previous link, or from the tip for the first
                // target.
                Vector3 from = i == 0 ? tipPosition : targets[i - 1].Position;
                LightningTargets.Hurt(target.Enemy, damage, (target.Position - from).normalized);
                Plugin.Log.LogInfo($"Lightning Wand: {LightningTargets.Name(target.Enemy)} takes {damage} " +
                    $"({target.Charges} charge{(target.Charges == 1 ? "" : "s")}, {hitCharges} counted).");
            }
            else if (!authority && remaining > 0f)
            {
                // The stun is a host decision; a client only waits it out.
                allDone = false;
            }
        }

        // Runs after the loop, so every target in this frame saw the same restun decision.
        if (authority && age >= nextRestun)
        {
            nextRestun = age + 0.25f;
        }

        // A client finishes once every target is cancelled, or struck with its stun time past.
        if (allDone)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// The previous target must already be struck. Since targets are handled in order, a cancelled
    /// previous target would already have cancelled this one.
    /// </summary>
    private void HostTryJump(int i)
    {
        Target from = targets[i - 1];
        Target to = targets[i];

        if (from.Struck && LightningTargets.CanJump(from.Enemy, to.Enemy))
        {
            Strike(i);
            if (wand != null)
            {
                wand.HostJumped(Id, i);
            }
        }
        else
        {
            Plugin.Log.LogInfo($"Lightning Wand: no clear line from {LightningTargets.Name(from.Enemy)} " +
                $"to {LightningTargets.Name(to.Enemy)}; the bolt ends.");
            // Cancels this target and all later ones, so the chain stops here on the master. The
            // wand is then told, so clients stop too.
            Cancel(i);
            if (wand != null)
            {
                wand.HostStopped(Id, i);
            }
        }
    }

    // The bolt runs from the wand tip for the first target and from the
    // previous target for every other.
    private void Strike(int i)
    {
        Target target = targets[i];
        target.Struck = true;
        target.StruckAt = age;

        // Past the first link, the bolt's start follows the previous enemy's centre transform, so
        // it tracks a moving body.
        Transform from = i == 0 ? tip : LightningTargets.CentreTransform(targets[i - 1].Enemy);
        Vector3 fromPos = i == 0 ? tipPosition : targets[i - 1].Position;
        Transform to = LightningTargets.CentreTransform(target.Enemy);
        LightningBolt.Spawn(from, fromPos, to, target.Position, boltSeconds);
        ShockEffect.OnEnemy(target.Enemy, target.Position, stunSeconds, buzz);
        PlayAt(zap, target.Position);

        // A client only shows the bolt, shock effect and sound; stun and damage are left to the
        // master.
        if (!authority)
        {
            return;
        }

        LightningTargets.Stun(target.Enemy, stunSeconds);
        // With InstantDamage, damage is dealt at the strike, and the Update loop's delayed damage
        // is skipped because Damaged is already true.
        if (instantDamage)
        {
            target.Damaged = true;
            int hitCharges = Mathf.Min(target.Charges, maxDamageCharges);
            int damage = damagePerCharge * hitCharges;
            LightningTargets.Hurt(target.Enemy, damage, (target.Position - fromPos).normalized);
            Plugin.Log.LogInfo($"Lightning Staff: {LightningTargets.Name(target.Enemy)} takes {damage} " +
                $"({target.Charges} charge{(target.Charges == 1 ? "" : "s")}, {hitCharges} counted).");
        }
    }

    /// <summary>
    /// Lets the wand drop its reference whether the chain finished or its object was destroyed from
    /// outside.
    /// </summary>
    private void OnDestroy()
    {
        if (wand != null)
        {
            wand.Forget(this);
        }
    }

    /// <summary>
    /// A missing sound is skipped, and a failing one only logs a warning, so the chain's Update
    /// carries on.
    /// </summary>
    private static void PlayAt(Sound s, Vector3 position)
    {
        if (s == null)
        {
            return;
        }

        try
        {
            s.Play(position);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Lightning sound failed: {ex}");
        }
    }
}
