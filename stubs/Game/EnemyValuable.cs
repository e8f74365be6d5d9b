// Stand-in for the host game's EnemyValuable: the soul orb a killed enemy leaves behind, loot like other valuables.
using UnityEngine;

public class EnemyValuable : MonoBehaviour
{
    // The child holding the orb's EnemyValuableExplosion, whose size tells how big the orb is.
    public GameObject enemyValuableExplosion;
}
