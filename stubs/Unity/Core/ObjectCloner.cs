// Stand-in for what Unity's Instantiate does: copy a GameObject hierarchy (or an asset) with its field values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

internal static class ObjectCloner
{
    internal enum Placement
    {
        KeepWorld,  // the original's world pose (Instantiate(o), or under a parent with worldPositionStays)
        KeepLocal,  // the original's local pose under the new parent
        At,         // the given world position and rotation
    }

    // Unity's serializer stops nesting plain objects at about this depth.
    private const int MaxDepth = 10;

    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    internal static Object Clone(Object original, Placement placement, Transform parent, Vector3 position, Quaternion rotation)
    {
        if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (parent is not null && !Object.IsAlive(parent)) parent = null;

        switch (original)
        {
            case GameObject go:
                return CloneHierarchy(go, placement, parent, position, rotation, out _);
            case Component c:
                CloneHierarchy(c.gameObject, placement, parent, position, rotation, out Dictionary<object, object> map);
                return (Object)map[c];
            default:
                return CloneAsset(original);
        }
    }

    private static GameObject CloneHierarchy(GameObject source, Placement placement, Transform parent, Vector3 position,
        Quaternion rotation, out Dictionary<object, object> map)
    {
        map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var pairs = new List<(Component from, Component to)>();
        GameObject copy = Build(source, map, pairs);
        copy.name = source.name + "(Clone)";

        // Fields are copied once every object of the hierarchy has its copy, so references inside can be remapped.
        foreach ((Component from, Component to) in pairs) CopyFields(from, to, map, 0);

        Transform st = source.transform, ct = copy.transform;
        ct.SetParentRaw(parent);
        switch (placement)
        {
            case Placement.KeepWorld:
                ct.position = st.position;
                ct.rotation = st.rotation;
                Vector3 lossy = st.lossyScale, ps = parent is null ? Vector3.one : parent.lossyScale;
                ct.localScale = new Vector3(ps.x == 0f ? lossy.x : lossy.x / ps.x, ps.y == 0f ? lossy.y : lossy.y / ps.y, ps.z == 0f ? lossy.z : lossy.z / ps.z);
                break;
            case Placement.At:
                ct.position = position;
                ct.rotation = rotation;
                break;
        }

        // Awake/OnEnable run before Instantiate returns, unless the copy sits inactive (itself or under its parent).
        if (copy.activeInHierarchy) StandInEngine.RefreshActivation(copy);
        return copy;
    }

    private static GameObject Build(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name);
        if (source.transform.GetType() != typeof(Transform)) copy.ReplaceTransform(source.transform.GetType());
        copy.m_ActiveSelf = source.m_ActiveSelf;
        copy.layer = source.layer;
        map[source] = copy;

        Transform st = source.transform, ct = copy.transform;
        map[st] = ct;
        pairs.Add((st, ct));
        ct.localPosition = st.localPosition;
        ct.localRotation = st.localRotation;
        ct.localScale = st.localScale;

        for (int i = 1; i < source.m_Components.Count; i++)
        {
            Component c = source.m_Components[i];
            var nc = (Component)Activator.CreateInstance(c.GetType(), nonPublic: true);
            nc.m_GameObject = copy;
            copy.m_Components.Add(nc);
            map[c] = nc;
            pairs.Add((c, nc));
        }

        foreach (Transform child in st.m_Children)
        {
            GameObject childCopy = Build(child.m_GameObject, map, pairs);
            childCopy.transform.SetParentRaw(ct);
        }
        return copy;
    }

    // Instantiate of a ScriptableObject, Material, Mesh...: a new object of the same type with the fields copied.
    private static Object CloneAsset(Object original)
    {
        Type type = original.GetType();
        Object copy;
        try
        {
            copy = (Object)Activator.CreateInstance(type, nonPublic: true);
        }
        catch (MissingMethodException)
        {
            copy = (Object)RuntimeHelpers.GetUninitializedObject(type);
        }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
        CopyFields(original, copy, map, 0);
        copy.name = original.name + "(Clone)";
        if (copy is ScriptableObject)
        {
            StandInEngine.SendMessage(copy, "Awake");
            StandInEngine.SendMessage(copy, "OnEnable");
        }
        return copy;
    }

    // Engine bookkeeping (identity, owner, Awake/Start state, coroutines, hierarchy) is never copied.
    private static bool IsEngineBookkeeping(Type t) =>
        t == typeof(Object) || t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(GameObject);

    private static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
    {
        for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
        {
            if (IsEngineBookkeeping(t)) continue;
            foreach (FieldInfo f in t.GetFields(InstanceFields))
            {
                object value = f.GetValue(source);
                object existing = f.GetValue(target);
                f.SetValue(target, CopyValue(value, existing, map, depth));
            }
        }
    }

    /// <summary>
    /// The value a copied field gets: Unity objects of the copied hierarchy become their copies (others are
    /// shared); values and strings are copied; arrays and lists get new ones with their elements copied the same
    /// way; other collections get a new one with the same entries; [Serializable] plain classes are copied deep
    /// as Unity's serializer does, other plain objects are shared; delegates keep what the new object's
    /// constructor gave it (Unity does not copy them).
    /// </summary>
    private static object CopyValue(object value, object existing, Dictionary<object, object> map, int depth)
    {
        if (value is null) return null;
        if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
        Type vt = value.GetType();
        if (vt.IsValueType || value is string) return value;
        if (value is Delegate) return existing;
        if (map.TryGetValue(value, out object seen)) return seen;

        if (value is Array array)
        {
            Type element = vt.GetElementType();
            if (array.Rank != 1 || element.IsValueType || element == typeof(string))
            {
                object flat = array.Clone();
                map[value] = flat;
                return flat;
            }
            Array copy = Array.CreateInstance(element, array.Length);
            map[value] = copy;
            for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), null, map, depth + 1), i);
            return copy;
        }

        if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(vt);
            map[value] = list;
            foreach (object item in (IList)value) list.Add(CopyValue(item, null, map, depth + 1));
            return list;
        }

        if (value is IEnumerable)
        {
            try
            {
                // Dictionaries, sets, queues: their copy constructor.
                object copy = Activator.CreateInstance(vt, value);
                map[value] = copy;
                return copy;
            }
            catch (Exception)
            {
                return value;
            }
        }

        if (!Attribute.IsDefined(vt, typeof(SerializableAttribute), false) || depth >= MaxDepth || vt.Assembly == typeof(object).Assembly) return value;
        ConstructorInfo ctor = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (ctor == null) return value;
        object deep = ctor.Invoke(null);
        map[value] = deep;
        CopyFields(value, deep, map, depth + 1);
        return deep;
    }
}
