// Stand-in for BepInEx's ConfigFile: binds settings to a .cfg file in BepInEx's layout, reading saved values back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public class ConfigFile
{
    // Warnings about unreadable values go out like BepInEx's own, under its name.
    private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

    private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

    // Values read from the file for keys not bound (yet): Bind takes its value from here, and Save keeps the rest
    // so that settings of an older or newer plug-in version are not thrown away.
    private readonly Dictionary<(string Section, string Key), string> fromFile =
        new Dictionary<(string Section, string Key), string>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) ReadFile();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    // On by default, as in BepInEx: every changed Value is written to disk at once.
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        return Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!CfgText.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
            throw new ArgumentException($"The acceptable values of {section}.{key} are not of type {typeof(T)}.");

        // Binding the same key twice hands back the same entry, so both callers see one value.
        ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
        if (existing != null)
        {
            if (existing is ConfigEntry<T> same) return same;
            throw new ArgumentException($"{section}.{key} is already bound as {existing.SettingType}.");
        }

        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
        if (fromFile.TryGetValue((section, key), out string text))
        {
            try
            {
                entry.SetFromFile((T)CfgText.Parse(text, typeof(T)));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Log.LogWarning($"Config value of setting \"{section}.{key}\" could not be parsed and will be ignored. " +
                    $"Reason: {e.Message}; Value: {text}");
            }
            fromFile.Remove((section, key));
        }
        entries.Add(entry);
        // Written after every bind, so the file holds each bound entry (and a clamped or unreadable value is
        // corrected on disk) whatever the plug-in does next.
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Reads "[Section]" headers and "Key = value" lines; comments and blank lines carry nothing to read back.
    // Called before anything is bound, so every value waits in fromFile for its Bind.
    private void ReadFile()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
    }

    public void Save()
    {
        var text = new StringBuilder();
        // Sections and entries keep the order they were first bound (then unbound leftovers from the file), so
        // the file reads in the plug-in's own order.
        var sections = entries.Select(e => e.Section).Concat(fromFile.Keys.Select(k => k.Section)).Distinct().ToList();
        foreach (string section in sections)
        {
            text.Append('[').Append(section).Append("]\n\n");
            foreach (ConfigEntryBase entry in entries.Where(e => e.Section == section))
            {
                foreach (string line in entry.Description.Description.Split('\n'))
                    if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                text.Append("# Default value: ").Append(CfgText.Write(entry.DefaultBoxed, entry.SettingType)).Append('\n');
                if (entry.Description.AcceptableValues != null)
                    text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                else if (entry.SettingType.IsEnum)
                    text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                text.Append(entry.Key).Append(" = ").Append(CfgText.Write(entry.Boxed, entry.SettingType)).Append("\n\n");
            }
            foreach (var leftover in fromFile.Where(kv => kv.Key.Section == section))
                text.Append(leftover.Key.Key).Append(" = ").Append(leftover.Value).Append("\n\n");
        }
        string directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }
}

// Text form of each supported setting type in the file: invariant culture, so a file reads the same on any locale.
internal static class CfgText
{
    internal static bool CanConvert(Type type)
    {
        return type == typeof(int) || type == typeof(float) || type == typeof(bool) || type == typeof(string)
            || type.IsEnum || type == typeof(KeyboardShortcut);
    }

    internal static string Write(object value, Type type)
    {
        if (type == typeof(string)) return Escape((string)value ?? "");
        if (type == typeof(bool)) return (bool)value ? "true" : "false";
        if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
        if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
        return value.ToString();
    }

    internal static object Parse(string text, Type type)
    {
        if (type == typeof(string)) return Unescape(text);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
        throw new ArgumentException($"Type {type} is not supported by the config system.");
    }

    // A value lives on one line, so line breaks (and the backslash that escapes them) are written as escapes.
    private static string Escape(string s)
    {
        return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            char next = s[++i];
            sb.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
        }
        return sb.ToString();
    }
}
