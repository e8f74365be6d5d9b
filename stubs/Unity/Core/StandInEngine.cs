// Stand-in for Unity's player loop (the stand-in's own entry): frames, Unity messages, activation and destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class StandInEngine
{
    /// <summary>Frame length of <see cref="Step"/>: 60 frames per second.</summary>
    public const float FrameTime = 1f / 60f;

    private struct PendingDestroy
    {
        public Object Target;
        public float Due;
    }

    private static readonly List<PendingDestroy> pendingDestroys = new List<PendingDestroy>();

    /// <summary>
    /// One frame of 1/60 s: the fixed steps that are due (Start first, FixedUpdate, then the Rigidbodies
    /// move), Start and Update, coroutines, LateUpdate, then the destroys that are due.
    /// </summary>
    public static void Step()
    {
        Input.BeginFrame();
        Time.BeginFrame(FrameTime);

        while (Time.NextFixedStepDue())
        {
            Time.inFixedStep = true;
            try
            {
                RunStarts();
                Send("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            finally
            {
                Time.inFixedStep = false;
            }
        }

        RunStarts();
        Send("Update");
        RunCoroutines();
        Send("LateUpdate");
        RunDueDestroys();
        Input.EndFrame();
    }

    /// <summary>Runs frames for <paramref name="seconds"/> of game time at 60 frames per second.</summary>
    public static void Run(float seconds)
    {
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
        for (int i = 0; i < frames; i++) Step();
    }

    /// <summary>
    /// As a scene change: destroys at once every root GameObject not marked DontDestroyOnLoad, and forgets
    /// what the registries held of them.
    /// </summary>
    public static void LoadEmptyScene()
    {
        foreach (GameObject go in GameObject.All.ToArray())
        {
            if (Object.IsAlive(go) && go.transform.m_Parent is null && !go.m_DontDestroyOnLoad) DestroyNow(go);
        }
        pendingDestroys.RemoveAll(p => !Object.IsAlive(p.Target));
        Physics.ForgetDestroyed();
        Resources.ForgetDestroyed();
    }

    // ---- messages ----

    private sealed class Messages
    {
        public readonly Dictionary<string, MethodInfo> ByName = new Dictionary<string, MethodInfo>();
    }

    private static readonly Dictionary<Type, Messages> messageCache = new Dictionary<Type, Messages>();

    // Engine base classes end the search: their own members are not messages.
    private static bool IsEngineBase(Type t) =>
        t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(Object)
        || t == typeof(ScriptableObject) || t == typeof(object);

    /// <summary>The parameterless instance method of that name on the type or a base, public or not, as Unity finds messages.</summary>
    internal static MethodInfo FindMessage(Type type, string name)
    {
        if (!messageCache.TryGetValue(type, out Messages m))
        {
            m = new Messages();
            messageCache[type] = m;
        }
        if (m.ByName.TryGetValue(name, out MethodInfo found)) return found;
        for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
        {
            found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (found != null) break;
        }
        m.ByName[name] = found;
        return found;
    }

    /// <summary>A SendMessage receiver: a method of that name taking the value (or nothing).</summary>
    internal static MethodInfo FindMessageMethod(Type type, string name, object value)
    {
        for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
        {
            foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (mi.Name != name) continue;
                ParameterInfo[] ps = mi.GetParameters();
                if (ps.Length == 0) return mi;
                if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) return mi;
            }
        }
        return null;
    }

    /// <summary>Sends a parameterless Unity message; returns what the method returned.</summary>
    internal static object SendMessage(Object target, string name)
    {
        MethodInfo m = FindMessage(target.GetType(), name);
        return m == null ? null : Invoke(target, m, null);
    }

    /// <summary>Calls a message; an exception is printed as Unity's console would and the game goes on.</summary>
    internal static object Invoke(Object target, MethodInfo method, object[] args)
    {
        try
        {
            return method.Invoke(target, args);
        }
        catch (TargetInvocationException e)
        {
            Report(e.InnerException ?? e, target, method.Name);
        }
        catch (Exception e)
        {
            Report(e, target, method.Name);
        }
        return null;
    }

    internal static void Report(Exception e, Object context, string where)
    {
        string who = context is null ? "?" : context.GetType().Name;
        Console.Error.WriteLine($"[Exception] {who}.{where}: {e}");
    }

    // Sends a per-frame message to every started, enabled MonoBehaviour on an active object.
    private static void Send(string message)
    {
        foreach (MonoBehaviour mb in LiveBehaviours())
        {
            if (!mb.m_Started || !StillLive(mb)) continue;
            MethodInfo m = FindMessage(mb.GetType(), message);
            if (m != null) Invoke(mb, m, null);
        }
    }

    private static bool StillLive(MonoBehaviour mb) =>
        Object.IsAlive(mb) && mb.m_Live && mb.enabled && Object.IsAlive(mb.m_GameObject) && mb.m_GameObject.activeInHierarchy;

    // A snapshot, so what the messages create or destroy does not disturb the loop.
    private static List<MonoBehaviour> LiveBehaviours()
    {
        var list = new List<MonoBehaviour>();
        foreach (GameObject go in GameObject.All.ToArray())
        {
            if (!Object.IsAlive(go) || !go.activeInHierarchy) continue;
            foreach (Component c in go.m_Components)
            {
                if (c is MonoBehaviour mb && mb.m_Live) list.Add(mb);
            }
        }
        return list;
    }

    // Start runs once, before the first FixedUpdate or Update of an enabled behaviour.
    private static void RunStarts()
    {
        foreach (MonoBehaviour mb in LiveBehaviours())
        {
            if (mb.m_Started || !StillLive(mb)) continue;
            mb.m_Started = true;
            // Start may itself be a coroutine, as Unity allows.
            if (SendMessage(mb, "Start") is System.Collections.IEnumerator routine && StillLive(mb)) mb.StartCoroutine(routine);
        }
    }

    // Coroutines go on while their object is active, even if the behaviour itself is disabled.
    private static void RunCoroutines()
    {
        foreach (GameObject go in GameObject.All.ToArray())
        {
            if (!Object.IsAlive(go) || !go.activeInHierarchy) continue;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.m_Coroutines.Count == 0) continue;
                foreach (Coroutine co in mb.m_Coroutines.ToArray())
                {
                    if (!Object.IsAlive(mb) || !go.activeInHierarchy) break;
                    if (co.Ready) co.Advance();
                }
                mb.m_Coroutines.RemoveAll(co => co.m_Done);
            }
        }
    }

    // ---- activation ----

    /// <summary>Brings one component up to date with its object: first Awake, then OnEnable when enabled.</summary>
    internal static void Activate(Component c)
    {
        GameObject go = c.m_GameObject;
        if (!c.m_Awoken)
        {
            c.m_Awoken = true;
            c.EngineAwake();
            if (c is MonoBehaviour) SendMessage(c, "Awake");
        }
        if (c is Behaviour b && b.enabled && !b.m_Live && Object.IsAlive(b) && Object.IsAlive(go) && go.activeInHierarchy)
        {
            b.m_Live = true;
            if (c is MonoBehaviour) SendMessage(c, "OnEnable");
        }
    }

    private static void Deactivate(Component c)
    {
        if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        if (c is Behaviour b && b.m_Live)
        {
            b.m_Live = false;
            if (c is MonoBehaviour) SendMessage(c, "OnDisable");
        }
    }

    /// <summary>After an object's active state (or parent) changed: wakes or sleeps it and its children.</summary>
    internal static void RefreshActivation(GameObject go)
    {
        if (!Object.IsAlive(go)) return;
        bool active = go.activeInHierarchy;
        foreach (Component c in go.m_Components.ToArray())
        {
            if (!Object.IsAlive(c)) continue;
            if (active && go.activeInHierarchy) Activate(c);
            else if (!active) Deactivate(c);
        }
        foreach (Transform child in go.transform.m_Children.ToArray())
        {
            if (child.m_GameObject.m_ActiveSelf) RefreshActivation(child.m_GameObject);
        }
    }

    /// <summary>After Behaviour.enabled changed: OnEnable or OnDisable if the object is active.</summary>
    internal static void RefreshBehaviour(Behaviour b)
    {
        GameObject go = b.m_GameObject;
        if (!Object.IsAlive(b) || !Object.IsAlive(go) || !go.activeInHierarchy) return;
        if (b.enabled) Activate(b);
        else if (b.m_Live)
        {
            b.m_Live = false;
            if (b is MonoBehaviour) SendMessage(b, "OnDisable");
        }
    }

    // ---- destruction ----

    internal static void ScheduleDestroy(Object obj, float delay) =>
        pendingDestroys.Add(new PendingDestroy { Target = obj, Due = Time.time + Math.Max(0f, delay) });

    private static void RunDueDestroys()
    {
        if (pendingDestroys.Count == 0) return;
        var due = new List<Object>();
        pendingDestroys.RemoveAll(p =>
        {
            if (!Object.IsAlive(p.Target)) return true;
            if (p.Due > Time.time) return false;
            due.Add(p.Target);
            return true;
        });
        foreach (Object o in due) DestroyNow(o);
    }

    /// <summary>Destroys now: OnDisable and OnDestroy for what was awake, then the object equals null.</summary>
    internal static void DestroyNow(Object obj)
    {
        if (!Object.IsAlive(obj)) return;
        switch (obj)
        {
            case GameObject go:
                DestroyGameObject(go);
                break;
            case Transform t:
                DestroyGameObject(t.m_GameObject);
                break;
            case Component c:
                DestroyComponent(c);
                break;
            default:
                obj.m_Destroyed = true;
                break;
        }
    }

    private static void DestroyComponent(Component c)
    {
        Deactivate(c);
        if (c.m_Awoken && c is MonoBehaviour) SendMessage(c, "OnDestroy");
        c.EngineDestroy();
        c.m_Destroyed = true;
        c.m_GameObject?.m_Components.Remove(c);
    }

    private static void DestroyGameObject(GameObject go)
    {
        if (!Object.IsAlive(go)) return;
        bool wasActive = go.activeInHierarchy;
        var subtree = new List<GameObject>();
        Collect(go, subtree);
        if (wasActive)
        {
            // Only behaviours that got OnEnable get OnDisable (Deactivate checks), so inactive children are skipped.
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_Components.ToArray()) Deactivate(c);
            }
        }
        foreach (GameObject g in subtree)
        {
            foreach (Component c in g.m_Components.ToArray())
            {
                if (c.m_Awoken && c is MonoBehaviour && Object.IsAlive(c)) SendMessage(c, "OnDestroy");
                c.EngineDestroy();
                c.m_Destroyed = true;
            }
            g.m_Destroyed = true;
        }
        GameObject.All.RemoveAll(g => g.m_Destroyed);
        go.transform.m_Parent?.m_Children.Remove(go.transform);
        go.transform.m_Parent = null;
    }

    private static void Collect(GameObject go, List<GameObject> into)
    {
        into.Add(go);
        foreach (Transform child in go.transform.m_Children) Collect(child.m_GameObject, into);
    }
}
