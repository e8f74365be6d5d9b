// Stand-in for Unity's Mesh: keeps the vertex data and triangles set on it and works out its bounds,
// with the checks Unity makes when triangles are set.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] m_Vertices = new Vector3[0];
    private Vector3[] m_Normals = new Vector3[0];
    private Color[] m_Colors = new Color[0];
    // One triangle list per submesh; a new mesh has one, empty.
    private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
    private Bounds m_Bounds;

    public Mesh()
    {
    }

    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

    // Arrays are copied in and out, as Unity's are, so the caller's array stays theirs.
    // Setting the vertices works the bounds out again, as Unity does by default.
    public Vector3[] vertices
    {
        get => (Vector3[])m_Vertices.Clone();
        set
        {
            m_Vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
            RecalculateBounds();
        }
    }

    public Vector3[] normals
    {
        get => (Vector3[])m_Normals.Clone();
        set => m_Normals = value == null ? new Vector3[0] : (Vector3[])value.Clone();
    }

    public Color[] colors
    {
        get => (Color[])m_Colors.Clone();
        set => m_Colors = value == null ? new Color[0] : (Color[])value.Clone();
    }

    // All submeshes' triangles one after the other. Assigning makes the mesh a single submesh
    // holding them, as in Unity.
    public int[] triangles
    {
        get
        {
            List<int> all = new List<int>();
            foreach (int[] sub in m_SubMeshes)
            {
                all.AddRange(sub);
            }
            return all.ToArray();
        }
        set
        {
            int[] tris = value ?? new int[0];
            if (!ValidTriangles(tris))
            {
                return;
            }
            m_SubMeshes = new List<int[]> { (int[])tris.Clone() };
            RecalculateBounds();
        }
    }

    // Growing adds empty submeshes; shrinking drops the last ones.
    public int subMeshCount
    {
        get => m_SubMeshes.Count;
        set
        {
            int count = Math.Max(0, value);
            while (m_SubMeshes.Count < count)
            {
                m_SubMeshes.Add(new int[0]);
            }
            if (m_SubMeshes.Count > count)
            {
                m_SubMeshes.RemoveRange(count, m_SubMeshes.Count - count);
            }
        }
    }

    public Bounds bounds
    {
        get => m_Bounds;
        set => m_Bounds = value;
    }

    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

    public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();

    public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

    // Nothing is drawn and nothing reads the UVs back, so they are not kept.
    public void SetUVs(int channel, List<Vector2> uvs)
    {
    }

    public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);

    // Unity refuses a submesh index past subMeshCount and indices past the vertex count (logging an
    // error and leaving the mesh as it was).
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
    {
        if (submesh < 0 || submesh >= m_SubMeshes.Count)
        {
            Console.Error.WriteLine($"Failed setting triangles. Submesh index is out of bounds. ({name}, submesh {submesh} of {m_SubMeshes.Count})");
            return;
        }
        int[] tris = triangles ?? new int[0];
        if (!ValidTriangles(tris))
        {
            return;
        }
        m_SubMeshes[submesh] = (int[])tris.Clone();
        if (calculateBounds)
        {
            RecalculateBounds();
        }
    }

    public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

    // The box around every vertex (an empty mesh has zero bounds at the origin).
    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0)
        {
            m_Bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
            return;
        }
        Vector3 min = m_Vertices[0];
        Vector3 max = m_Vertices[0];
        foreach (Vector3 v in m_Vertices)
        {
            min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
            max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
        }
        m_Bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Nothing is uploaded anywhere, so the hint changes nothing.
    public void MarkDynamic()
    {
    }

    // No GPU copy exists; the data stays readable here whatever is asked.
    public void UploadMeshData(bool markNoLongerReadable)
    {
    }

    private bool ValidTriangles(int[] tris)
    {
        if (tris.Length % 3 != 0)
        {
            Console.Error.WriteLine($"Failed setting triangles. The number of supplied triangle indices must be a multiple of 3. ({name})");
            return false;
        }
        foreach (int index in tris)
        {
            if (index < 0 || index >= m_Vertices.Length)
            {
                Console.Error.WriteLine($"Failed setting triangles. Some indices are referencing out of bounds vertices. ({name}, index {index}, {m_Vertices.Length} vertices)");
                return false;
            }
        }
        return true;
    }
}
