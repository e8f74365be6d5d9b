// Stand-in for Unity's UnityEngine.UI (Graphic, RawImage): settings holders; nothing is laid out or drawn.
namespace UnityEngine.UI;

// Unity's UI graphics are MonoBehaviours laid out by a RectTransform, which adding one puts in
// place of a plain Transform.
[RequireComponent(typeof(RectTransform))]
public abstract class Graphic : MonoBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;

    public RectTransform rectTransform => transform as RectTransform;
}

public sealed class RawImage : Graphic
{
    public Texture texture { get; set; }

    // The whole texture unless told otherwise.
    public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
}
