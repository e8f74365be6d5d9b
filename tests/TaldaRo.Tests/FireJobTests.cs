// One test a job for the fire items (J1-J6, J17 of the jobs list), each through the plug-in as Plugin.Awake joins it.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace TaldaRo.Tests;

public class FireJobTests
{
    /// <summary>
    /// This getter is re-read on every use, so after World.Fresh it gives the first enemy of the
    /// new level, not one kept from an earlier test.
    /// </summary>
    private static Enemy EnemyA => EnemyDirector.instance.enemiesSpawned[0].Enemy;

    // A staff held, armed by looking up (a negative pitch) for its charge-up time, then cast at a point on the floor.
    private static void CastArmed(string staff, Vector3 floor)
    {
        World.SpawnHeld(staff);
        Transform view = PlayerAvatar.instance.localCamera.GetOverrideTransform();
        // A pitch of -80 is far past any look-up angle the staffs check.
        view.rotation = Quaternion.Euler(-80f, 0f, 0f);
        // The wait is the longer of the two charge-up times plus a 0.2 s margin, so one helper
        // arms either staff. With charge-ups of 1 s and 1.5 s it runs 1.7 s.
        StandInEngine.Run(Mathf.Max(Settings.StaffChargeUpSeconds.Value, Settings.FrostStaffChargeUpSeconds.Value) + 0.2f);
        World.Aim(floor);
        // One frame passes with the new aim before the staff is used.
        StandInEngine.Step();
        PlayerAvatar.instance.physGrabber.UseHeldItem();
    }

