// Stand-in for Unity's Texture, Texture2D and Sprite: textures keep their size and pixels; nothing is
// uploaded or sampled by a GPU.
using System;

namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4,
}

public enum FilterMode
{
    Bilinear = 1,
}

public enum TextureWrapMode
{
    Repeat = 0,
    Clamp = 1,
}

public class Texture : Object
{
    // Unity's defaults for a new texture.
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

public sealed class Texture2D : Texture
{
    private readonly int m_Width;
    private readonly int m_Height;
    private Color[] pixels;

    // Pixels start clear. The format and mip chain only describe GPU storage, which the stand-in
    // does not have, so they are not kept.
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        m_Width = Math.Max(0, width);
        m_Height = Math.Max(0, height);
        pixels = new Color[m_Width * m_Height];
    }

    // Rows run from the bottom (y = 0) up, as in Unity. A pixel outside the texture is ignored.
    public void SetPixel(int x, int y, Color color)
    {
        if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
        {
            return;
        }
        pixels[y * m_Width + x] = color;
    }

    // The whole texture at once, row by row from the bottom; Unity rejects an array of another size.
    public void SetPixels(Color[] colors)
    {
        if (colors == null || colors.Length != pixels.Length)
        {
            Console.Error.WriteLine($"Texture2D.SetPixels: the array has {colors?.Length ?? 0} pixels, the texture {pixels.Length}.");
            return;
        }
        pixels = (Color[])colors.Clone();
    }

    public void SetPixels32(Color32[] colors)
    {
        if (colors == null || colors.Length != pixels.Length)
        {
            Console.Error.WriteLine($"Texture2D.SetPixels32: the array has {colors?.Length ?? 0} pixels, the texture {pixels.Length}.");
            return;
        }
        Color[] next = new Color[colors.Length];
        for (int i = 0; i < colors.Length; i++)
        {
            next[i] = colors[i];
        }
        pixels = next;
    }

    // Uploading to the GPU has no counterpart here.
    public void Apply()
    {
    }

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
    {
    }
}

// Only ever referenced (an item's icon); it holds nothing here.
public sealed class Sprite : Object
{
}
