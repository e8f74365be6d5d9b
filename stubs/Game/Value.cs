// Stand-in for the host game's Value: a price range asset that items point at (a ScriptableObject).
using UnityEngine;

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}
