/*
 * Builds the rocket launcher item prefab: it clones the shotgun, rewrites its item and gun
 * settings from config, hides the shotgun mesh and attaches the launcher and rocket meshes with
 * fitted colliders. Build also publishes the rocket mesh and material in static properties that
 * RocketProjectile.Spawn reads, so rockets get visuals only once Build has run past that point. It
 * returns null if either mesh or the shotgun clone is missing.
 */
using REPOLib.Modules;
using UnityEngine;

namespace TaldaRo
{
    // Rocket launcher: built on a clone of the shotgun item with the rocket launcher model
    // from MeshLibrary. It fires one rocket per shot.
    internal static class RocketLauncherBuilder
    {
        internal const string PrefabName = "Item Gun Rocket Launcher";
        internal const string DisplayName = "Rocket Launcher";
        private const string ModelFile = "rocket_launcher.mesh";
        /// <summary>
        /// Time the gun stays in its shooting state; the cooldown is shortened by the same amount
        /// so a full cycle lasts ReloadSeconds.
        /// </summary>
        private const float ShootStateSeconds = 0.25f;

        internal static int RocketsPerCharge => Settings.RocketsPerCharge.Value;
        internal static float ReloadSeconds => Settings.RocketReloadSeconds.Value;
        internal static float PriceMultiplier => Settings.RocketPriceMultiplier.Value;

        // The rocket head's center in model space: the collider center for projectile spawning.
        internal static readonly Vector3 LoadedRocketCenter = new Vector3(0f, 0f, 0.1264f);

        // Muzzle position for the shot pose: the rocket nozzle end.
        private static readonly Vector3 MuzzlePosition = new Vector3(0f, 0f, 0.5f - 0.08f);

        internal static GameObject Build()
        {
            MeshLibrary.Model model = MeshLibrary.Get(ModelFile, "RPG_Launcher");
            MeshLibrary.Model rocketModel = MeshLibrary.Get(ModelFile, "RPG_Rocket");
            if (model == null || rocketModel == null)
            {
                Plugin.Log.LogError("Rocket launcher model missing from the DLL.");
                return null;
            }

            GameObject go = WeaponBuilder.CloneShotgun(PrefabName);
            if (go == null)
            {
                return null;
            }
            Transform transform = go.transform;

            // The description is formatted from the settings at build time, so its numbers do not
            // follow later setting changes.
            WeaponBuilder.SetupItem(go, PrefabName, DisplayName,
                $"{RocketsPerCharge} rockets per charge. Direct hits deal {RocketProjectile.ContactDamage} plus the blast: " +
                $"{RocketExplosion.CloseDamage} up close, {RocketExplosion.EdgeDamage} at the edge. " +
                "Direct hits hurt teammates too; the blast only throws them around. Kicks back hard.",
                PriceMultiplier);

            SetupGun(go);

            Material material = WeaponBuilder.HideShotgunMesh(transform);

            var visuals = new GameObject("Rocket Launcher Visuals");
            visuals.transform.SetParent(transform, false);
            visuals.layer = go.layer;
            MeshLibrary.Attach(model, visuals.transform, "Launcher", material, Vector3.zero);
            // Both meshes share the shotgun's material; the head is kept so RocketLauncher can
            // hide it while no rocket is chambered.
            GameObject head = MeshLibrary.Attach(rocketModel, visuals.transform, "Rocket Head", material,
                Vector3.zero);

            // Colliders fitted to the launcher model.
            WeaponBuilder.FitColliders(transform,
                (new Vector3(0f, 0f, -0.206f), new Vector3(0.1f, 0.1f, 0.69f)),
                (new Vector3(0f, 0f, 0.27f), new Vector3(0.1f, 0.1f, 0.26f)),
                (new Vector3(0f, -0.106f, -0.014f), new Vector3(0.04f, 0.115f, 0.05f)),
                (new Vector3(0f, -0.081f, -0.128f), new Vector3(0.04f, 0.085f, 0.046f)));

            WeaponBuilder.SetForceGrabPoint(transform, new Vector3(0f, -0.09f, -0.02f));

            // Set only after the prefab is assembled; until then rockets spawn with no mesh and
            // log a warning.
            RocketModel = rocketModel;
            MaterialTemplate = material;

            var rocketLauncher = go.AddComponent<RocketLauncher>();
            rocketLauncher.rocketHead = head;
            return go;
        }

        // Recipe values (config-adjustable): one battery bar per rocket, no bullets of its own.
        private static void SetupGun(GameObject go)
        {
            var gun = go.GetComponent<ItemGun>();
            gun.numberOfBullets = 0;
            gun.gunRandomSpread = 0f;
            gun.shootTime = ShootStateSeconds;
            // Example: ReloadSeconds 1.5 gives a 1.25 s cooldown after the 0.25 s shot; any
            // ReloadSeconds of 0.3 or less is held at the 0.05 s floor.
            gun.shootCooldown = Mathf.Max(0.05f, ReloadSeconds - ShootStateSeconds);
            // Each shot drains one whole battery bar, so with batteryBars set to RocketsPerCharge
            // a full charge holds that many rockets.
            gun.batteryDrainFullBar = true;
            gun.batteryDrainFullBars = 1;
            gun.misfirePercentageChange = 0f;
            gun.gunRecoilForce = 30f;
            gun.cameraShakeMultiplier = 4f;
            if (gun.gunMuzzle != null)
            {
                // Moves the muzzle to the nozzle end, 0.42 along the model's forward axis; OnShot
                // takes the rocket's direction from this transform.
                gun.gunMuzzle.localPosition = MuzzlePosition;
            }

            var battery = go.GetComponent<ItemBattery>();
            if (battery != null)
            {
                // Prefab battery bars are only the editor default; set the chamber size explicitly.
                battery.batteryBars = RocketsPerCharge;
            }
        }

        internal static MeshLibrary.Model RocketModel { get; private set; }
        internal static Material MaterialTemplate { get; private set; }
    }
}
