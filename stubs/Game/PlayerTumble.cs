// Stand-in for the host game's PlayerTumble: a player fallen over into a loose physics body that carries them along.
using UnityEngine;

// Lives on the player's "Tumble" child, which has the body (rb) at chest height. Standing, the body is kinematic
// and rides along with the player; tumbling, it is a free body and the player is carried wherever it goes.
// The plug-in reads isTumbling and rb by name (the Friendship Cannon loads tumbling teammates and flies their body).
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public Rigidbody rb;
    public PlayerAvatar playerAvatar;

    // The body's size (LevelGenerator gives it a sphere collider of this radius).
    private const float BodyRadius = 0.4f;

    // Where the body sits under the player while standing; kept so the player can be placed back around it.
    private Vector3 restLocalPosition;
    // Tumbling asked for with no end (TumbleStart) versus for a time (TumbleOverrideTime, hits).
    private bool held;
    private float overrideTimer;

    // The builder places the Tumble child before adding this component, so its resting place is known here.
    private void Awake()
    {
        restLocalPosition = transform.localPosition;
    }

    // Keeps the player down for at least this many seconds from now, starting a tumble if they stand.
    public void TumbleOverrideTime(float time)
    {
        overrideTimer = Mathf.Max(overrideTimer, time);
        Refresh();
    }

    // Stand-in only: makes the player fall over until TumbleStop (the game does this from the player's own input).
    public void TumbleStart()
    {
        held = true;
        Refresh();
    }

    // Stand-in only: ends a TumbleStart; a TumbleOverrideTime still running keeps the player down until it ends.
    public void TumbleStop()
    {
        held = false;
        Refresh();
    }

    // Shoves the loose body (a hit that knocks the player over, a shove while down); the change in velocity is
    // force / mass, as for an impulse. A standing player's body is kinematic and rides along, so it is not pushed.
    public void Push(Vector3 force, Vector3 torque)
    {
        if (rb == null || rb.isKinematic)
        {
            return;
        }
        float mass = rb.mass > 0f ? rb.mass : 1f;
        rb.linearVelocity += force / mass;
        rb.angularVelocity += torque / mass;
    }

    private void FixedUpdate()
    {
        if (isTumbling)
        {
            KeepInRoom();
        }
    }

    private void Update()
    {
        if (overrideTimer > 0f)
        {
            overrideTimer = Mathf.Max(0f, overrideTimer - Time.deltaTime);
        }
        Refresh();
        if (isTumbling)
        {
            KeepInRoom();
            Follow();
        }
    }

    // The stand-in's bodies only land, so the loose body is kept inside the level's room here: walls and ceiling
    // stop it.
    private void KeepInRoom()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (rb == null || rb.isKinematic || level == null)
        {
            return;
        }
        Vector3 p = rb.position;
        Vector3 v = rb.linearVelocity;
        float top = level.CeilingHeight - BodyRadius;
        if (p.y > top)
        {
            p.y = top;
            v.y = Mathf.Min(0f, v.y);
        }
        float limitX = level.HalfSize.x - BodyRadius;
        if (Mathf.Abs(p.x) > limitX)
        {
            p.x = Mathf.Clamp(p.x, -limitX, limitX);
            v.x = 0f;
        }
        float limitZ = level.HalfSize.y - BodyRadius;
        if (Mathf.Abs(p.z) > limitZ)
        {
            p.z = Mathf.Clamp(p.z, -limitZ, limitZ);
            v.z = 0f;
        }
        rb.position = p;
        rb.linearVelocity = v;
    }

    private void Refresh()
    {
        bool now = held || overrideTimer > 0f;
        if (now == isTumbling)
        {
            return;
        }
        isTumbling = now;
        if (rb == null)
        {
            return;
        }
        if (now)
        {
            rb.isKinematic = false;
        }
        else
        {
            // Standing up where the body came to rest: the player is placed around it, and the body is tucked
            // back under the player (upright) to ride along again.
            Follow();
            StandOnGround();
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic = true;
            transform.localRotation = Quaternion.identity;
        }
    }

    // A body lying on the floor is lower than it sits in a standing player, so the player is lifted onto the ground
    // below it rather than left sunk into the floor.
    private void StandOnGround()
    {
        Transform player = transform.parent;
        if (player != null && Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit,
                3f, SemiFunc.LayerMaskGetVisionObstruct().value, QueryTriggerInteraction.Ignore))
        {
            Vector3 feet = player.position;
            feet.y = hit.point.y;
            player.position = feet;
        }
    }

    // Moves the player so that the body is back at its resting place under them, without moving the body.
    private void Follow()
    {
        Transform player = transform.parent;
        if (player == null)
        {
            return;
        }
        Vector3 body = transform.position;
        player.position = body - player.rotation * restLocalPosition;
        transform.position = body;
    }
}
