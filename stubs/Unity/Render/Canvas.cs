// Stand-in for Unity's Canvas: holds how and in what order the UI under it would be drawn; nothing is drawn.
namespace UnityEngine;

public enum RenderMode
{
    ScreenSpaceOverlay = 0,
}

// A canvas lays out by RectTransform, so adding one swaps the object's Transform for it (as in Unity).
[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public int sortingOrder { get; set; }
}
