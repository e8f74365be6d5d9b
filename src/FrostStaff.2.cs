using System.IO;
using UnityEngine;

namespace TaldaRo;

// Frost staff: same shape as the ice wand – cosmetic until charged, then icicle
// volley – plus an armed trigger that raises an immovable ice wall at the
// floor under your crosshair instead.
public class FrostStaff : FrostWand
{
    protected override Vector3 TipLocalPosition => WandBuilder.StaffShape.Tip;

    protected override string ChargeLines => Settings.FrostStaffVoiceLines.Value;

    // The wall gets its own release line; an icicle burst keeps this one.
    protected override string LinesFor(float[] data) =>
        IsWall(data) ? Settings.FrostStaffReleaseLine.Value : ChargeLines;
    protected override int IcicleCount => Mathf.Max(1, Settings.FrostStaffIcicles.Value);
    internal override int IcicleDamage => Settings.FrostStaffIcicleDamage.Value;
    protected override int IciclesAtOnce => Mathf.Max(1, Settings.FrostStaffIciclesAtOnce.Value);
    protected override float Interval => Mathf.Max(0.05f, Settings.FrostStaffInterval.Value);
    protected override float LaunchDelay => Mathf.Max(0f, Settings.FrostStaffLaunchDelay.Value);
    // The same dim ready glow as the ice wand until the trigger is armed; then
    // it brightens.
    protected override float ReadyGlow => Armed ? 2.4f : 1f;

    private StaffArming arming;
    // The wall data of a charge that has begun, set in ChargeBegin and read
    // back in Launch.
    private float[] wallPending;
    private StaffAura aura;
    private Sound armSound;
    private const float ArmFlashDelay = 0.4f;

    private bool Armed => arming != null &&
        arming.Armed(HeldByLocal, (Object)Holder != (Object)null);

    // Wall shots travel as 5 floats led by a negative tag.
    private static bool IsWall(float[] d) => d != null && d.Length >= 5 && d[0] < -0.5f;

    protected override void Awake()
    {
        base.Awake();
        arming = new StaffArming(() => WallMarker.Create());
        armSound = MakeSound("staff_arm_ice.pcm", 0.8f);
    }

    protected override void Update()
    {
        base.Update();

        // Whoever holds the staff works the hold.
        bool changed = arming.Update(HeldByLocal, HolderPitch, HolderView, PhysGrabObject,
            Holder, Settings.FrostStaffLookUpAngle.Value,
            Settings.FrostStaffWallRange.Value, Settings.FrostStaffChargeUpSeconds.Value);

        // Said once each time a charge-up begins, since ChargeStarted is read every frame.
        if (arming.ChargeStarted)
            ChargedWand.Say(Settings.FrostStaffChargeUpLine.Value);

        // The holder reports a changed arming state to the others.
        if (changed)
        {
            try
            {
                photonView.RPC(nameof(HWPFrostStaffStateRPC), Photon.Pun.RpcTarget.Others,
                    new object[] { arming.State() });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Frost Staff state report failed: {ex}");
            }
        }
    }

    // Holder → others: the staff's arming state, from which the host aims the
    // wall. Only the current holder is listened to.
    [Photon.Pun.PunRPC]
    public void HWPFrostStaffStateRPC(float[] state, Photon.Pun.PhotonMessageInfo info)
    {
        var sender = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        // State from anyone but the current holder, including a former holder's late packet, is
        // ignored.
        if (sender == null || sender != Holder) return;
        arming.Receive(state);
    }

    protected override float[] HostChargeData()
    {
        if ((Object)Holder == (Object)null) return null;
        float[] own = arming.HostState(HeldByLocal);
        // Host-side arming state: [0] is armed, [1] is aimed at floor, [2..4] the wall point, [5]
        // its facing in degrees; the wire form drops the floor flag and leads with -1 so IsWall
        // can tell it from an icicle charge.
        if (own != null && own[0] > 0.5f)
        {
            if (own[1] < 0.5f)
            {
                Plugin.Log.LogInfo("Frost Staff: ice wall ready, but not aimed at the floor.");
                // Armed but not aimed at the floor: returning null here keeps the icicle fallback
                // from firing either.
                return null;
            }
            Plugin.Log.LogInfo($"Frost Staff: ice wall at ({own[2]:0.0}, {own[3]:0.0}, {own[4]:0.0}), facing {own[5]:0}°.");
            // For example, own = {1, 1, 2.0, 0.0, 5.5, 90} becomes {-1, 2.0, 0.0, 5.5, 90}, which
            // IsWall accepts.
            return new[] { -1f, own[2], own[3], own[4], own[5] };
        }
        return base.HostChargeData();
    }

