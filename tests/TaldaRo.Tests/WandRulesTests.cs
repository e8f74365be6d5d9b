// The rules the charged wands rest on (ChargedWand, HealingWand, LightningTargets/LightningChain), each played through a
// held wand on a fresh level.
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TaldaRo.Tests;

public class WandRulesTests
{
    private static Enemy EnemyAt(int n) => EnemyDirector.instance.enemiesSpawned[n - 1].Enemy;

    private static bool Charging => Object.FindObjectsByType<FireballFx>(FindObjectsSortMode.None).Length > 0;

    [Fact]
    public void AnEmptyWandFiresAsAPlainGunWithoutCharging()
    {
        PlayerAvatar me = World.Fresh();
        GameObject wand = World.SpawnHeld("Ember Wand");
        wand.GetComponent<ItemBattery>().batteryLife = 0f;
        StandInEngine.Step();
        World.Aim(EnemyAt(1).CenterTransform.position);
        int said = PlayerAvatar.ChatLog.Count;

        // The gun's own Shoot runs (an empty gun clicks) and no charge begins: no growing fireball, no voice line.
        me.physGrabber.UseHeldItem();
        bool clicked = false;
        for (int frame = 0; frame < 30; frame++)
        {
            StandInEngine.Step();
            clicked |= wand.GetComponentsInChildren<AudioSource>().Any(a => a.clip != null && a.clip.name.EndsWith(" Click"));
        }
        Assert.True(clicked);
        Assert.False(Charging);
        Assert.Equal(said, PlayerAvatar.ChatLog.Count);
    }

    [Fact]
    public void EquippingTheWandCancelsItsCharge()
    {
        PlayerAvatar me = World.Fresh();
        GameObject wand = World.SpawnHeld("Ember Wand");
        World.Aim(EnemyAt(1).CenterTransform.position);
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(0.5f);
        Assert.True(Charging);

        Assert.True(wand.GetComponent<ItemEquippable>().Equip(me.GetComponentInChildren<InventorySpot>()));
        StandInEngine.Run(Settings.EmberChargeSeconds.Value + 1f);
        Assert.False(Charging);
        Assert.Equal(100f, wand.GetComponent<ItemBattery>().batteryLife);
        Assert.Equal(200, EnemyAt(1).Health.health);
    }

    [Fact]
    public void AFullTeammateCostsNoBattery()
    {
        PlayerAvatar me = World.Fresh();
        PlayerAvatar mate = GameDirector.instance.PlayerList.Find(p => p != me);
        ItemBattery battery = World.SpawnHeld("Healing Wand").GetComponent<ItemBattery>();
        World.Aim(mate.PlayerVisionTarget.VisionTransform.position);

        // At full health the beam is a free one: no bar goes.
        float left = battery.batteryLife;
        me.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.HealBeamSeconds.Value + 1f);
        Assert.Equal(left, battery.batteryLife);
    }

    [Fact]
    public void BoltChainStopsAtMaxTargetsAndTheFirstTakesTheLeftoverCharge()
    {
        PlayerAvatar me = World.Fresh();
        // A chain A -> 3 -> 2 within ChainRange, with clear lines between them.
        EnemyAt(1).EnemyParent.transform.position = new Vector3(0f, 0f, 5f);
        EnemyAt(3).EnemyParent.transform.position = new Vector3(2f, 0f, 7f);
        EnemyAt(2).EnemyParent.transform.position = new Vector3(-3f, 0f, 7f);
        int charges = Settings.LightningChargesPerBolt.Value, targets = Settings.LightningMaxTargets.Value;
        try
        {
            // Three charges over at most two enemies: 2 to the first, 1 to the second, none to the third.
            Settings.LightningChargesPerBolt.Value = 3;
            Settings.LightningMaxTargets.Value = 2;
            World.SpawnHeld("Lightning Wand");
            World.Aim(EnemyAt(1).CenterTransform.position);
            me.physGrabber.UseHeldItem();
            StandInEngine.Run(Settings.LightningChargeSeconds.Value + Settings.LightningStunSeconds.Value + 1f);
        }
        finally
        {
            Settings.LightningChargesPerBolt.Value = charges;
            Settings.LightningMaxTargets.Value = targets;
        }
        int perCharge = Settings.LightningDamagePerCharge.Value;
        Assert.Equal(200 - perCharge * Math.Min(2, Settings.LightningMaxDamageCharges.Value), EnemyAt(1).Health.health);
        Assert.Equal(200 - perCharge, EnemyAt(3).Health.health);
        Assert.Equal(200, EnemyAt(2).Health.health);
    }
}
