// Stand-in for Unity's Light: holds the light's settings; nothing is lit.
namespace UnityEngine;

public enum LightType
{
    Point = 2,
}

public enum LightShadows
{
    None = 0,
}

public sealed class Light : Behaviour
{
    // A light added from code starts as Unity's does: a white point light of intensity 1 and range
    // 10, without shadows.
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; } = LightShadows.None;
}
