// Stand-in for the host game's ItemGrenadeShockwave: the pulse grenade, whose blast is a HurtCollider it spawns.
using UnityEngine;

public class ItemGrenadeShockwave : MonoBehaviour
{
    // The shockwave spawned when the grenade goes off: an object whose HurtCollider (with a sphere trigger) stuns
    // and shoves what it overlaps and ends on its own timer. The plug-in copies that HurtCollider for its blasts.
    public GameObject shockwavePrefab;
}
