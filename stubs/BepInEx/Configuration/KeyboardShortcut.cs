// Stand-in for BepInEx's KeyboardShortcut: a main key plus held modifiers, read from the Unity stand-in's Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut
{
    private readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        this.modifiers = modifiers ?? new KeyCode[0];
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

    // True in the frame the main key goes down while every modifier is held; an unset shortcut never fires.
    public bool IsDown()
    {
        if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
        foreach (KeyCode modifier in Modifiers)
            if (!Input.GetKey(modifier)) return false;
        return true;
    }

    // The form written to the .cfg file: "J", or "J + LeftShift" with modifiers.
    public override string ToString()
    {
        return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }

    // Reads ToString()'s form back; key names are KeyCode names (case ignored). Throws on an unknown name so the
    // config file can keep the default and warn.
    internal static KeyboardShortcut Parse(string text)
    {
        string[] parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return new KeyboardShortcut(KeyCode.None);
        KeyCode[] keys = parts.Select(p => Enum.Parse<KeyCode>(p, true)).ToArray();
        return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }
}
