using System;
using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// Ember Staff — charge it for a volley of fireballs. Armed while aimed at a
/// floor or a wall, the charge instead raises an inferno at that spot, its fire
/// spreading outward from the surface: up from a floor, sideways off a wall.
/// </summary>
public class EmberStaff : ChargedWand
{
    internal static readonly Color Ember = new(1f, 0.3f, 0.04f);

    /// <summary>An inferno's own short charge. Fixed in code, so an old config can't cancel it.</summary>
    private const float InfernoChargeSeconds = 0.4f;

    /// <summary>How big the growing fireballs get by the time they leave.</summary>
    private const float GrowSize = 0.6f;

    // the pending charge — fireball volley, or an inferno's seal point
    private float[] pending;

    private FireballFx[] growing;
    private FireballFx[] waiting;   // grown fireballs, hanging, until the volley fires them
    private Sound whoosh;
    private Sound infernoCast;
    private Sound infernoBurn;      // the inferno's roar
    private Sound fireSound;        // the fireballs' impact
    private StaffArming arming;
    private StaffAura aura;
    private Sound armSound;
    private const float ArmFlashDelay = 0.8f;

    protected override Color TipColor => EmberWand.Red;
    protected override Color TipDarkColor => EmberWand.DarkRed;
    /// <summary>
    /// This reads pending, so the short inferno charge applies only once ChargeBegin has stored the
    /// inferno data.
    /// </summary>
    protected override float ChargeSeconds =>
        IsInferno(pending) ? InfernoChargeSeconds : Settings.StaffChargeSeconds.Value;

    protected override string ChargeLines => Settings.StaffVoiceLines.Value;

    protected override string LinesFor(float[] data) =>
        IsInferno(data) ? Settings.StaffReleaseLine.Value : ChargeLines;
    protected override Vector3 TipLocalPosition => WandBuilder.StaffShape.Tip;
    protected override float ReadyGlow => Armed ? 2.4f : 1f;

    /// <summary>
    /// Only data with at least four entries and a first entry above 0.5 counts as an inferno. The
    /// one-entry fireball data never qualifies, whatever its first value.
    /// </summary>
    private static bool IsInferno(float[] d) => d is { Length: >= 4 } && d[0] > 0.5f;

    /// <summary>Whether the staff is armed for an inferno.</summary>
    private bool Armed => arming != null &&
        arming.Armed(HeldByLocal, Holder != null);

    protected override void Awake()
    {
        base.Awake();
        whoosh = MakeSound(WandBuilder.WhooshClip, 0.6f);
        infernoCast = MakeSound("inferno_cast.pcm", 0.9f);
        infernoBurn = MakeSound("inferno_burn.pcm", 0.75f);
        fireSound = MakeSound("inferno_burn.pcm", 0.4f);
        armSound = MakeSound("staff_arm_fire.pcm", 0.8f);
        arming = new StaffArming(() => InfernoRing.Create(Settings.StaffInfernoRadius.Value),
            true);
    }

    protected override void Update()
    {
        base.Update();

        bool changed = arming.Update(HeldByLocal, HolderPitch, HolderView,
            PhysGrabObject, Holder, Settings.StaffLookUpAngle.Value, Settings.StaffCastRange.Value,
            Settings.StaffChargeUpSeconds.Value);
        if (arming.ChargeStarted)
            Say(Settings.StaffChargeUpLine.Value);

        if (!changed) return;
        try
        {
            photonView.RPC(nameof(HWPStaffStateRPC), RpcTarget.Others, (object)arming.State());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Ember Staff state report failed: {e}");
        }
    }

    [PunRPC]
    public void HWPStaffStateRPC(float[] state, PhotonMessageInfo info)
    {
        var sender = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        // State is taken only from the player holding this staff. Reports from anyone else, or
        // from a sender who can't be resolved, are dropped.
        if (sender == null || sender != Holder) return;
        arming.Receive(state);
    }

