// Stand-in for the host game's PlayerController: moves the local player (walking, shoves, falling) inside the level.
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
    private float inputDisableTimer;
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
    public void InputDisable(float time)
    {
        inputDisableTimer = Mathf.Max(inputDisableTimer, time);
    }

    private void Update()
    {
        if (inputDisableTimer > 0f)
        {
            inputDisableTimer = Mathf.Max(0f, inputDisableTimer - Time.deltaTime);
        }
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
        position += (velocity + Walk()) * dt;

        // Falling back to the floor after a shove upward.
        LevelGenerator level = LevelGenerator.Instance;
        float floor = level != null ? level.FloorHeight : 0f;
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

    // W/A/S/D walk along the view's heading at MoveSpeed, unless input is disabled.
    private Vector3 Walk()
    {
        if (inputDisableTimer > 0f || avatar == null || avatar.localCamera == null)
        {
            return Vector3.zero;
        }
        Vector3 forward = avatar.localCamera.GetOverrideTransform().forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 1e-4f)
        {
            return Vector3.zero;
        }
        forward.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += forward;
        if (Input.GetKey(KeyCode.S)) move -= forward;
        if (Input.GetKey(KeyCode.D)) move += right;
        if (Input.GetKey(KeyCode.A)) move -= right;
        return move.sqrMagnitude > 0f ? move.normalized * MoveSpeed : Vector3.zero;
    }
}
