// Stand-in for Unity's Resources: assets looked up by path in a registry the game and REPOLib stand-ins fill.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class Resources
{
    // Unity's resource paths are not case-sensitive.
    private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stand-in hook: what Resources.Load returns for <paramref name="path"/> from now on.</summary>
    public static void Register(string path, Object asset) => assets[path] = asset;

    /// <summary>The asset registered under the path, or null when there is none, it is destroyed or of another type.</summary>
    public static T Load<T>(string path) where T : Object =>
        path != null && assets.TryGetValue(path, out Object o) && Object.IsAlive(o) ? o as T : null;

    internal static void ForgetDestroyed()
    {
        foreach (string key in assets.Where(kv => !Object.IsAlive(kv.Value)).Select(kv => kv.Key).ToList()) assets.Remove(key);
    }
}
