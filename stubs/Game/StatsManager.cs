// Stand-in for the host game's StatsManager: the run's record of every item there is and of the items the team owns.
using System.Collections.Generic;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    // Every item the game knows, by the Item asset's name (the vanilla items, and those a mod registers).
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    // How many of each item the team owns, by item name.
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // The team now owns one more of the item.
    public void ItemPurchase(string itemName)
    {
        if (string.IsNullOrEmpty(itemName))
            return;
        itemsPurchased.TryGetValue(itemName, out int count);
        itemsPurchased[itemName] = count + 1;
    }

    // The team owns one fewer. Takes an item name or an owned object's instance name (ItemAttributes.instanceName,
    // "<item name>/<number>"), which counts toward its item.
    public void ItemRemove(string name)
    {
        if (string.IsNullOrEmpty(name))
            return;
        string itemName = itemsPurchased.ContainsKey(name) || name.IndexOf('/') < 0
            ? name
            : name.Substring(0, name.LastIndexOf('/'));
        if (!itemsPurchased.TryGetValue(itemName, out int count))
            return;
        if (count <= 1)
            itemsPurchased.Remove(itemName);
        else
            itemsPurchased[itemName] = count - 1;
    }
}