    protected override void ChargeBegin(float[] data)
    {
        if (gun != null)
            gun.batteryDrainFullBars = IsWall(data) ? Mathf.Max(1, Settings.FrostStaffWallBatteryBars.Value) : 1;

        if (IsWall(data))
        {
            // Built in Launch, where the conjure sound plays.
            wallPending = data;
            return;
        }
        // Cleared so a stale wall from an earlier charge can't hijack this icicle volley's Launch.
        wallPending = null;
        base.ChargeBegin(data);
    }

    protected override void Launch()
    {
        // Read and cleared first, so each pending wall is built at most once even if Launch runs
        // again.
        float[] wall = wallPending;
        wallPending = null;
        if (!IsWall(wall))
        {
            base.Launch();
            return;
        }

        // With no conjure sounds loaded, the wall still rises, only without that sound.
        Sound conjure = conjureSounds != null && conjureSounds.Length > 0
            ? conjureSounds[Random.Range(0, conjureSounds.Length)] : null;
        IceWall.Spawn(new Vector3(wall[1], wall[2], wall[3]), wall[4], conjure, crashSound);
        // The charge has ended and the trigger spends itself; the next hold brings it back.
        if (HeldByLocal) arming.Disarm();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        float progress = arming != null ? arming.Progress(HeldByLocal, (Object)Holder != (Object)null) : 0f;
        // The aura is built lazily on first charge progress or arming, then kept and only updated.
        if ((progress > 0f || Armed) && aura == null)
            aura = StaffAura.Create(Tip, StaffAura.Frost, armSound, ArmFlashDelay,
                Settings.FrostStaffChargeUpSeconds.Value);
        if (aura != null) aura.SetState(progress, Armed);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Arming owns the floor marker it created, so it has to be destroyed along with the staff.
        arming?.Destroy();
        if (aura != null) Object.Destroy(aura.gameObject);
    }
}

// The dashed rectangle the frost staff shows on the floor where its wall will
// rise: square on the floor, the wall's length by its thickness, turned to its
// facing.
internal class WallMarker : FloorMarker
{
    private LineRenderer outline, inner;
    private float age;

    internal static WallMarker Create()
    {
        var go = new GameObject("HWP Ice Wall Marker");
        var m = go.AddComponent<WallMarker>();
        m.outline = m.Line("Outline", 4, 0.045f, new Color(0.55f, 0.92f, 1f, 0.95f));
        m.inner = m.Line("Inner", 4, 0.018f, new Color(0.8f, 0.97f, 1f, 0.45f));
        go.SetActive(false);
        return m;
    }

    // The marker lies flat by construction, so the floor's normal has no part to play.
    internal override void Show(Vector3 point, Vector3 normal, float yaw)
    {
        Appear();
        // Lifted 3 cm off the floor so the lines don't z-fight with it; the 90° pitch lays the
        // XY-drawn rectangle flat, then the yaw turns it.
        transform.SetPositionAndRotation(point + Vector3.up * 0.03f,
            Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f));

        // Half extents, since Corners draws around the centre: a 3 m wall gives x = 1.5.
        float x = Settings.FrostStaffWallLength.Value * 0.5f;
        float y = Settings.FrostStaffWallThickness.Value * 0.5f;
        // Tiny breathing, so the outline reads as live.
        float pulse = 1f + 0.02f * Mathf.Sin(age * 6f);
        Corners(outline, x * pulse, y * pulse);
        // The inner line sits 8 cm in from the outline; its half-thickness is floored at 2 cm so a
        // thin wall doesn't make it collapse or flip.
        Corners(inner, x - 0.08f, Mathf.Max(0.02f, y - 0.08f));
    }

    private static void Corners(LineRenderer lr, float x, float y)
    {
        lr.SetPosition(0, new Vector3(-x, -y, 0f));
        lr.SetPosition(1, new Vector3(x, -y, 0f));
        lr.SetPosition(2, new Vector3(x, y, 0f));
        lr.SetPosition(3, new Vector3(-x, y, 0f));
    }

    private void Update() { age += Time.deltaTime; }
}
