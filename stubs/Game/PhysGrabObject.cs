// Stand-in for the host game's PhysGrabObject: a loose physics object that players pick up, carry and let go of.
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    // Where a held object sits in its holder's view: a little in front, a little below the eyes, so that what it
    // points at is what the holder looks at.
    private static readonly Vector3 HoldOffset = new Vector3(0f, -0.15f, 0.6f);

    // Marked by whoever is about to remove the object (the plug-in marks an orb it eats); dead objects cannot be
    // grabbed again.
    public bool dead;

    // True while at least one player holds it (the plug-in reads it by name too).
    public bool grabbed;

    // The grabbers holding it, first grabber first (its holder is the one the object follows).
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public Rigidbody rb;

    // True while the local player (PlayerAvatar.instance) is one of the holders; the plug-in reads it by name.
    private bool heldByLocalPlayer;

    // Seconds left of each override (OverrideZeroGravity, OverrideGrabDisable).
    private float zeroGravityTimer;
    private float grabDisableTimer;

    // What the body was before something held or floated it, to give it back afterwards.
    private bool wasKinematic;
    private bool wasUsingGravity;
    private bool bodyTaken;

    private void Awake()
    {
        if (rb == null)
            rb = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        if (grabDisableTimer > 0f)
            grabDisableTimer = Mathf.Max(0f, grabDisableTimer - Time.deltaTime);
        if (zeroGravityTimer > 0f)
            zeroGravityTimer = Mathf.Max(0f, zeroGravityTimer - Time.deltaTime);
        // Grabbers that went away (a player removed with the level) no longer hold anything.
        playerGrabbing.RemoveAll(g => g == null);
        grabbed = playerGrabbing.Count > 0;
        heldByLocalPlayer = HeldBy(PlayerAvatar.instance);
        UpdateBody();
    }

    // After everyone's Update, so the object is where its holder looks this frame (players turn in Update).
    private void LateUpdate()
    {
        if (!grabbed || playerGrabbing[0] == null)
            return;
        PlayerAvatar holder = playerGrabbing[0].playerAvatar;
        Transform view = holder != null && holder.localCamera != null ? holder.localCamera.GetOverrideTransform() : null;
        if (view == null)
            return;
        Vector3 position = view.TransformPoint(HoldOffset);
        transform.SetPositionAndRotation(position, view.rotation);
        if (rb != null)
        {
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    // Turns gravity off for this many seconds from now; each call renews it (the plug-in renews it every physics
    // step while it lifts a wand).
    public void OverrideZeroGravity(float time)
    {
        zeroGravityTimer = Mathf.Max(zeroGravityTimer, time);
        UpdateBody();
    }

    // Nobody may grab the object for this many seconds from now, and whoever holds it lets go.
    public void OverrideGrabDisable(float time)
    {
        grabDisableTimer = Mathf.Max(grabDisableTimer, time);
        ReleaseAll();
    }

    // Removes the object from the game: every holder lets go, and the object is destroyed.
    public void DestroyPhysGrabObject()
    {
        dead = true;
        ReleaseAll();
        Destroy(gameObject);
    }

    // For the items in this assembly (others read the field by name, as the plug-in does).
    internal bool HeldByLocalPlayer => heldByLocalPlayer;

    // Whether a grabber may take it now; PhysGrabber.Grab asks.
    internal bool CanBeGrabbed => !dead && grabDisableTimer <= 0f && isActiveAndEnabled;

    // Called by PhysGrabber when it takes or lets go of this object.
    internal void GrabStarted(PhysGrabber grabber)
    {
        if (!playerGrabbing.Contains(grabber))
            playerGrabbing.Add(grabber);
        grabbed = true;
        heldByLocalPlayer = HeldBy(PlayerAvatar.instance);
        UpdateBody();
    }

    internal void GrabEnded(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        grabbed = playerGrabbing.Count > 0;
        heldByLocalPlayer = HeldBy(PlayerAvatar.instance);
        UpdateBody();
    }

    private void ReleaseAll()
    {
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
            if (grabber != null)
                grabber.ReleaseObject(0, 0f);
        playerGrabbing.Clear();
        grabbed = false;
        heldByLocalPlayer = false;
        UpdateBody();
    }

    private bool HeldBy(PlayerAvatar player)
    {
        if (player == null)
            return false;
        foreach (PhysGrabber grabber in playerGrabbing)
            if (grabber != null && grabber.playerAvatar == player)
                return true;
        return false;
    }

    // A held object is carried, not simulated: its body is kinematic while held, and weightless while the zero
    // gravity override lasts. The body's own settings come back when neither applies.
    private void UpdateBody()
    {
        if (rb == null)
            return;
        bool take = grabbed || zeroGravityTimer > 0f;
        if (take && !bodyTaken)
        {
            wasKinematic = rb.isKinematic;
            wasUsingGravity = rb.useGravity;
            bodyTaken = true;
        }
        if (take)
        {
            rb.isKinematic = grabbed || wasKinematic;
            rb.useGravity = zeroGravityTimer > 0f ? false : wasUsingGravity;
        }
        else if (bodyTaken)
        {
            rb.isKinematic = wasKinematic;
            rb.useGravity = wasUsingGravity;
            bodyTaken = false;
        }
    }
}
