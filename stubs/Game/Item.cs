// Stand-in for the host game's Item: the shop-facing description of an item (a ScriptableObject asset).
using UnityEngine;

public class Item : ScriptableObject
{
    // The name shown in the shop; the asset's own name (Object.name) is the key the run's dictionaries use.
    public string itemName;
    // A localisation key in the game; the plug-in only clears it.
    public string itemNameLocalized;
    public string description;
    public int maxAmountInShop = 1;
    // The price range; shared between the item and its copies until a copy is given its own.
    public Value value;
    // Where the item's prefab is found, for spawning it over the network (PhotonNetwork.InstantiateRoomObject).
    public PrefabRef prefab;
}
