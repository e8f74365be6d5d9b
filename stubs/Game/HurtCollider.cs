// Stand-in for the host game's HurtCollider: a zone that hurts, stuns, tumbles and shoves what its colliders overlap.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

// Every frame while active it looks for what its own colliders (on its GameObject) overlap and hits each player,
// enemy and physics object once, as its fields say; with hasTimer it ends after `timer` seconds. The plug-in builds
// its blasts and icicle stuns from copies of the game's HurtColliders (the shockwave grenade's, the sledgehammer's)
// and sets these fields by name, so all of them are kept.
public class HurtCollider : MonoBehaviour
{
    // Players.
    public bool playerLogic = true;
    public bool playerKill;
    public int playerDamage;
    public float playerHitForce;
    public float playerTumbleForce;
    public float playerTumbleTorque;
    public float playerTumbleTime;
    public float playerStunTime;
    public List<PlayerAvatar> ignorePlayers = new List<PlayerAvatar>();

    // Enemies. enemyHost is the enemy the zone belongs to (an enemy's own attack), which it never hits.
    public bool enemyLogic = true;
    public bool enemyKill;
    public int enemyDamage;
    public bool enemyStun;
    public float enemyStunTime;
    public float enemyHitForce;
    public float enemyHitTorque;
    public Enemy enemyHost;

    // Loose physics objects (items, valuables).
    public bool physLogic = true;
    public float physHitForce;
    public float physHitTorque;

    // Anything under these objects is left alone.
    public List<GameObject> ignoreObjects = new List<GameObject>();

    // The game's death pits kill whatever falls in; the stand-in level has no pits, so nothing reads it.
    public bool deathPit;

    public bool hasTimer;
    public float timer;
    public bool destroyOnTimerEnd;

    // Invoked on each hit: the kind's own event, then onImpactAny.
    public UnityEvent onImpactAny = new UnityEvent();
    public UnityEvent onImpactPlayer = new UnityEvent();
    public UnityEvent onImpactEnemy = new UnityEvent();
    public UnityEvent onImpactPhysObject = new UnityEvent();

    // What this activation has hit already. Made in OnEnable rather than in an initializer so that a copy made by
    // Instantiate never shares the original's set.
    private HashSet<Object> alreadyHit;

    private void OnEnable()
    {
        alreadyHit = new HashSet<Object>();
    }

