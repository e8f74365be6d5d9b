// Stand-in for Unity's colliders: Box, Sphere, Capsule and Mesh (by its mesh bounds) shapes in world space.
using System;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    /// <summary>The Rigidbody on this object or the nearest parent with one.</summary>
    public Rigidbody attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody>(true);

    /// <summary>World-space axis-aligned box around the shape.</summary>
    public Bounds bounds
    {
        get
        {
            Shape s = GetShape();
            return s.Bounds();
        }
    }

    /// <summary>The point of the collider nearest to <paramref name="position"/> (the position itself when inside).</summary>
    public Vector3 ClosestPoint(Vector3 position) => GetShape().ClosestPoint(position);

    // The collider as a world-space convex shape; subclasses describe themselves.
    internal virtual Shape GetShape() => Shape.Box(transform.position, transform.rotation, Vector3.zero);
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public Vector3 size { get; set; } = Vector3.one;

    internal override Shape GetShape() => Shape.FromLocalBox(transform, center, size);
}

public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public float radius { get; set; } = 0.5f;

    // As in Unity, the sphere grows with the largest axis of the object's scale.
    internal override Shape GetShape()
    {
        Vector3 s = transform.lossyScale;
        float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        Vector3 c = transform.TransformPoint(center);
        return Shape.Capsule(c, c, radius * scale);
    }
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;

    /// <summary>The axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
    public int direction { get; set; } = 1;

    internal override Shape GetShape()
    {
        Vector3 s = transform.lossyScale;
        int d = Mathf.Clamp(direction, 0, 2);
        float along = Math.Abs(s[d]);
        float across = Math.Max(Math.Abs(s[(d + 1) % 3]), Math.Abs(s[(d + 2) % 3]));
        float r = radius * across;
        float half = Math.Max(0f, height * along * 0.5f - r);
        var axisLocal = new Vector3 { [d] = 1f };
        Vector3 axis = transform.rotation * axisLocal;
        Vector3 c = transform.TransformPoint(center);
        return Shape.Capsule(c - axis * half, c + axis * half, r);
    }
}

public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }

    // Taken as the box of the mesh's bounds: enough for queries without a triangle test.
    internal override Shape GetShape()
    {
        Bounds b = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        return Shape.FromLocalBox(transform, b.center, b.size);
    }
}

