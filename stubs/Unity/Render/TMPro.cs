// Stand-in for TextMeshPro's text components: they hold the text and its settings; nothing is shaped
// or drawn.
using System;
using UnityEngine.UI;

namespace TMPro;

[Flags]
public enum FontStyles
{
    Normal = 0,
    Bold = 1,
}

public enum TextAlignmentOptions
{
    TopLeft = 0,
    Center = 1,
}

public enum TextWrappingModes
{
    NoWrap = 0,
    Normal = 1,
}

// The common base of TextMeshPro's components; a Graphic, so it has the colour and RectTransform.
public abstract class TMP_Text : Graphic
{
    private string m_Text = string.Empty;

    public virtual string text
    {
        get => m_Text;
        set => m_Text = value;
    }

    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public FontStyles fontStyle { get; set; } = FontStyles.Normal;
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    public bool enableAutoSizing { get; set; }
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
}

// The world-space text component (the UI one is not used).
public sealed class TextMeshPro : TMP_Text
{
}
