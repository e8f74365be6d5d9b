// Stand-in for the host game's assets and project settings: its layer table, its run managers and the item and
// valuable prefabs that the plug-in loads with Resources.Load (the start program calls RegisterPrefabs before
// the plug-in wakes).
using Photon.Pun;
using UnityEngine;

public static partial class GameStandIn
{
    // Every prefab hangs under this inactive object, so none of them wakes up or takes part in the level; copies
    // made with Instantiate are active as soon as they leave it.
    private static GameObject holder;

    // The game's layer table, as its project settings set it. Unity's built-in layers keep their numbers; the
    // game's own start at 8. Held items and loot are on PhysGrabObject, the level's fixed parts on Default or
    // StaticGrabObject, players' bodies on Player, enemies' bodies on Enemy.
    public static void SetLayers()
    {
        LayerMask.SetLayerName(0, "Default");
        LayerMask.SetLayerName(1, "TransparentFX");
        LayerMask.SetLayerName(2, "Ignore Raycast");
        LayerMask.SetLayerName(4, "Water");
        LayerMask.SetLayerName(5, "UI");
        LayerMask.SetLayerName(8, "Player");
        LayerMask.SetLayerName(9, "PhysGrabObject");
        LayerMask.SetLayerName(10, "StaticGrabObject");
        LayerMask.SetLayerName(11, "PhysGrabObjectHinge");
        LayerMask.SetLayerName(12, "PhysGrabObjectCart");
        LayerMask.SetLayerName(13, "Enemy");
    }

    // Builds the game's prefabs once and registers each with Resources under the path the game loads it by;
    // later calls do nothing. Also makes the run's StatsManager, which lives for the whole session and knows
    // every item.
    public static void RegisterPrefabs()
    {
        if (holder != null)
            return;
        SetLayers();

        holder = new GameObject("Game Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);

        StatsManager stats = EnsureStatsManager();

        Register(stats, "Items/Item Gun Shotgun", BuildShotgun());
        Register(stats, "Items/Item Gun Handgun", BuildHandgun());
        Register(stats, "Items/Item Grenade Explosive", BuildExplosiveGrenade());
        Register(stats, "Items/Item Grenade Shockwave", BuildShockwaveGrenade());
        Register(stats, "Items/Item Melee Sledge Hammer", BuildSledgeHammer());
        Register(stats, "Valuables/Enemy Valuable - Small", BuildEnemyValuable("Enemy Valuable - Small",
            EnemyValuableExplosion.Size.Small, 0.12f, 1000f));
        Register(stats, "Valuables/Enemy Valuable - Medium", BuildEnemyValuable("Enemy Valuable - Medium",
            EnemyValuableExplosion.Size.Medium, 0.18f, 3000f));
        Register(stats, "Valuables/Enemy Valuable - Big", BuildEnemyValuable("Enemy Valuable - Big",
            EnemyValuableExplosion.Size.Big, 0.25f, 6000f));
    }

    // The StatsManager of the session (made here if there is none), kept across scene loads.
    private static StatsManager EnsureStatsManager()
    {
        if (StatsManager.instance != null)
            return StatsManager.instance;
        var go = new GameObject("Stats Manager");
        Object.DontDestroyOnLoad(go);
        StatsManager stats = go.AddComponent<StatsManager>();
        // Awake sets it too; set here as well so the registration below never depends on when Awake runs.
        StatsManager.instance = stats;
        return stats;
    }

    // Registers the prefab under its path, and its item (with a reference back to that path, for spawning over
    // the network) in the StatsManager.
    private static void Register(StatsManager stats, string path, GameObject prefab)
    {
        Resources.Register(path, prefab);
        ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
        if (attributes == null || attributes.item == null)
            return;
        attributes.item.prefab = new PrefabRef(path, prefab);
        stats.itemDictionary[attributes.item.name] = attributes.item;
    }

    // A new, empty prefab root under the holder. Made under the holder before any component is added, so that
    // nothing on it wakes up.
    private static GameObject NewPrefab(string name, string layer)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    // A child of a prefab (or of another child), on its parent's layer.
    private static GameObject NewChild(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        go.layer = parent.layer;
        return go;
    }

    // What every grabbable item and valuable has: a network id, a body, the grab logic and the impact logic.
    private static void AddGrabObject(GameObject go, float mass)
    {
        go.AddComponent<PhotonView>();
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        PhysGrabObject grab = go.AddComponent<PhysGrabObject>();
        grab.rb = rb;
        go.AddComponent<PhysGrabObjectImpactDetector>();
    }

    // What every shop item has on top: its attributes (with its own Item and Value assets), and it can be stowed
    // and used.
    private static void AddItem(GameObject go, string displayName, float priceMin, float priceMax,
        int maxAmountInShop)
    {
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value " + displayName;
        value.valueMin = priceMin;
        value.valueMax = priceMax;

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = go.name;
        item.itemName = displayName;
        item.itemNameLocalized = displayName;
        item.description = displayName;
        item.maxAmountInShop = maxAmountInShop;
        item.value = value;

        ItemAttributes attributes = go.AddComponent<ItemAttributes>();
        attributes.item = item;
        go.AddComponent<ItemEquippable>();
        go.AddComponent<ItemToggle>();
    }

    // A visible shape: a "Mesh" child holding a primitive's renderer (with a plain material) but not its collider,
    // since colliders have their own child.
    private static GameObject AddMesh(GameObject parent, PrimitiveType shape, Vector3 localPosition, Vector3 scale,
        Color color)
    {
        GameObject mesh = GameObject.CreatePrimitive(shape);
        Object.DestroyImmediate(mesh.GetComponent<Collider>());
        mesh.name = "Mesh";
        mesh.transform.SetParent(parent.transform, false);
        mesh.transform.localPosition = localPosition;
        mesh.transform.localScale = scale;
        mesh.layer = parent.layer;
        var material = new Material(Shader.Find("Standard"));
        material.name = parent.name + " Material";
        material.color = color;
        mesh.GetComponent<Renderer>().sharedMaterial = material;
        return mesh;
    }

    // A box collider on its own child of the "Colliders" child, sized by its size (the plug-in later re-fits such
    // boxes through their transforms).
    private static void AddBox(GameObject colliders, int index, Vector3 localPosition, Vector3 size)
    {
        GameObject box = NewChild(colliders, "Collider " + index, localPosition);
        box.AddComponent<BoxCollider>().size = size;
    }
}
