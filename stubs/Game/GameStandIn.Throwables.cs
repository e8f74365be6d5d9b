// Stand-in for the host game's grenade and melee prefabs: the explosive grenade (whose explosion preset the plug-in
// borrows and which it clones for its crystal), the shockwave grenade (whose HurtCollider it copies for blasts) and
// the sledge hammer (whose HurtCollider it copies for the icicle stun).
using UnityEngine;

public static partial class GameStandIn
{
    private static GameObject BuildExplosiveGrenade()
    {
        GameObject go = BuildGrenade("Item Grenade Explosive", "Grenade", 600f, 900f, new Color(0.25f, 0.4f, 0.2f));
        go.AddComponent<ItemGrenadeExplosive>();
        ParticleScriptExplosion explosion = go.AddComponent<ParticleScriptExplosion>();
        explosion.explosionPreset = ScriptableObject.CreateInstance<ExplosionPresetStandIn>();
        explosion.explosionPreset.name = "Explosion Preset Grenade";
        return go;
    }

    private static GameObject BuildShockwaveGrenade()
    {
        GameObject go = BuildGrenade("Item Grenade Shockwave", "Shockwave Grenade", 500f, 800f,
            new Color(0.2f, 0.4f, 0.8f));

        // The wave is a prefab of its own beside the grenade: a sphere trigger that stuns enemies, tumbles and
        // shoves players and pushes loose objects, for a moment.
        GameObject wave = NewPrefab("Grenade Shockwave", "Default");
        SphereCollider zone = wave.AddComponent<SphereCollider>();
        zone.radius = 4f;
        zone.isTrigger = true;
        HurtCollider hurt = wave.AddComponent<HurtCollider>();
        hurt.playerDamage = 0;
        hurt.playerHitForce = 10f;
        hurt.playerTumbleForce = 10f;
        hurt.playerTumbleTorque = 10f;
        hurt.playerTumbleTime = 2f;
        hurt.enemyDamage = 10;
        hurt.enemyStun = true;
        hurt.enemyStunTime = 3f;
        hurt.enemyHitForce = 10f;
        hurt.enemyHitTorque = 10f;
        hurt.physHitForce = 10f;
        hurt.physHitTorque = 10f;
        hurt.hasTimer = true;
        hurt.timer = 0.3f;
        hurt.destroyOnTimerEnd = true;

        go.AddComponent<ItemGrenadeShockwave>().shockwavePrefab = wave;
        return go;
    }

    // A small round grenade with a throw line, its kind given by the part added after.
    private static GameObject BuildGrenade(string prefabName, string displayName, float priceMin, float priceMax,
        Color color)
    {
        GameObject go = NewPrefab(prefabName, "PhysGrabObject");
        AddGrabObject(go, mass: 0.5f);
        AddItem(go, displayName, priceMin, priceMax, maxAmountInShop: 3);
        AddMesh(go, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.14f, color);

        GameObject colliders = NewChild(go, "Colliders", Vector3.zero);
        GameObject ball = NewChild(colliders, "Collider", Vector3.zero);
        ball.AddComponent<SphereCollider>().radius = 0.07f;

        NewChild(go, "Force Grab Point", Vector3.zero);
        GameObject throwLine = NewChild(go, "Throw Line", Vector3.zero);
        throwLine.SetActive(false);

        go.AddComponent<ItemGrenade>().throwLine = throwLine;
        return go;
    }

    // A long-handled hammer whose head carries a HurtCollider that stuns enemies and tumbles players it strikes.
    // The head's collider is switched on by a swing in the game; the stand-in never swings, so it stays off.
    private static GameObject BuildSledgeHammer()
    {
        GameObject go = NewPrefab("Item Melee Sledge Hammer", "PhysGrabObject");
        AddGrabObject(go, mass: 3f);
        AddItem(go, "Sledge Hammer", 2000f, 3000f, maxAmountInShop: 1);
        AddMesh(go, PrimitiveType.Cube, new Vector3(0f, 0f, 0.4f), new Vector3(0.05f, 0.05f, 0.9f),
            new Color(0.45f, 0.3f, 0.2f));

        GameObject colliders = NewChild(go, "Colliders", Vector3.zero);
        AddBox(colliders, 1, new Vector3(0f, 0f, 0.4f), new Vector3(0.05f, 0.05f, 0.9f));
        AddBox(colliders, 2, new Vector3(0f, 0f, 0.9f), new Vector3(0.25f, 0.15f, 0.15f));

        NewChild(go, "Force Grab Point", Vector3.zero);

        GameObject head = NewChild(go, "Hurt Collider", new Vector3(0f, 0f, 0.9f));
        BoxCollider strike = head.AddComponent<BoxCollider>();
        strike.size = new Vector3(0.4f, 0.3f, 0.3f);
        strike.isTrigger = true;
        HurtCollider hurt = head.AddComponent<HurtCollider>();
        hurt.playerDamage = 20;
        hurt.playerTumbleTime = 1.5f;
        hurt.playerStunTime = 1f;
        hurt.playerTumbleForce = 5f;
        hurt.playerTumbleTorque = 5f;
        hurt.enemyDamage = 60;
        hurt.enemyStun = true;
        hurt.enemyStunTime = 2f;
        hurt.enemyHitForce = 5f;
        hurt.enemyHitTorque = 5f;
        hurt.physHitForce = 5f;
        hurt.physHitTorque = 5f;
        head.SetActive(false);
        return go;
    }
}
