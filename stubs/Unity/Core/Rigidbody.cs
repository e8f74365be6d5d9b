// Stand-in for Unity's Rigidbody: a body that moves with its velocity and gravity each fixed step (it never collides).
using System;

namespace UnityEngine;

public enum CollisionDetectionMode
{
    Discrete = 0,
    ContinuousDynamic = 2,
}

public enum RigidbodyInterpolation
{
    None = 0,
    Interpolate = 1,
}

public sealed class Rigidbody : Component
{
    private Vector3? pendingPosition;
    private Quaternion? pendingRotation;

    public float mass { get; set; } = 1f;
    public float linearDamping { get; set; }
    public float angularDamping { get; set; } = 0.05f;
    public Vector3 linearVelocity { get; set; }

    /// <summary>Radians per second about each world axis.</summary>
    public Vector3 angularVelocity { get; set; }

    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }

    public Vector3 position { get => transform.position; set => transform.position = value; }

    /// <summary>The middle of the body's solid colliders (Unity derives the centre of mass from them), else its position.</summary>
    public Vector3 worldCenterOfMass
    {
        get
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Collider c in m_GameObject.GetComponentsInChildren<Collider>(true))
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                sum += c.bounds.center;
                n++;
            }
            return n > 0 ? sum / n : transform.position;
        }
    }

    // MovePosition/MoveRotation take effect at the next fixed step, as a physics move does.
    public void MovePosition(Vector3 position) => pendingPosition = position;
    public void MoveRotation(Quaternion rot) => pendingRotation = rot;

    internal void Step(float dt)
    {
        if (pendingPosition.HasValue) { transform.position = pendingPosition.Value; pendingPosition = null; }
        if (pendingRotation.HasValue) { transform.rotation = pendingRotation.Value; pendingRotation = null; }
        if (isKinematic) return;

        Vector3 v = linearVelocity;
        if (useGravity) v += Physics.gravity * dt;
        v *= Math.Max(0f, 1f - linearDamping * dt);
        linearVelocity = v;
        transform.position += v * dt;

        Vector3 w = angularVelocity * Math.Max(0f, 1f - angularDamping * dt);
        angularVelocity = w;
        float speed = w.magnitude;
        if (speed > 1E-6f) transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * transform.rotation;
    }
}
