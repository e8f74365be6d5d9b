// Stand-in for the host game's ItemGrenadeExplosive: the explosive grenade's part (its blast is the game's, and the
// plug-in only strips this part from its crystal).
using UnityEngine;

public class ItemGrenadeExplosive : MonoBehaviour
{
}
