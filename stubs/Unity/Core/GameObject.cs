// Stand-in for Unity's GameObject: a named, layered, active-or-not holder of components in a Transform hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public sealed class GameObject : Object
{
    // Every live GameObject in creation order: the scene the frame loop and the Find functions walk.
    internal static readonly List<GameObject> All = new List<GameObject>();

    // The Transform is always component 0.
    internal readonly List<Component> m_Components = new List<Component>();
    internal bool m_ActiveSelf = true;
    internal bool m_DontDestroyOnLoad;
    private int m_Layer;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        var t = new Transform();
        t.m_GameObject = this;
        m_Components.Add(t);
        transform = t;
        All.Add(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        if (components == null) return;
        foreach (Type type in components) AddComponent(type);
    }

    public Transform transform { get; internal set; }

    public int layer
    {
        get => m_Layer;
        set
        {
            if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
            m_Layer = value;
        }
    }

    public bool activeSelf => m_ActiveSelf;

    /// <summary>Active itself and every parent active.</summary>
    public bool activeInHierarchy
    {
        get
        {
            for (GameObject go = this; go is not null; go = go.transform.m_Parent?.m_GameObject)
            {
                if (!go.m_ActiveSelf || go.m_Destroyed) return false;
            }
            return true;
        }
    }

    /// <summary>Switches the object on or off; OnEnable/Awake or OnDisable run for every object whose state changes.</summary>
    public void SetActive(bool value)
    {
        // A destroyed object is silently ignored here, whereas Unity throws a
        // MissingReferenceException when SetActive is called on a destroyed GameObject.
        if (m_Destroyed || m_ActiveSelf == value) return;
        m_ActiveSelf = value;
        StandInEngine.RefreshActivation(this);
    }

    // ---- components ----

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
        {
            Console.Error.WriteLine($"AddComponent asking for invalid type '{componentType}' on '{name}'.");
            return null;
        }
        if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);

        // [RequireComponent] types come first, as Unity adds them.
        foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
        {
            Type t = req.m_Type0;
            if (t != null && GetComponent(t) == null) AddComponent(t);
        }

        var c = (Component)Activator.CreateInstance(componentType, nonPublic: true);
        c.m_GameObject = this;
        m_Components.Add(c);
        if (activeInHierarchy) StandInEngine.Activate(c);
        return c;
    }

    // A GameObject has exactly one Transform; asking for a RectTransform swaps it in place, keeping pose and hierarchy.
    internal Transform ReplaceTransform(Type type)
    {
        if (type.IsInstanceOfType(transform)) return transform;
        Transform old = transform;
        var t = (Transform)Activator.CreateInstance(type, nonPublic: true);
        t.m_GameObject = this;
        t.TakeOver(old);
        m_Components[0] = t;
        transform = t;
        old.m_Destroyed = true;
        return t;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in m_Components)
        {
            if (c is T t) return t;
        }
        return default;
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_Components)
        {
            if (type.IsInstanceOfType(c)) return c;
        }
        return null;
    }

    public T[] GetComponents<T>()
    {
        var list = new List<T>();
        foreach (Component c in m_Components)
        {
            if (c is T t) list.Add(t);
        }
        return list.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return default;
        T own = GetComponent<T>();
        if (own != null) return own;
        foreach (Transform child in transform.m_Children)
        {
            T found = child.m_GameObject.GetComponentInChildren<T>(includeInactive);
            if (found != null) return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var list = new List<T>();
        CollectInChildren(list, includeInactive);
        return list.ToArray();
    }

    private void CollectInChildren<T>(List<T> list, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        foreach (Component c in m_Components)
        {
            if (c is T t) list.Add(t);
        }
        foreach (Transform child in transform.m_Children) child.m_GameObject.CollectInChildren(list, includeInactive);
    }

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transform; t is not null; t = t.m_Parent)
        {
            if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
            T found = t.m_GameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    // ---- messages ----

    /// <summary>Calls the named method on every component of this object and then of each parent.</summary>
    public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
    {
        bool received = false;
        for (Transform t = transform; t is not null; t = t.m_Parent)
        {
            received |= t.m_GameObject.Deliver(methodName, value);
        }
        if (!received && options == SendMessageOptions.RequireReceiver)
        {
            Console.Error.WriteLine($"SendMessage {methodName} has no receiver!");
        }
    }

    // Messages reach the MonoBehaviours of an active object, enabled or not, through a method taking the
    // value or taking nothing.
    private bool Deliver(string methodName, object value)
    {
        if (!activeInHierarchy) return false;
        bool received = false;
        foreach (Component c in m_Components.ToArray())
        {
            if (c is not MonoBehaviour mb || !IsAlive(mb)) continue;
            MethodInfo m = StandInEngine.FindMessageMethod(c.GetType(), methodName, value);
            if (m == null) continue;
            received = true;
            StandInEngine.Invoke(mb, m, m.GetParameters().Length == 0 ? null : new[] { value });
        }
        return received;
    }

    // ---- primitives ----

    /// <summary>A unit primitive with a MeshFilter, a MeshRenderer and the matching collider, as Unity builds it.</summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
        go.AddComponent<MeshRenderer>().sharedMaterial = PrimitiveMeshes.DefaultMaterial;
        switch (type)
        {
            case PrimitiveType.Cube:
                go.AddComponent<BoxCollider>();
                break;
            case PrimitiveType.Sphere:
                go.AddComponent<SphereCollider>();
                break;
            case PrimitiveType.Capsule:
                go.AddComponent<CapsuleCollider>();
                break;
            case PrimitiveType.Cylinder:
                // Unity gives its cylinder a capsule collider too.
                go.AddComponent<CapsuleCollider>();
                break;
            default:
                go.AddComponent<MeshCollider>().sharedMesh = PrimitiveMeshes.Get(type);
                break;
        }
        return go;
    }
}
