using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

/// <summary>Shared behaviour of the Ember Wand and the Ember Staff: the host starts a charge when the
/// trigger is pulled (not with a dead battery), every peer shows the glowing charge, and once the charge
/// time has passed the host releases it — through the gun's shot, or, for a cast that draws no battery,
/// straight to the launch. Impacts of tracked projectiles are replayed on every peer.</summary>
public abstract class ChargedWand : MonoBehaviour
{
    /// <summary>The tip's glowing crystal child object (assigned by the prefab builder).</summary>
    public GameObject tipCrystal;

    protected ItemGun gun;

    /// <summary>
    /// Private game fields are read by reflection; each lookup can be null, and every use checks
    /// for that.
    /// </summary>
    private static readonly System.Reflection.FieldInfo StateField = AccessTools.Field(typeof(ItemGun), "stateCurrent");
    private static readonly System.Reflection.FieldInfo HeldByLocalField =
        AccessTools.Field(typeof(PhysGrabObject), "heldByLocalPlayer");
    private static readonly System.Reflection.FieldInfo BatteryIntField = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
    private static readonly System.Reflection.FieldInfo EquippedField =
        AccessTools.Field(typeof(ItemEquippable), "isEquipped");
    private PhysGrabObject physGrabObject;
    protected PhotonView photonView;

    internal PhysGrabObject PhysGrabObject => physGrabObject;
    private ItemEquippable equippable;
    private readonly Dictionary<int, GameObject> inFlight = new Dictionary<int, GameObject>();
    private int idCounter;

    private bool charging;
    private float chargeTimer;
    internal bool Releasing { get; private set; }

    private Light tipLight;
    private SoftGlow tipHalo;
    private Renderer tipRenderer;
    private Material tipMaterial;
    /// <summary>
    /// Starts at -1 so the first SetTipGlow call always applies.
    /// </summary>
    private float tipGlow = -1f; // last applied glow level — the tip is only re-lit when it changes

    protected abstract Color TipColor { get; }
    protected abstract Color TipDarkColor { get; }
    protected abstract float ChargeSeconds { get; }
    protected abstract string ChargeLines { get; }
    protected abstract Vector3 TipLocalPosition { get; }
    protected abstract void ChargeBegin(float[] data);   // open the visual spell (child objects)
    protected abstract void ChargeTick(float progress, float elapsed);
    protected abstract void ChargeEnd();                   // close it again (release or abort)
    protected abstract void Launch();                      // release: spawn the projectile
    protected abstract void ImpactEffect(Vector3 position); // visual + SFX only (no authority)

    /// <summary>Host: the plan of a new charge, or null to cast nothing.</summary>
    protected virtual float[] HostChargeData() => new float[0];

    /// <summary>Whether a cast with this plan goes through the gun and draws battery.</summary>
    protected virtual bool CastUsesBattery(float[] data) => true;

    /// <summary>Host: the plan sent to every peer at release, or null to send none.</summary>
    protected virtual float[] HostReleaseData() => null;

    /// <summary>Where a shot is born — the gun's muzzle, or the item itself without one.</summary>
    protected Transform Tip => gun != null && gun.gunMuzzle != null ? gun.gunMuzzle : transform;

    protected bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>The tip's glow level while the gun is ready and not charging.</summary>
    protected virtual float ReadyGlow => 1f;

    protected virtual void Awake()
    {
        gun = GetComponent<ItemGun>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        equippable = GetComponent<ItemEquippable>();

        GameObject tip = new GameObject("Tip Light");
        tip.transform.SetParent(transform, false);
        tip.transform.localPosition = TipLocalPosition;
        tipLight = tip.AddComponent<Light>();
        tipLight.type = LightType.Point;
        tipLight.color = TipColor;
        tipLight.range = 0.35f;
        tipLight.intensity = 0.6f;

        tipHalo = SoftGlow.Create(transform, TipLocalPosition, "Tip Halo");

        // Per-item material copy: each wand and staff lights its own tip.
        if (tipCrystal != null) tipRenderer = tipCrystal.GetComponent<Renderer>();
        // Renderer.material hands back an instance of the material, which OnDestroy destroys.
        if (tipRenderer != null) tipMaterial = tipRenderer.material;
    }

