// Stand-in for Unity's Material, Shader and MaterialPropertyBlock: a material holds the values set on it.
// Nothing is drawn, so a shader is only a name and a material only a bag of named properties.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    // Shader.Find hands back the same Shader for the same name, as Unity does for a loaded shader.
    private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

    // Only Shader.Find makes shaders; Unity has no public constructor either.
    private Shader()
    {
    }

    // Every named shader is taken to be present (the game ships the built-in ones the plug-in asks
    // for: "Standard", "Sprites/Default"); an empty name finds nothing, as in Unity.
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        if (!byName.TryGetValue(name, out Shader shader) || shader == null)
        {
            shader = new Shader { name = name };
            byName[name] = shader;
        }
        return shader;
    }

    // The queue a material with this shader draws in unless it sets its own: sprite shaders are
    // transparent, the rest opaque geometry.
    internal int defaultRenderQueue => name != null && name.StartsWith("Sprites/") ? (int)RenderQueue.Transparent : (int)RenderQueue.Geometry;
}

public enum MaterialGlobalIlluminationFlags
{
    RealtimeEmissive = 1,
    EmissiveIsBlack = 4,
}

public class Material : Object
{
    private const string ColorProperty = "_Color";
    private const string MainTexProperty = "_MainTex";

    private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
    private readonly Dictionary<string, Vector2> textureOffsets = new Dictionary<string, Vector2>();
    private int customRenderQueue = -1;

    // The renderer that made this material as its own instance through Renderer.material, so that a
    // second read of .material on that renderer returns it instead of copying again.
    internal Renderer instanceOwner;

    public Material(Shader shader)
    {
        this.shader = shader;
        // Every shader is taken to have a main colour, a main texture and an emission colour, so
        // HasProperty finds them before they are set; the defaults are Unity's (white, none, black).
        colors[ColorProperty] = Color.white;
        colors["_EmissionColor"] = Color.black;
        textures[MainTexProperty] = null;
    }

    // A copy keeps its own values: changing either afterwards leaves the other as it was.
    public Material(Material source)
    {
        name = source.name;
        shader = source.shader;
        colors = new Dictionary<string, Color>(source.colors);
        floats = new Dictionary<string, float>(source.floats);
        textures = new Dictionary<string, Texture>(source.textures);
        textureOffsets = new Dictionary<string, Vector2>(source.textureOffsets);
        customRenderQueue = source.customRenderQueue;
        globalIlluminationFlags = source.globalIlluminationFlags;
    }

    public Shader shader { get; set; }

    public Color color
    {
        get => GetColor(ColorProperty);
        set => SetColor(ColorProperty, value);
    }

    public Texture mainTexture
    {
        get => GetTexture(MainTexProperty);
        set => SetTexture(MainTexProperty, value);
    }

    public Vector2 mainTextureOffset
    {
        get => GetTextureOffset(MainTexProperty);
        set => SetTextureOffset(MainTexProperty, value);
    }

    // -1 in Unity means "the shader's queue"; reading gives the queue actually used.
    public int renderQueue
    {
        get => customRenderQueue >= 0 ? customRenderQueue : (shader != null ? shader.defaultRenderQueue : (int)RenderQueue.Geometry);
        set => customRenderQueue = value;
    }

    // A new material does not emit, as Unity marks it.
    public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

    // A property exists once anything sets it, besides the ones every shader is taken to have.
    public bool HasProperty(string name) =>
        name != null && (colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name));

    public void SetColor(string name, Color value) => colors[name] = value;

    // A colour never set reads as clear (all zero).
    public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

    public void SetFloat(string name, float value) => floats[name] = value;

    public void SetTexture(string name, Texture value) => textures[name] = value;

    public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;

    public void SetTextureOffset(string name, Vector2 value)
    {
        textureOffsets[name] = value;
        if (!textures.ContainsKey(name))
        {
            textures[name] = null;
        }
    }

    public Vector2 GetTextureOffset(string name) => textureOffsets.TryGetValue(name, out Vector2 v) ? v : new Vector2(0f, 0f);

    // Keywords only pick shader variants, and nothing is drawn or reads them back, so they are not kept.
    public void EnableKeyword(string keyword)
    {
    }
}

// Per-renderer overrides that leave the shared material untouched. Nothing is drawn and nothing reads them back,
// so a block keeps none of the values set on it.
public sealed class MaterialPropertyBlock
{
    public void SetColor(string name, Color value)
    {
    }
}
