// Stand-in for the host game's PlayerController: moves the local player (shoves, falling) inside the level.
using UnityEngine;

// On the local player's root. The stand-in moves the player itself, with its own velocity, rather than through a
// physics body, so that a shove (ForceImpulse, e.g. a rocket's recoil) has a plain, predictable effect: the
// velocity changes by force / BodyMass, slides out on the floor, and walls, floor and ceiling stop it.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    // Walking speed in m/s (the Friendship Cannon slows a popped rider to it).
    public float MoveSpeed = 2.5f;

    // The player's mass for shoves: a force of 40 changes the velocity by 4 m/s. LevelGenerator gives the tumble
    // body the same mass, so a shove moves a tumbling player as much.
    public const float BodyMass = 10f;
    private const float Gravity = 9.81f;
    // How fast a sliding player stops on the floor (per second).
    private const float FloorFriction = 6f;
    private const float BodyRadius = 0.4f;
    private const float BodyHeight = 1.8f;

    private Vector3 velocity;
    private PlayerAvatar avatar;

    private void Awake()
    {
        avatar = GetComponent<PlayerAvatar>();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // A sudden shove. While the player tumbles it goes to the loose body instead, which carries the player.
    public void ForceImpulse(Vector3 force)
    {
        PlayerTumble tumble = avatar != null ? avatar.tumble : null;
        if (tumble != null && tumble.isTumbling)
        {
            tumble.Push(force, Vector3.zero);
            return;
        }
        velocity += force / BodyMass;
    }

    // No walking for this many seconds from now (the Friendship Cannon renews it each frame while someone rides).
    // The stand-in has no walking (the start program moves players with `place`), so there is nothing to disable.
    public void InputDisable(float time)
    {
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (avatar != null && (avatar.deadSet || (avatar.tumble != null && avatar.tumble.isTumbling)))
        {
            // The tumble body moves a tumbling player; a dead one stays put.
            velocity = Vector3.zero;
            return;
        }

        Vector3 position = transform.position;
        position += velocity * dt;

        // Falling back to the floor (its top is at y 0) after a shove upward.
        LevelGenerator level = LevelGenerator.Instance;
        const float floor = 0f;
        if (position.y > floor)
        {
            velocity.y -= Gravity * dt;
        }
        else
        {
            position.y = floor;
            velocity.y = Mathf.Max(0f, velocity.y);
            float keep = Mathf.Max(0f, 1f - FloorFriction * dt);
            velocity.x *= keep;
            velocity.z *= keep;
        }

        // Walls and ceiling of the stand-in's one room.
        if (level != null)
        {
            float limitX = level.HalfSize.x - BodyRadius;
            float limitZ = level.HalfSize.y - BodyRadius;
            if (Mathf.Abs(position.x) > limitX)
            {
                position.x = Mathf.Clamp(position.x, -limitX, limitX);
                velocity.x = 0f;
            }
            if (Mathf.Abs(position.z) > limitZ)
            {
                position.z = Mathf.Clamp(position.z, -limitZ, limitZ);
                velocity.z = 0f;
            }
            float top = level.CeilingHeight - BodyHeight;
            if (position.y > top)
            {
                position.y = top;
                velocity.y = Mathf.Min(0f, velocity.y);
            }
        }
        transform.position = position;
    }
}
