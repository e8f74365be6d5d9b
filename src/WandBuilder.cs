using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Objects;
using REPOLib.Objects.Sdk;
using System;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// Builds the wands and the staffs. Each is a shotgun clone dressed in a wand
/// mesh and kept on the normal gun pipeline. Each cast drains one battery bar,
/// so the bars are the wand's charges.
/// </summary>
internal static class WandBuilder
{
    internal const string EmberName = "Ember Wand";
    internal const string FrostName = "Frost Wand";
    internal const string HealName = "Healing Wand";
    internal const string LightningName = "Lightning Wand";
    internal const string EmberStaffName = "Ember Staff";
    internal const string FrostStaffName = "Frost Staff";
    internal const string LightningStaffName = "Lightning Staff";

    /// <summary>The local layout of a wand or staff.</summary>
    internal sealed class Shape
    {
        /// <summary>Where the mesh puts the tip, used as the discharge origin.</summary>
        public Vector3 Tip;
        /// <summary>The shapes of the wand's two colliders as (local position, size).</summary>
        public (Vector3 pos, Vector3 size)[] Colliders;
        /// <summary>Local position of the force grab point.</summary>
        public Vector3 GrabPoint;
    }
    /// <summary>
    /// The wand's tip sits about a quarter metre ahead of the grab point; the second box covers the
    /// shaft up to the tip and the first the handle behind the grab point.
    /// </summary>
    internal static readonly Shape WandShape = new Shape
    {
        Tip = new Vector3(0f, 0f, 0.245f),
        Colliders = new[]
        {
            (new Vector3(0f, 0f, -0.078f), new Vector3(0.036f, 0.036f, 0.160f)),
            (new Vector3(0f, 0f, 0.128f), new Vector3(0.026f, 0.026f, 0.255f))
        },
        GrabPoint = new Vector3(0f, 0f, -0.07f)
    };

    /// <summary>
    /// A staff is held at its origin; the long first box is the shaft and the wider second box
    /// wraps the head around the tip.
    /// </summary>
    internal static readonly Shape StaffShape = new Shape
    {
        Tip = new Vector3(0f, 0f, 0.75f),
        Colliders = new[]
        {
            (new Vector3(0f, 0f, 0.09f), new Vector3(0.055f, 0.055f, 1.00f)),
            (new Vector3(0f, 0f, 0.74f), new Vector3(0.18f, 0.18f, 0.32f))
        },
        GrabPoint = Vector3.zero
    };
    /// <summary>
    /// Always the wand's tip, even for staffs, whose tip lies at 0.75 instead.
    /// </summary>
    internal static Vector3 TipPosition => WandShape.Tip;

    /// <summary>Length of the gun's shoot state.</summary>
    private const float ShootStateSeconds = 0.10f;

    /// <summary>
    /// Set by Whoosh, so the staff can reuse the clip the Ember Wand already made instead of
    /// synthesizing another.
    /// </summary>
    internal static AudioClip WhooshClip { get; private set; }

    /// <summary>
    /// Filled by BuildFrost or BuildFrostStaff, whichever runs first; BuildFrost returns null when
    /// it stays null.
    /// </summary>
    internal static MeshLibrary.Model IcicleModel { get; private set; }

    /// <summary>
    /// Taken from the first weapon built and never replaced afterwards.
    /// </summary>
    internal static Material MaterialTemplate { get; private set; }

    internal static GameObject BuildEmber()
    {
        return Build<EmberWand>("Item Gun Ember Wand", EmberName, "ember_wand.mesh", "Ember_Wand", "Ember_Tip",
            $"Charge up and hurl a fireball: {Settings.EmberFireballsPerCharge.Value} per charge, " +
            $"{Fireball.DirectDamage} on a direct hit " +
            $"plus {Settings.EmberSplashDamage.Value} splash. Burns everyone it touches, you included.",
            Settings.EmberPriceMultiplier.Value, Settings.EmberFireballsPerCharge.Value,
            Settings.EmberReloadSeconds.Value, Whoosh());
    }

