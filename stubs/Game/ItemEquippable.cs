// Stand-in for the host game's ItemEquippable: an item that can be put away in an inventory spot and taken out again.
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
    // How small a stowed item is kept: the game shrinks items into the inventory, and the plug-in treats a wand
    // below half size as stowed.
    private const float StowedScale = 0.01f;

    // True while the item sits in an inventory spot; the plug-in reads it by name ("isEquipped").
    private bool isEquipped;

    // The spot it sits in, and its own scale to give back when it comes out.
    private InventorySpot spot;
    private Vector3 scaleBeforeStowing = Vector3.one;

    public bool IsEquipped() => isEquipped;

    // Stand-in-only (the game's inventory keys): puts the item into the spot. Whoever holds it lets go, and it
    // rides along with the spot, tiny and out of the physics, until taken out. False when the spot is taken.
    public bool Equip(InventorySpot target)
    {
        if (target == null || isEquipped || (target.CurrentItem != null && target.CurrentItem != this))
            return false;
        PhysGrabObject grab = GetComponent<PhysGrabObject>();
        if (grab != null)
            grab.OverrideGrabDisable(0.1f);
        spot = target;
        spot.CurrentItem = this;
        isEquipped = true;
        scaleBeforeStowing = transform.localScale;
        transform.localScale = scaleBeforeStowing * StowedScale;
        SetPhysics(false);
        FollowSpot();
        return true;
    }

    // Stand-in-only: takes the item out of its spot; it comes back at full size where the spot is.
    public void Unequip()
    {
        if (!isEquipped)
            return;
        if (spot != null && spot.CurrentItem == this)
            spot.CurrentItem = null;
        FollowSpot();
        spot = null;
        isEquipped = false;
        transform.localScale = scaleBeforeStowing;
        SetPhysics(true);
    }

    private void LateUpdate()
    {
        if (isEquipped)
            FollowSpot();
    }

    private void OnDestroy()
    {
        if (spot != null && spot.CurrentItem == this)
            spot.CurrentItem = null;
    }

    private void FollowSpot()
    {
        if (spot != null)
            transform.position = spot.transform.position;
    }

    // A stowed item neither falls nor collides.
    private void SetPhysics(bool on)
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
            rb.isKinematic = !on;
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger)
                c.enabled = on;
    }
}
