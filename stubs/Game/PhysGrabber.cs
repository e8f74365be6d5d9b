// Stand-in for the host game's PhysGrabber: a player's hand, which holds one PhysGrabObject at a time.
using Photon.Pun;
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    // The player this hand belongs to; found on the parents when whoever adds the grabber leaves it unset.
    public PlayerAvatar playerAvatar;

    // What the hand holds now, or null.
    public PhysGrabObject grabbedPhysGrabObject;

    // Seconds left before the hand may grab again (ReleaseObject's second argument).
    private float grabDisableTimer;

    private void Awake()
    {
        if (playerAvatar == null)
            playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    private void Update()
    {
        if (grabDisableTimer > 0f)
            grabDisableTimer = Mathf.Max(0f, grabDisableTimer - Time.deltaTime);
        // An object destroyed in the hand compares equal to null; the hand then holds nothing at all.
        if (grabbedPhysGrabObject == null)
            grabbedPhysGrabObject = null;
    }

    // Stand-in-only (the game grabs what the player aims at with the grab key): takes hold of the object, letting
    // go of anything held before. False when the object cannot be grabbed now (dead, grab disabled, or this hand
    // just let go).
    public bool Grab(PhysGrabObject target)
    {
        if (target == null || !target.CanBeGrabbed || grabDisableTimer > 0f)
            return false;
        if (playerAvatar == null)
            playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (grabbedPhysGrabObject == target)
            return true;
        if (grabbedPhysGrabObject != null)
            ReleaseObject(0, 0f);
        grabbedPhysGrabObject = target;
        target.GrabStarted(this);
        return true;
    }

    // Lets go of the held object. photonViewID names the object to let go of (0 for whatever is held); another
    // object's id leaves the hand as it is. For disableTimer seconds the hand cannot grab again, as after the
    // game's forced releases.
    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        PhysGrabObject held = grabbedPhysGrabObject;
        if (held == null)
        {
            grabbedPhysGrabObject = null;
            return;
        }
        if (photonViewID != 0)
        {
            PhotonView view = held.GetComponent<PhotonView>();
            if (view != null && view.ViewID != photonViewID)
                return;
        }
        grabbedPhysGrabObject = null;
        grabDisableTimer = Mathf.Max(grabDisableTimer, disableTimer);
        held.GrabEnded(this);
    }

    // Stand-in-only (the game's use key): flips the held item's ItemToggle as this player. False when nothing
    // toggleable is held.
    public bool UseHeldItem()
    {
        ItemToggle toggle = grabbedPhysGrabObject != null ? grabbedPhysGrabObject.GetComponent<ItemToggle>() : null;
        if (toggle == null)
            return false;
        int playerId = playerAvatar != null && playerAvatar.photonView != null ? playerAvatar.photonView.ViewID : -1;
        toggle.ToggleItem(!toggle.toggleState, playerId);
        return true;
    }
}