    private void Update()
    {
        HitOverlaps();
        if (!hasTimer)
        {
            return;
        }
        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            if (destroyOnTimerEnd)
            {
                Destroy(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }

    private void HitOverlaps()
    {
        alreadyHit ??= new HashSet<Object>();
        foreach (Collider zone in GetComponents<Collider>())
        {
            if (zone == null || !zone.enabled)
            {
                continue;
            }
            Vector3 center = zone.bounds.center;
            foreach (Collider found in Overlap(zone))
            {
                if (found == null || found.transform.IsChildOf(transform) || Ignored(found))
                {
                    continue;
                }
                Resolve(found, out PlayerAvatar player, out Enemy enemy, out PhysGrabObject physObject);
                if (player != null)
                {
                    if (alreadyHit.Add(player))
                    {
                        HitPlayer(player, center);
                    }
                }
                else if (enemy != null)
                {
                    if (alreadyHit.Add(enemy))
                    {
                        HitEnemy(enemy, center);
                    }
                }
                else if (physObject != null && alreadyHit.Add(physObject))
                {
                    HitPhysObject(physObject, center);
                }
            }
        }
    }

    // The zone's own shape in the world, as the matching overlap query.
    private static Collider[] Overlap(Collider zone)
    {
        const int everything = ~0;
        Transform t = zone.transform;
        Vector3 scale = t.lossyScale;
        scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        switch (zone)
        {
            case SphereCollider sphere:
            {
                float radius = sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
                return Physics.OverlapSphere(t.TransformPoint(sphere.center), radius, everything,
                    QueryTriggerInteraction.Collide);
            }
            case BoxCollider box:
                return Physics.OverlapBox(t.TransformPoint(box.center), Vector3.Scale(box.size, scale) * 0.5f,
                    t.rotation, everything, QueryTriggerInteraction.Collide);
            case CapsuleCollider capsule:
            {
                Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 2 ? Vector3.forward : Vector3.up;
                float along = capsule.direction == 0 ? scale.x : capsule.direction == 2 ? scale.z : scale.y;
                float across = capsule.direction == 0 ? Mathf.Max(scale.y, scale.z)
                    : capsule.direction == 2 ? Mathf.Max(scale.x, scale.y) : Mathf.Max(scale.x, scale.z);
                float radius = capsule.radius * across;
                float half = Mathf.Max(0f, capsule.height * along * 0.5f - radius);
                Vector3 center = t.TransformPoint(capsule.center);
                Vector3 offset = t.rotation * axis * half;
                return Physics.OverlapCapsule(center - offset, center + offset, radius, everything,
                    QueryTriggerInteraction.Collide);
            }
            default:
            {
                Bounds bounds = zone.bounds;
                return Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, everything,
                    QueryTriggerInteraction.Collide);
            }
        }
    }

    private bool Ignored(Collider found)
    {
        if (ignoreObjects == null || ignoreObjects.Count == 0)
        {
            return false;
        }
        for (Transform t = found.transform; t != null; t = t.parent)
        {
            if (ignoreObjects.Contains(t.gameObject))
            {
                return true;
            }
        }
        return false;
    }

    // What a collider belongs to: a player, else an enemy (through its body first, as the game links them), else a
    // loose physics object.
    private static void Resolve(Collider found, out PlayerAvatar player, out Enemy enemy, out PhysGrabObject physObject)
    {
        player = found.GetComponentInParent<PlayerAvatar>();
        enemy = null;
        physObject = null;
        if (player != null)
        {
            return;
        }
        EnemyRigidbody body = found.GetComponentInParent<EnemyRigidbody>();
        enemy = body != null && body.enemy != null ? body.enemy : found.GetComponentInParent<Enemy>();
        if (enemy == null)
        {
            physObject = found.GetComponentInParent<PhysGrabObject>();
        }
    }

    // From the zone toward the target, level, so a shove pushes along the floor (a little lift keeps it off it).
    private static Vector3 Away(Vector3 from, Vector3 to)
    {
        Vector3 away = to - from;
        away.y = 0f;
        away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.forward;
        return (away + Vector3.up * 0.3f).normalized;
    }

    private void HitPlayer(PlayerAvatar player, Vector3 center)
    {
        if (!playerLogic || player.deadSet || (ignorePlayers != null && ignorePlayers.Contains(player)))
        {
            return;
        }
        PlayerHealth health = player.playerHealth;
        if (health != null)
        {
            if (playerKill)
            {
                health.HurtOther(health.health, center, false, -1, false);
            }
            else if (playerDamage > 0)
            {
                health.HurtOther(playerDamage, center, false, -1, false);
            }
        }

        Vector3 away = Away(center, player.transform.position);
        bool local = player == PlayerAvatar.instance && PlayerController.instance != null;
        if (playerTumbleTime > 0f && player.tumble != null && !player.deadSet)
        {
            // Knocked over: the loose body takes the shove and a spin about the level axis across the shove.
            player.tumble.TumbleOverrideTime(playerTumbleTime);
            player.tumble.Push(away * playerTumbleForce, Vector3.Cross(Vector3.up, away) * playerTumbleTorque);
        }
        else if (playerHitForce > 0f && local)
        {
            // Only the local player's controller can move it; the game shoves other players on their own clients.
            PlayerController.instance.ForceImpulse(away * playerHitForce);
        }
        if (playerStunTime > 0f && local)
        {
            PlayerController.instance.InputDisable(playerStunTime);
        }
        onImpactPlayer?.Invoke();
        onImpactAny?.Invoke();
    }

    private void HitEnemy(Enemy enemy, Vector3 center)
    {
        if (!enemyLogic || enemy == enemyHost)
        {
            return;
        }
        EnemyHealth health = enemy.Health != null ? enemy.Health : enemy.GetComponent<EnemyHealth>();
        if (health == null || health.dead)
        {
            return;
        }
        Vector3 at = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;
        Vector3 away = Away(center, at);
        if (enemyStun && enemyStunTime > 0f && enemy.HasStateStunned && enemy.StateStunned != null)
        {
            enemy.StateStunned.Set(enemyStunTime);
        }
        if (enemyKill)
        {
            health.Hurt(health.health, away);
        }
        else if (enemyDamage > 0)
        {
            health.Hurt(enemyDamage, away);
        }
        // enemyHitForce/enemyHitTorque: stand-in enemies have kinematic bodies and are not knocked back.
        onImpactEnemy?.Invoke();
        onImpactAny?.Invoke();
    }

    private void HitPhysObject(PhysGrabObject physObject, Vector3 center)
    {
        if (!physLogic)
        {
            return;
        }
        Rigidbody body = physObject.GetComponent<Rigidbody>();
        if (body != null && !body.isKinematic && body.mass > 0f)
        {
            Vector3 away = Away(center, body.worldCenterOfMass);
            body.linearVelocity += away * (physHitForce / body.mass);
            body.angularVelocity += Vector3.Cross(Vector3.up, away) * (physHitTorque / body.mass);
        }
        onImpactPhysObject?.Invoke();
        onImpactAny?.Invoke();
    }
}