    internal static GameObject BuildFrost()
    {
        IcicleModel = MeshLibrary.Get("frost_wand.mesh", "Icicle");
        if (IcicleModel == null)
        {
            Plugin.Log.LogError("Icicle model missing from the DLL.");
            return null;
        }
        int icicles = Settings.FrostIcicleCount.Value;
        // The volley plays out before the next cast can start, so it counts toward the reload.
        // With 5 icicles at 0.2 s apart, a 0.3 s launch delay and a 1 s reload: 4 × 0.2 + 0.3 + 1
        // = 2.1 s.
        float castSeconds = FrostVolleySeconds + Settings.FrostReloadSeconds.Value;
        return Build<FrostWand>("Item Gun Frost Wand", FrostName, "frost_wand.mesh", "Frost_Wand", "Frost_Tip",
            $"Conjure {icicles} icicle{(icicles == 1 ? "" : "s")} one after another round the tip, each flying at your crosshair a moment after it forms: " +
            $"{Settings.FrostIcicleDamage.Value} damage each, and every hit freezes the enemy in place for " +
            $"{Settings.FrostStunSeconds.Value:0.#} s. " +
            $"{Settings.FrostCastsPerCharge.Value} casts per charge. They hurt anyone they hit.",
            Settings.FrostPriceMultiplier.Value, Settings.FrostCastsPerCharge.Value,
            castSeconds, MakeClip("HWP Silence", new float[64]));
    }

    /// <summary>
    /// How long a Frost Wand volley lasts: the gaps between its icicles plus the
    /// launch delay of the last one.
    /// </summary>
    internal static float FrostVolleySeconds =>
        (Mathf.Max(1, Settings.FrostIcicleCount.Value) - 1) * Settings.FrostIcicleInterval.Value
        + Settings.FrostLaunchDelay.Value;

    internal static GameObject BuildHealing()
    {
        return Build<HealingWand>("Item Gun Healing Wand", HealName, "healing_wand.mesh", "Heal_Wand", "Heal_Tip",
            $"Aim at a teammate for a healing beam ({Settings.HealBeamPerSecond.Value} health a second for " +
            $"{Settings.HealBeamSeconds.Value:0} s), or point it at the sky for a healing orb ({Settings.HealAreaPerSecond.Value} " +
            $"a second to everyone within {Settings.HealAreaRadius.Value:0.#} m). {Settings.HealCharges.Value} " +
            "casts per charge.",
            Settings.HealPriceMultiplier.Value, Settings.HealCharges.Value, Settings.HealReloadSeconds.Value,
            MakeClip("HWP Silence", new float[64]));
    }

    internal static GameObject BuildLightning()
    {
        int perBolt = Mathf.Max(1, Settings.LightningChargesPerBolt.Value);
        // A bolt cannot hit more enemies than its charges, since each target takes at least one;
        // with 3 charges per bolt and a setting of 5, the description says 3.
        int maxTargets = Mathf.Clamp(Settings.LightningMaxTargets.Value, 1, perBolt);
        return Build<LightningWand>("Item Gun Lightning Wand", LightningName, "lightning_wand.mesh", "Lightning_Wand", "Lightning_Tip",
            $"Call down a bolt of lightning that jumps between up to {maxTargets} enemies. Each one is electrocuted and stunned for " +
            $"{Settings.LightningStunSeconds.Value:0.#} s, then takes {Settings.LightningDamagePerCharge.Value} damage per charge, " +
            $"up to {Settings.LightningDamagePerCharge.Value * Mathf.Max(1, Settings.LightningMaxDamageCharges.Value)} " +
            $"({perBolt} charges per bolt, shared between them). {Settings.LightningCasts.Value} casts per charge.",
            Settings.LightningPriceMultiplier.Value, Settings.LightningCasts.Value,
            Settings.LightningReloadSeconds.Value, MakeClip("HWP Silence", new float[64]));
    }

