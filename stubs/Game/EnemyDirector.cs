// Stand-in for the host game's EnemyDirector: the enemies the level has spawned.
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    // Every enemy of the level, dead ones included (their EnemyParent.Spawned turns false); LevelGenerator fills it.
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
