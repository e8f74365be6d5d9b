// Stand-in for Unity's Rigidbody: a body that moves with its velocity and gravity each fixed step, and lands on what
// is under it (it collides with nothing else).
using System;
using System.Collections.Generic;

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

    // How far above the body's bottom before the step the landing check starts, so a body resting on a surface
    // finds it; and how fast a body resting on a surface loses its sideways speed (per second).
    private const float LandingSkin = 0.05f;
    private const float SurfaceFriction = 4f;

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
            List<Collider> solids = Solids(true);
            foreach (Collider c in solids) sum += c.bounds.center;
            return solids.Count > 0 ? sum / solids.Count : transform.position;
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
        List<Collider> solids = Solids();
        float before = Bottom(solids).y;

        Vector3 v = linearVelocity;
        if (useGravity) v += Physics.gravity * dt;
        v *= Math.Max(0f, 1f - linearDamping * dt);
        linearVelocity = v;
        transform.position += v * dt;

        Vector3 w = angularVelocity * Math.Max(0f, 1f - angularDamping * dt);
        angularVelocity = w;
        float speed = w.magnitude;
        if (speed > 1E-6f) transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * transform.rotation;
        Land(solids, before, dt);
    }

    // The stand-in has no collision response, so a body that went down this step is stopped on the first static
    // collider (one with no Rigidbody, as level geometry is) that its bottom passed, as if it had landed there.
    // Pairs set apart with Physics.IgnoreCollision pass through each other.
    private void Land(List<Collider> solids, float before, float dt)
    {
        if (solids.Count == 0 || linearVelocity.y > 0f) return;
        Vector3 bottom = Bottom(solids);
        var start = new Vector3(bottom.x, Math.Max(before, bottom.y) + LandingSkin, bottom.z);
        float nearest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(start, Vector3.down, start.y - bottom.y, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.attachedRigidbody == null && hit.distance < nearest && !solids.Exists(c => Physics.Ignores(c, hit.collider)))
                nearest = hit.distance;
        }
        if (nearest == float.MaxValue) return;
        transform.position += Vector3.up * (start.y - nearest - bottom.y);
        float keep = Math.Max(0f, 1f - SurfaceFriction * dt);
        linearVelocity = new Vector3(linearVelocity.x * keep, 0f, linearVelocity.z * keep);
        angularVelocity = Vector3.zero;
    }

    // The body's own solid colliders.
    private List<Collider> Solids(bool includeInactive = false)
    {
        var solids = new List<Collider>();
        foreach (Collider c in m_GameObject.GetComponentsInChildren<Collider>(includeInactive))
        {
            if (c.enabled && !c.isTrigger && c.attachedRigidbody == this) solids.Add(c);
        }
        return solids;
    }

    // The middle of the underside of those colliders.
    private static Vector3 Bottom(List<Collider> solids)
    {
        if (solids.Count == 0) return Vector3.zero;
        Bounds all = solids[0].bounds;
        foreach (Collider c in solids) all.Encapsulate(c.bounds);
        return new Vector3(all.center.x, all.min.y, all.center.z);
    }
}
