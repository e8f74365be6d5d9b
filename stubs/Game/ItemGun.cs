// Stand-in for the host game's ItemGun: a battery gun that fires when its holder uses it (flips its ItemToggle).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ItemGun : MonoBehaviour
{
    // The values of stateCurrent. The plug-in reads the field by name as a number: 0 means ready to fire, and its
    // rocket launcher shows a chambered rocket only in 0 and 2 (ready, or winding up to fire).
    internal const int StateIdle = 0;
    internal const int StateOutOfAmmo = 1;
    internal const int StateBuildup = 2;
    internal const int StateShooting = 3;
    internal const int StateCooldown = 4;

    // How long the wind-up lasts for a gun with hasBuildUp.
    private const float BuildUpTime = 0.3f;

    // How long a muzzle flash's light stays on.
    private const float FlashTime = 0.05f;

    public float shootTime = 0.1f;
    public float shootCooldown = 0.5f;
    // Hitscan bullets a shot and their spread in degrees: the plug-in's guns set none, so the stand-in fires none.
    public int numberOfBullets = 1;
    public Transform gunMuzzle;
    public Sound soundShoot = new Sound();
    public Sound soundShootGlobal = new Sound();
    public Sound soundNoAmmoClick = new Sound();

    // Battery use per shot: whole bars (batteryDrainFullBar, batteryDrainFullBars of them) or a share in percent
    // (batteryDrain).
    public float batteryDrain = 10f;
    public bool batteryDrainFullBar;
    public int batteryDrainFullBars = 1;

    public float gunRandomSpread;

    // The kick, the camera shake and the misfire chance are felt in the game, not simulated by the stand-in; the
    // plug-in sets them on its guns.
    public float gunRecoilForce;
    public float cameraShakeMultiplier = 1f;
    public float misfirePercentageChange;

    // A wind-up (stateCurrent 2) before the shot.
    public bool hasBuildUp;

    // One shot per use of the item. Every use fires once in the stand-in either way; the plug-in sets it.
    public bool hasOneShot = true;

    // Read by name by the plug-in (see the State constants).
    private int stateCurrent;
    private float stateTimer;

    private ItemBattery battery;
    private ItemToggle toggle;
    private PhotonView photonView;
    private bool lastToggle;

    private void Awake()
    {
        battery = GetComponent<ItemBattery>();
        toggle = GetComponent<ItemToggle>();
        // The state the item wakes in is not a use. Taken when it wakes rather than at Start, so that a use in
        // the same frame as the spawn (before Start runs) still counts.
        if (toggle != null)
            lastToggle = toggle.toggleState;
        photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        // Only the master decides to shoot; everyone else sees the result through ShootRPC.
        if (toggle != null && toggle.toggleState != lastToggle)
        {
            lastToggle = toggle.toggleState;
            if (SemiFunc.IsMasterClientOrSingleplayer())
                Shoot();
        }
        UpdateState();
    }

    // Fires when the gun is ready and its battery has charge: the state goes through shooting and cooldown, the
    // battery pays for the shot, and ShootRPC runs on every client. With an empty battery it only clicks. True
    // when a shot went out (or is winding up). Kept out of line so that Harmony patches on it take.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Shoot()
    {
        if (stateCurrent != StateIdle && stateCurrent != StateOutOfAmmo)
            return false;
        if (!HasCharge)
        {
            stateCurrent = StateOutOfAmmo;
            soundNoAmmoClick?.Play(transform);
            return false;
        }
        if (hasBuildUp)
        {
            SetState(StateBuildup, BuildUpTime);
            return true;
        }
        Fire();
        return true;
    }

    // Everyone: the shot itself, sent by the master: the flash and the sounds. Kept out of line so that Harmony patches on it take; the
    // PhotonMessageInfo parameter is named _info as the plug-in's postfix binds it by that name.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info = default)
    {
        Transform muzzle = gunMuzzle != null ? gunMuzzle : transform;
        soundShoot?.Play(muzzle);
        soundShootGlobal?.Play(muzzle);
        MuzzleFlash();
    }

    // A brief light at the muzzle. Kept out of line so that Harmony patches on it take (the plug-in replaces it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MuzzleFlash()
    {
        Transform muzzle = gunMuzzle != null ? gunMuzzle : transform;
        var flash = new GameObject("Muzzle Flash");
        flash.transform.SetParent(muzzle, false);
        Light light = flash.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.8f, 0.5f);
        light.range = 3f;
        light.intensity = 2f;
        Destroy(flash, FlashTime);
    }

    private bool HasCharge => battery == null || battery.BarsLeft > 0;

    private void Fire()
    {
        SetState(StateShooting, shootTime);
        if (battery != null)
        {
            if (batteryDrainFullBar)
                battery.RemoveFullBar(batteryDrainFullBars);
            else
                battery.Drain(batteryDrain);
        }
        if (photonView != null)
            photonView.RPC(nameof(ShootRPC), RpcTarget.All);
        else
            ShootRPC(new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
    }

    private void SetState(int state, float seconds)
    {
        stateCurrent = state;
        stateTimer = seconds;
    }

    // Buildup -> shooting -> cooldown -> idle, each for its time; an idle gun with an empty battery shows it, and
    // comes back when the battery is charged again.
    private void UpdateState()
    {
        switch (stateCurrent)
        {
            case StateIdle:
                if (!HasCharge)
                    stateCurrent = StateOutOfAmmo;
                return;
            case StateOutOfAmmo:
                if (HasCharge)
                    stateCurrent = StateIdle;
                return;
        }
        stateTimer -= Time.deltaTime;
        if (stateTimer > 0f)
            return;
        switch (stateCurrent)
        {
            case StateBuildup:
                // Only the master fires; on the master this is where the wind-up ends in the shot.
                if (SemiFunc.IsMasterClientOrSingleplayer() && HasCharge)
                    Fire();
                else
                    stateCurrent = StateIdle;
                break;
            case StateShooting:
                SetState(StateCooldown, shootCooldown);
                break;
            case StateCooldown:
                stateCurrent = HasCharge ? StateIdle : StateOutOfAmmo;
                break;
        }
    }
}
