// Stand-in for PUN's PhotonView: a network id on a GameObject, and RPCs run here at once (this process is the master).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public class PhotonView : MonoBehaviour
{
    // Ids of live views, as PUN's registry: Find looks views up here, and a copy that carries an id already in
    // use gets a fresh one.
    private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
    private static int lastViewId;

    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private int viewId;
    private Player owner;

    public int ViewID
    {
        get => viewId;
        set
        {
            if (viewId != 0 && Views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this))
                Views.Remove(viewId);
            viewId = value;
            if (value != 0) Views[value] = this;
        }
    }

    // Everything is owned by the local player unless a stand-in hands a view to another player (stand-in-only
    // setter, e.g. for a teammate's avatar).
    public Player Owner
    {
        get => owner ?? PhotonNetwork.LocalPlayer;
        set => owner = value;
    }

    // A view placed in the scene or instantiated gets its id when it wakes; a prefab copy carries the prefab's
    // field value, so an id that another live view holds counts as none.
    private void Awake()
    {
        if (viewId == 0 || (Views.TryGetValue(viewId, out PhotonView holder) && !ReferenceEquals(holder, this) && holder != null))
            ViewID = NextFreeId();
        else
            Views[viewId] = this;
    }

    private void OnDestroy()
    {
        if (viewId != 0 && Views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this))
            Views.Remove(viewId);
    }

    public static PhotonView Find(int viewID)
    {
        if (!Views.TryGetValue(viewID, out PhotonView view)) return null;
        // A view destroyed without its OnDestroy running (e.g. never woken) must not be found.
        if (view == null)
        {
            Views.Remove(viewID);
            return null;
        }
        return view;
    }

    private static int NextFreeId()
    {
        do lastViewId++;
        while (Views.TryGetValue(lastViewId, out PhotonView taken) && taken != null);
        return lastViewId;
    }

    // All and MasterClient reach this process (it is the master), so the method runs now; Others reach nobody here.
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        if (target == RpcTarget.Others) return;
        // A null array (RPC(name, target, null)) is read as no arguments.
        ExecuteRpc(methodName, parameters ?? new object[0], new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
    }

    // As PUN: every [PunRPC] method of that name on every component of this GameObject (any visibility, declared on
    // the component's class or a base) whose parameters take the arguments, with the PhotonMessageInfo appended
    // when the method's last parameter asks for it.
    private void ExecuteRpc(string methodName, object[] args, PhotonMessageInfo info)
    {
        bool found = false;
        foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
        {
            if (component == null) continue;
            foreach (MethodInfo method in RpcMethods(component.GetType(), methodName))
            {
                ParameterInfo[] ps = method.GetParameters();
                object[] callArgs = args;
                if (ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    callArgs = args.Append(info).ToArray();
                if (!ArgumentsFit(ps, callArgs)) continue;
                found = true;
                try
                {
                    method.Invoke(component, callArgs);
                }
                catch (TargetInvocationException e)
                {
                    // Like a message arriving from the network, a throwing RPC is reported and the sender goes on.
                    Console.Error.WriteLine($"Exception in RPC {component.GetType().Name}.{methodName}: {e.InnerException}");
                }
            }
        }
        if (!found)
        {
            string types = string.Join(", ", args.Select(a => a?.GetType().Name ?? "null"));
            Console.Error.WriteLine($"PhotonView with ID {viewId} has no [PunRPC] method \"{methodName}\" that takes " +
                $"{args.Length} argument(s): {types}");
        }
    }

    private static IEnumerable<MethodInfo> RpcMethods(Type type, string name)
    {
        // Walks up the hierarchy because GetMethods does not return a base class's private methods; an override and
        // the method it overrides are one method (Invoke dispatches virtually), so it runs once.
        var seen = new HashSet<MethodInfo>();
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly))
                if (m.Name == name && m.IsDefined(typeof(PunRPC), false) && seen.Add(m.GetBaseDefinition()))
                    yield return m;
    }

    // Arguments must match in number and type (null for any reference type), since PUN delivers them unconverted.
    private static bool ArgumentsFit(ParameterInfo[] ps, object[] args)
    {
        if (ps.Length != args.Length) return false;
        for (int i = 0; i < ps.Length; i++)
        {
            Type want = ps[i].ParameterType;
            if (args[i] == null ? want.IsValueType : !want.IsInstanceOfType(args[i])) return false;
        }
        return true;
    }
}