/// <summary>A world-space convex shape: an oriented box, or a capsule (a sphere when both ends meet).</summary>
internal readonly struct Shape
{
    public readonly bool IsBox;
    public readonly Vector3 Center;        // box centre
    public readonly Quaternion Rotation;   // box orientation
    public readonly Vector3 Half;          // box half extents
    public readonly Vector3 P0, P1;        // capsule segment
    public readonly float Radius;          // capsule radius

    private Shape(bool isBox, Vector3 center, Quaternion rotation, Vector3 half, Vector3 p0, Vector3 p1, float radius)
    {
        IsBox = isBox;
        Center = center;
        Rotation = rotation;
        Half = half;
        P0 = p0;
        P1 = p1;
        Radius = radius;
    }

    public static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) =>
        new Shape(true, center, rotation, half, default, default, 0f);

    public static Shape Capsule(Vector3 p0, Vector3 p1, float radius) =>
        new Shape(false, default, Quaternion.identity, default, p0, p1, radius);

    public static Shape FromLocalBox(Transform t, Vector3 center, Vector3 size)
    {
        Vector3 s = t.lossyScale;
        Vector3 half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
        return Box(t.TransformPoint(center), t.rotation, half);
    }

    public Bounds Bounds()
    {
        if (!IsBox)
        {
            var b = new Bounds(P0, Vector3.zero);
            b.Encapsulate(P1);
            b.extents += Vector3.one * Radius;
            return b;
        }
        Vector3 ax = Rotation * new Vector3(Half.x, 0f, 0f), ay = Rotation * new Vector3(0f, Half.y, 0f), az = Rotation * new Vector3(0f, 0f, Half.z);
        var e = new Vector3(
            Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
            Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
            Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
        return new Bounds(Center, e * 2f);
    }

    public Vector3 ClosestPoint(Vector3 p)
    {
        if (IsBox)
        {
            Vector3 local = Quaternion.Inverse(Rotation) * (p - Center);
            var clamped = new Vector3(Mathf.Clamp(local.x, -Half.x, Half.x), Mathf.Clamp(local.y, -Half.y, Half.y), Mathf.Clamp(local.z, -Half.z, Half.z));
            return Center + Rotation * clamped;
        }
        Vector3 q = ClosestOnSegment(P0, P1, p);
        Vector3 d = p - q;
        float m = d.magnitude;
        return m <= Radius ? p : q + d / m * Radius;
    }

    /// <summary>Distance from a point to the shape; 0 inside.</summary>
    public float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

    /// <summary>Outward normal at a point on (or near) the surface.</summary>
    public Vector3 NormalAt(Vector3 p)
    {
        if (IsBox)
        {
            Vector3 local = Quaternion.Inverse(Rotation) * (p - Center);
            int axis = 0;
            float best = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                // The face the point is nearest to (or beyond) is the one it lies on.
                float over = Math.Abs(local[i]) - Half[i];
                if (over > best) { best = over; axis = i; }
            }
            var n = new Vector3 { [axis] = local[axis] >= 0f ? 1f : -1f };
            return Rotation * n;
        }
        return (p - ClosestOnSegment(P0, P1, p)).normalized;
    }

    /// <summary>
    /// First time t in [0, maxT] at which a sphere of <paramref name="radius"/> moving from origin along dir
    /// (unit) touches the shape; a box is grown by the radius on every face (corners are not rounded).
    /// </summary>
    public bool Sweep(Vector3 origin, Vector3 dir, float radius, float maxT, out float t)
    {
        return IsBox ? SweepBox(origin, dir, radius, maxT, out t) : SweepCapsule(origin, dir, radius, maxT, out t);
    }

    private bool SweepBox(Vector3 origin, Vector3 dir, float radius, float maxT, out float t)
    {
        Quaternion inv = Quaternion.Inverse(Rotation);
        Vector3 o = inv * (origin - Center), d = inv * dir;
        float tMin = 0f, tMax = maxT;
        for (int i = 0; i < 3; i++)
        {
            float h = Half[i] + radius;
            if (Math.Abs(d[i]) < 1E-9f)
            {
                if (o[i] < -h || o[i] > h) { t = 0f; return false; }
                continue;
            }
            float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = Math.Max(tMin, t1);
            tMax = Math.Min(tMax, t2);
            if (tMin > tMax) { t = 0f; return false; }
        }
        t = tMin;
        return true;
    }

    private bool SweepCapsule(Vector3 origin, Vector3 dir, float radius, float maxT, out float t)
    {
        float r = Radius + radius;
        float best = float.PositiveInfinity;
        if (RaySphere(origin, dir, P0, r, out float ts)) best = ts;
        if (RaySphere(origin, dir, P1, r, out ts) && ts < best) best = ts;
        Vector3 axis = P1 - P0;
        float len = axis.magnitude;
        if (len > 1E-6f)
        {
            // The side of the capsule: an infinite cylinder cut to the segment.
            axis /= len;
            Vector3 m = origin - P0;
            Vector3 mp = m - Vector3.Dot(m, axis) * axis, dp = dir - Vector3.Dot(dir, axis) * axis;
            float a = Vector3.Dot(dp, dp), b = Vector3.Dot(mp, dp), c = Vector3.Dot(mp, mp) - r * r;
            if (a > 1E-12f)
            {
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    float tc = (-b - (float)Math.Sqrt(disc)) / a;
                    float along = Vector3.Dot(m + dir * tc, axis);
                    if (tc >= 0f && along >= 0f && along <= len && tc < best) best = tc;
                }
            }
        }
        t = best;
        return best <= maxT;
    }

    private static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
    {
        Vector3 m = o - c;
        float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
        float disc = b * b - cc;
        t = 0f;
        if (disc < 0f) return false;
        t = -b - (float)Math.Sqrt(disc);
        return t >= 0f;
    }

    public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float len2 = Vector3.Dot(ab, ab);
        if (len2 < 1E-12f) return a;
        return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
    }

    /// <summary>Smallest distance between a segment and the shape (the distance to a convex shape is convex along the segment).</summary>
    public float DistanceToSegment(Vector3 a, Vector3 b)
    {
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 40; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (Distance(Vector3.LerpUnclamped(a, b, m1)) <= Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2;
            else lo = m1;
        }
        return Math.Min(Distance(Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f)), Math.Min(Distance(a), Distance(b)));
    }
}
