// The start program's loader part, standing in for BepInEx's loader: it finds the plug-in in TaldaRo.dll and starts it
// on a GameObject of its own, as BepInEx does in the game's host process.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Host;

public static class Loader
{
    private static BaseUnityPlugin loaded;

    // Loads the plug-in once per process and returns it; a second call returns the same one, because running Awake
    // again would apply the Harmony patches twice and register every item again. The tests call this as the program does.
    public static BaseUnityPlugin Load(string gameFolder)
    {
        if (loaded != null) return loaded;

        // The game's own prefabs exist before any plug-in wakes; the plug-in clones them in Awake.
        GameStandIn.RegisterPrefabs();

        Assembly assembly = PluginAssembly();
        // Only by reflection, as BepInEx knows nothing of the plug-in at compile time.
        Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
            && t.GetCustomAttribute<BepInPlugin>() != null);
        BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();

        // AddComponent runs Awake at once, so the config file and log source are handed over before it.
        BaseUnityPlugin.NextConfig = new ConfigFile(Path.Combine(gameFolder, "BepInEx", "config", info.GUID + ".cfg"), true);
        BaseUnityPlugin.NextLogger = new ManualLogSource(info.Name);
        var holder = new GameObject(info.Name);
        // A plug-in outlives every scene change, such as the level that LevelGenerator.Generate rebuilds.
        UnityEngine.Object.DontDestroyOnLoad(holder);
        loaded = (BaseUnityPlugin)holder.AddComponent(type);
        return loaded;
    }

    // TaldaRo.dll beside the host; when the process already has it (a test that names the plug-in's types), that one,
    // so that the plug-in's statics exist only once.
    private static Assembly PluginAssembly()
    {
        Assembly had = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "TaldaRo");
        if (had != null) return had;
        string folder = Path.GetDirectoryName(typeof(Loader).Assembly.Location);
        return Assembly.LoadFrom(Path.Combine(folder, "TaldaRo.dll"));
    }
}
