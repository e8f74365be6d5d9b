// Stand-in for the host game's soul orb prefabs: the valuables that dead enemies leave, in three sizes.
using UnityEngine;

public static partial class GameStandIn
{
    // A glowing ball of the given radius: loot worth `worth`, grabbable, with a solid sphere collider, a "Mesh"
    // child and an "Explosion" child whose EnemyValuableExplosion says its size.
    private static GameObject BuildEnemyValuable(string name, EnemyValuableExplosion.Size size, float radius,
        float worth)
    {
        GameObject go = NewPrefab(name, "PhysGrabObject");
        AddGrabObject(go, mass: 0.5f + radius * 4f);
        go.AddComponent<SphereCollider>().radius = radius;
        AddMesh(go, PrimitiveType.Sphere, Vector3.zero, Vector3.one * radius * 2f, new Color(0.9f, 0.3f, 0.7f));

        ValuableObject valuable = go.AddComponent<ValuableObject>();
        valuable.valueOriginal = worth;

        GameObject explosion = NewChild(go, "Explosion", Vector3.zero);
        explosion.AddComponent<EnemyValuableExplosion>().size = size;

        go.AddComponent<EnemyValuable>().enemyValuableExplosion = explosion;
        return go;
    }
}
