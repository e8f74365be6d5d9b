// One test a job for the guns, the crystal and the cannons (J14-J16, J18 of the jobs list, with the Friendship Cannon's
// debug dummy and the icicle stun), each through the plug-in as Plugin.Awake joins it.
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TaldaRo.Tests;

public class GunsJobTests
{
    private static Enemy EnemyA => EnemyDirector.instance.enemiesSpawned[0].Enemy;
    private static PlayerAvatar Teammate => GameDirector.instance.PlayerList[1];

    private static void Use() => PlayerAvatar.instance.physGrabber.UseHeldItem();

    // Aims at a point, lets the aim settle for a frame and pulls the trigger.
    private static void AimAndUse(Vector3 point)
    {
        World.Aim(point);
        StandInEngine.Step();
        Use();
    }

    [Fact]
    public void RocketHitsItsTargetBlastsEnemiesShovesPlayersUnhurtAndKicksTheShooterBack()
    {
        PlayerAvatar me = World.Fresh();
        // Enough health to read the direct hit and the blast apart; the teammate stands within the blast.
        EnemyA.Health.health = 1000;
        Teammate.transform.position = new Vector3(1.5f, 0f, 7f);
        World.SpawnHeld("Rocket Launcher");
        AimAndUse(EnemyA.CenterTransform.position);
        StandInEngine.Run(1f);

        // Direct hit, then the rim and the core blasts (their sum is the close damage).
        Assert.Equal(1000 - Settings.RocketContactDamage.Value - Settings.RocketSplashCloseDamage.Value, EnemyA.Health.health);
        Assert.Equal(100, Teammate.playerHealth.health);
        Assert.True(Teammate.tumble.isTumbling);
        Assert.True(me.transform.position.z < -0.5f);
    }

    [Fact]
    public void PlasmaBoltHurtsTheEnemyItHitsWithTheGlowAndTheFlashShown()
    {
        World.Fresh();
        EnemyA.Health.health = 1000;
        World.SpawnHeld("Plasma Rifle");
        // In a room, so the impact goes through HWPPlasmaImpactRPC.
        PhotonNetwork.InRoom = true;
        try
        {
            AimAndUse(EnemyA.CenterTransform.position);
            bool glow = false, flash = false;
            for (int i = 0; i < 30; i++)
            {
                StandInEngine.Step();
                glow |= Object.FindObjectsByType<PlasmaMuzzleGlow>(FindObjectsSortMode.None).Length > 0;
                flash |= Object.FindObjectsByType<PlasmaImpactFlash>(FindObjectsSortMode.None).Length > 0;
            }
            Assert.Equal(1000 - Settings.PlasmaDamage.Value, EnemyA.Health.health);
            Assert.True(glow);
            Assert.True(flash);
        }
        finally
        {
            PhotonNetwork.InRoom = false;
        }
    }

