using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo
{
    // Shared machinery for the charged magic wands.
    //
    // Pulling the trigger starts a charge on the host; once `ChargeSeconds` have passed
    // the spell is released, either through a normal gun shot (spending battery) or as a
    // free cast. With an empty battery the trigger behaves like a normal gun trigger.
    public abstract class ChargedWand : MonoBehaviour
    {
        // Optional tip geometry (crystal/ring/prongs) made emissive while charging.
        public GameObject tipCrystal;

        protected ItemGun gun;
        private PhysGrabObject physGrabObject;
        protected PhotonView photonView;
        private ItemEquippable equippable;

        /// <summary>
        /// Reflected game fields. Each may be null if the field is absent, and every use checks for
        /// that, falling back to idle, not held, or not equipped.
        /// </summary>
        private static readonly FieldInfo StateField = AccessTools.Field(typeof(ItemGun), "stateCurrent");
        private static readonly FieldInfo HeldByLocalField = AccessTools.Field(typeof(PhysGrabObject), "heldByLocalPlayer");
        private static readonly FieldInfo BatteryIntField = AccessTools.Field(typeof(ItemBattery), "batteryLifeInt");
        private static readonly FieldInfo EquippedField = AccessTools.Field(typeof(ItemEquippable), "isEquipped");

        private int idCounter;
        private readonly Dictionary<int, GameObject> inFlight = new Dictionary<int, GameObject>();

        private bool charging;
        private float chargeTimer;

        // Host-side charge state: the shot is held back while charging and released
        // once the charge completes.
        private bool hostCharging;
        private bool hostFreeCast;
        private float hostChargeTimer;

        private Light tipLight;
        private SoftGlow tipHalo;
        private Renderer tipRenderer;
        private Material tipMaterial;
        private float tipGlow = -1f;

        // Per-spell glowing tip color. Each wand overrides these to a single distinctive color;
        // the Awake() method spawns a small point light + a halo so the wand glows at the muzzle
        // in any lighting.
        protected abstract Color TipColor { get; }
        protected abstract Color TipDarkColor { get; }
        protected abstract float ChargeSeconds { get; }
        protected abstract string ChargeLines { get; }
        protected abstract Vector3 TipLocalPosition { get; }

        internal bool Releasing { get; private set; }

        internal PhysGrabObject PhysGrabObject => physGrabObject;

        protected PlayerAvatar Holder => ProjectileHits.Holder(physGrabObject);

        // The holder's camera override transform while held.
        protected Transform HolderView
        {
            get
            {
                PlayerAvatar avatar = Holder;
                if (avatar == null || avatar.localCamera == null) return null;
                try
                {
                    return avatar.localCamera.GetOverrideTransform();
                }
                catch
                {
                    return null;
                }
            }
        }

        protected float HolderPitch
        {
            get
            {
                Transform view = HolderView;
                float pitch = view != null ? view.eulerAngles.x : Tip.eulerAngles.x;
                // eulerAngles.x runs 0..360. It is mapped to -180..180, so 350 becomes -10
                // (looking up).
                return pitch > 180f ? pitch - 360f : pitch;
            }
        }

        protected int GunState =>
            gun != null && StateField != null ? Convert.ToInt32(StateField.GetValue(gun)) : 0;

        protected bool HeldByLocal =>
            HeldByLocalField != null && physGrabObject != null && (bool)HeldByLocalField.GetValue(physGrabObject);

        // The wand's own barrel, falling back to the wand body if there is none.
        protected Transform Tip => gun != null && gun.gunMuzzle != null ? gun.gunMuzzle : transform;

        protected bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        protected virtual void Awake()
        {
            gun = GetComponent<ItemGun>();
            // Must come after the gun lookup, because MakeSound reads gun.soundShoot. Stays null
            // if this gun has no shot sound, and the next wand to wake tries again.
            Elements.Hiss ??= MakeSound(Steam.HissClip, 0.55f);
            physGrabObject = GetComponent<PhysGrabObject>();
            photonView = GetComponent<PhotonView>();
            equippable = GetComponent<ItemEquippable>();

            // Build a colored point light + a transparent halo at the muzzle so the tip
            // glows even when the wand itself is in shadow. Light/halo separate gives a
            // bright core and a diffuse halo around it.
            GameObject lightObject = new GameObject("Tip Light");
            lightObject.transform.SetParent(transform, false);
            lightObject.transform.localPosition = TipLocalPosition;
            tipLight = lightObject.AddComponent<Light>();
            tipLight.type = LightType.Point;
            tipLight.color = TipColor;
            tipLight.range = 0.35f;   // short enough that it visibly attaches to the wand
            tipLight.intensity = 0.6f;
            tipHalo = SoftGlow.Create(transform, TipLocalPosition, "Tip Halo");

            if (tipCrystal != null) tipRenderer = tipCrystal.GetComponent<Renderer>();
            // Renderer.material makes a copy for this wand, so tinting one wand leaves the others
            // alone. OnDestroy destroys it.
            if (tipRenderer != null) tipMaterial = tipRenderer.material;   // per-instance copy we can tint
        }

        // Resting tip glow while the gun is idle; a wand may override it to settle lower.
        protected virtual float ReadyGlow => 1f;

        // Charge-start data sent to every client; null means the wand does not charge.
        protected virtual float[] HostChargeData() => new float[0];

        protected virtual bool CastUsesBattery(float[] data) => true;

        protected virtual float[] HostReleaseData() => null;

        protected virtual void ReleaseData(float[] data)
        {
        }

        // ---------------------------------------------------------------------
        // Trigger
        // ---------------------------------------------------------------------

        // Host-only. Returns true while the trigger counts as a charge, so the shot is withheld.
        internal bool HostTriggerPulled()
        {
            // Further pulls during a charge are swallowed, so they neither restart the charge nor
            // fire.
            if (hostCharging)
            {
                return true;
            }

            // Out of battery the wand is a normal gun for this pull: someone
            // who bought the gun and spent the charge must still be able to fire it.
            ItemBattery battery = GetComponent<ItemBattery>();
            // Checked before the gun state, so an empty wand always fires as a plain gun.
            if (battery != null && BatteryIntField != null &&
                Convert.ToInt32(BatteryIntField.GetValue(battery)) <= 0)
            {
                return false;
            }

            if (GunState != 0)
            {
                // A normal gun mid-fire: its own pull/hold/release combo.
                return true;
            }

            float[] data = HostChargeData();
            // A null start value swallows the pull with neither a charge nor a shot.
            if (data == null) return true;

            // Charging visual only; the shot happens once the charge completes.
            hostCharging = true;
            // Only a first guess. The release data can change it when the charge completes.
            hostFreeCast = !CastUsesBattery(data);
            hostChargeTimer = 0f;
            SendCharge(true, data);
            return true;
        }

        protected virtual void Update()
        {
            if (!hostCharging) return;
            // If this client stops being host mid-charge, the charge is dropped without sending a
            // stop.
            if (!IsHost)
            {
                hostCharging = false;
                return;
            }

            // Equipping the wand cancels the charge and tells every client to drop the charge
            // visuals.
            if (equippable != null && EquippedField != null && (bool)EquippedField.GetValue(equippable))
            {
                hostCharging = false;
                SendCharge(false, new float[0]);
                return;
            }

            hostChargeTimer += Time.deltaTime;
            if (hostChargeTimer < ChargeSeconds) return;

            // Cleared before releasing, so a release that throws is not retried every frame.
            hostCharging = false;

            float[] releaseData = null;
            // A throwing HostReleaseData just skips the release data. The shot below still goes
            // out.
            try { releaseData = HostReleaseData(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Wand release failed: {ex}"); }
            if (releaseData != null)
            {
                // The release data decides whether this cast spends battery.
                hostFreeCast = !CastUsesBattery(releaseData);
                if (SemiFunc.IsMultiplayer())
                {
                    // RpcTarget.All includes the host, so the host applies the data through the
                    // RPC too, not twice.
                    photonView.RPC("HWPWandReleaseRPC", RpcTarget.All, releaseData);
                }
                else
                {
                    ReleaseData(releaseData);
                }
            }

            if (hostFreeCast)
            {
                if (SemiFunc.IsMultiplayer())
                {
                    // A free cast skips gun.Shoot, so no battery is spent. Every client launches
                    // through OnShot.
                    photonView.RPC("HWPWandFreeShotRPC", RpcTarget.All);
                }
                else
                {
                    OnShot();
                }
            }
            else
            {
                // True only for the span of this Shoot call. The finally resets it even when Shoot
                // throws.
                Releasing = true;
                try
                {
                    gun.Shoot();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Wand shot failed: {ex}");
                }
                finally
                {
                    Releasing = false;
                }
            }
        }

        [PunRPC]
        public void HWPWandReleaseRPC(float[] data, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            try { ReleaseData(data ?? new float[0]); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Wand release data failed: {ex}"); }
        }

        [PunRPC]
        public void HWPWandFreeShotRPC(PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            OnShot();
        }

        private void SendCharge(bool start, float[] data)
        {
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("HWPWandChargeRPC", RpcTarget.All, start, data);
            }
            else
            {
                ChargeVisual(start, data);
            }
        }

        [PunRPC]
        public void HWPWandChargeRPC(bool start, float[] data, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            ChargeVisual(start, data);
        }

        private void ChargeVisual(bool start, float[] data)
        {
            // Ends any charge already running, so a new start or a stop always runs ChargeEnd for
            // the old one first.
            StopCharge();
            if (!start) return;
            charging = true;
            chargeTimer = 0f;
            try { ChargeBegin(data ?? new float[0]); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Wand charge visuals failed: {ex}"); }

            // Only the holder's client chats, so the line is spoken once per charge.
            if (HeldByLocal) Say(LinesFor(data ?? new float[0]));
        }

        private void StopCharge()
        {
            if (!charging) return;
            charging = false;

            try { ChargeEnd(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Wand charge cleanup failed: {ex}"); }
        }

        protected virtual void LateUpdate()
        {
            if (charging)
            {
                chargeTimer += Time.deltaTime;
                // This timer is local to each client and is not synced with the host's. The 0.05 s
                // floor keeps a zero ChargeSeconds from dividing by zero.
                try { ChargeTick(Mathf.Clamp01(chargeTimer / Mathf.Max(0.05f, ChargeSeconds)), chargeTimer); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Wand charge update failed: {ex}");
                    // A tick that throws ends the charge visuals, so the error is not logged every
                    // frame.
                    StopCharge();
                }
            }

            // Brightest while charging, ReadyGlow when idle, dark mid-fire.
            SetTipGlow(charging ? 1.6f : GunState == 0 ? ReadyGlow : 0f);
        }

        private void SetTipGlow(float glow)
        {
            // tipGlow starts at -1, so the first call always applies. After that, changes under
            // 0.01 are skipped.
            if (Mathf.Abs(glow - tipGlow) < 0.01f) return;
            tipGlow = glow;
            float lit = glow > 0f ? glow : 0f;
            // At glow 0 this gives the Awake values (0.6, 0.35). At 1.6 while charging it gives
            // intensity 1.88 and range 0.67.
            tipLight.intensity = 0.6f + 0.8f * lit;
            tipLight.range = 0.35f + 0.2f * lit;
            if (tipHalo != null)
            {
                float alpha = glow > 0f ? Mathf.Clamp01(0.5f + 0.15f * lit) : 0.3f;
                tipHalo.SetSize(glow > 0f ? 0.05f + 0.015f * lit : 0.035f);
                tipHalo.SetColor(new Color(TipColor.r, TipColor.g, TipColor.b, alpha));
            }
            if (tipMaterial == null) return;
            // When dark, the crystal sits halfway between the dark and bright colours rather than
            // going black.
            Color c = glow > 0f ? Color.Lerp(TipColor, Color.white, Mathf.Clamp01(0.15f + 0.15f * lit)) : Color.Lerp(TipDarkColor, TipColor, 0.5f);
            c.a = 1f;
            // Both names are set, so the tint works on shaders using _Color and on those using
            // _BaseColor.
            if (tipMaterial.HasProperty("_Color")) tipMaterial.SetColor("_Color", c);
            if (tipMaterial.HasProperty("_BaseColor")) tipMaterial.SetColor("_BaseColor", c);
        }

        protected virtual string LinesFor(float[] data) => ChargeLines;

        protected static void Say(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw)) return;

                System.Collections.Generic.List<string> parsed = new System.Collections.Generic.List<string>();
                // Lines are separated by '|'. Blank entries and entries starting with "/" are
                // dropped, so "Ignis!|/off| Burn " yields "Ignis!" and "Burn".
                foreach (string line in raw.Split('|'))
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length > 0 && !trimmed.StartsWith("/")) parsed.Add(trimmed);
                }
                if (parsed.Count == 0) return;

                // The local player speaks one of the lines at random.
                PlayerAvatar chatter = SemiFunc.PlayerAvatarLocal();
                if (chatter != null) chatter.ChatMessageSend(parsed[UnityEngine.Random.Range(0, parsed.Count)], null);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Wand speech failed: {ex}");
            }
        }

        // The spell is released: launch it and end the charge.
        internal void OnShot()
        {
            try { Launch(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Wand launch failed: {ex}"); }

            // Runs even if Launch throws, so the charge visuals always end with the shot.
            StopCharge();
        }

        // Builds a one-clip Sound that copies the settings of the gun's shot sound.
        protected Sound MakeSound(string file, float volume = 0.7f) =>
            MakeSound(SoundLibrary.Get(file), volume);

        protected Sound MakeSound(AudioClip clip, float volume = 0.7f)
        {
            // Returns null when there is nothing to copy from. PlayAt accepts a null sound and
            // does nothing.
            if (clip == null || gun == null || gun.soundShoot == null) return null;
            Sound sound = new Sound();
            Sound.CopySound(gun.soundShoot, sound);
            sound.Sounds = new[] { clip };
            sound.Volume = volume;
            sound.VolumeRandom = 0f;
            sound.Pitch = 1f;
            sound.PitchRandom = 0f;
            return sound;
        }

        // Plays the sound following `follow`, or at a point when there is none.
        protected static void PlayAt(Sound s, Transform follow, Vector3 position)
        {
            if (s == null) return;
            try
            {
                if (follow != null) s.Play(follow, 1f, 1f, 1f, 1f);
                else s.Play(position, 1f, 1f, 1f, 1f);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Wand sound failed: {ex}");
            }
        }

        // ---------------------------------------------------------------------
        // Projectile bookkeeping
        // ---------------------------------------------------------------------

        protected int NextId() => ++idCounter;

        /// <summary>
        /// Ids are counted per wand and on each client separately. Impact matches them only against
        /// this client's own table.
        /// </summary>
        protected void Track(int id, GameObject projectile)
        {
            // A null projectile is not tracked. Reusing an id replaces the earlier entry.
            if (projectile != null) inFlight[id] = projectile;
        }

        internal void Forget(int id)
        {
            inFlight.Remove(id);
        }

        internal void HostImpact(int id, Vector3 position)
        {
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("HWPWandImpactRPC", RpcTarget.All, id, position);
            }
            else
            {
                Impact(id, position);
            }
        }

        [PunRPC]
        public void HWPWandImpactRPC(int id, Vector3 position, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Impact(id, position);
        }

        private void Impact(int id, Vector3 position)
        {
            // An unknown or already removed id still plays the impact effect.
            if (inFlight.TryGetValue(id, out GameObject projectile))
            {
                inFlight.Remove(id);
                if (projectile != null) Destroy(projectile);
            }

            try { ImpactEffect(position); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Wand impact effect failed: {ex}"); }
        }

        protected virtual void OnDestroy()
        {
            // Destroys the material copy made in Awake.
            if (tipMaterial != null) Destroy(tipMaterial);
            StopCharge();
            foreach (GameObject projectile in inFlight.Values)
            {
                if (projectile != null) Destroy(projectile);
            }
            inFlight.Clear();
        }

        // ---------------------------------------------------------------------
        // Per-wand charge action (overridden)
        // ---------------------------------------------------------------------

        // `data` is the wand's charge-start data, empty unless the wand
        // overrides HostChargeData.
        protected abstract void ChargeBegin(float[] data);
        // progress is 0..1.
        protected abstract void ChargeTick(float progress, float elapsed);
        protected abstract void ChargeEnd();
        protected abstract void Launch();
        protected abstract void ImpactEffect(Vector3 position);
    }
}
