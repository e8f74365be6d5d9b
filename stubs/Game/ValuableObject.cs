// Stand-in for the host game's ValuableObject: loot that is worth money, and worth less each time it breaks.
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    // What it was worth whole, and what it is worth now; PhysGrabObjectImpactDetector's breaks lower the latter.
    public float valueOriginal = 100f;
    public float valueCurrent;

    private void Awake()
    {
        if (valueCurrent <= 0f)
            valueCurrent = valueOriginal;
    }
}
