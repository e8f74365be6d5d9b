// Stand-in for the host game's BatteryVisualLogic: the bars indicator of a battery, on an item or an inventory spot.
using UnityEngine;

// Only its GameObject is used: owners show and hide it (the plug-in hides it for its orb cannon). The stand-in draws
// nothing, so it has no members of its own.
public class BatteryVisualLogic : MonoBehaviour
{
}
