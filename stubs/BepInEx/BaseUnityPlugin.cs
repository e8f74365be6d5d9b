// Stand-in for BepInEx's BaseUnityPlugin: the MonoBehaviour every plug-in derives from, with its Config and Logger.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Stand-in-only hand-over: the loader adds the plug-in with AddComponent, which runs Awake at once, so it cannot
    // set Config/Logger afterwards. It sets these two first; the next plug-in constructed takes them (and clears them),
    // so every plug-in reads its own file and log source already in Awake.
    public static ConfigFile NextConfig { get; set; }
    public static ManualLogSource NextLogger { get; set; }

    private ConfigFile config;
    private ManualLogSource logger;

    protected BaseUnityPlugin()
    {
        config = NextConfig;
        logger = NextLogger;
        NextConfig = null;
        NextLogger = null;
    }

    // Falls back to what BepInEx itself would give (BepInEx/config/<GUID>.cfg under the working directory, a log
    // source named after the plug-in) when the loader handed nothing over, or when the engine built the component
    // without running its constructor.
    public ConfigFile Config
    {
        get
        {
            if (config == null)
            {
                config = NextConfig ?? new ConfigFile(Path.Combine("BepInEx", "config", Metadata().GUID + ".cfg"), true);
                NextConfig = null;
            }
            return config;
        }
    }

    protected ManualLogSource Logger
    {
        get
        {
            if (logger == null)
            {
                logger = NextLogger ?? new ManualLogSource(Metadata().Name);
                NextLogger = null;
            }
            return logger;
        }
    }

    private BepInPlugin Metadata()
    {
        return GetType().GetCustomAttribute<BepInPlugin>()
            ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
    }
}
