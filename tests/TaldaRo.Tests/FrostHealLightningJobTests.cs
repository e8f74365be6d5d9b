// The Frost, Healing and Lightning jobs (J7-J13 of JOBS.md), each played once through the loaded plug-in on a fresh level.
using System;
using UnityEngine;
using Xunit;

namespace TaldaRo.Tests;

public class FrostHealLightningJobTests
{
    /// <summary>
    /// n counts from 1, so EnemyAt(1) is index 0 of the spawned list.
    /// </summary>
    private static Enemy EnemyAt(int n) => EnemyDirector.instance.enemiesSpawned[n - 1].Enemy;

    // Enemies 2 and 3 moved behind the player: off screen and out of every chain, orb and wall, so only enemy 1 counts.
    private static void OnlyEnemyOneAhead()
    {
        EnemyAt(2).EnemyParent.transform.position = new Vector3(-8f, 0f, -8f);
        EnemyAt(3).EnemyParent.transform.position = new Vector3(8f, 0f, -8f);
    }

    // Looks up past the staff's angle for its charge-up time, so the staff arms (ARM).
    private static void Arm(float lookUpAngle, float chargeUpSeconds)
    {
        // The pitch goes 10 degrees past the angle, so 45 gives -55. Negative pitch is looking up.
        PlayerAvatar.instance.localCamera.GetOverrideTransform().rotation = Quaternion.Euler(-(lookUpAngle + 10f), 0f, 0f);
        // The 0.3 s margin lets the charge-up finish before the next step.
        StandInEngine.Run(chargeUpSeconds + 0.3f);
    }

    [Fact]
    public void FrostWandIcicleHurtsFreezesAndStunsTheEnemy()
    {
        PlayerAvatar me = World.Fresh();
        Enemy enemy = EnemyAt(1);
        World.SpawnHeld("Frost Wand");
        World.Aim(enemy.CenterTransform.position);
        me.physGrabber.UseHeldItem();

        // Frames until the first icicle lands.
        for (int i = 0; i < 300 && enemy.Health.health == 200; i++) StandInEngine.Step();

        Assert.Equal(200 - Settings.FrostIcicleDamage.Value, enemy.Health.health);
        Assert.True(enemy.Frozen);
        Assert.True(enemy.StateStunned.stunned);
        // The stun must be fresh: its timer is within 0.1 s of the full stun time.
        Assert.True(enemy.StateStunned.stunTimer > Settings.FrostStunSeconds.Value - 0.1f);
    }

    [Fact]
    public void FrostStaffStreamsAllItsIciclesIntoTheEnemy()
    {
        PlayerAvatar me = World.Fresh();
        Enemy enemy = EnemyAt(1);
        // Health is raised so that every icicle lands on a live enemy. With 10 icicles of 15
        // damage, 1850 of 2000 is left.
        enemy.Health.health = 2000;
        World.SpawnHeld("Frost Staff");
        World.Aim(enemy.CenterTransform.position);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(6f);

        Assert.Equal(2000 - Settings.FrostStaffIcicles.Value * Settings.FrostStaffIcicleDamage.Value, enemy.Health.health);
    }

