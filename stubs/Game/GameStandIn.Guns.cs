// Stand-in for the host game's gun prefabs (the shotgun, which the plug-in clones for its weapons, and the handgun,
// whose price it borrows).
using UnityEngine;

public static partial class GameStandIn
{
    // The shotgun: a few shots to a battery.
    private static GameObject BuildShotgun() =>
        BuildGun("Item Gun Shotgun", "Shotgun", 3000f, 4500f, batteryBars: 4, shootTime: 0.2f, cooldown: 1f, length: 1f);

    // The handgun: more shots to a battery, cheaper.
    private static GameObject BuildHandgun() =>
        BuildGun("Item Gun Handgun", "Handgun", 1000f, 2000f, batteryBars: 10, shootTime: 0.1f, cooldown: 0.3f, length: 0.45f);

    // A battery gun pointing along +z: "Mesh", "Colliders" (four boxes: stock, body, barrel, grip), "Force Grab
    // Point" (where the hand holds it), the muzzle at the front, and a bars indicator. Each shot spends one bar.
    private static GameObject BuildGun(string prefabName, string displayName, float priceMin, float priceMax,
        int batteryBars, float shootTime, float cooldown, float length)
    {
        GameObject go = NewPrefab(prefabName, "PhysGrabObject");
        AddGrabObject(go, mass: 1f);
        AddItem(go, displayName, priceMin, priceMax, maxAmountInShop: 2);

        float half = length / 2f;
        AddMesh(go, PrimitiveType.Cube, Vector3.zero, new Vector3(0.06f, 0.09f, length), new Color(0.3f, 0.3f, 0.32f));

        GameObject colliders = NewChild(go, "Colliders", Vector3.zero);
        AddBox(colliders, 1, new Vector3(0f, -0.01f, -half * 0.7f), new Vector3(0.05f, 0.1f, length * 0.3f));
        AddBox(colliders, 2, Vector3.zero, new Vector3(0.06f, 0.08f, length * 0.4f));
        AddBox(colliders, 3, new Vector3(0f, 0.02f, half * 0.6f), new Vector3(0.04f, 0.04f, length * 0.4f));
        AddBox(colliders, 4, new Vector3(0f, -0.08f, -length * 0.05f), new Vector3(0.04f, 0.1f, 0.05f));

        NewChild(go, "Force Grab Point", new Vector3(0f, -0.05f, -length * 0.05f));
        GameObject muzzle = NewChild(go, "Gun Muzzle", new Vector3(0f, 0.02f, half));

        // Shown by the battery while the gun is held.
        GameObject bars = NewChild(go, "Battery Visual", new Vector3(0f, 0.12f, 0f));
        bars.AddComponent<BatteryVisualLogic>();
        bars.SetActive(false);

        ItemBattery battery = go.AddComponent<ItemBattery>();
        battery.batteryBars = batteryBars;

        ItemGun gun = go.AddComponent<ItemGun>();
        gun.gunMuzzle = muzzle.transform;
        gun.shootTime = shootTime;
        gun.shootCooldown = cooldown;
        gun.batteryDrainFullBar = true;
        gun.batteryDrainFullBars = 1;
        gun.soundShoot = NamedSound(displayName + " Shot", 0.6f, 0.2f);
        gun.soundShootGlobal = NamedSound(displayName + " Shot Far", 0.4f, 0.2f);
        gun.soundNoAmmoClick = NamedSound(displayName + " Click", 0.3f, 0.05f);
        return go;
    }

    // A Sound with one short silent clip of its own, so a copy of it (the plug-in copies the guns' sounds) has
    // settings and a clip to start from.
    private static Sound NamedSound(string clipName, float volume, float seconds)
    {
        const int Rate = 44100;
        AudioClip clip = AudioClip.Create(clipName, Mathf.Max(1, Mathf.RoundToInt(Rate * seconds)), 1, Rate, false);
        return new Sound { Sounds = new[] { clip }, Volume = volume };
    }
}
