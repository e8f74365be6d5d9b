// Stand-in for the host game's ItemBattery: an item's charge, counted in bars, that shooting drains.
using UnityEngine;

public class ItemBattery : MonoBehaviour
{
    // How many bars a full battery holds; the plug-in sets it to a weapon's charges.
    public int batteryBars = 6;

    // The charge in percent of a full battery (0..100).
    public float batteryLife = 100f;

    // The charge in whole bars, rounded up so that any charge left counts as a bar; the plug-in reads it by name
    // ("batteryLifeInt") to tell an empty weapon.
    private int batteryLifeInt;

    // Set by an item that shows its charge its own way, to keep the bars indicator hidden; the plug-in writes it by
    // name ("suppressBatteryUI").
    private bool suppressBatteryUI;

    // The bars indicator over the item, shown while the item is held; the plug-in reads it by name.
    private BatteryVisualLogic batteryVisualLogic;

    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
        UpdateBars();
    }

    private void Update()
    {
        // batteryLife may be set directly (a charging station, a test), so the bars follow it every frame.
        UpdateBars();
        if (batteryVisualLogic != null)
        {
            bool show = !suppressBatteryUI && physGrabObject != null && physGrabObject.grabbed;
            if (batteryVisualLogic.gameObject.activeSelf != show)
                batteryVisualLogic.gameObject.SetActive(show);
        }
    }

    // Takes whole bars (a gun with batteryDrainFullBar spends batteryDrainFullBars of them a shot).
    public void RemoveFullBar(int bars)
    {
        if (bars <= 0 || batteryBars <= 0)
            return;
        Drain(bars * 100f / batteryBars);
    }

    // Takes a share of the charge in percent (a gun without batteryDrainFullBar spends batteryDrain a shot).
    public void Drain(float percent)
    {
        if (percent <= 0f)
            return;
        batteryLife = Mathf.Max(0f, batteryLife - percent);
        UpdateBars();
    }

    private void UpdateBars()
    {
        batteryLife = Mathf.Clamp(batteryLife, 0f, 100f);
        // A small tolerance, so that six sixths of a bar taken from 100 % leave exactly zero and not a float crumb.
        float bars = batteryLife / 100f * Mathf.Max(1, batteryBars);
        batteryLifeInt = Mathf.CeilToInt(bars - 0.001f);
        if (batteryLifeInt < 0)
            batteryLifeInt = 0;
    }

    // The bars left, for the gun in this assembly (others read the field by name, as the plug-in does).
    internal int BarsLeft
    {
        get
        {
            UpdateBars();
            return batteryLifeInt;
        }
    }
}
