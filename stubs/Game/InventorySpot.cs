// Stand-in for the host game's InventorySpot: one slot of a player's inventory, which can hold an equipped item.
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventorySpot : MonoBehaviour
{
    // The item stowed here, or null; ItemEquippable.Equip and Unequip set it.
    public ItemEquippable CurrentItem { get; internal set; }

    // The slot's own bars indicator, shown while the stowed item has a battery; the plug-in reads it by name
    // ("batteryVisualLogic") and hides it for its orb cannon.
    private BatteryVisualLogic batteryVisualLogic;

    private void Awake()
    {
        batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
        if (batteryVisualLogic == null)
        {
            var visual = new GameObject("Battery Visual");
            visual.transform.SetParent(transform, false);
            batteryVisualLogic = visual.AddComponent<BatteryVisualLogic>();
            visual.SetActive(false);
        }
    }

    private void Update()
    {
        if (CurrentItem != null)
            StateOccupied();
        else
            StateIdle();
    }

    // Runs every frame while an item is stowed here. Kept out of line so that Harmony patches on it take (the
    // plug-in hides the bars after it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateOccupied()
    {
        bool hasBattery = CurrentItem.GetComponent<ItemBattery>() != null;
        if (batteryVisualLogic != null && batteryVisualLogic.gameObject.activeSelf != hasBattery)
            batteryVisualLogic.gameObject.SetActive(hasBattery);
    }

    private void StateIdle()
    {
        if (batteryVisualLogic != null && batteryVisualLogic.gameObject.activeSelf)
            batteryVisualLogic.gameObject.SetActive(false);
    }
}
