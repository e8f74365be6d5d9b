// Stand-in for Unity's small enums: HideFlags, SendMessageOptions, FindObjectsSortMode, PrimitiveType, Space.
using System;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    DontUnloadUnusedAsset = 32,
    HideAndDontSave = 61,
}

public enum SendMessageOptions
{
    RequireReceiver = 0,
    DontRequireReceiver = 1,
}

public enum FindObjectsSortMode
{
    None = 0,
}

public enum PrimitiveType
{
    Sphere = 0,
    Capsule = 1,
    Cylinder = 2,
    Cube = 3,
    Plane = 4,
    Quad = 5,
}

/// <summary>
/// Unity's Space also has World = 0; this stub defines only Self.
/// </summary>
public enum Space
{
    Self = 1,
}
