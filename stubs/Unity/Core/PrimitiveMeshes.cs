// Stand-in for Unity's built-in primitive meshes and default material, shared by every CreatePrimitive object.
using System;
using System.Collections.Generic;

namespace UnityEngine;

internal static class PrimitiveMeshes
{
    private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
    private static Material defaultMaterial;

    // Unity's primitives share one default material; a destroyed one is made again.
    internal static Material DefaultMaterial
    {
        get
        {
            if (defaultMaterial == null) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            return defaultMaterial;
        }
    }

    internal static Mesh Get(PrimitiveType type)
    {
        if (meshes.TryGetValue(type, out Mesh m) && m != null) return m;
        // Only the bounds follow Unity's meshes: the cylinder is a 1 x 2 x 1 box rather than a
        // round mesh, the plane is two triangles rather than a 10 x 10 grid, and the cube shares 8
        // corners where Unity's has 24 vertices.
        m = type switch
        {
            PrimitiveType.Quad => Build("Quad", new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) },
                new[] { 0, 3, 1, 3, 0, 2 }),
            PrimitiveType.Plane => Build("Plane", new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) },
                new[] { 0, 2, 3, 0, 3, 1 }),
            PrimitiveType.Sphere => Lathe("Sphere", 0.5f, 0f),
            PrimitiveType.Capsule => Lathe("Capsule", 0.5f, 0.5f),
            PrimitiveType.Cylinder => Box("Cylinder", new Vector3(1f, 2f, 1f)),
            _ => Box("Cube", Vector3.one),
        };
        meshes[type] = m;
        return m;
    }

    private static Mesh Build(string name, Vector3[] vertices, int[] triangles)
    {
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Mesh Box(string name, Vector3 size)
    {
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++)
        {
            v.Add(Vector3.Scale(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f), size));
        }
        int[] tris =
        {
            0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2,
            1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3,
        };
        return Build(name, v.ToArray(), tris);
    }

    // A coarse sphere (or capsule when the halves are pulled apart by halfGap), enough for bounds and looks.
    private static Mesh Lathe(string name, float radius, float halfGap)
    {
        const int rings = 8, segments = 12;
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int r = 0; r <= rings; r++)
        {
            float phi = Mathf.PI * r / rings;
            float y = Mathf.Cos(phi) * radius + (r <= rings / 2 ? halfGap : -halfGap);
            float ring = Mathf.Sin(phi) * radius;
            for (int s = 0; s <= segments; s++)
            {
                float theta = 2f * Mathf.PI * s / segments;
                v.Add(new Vector3(ring * Mathf.Cos(theta), y, ring * Mathf.Sin(theta)));
            }
        }
        for (int r = 0; r < rings; r++)
        {
            for (int s = 0; s < segments; s++)
            {
                int a = r * (segments + 1) + s, b = a + segments + 1;
                t.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
        }
        return Build(name, v.ToArray(), t.ToArray());
    }
}
