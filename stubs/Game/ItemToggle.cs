// Stand-in for the host game's ItemToggle: the on/off state a holder flips by using a held item, and who flipped it.
using UnityEngine;

public class ItemToggle : MonoBehaviour
{
    // Items (the gun, the grenade, the plug-in's crystal) watch this for a change: each flip is one use.
    public bool toggleState;

    // The PhotonView id of the player who flipped it last; the plug-in reads it by name to act only on the local
    // player's own use.
    private int playerTogglePhotonID = -1;

    // Stand-in-only: what the game's input does when the holder uses the item (PhysGrabber.UseHeldItem calls it).
    public void ToggleItem(bool toggle, int playerPhotonID)
    {
        playerTogglePhotonID = playerPhotonID;
        toggleState = toggle;
    }
}
