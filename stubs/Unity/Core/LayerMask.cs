// Stand-in for Unity's LayerMask: a 32-bit layer set and the layer-name table (filled with SetLayerName).
namespace UnityEngine;

public struct LayerMask
{
    // Unity's built-in layers; the game stand-in names the rest.
    private static readonly string[] names = BuiltIn();

    private int m_Mask;

    public int value { get => m_Mask; set => m_Mask = value; }

    private static string[] BuiltIn()
    {
        var n = new string[32];
        n[0] = "Default";
        n[1] = "TransparentFX";
        n[2] = "Ignore Raycast";
        n[4] = "Water";
        n[5] = "UI";
        return n;
    }

    /// <summary>Stand-in hook: names a layer (0..31), as the project's tag-and-layer settings would.</summary>
    public static void SetLayerName(int layer, string name)
    {
        if (layer >= 0 && layer < 32) names[layer] = name;
    }

    public static int NameToLayer(string layerName)
    {
        for (int i = 0; i < 32; i++)
        {
            if (names[i] != null && names[i] == layerName) return i;
        }
        return -1;
    }

    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

    /// <summary>The mask of the named layers; unknown names add nothing.</summary>
    public static int GetMask(params string[] layerNames)
    {
        if (layerNames == null) return 0;
        int mask = 0;
        foreach (string n in layerNames)
        {
            int layer = NameToLayer(n);
            if (layer != -1) mask |= 1 << layer;
        }
        return mask;
    }
}
