using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TaldaRo;

/// <summary>A crystal that evolves a charged wand of this mod into its staff form.</summary>
public class EvolutionCrystal : MonoBehaviour
{
    /// <summary>What a crystal evolves: the charged wand's item name -> the wand it becomes.</summary>
    internal static readonly Dictionary<string, string> Evolutions = new();

    internal const string DisplayName = "Evolution Crystal";
    internal const string PrefabName = "Item Evolution Crystal";
    internal static readonly Color White = new(0.93f, 0.97f, 1f, 1f);

    private const string GrenadePath = "Items/Item Grenade Explosive";

    private static readonly FieldInfo ToggleIdField = AccessTools.Field(typeof(ItemToggle), "playerTogglePhotonID");
    private static readonly FieldInfo EquippedField = AccessTools.Field(typeof(ItemEquippable), "isEquipped");
    internal static readonly FieldInfo InstanceNameField = AccessTools.Field(typeof(ItemAttributes), "instanceName");
    internal static readonly FieldInfo ValueField = AccessTools.Field(typeof(ItemAttributes), "value");

    /// <summary>The crystal's centre in the item's own space, where its glow sits and the beam starts.</summary>
    public Vector3 crystalCentre;

    /// <summary>Fires as the crystal is spent — what makes its use read as use rather than a click.</summary>
    public Sound beamSound;
    /// <summary>Plays the moment the crystal breaks — the end of its life as an object.</summary>
    public Sound breakSound;
    /// <summary>The rising chord handed to the evolution effect.</summary>
    public Sound riseSound;
    /// <summary>The accent handed to the evolution effect.</summary>
    public Sound flashSound;

    private ItemToggle toggle;
    private PhysGrabObject physGrabObject;
    private PhotonView photonView;
    private ItemAttributes attributes;
    private PhysGrabObjectImpactDetector impact;
    private bool lastToggle;
    private bool used;

    private Light glowLight;
    private SoftGlow halo;

    /// <summary>Builds an evolution crystal: a grenade-based shop item with the mod's own visuals on top.</summary>
    internal static GameObject Build()
    {
        var crystal = MeshLibrary.Get("ember_staff.mesh", "EmberStaff_Tip");
        if (crystal == null)
        {
            Plugin.Log.LogError("Evolution Crystal: the staff crystal model is missing from the DLL.");
            return null;
        }

        var go = WeaponBuilder.CloneItem(GrenadePath, PrefabName);
        if (go == null)
        {
            return null;
        }

        var tr = go.transform;

        // Its price is the mean of the three wands'.
        var price = (Settings.EmberPriceMultiplier.Value
                     + Settings.FrostPriceMultiplier.Value
                     + Settings.LightningPriceMultiplier.Value) / 3f;
        WeaponBuilder.SetupItem(go, PrefabName, DisplayName,
            "A white crystal humming with power. Use it near an Ember, Frost or Lightning Wand " +
            $"(within {Settings.CrystalRange.Value:0.#} m, the one nearest your crosshair) and the " +
            "wand evolves into its staff. The crystal breaks when used.",
            price * Settings.CrystalPriceVsWand.Value, "Items/Item Gun Handgun");

        go.GetComponent<ItemAttributes>().item.maxAmountInShop =
            Settings.CrystalMaxInShop.Value;

        var template = Resources.Load<GameObject>("Items/Item Gun Shotgun")
            ?.GetComponent<ItemGun>()?.soundShoot;

        // Out with the grenade's throwing machinery.
        foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null || !behaviour.GetType().Name.StartsWith("ItemGrenade"))
            {
                continue;
            }

            // The throw line is hidden before its component goes.
            if (behaviour is ItemGrenade grenade && grenade.throwLine != null)
            {
                grenade.throwLine.SetActive(false);
            }

