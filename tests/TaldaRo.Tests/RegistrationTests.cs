// Plugin.Register: an item whose builder throws or returns null is left out with an error, and loading goes on.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace TaldaRo.Tests;

public class RegistrationTests
{
    [Fact]
    public void AnItemWhoseBuilderThrowsOrReturnsNullIsLeftOut()
    {
        World.Fresh();
        // Register is private; Awake is its only caller, and it has run once already.
        MethodInfo register = typeof(Plugin).GetMethod("Register", BindingFlags.NonPublic | BindingFlags.Static);
        int before = StatsManager.instance.itemDictionary.Count;
        var errors = new List<string>();
        Action<LogLevel, string, string> log = (level, _, text) => { if (level == LogLevel.Error) errors.Add(text); };
        ManualLogSource.Logged += log;
        try
        {
            register.Invoke(null, new object[] { "Broken Wand", (Func<GameObject>)(() => throw new InvalidOperationException("no mesh")) });
            register.Invoke(null, new object[] { "Empty Wand", (Func<GameObject>)(() => null) });
        }
        finally
        {
            ManualLogSource.Logged -= log;
        }
        Assert.Equal(before, StatsManager.instance.itemDictionary.Count);
        Assert.Contains(errors, e => e.Contains("Broken Wand"));
        Assert.Contains(errors, e => e.Contains("Empty Wand"));
    }
}
