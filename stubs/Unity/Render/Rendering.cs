// Stand-in for Unity's UnityEngine.Rendering enums used on meshes, materials and renderers.
namespace UnityEngine.Rendering;

// 16-bit indices (Unity's default) reach 65535 vertices; 32-bit lifts the limit.
public enum IndexFormat
{
    UInt16 = 0,
    UInt32 = 1,
}

// Unity's queue numbers: materials draw in increasing order.
public enum RenderQueue
{
    Geometry = 2000,
    Transparent = 3000,
}

public enum ShadowCastingMode
{
    Off = 0,
    On = 1,
}