    /// <summary>The player holding this item, if any.</summary>
    protected PlayerAvatar Holder => ProjectileHits.Holder(physGrabObject);

    /// <summary>The holder's camera override transform, or null when there is none.</summary>
    protected Transform HolderView
    {
        get
        {
            PlayerAvatar holder = Holder;
            if (holder == null || holder.localCamera == null) return null;
            try { return holder.localCamera.GetOverrideTransform(); }
            catch { return null; }
        }
    }

    /// <summary>Where the holder is looking, as a signed pitch angle in degrees — the view's when there
    /// is one, the tip's otherwise.</summary>
    protected float HolderPitch
    {
        get
        {
            Transform v = HolderView;
            float p = (v != null ? v.eulerAngles : Tip.eulerAngles).x;
            // Euler angles come in 0 to 360; above 180 is folded to negative, so 350° becomes
            // -10°.
            return p > 180f ? p - 360f : p;
        }
    }
    /// <summary>The gun's state, read by reflection; 0 when it can't be read.</summary>
    protected int GunState => gun != null && StateField != null ? Convert.ToInt32(StateField.GetValue(gun)) : 0;

    /// <summary>True while the local player holds this gun in hand.</summary>
    protected bool HeldByLocal => HeldByLocalField != null && physGrabObject != null
                                  && (bool) HeldByLocalField.GetValue(physGrabObject);

    /// <summary>Host, on a trigger pull: starts a charge for everyone unless one is already running, the
    /// gun is busy or there is nothing to cast. Returns false only for a dead battery.</summary>
    internal bool HostTriggerPulled()
    {
        // A pull while charging still counts as handled, so the gun's own handling is not told the
        // battery is dead.
        if (hostCharging) return true;   // a charge is already running
        ItemBattery battery = GetComponent<ItemBattery>();
        if (battery != null && BatteryIntField != null && Convert.ToInt32(BatteryIntField.GetValue(battery)) <= 0)
            return false;   // dead battery
        // A busy gun ignores the pull without reporting a dead battery.
        if (GunState != 0) return true;   // mid-shot/reload

        float[] plan = HostChargeData();
        if (plan == null) return true;   // nothing to cast
        hostCharging = true;
        // Battery use is decided from the plan here and may be decided again from the release
        // plan.
        hostFreeCast = !CastUsesBattery(plan);
        hostChargeTimer = 0f;
        SendCharge(true, plan);
        return true;
    }

    // Host-side charge state.
    private bool hostCharging;
    private bool hostFreeCast;          // the cast draws no battery and skips the gun
    private float hostChargeTimer;