    [Fact]
    public void SettingsFileHoldsEveryEntry()
    {
        World.Fresh();
        // The file is looked for under the game folder at BepInEx/config/<Guid>.cfg.
        string cfg = Path.Combine(World.GameFolder, "BepInEx", "config", Plugin.Guid + ".cfg");
        // Reflection counts only static non-public fields of Settings whose type is
        // ConfigEntryBase or derives from it. A public entry field would go uncounted.
        int declared = typeof(Settings).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            .Count(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType));
        // Every declared entry plus the _Internal voice-line counter.
        Assert.Equal(declared + 1, File.ReadAllLines(cfg).Count(l => l.Length > 0 && l[0] != '#' && l.Contains(" = ")));
    }

    [Fact]
    public void AllItemsAreRegisteredAndStaffsAreCrystalEvolutionsOnly()
    {
        World.Fresh();
        // ToDictionary throws on two items with the same itemName, so a duplicate name fails the
        // test here.
        var items = StatsManager.instance.itemDictionary.Values.ToDictionary(i => i.itemName);
        string[] names =
        {
            "Rocket Launcher", "Plasma Rifle", "Ember Wand", "Frost Wand", "Healing Wand", "Lightning Wand", "Ember Staff",
            "Frost Staff", "Lightning Staff", "Evolution Crystal", "Orb Cannon", "Friendship Cannon",
        };
        foreach (string name in names)
        {
            // Registered means spawnable by its resource path, as the shop and the start program spawn it.
            GameObject spawned = PhotonNetwork.InstantiateRoomObject(items[name].prefab.ResourcePath, Vector3.up, Quaternion.identity, 0, null);
            Assert.Same(items[name], spawned.GetComponent<ItemAttributes>().item);
        }
        foreach (string element in new[] { "Ember", "Frost", "Lightning" })
        {
            Item staff = items[element + " Staff"];
            // Staffs must never be offered in the shop.
            Assert.Equal(0, staff.maxAmountInShop);
            // The crystal's table is keyed by the wand's asset name (.name), not its display
            // itemName, and must give the staff's asset name.
            Assert.Equal(staff.name, EvolutionCrystal.Evolutions[items[element + " Wand"].name]);
        }
    }

    [Fact]
    public void EmberWandFireballHitsForDirectPlusSplash()
    {
        World.Fresh();
        World.SpawnHeld("Ember Wand");
        World.Aim(EnemyA.CenterTransform.position);
        PlayerAvatar.instance.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.EmberChargeSeconds.Value + 1.5f);
        // Enemies start at 200 health, and one fireball deals direct plus splash damage. With 30
        // and 10, 160 is left. The 1.5 s after the charge gives the fireball time to fly and land.
        Assert.Equal(200 - Settings.EmberDirectDamage.Value - Settings.EmberSplashDamage.Value, EnemyA.Health.health);
    }

    [Fact]
    public void EmberStaffVolleyHitsWithThreeFireballs()
    {
        World.Fresh();
        // Health is raised so the volley cannot kill. With 3 fireballs of 30 + 10 damage, 880 of
        // 1000 is left.
        EnemyA.Health.health = 1000;
        World.SpawnHeld("Ember Staff");
        World.Aim(EnemyA.CenterTransform.position);
        PlayerAvatar.instance.physGrabber.UseHeldItem();
        StandInEngine.Run(Settings.StaffChargeSeconds.Value + 2f);
        int perFireball = Settings.EmberDirectDamage.Value + Settings.EmberSplashDamage.Value;
        Assert.Equal(1000 - Settings.StaffFireballs.Value * perFireball, EnemyA.Health.health);
    }

    [Fact]
    public void EmberStaffInfernoBurnsEnemiesThenLeavesAfterburn()
    {
        World.Fresh();
        EnemyA.Health.health = 10000;
        CastArmed("Ember Staff", new Vector3(0f, 0f, 7f));

        // Damage lands in ticks of half a second's worth, rounded. A dps of 25 gives 12.5, which
        // Mathf.RoundToInt takes to 12 (halves round to even).
        int perTick = Mathf.RoundToInt(Settings.StaffInfernoEnemyDps.Value * 0.5f);
        StandInEngine.Run(1.5f);
        int first = EnemyA.Health.health;
        StandInEngine.Run(1.5f);
        // Both 1.5 s windows must take health, so the column keeps burning rather than hitting
        // once.
        Assert.True(first < 10000 && EnemyA.Health.health < first, $"inferno ticks: {first}, then {EnemyA.Health.health}");
        // The total lost must be a whole number of ticks.
        Assert.Equal(0, (10000 - EnemyA.Health.health) % perTick);

        // When the column dies down, its afterburn sets the enemy standing in it alight.
        StandInEngine.Run(Settings.StaffInfernoSeconds.Value - 2f);
        Assert.Single(Object.FindObjectsByType<FireArea>(FindObjectsSortMode.None));
        Assert.True(Burning.IsBurning(EnemyA));
    }

    [Fact]
    public void InfernoThawsAnEnemyHeldInAnIceWall()
    {
        World.Fresh();
        Enemy e = EnemyA;
        CastArmed("Frost Staff", new Vector3(0f, 0f, 7.5f));
        StandInEngine.Run(1.5f);
        Assert.True(e.Frozen && e.StateStunned.stunned && IceEncasement.IsEncased(e) && IceWall.Holds(e));

        // The frost staff is let go before the ember staff is spawned into the hand.
        PlayerAvatar.instance.physGrabber.ReleaseObject(0, 0f);
        CastArmed("Ember Staff", new Vector3(0f, 0f, 6.2f));
        StandInEngine.Run(0.5f);
        // Within half a second every ice effect and the slow must be gone.
        Assert.False(e.Frozen || e.StateStunned.stunned || IceEncasement.IsEncased(e) || IceWall.Holds(e) || EnemySlow.IsSlowed(e));
        Assert.True(Burning.IsBurning(e));
    }

    [Fact]
    public void WandTipGlowsWhileChargingAndTheBarrelNeverFlashes()
    {
        World.Fresh();
        GameObject wand = World.SpawnHeld("Ember Wand");
        ItemBattery battery = wand.GetComponent<ItemBattery>();
        // Single throws unless exactly one child light is named Tip Light.
        Light tip = wand.GetComponentsInChildren<Light>().Single(l => l.name == "Tip Light");
        // One frame lets the wand set its resting glow before it is read.
        StandInEngine.Step();
        float idle = tip.intensity;
        Assert.NotNull(wand.transform.Find("Tip Halo"));

        World.Aim(EnemyA.CenterTransform.position);
        PlayerAvatar.instance.physGrabber.UseHeldItem();
        StandInEngine.Run(0.5f);
        Assert.True(tip.intensity > idle, $"charging glow {tip.intensity}, idle {idle}");

        // Through the release the gun shoots (a bar goes), but no barrel flash is ever lit.
        for (int frame = 0; frame < 120; frame++)
        {
            StandInEngine.Step();
            Assert.DoesNotContain(Object.FindObjectsByType<Light>(FindObjectsSortMode.None), l => l.name == "Muzzle Flash");
        }
        // Exactly one bar is spent: with 5 bars, 80 is left, compared to three decimal places.
        Assert.Equal(100f - 100f / battery.batteryBars, battery.batteryLife, 3);
    }
}
