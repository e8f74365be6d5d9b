// Stand-in for the host game's Enemy, EnemyParent and EnemyRigidbody: one enemy of the level and its parts.
using Photon.Pun;
using UnityEngine;

// The enemy itself. The plug-in reads NavMeshAgent, PhotonView, Health, HasStateStunned, StateStunned and Rigidbody
// by name, so those names are kept; LevelGenerator wires them. Stand-in enemies stand still where the level puts
// them, so tests can aim at them.
public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyNavMeshAgent NavMeshAgent;
    public PhotonView PhotonView;
    public EnemyHealth Health;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;
    public EnemyRigidbody Rigidbody;
    public EnemyParent EnemyParent;

    // Seconds left frozen in place (ice); Freeze(0) thaws at once.
    private float freezeTimer;

    public bool Frozen => freezeTimer > 0f;

    public void Freeze(float time)
    {
        freezeTimer = Mathf.Max(0f, time);
    }

    private void Update()
    {
        if (freezeTimer > 0f)
        {
            freezeTimer = Mathf.Max(0f, freezeTimer - Time.deltaTime);
        }
    }
}

// The enemy's holder in the level. EnemyDirector lists parents, not enemies; Spawned turns false when the enemy
// dies (the game despawns it). The plug-in reads Spawned and Enemy by name.
public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned = true;
    public Enemy Enemy;
}

// The enemy's physics body, which carries its colliders; the plug-in goes from a hit collider to the enemy
// through it. The body is kinematic: stand-in enemies are not knocked about.
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
}
