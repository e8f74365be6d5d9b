// Stand-in for Unity's Object: identity, names, the "destroyed equals null" rule, Destroy and Instantiate.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine;

public class Object
{
    private static int nextInstanceId;

    private readonly int m_InstanceID = Interlocked.Increment(ref nextInstanceId);
    private string m_Name = "";

    // Set once the object is destroyed; from then on it compares equal to null, as Unity's objects do.
    internal bool m_Destroyed;

    public HideFlags hideFlags { get; set; }

    // A component's name is its GameObject's name, as in Unity.
    public string name
    {
        get => this is Component c && c.gameObject is not null ? c.gameObject.name : m_Name;
        set
        {
            if (this is Component c && c.gameObject is not null) c.gameObject.name = value;
            else m_Name = value ?? "";
        }
    }

    public int GetInstanceID() => m_InstanceID;

    /// <summary>True for a real, not yet destroyed object.</summary>
    internal static bool IsAlive(Object o) => o is not null && !o.m_Destroyed;

    public static bool operator ==(Object x, Object y)
    {
        bool xNull = !IsAlive(x);
        bool yNull = !IsAlive(y);
        if (xNull || yNull) return xNull && yNull;
        return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) => !(x == y);

    public static implicit operator bool(Object exists) => IsAlive(exists);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && m_Destroyed;
    public override int GetHashCode() => m_InstanceID;
    public override string ToString() => $"{name} ({GetType().FullName})";

    /// <summary>Destroys the object at the end of the current frame (or after <paramref name="t"/> seconds).</summary>
    public static void Destroy(Object obj, float t = 0f)
    {
        if (!IsAlive(obj)) return;
        if (obj is Transform)
        {
            Console.Error.WriteLine("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
            return;
        }
        StandInEngine.ScheduleDestroy(obj, t);
    }

    public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
    {
        if (!IsAlive(obj)) return;
        if (obj is Transform)
        {
            Console.Error.WriteLine("Can't destroy Transform component of '" + obj.name + "'.");
            return;
        }
        StandInEngine.DestroyNow(obj);
    }

    /// <summary>Keeps the object's root GameObject alive across <see cref="StandInEngine.LoadEmptyScene"/>.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (!IsAlive(go)) return;
        go.transform.root.gameObject.m_DontDestroyOnLoad = true;
    }

    /// <summary>
    /// Components (or GameObjects) of type T on GameObjects active in the hierarchy; objects under an inactive
    /// parent (prefabs kept under an inactive holder) are left out, as Unity leaves out inactive objects.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in GameObject.All.ToArray())
        {
            if (!IsAlive(go) || !go.activeInHierarchy) continue;
            if (go is T asT)
            {
                found.Add(asT);
                continue;
            }
            foreach (Component c in go.m_Components)
            {
                if (c is T t && IsAlive(c)) found.Add(t);
            }
        }
        return found.ToArray();
    }

    // Instantiate: every overload ends in ObjectCloner.Clone with where to put the copy.
    public static T Instantiate<T>(T original) where T : Object => (T)ObjectCloner.Clone(original, ObjectCloner.Placement.KeepWorld, null, default, default);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)ObjectCloner.Clone(original, worldPositionStays ? ObjectCloner.Placement.KeepWorld : ObjectCloner.Placement.KeepLocal, parent, default, default);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)ObjectCloner.Clone(original, ObjectCloner.Placement.At, null, position, rotation);
}
