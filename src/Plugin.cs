/*
 * Plugin entry point. Awake keeps the logger, binds the settings, applies every Harmony patch in
 * this assembly, and initializes the shared effects and the dummy watcher. It then builds and
 * registers each item in turn. Register turns a failure in one builder into logged errors and
 * skips that item, so the remaining items still load.
 */
using System;
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace TaldaRo;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "TaldaRo";
    public const string Name = "TaldaRo";
    public const string Version = "1.0.0";

    internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

    private void Awake()
    {
        Log = Logger;
        // This runs before any Register call because the builders read Settings values while
        // building, such as the Plasma Rifle's shots per charge.
        Settings.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        RocketExplosion.Init();
        IcicleStun.Init();
        // Watches for levels, for the Friendship Cannon's test dummy (the DebugDummy setting).
        FriendDummy.CreateWatcher();
        Register("Rocket Launcher", RocketLauncherBuilder.Build);
        Register("Plasma Rifle", PlasmaRifleBuilder.Build);
        Register("Ember Wand", WandBuilder.BuildEmber);
        Register("Frost Wand", WandBuilder.BuildFrost);
        Register("Healing Wand", WandBuilder.BuildHealing);
        Register("Lightning Wand", WandBuilder.BuildLightning);
        Register("Ember Staff", WandBuilder.BuildEmberStaff);
        Register("Frost Staff", WandBuilder.BuildFrostStaff);
        Register("Lightning Staff", WandBuilder.BuildLightningStaff);
        Register("Evolution Crystal", EvolutionCrystal.Build);
        Register("Orb Cannon", OrbCannonBuilder.Build);
        Register("Friendship Cannon", OrbCannonBuilder.BuildFriendship);
        Log.LogInfo($"{Name} {Version} loaded.");
    }

    private static void Register(string displayName, Func<GameObject> build)
    {
        GameObject go = null;
        try
        {
            // An exception and a null result both end up in the null check below.
            go = build();
        }
        catch (Exception e)
        {
            Log.LogError($"Building the {displayName} failed: {e}");
        }
        if (go == null)
        {
            Log.LogError($"{displayName} could not be built; it will not be available.");
            return;
        }
        // The prefab must carry an ItemAttributes component, and a null result from REPOLib is
        // treated as a refused registration.
        if (Items.RegisterItem(go.GetComponent<ItemAttributes>()) == null)
        {
            Log.LogError($"REPOLib refused to register the {displayName}.");
            return;
        }
        Log.LogInfo($"{displayName} registered.");
    }
}
