// Stand-in for Unity's Renderer family (Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter,
// LineRenderer, TrailRenderer): holders of the materials, meshes and settings put on them.
using System;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    private Material[] materials = new Material[0];

    // A renderer's own switch; unlike a Behaviour it has no messages to stop.
    public bool enabled { get; set; } = true;

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public bool receiveShadows { get; set; } = true;

    // The first slot, shared with everything else that uses the material.
    public Material sharedMaterial
    {
        get => materials.Length > 0 ? materials[0] : null;
        set
        {
            if (materials.Length == 0)
            {
                materials = new Material[1];
            }
            materials[0] = value;
        }
    }

    // Unity hands out and takes copies of the array; only assigning a whole array changes the slots.
    public Material[] sharedMaterials
    {
        get => (Material[])materials.Clone();
        set => materials = value == null ? new Material[0] : (Material[])value.Clone();
    }

    // Reading gives this renderer its own copy of the first material (named "<name> (Instance)")
    // the first time, as Unity does, so tinting it changes no other renderer; later reads return
    // that same copy.
    public Material material
    {
        get
        {
            Material shared = sharedMaterial;
            if (shared == null)
            {
                return null;
            }
            if (ReferenceEquals(shared.instanceOwner, this))
            {
                return shared;
            }
            Material instance = new Material(shared) { name = shared.name + " (Instance)" };
            instance.instanceOwner = this;
            sharedMaterial = instance;
            return instance;
        }
        set => sharedMaterial = value;
    }

    // Nothing is drawn and nothing reads a renderer's block back, so it is not kept.
    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public enum LineAlignment
{
    View = 0,
    TransformZ = 1,
}

public sealed class LineRenderer : Renderer
{
    // Unity's new line: two points, from the origin one metre along z.
    private Vector3[] positions = { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f) };

    public int positionCount
    {
        get => positions.Length;
        set
        {
            // Existing points are kept, new ones start at the origin.
            Vector3[] next = new Vector3[Math.Max(0, value)];
            Array.Copy(positions, next, Math.Min(positions.Length, next.Length));
            positions = next;
        }
    }

    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public float widthMultiplier { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public LineAlignment alignment { get; set; } = LineAlignment.View;
    public int numCapVertices { get; set; }
    public int numCornerVertices { get; set; }

    // Unity reports an index past positionCount as an error and changes nothing.
    public void SetPosition(int index, Vector3 position)
    {
        if (index < 0 || index >= positions.Length)
        {
            Console.Error.WriteLine($"LineRenderer.SetPosition index out of bounds! ({index} of {positions.Length})");
            return;
        }
        positions[index] = position;
    }

    // Fills the first points from the array; positionCount stays as it is, as in Unity.
    public void SetPositions(Vector3[] positions)
    {
        Array.Copy(positions, this.positions, Math.Min(positions.Length, this.positions.Length));
    }
}

public sealed class TrailRenderer : Renderer
{
    // Unity's defaults for a new trail.
    public float time { get; set; } = 5f;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float minVertexDistance { get; set; } = 0.1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public Gradient colorGradient { get; set; } = new Gradient();
}