    internal static GameObject BuildEmberStaff()
    {
        // Built here too so the staff still gets the clip when it is built without the Ember Wand.
        if (WhooshClip == null)
            WhooshClip = Whoosh();
        int fireballs = Mathf.Max(1, Settings.StaffFireballs.Value);
        GameObject go = Build<EmberStaff>("Item Gun Ember Staff", EmberStaffName, "ember_staff.mesh",
            "EmberStaff_Body", "EmberStaff_Tip",
            $"The Ember Wand, upgraded. Hurls {fireballs} fireballs one after another. Point it at the sky to ready an inferno, " +
            $"then aim at the floor and cast: a pillar of fire reaching the ceiling for {Settings.StaffInfernoSeconds.Value:0} s, " +
            $"{Settings.StaffInfernoEnemyDps.Value} damage a second to enemies and {Settings.StaffInfernoPlayerDps.Value} to players.",
            StaffPrice(Settings.EmberPriceMultiplier.Value), Settings.StaffBars.Value,
            Settings.StaffReloadSeconds.Value, MakeClip("HWP Silence", new float[64]), StaffShape);
        UpgradeOnly(go, EmberName);
        return go;
    }

    /// <summary>A staff's price multiplier: its wand's, scaled by the staff-versus-wand ratio.</summary>
    private static float StaffPrice(float wandVsGun) => wandVsGun * Settings.CrystalStaffPriceVsWand.Value;

    /// <summary>
    /// The Frost Staff is the Frost Wand upgraded: it keeps the icicles, fired
    /// several at a time, and adds the wall.
    /// </summary>
    internal static GameObject BuildFrostStaff()
    {
        if (IcicleModel == null)
            IcicleModel = MeshLibrary.Get("frost_wand.mesh", "Icicle");
        int icicles = Mathf.Max(1, Settings.FrostStaffIcicles.Value);
        int perVolley = Mathf.Clamp(Settings.FrostStaffIciclesAtOnce.Value, 1, icicles);
        // Ceiling division: 7 icicles at 3 a volley make 3 volleys.
        int volleys = (icicles + perVolley - 1) / perVolley;
        // Only gaps between volleys count, plus the last volley's launch delay: 3 volleys at 0.25
        // s with a 0.4 s delay take 0.9 s.
        float castSeconds = (volleys - 1) * Settings.FrostStaffInterval.Value + Settings.FrostStaffLaunchDelay.Value;
        GameObject go = Build<FrostStaff>("Item Gun Frost Staff", FrostStaffName, "frost_staff.mesh",
            "FrostStaff_Body", "FrostStaff_Tip",
            $"The Frost Wand, upgraded. Conjures {icicles} icicles, {perVolley} at a time, that stream at your crosshair: " +
            $"{Settings.FrostStaffIcicleDamage.Value} damage each, freezing what they hit. " +
            $"Point it at the sky to ready an ice wall, then aim at the floor and cast: a {Settings.FrostStaffWallLength.Value:0.#} m wall of ice, " +
            $"{Settings.FrostStaffWallHeight.Value:0.#} m tall, that nothing gets through for {Settings.FrostStaffWallSeconds.Value:0} s. " +
            $"Enemies it rises under take {Settings.FrostStaffWallImpactDamage.Value} damage and are frozen inside it.",
            StaffPrice(Settings.FrostPriceMultiplier.Value), Settings.FrostStaffBars.Value,
            castSeconds + Settings.FrostStaffReloadSeconds.Value,
            MakeClip("HWP Silence", new float[64]), StaffShape);
        UpgradeOnly(go, FrostName);
        return go;
    }