    [Fact]
    public void FrostStaffIceWallTrapsTheEnemyThenLeavesItSlowed()
    {
        PlayerAvatar me = World.Fresh();
        Enemy enemy = EnemyAt(1);
        // The enemy stands 1.5 m to the side of the aim point.
        enemy.EnemyParent.transform.position = new Vector3(1.5f, 0f, 3f);
        World.SpawnHeld("Frost Staff");
        Arm(Settings.FrostStaffLookUpAngle.Value, Settings.FrostStaffChargeUpSeconds.Value);
        World.Aim(new Vector3(0f, 0f, 3f));   // the floor under the enemy, beside it
        // A short wait lets the aim settle while the staff stays armed.
        StandInEngine.Run(0.2f);
        // A burning enemy: the rising wall puts it out, even within the grace that fire holds against ice.
        Burning.Ignite(enemy);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(1f);

        // Only the wall's impact damage is taken in that second.
        Assert.Equal(200 - Settings.FrostStaffWallImpactDamage.Value, enemy.Health.health);
        Assert.True(IceEncasement.IsEncased(enemy) && IceWall.Holds(enemy) && !Burning.IsBurning(enemy));
        Assert.True(enemy.Frozen && enemy.StateStunned.stunned);

        // Running the wall's full time again takes it past its end.
        StandInEngine.Run(Settings.FrostStaffWallSeconds.Value);   // the wall has broken
        Assert.False(IceWall.Holds(enemy) || enemy.Frozen);
        // The speed is the default times the slow factor: 3.5 × 0.5 gives 1.75, compared to three
        // decimal places.
        Assert.Equal(enemy.NavMeshAgent.DefaultSpeed * Settings.FrostStaffSlowFactor.Value, enemy.NavMeshAgent.Agent.speed, 3);
    }

    [Fact]
    public void HealingWandBeamsAHurtTeammateAndHealsAroundWhenPointedUp()
    {
        PlayerAvatar me = World.Fresh();
        // The mate is the first player in the list who is not the local one.
        PlayerAvatar mate = GameDirector.instance.PlayerList.Find(p => p != me);
        // A raised maximum keeps the heal from being capped. A (int) cast truncates the beam
        // seconds: 3.5 s at 20 per second counts 3 × 20, so 50 becomes 110.
        me.playerHealth.maxHealth = mate.playerHealth.maxHealth = 200;
        mate.playerHealth.health = 50;
        World.SpawnHeld("Healing Wand");
        World.Aim(mate.PlayerVisionTarget.VisionTransform.position);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.HealBeamSeconds.Value + 1f);
        Assert.Equal(50 + (int)Settings.HealBeamSeconds.Value * Settings.HealBeamPerSecond.Value, mate.playerHealth.health);

