// Stand-in for Unity's ScriptableObject: a data asset made with new or CreateInstance and copied by Instantiate.
using System;

namespace UnityEngine;

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
        // Unity wakes a ScriptableObject when it is created.
        StandInEngine.SendMessage(so, "Awake");
        StandInEngine.SendMessage(so, "OnEnable");
        return so;
    }
}
