using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// The look of the bolts: line renderers along a jagged path, using the
/// shared glow material when it is available.
/// </summary>
internal static class LightningLook
{
    /// <summary>
    /// Positions are in world space, so the parent only groups the objects and does not move the
    /// line.
    /// </summary>
    internal static LineRenderer Line(Transform parent, string name, float width, Color color)
    {
        var obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        var lr = obj.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.widthMultiplier = width;
        lr.numCapVertices = 2;
        lr.numCornerVertices = 0;
        if (FireballFx.Glow != null)
        {
            lr.sharedMaterial = FireballFx.Glow;
        }

        lr.startColor = color;
        lr.endColor = color;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    // A translucent yellow glow around a bright, near-white core.
    internal static readonly Color Glow = new Color(1f, 0.85f, 0.1f, 0.5f);
    internal static readonly Color Core = new Color(1f, 0.98f, 0.75f, 1f);

    /// <summary>
    /// Subdivides the straight line from a to b, offsetting each midpoint
    /// sideways at random, the offsets halving each pass.
    /// </summary>
    internal static void Jag(List<Vector3> points, Vector3 a, Vector3 b, float roughness)
    {
        points.Clear();
        points.Add(a);
        points.Add(b);
        float length = Vector3.Distance(a, b);
        if (length < 0.001f)
        {
            return;
        }

        Vector3 dir = (b - a) / length;
        // More passes on a long bolt; fewer on a short one.
        int passes = Mathf.Clamp(Mathf.CeilToInt(Mathf.Log(length / 0.12f, 2f)), 1, 6);
        float offset = length * roughness;
        var next = new List<Vector3>();
        for (int pass = 0; pass < passes; pass++)
        {
            next.Clear();
            for (int i = 0; i < points.Count - 1; i++)
            {
                Vector3 p = points[i];
                Vector3 q = points[i + 1];
                // The offset is projected off the bolt's direction, so it bends the path sideways
                // without changing its length along the line.
                Vector3 jag = Vector3.ProjectOnPlane(Random.insideUnitSphere, dir) * offset;
                next.Add(p);
                next.Add((p + q) * 0.5f + jag);
            }

            // The end point is added back once, so both ends stay fixed.
            next.Add(points[points.Count - 1]);
            points.Clear();
            points.AddRange(next);
            offset *= 0.5f;
        }
    }

    internal static void Apply(LineRenderer lr, List<Vector3> points)
    {
        lr.positionCount = points.Count;
        for (int i = 0; i < points.Count; i++)
        {
            lr.SetPosition(i, points[i]);
        }
    }
}
