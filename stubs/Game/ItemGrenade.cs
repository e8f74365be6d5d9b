// Stand-in for the host game's ItemGrenade: a throwable that goes off by whichever ItemGrenade* part it carries.
// The plug-in strips these parts from the grenade it turns into a crystal, so the stand-in holds no detonation.
using UnityEngine;

public class ItemGrenade : MonoBehaviour
{
    // The aiming arc shown while the grenade is held (the plug-in hides it on the grenade it turns into a crystal).
    public GameObject throwLine;
}
