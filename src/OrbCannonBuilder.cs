using System;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// The Orb Cannon: a shotgun body with a horizontal tube grafted over the top like a rifle's, and
/// two plasma lines in it. Fed on the levels' soul orbs: aim it at an orb and pull the trigger,
/// and the orb goes in (its money with it). Small orb: a close shockwave. Medium: a salvo of
/// orbs. Large: a slow orb with a rocket's blast. The Friendship Cannon is the same body, loaded
/// with a tumbling teammate instead.
/// </summary>
static class OrbCannonBuilder
{
    /// <summary>
    /// The Orb Cannon's prefab name, also what the three-part cannon setup registers it under.
    /// </summary>
    internal const string PrefabName = "Item Gun Orb Cannon";
    internal const string DisplayName = "Orb Cannon";

    const string ModelFile = "orb_cannon.mesh";
    const string SmallOrbPath = "Valuables/Enemy Valuable - Small";
    /// <summary>
    /// Index order is small, medium, large. OrbModels and OrbRadii use the same index, and OrbShot
    /// picks model 2 for the large orb and 0 otherwise.
    /// </summary>
    static readonly string[] OrbPaths =
    {
        "Valuables/Enemy Valuable - Small",
        "Valuables/Enemy Valuable - Medium",
        "Valuables/Enemy Valuable - Big"
    };

    /// <summary>The orb models, copied out of the levels' orb prefabs, hidden, one parent each
    /// (small, medium, large), so a fired ball looks like the orb that was loaded.</summary>
    internal static readonly GameObject[] OrbModels = new GameObject[3];
    /// <summary>
    /// Half the largest extent of each copied model before it is normalised. It stays 0 for a size
    /// whose copy failed.
    /// </summary>
    internal static readonly float[] OrbRadii = new float[3];
    /// <summary>
    /// Created once, inactive and kept across scene loads. Everything under it is inactive in the
    /// hierarchy.
    /// </summary>
    static GameObject holder;

    /// <summary>The tube mesh's radius in model units; the tube is scaled so its bore is the small
    /// soul orb's radius plus 2 cm.</summary>
    const float NominalRadius = 0.120f;
    /// <summary>
    /// Example: a 13 cm orb gives boreR 0.15 and s 1.25, so the sleeve is 0.25 × 0.132 = 0.033 m.
    /// With an orb under 10 cm, s is below 1 and the optic and grips move in toward the axis.
    /// </summary>
    const float SleeveRadius = 0.132f;
    /// <summary>
    /// The tube runs from RearZ to MuzzleZ, 0.70 − (−0.56) = 1.26 m before lenScale. That is the
    /// 1.26 used for the collider and in the log.
    /// </summary>
    const float MuzzleZ = 0.70f;
    const float RearZ = -0.56f;
    /// <summary>
    /// Scaled by s and taken off boreR to give the inner bore handed to the cannon.
    /// </summary>
    const float WallThickness = 0.012f;

    internal const string FriendPrefabName = "Item Gun Friendship Cannon";
    internal const string FriendDisplayName = "Friendship Cannon";

    internal static GameObject Build()
    {
        return BuildCannon(false);
    }

    internal static GameObject BuildFriendship()
    {
        return BuildCannon(true);
    }

