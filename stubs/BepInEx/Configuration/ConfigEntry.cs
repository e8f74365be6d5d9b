// Stand-in for BepInEx's ConfigEntry<T>: one bound setting whose Value reads and writes through to its .cfg file.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration;

// The untyped part the file needs to write any entry; public only because ConfigEntry<T> derives from it, its
// members stay internal since no caller reaches for them.
public abstract class ConfigEntryBase
{
    private protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        File = file;
        Section = section;
        Key = key;
        SettingType = settingType;
        DefaultBoxed = defaultValue;
        Description = description ?? new ConfigDescription("");
    }

    internal ConfigFile File { get; }
    internal string Section { get; }
    internal string Key { get; }
    internal Type SettingType { get; }
    internal object DefaultBoxed { get; }
    internal ConfigDescription Description { get; }
    internal abstract object Boxed { get; }

    // Applied to values from the file and to every assignment, so an entry never holds a value out of its range.
    internal object ClampValue(object value)
    {
        return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        : base(file, section, key, typeof(T), defaultValue, description)
    {
        value = (T)ClampValue(defaultValue);
    }

    internal override object Boxed => value;

    public T Value
    {
        get => value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
            this.value = clamped;
            // BepInEx saves on every change by default; the plug-in relies on that for its one-time reset.
            if (File.SaveOnConfigSet) File.Save();
        }
    }

    // Loading from the file goes around the save-on-set, since the file already holds the value.
    internal void SetFromFile(T fromFile)
    {
        value = (T)ClampValue(fromFile);
    }
}
