using System;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TaldaRo;

/// <summary>
/// The frost staff: a frost wand with its own icicle settings. Armed by holding a look
/// upward and then aimed at the floor, its charge raises an ice wall instead of icicles.
/// </summary>
public class FrostStaff : FrostWand
{

    // The wall is armed by holding a look upward for the configured time.
    private StaffArming arming;
    /// <summary>
    /// A wall charge held from ChargeBegin until Launch uses it.
    /// </summary>
    private float[] wallPending;
    private const float ArmFlashDelay = 0.4f;
    private StaffAura aura;
    private Sound armSound;

    protected override Vector3 TipLocalPosition => WandBuilder.StaffShape.Tip;
    protected override string ChargeLines => Settings.FrostStaffVoiceLines.Value;

    // A wall charge speaks the release line.
    protected override string LinesFor(float[] data) => IsWall(data) ? Settings.FrostStaffReleaseLine.Value : ChargeLines;
    protected override int IcicleCount => Mathf.Max(1, Settings.FrostStaffIcicles.Value);
    internal override int IcicleDamage => Settings.FrostStaffIcicleDamage.Value;
    protected override int IciclesAtOnce => Mathf.Max(1, Settings.FrostStaffIciclesAtOnce.Value);
    protected override float Interval => Mathf.Max(0.05f, Settings.FrostStaffInterval.Value);
    protected override float LaunchDelay => Mathf.Max(0f, Settings.FrostStaffLaunchDelay.Value);
    // Brighter while armed for a wall.
    protected override float ReadyGlow => Armed ? 2.4f : 1f;

    private bool Armed => arming != null && arming.Armed(HeldByLocal, Holder != null);

    /// <summary>
    /// A wall charge has at least five values and a first value below -0.5.
    /// </summary>
    private static bool IsWall(float[] d) => d != null && d.Length >= 5 && d[0] < -0.5f;

    protected override void Awake()
    {
        base.Awake();
        // Arming shows a marker of the wall's footprint where it would stand.
        arming = new StaffArming(() => WallMarker.Create(), false);
        armSound = MakeSound("staff_arm_ice.pcm", 0.8f);
    }

    protected override void Update()
    {
        base.Update();
        bool changed = arming.Update(HeldByLocal, HolderPitch, HolderView, PhysGrabObject, Holder,
            Settings.FrostStaffLookUpAngle.Value, Settings.FrostStaffWallRange.Value,
            Settings.FrostStaffChargeUpSeconds.Value);
        if (arming.ChargeStarted)
        {
            // Voice line as the look-up charge begins.
            Say(Settings.FrostStaffChargeUpLine.Value);
        }
        if (!changed)
        {
            return;
        }
        try
        {
            // Sent only on frames where arming reports a change, and only to other clients. They
            // apply it only if it comes from the current holder.
            photonView.RPC(nameof(HWPFrostStaffStateRPC), RpcTarget.Others, arming.State());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Frost Staff state report failed: {e}");
        }
    }

    [PunRPC]
    public void HWPFrostStaffStateRPC(float[] state, Photon.Pun.PhotonMessageInfo info)
    {
        var sender = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        if (sender == null || sender != Holder)
        {
            return;
        }
        arming.Receive(state);
    }

    protected override float[] HostChargeData()
    {
        // An armed staff aimed at the floor charges a wall instead of icicles.
        if (Holder == null)
        {
            return null;
        }
        float[] state = arming.HostState(HeldByLocal);
        // State layout as read here: [0] armed, [1] aimed at the floor, [2..4] wall position, [5]
        // facing in degrees.
        if (state != null && state[0] > 0.5f)
        {
            if (state[1] < 0.5f)
            {
                // Armed but not aimed at the floor: no charge.
                Plugin.Log.LogInfo("Frost Staff: ice wall ready, but not aimed at the floor.");
                return null;
            }
            Plugin.Log.LogInfo($"Frost Staff: ice wall at ({state[2]:0.0}, {state[3]:0.0}, {state[4]:0.0}), facing {state[5]:0}°.");
            // [-1, x, y, z, facing] marks a wall charge.
            return new[] { -1f, state[2], state[3], state[4], state[5] };
        }
        return base.HostChargeData();
    }

