// Stand-in for the host game's ItemGrenade: a throwable that its holder arms by using it, and that goes off a few
// seconds later by whichever ItemGrenade* part it carries (explosive, shockwave).
using UnityEngine;

public class ItemGrenade : MonoBehaviour
{
    // Seconds from arming to going off.
    public float tickTime = 3f;

    // The aiming arc shown while the grenade is held (the plug-in hides it on the grenade it turns into a crystal).
    public GameObject throwLine;

    private ItemToggle toggle;
    private PhysGrabObject physGrabObject;
    private bool lastToggle;
    private bool armed;
    private float timer;

    private void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        // The state the item wakes in is not a use. Taken when it wakes rather than at Start, so that a use in
        // the same frame as the spawn (before Start runs) still counts.
        if (toggle != null)
            lastToggle = toggle.toggleState;
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Update()
    {
        if (throwLine != null)
        {
            bool show = physGrabObject != null && physGrabObject.HeldByLocalPlayer;
            if (throwLine.activeSelf != show)
                throwLine.SetActive(show);
        }

        // A use arms it; only the master counts down and sets it off.
        if (toggle != null && toggle.toggleState != lastToggle)
        {
            lastToggle = toggle.toggleState;
            if (!armed && SemiFunc.IsMasterClientOrSingleplayer())
            {
                armed = true;
                timer = tickTime;
            }
        }
        if (!armed)
            return;
        timer -= Time.deltaTime;
        if (timer > 0f)
            return;
        armed = false;
        Detonate();
    }

    // Each part does its own blast where the grenade is; then the grenade is used up.
    private void Detonate()
    {
        Vector3 position = transform.position;
        ItemGrenadeExplosive explosive = GetComponent<ItemGrenadeExplosive>();
        if (explosive != null)
            explosive.Explosion(position);
        ItemGrenadeShockwave shockwave = GetComponent<ItemGrenadeShockwave>();
        if (shockwave != null)
            shockwave.Explosion(position);
        if (physGrabObject != null)
            physGrabObject.DestroyPhysGrabObject();
        else
            Destroy(gameObject);
    }
}