            // DestroyImmediate is used because the prefab is being built now and no frame end will
            // come for it.
            DestroyImmediate(behaviour);
        }

        // The first mesh material is kept as a fallback template; the grenade's own look is hidden.
        Material grenadeMaterial = null;
        foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
        {
            if (grenadeMaterial == null && rend is MeshRenderer && rend.sharedMaterial != null)
            {
                grenadeMaterial = rend.sharedMaterial;
            }

            // Every renderer is switched off, including inactive ones, so that only the crystal
            // added below is seen.
            rend.enabled = false;
        }

        // The crystal is sized against the grenade's colliders, clamped both ways so a skewed
        // collider cannot swallow or dwarf it.
        var colliderBounds = ColliderBounds(tr, out var colliderCount);
        var meshSize = crystal.Mesh.bounds.size;
        var nativeMax = Mathf.Max(meshSize.x, meshSize.y, meshSize.z);
        var targetMax = Mathf.Max(colliderBounds.size.x, colliderBounds.size.y, colliderBounds.size.z) * 1.15f;
        // Example: a mesh 0.2 m across against colliders 0.3 m across gives 0.345 / 0.2 = 1.725;
        // colliders 0.5 m across would give 2.875, clamped to 1.8. A degenerate size on either
        // side leaves the scale at 1.
        var scale = nativeMax > 0.0001f && targetMax > 0.0001f ? Mathf.Clamp(targetMax / nativeMax, 0.6f, 1.8f) : 1f;

        var visual = new GameObject("Evolution Crystal Visuals");
        // The collider-space offset is only right because the visual sits directly under the root
        // with no rotation or scale of its own.
        visual.transform.SetParent(tr, false);
        visual.layer = go.layer;
        visual.transform.localPosition = colliderBounds.center;
        visual.transform.localScale = Vector3.one * scale;

        // The wands' material template when there is one, otherwise the grenade's own material.
        Material materialTemplate = WandBuilder.MaterialTemplate != null ? WandBuilder.MaterialTemplate : grenadeMaterial;
        // The mesh is shifted by minus its own bounds centre so that its middle lands on the
        // colliders' centre rather than on the model's pivot.
        var crystalGo = MeshLibrary.Attach(crystal, visual.transform, "Crystal", materialTemplate, -crystal.Mesh.bounds.center);

        var crystalMat = MeshLibrary.MaterialFor(materialTemplate, "EC Crystal", White, 0.9f, 0.1f);
        Plugin.Log.LogInfo($"Evolution Crystal: material from " +
                           $"'{(materialTemplate != null ? materialTemplate.name : "none")}' " +
                           $"({(materialTemplate != null && materialTemplate.shader != null ? materialTemplate.shader.name : "-")}).");

        var crystalRenderer = crystalGo.GetComponent<MeshRenderer>();
        var materials = new Material[crystalRenderer.sharedMaterials.Length];
        // Every material slot gets the crystal material, so no submesh keeps the template's look.
        for (var i = 0; i < materials.Length; i++) materials[i] = crystalMat;
        crystalRenderer.sharedMaterials = materials;

        Plugin.Log.LogInfo($"Evolution Crystal: {colliderCount} grenade collider(s), size {colliderBounds.size}; " +
                           $"crystal {meshSize} x {scale:0.00}.");

        var ec = go.AddComponent<EvolutionCrystal>();
        ec.crystalCentre = colliderBounds.center;

        ec.beamSound = MakeSound(template, SoundLibrary.Get("heal_chime_1.pcm"), 0.6f);
        ec.breakSound = MakeSound(template, SoundLibrary.Get("icicle_crash.pcm"), 0.6f);
        ec.riseSound = MakeSound(template, RiseClip(), 0.55f);
        ec.flashSound = MakeSound(template, SoundLibrary.Get("heal_chime_2.pcm"), 0.8f);

        return go;
    }

    /// <summary>The combined bounds of the prefab's colliders, in the root's own space.</summary>
    internal static Bounds ColliderBounds(Transform root, out int count)
    {
        count = 0;
        // With no usable collider this 0.1 m cube at the origin is returned, and the count stays
        // 0.
        var bounds = new Bounds(Vector3.zero, Vector3.one * 0.1f);
        foreach (var col in root.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger)
            {
                continue;
            }

            Vector3 center;
            Vector3 size;
            switch (col)
            {
                case BoxCollider box:
                    center = box.center;
                    size = box.size;
                    break;
                case SphereCollider sphere:
                    center = sphere.center;
                    size = Vector3.one * sphere.radius * 2f;
                    break;
                case CapsuleCollider capsule:
                    center = capsule.center;
                    size = Vector3.one * capsule.radius * 2f;
                    // The height covers both end caps, so it is only taken along the capsule's
                    // axis and never less than the diameter.
                    size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    break;
                // Mesh and other collider kinds are skipped, so they never widen the bounds or add
                // to the count.
                default:
                    continue;
            }

            var t = col.transform;
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so all eight box corners are
            // visited. Each corner goes through world space so that a child collider's own
            // position, rotation and scale end up in the root's space.
            for (var i = 0; i < 8; i++)
            {
                var corner = center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var world = t.TransformPoint(corner);
                var local = root.InverseTransformPoint(world);
                // The very first corner seeds the bounds. Otherwise the 0.1 m placeholder at the
                // origin would be encapsulated too.
                if (count == 0 && i == 0)
                {
                    bounds = new Bounds(local, Vector3.zero);
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }

            count++;
        }

        return bounds;
    }

    /// <returns>A copy of the template playing the clip at a fixed volume and pitch, or null with no clip.</returns>
    private static Sound MakeSound(Sound template, AudioClip clip, float volume)
    {
        if (clip == null)
        {
            return null;
        }

        var sound = new Sound();
        if (template != null)
        {
            Sound.CopySound(template, sound);
        }

        sound.Sounds = new[] { clip };
        sound.Volume = volume;
        sound.VolumeRandom = 0f;
        sound.Pitch = 1f;
        sound.PitchRandom = 0f;
        return sound;
    }

    /// <summary>
    ///     The one-and-a-half-second rise, synthesised: a major arpeggio of sines,
    ///     rising in pitch across the clip, with a growing hiss under it.
    ///     Fixed-seed noise for the air in it, so every build gets the same thing.
    /// </summary>
    private static AudioClip RiseClip()
    {
        const int rate = 44100;
        // 1.5 s at 44100 Hz is 66150 mono samples.
        const int length = (int)(1.5f * rate);
        var data = new float[length];
        var notes = new[] { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f }; // C E G c e
        var phases = new double[notes.Length];
        // A fixed seed gives the same clip on every machine and every build.
        var rng = new System.Random(77);
        float noise = 0;
        for (var i = 0; i < length; i++)
        {
            var t = (float)i / length;

            // Everything ascends over the clip rather than playing at one height.
            var rise = Mathf.Lerp(1f, 1.5f, t * t);
            float v = 0;
            for (var n = 0; n < notes.Length; n++)
            {
                // Phase is accumulated in double rather than computed as frequency times time, so
                // the changing pitch never makes the waveform jump.
                phases[n] += 2 * Math.PI * notes[n] * rise / rate;

                // Each note breathes on its own swell.
                var swell = 0.7f + 0.3f * Mathf.Sin(2 * Mathf.PI * (9f + n * 1.7f) * i / rate);
                // Higher notes are quieter, divided by 1, 1.5, 2, 2.5 and 3.
                v += (float)Math.Sin(phases[n]) * swell / (1f + n * 0.5f);
            }

            // High-passed noise that grows over the clip — a rising hiss under the chimes.
            var white = (float)(rng.NextDouble() * 2 - 1);
            // This is a one-pole low-pass of the noise. Subtracting it from the raw sample on the
            // next line leaves only the high part.
            noise += 0.6f * (white - noise);
            var air = (white - noise) * 0.25f;

            // Fades in over the first 15%, grows, and fades out over the last 8%.
            var envelope = Mathf.Min(1f, t / 0.15f) * Mathf.Lerp(0.5f, 1f, t) * Mathf.Min(1f, (1f - t) / 0.08f);
            // The hiss is scaled by t, so it is silent at the start and full at the end. The clamp
            // keeps stacked notes within the clip's -1..1 range.
            data[i] = Mathf.Clamp((v * 0.22f + air * t) * envelope, -1, 1);
        }

        var clip = AudioClip.Create("HWP Evolution Rise", length, 1, rate, false);
        clip.SetData(data, 0);
        // The clip lives only in memory and no asset references it, so this keeps an unused-asset
        // sweep from unloading it.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    private void Awake()
    {
        toggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        attributes = GetComponent<ItemAttributes>();
        impact = GetComponent<PhysGrabObjectImpactDetector>();

        // The glow — a crystal with power stored should be seen to have some.
        var lightGo = new GameObject("Crystal Light");
        lightGo.transform.SetParent(transform, false);
        lightGo.transform.localPosition = crystalCentre;
        glowLight = lightGo.AddComponent<Light>();
        glowLight.type = LightType.Point;
        glowLight.color = White;
        glowLight.range = 0.6f;
        glowLight.intensity = 0.6f;

        halo = SoftGlow.Create(transform, crystalCentre, "Crystal Halo");
        halo.SetSize(0.22f);
    }

    private void Start()
    {
        if (toggle != null)
        {
            // The toggle's starting state is taken as the baseline so that it is not read as a
            // press on the first frame.
            lastToggle = toggle.toggleState;
        }
    }

    private void Update()
    {
        var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.2f);
        if (halo != null)
        {
            halo.SetColor(new Color(1f, 1f, 1f, 0.35f + 0.2f * pulse));
        }

        if (glowLight != null)
        {
            glowLight.intensity = 0.45f + 0.3f * pulse;
        }

        if (used || toggle == null)
        {
            return;
        }

        var now = toggle.toggleState;
        // A press flips the toggle, so a change in either direction counts as one use.
        if (now == lastToggle)
        {
            return;
        }

        lastToggle = now;

        // Only the local player's own press.
        var owner = ToggleIdField != null ? (int)ToggleIdField.GetValue(toggle) : -1;
        if (owner != SemiFunc.PhotonViewIDPlayerAvatarLocal())
        {
            return;
        }

        try
        {
            LocalUse();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Evolution Crystal use failed: {e}");
        }
    }

    /// <summary>Picks a wand and asks the host to evolve it; the host may also refuse — then nothing happens.</summary>
    private void LocalUse()
    {
        var wand = FindTarget();
        if (wand == null)
        {
            Plugin.Log.LogInfo("Evolution Crystal: no wand in reach, nothing happens.");
            return;
        }

        // The host is asked by the wand's view id.
        if (SemiFunc.IsMultiplayer())
        {
            var wandView = wand.GetComponent<PhotonView>();
            if (wandView != null)
            {
                // The crystal is not marked used here. A wand the host refuses leaves it usable.
                photonView.RPC(nameof(HWPCrystalUseRPC), RpcTarget.MasterClient, wandView.ViewID);
            }
        }
        else
        {
            HostUse(wand, PlayerAvatar.instance);
        }
    }

    /// <summary>The evolvable wand within reach that lies nearest the crosshair.</summary>
    private ChargedWand FindTarget()
    {
        var avatar = PlayerAvatar.instance;

        Transform eye = null;
        try
        {
            if (avatar != null && avatar.localCamera != null)
            {
                eye = avatar.localCamera.GetOverrideTransform();
            }
        }
        catch
        {
            // Native side gone; the other camera is tried.
        }

        if (eye == null && Camera.main != null)
        {
            eye = Camera.main.transform;
        }

        if (eye == null)
        {
            return null;
        }

        var range = Settings.CrystalRange.Value;
        ChargedWand best = null;
        // Starting at 90 degrees admits only wands in front of the camera. Range is measured from
        // the camera, not from the body.
        var bestAngle = 90f;
        foreach (var w in UnityEngine.Object.FindObjectsByType<ChargedWand>(FindObjectsSortMode.None))
        {
            if (!CanEvolve(w))
            {
                continue;
            }

            var at = Centre(w.gameObject);
            var dist = Vector3.Distance(eye.position, at);
            if (dist > range)
            {
                continue;
            }

            var angle = Vector3.Angle(eye.forward, at - eye.position);
            if (angle < bestAngle)
            {
                bestAngle = angle;
                best = w;
            }
        }

        return best;
    }

    /// <summary>Whether a wand can be evolved right now: active, with a known evolution, not equipped, not dead and not already evolving.</summary>
    internal static bool CanEvolve(ChargedWand w)
    {
        if (w == null || !w.isActiveAndEnabled)
        {
            return false;
        }

        var attrs = w.GetComponent<ItemAttributes>();
        if (attrs == null || attrs.item == null || !Evolutions.ContainsKey(attrs.item.name))
        {
            return false;
        }

        var eq = w.GetComponent<ItemEquippable>();
        // An equipped wand is refused, as is any item whose name has no entry in Evolutions.
        if (eq != null && EquippedField != null && (bool)EquippedField.GetValue(eq))
        {
            return false;
        }

        var pgo = w.GetComponent<PhysGrabObject>();
        if (pgo != null && pgo.dead)
        {
            return false;
        }

        // Not already mid-evolution.
        return !EvolutionFx.Busy(w.gameObject);
    }

    /// <summary>An item's world centre: its rigidbody's centre of mass, or its position without one.</summary>
    internal static Vector3 Centre(GameObject item)
    {
        var rb = item.GetComponent<Rigidbody>();
        return rb != null ? rb.worldCenterOfMass : item.transform.position;
    }

    /// <summary>Host side: resolves the wand and the player, and does it.</summary>
    [PunRPC]
    public void HWPCrystalUseRPC(int wandViewId, PhotonMessageInfo info)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var view = PhotonView.Find(wandViewId);
        PlayerAvatar avatar = null;
        if (GameDirector.instance != null)
        {
            foreach (var a in GameDirector.instance.PlayerList)
            {
                if (a != null && a.photonView != null && a.photonView.Owner == info.Sender)
                {
                    avatar = a;
                    break;
                }
            }
        }

        // An unknown view or a sender with no avatar passes null on. HostUse refuses a null wand
        // and skips the distance check for a null user.
        HostUse(view != null ? view.GetComponent<ChargedWand>() : null, avatar);
    }

    /// <summary>Host side, actual: validates, evolves the wand on every client, then breaks the crystal.</summary>
    private void HostUse(ChargedWand wand, PlayerAvatar user)
    {
        // The used flag and the CanEvolve check also stop a second request from evolving a second
        // wand while the first is still in flight.
        if (used || !CanEvolve(wand))
        {
            return;
        }

        if (user != null && Vector3.Distance(user.transform.position, Centre(wand.gameObject))
            > Settings.CrystalRange.Value + 2f)
        {
            return; // The user must be near the wand on the host's side too.
        }

        var origin = transform.TransformPoint(crystalCentre);

        if (SemiFunc.IsMultiplayer())
        {
            var wandView = wand.GetComponent<PhotonView>();
            // RpcTarget.All includes the host, so the host also runs Evolve and marks itself used.
            // A wand without a view sends 0, and then only the crystal's sounds play.
            photonView.RPC(nameof(HWPCrystalEvolveRPC), RpcTarget.All,
                wandView != null ? wandView.ViewID : 0, origin);
        }
        else
        {
            Evolve(wand.gameObject, origin);
        }

        // The crystal is broken on the host only. Its removal reaches the other clients through
        // the object's own destruction.
        Break();
    }

    /// <summary>Every client: the beam plays here, and the evolution runs everywhere the wand does.</summary>
    [PunRPC]
    public void HWPCrystalEvolveRPC(int wandViewId, Vector3 origin, PhotonMessageInfo info)
    {
        // Only the host may order it.
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        var view = PhotonView.Find(wandViewId);
        Evolve(view != null ? view.gameObject : null, origin);
    }

    /// <summary>Every client: the crystal's use — its glow goes out, the sounds play, the local player lets go of the wand and the evolution effect starts — then the crystal can't be used again.</summary>
    private void Evolve(GameObject wand, Vector3 origin)
    {
        // The flag is set first so that no later toggle on this client can fire another use.
        used = true;
        if (halo != null)
        {
            halo.gameObject.SetActive(false);
        }

        if (glowLight != null)
        {
            glowLight.enabled = false;
        }

        // The sounds play before the wand check, so the crystal is still heard breaking when the
        // wand cannot be found here.
        Play(beamSound, origin);
        Play(breakSound, origin);

        if (wand == null)
        {
            return;
        }

        // The local player lets go of the wand if holding it.
        try
        {
            var avatar = PlayerAvatar.instance;
            var pgo = wand.GetComponent<PhysGrabObject>();
            var photon = wand.GetComponent<PhotonView>();
            if (avatar != null && avatar.physGrabber != null && pgo != null
                && pgo.playerGrabbing != null && pgo.playerGrabbing.Contains(avatar.physGrabber))
            {
                avatar.physGrabber.ReleaseObject(photon != null ? photon.ViewID : 0, 1f);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Evolution Crystal: letting go of the wand failed: {e}");
        }

        EvolutionFx.Begin(origin, wand, riseSound, flashSound);
    }

    /// <summary>Host side: the crystal leaves the world.</summary>
    private void Break()
    {
        // Off the shopping list in the shop, off the owned items elsewhere, then gone.
        try
        {
            if (SemiFunc.RunIsShop())
            {
                if (ShopManager.instance != null)
                {
                    ShopManager.instance.ShoppingListItemRemove(attributes);
                }
            }
            else
            {
                // The instance name is the owned item's key.
                var key = InstanceNameField != null ? InstanceNameField.GetValue(attributes) as string : null;
                if (!string.IsNullOrEmpty(key) && StatsManager.instance != null)
                {
                    StatsManager.instance.ItemRemove(key);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Evolution Crystal: removing it from the owned items failed: {e}");
        }

        // The impact detector's destruction is preferred. Removing the grab object directly is the
        // fallback when there is no detector.
        if (impact != null)
        {
            impact.DestroyObject(false, true);
        }
        else if (physGrabObject != null)
        {
            physGrabObject.DestroyPhysGrabObject();
        }
    }

    internal static void Play(Sound s, Vector3 position)
    {
        if (s == null)
        {
            return;
        }

        try
        {
            // A sound failure is only logged, so it can never stop the use or the break.
            s.Play(position);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Evolution Crystal sound failed: {e}");
        }
    }
}
