// Stand-in for Unity's UnityEngine.Events: a parameterless event that calls its listeners in order.
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

public class UnityEvent
{
    private readonly List<UnityAction> listeners = new List<UnityAction>();

    public UnityEvent()
    {
    }

    public void AddListener(UnityAction call) => listeners.Add(call);

    // A copy is walked, so a listener may add listeners while the event runs.
    public void Invoke()
    {
        foreach (UnityAction call in listeners.ToArray())
        {
            call();
        }
    }
}
