// Stand-in for the host game's ShopManager: the shop level's list of items the team means to buy.
using System.Collections.Generic;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    // Set while a shop exists (only in the shop level); null elsewhere.
    public static ShopManager instance;

    // The items on the team's shopping list.
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Takes an item off the shopping list (when it leaves the shop floor without being bought).
    public void ShoppingListItemRemove(ItemAttributes item)
    {
        shoppingList.Remove(item);
    }
}
