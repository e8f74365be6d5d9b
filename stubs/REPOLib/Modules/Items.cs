// Stand-in for REPOLib's Items module: registers a mod's item with the game stand-in so it can be bought and spawned.
using UnityEngine;

namespace REPOLib.Modules;

public static class Items
{
    // Returns the registered Item, or null when it declines: no ItemAttributes or Item, or an item name or resource
    // path that is already taken (a second registration would replace the first item under the same key).
    public static object RegisterItem(ItemAttributes itemAttributes)
    {
        if (itemAttributes == null || itemAttributes.item == null)
        {
            Decline("an item without ItemAttributes or Item");
            return null;
        }
        Item item = itemAttributes.item;
        GameObject prefab = itemAttributes.gameObject;
        if (prefab == null || string.IsNullOrEmpty(item.name))
        {
            Decline($"\"{item.itemName}\": it has no prefab or no name");
            return null;
        }

        // Keyed by the Item asset's name, as the game's own items are, because the plug-in looks items up by
        // item.name (e.g. the staff a crystal evolves a wand into). The prefab goes where the game keeps its items.
        StatsManager stats = FindOrMakeStatsManager();
        string path = "Items/" + item.name;
        if (stats.itemDictionary.ContainsKey(item.name) || Resources.Load<Object>(path) != null)
        {
            Decline($"\"{item.name}\": the name is already taken");
            return null;
        }

        Resources.Register(path, prefab);
        // The Item was copied from a vanilla one and still points at that item's prefab; it has to point at its
        // own so PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, ...) spawns this item.
        item.prefab = new PrefabRef(path, prefab);
        stats.itemDictionary[item.name] = item;
        return item;
    }

    // The run's StatsManager normally exists already (GameStandIn.RegisterPrefabs makes it before any plug-in
    // loads); made the way the game stand-in makes it otherwise, kept across scene loads.
    private static StatsManager FindOrMakeStatsManager()
    {
        if (StatsManager.instance != null) return StatsManager.instance;
        var go = new GameObject("Stats Manager");
        Object.DontDestroyOnLoad(go);
        StatsManager stats = go.AddComponent<StatsManager>();
        StatsManager.instance = stats;
        return stats;
    }

    private static void Decline(string what)
    {
        System.Console.Error.WriteLine($"REPOLib: not registering {what}.");
    }
}
