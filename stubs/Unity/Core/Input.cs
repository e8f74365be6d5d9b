// Stand-in for Unity's Input and KeyCode: keys the host presses, each held down for one frame.
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    private static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

    /// <summary>Stand-in hook: the key is held down during the next frame only (GetKey and GetKeyDown true then).</summary>
    public static void Press(KeyCode key) => queued.Add(key);

    public static bool GetKey(KeyCode key) => down.Contains(key);
    /// <summary>
    /// This is the same test as GetKey, so a key pressed every frame reads as newly down every
    /// frame, unlike Unity, where GetKeyDown is true only in the first frame.
    /// </summary>
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);

    internal static void BeginFrame()
    {
        down.Clear();
        down.UnionWith(queued);
        queued.Clear();
    }

    internal static void EndFrame() => down.Clear();
}

public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Clear = 12,
    Return = 13,
    Pause = 19,
    Escape = 27,
    Space = 32,
    Quote = 39,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Semicolon = 59,
    Equals = 61,
    LeftBracket = 91,
    Backslash = 92,
    RightBracket = 93,
    BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadEnter = 271,
    UpArrow = 273,
    DownArrow = 274,
    RightArrow = 275,
    LeftArrow = 276,
    Insert = 277,
    Home = 278,
    End = 279,
    PageUp = 280,
    PageDown = 281,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303,
    LeftShift = 304,
    RightControl = 305,
    LeftControl = 306,
    RightAlt = 307,
    LeftAlt = 308,
    Mouse0 = 323,
    Mouse1 = 324,
    Mouse2 = 325,
}