    protected override float[] HostChargeData()
    {
        if (Holder == null) return null;
        float[] state = arming.HostState(HeldByLocal);
        // In the host state, [0] above 0.5 means armed, [1] above 0.5 means aimed at a surface,
        // and [2..4] is the aimed point.
        if (state != null && state[0] > 0.5f)
        {
            // Must be aimed at the floor or a wall.
            if (state[1] < 0.5f)
            {
                Plugin.Log.LogInfo("Ember Staff: inferno ready, but not aimed at the floor or a wall.");
                return null;
            }
            Vector3 surface = StaffArming.NormalOf(state);
            // A normal with y of at least 0.7 is logged as floor, anything lower as wall. This
            // affects only the log text.
            Plugin.Log.LogInfo($"Ember Staff: inferno at ({state[2]:0.0}, {state[3]:0.0}, {state[4]:0.0}), {(surface.y >= 0.7f ? "on the floor" : "on a wall")}.");
            // [0] = 1 for the inferno; [1..3] = where it stands; [4..6] = the
            // surface's outward normal — up for a floor, sideways for a wall.
            return new[] { 1f, state[2], state[3], state[4], surface.x, surface.y, surface.z };
        }
        // The single zero keeps IsInferno false, because the array is shorter than four.
        return new float[1];    // 0 = fireballs
    }

    protected override void ChargeBegin(float[] data)
    {
        pending = data;
        ClearGrowing();
        if (gun != null)
            gun.batteryDrainFullBars = IsInferno(data)
                ? Mathf.Max(1, Settings.StaffInfernoBatteryBars.Value) : 1;
        // An inferno leaves growing null, so ChargeTick and the volley hand-off have nothing to
        // move.
        if (IsInferno(data)) return;    // the seal burst doesn't grow anything

        // A setting of zero or below still gives one fireball.
        int n = Mathf.Max(1, Settings.StaffFireballs.Value);
        growing = new FireballFx[n];
        for (int i = 0; i < n; i++)
        {
            growing[i] = FireballFx.Create("HWP Staff Fireball (charging)",
                VolleySpot(i, n), Tip.rotation, false);
            growing[i].Size = 0.04f;
        }
    }

    /// <summary>Each fireball's own place on a ring in front of the tip; a lone
    /// one sits straight ahead.</summary>
    private Vector3 VolleySpot(int i, int n)
    {
        Transform tip = Tip;
        if (n == 1) return tip.position + tip.forward * 0.16f;
        // The ring starts at the top and goes round evenly. For n = 3, the angles are 90°, 210°
        // and 330°, each 0.11 from a point 0.14 ahead of the tip.
        float a = Mathf.PI / 2 + i * Mathf.PI * 2 / n;
        return tip.position + tip.forward * 0.14f
            + (tip.right * Mathf.Cos(a) + tip.up * Mathf.Sin(a)) * 0.11f;
    }

    protected override void ChargeTick(float progress, float elapsed)
    {
        if (growing == null) return;
        for (var i = 0; i < growing.Length; i++)
        {
            if (growing[i] == null) continue;
            growing[i].Size = Mathf.Lerp(0.04f, GrowSize, progress);
            growing[i].transform.SetPositionAndRotation(
                VolleySpot(i, growing.Length), Tip.rotation);
        }
    }

    protected override void ChargeEnd() => ClearGrowing();

    protected override void Launch()
    {
        var d = pending;
        // Clearing pending before use means a second Launch without a new ChargeBegin returns at
        // once.
        pending = null;
        if (d is not { Length: >= 1 }) return;

        if (IsInferno(d))
        {
            // Fire outward from the surface: up the floor, or sideways off a wall.
            Vector3 outward = d.Length >= 7 ? new Vector3(d[4], d[5], d[6]) : Vector3.up;
            Inferno.Spawn(new Vector3(d[1], d[2], d[3]), outward, IsHost, infernoCast, infernoBurn);
            // Only the holder's client clears its arming. Other clients keep what they were sent.
            if (HeldByLocal) arming.Disarm();
            return;
        }

        // Hanging fireballs left from an earlier volley are destroyed before the new ones take
        // their place.
        ClearWaiting();
        waiting = growing;
        growing = null;
        // If nothing grew, the count comes from the setting and each shot starts at its ring spot.
        StartCoroutine(Volley(waiting != null ? waiting.Length : Mathf.Max(1, Settings.StaffFireballs.Value)));
    }

