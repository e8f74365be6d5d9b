/*
 * Builds the Plasma Rifle prefab once: Build loads the rifle mesh, clones the shotgun, fills in
 * the item attributes, retunes the gun through SetupGun, swaps the visible mesh, refits the
 * colliders and grab point, and finally adds the PlasmaRifle component. Build returns null if the
 * mesh or the shotgun clone is unavailable. The three tuning properties read the Settings entries
 * each time they are used, so the prefab takes whatever values are configured when Build runs.
 */
using UnityEngine;

namespace TaldaRo;

/// Builds the Plasma Rifle: a cloned shotgun body with the plasma rifle mesh on top and tuned ItemGun
/// values: no native pellets, one battery bar per shot, no reload. The shooting itself is controlled by
/// PlasmaRifle.cs.
internal static class PlasmaRifleBuilder
{
    internal const string PrefabName = "Item Gun Plasma Rifle";
    internal const string DisplayName = "Plasma Rifle";
    private const string ModelFile = "plasma_rifle.mesh";
    private const string ShotSoundFile = "plasma_shot.pcm";

    /// Muzzle tip of the model in the prefab's space.
    internal static readonly Vector3 MuzzlePosition = new(0f, 0.036f, 0.53f);

    internal static int ShotsPerCharge => Settings.PlasmaShotsPerCharge.Value;
    private static float TimeBetweenShots => Settings.PlasmaTimeBetweenShots.Value;
    private static float PriceMultiplier => Settings.PlasmaPriceMultiplier.Value;

    internal static GameObject Build()
    {
        MeshLibrary.Model model = MeshLibrary.Get(ModelFile, "Plasma_Rifle");
        if (model == null)
        {
            Plugin.Log.LogError("Plasma rifle model missing from the DLL.");
            return null;
        }

        // The model is checked before cloning, so a missing mesh leaves no half-built shotgun
        // clone behind.
        GameObject go = WeaponBuilder.CloneShotgun(PrefabName);
        if (go == null)
        {
            return null;
        }
        Transform root = go.transform;
        WeaponBuilder.SetupItem(go, PrefabName, DisplayName,
            $"{ShotsPerCharge} plasma bolts per charge, {PlasmaBolt.Damage} damage each, no reload. " +
            "Bolts fly fast but not instantly. Direct hits hurt teammates too.", PriceMultiplier);
        SetupGun(go);

        // The material returned from hiding the shotgun body is reused on the new mesh.
        Material copTrimMat = WeaponBuilder.HideShotgunMesh(root);
        GameObject visuals = new("Plasma Rifle Visuals");
        visuals.transform.SetParent(root, false);
        visuals.layer = go.layer;
        MeshLibrary.Attach(model, visuals.transform, "Rifle", copTrimMat);

        // Four vector pairs describe the collision shape of the rifle model instead of the
        // shotgun's.
        WeaponBuilder.FitColliders(root, new[]
        {
            (new Vector3(0f, 0.009f, 0.047f), new Vector3(0.060f, 0.104f, 0.315f)),
            (new Vector3(0f, 0.011f, 0.362f), new Vector3(0.045f, 0.086f, 0.316f)),
            (new Vector3(0f, -0.018f, -0.193f), new Vector3(0.042f, 0.080f, 0.165f)),
            (new Vector3(0f, -0.077f, -0.030f), new Vector3(0.030f, 0.095f, 0.040f))
        });
        WeaponBuilder.SetForceGrabPoint(root, new Vector3(0f, -0.070f, -0.030f));

        // Added only after every earlier step has succeeded.
        go.AddComponent<PlasmaRifle>();
        return go;
    }

    private static void SetupGun(GameObject go)
    {
        ItemGun gun = go.GetComponent<ItemGun>();
        gun.numberOfBullets = 0;
        gun.gunRandomSpread = 0f;
        // Splits TimeBetweenShots between shootTime and cooldown so that they add up to it. For
        // example, 0.5 gives a shootTime of min(0.1, 0.2) = 0.1 and a cooldown of 0.4. A setting
        // of 0 gives a shootTime of 0 and a cooldown held at the 0.01 floor.
        float shootTime = Mathf.Min(0.1f, TimeBetweenShots * 0.4f);
        gun.shootTime = shootTime;
        gun.shootCooldown = Mathf.Max(0.01f, TimeBetweenShots - shootTime);
        gun.batteryDrainFullBar = true;
        gun.batteryDrainFullBars = 1;
        gun.misfirePercentageChange = 0f;
        gun.gunRecoilForce = 6f;
        gun.cameraShakeMultiplier = 0.6f;
        if (gun.gunMuzzle != null)
        {
            // PlasmaRifle.OnShot takes the bolt's direction from this muzzle's rotation and its
            // origin from MuzzlePosition, so moving the muzzle here keeps the two at the same
            // point.
            gun.gunMuzzle.localPosition = MuzzlePosition;
        }

        // If the clip is missing, the shotgun's own shot sounds stay in place.
        AudioClip clip = SoundLibrary.Get(ShotSoundFile);
        if (clip != null)
        {
            if (gun.soundShoot != null)
            {
                gun.soundShoot.Sounds = new[] { clip };
            }
            if (gun.soundShootGlobal != null)
            {
                gun.soundShootGlobal.Sounds = new[] { clip };
                gun.soundShootGlobal.Volume *= 0.5f;
            }
        }

        ItemBattery battery = go.GetComponent<ItemBattery>();
        if (battery != null)
        {
            // Every shot drains exactly one bar, so the gauge counts shots left: ShotsPerCharge per fill.
            battery.batteryBars = ShotsPerCharge;
        }
    }
}