    protected override void ChargeBegin(float[] data)
    {
        if (gun != null)
        {
            // A wall costs the configured bars (at least 1), an icicle charge 1.
            gun.batteryDrainFullBars = IsWall(data)
                ? Mathf.Max(1, Settings.FrostStaffWallBatteryBars.Value)
                : 1;
        }
        if (IsWall(data))
        {
            wallPending = data;
            return;
        }
        // Cleared so a stale wall cannot be launched by an icicle charge.
        wallPending = null;
        base.ChargeBegin(data);
    }

    protected override void Launch()
    {
        float[] wall = wallPending;
        // Consumed once. A second Launch without a new ChargeBegin fires icicles.
        wallPending = null;
        if (!IsWall(wall))
        {
            base.Launch();
            return;
        }
        // A random conjure sound as the creak, or none if there are no sounds.
        Sound creak = conjureSounds != null && conjureSounds.Length > 0
            ? conjureSounds[UnityEngine.Random.Range(0, conjureSounds.Length)] : null;
        IceWall.Spawn(new Vector3(wall[1], wall[2], wall[3]), wall[4], creak, crashSound);
        if (HeldByLocal)
        {
            // Only the local holder disarms. Other clients learn of it through the state RPC.
            arming.Disarm();
        }
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        float raise = arming != null ? arming.Progress(HeldByLocal, Holder != null) : 0f;
        // The aura appears once arming starts.
        if (raise > 0f || Armed)
        {
            if (aura == null)
            {
                // Created once, the first time arming shows progress, then reused.
                aura = StaffAura.Create(Tip, StaffAura.Frost, armSound, ArmFlashDelay,
                    Settings.FrostStaffChargeUpSeconds.Value);
            }
        }
        if (aura != null)
        {
            aura.SetState(raise, Armed);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        arming?.Destroy();
        if (aura != null)
        {
            Destroy(aura.gameObject);
        }
    }
}

/// <summary>
/// A placement marker outlining the ice wall's footprint on the floor: two rectangles
/// drawn by line renderers, the outer one pulsing slightly.
/// </summary>
internal class WallMarker : FloorMarker
{

    internal static WallMarker Create()
    {
        var go = new GameObject("HWP Ice Wall Marker");
        var wm = go.AddComponent<WallMarker>();
        wm.outline = wm.Line("Outline", 4, 0.045f, new Color(0.55f, 0.92f, 1f, 0.95f));
        wm.inner = wm.Line("Inner", 4, 0.018f, new Color(0.8f, 0.97f, 1f, 0.45f));
        go.SetActive(false);
        return wm;
    }

    private LineRenderer outline;
    private LineRenderer inner;
    private float age;

    internal override void Show(Vector3 point, Vector3 normal, float yaw)
    {
        Appear();
        transform.SetPositionAndRotation(
            point + Vector3.up * 0.03f,
            Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f));
        float halfLength = Settings.FrostStaffWallLength.Value * 0.5f;
        float halfThickness = Settings.FrostStaffWallThickness.Value * 0.5f;
        float pulse = 1f + 0.02f * Mathf.Sin(age * 6f);
        // Length 4 and thickness 1 give an outer rectangle of half-size 2 × 0.5, breathing by ±2%.
        Corners(outline, halfLength * pulse, halfThickness * pulse);
        // The inner rectangle is inset 0.08 on each side, with its half-thickness kept at least
        // 0.02 so thin walls still show it.
        Corners(inner, halfLength - 0.08f, Mathf.Max(0.02f, halfThickness - 0.08f));
    }

    private static void Corners(LineRenderer lr, float x, float y)
    {
        lr.SetPosition(0, new Vector3(-x, -y, 0f));
        lr.SetPosition(1, new Vector3(x, -y, 0f));
        lr.SetPosition(2, new Vector3(x, y, 0f));
        lr.SetPosition(3, new Vector3(-x, y, 0f));
    }

    private void Update()
    {
        age += Time.deltaTime;
    }
}
