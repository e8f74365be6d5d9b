using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

[HarmonyPatch]
internal static class Patches
{
    /// <summary>Everyone: hide the barrel muzzle flash for the wand and the orb
    /// cannon, and replace it with the plasma muzzle glow for the plasma rifle.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemGun), "MuzzleFlash")]
    static bool MuzzleFlashPrefix(ItemGun __instance)
    {
        // Returning false skips the original MuzzleFlash entirely.
        if (__instance.GetComponent<ChargedWand>() != null) return false;
        if (__instance.GetComponent<OrbCannon>() != null) return false;
        if (__instance.GetComponent<PlasmaRifle>() == null) return true;
        // A failed glow is only logged, and the barrel flash is still suppressed.
        try { PlasmaMuzzleGlow.Spawn(__instance.gunMuzzle != null ? __instance.gunMuzzle : __instance.transform); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Plasma muzzle glow failed: {e}"); }
        return false;
    }

    /// <summary>Host: the orb cannon and the charging wand decide whether the
    /// trigger fires the gun normally or is taken over by them.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemGun), "Shoot")]
    static bool ShootPrefix(ItemGun __instance, ref bool __result)
    {
        var cannon = __instance.GetComponent<OrbCannon>();
        if (cannon != null)
        {
            // true lets the original Shoot run. Otherwise the cannon handled the trigger, and the
            // shot is reported as taken without running it.
            if (cannon.HostTrigger()) return true;
            __result = true;
            return false;
        }
        var wand = __instance.GetComponent<ChargedWand>();
        // While the wand is releasing, or when it declines the pull, the gun fires normally.
        if (wand == null || wand.Releasing) return true;
        if (!wand.HostTriggerPulled()) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// A private field, found by reflection, may be null; the access below guards with ?.
    /// </summary>
    static readonly FieldInfo SpotBatteryField = AccessTools.Field(typeof(InventorySpot), "batteryVisualLogic");

    /// <summary>The spot hides its battery indicator while the orb cannon
    /// sits in it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventorySpot), "StateOccupied")]
    static void InventorySpotBatteryPostfix(InventorySpot __instance)
    {
        try
        {
            var item = __instance.CurrentItem;
            if (item == null || item.GetComponent<OrbCannon>() == null) return;
            // Errors are swallowed so the spot's own occupied-state logic is never disturbed.
            if (SpotBatteryField?.GetValue(__instance) is BatteryVisualLogic battery && battery.gameObject.activeSelf)
                battery.gameObject.SetActive(false);
        }
        catch { }
    }

    /// <summary>All clients: on a shot sent by the master, let the rocket
    /// launcher, plasma rifle or wand react to it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
    static void ShootRPCPostfix(ItemGun __instance, PhotonMessageInfo _info)
    {
        var rocket = __instance.GetComponent<RocketLauncher>();
        var rifle = __instance.GetComponent<PlasmaRifle>();
        var wand = __instance.GetComponent<ChargedWand>();
        if (rocket == null && rifle == null && wand == null) return;
        // Only ShootRPC calls that come from the master count. The rocket launcher takes
        // precedence, then the rifle, then the wand.
        if (!SemiFunc.MasterOnlyRPC(_info)) return;
        if (rocket != null) rocket.OnShot();
        else if (rifle != null) rifle.OnShot();
        else wand.OnShot();
    }
}
