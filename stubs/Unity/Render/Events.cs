// Stand-in for Unity's UnityEngine.Events: a parameterless event. In Unity its listeners are set in the editor or by
// AddListener; no caller here adds any, so invoking it calls nothing.
namespace UnityEngine.Events;

public class UnityEvent
{
    public void Invoke()
    {
    }
}