    protected virtual void Update()
    {
        if (!hostCharging) return;
        // If this peer is no longer the master client its charge is dropped; the new host does not
        // inherit it.
        if (!IsHost)                       // ownership moved away mid-charge
        {
            hostCharging = false;
            return;
        }
        // Equipped mid-charge: no shot, and the charge visuals are closed for the whole lobby.
        if (equippable != null && EquippedField != null && (bool) EquippedField.GetValue(equippable))
        {
            hostCharging = false;
            // Peers are sent a stop cue with an empty plan so their visuals close too.
            SendCharge(false, new float[0]);
            return;
        }
        hostChargeTimer += Time.deltaTime;
        if (hostChargeTimer < ChargeSeconds) return;
        // Release: fix the cast's plan, tell the lobby, and fire.
        hostCharging = false;
        float[] release = null;
        try { release = HostReleaseData(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand release failed: {e}"); }
        if (release != null)
        {
            hostFreeCast = !CastUsesBattery(release);
            // RpcTarget.All includes the host itself, so the host runs ReleaseData through the
            // same RPC path as peers.
            if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HWPWandReleaseRPC), RpcTarget.All, release);
            else ReleaseData(release);
        }
        // A cast that draws no battery bypasses the gun and only runs the launch.
        if (hostFreeCast) { if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HWPWandFreeShotRPC), RpcTarget.All); else OnShot(); }
        else { Releasing = true; try { gun.Shoot(); } catch (Exception e) { Plugin.Log.LogWarning($"Wand shot failed: {e}"); } finally { Releasing = false; } }
    }

    /// <summary>Every peer's side of a release: receives the cast's plan before it flies.</summary>
    protected virtual void ReleaseData(float[] data) { }

    [Photon.Pun.PunRPC]
    public void HWPWandReleaseRPC(float[] data, Photon.Pun.PhotonMessageInfo info)
    {
        // Only messages from the master client are accepted for release, free shots, charge cues
        // and impacts.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        try { ReleaseData(data ?? new float[0]); }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand release data failed: {e}"); }
    }

    [Photon.Pun.PunRPC]
    public void HWPWandFreeShotRPC(Photon.Pun.PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        OnShot();       // launch and end the charge visuals, no gun involvement
    }
    private void SendCharge(bool start, float[] data)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HWPWandChargeRPC), RpcTarget.All, start, data);
        else ChargeVisual(start, data);
    }

    [Photon.Pun.PunRPC]
    public void HWPWandChargeRPC(bool start, float[] data, Photon.Pun.PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ChargeVisual(start, data);
    }

    private void ChargeVisual(bool start, float[] data)
    {
        // Any open charge is closed first, so a start cue also restarts cleanly and a stop cue
        // alone just closes.
        StopCharge();   // a missed cue can't strand the spell open
        if (!start) return;
        charging = true;
        chargeTimer = 0f;
        try { ChargeBegin(data ?? new float[0]); }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand charge visuals failed: {e}"); }
        // Only the holder's client sends the chat line, so it is said once, not once per peer.
        if (HeldByLocal) Say(LinesFor(data ?? new float[0]));   // the holder says the line
    }

    private void StopCharge()
    {
        if (!charging) return;
        charging = false;
        try { ChargeEnd(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand charge cleanup failed: {e}"); }
    }

    protected virtual void LateUpdate()
    {
        if (charging)
        {
            chargeTimer += Time.deltaTime;
            // The divisor is at least 0.05 seconds so a zero or tiny charge time cannot divide by
            // zero; progress is clamped to 0..1.
            try { ChargeTick(Mathf.Clamp01(chargeTimer / Mathf.Max(0.05f, ChargeSeconds)), chargeTimer); }
            catch (Exception e) { Plugin.Log.LogWarning($"Wand charge update failed: {e}"); StopCharge(); }
        }
        // Bright while charging, the ready glow while the gun is idle, dark otherwise.
        SetTipGlow(charging ? 1.6f : GunState == 0 ? ReadyGlow : 0f);
    }

    /// <summary>Dims/brightens the tip light, halo and crystal to the given glow level.</summary>
    private void SetTipGlow(float glow)
    {
        // Changes under 0.01 are skipped so the light and material are not rewritten every frame.
        if (Mathf.Abs(glow - tipGlow) < 0.01f) return;
        tipGlow = glow;
        float bright = glow > 0 ? glow : 0f;
        tipLight.intensity = 0.6f + 0.8f * bright;
        tipLight.range = 0.35f + 0.2f * bright;
        if (tipHalo != null)
        {
            // Unlit, the halo stays faintly visible at 0.3 opacity and 0.035 size; at glow 1.6 it
            // is 0.74 opacity and 0.074 size.
            float opacity = glow > 0 ? Mathf.Clamp01(0.5f + 0.15f * bright) : 0.3f;
            tipHalo.SetSize(glow > 0 ? 0.05f + 0.015f * bright : 0.035f);
            tipHalo.SetColor(new Color(TipColor.r, TipColor.g, TipColor.b, opacity));
        }
        if (tipMaterial == null) return;
        // Lit, the crystal tints toward white by 15% plus 15% per glow unit, 39% at glow 1.6;
        // unlit it sits halfway between the dark and full tip colour.
        Color c = glow > 0 ? Color.Lerp(TipColor, Color.white, Mathf.Clamp01(0.15f + 0.15f * bright)) : Color.Lerp(TipDarkColor, TipColor, 0.5f);
        c.a = 1f;
        // Both colour properties are set so the tint works with either shader naming.
        if (tipMaterial.HasProperty("_Color")) tipMaterial.SetColor("_Color", c);
        if (tipMaterial.HasProperty("_BaseColor")) tipMaterial.SetColor("_BaseColor", c);
    }

    /// <summary>The charge's voice lines — by default the same each time; overrides may pick by plan.</summary>
    protected virtual string LinesFor(float[] data) => ChargeLines;

    /// <summary>One charge line, picked at random from a '|'-separated list (entries starting with '/'
    /// are skipped) and sent as the local player's chat message.</summary>
    protected static void Say(string raw)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            List<string> lines = new List<string>();
            foreach (string part in raw.Split('|'))
            {
                string s = part.Trim();
                // Entries starting with '/' are left out, so "Burn!|/off|Rise" picks between
                // "Burn!" and "Rise".
                if (s.Length > 0 && !s.StartsWith("/")) lines.Add(s);
            }
            if (lines.Count == 0) return;
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            if (me != null) me.ChatMessageSend(lines[UnityEngine.Random.Range(0, lines.Count)], null);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand speech failed: {e}"); }
    }

    /// <summary>When the cast is released: launches the projectile and ends the charge.</summary>
    internal void OnShot()
    {
        try { Launch(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand launch failed: {e}"); }
        // The charge is closed even when the launch throws.
        StopCharge();
    }

    protected Sound MakeSound(string file, float volume = 0.7f) => MakeSound(SoundLibrary.Get(file), volume);
    protected Sound MakeSound(AudioClip clip, float volume = 0.7f)
    {
        // Without a clip or the gun's shoot sound to copy settings from, no sound is made and
        // PlayAt later ignores the null.
        if (clip == null || gun == null || gun.soundShoot == null) return null;
        Sound s = new Sound();
        Sound.CopySound(gun.soundShoot, s);
        s.Sounds = new[] { clip };
        s.Volume = volume;
        s.VolumeRandom = 0f;
        s.Pitch = 1f;
        s.PitchRandom = 0f;
        return s;
    }

    /// <summary>Plays a world sound, following a transform if one is given, at a fixed position otherwise.</summary>
    protected static void PlayAt(Sound s, Transform follow, Vector3 position)
    {
        if (s == null) return;
        try
        {
            if (follow != null) s.Play(follow, 1f, 1f, 1f, 1f);
            else s.Play(position, 1f, 1f, 1f, 1f);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand sound failed: {e}"); }
    }

    // --- shot tracking

    protected int NextId() => ++idCounter;

    protected void Track(int id, GameObject projectile)
    {
        // A null projectile is not tracked, so its impact still plays the effect but has nothing
        // to remove.
        if (projectile != null) inFlight[id] = projectile;
    }

    internal void Forget(int id) => inFlight.Remove(id);

    internal void HostImpact(int id, Vector3 position)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(HWPWandImpactRPC), RpcTarget.All, id, position);
        else Impact(id, position);
    }

    [Photon.Pun.PunRPC]
    public void HWPWandImpactRPC(int id, Vector3 position, Photon.Pun.PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Impact(id, position);
    }

    private void Impact(int id, Vector3 position)
    {
        if (inFlight.TryGetValue(id, out GameObject p))
        {
            inFlight.Remove(id);
            // Removed from the map before destroying, and a projectile already gone is skipped;
            // the impact effect plays either way.
            if (p != null) Destroy(p);
        }
        try { ImpactEffect(position); }
        catch (Exception e) { Plugin.Log.LogWarning($"Wand impact effect failed: {e}"); }
    }

    protected virtual void OnDestroy()
    {
        if (tipMaterial != null) Destroy(tipMaterial);
        StopCharge();
        // Projectiles still in flight go with the item, so none is left orphaned.
        foreach (GameObject p in inFlight.Values) if (p != null) Destroy(p);
        inFlight.Clear();
    }
}