    static GameObject BuildCannon(bool friend)
    {
        var mesh = MeshLibrary.Get(ModelFile, "OC_Tube");
        var optic = MeshLibrary.Get(ModelFile, "OC_Top");
        var grips = MeshLibrary.Get(ModelFile, "OC_Bottom");
        // All three parts are required. A null return means no item is registered for this
        // variant.
        if (mesh == null || optic == null || grips == null)
        {
            Plugin.Log.LogError("Orb Cannon model missing from the DLL.");
            return null;
        }

        var orbR = SmallOrbRadius();
        var boreR = orbR + 0.02f;                 // the soul orb's diameter plus 2 cm of margin
        // Example: a 10 cm orb gives a 12 cm bore, and 0.12 / 0.120 is s = 1.00, the model as
        // authored.
        var s = boreR / NominalRadius;
        // Scales every length along the bore: visuals, muzzle, rear point and collider depths. It
        // does not scale the radius.
        var lenScale = Settings.OrbLengthScale.Value;
        var sleeve = (s - 1f) * SleeveRadius;     // how far the optic and the heat sinks are pushed off the tube
        Plugin.Log.LogInfo(
            $"Orb Cannon: the small soul orb's radius is {orbR * 100f:0.0} cm, so the tube's is {boreR * 100f:0.0} cm (x{s:0.00}).");

        var item = WeaponBuilder.CloneShotgun(friend ? FriendPrefabName : PrefabName);
        if (item == null)
            return null;
        var root = item.transform;
        var speed = PlasmaBolt.Speed;

        if (friend)
            WeaponBuilder.SetupItem(item, FriendPrefabName, FriendDisplayName,
                "Load a tumbling teammate: pull the trigger while aiming at them within "
              + $"{Settings.FriendLoadRange.Value:0.#} m. They ride inside, looking down the barrel, "
              + $"and go where it points. {Settings.OrbCooldown.Value:0.#} s cooldown after each shot.",
                Settings.FriendPriceMultiplier.Value);
        else
            WeaponBuilder.SetupItem(item, PrefabName, DisplayName,
                "Feed it soul orbs: pull the trigger while aiming at one within "
              + $"{Settings.OrbLoadRange.Value:0.#} m to load it (the orb and its money are gone). "
              + $"Small orb: a {Settings.OrbConeRange.Value:0} m shockwave, {Settings.OrbConeDamage.Value} damage. "
              + $"Medium: {Settings.OrbBurstShots.Value} orbs of {Settings.OrbBurstDamage.Value}. "
              + $"Large: a slow orb, {Settings.OrbBigDamage.Value} plus a rocket's blast. "
              + $"Everything hurts teammates too. {Settings.OrbCooldown.Value:0.#} s cooldown after each shot.",
                Settings.OrbPriceMultiplier.Value);

        var gun = item.GetComponent<ItemGun>();

        // Three sounds, each on its own copy of the shotgun's sound component; the stock shot sounds are muted.
        Sound fire = null, boom = null, load = null;
        // Without a stock shot sound, all three sounds stay null.
        if (gun.soundShoot != null)
        {
            fire = MakeSound(gun.soundShoot, SoundLibrary.Get("orb_fire.pcm"), 0.9f);
            // Only the fire sound falls back to the stock shot. Shockwave and load stay null when
            // their clips are missing.
            if (fire == null)
            {
                fire = new Sound();
                Sound.CopySound(gun.soundShoot, fire); //the stock shot beats nothing
            }

            boom = MakeSound(gun.soundShoot, SoundLibrary.Get("orb_shockwave.pcm"), 1.0f);
            load = MakeSound(gun.soundShoot, SoundLibrary.Get("orb_load.pcm"), 1.0f);
            // The copies above are separate Sound objects with their own Volume, so muting the
            // stock one afterwards leaves them audible.
            gun.soundShoot.Volume = 0f;
        }

        if (gun.soundShootGlobal != null)
            gun.soundShootGlobal.Volume = 0f;

        // Safe to call on every build, because sizes already copied are skipped.
        BuildOrbModels();

        //Stock shotgun pellets and kick replaced by the cannon behaviour
        gun.numberOfBullets = 0;
        gun.gunRandomSpread = 0f;
        gun.shootTime = 0.20f;
        gun.shootCooldown = 0.30f;
        gun.batteryDrain = 0f;
        gun.batteryDrainFullBar = false;
        gun.batteryDrainFullBars = 0;
        gun.misfirePercentageChange = 0f;
        gun.gunRecoilForce = 20f;
        gun.cameraShakeMultiplier = 2.5f;

        //The beams leave along the bore
        if (gun.gunMuzzle != null)
            gun.gunMuzzle.localPosition = new Vector3(0f, 0f, MuzzleZ * lenScale);

        var shotgunMat = WeaponBuilder.HideShotgunMesh(root);

        var visuals = new GameObject("Orb Cannon Visuals");
        visuals.transform.SetParent(root, false);
        visuals.layer = item.layer;
        //stretched along the bore for a longer or shorter tube
        visuals.transform.localScale = new Vector3(1f, 1f, lenScale);

        var tube = MeshLibrary.Attach(mesh, visuals.transform, "Tube", shotgunMat);
        // Only x and y are scaled, so the bore widens with the orb. Length comes from the parent's
        // lenScale.
        tube.transform.localScale = new Vector3(s, s, 1f);
        MeshLibrary.Attach(optic, visuals.transform, "Optic", shotgunMat,
            new Vector3(0f, sleeve, 0f));
        MeshLibrary.Attach(grips, visuals.transform, "Grips", shotgunMat, new Vector3(0f, -sleeve, 0f));

        // −1 when the model has no such material. The cannon is given the index either way.
        var traceSlot = mesh.Parts.FindIndex(p => p.MaterialName == "OC Trace");
        if (traceSlot < 0)
            Plugin.Log.LogWarning("Orb Cannon: the model has no 'OC Trace' material; the lines won't light up.");

        //Four boxes: the tube, the rear grip, the front grip and the optic on top.
        var sleeveR = SleeveRadius + sleeve;
        // Tube box with a 12 cm bore: 2 × (0.12 + 0.03) = 0.30 m across, 1.26 × lenScale long,
        // centred at z = (0.70 − 0.56) / 2 = 0.07 × lenScale.
        WeaponBuilder.FitColliders(root,
            (new Vector3(0f, 0f, (MuzzleZ + RearZ) / 2f * lenScale), new Vector3(2 * (boreR + 0.03f), 2 * (boreR + 0.03f), 1.26f * lenScale)),
            (new Vector3(0f, -(sleeveR + 0.06f), -0.045f * lenScale), new Vector3(0.04f, NominalRadius, 0.05f)),
            (new Vector3(0f, -(NominalRadius + sleeve + 0.05f), 0.34f * lenScale), new Vector3(0.036f, 0.09f, 0.04f)),
            (new Vector3(0f, sleeveR + 0.045f, 0.035f * lenScale), new Vector3(0.05f, 0.06f, 0.15f * lenScale)));

        //Where physics carries it: above the tube, over the optic block.
        var holdAbove = sleeveR + 0.06f + Settings.OrbHoldAbove.Value;
        // With s = 1 the sleeve is 0, so the point sits 0.132 + 0.06 = 0.192 m above the axis plus
        // the setting.
        WeaponBuilder.SetForceGrabPoint(root, new Vector3(0f, holdAbove, 0f));
        Plugin.Log.LogInfo(
            $"Orb Cannon: {1.26f * lenScale:0.00} m long, held {holdAbove:0.00} m above the tube's axis.");

        var orbCannon = item.AddComponent<OrbCannon>();
        orbCannon.friendship = friend;
        if (friend)
            item.AddComponent<FriendshipCannon>();   //carries the loaded teammate
        orbCannon.tubeRenderer = tube.GetComponent<MeshRenderer>();
        orbCannon.traceSlot = traceSlot;
        // Same position gunMuzzle was moved to above, so shots start where the stock muzzle now
        // is.
        orbCannon.muzzleLocal = new Vector3(0f, 0f, MuzzleZ * lenScale);
        orbCannon.rearLocal = new Vector3(0f, 0f, RearZ * lenScale);
        // Example: boreR 0.12 at s = 1 gives an inner radius of 0.12 − 0.012 = 0.108 m.
        orbCannon.boreRadius = boreR - WallThickness * s;
        orbCannon.shotSound = fire;
        orbCannon.boomSound = boom;
        orbCannon.loadSound = load;

        Plugin.Log.LogInfo(
            $"Orb Cannon: built, price x{Settings.OrbPriceMultiplier.Value} the shotgun, plasma bolt speed {speed} m/s.");
        return item;
    }