        // The wand's reload must pass before it can be used again.
        StandInEngine.Run(Settings.HealReloadSeconds.Value);
        me.playerHealth.health = mate.playerHealth.health = 100;
        mate.transform.position = new Vector3(1f, 0f, 0f);
        // Looking up past the heal angle turns the cast into the area heal instead of the beam.
        me.localCamera.GetOverrideTransform().rotation = Quaternion.Euler(-(Settings.HealLookUpAngle.Value + 10f), 0f, 0f);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.HealAreaSeconds.Value + 1f);
        // Both players, the caster and the mate 1 m away, gain the same amount.
        int area = 100 + (int)Settings.HealAreaSeconds.Value * Settings.HealAreaPerSecond.Value;
        Assert.Equal(area, me.playerHealth.health);
        Assert.Equal(area, mate.playerHealth.health);
    }

    [Fact]
    public void LightningWandStunsTheChainThenHurtsWhenTheStunEnds()
    {
        PlayerAvatar me = World.Fresh();
        EnemyAt(2).EnemyParent.transform.position = new Vector3(-8f, 0f, -8f);   // enemy 3 stays 4 m from enemy 1
        World.SpawnHeld("Lightning Wand");
        World.Aim(EnemyAt(1).CenterTransform.position);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.LightningChargeSeconds.Value + 0.5f);

        // While the stun holds, the chained enemies are stunned but not yet hurt.
        foreach (Enemy e in new[] { EnemyAt(1), EnemyAt(3) })
            Assert.True(e.StateStunned.stunned && e.Health.health == 200);
        Assert.False(EnemyAt(2).StateStunned.stunned);

        StandInEngine.Run(Settings.LightningStunSeconds.Value);
        // Two enemies share the bolt's charges; each is hurt for its share, up to the damage cap.
        int charges = Settings.LightningChargesPerBolt.Value / 2;
        // Damage counts at most the capped number of charges: 10 per charge with min(2, 3) gives
        // 20.
        int hurt = Settings.LightningDamagePerCharge.Value * Math.Min(charges, Settings.LightningMaxDamageCharges.Value);
        Assert.Equal(200 - hurt, EnemyAt(1).Health.health);
        Assert.Equal(200 - hurt, EnemyAt(3).Health.health);
        Assert.Equal(200, EnemyAt(2).Health.health);
    }

    [Fact]
    public void LightningShockStaysWhereItsEnemyWasAndEndsWhenTheEnemyIsDestroyed()
    {
        PlayerAvatar me = World.Fresh();
        OnlyEnemyOneAhead();
        Enemy enemy = EnemyAt(1);
        World.SpawnHeld("Lightning Wand");
        World.Aim(enemy.CenterTransform.position);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.LightningChargeSeconds.Value + 0.5f);
        // Array.Find gives null if no shock sits within 1 m of the enemy. The next line would then
        // throw NullReferenceException.
        ShockEffect shock = Array.Find(UnityEngine.Object.FindObjectsByType<ShockEffect>(FindObjectsSortMode.None),
            s => Vector3.Distance(s.transform.position, enemy.CenterTransform.position) < 1f);
        Vector3 at = shock.transform.position;

        UnityEngine.Object.Destroy(enemy.gameObject);
        StandInEngine.Run(0.1f);
        // 0.1 s after the enemy is destroyed, the shock has not moved.
        Assert.True(Vector3.Distance(at, shock.transform.position) < 0.01f);
        StandInEngine.Run(0.3f);
        // The check uses Unity's == null, which is also true for a destroyed object, so the shock
        // must be gone within 0.4 s.
        Assert.True(shock == null);
    }

    [Fact]
    public void LightningStaffStrikesHurtAtOnce()
    {
        PlayerAvatar me = World.Fresh();
        OnlyEnemyOneAhead();
        Enemy enemy = EnemyAt(1);
        enemy.Health.health = 1000;
        World.SpawnHeld("Lightning Staff");
        World.Aim(enemy.CenterTransform.position);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.LStaffChannel.Value + 0.3f);

        // One strike counts the bolt's charges up to the staff's own cap: 10 per charge with
        // min(5, 3) gives 30.
        int strike = Settings.LStaffChargeDamage.Value * Math.Min(Settings.LightningChargesPerBolt.Value, Settings.LStaffMaxDamageCharges.Value);
        Assert.Equal(1000 - strike, enemy.Health.health);   // the first strike, long before its stun ends
        Assert.True(enemy.StateStunned.stunned);

        // Running every strike's gap lets all the strikes land, so the loss is strikes × strike.
        StandInEngine.Run(Settings.LStaffStrikes.Value * Settings.LStaffStrikeGap.Value);
        Assert.Equal(1000 - Settings.LStaffStrikes.Value * strike, enemy.Health.health);
    }

    [Fact]
    public void LightningStaffOrbStrikesTheNearbyEnemyEveryInterval()
    {
        PlayerAvatar me = World.Fresh();
        OnlyEnemyOneAhead();
        Enemy enemy = EnemyAt(1);
        enemy.Health.health = 1000;
        World.SpawnHeld("Lightning Staff");
        Arm(Settings.LStaffLookUpAngle.Value, Settings.LStaffChargeUpSeconds.Value);
        World.Aim(enemy.CenterTransform.position);
        me.physGrabber.UseHeldItem();

        // The orb forms 0.6 s after the trigger and strikes 1 s later, then once an interval.
        int strike = Settings.LStaffChargeDamage.Value * Math.Min(Settings.LightningChargesPerBolt.Value, Settings.LStaffMaxDamageCharges.Value);
        float interval = Settings.LStaffOrbStrikeInterval.Value;
        // 1.6 s is the 0.6 s to form plus 1 s to the first strike. Half an interval more puts the
        // check midway between the first and second strike.
        StandInEngine.Run(1.6f + interval / 2f);
        Assert.Single(UnityEngine.Object.FindObjectsByType<LightningOrb>(FindObjectsSortMode.None));
        Assert.Equal(1000 - strike, enemy.Health.health);
        StandInEngine.Run(interval);
        Assert.Equal(1000 - 2 * strike, enemy.Health.health);
    }
}
