// Stand-in for Unity's Component: something attached to a GameObject, with the GetComponent family.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    // Engine bookkeeping; Object, Component, MonoBehaviour and Transform fields are never copied by Instantiate.
    internal GameObject m_GameObject;
    internal bool m_Awoken;     // Awake has run (the object has been active at least once)
    internal bool m_Live;       // OnEnable ran without a matching OnDisable
    internal bool m_Started;    // Start has run

    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;

    /// <summary>
    /// Called once when the component first becomes active in the hierarchy, before any Awake message;
    /// engine-side components (particles, audio) use it for their play-on-awake behaviour.
    /// </summary>
    internal virtual void EngineAwake() { }

    /// <summary>Called when the component is destroyed, after OnDestroy.</summary>
    internal virtual void EngineDestroy() { }

    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);

    public void SendMessageUpwards(string methodName, object value, SendMessageOptions options) =>
        m_GameObject.SendMessageUpwards(methodName, value, options);
}

/// <summary>Stand-in for Unity's Behaviour: a component that can be switched on and off.</summary>
public class Behaviour : Component
{
    private bool m_Enabled = true;

    // Switching a behaviour on or off sends OnEnable/OnDisable when its GameObject is active, as in Unity.
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            StandInEngine.RefreshBehaviour(this);
        }
    }

    public bool isActiveAndEnabled => m_Enabled && IsAlive(m_GameObject) && m_GameObject.activeInHierarchy;
}

/// <summary>Stand-in for Unity's MonoBehaviour: a script whose messages the frame loop sends by name.</summary>
public class MonoBehaviour : Behaviour
{
    internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

    /// <summary>Starts a coroutine: it runs now up to its first yield, then from the frame loop.</summary>
    public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!IsAlive(this) || !IsAlive(m_GameObject) || !m_GameObject.activeInHierarchy)
        {
            Console.Error.WriteLine($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        var co = new Coroutine(this, routine);
        m_Coroutines.Add(co);
        co.Advance();
        return co;
    }

    public void StopAllCoroutines()
    {
        foreach (Coroutine co in m_Coroutines) co.Stop();
        m_Coroutines.Clear();
    }
}
