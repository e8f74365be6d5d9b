// Stand-in for BepInEx's plug-in attributes (BepInPlugin, BepInDependency): metadata the loader reads.
using System;

namespace BepInEx;

// The loader finds the plug-in class by this attribute and names its config file and log source after it.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

// Flag values as BepInEx numbers them, so a hard dependency is the default.
[Flags]
public enum DependencyFlags
{
    HardDependency = 1,
}

// Only recorded: in the stand-in every dependency (REPOLib) is always present, so there is nothing to resolve.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}