    internal static GameObject BuildLightningStaff()
    {
        int strikes = Mathf.Max(1, Settings.LStaffStrikes.Value);
        GameObject go = Build<LightningStaff>("Item Gun Lightning Staff", LightningStaffName, "lightning_staff.mesh",
            "LightningStaff_Body", "LightningStaff_Tip",
            $"The Lightning Wand, upgraded. Channel, then {strikes} lightning strikes seek out the enemies on your screen and chain between them, " +
            $"hurting on impact (up to {Settings.LStaffChargeDamage.Value * Mathf.Max(1, Settings.LStaffMaxDamageCharges.Value)} each) and stunning. " +
            $"Point it at the sky to ready a lightning orb: it drifts where you aim, bouncing off walls, striking nearby enemies every " +
            $"{Settings.LStaffOrbStrikeInterval.Value:0.#} s for {Settings.LStaffOrbSeconds.Value:0} s.",
            StaffPrice(Settings.LightningPriceMultiplier.Value), Settings.LStaffBars.Value,
            Settings.LStaffReloadSeconds.Value, MakeClip("HWP Silence", new float[64]), StaffShape);
        UpgradeOnly(go, LightningName);
        return go;
    }

    /// <summary>
    /// Keeps a staff out of the shop and registers it as the crystal evolution
    /// of its wand.
    /// </summary>
    private static void UpgradeOnly(GameObject staff, string wandDisplayName)
    {
        // Build returns null when a mesh or the shotgun is missing; the staff is then skipped
        // quietly.
        if (staff == null)
            return;
        Item item = staff.GetComponent<ItemAttributes>().item;
        item.maxAmountInShop = 0;
        // Keyed by the wand's prefab name, which Build sets to "Item Gun " plus the display name,
        // so the key must follow that pattern.
        EvolutionCrystal.Evolutions["Item Gun " + wandDisplayName] = item.name;
    }


    private static GameObject Build<T>(string prefabName, string displayName, string modelFile,
        string bodyName, string tipName, string description,
        float priceMultiplier, int charges, float reload, AudioClip sound,
        Shape shape = null)
        where T : ChargedWand
    {
        // Wands pass no shape; only staffs supply StaffShape.
        shape = shape ?? WandShape;
        MeshLibrary.Model body = MeshLibrary.Get(modelFile, bodyName);
        MeshLibrary.Model tip = MeshLibrary.Get(modelFile, tipName);
        if (body == null || tip == null)
        {
            Plugin.Log.LogError($"{displayName} model missing from the DLL.");
            return null;
        }
        GameObject go = WeaponBuilder.CloneShotgun(prefabName);
        if (go == null)
            return null;
        Transform root = go.transform;

        // Priced from the handgun's value, not the shotgun's, before scaling by the multiplier.
        WeaponBuilder.SetupItem(go, prefabName, displayName, description, priceMultiplier, priceFrom: WeaponBuilder.HandgunPath);
        SetupGun(go, charges, reload, sound, shape.Tip);

        // Hide the shotgun's mesh and dress the wand in its material.
        Material material = WeaponBuilder.HideShotgunMesh(root);
        // Shared by later weapons that need a material without a clone of their own.
        if (MaterialTemplate == null)
            MaterialTemplate = material;

        // The wand's body and tip crystal hang off a visuals child of the gun.
        GameObject visuals = new GameObject(displayName + " Visuals");
        // false keeps the visuals at the gun's local origin, so the mesh's own coordinates line up
        // with the shape's tip and colliders.
        visuals.transform.SetParent(root, false);
        // Same layer as the gun so the wand renders and collides like the rest of the item.
        visuals.layer = go.layer;
        MeshLibrary.Attach(body, visuals.transform, "Wand", material, Vector3.zero);
        GameObject tipGO = MeshLibrary.Attach(tip, visuals.transform, "Tip Crystal", material, Vector3.zero);

        WeaponBuilder.FitColliders(root, shape.Colliders);
        WeaponBuilder.SetForceGrabPoint(root, shape.GrabPoint);

        ChargedWand wand = go.AddComponent<T>();
        // The wand component gets the crystal object to act on it when casting.
        wand.tipCrystal = tipGO;
        return go;
    }

