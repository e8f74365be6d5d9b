// Stand-in for Unity's Camera: a Behaviour whose only engine role here is being found as Camera.main.
namespace UnityEngine;

public sealed class Camera : Behaviour
{
    /// <summary>The first enabled Camera on an active GameObject, or null.</summary>
    public static Camera main
    {
        get
        {
            foreach (GameObject go in GameObject.All)
            {
                if (!Object.IsAlive(go) || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                {
                    if (c is Camera cam && cam.enabled) return cam;
                }
            }
            return null;
        }
    }
}