    [Fact]
    public void CrystalUsedNearAWandOnTheFloorPutsItsStaffInItsPlace()
    {
        World.Fresh();
        Item wandItem = null, staffItem = null;
        foreach (Item i in StatsManager.instance.itemDictionary.Values)
        {
            if (i.itemName == "Ember Wand") wandItem = i;
            if (i.itemName == "Ember Staff") staffItem = i;
        }
        // An owned wand, dropped a step ahead.
        GameObject wand = PhotonNetwork.InstantiateRoomObject(wandItem.prefab.ResourcePath, new Vector3(0f, 0.5f, 1.2f),
            Quaternion.identity, 0, null);
        StatsManager.instance.ItemPurchase(wandItem.name);
        StatsManager.instance.itemsPurchased.TryGetValue(wandItem.name, out int wandsBefore);
        StatsManager.instance.itemsPurchased.TryGetValue(staffItem.name, out int staffsBefore);
        StandInEngine.Run(0.5f);

        World.SpawnHeld("Evolution Crystal");
        AimAndUse(wand.transform.position);
        StandInEngine.Run(2.5f);

        Assert.True(wand == null);
        ItemAttributes staff = System.Array.Find(Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None),
            a => a.item == staffItem);
        Assert.NotNull(staff);
        StatsManager.instance.itemsPurchased.TryGetValue(wandItem.name, out int wandsAfter);
        StatsManager.instance.itemsPurchased.TryGetValue(staffItem.name, out int staffsAfter);
        Assert.Equal(wandsBefore - 1, wandsAfter);
        Assert.Equal(staffsBefore + 1, staffsAfter);
    }

    [Fact]
    public void OrbCannonLoadsASmallOrbAndItsShockwaveHurtsAnEnemyInTheCone()
    {
        World.Fresh();
        // Within the shockwave's reach.
        EnemyA.EnemyParent.transform.position = new Vector3(0f, 0f, 4f);
        World.SpawnHeld("Orb Cannon");
        GameObject orb = PhotonNetwork.InstantiateRoomObject("Valuables/Enemy Valuable - Small", new Vector3(0f, 1f, 1f),
            Quaternion.identity, 0, null);
        StandInEngine.Run(1f);
        AimAndUse(orb.transform.position);
        StandInEngine.Run(0.5f);
        AimAndUse(EnemyA.CenterTransform.position);
        StandInEngine.Run(1f);

        Assert.True(orb == null);
        Assert.Equal(200 - Settings.OrbConeDamage.Value, EnemyA.Health.health);
    }

    [Fact]
    public void FriendshipCannonLoadsATumblingTeammateAndTheirBubbleHurtsAnEnemy()
    {
        World.Fresh();
        World.SpawnHeld("Friendship Cannon");
        Teammate.transform.position = new Vector3(0f, 0f, 1.8f);
        Teammate.tumble.TumbleStart();
        StandInEngine.Run(0.2f);
        AimAndUse(Teammate.tumble.transform.position);
        StandInEngine.Run(0.5f);
        AimAndUse(EnemyA.CenterTransform.position);
        StandInEngine.Run(1f);

        Assert.Equal(200 - Settings.FriendBubbleDamage.Value, EnemyA.Health.health);
        // The rider is safe inside the bubble.
        Assert.Equal(100, Teammate.playerHealth.health);
    }

    [Fact]
    public void DebugDummyAppearsComesBackOnItsKeyLoadsAndJamsTheCannonOnItsJumpKey()
    {
        World.Fresh();
        Settings.FriendDebugDummy.Value = true;
        try
        {
            OrbCannon cannon = World.SpawnHeld("Friendship Cannon").GetComponent<OrbCannon>();
            StandInEngine.Run(3.5f);
            Assert.NotNull(FriendDummy.Instance);

            // Back in front of the player, where it lands, then loaded.
            Input.Press(Settings.FriendDebugRespawnKey.Value.MainKey);
            StandInEngine.Run(2f);
            AimAndUse(FriendDummy.Instance.transform.position);
            StandInEngine.Run(0.3f);
            Assert.Equal(OrbCannon.State.Loaded, cannon.CurrentState);

            Input.Press(Settings.FriendDebugJumpKey.Value.MainKey);
            StandInEngine.Step();
            Assert.Equal(OrbCannon.State.Cooling, cannon.CurrentState);
        }
        finally
        {
            Settings.FriendDebugDummy.Value = false;
        }
    }

    [Fact]
    public void IcicleImpactStunsLikeTheSledgehammerAndTumblesTheTeammateItHits()
    {
        World.Fresh();
        // Icicles fly at the crosshair's point on the world behind a player, fanned round the tip: with the wall just
        // behind the teammate, every icicle of the fan meets them.
        Teammate.transform.position = new Vector3(-6.5f, 0f, 9.3f);
        World.SpawnHeld("Frost Wand");
        AimAndUse(Teammate.PlayerVisionTarget.VisionTransform.position);
        for (int i = 0; i < 180 && Teammate.playerHealth.health == 100; i++) StandInEngine.Step();
        StandInEngine.Run(0.1f);

        Assert.True(Teammate.playerHealth.health < 100);
        Assert.True(Teammate.tumble.isTumbling);
    }
}
