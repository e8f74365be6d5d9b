// Stand-in for BepInEx's logging (ManualLogSource, LogLevel): console lines tagged with level and source.
using System;

namespace BepInEx.Logging;

// Only the levels the plug-in logs at.
public enum LogLevel
{
    Error,
    Warning,
    Info,
}

public class ManualLogSource
{
    // Stand-in-only hook: every line logged by any source, as (level, source name, text), so the host and the tests
    // can read what the plug-in reported without scraping the console.
    public static event Action<LogLevel, string, string> Logged;

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);

    private void Log(LogLevel level, object data)
    {
        string text = data?.ToString() ?? "null";
        // The same layout as BepInEx's console, e.g. "[Info   :   TaldaRo] loaded."
        Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
        Logged?.Invoke(level, SourceName, text);
    }
}