    /// <summary>
    /// Fires the volley one fireball at a time, a gap apart, each from where its
    /// grown fireball hung.
    /// </summary>
    private IEnumerator Volley(int n)
    {
        for (var i = 0; i < n; i++)
        {
            // The first shot goes at once. A negative gap is treated as zero.
            if (i > 0) yield return new WaitForSeconds(Mathf.Max(0f, Settings.StaffVolleyGap.Value));
            FireballFx grown = waiting != null && i < waiting.Length ? waiting[i] : null;
            // The position is read before the grown fireball is destroyed.
            Vector3 at = grown != null ? grown.transform.position : VolleySpot(i, n);

            if (grown != null)
            {
                Destroy(grown.gameObject);
                // Nulling the slot keeps LateUpdate and ClearWaiting from touching a destroyed
                // object.
                waiting[i] = null;
            }
            int id = NextId();
            Fireball shot = Fireball.Spawn(this, id, at, Tip.rotation, IsHost);
            if (shot != null) Track(id, shot.gameObject);
            PlayAt(whoosh, null, at);
        }
        waiting = null;
    }

    protected override void ImpactEffect(Vector3 position) => Fireball.Explode(position, fireSound);

    protected override void LateUpdate()
    {
        base.LateUpdate();
        // Hanging fireballs stay full size and follow the tip every frame until fired.
        if (waiting != null)
        {
            for (var i = 0; i < waiting.Length; i++)
            {
                if (waiting[i] != null)
                {
                    waiting[i].Size = GrowSize;
                    waiting[i].transform.SetPositionAndRotation(
                        VolleySpot(i, waiting.Length), Tip.rotation);
                }
            }
        }

        float progress = arming != null ? arming.Progress(HeldByLocal, Holder != null) : 0f;
        if (progress > 0f || Armed)
        {
            // The aura is made on first need and then kept, so SetState runs every later frame,
            // even after arming drops back to zero.
            if (aura == null)
                aura = StaffAura.Create(Tip, StaffAura.Ember, armSound, ArmFlashDelay,
                    Settings.StaffChargeUpSeconds.Value);
        }
        if (aura != null) aura.SetState(progress, Armed);
    }

    private void ClearGrowing()
    {
        if (growing == null) return;
        foreach (FireballFx f in growing)
            if (f != null) Destroy(f.gameObject);
        growing = null;
    }

    private void ClearWaiting()
    {
        if (waiting == null) return;
        foreach (FireballFx f in waiting)
            if (f != null) Destroy(f.gameObject);
        waiting = null;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        ClearGrowing();
        ClearWaiting();
        arming?.Destroy();
        if (aura != null) Destroy(aura.gameObject);
    }
}

/// <summary>
/// The inferno's marker while the staff is arming — two rings of fire on the
/// surface, sized from the staff's own setting.
/// </summary>
internal class InfernoRing : FloorMarker
{
    private const int Segments = 64;

    private LineRenderer outer;
    private LineRenderer inner;
    private float age;
    private float radius;

    internal static InfernoRing Create(float radius)
    {
        var ring = new GameObject("HWP Inferno Ring");
        var marker = ring.AddComponent<InfernoRing>();
        marker.radius = radius;
        marker.outer = marker.Line("Outer", Segments, 0.045f, new Color(1f, 0.45f, 0.08f, 0.95f));
        marker.inner = marker.Line("Inner", Segments, 0.018f, new Color(1f, 0.75f, 0.3f, 0.5f));
        ring.SetActive(false);
        return marker;
    }

    internal override void Show(Vector3 point, Vector3 normal, float yaw)
    {
        Appear();
        // The ring is lifted 0.03 off the surface, and its local XY plane is turned to face along
        // the normal, so it lies flat on floor or wall.
        transform.SetPositionAndRotation(point + normal * 0.03f, Quaternion.LookRotation(normal));

        // The outer ring breathes by ±3% at 6 radians per second.
        float pulse = 1f + 0.03f * Mathf.Sin(age * 6f);
        for (var i = 0; i < Segments; i++)
        {
            float a = i * Mathf.PI * 2 / Segments;
            outer.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius * pulse);
            float b = a + age * 0.8f;   // the inner ring turns slowly
            // The inner ring is 86% of the radius and does not pulse.
            inner.SetPosition(i, new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0f) * radius * 0.86f);
        }
    }

    private void Update() => age += Time.deltaTime;
}
