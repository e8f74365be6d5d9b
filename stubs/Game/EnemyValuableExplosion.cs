// Stand-in for the host game's EnemyValuableExplosion: the burst a soul orb makes when it breaks, sized by the orb.
using UnityEngine;

public class EnemyValuableExplosion : MonoBehaviour
{
    public enum Size
    {
        Small,
        Medium,
        Big
    }

    public Size size;
}
