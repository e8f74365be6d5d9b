// Stand-in for the host game's prefab reference on an Item: the Resources path of the prefab, and the prefab itself.
using UnityEngine;

public class PrefabRef
{
    // The prefab given when the reference was made; null means it is looked up by its path when asked for.
    private readonly GameObject prefab;

    // Stand-in-only constructor: the game stand-in and REPOLib's stand-in make the references for the prefabs they
    // register with Resources under resourcePath.
    public PrefabRef(string resourcePath, GameObject prefab = null)
    {
        ResourcePath = resourcePath;
        this.prefab = prefab;
    }

    public string ResourcePath { get; }

    public GameObject Prefab => prefab != null ? prefab : Resources.Load<GameObject>(ResourcePath);
}
