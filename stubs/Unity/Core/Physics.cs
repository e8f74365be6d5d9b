// Stand-in for Unity's Physics queries over the enabled colliders on active objects (no collision response beyond
// Rigidbody's landing).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

/// <summary>
/// This carries only point, normal, distance and collider; Unity's RaycastHit also gives transform,
/// rigidbody, triangle index and texture coordinates, which have no counterpart here.
/// </summary>
public struct RaycastHit
{
    internal Collider m_Collider;

    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider => m_Collider;
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = ~0;

    public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

    // UseGlobal follows this, and Unity's default is to hit triggers.
    public static bool queriesHitTriggers { get; set; } = true;

    private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

    // ---- collision pairs ----

    /// <summary>Remembers that the two colliders should not collide (a falling body does not land on the other).</summary>
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (collider1 is null || collider2 is null) return;
        var key = Key(collider1, collider2);
        if (ignore) ignored.Add(key);
        else ignored.Remove(key);
    }

    internal static bool Ignores(Collider a, Collider b) => ignored.Contains(Key(a, b));

    private static (Collider, Collider) Key(Collider a, Collider b) =>
        a.GetInstanceID() <= b.GetInstanceID() ? (a, b) : (b, a);

    internal static void ForgetDestroyed() => ignored.RemoveWhere(p => !Object.IsAlive(p.Item1) || !Object.IsAlive(p.Item2));

    // ---- the colliders a query sees ----

    private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
    {
        bool hitTriggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        var list = new List<Collider>();
        foreach (GameObject go in GameObject.All)
        {
            if (!Object.IsAlive(go) || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
            foreach (Component c in go.m_Components)
            {
                if (c is Collider col && col.enabled && (hitTriggers || !col.isTrigger)) list.Add(col);
            }
        }
        return list;
    }

    // ---- casts ----

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Vector3 d = end - start;
        return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
    }

    private static bool Nearest(List<RaycastHit> hits, out RaycastHit nearest)
    {
        nearest = default;
        if (hits.Count == 0) return false;
        nearest = hits[0];
        foreach (RaycastHit h in hits)
        {
            if (h.distance < nearest.distance) nearest = h;
        }
        return true;
    }

    // A ray (radius 0) or a sphere swept along direction. As in Unity, a shape that already holds the ray's
    // origin (or overlaps the sphere at the start) is not hit, except that SphereCastAll reports it at
    // distance 0 with a zero point and a normal against the sweep.
    private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction query, bool reportStartOverlaps)
    {
        var hits = new List<RaycastHit>();
        Vector3 dir = direction.normalized;
        if (dir.sqrMagnitude == 0f) return hits;
        foreach (Collider col in Candidates(layerMask, query))
        {
            Shape shape = col.GetShape();
            if (shape.Distance(origin) <= radius)
            {
                if (reportStartOverlaps) hits.Add(new RaycastHit { m_Collider = col, distance = 0f, point = Vector3.zero, normal = -dir });
                continue;
            }
            if (!shape.Sweep(origin, dir, radius, maxDistance, out float t)) continue;
            Vector3 at = origin + dir * t;
            Vector3 point = radius > 0f ? shape.ClosestPoint(at) : at;
            Vector3 normal = radius > 0f ? (at - point).normalized : shape.NormalAt(point);
            if (normal.sqrMagnitude == 0f) normal = shape.NormalAt(point);
            hits.Add(new RaycastHit { m_Collider = col, distance = t, point = point, normal = normal });
        }
        return hits;
    }

    // ---- overlaps ----

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = new List<Collider>();
        foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
        {
            if (col.GetShape().Distance(position) <= radius) found.Add(col);
        }
        return found.ToArray();
    }

    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = new List<Collider>();
        foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
        {
            if (col.GetShape().DistanceToSegment(point0, point1) <= radius) found.Add(col);
        }
        return found.ToArray();
    }

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
        Shape query = Shape.Box(center, orientation, new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)));
        var found = new List<Collider>();
        foreach (Collider col in Candidates(layerMask, queryTriggerInteraction))
        {
            Shape s = col.GetShape();
            bool touches = s.IsBox ? BoxesOverlap(query, s) : query.DistanceToSegment(s.P0, s.P1) <= s.Radius;
            if (touches) found.Add(col);
        }
        return found.ToArray();
    }

    // Separating-axis test of two oriented boxes: the 3 + 3 face axes and the 9 edge cross products.
    private static bool BoxesOverlap(Shape a, Shape b)
    {
        Vector3[] aa = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
        Vector3[] ba = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
        Vector3 d = b.Center - a.Center;
        var axes = new List<Vector3>(aa);
        axes.AddRange(ba);
        foreach (Vector3 x in aa)
        {
            foreach (Vector3 y in ba)
            {
                Vector3 c = Vector3.Cross(x, y);
                if (c.sqrMagnitude > 1E-8f) axes.Add(c.normalized);
            }
        }
        foreach (Vector3 axis in axes)
        {
            float ra = a.Half.x * Math.Abs(Vector3.Dot(aa[0], axis)) + a.Half.y * Math.Abs(Vector3.Dot(aa[1], axis)) + a.Half.z * Math.Abs(Vector3.Dot(aa[2], axis));
            float rb = b.Half.x * Math.Abs(Vector3.Dot(ba[0], axis)) + b.Half.y * Math.Abs(Vector3.Dot(ba[1], axis)) + b.Half.z * Math.Abs(Vector3.Dot(ba[2], axis));
            if (Math.Abs(Vector3.Dot(d, axis)) > ra + rb) return false;
        }
        return true;
    }

    // ---- the simulation ----

    /// <summary>One fixed step: every non-kinematic Rigidbody on an active object moves with its velocity and gravity, and lands.</summary>
    internal static void Simulate(float dt)
    {
        foreach (GameObject go in GameObject.All.ToArray())
        {
            if (!Object.IsAlive(go) || !go.activeInHierarchy) continue;
            foreach (Component c in go.m_Components)
            {
                if (c is Rigidbody rb) rb.Step(dt);
            }
        }
    }
}