    static Sound MakeSound(Sound template, AudioClip clip, float volume)
    {
        // A null return tells the caller to fall back to or go without this sound.
        if (clip == null)
        {
            Plugin.Log.LogWarning("Orb Cannon: a sound file is missing from the DLL; using the shotgun's.");
            return null;
        }

        var sound = new Sound();
        if (template != null)
            Sound.CopySound(template, sound); //distances, rolloff, occlusion
        sound.Sounds = new[] { clip };
        sound.Volume = volume;
        // Random volume and pitch are zeroed so every play of the clip sounds the same.
        sound.VolumeRandom = 0f;
        sound.Pitch = 1f;
        sound.PitchRandom = 0f;
        return sound;
    }

    /// <summary>Copies each orb size's model out of its enemy-valuable prefab and keeps it hidden,
    /// parented to a holder that survives scene loads, so a fired ball can show which orb it was.
    /// The copies carry no valuables/physics/scripts; if a prefab can't be found or loaded,
    /// its ball is a plain glow instead. Idempotent, once a pack.</summary>
    static void BuildOrbModels()
    {
        if (holder == null)
        {
            holder = new GameObject("TaldaRo.OrbModels");
            holder.SetActive(false);
            // Hidden from the hierarchy and never saved. It is kept across loads so the models
            // outlive the level they were copied in.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
        }

        for (int i = 0; i < OrbPaths.Length; i++)
        {
            // Failed sizes stay null and are retried on the next build.
            if (OrbModels[i] != null)
                continue;
            try
            {
                var prefab = Resources.Load<GameObject>(OrbPaths[i])
                          ?? Resources.Load<GameObject>(OrbPaths[i].ToLowerInvariant());
                if (prefab == null)
                {
                    Plugin.Log.LogWarning($"Orb Cannon: '{OrbPaths[i]}' not found; its fired orbs use a plain glow.");
                    continue;
                }

                //A throwaway copy of the whole prefab for its meshes
                var source = UnityEngine.Object.Instantiate(prefab, holder.transform);
                source.transform.localPosition = Vector3.zero;
                source.transform.localRotation = Quaternion.identity;
                source.transform.localScale = Vector3.one;
                // Taken after the reset above, so each piece's matrix is relative to the prefab's
                // root.
                var sourceRoot = source.transform.worldToLocalMatrix; //sourceRoot maps world space into the copy's frame

                var parent = new GameObject($"HWP Orb Model {i}");
                parent.transform.SetParent(holder.transform, false);
                var body = new GameObject("Pieces");
                body.transform.SetParent(parent.transform, false);

                var any = false;
                Bounds bounds = default;
                var pieces = new System.Text.StringBuilder();
                foreach (var mr in source.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var mf = mr.GetComponent<MeshFilter>();
                    // activeInHierarchy is false for everything under the inactive holder.
                    // ActiveUnder checks each piece's own active flags up to the copy's root
                    // instead.
                    if (mf == null || mf.sharedMesh == null || !mr.enabled || !ActiveUnder(mr.transform, source.transform))
                        continue;
                    var xform = sourceRoot * mr.transform.localToWorldMatrix; //the piece's transform relative to the copy's root

                    var piece = new GameObject(mr.name);
                    piece.transform.SetParent(body.transform, false);
                    piece.transform.localPosition = xform.GetColumn(3);
                    piece.transform.localRotation = xform.rotation;
                    piece.transform.localScale = xform.lossyScale;
                    piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    var r = piece.AddComponent<MeshRenderer>();
                    // The materials are shared, not duplicated.
                    r.sharedMaterials = mr.sharedMaterials;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                    //bounds of this piece's corners, under the copy's transform
                    var bb = mf.sharedMesh.bounds;
                    for (int c = 0; c < 8; c++)
                    {
                        var corner = xform.MultiplyPoint3x4(bb.center + Vector3.Scale(bb.extents,
                            new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f)));
                        // The first corner seeds the bounds, so the default bounds at the origin
                        // are never included.
                        if (!any) { bounds = new Bounds(corner, Vector3.zero); any = true; }
                        else bounds.Encapsulate(corner);
                    }
                    pieces.Append(pieces.Length > 0 ? ", " : "").Append(mr.name);
                }

                // Only the matrices and mesh references taken above are kept from the copy.
                UnityEngine.Object.Destroy(source);
                if (!any)
                {
                    UnityEngine.Object.Destroy(parent);
                    Plugin.Log.LogWarning($"Orb Cannon: '{OrbPaths[i]}' has no meshes to copy.");
                    continue;
                }

                //Center on the combined bounds, scale to a 1 m diameter
                var biggest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                // The 0.0001 floor keeps a flat or empty bound from dividing by zero.
                body.transform.localScale = Vector3.one / Mathf.Max(0.0001f, biggest);
                body.transform.localPosition = -bounds.center / Mathf.Max(0.0001f, biggest);

                OrbModels[i] = parent;
                // 0.4 m across gives a recorded radius of 0.2 m.
                OrbRadii[i] = biggest / 2f;
                Plugin.Log.LogInfo(
                    $"Orb Cannon: orb model {i} from '{OrbPaths[i]}': {biggest * 100f:0} cm across, pieces: {pieces}.");
            }
            catch (Exception e)
            {
                // Any failure leaves only this size on the plain glow. The other sizes still copy.
                Plugin.Log.LogWarning($"Orb Cannon: copying the orb model '{OrbPaths[i]}' failed: {e.Message}");
            }
        }
    }

    /// <summary>True if 'node' and every ancestor up to (not including) 'root' are active.</summary>
    static bool ActiveUnder(Transform node, Transform root)
    {
        // The root's own flag is not checked. A null node counts as active.
        for (var t = node; t != null && t != root; t = t.parent)
            if (!t.gameObject.activeSelf)
                return false;
        return true;
    }

    /// <summary>The small soul orb's radius, from its prefab's colliders, else its meshes (fallback 10 cm).</summary>
    static float SmallOrbRadius()
    {
        var prefab = Resources.Load<GameObject>(SmallOrbPath)
                  ?? Resources.Load<GameObject>(SmallOrbPath.ToLowerInvariant());
        if (prefab == null)
        {
            Plugin.Log.LogWarning($"Orb Cannon: '{SmallOrbPath}' not found; assuming a 10 cm orb radius.");
            return 0.10f;
        }

        var bounds = EvolutionCrystal.ColliderBounds(prefab.transform, out var count);
        // With no colliders, r is 0 and the mesh fallback below takes over.
        var r = count > 0 ? Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z) / 2f : 0f;
        if (r < 0.02f)
        {
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null)
                    r = Mathf.Max(r, Vector3.Scale(f.sharedMesh.bounds.extents, f.transform.lossyScale).magnitude
                                     / Mathf.Sqrt(3f));
        }

        // Anything outside 2 cm to 50 cm is treated as a bad measurement, and the 10 cm default is
        // used.
        if (r < 0.02f || r > 0.5f)
        {
            Plugin.Log.LogWarning($"Orb Cannon: the small orb measured {r:0.000} m; assuming 10 cm.");
            return 0.10f;
        }

        return r;
    }
}
