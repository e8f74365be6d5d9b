// Stand-in for Unity's Rect: a 2D rectangle given by position and size. Nothing reads one back (nothing is drawn),
// so it keeps none of them.
namespace UnityEngine;

public struct Rect
{
    public Rect(float x, float y, float width, float height)
    {
    }
}