    /// <summary>
    /// Turns the shotgun's gun settings into a wand's: no bullets or spread, a
    /// single short shoot state, one battery bar drained per cast, light recoil,
    /// the muzzle at the wand's tip and the wand's own shoot sound.
    /// shootCooldown is whatever is left of <c>reload</c> after the shoot state.
    /// </summary>
    private static void SetupGun(GameObject go, int charges, float reload, AudioClip sound,
        Vector3 tip)
    {
        ItemGun gun = go.GetComponent<ItemGun>();
        gun.numberOfBullets = 0;
        gun.gunRandomSpread = 0f;
        gun.hasOneShot = true;
        gun.hasBuildUp = false;
        gun.shootTime = ShootStateSeconds;
        // Never under 0.05 s, so a reload shorter than the shoot state still leaves a gap; a 1 s
        // reload gives a 0.9 s cooldown.
        gun.shootCooldown = Mathf.Max(0.05f, reload - ShootStateSeconds);
        // One battery bar a cast.
        gun.batteryDrainFullBar = true;
        // With full-bar draining, a wand with N bars fires N casts before it needs charging.
        gun.batteryDrainFullBars = 1;
        gun.misfirePercentageChange = 0f;
        gun.gunRecoilForce = 2f;
        gun.cameraShakeMultiplier = 0.3f;

        // The discharge point follows the mesh tip instead of the shotgun's barrel.
        if (gun.gunMuzzle != null)
            gun.gunMuzzle.localPosition = tip;

        if (gun.soundShoot != null)
            gun.soundShoot.Sounds = new[] { sound };
        if (gun.soundShootGlobal != null)
        {
            gun.soundShootGlobal.Sounds = new[] { sound };
            // Quieter for other players than for the caster.
            gun.soundShootGlobal.Volume *= 0.4f;
        }

        ItemBattery battery = go.GetComponent<ItemBattery>();
        if (battery != null)
            battery.batteryBars = charges;
    }

    private static AudioClip MakeClip(string name, float[] data)
    {
        // Mono, 44.1 kHz, not streamed; the length is taken from the data, so 64 zeros give a
        // silence about 1.5 ms long.
        AudioClip clip = AudioClip.Create(name, data.Length, 1, 44100, false);
        clip.SetData(data, 0);
        // A shared clip belongs to no wand and must not be unloaded as unused.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    /// <summary>The Ember Wand's discharge: filtered noise, short attack, quick fade.</summary>
    private static AudioClip Whoosh()
    {
        const int samples = 30870;                       // ~0.7 s at 44.1 kHz
        float[] data = new float[samples];
        // Fixed seed: every build yields the same whoosh.
        System.Random rng = new System.Random(1234);
        float lp = 0f, lp2 = 0f;
        for (int i = 0; i < samples; i++)
        {
            float t = (float)i / samples;
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            float cutoff = Mathf.Lerp(0.25f, 0.05f, t);  // sweeps darker as it goes
            // One-pole low-pass whose cutoff falls over the clip.
            lp += cutoff * (noise - lp);
            // Much slower second filter that adds the low rumble.
            lp2 += 0.01f * (noise - lp2);
            // Two low-passed layers mixed, then a fast attack and a pow() fade.
            float env = Mathf.Min(1f, t / 0.06f) * Mathf.Pow(1f - t, 1.6f);
            // Clamped because the gains of 2.2 and 6.0 can push the mix past full scale.
            data[i] = Mathf.Clamp((lp * 2.2f + lp2 * 6.0f) * env, -1f, 1f);
        }
        WhooshClip = MakeClip("HWP Fireball Whoosh", data);
        return WhooshClip;
    }
}
