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
/// Helpers for building weapons as clones of the game's shotgun: cloning,
/// item setup, hiding the shotgun's mesh and fitting colliders and grab point.
/// </summary>
internal static class WeaponBuilder
{
    /// <summary>The shotgun prefab the weapons are cloned from.</summary>
    private const string ShotgunPath = "Items/Item Gun Shotgun";

    /// <summary>
    /// Created on first use and kept for the whole session; inactive so clones under it never wake
    /// up as live items.
    /// </summary>
    private static GameObject holder;

    internal const string HandgunPath = "Items/Item Gun Handgun";

    /// <summary>Clones the shotgun prefab under the inactive holder.</summary>
    internal static GameObject CloneShotgun(string prefabName) => CloneItem(ShotgunPath, prefabName);

    /// <summary>
    /// Instantiates the prefab at <paramref name="path"/> under an inactive,
    /// persistent holder object.
    /// </summary>
    internal static GameObject CloneItem(string path, string prefabName)
    {
        GameObject prefab = Resources.Load<GameObject>(path);
        if (prefab == null)
        {
            Plugin.Log.LogError($"'{path}' not found.");
            return null;
        }

        if (holder == null)
        {
            holder = new GameObject("TaldaRo.PrefabHolder");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            // Hidden and unsaved so the holder stays out of the scene and scene saves.
            holder.hideFlags = HideFlags.HideAndDontSave;
        }

        // Instantiated under the inactive holder, so the clone starts inactive and its components
        // do not run Awake until it is taken out.
        GameObject go = UnityEngine.Object.Instantiate(prefab, holder.transform);
        go.name = prefabName;
        return go;
    }

    /// <summary>
    /// Gives the clone's ItemAttributes its own Item with the weapon's name and
    /// description. Prices the weapon from another item's Value, scaled; null
    /// keeps the clone's price.
    /// </summary>
    internal static void SetupItem(GameObject go, string prefabName, string displayName, string description,
        float priceMultiplier, string priceFrom = null)
    {
        ItemAttributes attributes = go.GetComponent<ItemAttributes>();
        Item src = attributes.item;
        // A copy, so renaming and repricing never touch the shotgun's own Item asset.
        Item item = UnityEngine.Object.Instantiate(src);
        item.name = prefabName;
        item.itemName = displayName;
        // No locale entries exist for these; clearing the string keys keeps them
        // from rendering as the shotgun's.
        item.itemNameLocalized = null;
        item.description = description;

        // Falls back to the shotgun's value when the donor is missing or has none.
        Value price = src.value;
        if (priceFrom != null)
        {
            ItemAttributes donor = Resources.Load<GameObject>(priceFrom)?.GetComponent<ItemAttributes>();
            if (donor != null && donor.item != null && donor.item.value != null)
                price = donor.item.value;
            else
                Plugin.Log.LogWarning($"'{priceFrom}' price not found; {displayName} is priced from the shotgun instead.");
        }
        if (price != null)
        {
            // Copied so the multiplier scales only this weapon: a handgun range of 1000–2000 at
            // ×1.5 becomes 1500–3000.
            Value value = UnityEngine.Object.Instantiate(price);
            value.name = prefabName + " Value";
            value.valueMin *= priceMultiplier;
            value.valueMax *= priceMultiplier;
            item.value = value;
        }
        attributes.item = item;
        // Drop the shotgun's icon.
        attributes.icon = null;
    }

    /// <summary>
    /// Turns off every renderer under the shotgun's Mesh child and returns the
    /// first shared material found, so the weapon meshes can be clothed in it.
    /// </summary>
    internal static Material HideShotgunMesh(Transform root)
    {
        Material shotgunMaterial = null;
        Transform meshTree = root.Find("Mesh");
        if (meshTree != null)
            foreach (Renderer r in meshTree.GetComponentsInChildren<Renderer>(true))
            {
                if (shotgunMaterial == null && r.sharedMaterial != null)
                    shotgunMaterial = r.sharedMaterial;
                // Disabled rather than destroyed, which keeps any references to these renderers
                // valid.
                r.enabled = false;
            }
        return shotgunMaterial;
    }

    /// <summary>
    /// Fits the clone's box colliders to a shape, one box per entry; boxes
    /// beyond the shape are switched off.
    /// </summary>
    internal static void FitColliders(Transform root, params (Vector3 pos, Vector3 size)[] fit)
    {
        Transform collidersRoot = root.Find("Colliders");
        if (collidersRoot == null)
            return;
        BoxCollider[] boxes = collidersRoot.GetComponentsInChildren<BoxCollider>(true);
        for (int i = 0; i < boxes.Length; i++)
        {
            if (i >= fit.Length)
            {
                // Extra boxes are deactivated, not removed, so they stop colliding while the
                // hierarchy stays intact.
                boxes[i].gameObject.SetActive(false);
                continue;
            }
            Transform t = boxes[i].transform;
            t.localRotation = Quaternion.identity;
            // The box is sized through its transform's scale, relative to its parent's.
            t.position = root.TransformPoint(fit[i].pos);
            Vector3 ps = t.parent.lossyScale;
            // Dividing by the parent's world scale makes the box's world size equal the shape's
            // size whatever the parents are scaled by.
            t.localScale = new Vector3(fit[i].size.x / ps.x, fit[i].size.y / ps.y, fit[i].size.z / ps.z);
            boxes[i].center = Vector3.zero;
            // A unit box with zero centre, so the transform alone sets position and size.
            boxes[i].size = Vector3.one;
        }
    }

    /// <summary>Moves the clone's force grab point to a local position.</summary>
    internal static void SetForceGrabPoint(Transform root, Vector3 localPosition)
    {
        Transform grabPoint = root.Find("Force Grab Point");
        if (grabPoint != null)
            grabPoint.localPosition = localPosition;
    }
}
