// Stand-in for Unity's Transform: the parent/child hierarchy and local/world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new List<Transform>();
    private Vector3 m_LocalPosition = Vector3.zero;
    private Quaternion m_LocalRotation = Quaternion.identity;
    private Vector3 m_LocalScale = Vector3.one;

    // Only GameObject makes Transforms, as in Unity.
    protected internal Transform() { }

    // Used when a RectTransform replaces a plain Transform: the new one takes its place in the hierarchy.
    internal void TakeOver(Transform old)
    {
        m_LocalPosition = old.m_LocalPosition;
        m_LocalRotation = old.m_LocalRotation;
        m_LocalScale = old.m_LocalScale;
        m_Parent = old.m_Parent;
        if (m_Parent is not null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
        foreach (Transform child in old.m_Children)
        {
            child.m_Parent = this;
            m_Children.Add(child);
        }
        old.m_Children.Clear();
        old.m_Parent = null;
    }

    // ---- local ----

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

    // ---- world ----

    public Vector3 position
    {
        get => m_Parent is null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
        set => m_LocalPosition = m_Parent is null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => m_Parent is null ? m_LocalRotation : (m_Parent.rotation * m_LocalRotation).normalized;
        set => m_LocalRotation = m_Parent is null ? value.normalized : (Quaternion.Inverse(m_Parent.rotation) * value).normalized;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    // The scale of the object in the world, taken as the product of the local scales (ignoring skew).
    public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            return m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

    // ---- turning ----

    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) =>
        Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        Quaternion turn = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = m_LocalRotation * turn;
        else rotation = turn * rotation;
    }

    // ---- hierarchy ----

    public Transform parent
    {
        get => m_Parent;
        set => SetParent(value, true);
    }

    public Transform root
    {
        get
        {
            Transform t = this;
            while (t.m_Parent is not null) t = t.m_Parent;
            return t;
        }
    }

    /// <summary>
    /// Moves this transform under <paramref name="parent"/>; with worldPositionStays the world pose is kept,
    /// otherwise the local values are. Objects whose active state changes get OnEnable/OnDisable.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent is not null && !IsAlive(parent)) parent = null;
        if (ReferenceEquals(parent, m_Parent)) return;
        if (parent is not null && parent.IsChildOf(this))
        {
            Console.Error.WriteLine($"Cannot make '{name}' a child of its own descendant '{parent.name}'.");
            return;
        }
        Vector3 pos = position;
        Quaternion rot = rotation;
        Vector3 scale = lossyScale;
        bool wasActive = m_GameObject.activeInHierarchy;
        bool keepAlive = root.m_GameObject.m_DontDestroyOnLoad;

        SetParentRaw(parent);
        // A child taken out of a DontDestroyOnLoad hierarchy stays in that scene.
        if (parent is null && keepAlive) m_GameObject.m_DontDestroyOnLoad = true;

        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
            m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        if (wasActive != m_GameObject.activeInHierarchy) StandInEngine.RefreshActivation(m_GameObject);
    }

    private static float Div(float a, float b) => b == 0f ? a : a / b;

    // Re-links the hierarchy without touching pose or sending messages (Instantiate builds with it).
    internal void SetParentRaw(Transform parent)
    {
        m_Parent?.m_Children.Remove(this);
        m_Parent = parent;
        parent?.m_Children.Add(this);
    }

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t is not null; t = t.m_Parent)
        {
            if (ReferenceEquals(t, parent)) return true;
        }
        return false;
    }

    /// <summary>Finds a direct child by name, or a descendant by a path of names such as "a/b".</summary>
    public Transform Find(string n)
    {
        if (n == null) return null;
        Transform current = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (Transform child in current.m_Children)
            {
                if (child.m_GameObject.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next is null) return null;
            current = next;
        }
        return current;
    }

    // Enumerates a snapshot of the children, so destroying or re-parenting them in the loop is safe.
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
}

/// <summary>Stand-in for Unity's RectTransform: a Transform with the UI layout values set on it.</summary>
public sealed class RectTransform : Transform
{
    private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
    private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
    private Vector2 m_AnchoredPosition;
    private Vector2 m_SizeDelta = new Vector2(100f, 100f);
    private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

    internal RectTransform() { }

    public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
    public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
    public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
    public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

    // The edges relative to the anchors; setting one edge keeps the other where it is, as in Unity.
    public Vector2 offsetMin
    {
        get => m_AnchoredPosition - Mul(m_SizeDelta, m_Pivot);
        set
        {
            Vector2 max = offsetMax;
            m_SizeDelta = max - value;
            m_AnchoredPosition = value + Mul(m_SizeDelta, m_Pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => m_AnchoredPosition + Mul(m_SizeDelta, Vector2.one - m_Pivot);
        set
        {
            Vector2 min = offsetMin;
            m_SizeDelta = value - min;
            m_AnchoredPosition = min + Mul(m_SizeDelta, m_Pivot);
        }
    }

    private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
}
