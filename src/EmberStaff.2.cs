using System.Collections;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

/// <summary>The Ember Staff — a magic staff that charges a volley of fireballs and throws them one after
/// another. Once armed by aiming, the charge casts an inferno at the marked floor spot instead. Aim
/// and charging are shared with ChargedWand; this class owns the fireballs and the staff's look and
/// voice.</summary>
public class EmberStaff : ChargedWand
{
    internal static readonly Color Ember = new Color(1f, 0.3f, 0.04f);
    private const float InfernoChargeSeconds = 0.4f;

    protected override Color TipColor => EmberWand.Red;
    protected override Color TipDarkColor => EmberWand.DarkRed;
    /// <summary>
    /// The inferno charge runs on its own short fixed time; an ordinary volley uses the configured
    /// charge time. Both read the current plan, so pending must be set before the charge ticks.
    /// </summary>
    protected override float ChargeSeconds => IsInferno(pending) ? InfernoChargeSeconds : Settings.StaffChargeSeconds.Value;
    protected override string ChargeLines => Settings.StaffVoiceLines.Value;
    protected override string LinesFor(float[] data) => IsInferno(data) ? Settings.StaffReleaseLine.Value : ChargeLines;
    protected override Vector3 TipLocalPosition => WandBuilder.StaffShape.Tip;

    // Armed, the tip burns brighter.
    protected override float ReadyGlow => Armed ? 2.4f : 1f;

    private const float GrowSize = 0.6f;

    private float[] pending;
    private FireballFx[] growing;   // the small fireball(s) that grow in your hand
    private FireballFx[] waiting;   // left in your hand (the grown fireballs), thrown one per volley
    private Sound whoosh;
    private Sound infernoCast;
    private Sound infernoBurn;
    private StaffArming arming;
    private StaffAura aura;
    private Sound armSound;       // played when the staff arms
    private const float ArmFlashDelay = 0.8f;

    /// <summary>
    /// An inferno plan is flagged by a first element above 0.5 and needs at least four values: the
    /// flag plus the x, y, z of the floor spot. A plain volley plan of one zero never matches.
    /// </summary>
    private static bool IsInferno(float[] d) => d != null && d.Length >= 4 && d[0] > 0.5f;
    /// <summary>
    /// Arming is only consulted while someone holds the staff, and only the local holder's view
    /// matters for it.
    /// </summary>
    private bool Armed => arming != null && arming.Armed(HeldByLocal, Holder != null);

    protected override void Awake()
    {
        base.Awake();
        whoosh = MakeSound(WandBuilder.WhooshClip, GrowSize);
        infernoCast = MakeSound("inferno_cast.pcm", 0.9f);
        infernoBurn = MakeSound("inferno_burn.pcm", 0.75f);
        armSound = MakeSound("staff_arm_fire.pcm", 0.8f);
        // The ring is made lazily through this factory so it reads the ring radius setting when it
        // is first needed.
        arming = new StaffArming(() => InfernoRing.Create(Settings.StaffRingRadius.Value));
    }

    protected override void Update()
    {
        base.Update();
        bool changed = arming.Update(HeldByLocal, HolderPitch, HolderView, PhysGrabObject, Holder,
            Settings.StaffLookUpAngle.Value, Settings.StaffCastRange.Value, Settings.StaffChargeUpSeconds.Value);
        // The charge-up line is said on the frame arming starts, even when no state change is
        // reported.
        if (arming.ChargeStarted) Say(Settings.StaffChargeUpLine.Value);
        // The host is told only when the arming state changed, which keeps the RPC traffic to
        // state changes.
        if (!changed) return;
        try { photonView.RPC(nameof(HWPStaffStateRPC), RpcTarget.MasterClient, arming.State()); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Ember Staff state report failed: {e}"); }
    }

    [Photon.Pun.PunRPC]
    public void HWPStaffStateRPC(float[] state, Photon.Pun.PhotonMessageInfo info)
    {
        PlayerAvatar sender = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        // Only the current holder's report is taken, so a stale or foreign sender cannot arm the
        // staff.
        if (sender == null || sender != Holder) return;
        arming.Receive(state);
    }

    protected override float[] HostChargeData()
    {
        // With no holder nothing is cast; returning null makes HostTriggerPulled start no charge.
        if (Holder == null) return null;
        float[] state = arming.HostState(HeldByLocal);
        if (state != null && state[0] > 0.5f)   // armed: cast an inferno
        {
            // An armed staff aimed off the floor casts nothing at all rather than falling back to
            // a volley.
            if (state[1] < 0.5f)   // not aimed at the floor — don't cast
            {
                Plugin.Log.LogInfo("Ember Staff: inferno ready, but not aimed at the floor.");
                return null;
            }
            Plugin.Log.LogInfo($"Ember Staff: inferno at ({state[2]:0.0}, {state[3]:0.0}, {state[4]:0.0}).");
            // The plan layout is flag, then x, y, z: for example { 1, 2.0, 0.0, -3.5 } places the
            // inferno at (2.0, 0.0, -3.5).
            return new float[] { 1, state[2], state[3], state[4] };
        }
        // A one-element array of zero is a non-null plan that IsInferno rejects, so it means an
        // ordinary volley.
        return new float[1];   // ordinary volley
    }

    protected override void ChargeBegin(float[] data)
    {
        // Kept so Launch and ChargeSeconds see the plan this charge began with.
        pending = data;
        ClearGrowing();
        // An inferno drains at least one full bar and more when configured; a volley always drains
        // one.
        if (gun != null) gun.batteryDrainFullBars = IsInferno(data)
            ? Mathf.Max(1, Settings.StaffInfernoBatteryBars.Value)
            : 1;
        if (IsInferno(data)) return;
        // At least one fireball is grown even when the setting is zero or negative.
        int count = Mathf.Max(1, Settings.StaffFireballs.Value);
        growing = new FireballFx[count];
        for (int i = 0; i < count; i++)
        {
            growing[i] = FireballFx.Create("HWP Staff Fireball (charging)", VolleySpot(i, count), Tip.rotation, false);
            growing[i].Size = 0.04f;
        }
    }

    /// <summary>Where the i-th fireball of an n-fireball volley is drawn — one alone sits up front, several sit in a circle.</summary>
    private Vector3 VolleySpot(int i, int n)
    {
        Transform t = Tip;
        if (n == 1) return t.position + t.forward * 0.16f;
        // The first spot starts at the top (90°) and the rest are spread evenly: with three
        // fireballs they sit at 90°, 210° and 330° around the tip.
        float angle = (Mathf.PI / 2f) + i * Mathf.PI * 2f / n;
        return t.position + t.forward * 0.14f + (t.right * Mathf.Cos(angle) + t.up * Mathf.Sin(angle)) * 0.11f;
    }

    protected override void ChargeTick(float progress, float elapsed)
    {
        if (growing == null) return;
        for (int i = 0; i < growing.Length; i++)
        {
            if (growing[i] == null) continue;
            // Fireballs grow from 0.04 to 0.6 as progress goes from 0 to 1; halfway they are 0.32.
            growing[i].Size = Mathf.Lerp(0.04f, GrowSize, progress);
            growing[i].transform.SetPositionAndRotation(VolleySpot(i, growing.Length), Tip.rotation);
        }
    }

    /// <summary>
    /// Clearing here destroys the grown fireballs only if Launch has not already handed them over
    /// to waiting.
    /// </summary>
    protected override void ChargeEnd() => ClearGrowing();

    protected override void Launch()
    {
        float[] data = pending;
        // The plan is taken once, so a second Launch without a new charge does nothing.
        pending = null;
        if (data == null || data.Length < 1) return;
        // Only the holder's client disarms, since arming is the holder's local state.
        if (IsInferno(data)) { Inferno.Spawn(new Vector3(data[1], data[2], data[3]), IsHost, infernoCast, infernoBurn); if (HeldByLocal) arming.Disarm(); return; }   // inferno at the floor

        // Fireballs still waiting from a volley in progress are dropped before the new ones take
        // their place.
        ClearWaiting();
        waiting = growing;             // hand the grown ones over and throw them one per volley
        growing = null;
        // Without grown fireballs (for example when the charge visuals failed) the volley still
        // throws the configured count from the volley spots.
        StartCoroutine(Volley(waiting != null ? waiting.Length : Mathf.Max(1, Settings.StaffFireballs.Value)));
    }

    /// <summary>Throws the held fireballs one at a time — each appears where its small fireball was.</summary>
    private IEnumerator Volley(int n)
    {
        for (int i = 0; i < n; i++)
        {
            // No wait before the first throw; a negative gap setting is treated as zero.
            if (i > 0) yield return new WaitForSeconds(Mathf.Max(0f, Settings.StaffVolleyGap.Value));
            // The index is bounds-checked because waiting can be cleared or replaced by a later
            // Launch while this coroutine waits.
            FireballFx held = waiting != null && i < waiting.Length ? waiting[i] : null;
            Vector3 spawn = held != null ? held.transform.position : VolleySpot(i, n);
            if (held != null)
            {
                Object.Destroy(held.gameObject);
                waiting[i] = null;
            }
            int id = NextId();
            // Each fireball gets its own id so its impact can be replayed and matched on every
            // peer.
            Fireball ball = Fireball.Spawn(this, id, spawn, Tip.rotation, IsHost);
            if (ball != null) Track(id, ball.gameObject);
            PlayAt(whoosh, null, spawn);
        }
        // The coroutine clears waiting when it ends, which also drops any array a newer Launch put
        // there.
        waiting = null;
    }

    protected override void ImpactEffect(Vector3 position) => Fireball.Explode(position);

    protected override void LateUpdate()
    {
        base.LateUpdate();
        if (waiting != null)   // fireballs still in hand follow the tip
            for (int i = 0; i < waiting.Length; i++)
                if (waiting[i] != null)
                {
                    // Held fireballs stay at full size and are re-placed after the base update so
                    // they track the moving tip.
                    waiting[i].Size = GrowSize;
                    waiting[i].transform.SetPositionAndRotation(VolleySpot(i, waiting.Length), Tip.rotation);
                }
        float armingProgress = arming != null ? arming.Progress(HeldByLocal, Holder != null) : 0f;
        // The aura is created on the first frame arming shows progress and is kept afterwards.
        if (armingProgress > 0f || Armed)
            if (aura == null) aura = StaffAura.Create(Tip, StaffAura.Ember, armSound, ArmFlashDelay, Settings.StaffChargeUpSeconds.Value);
        if (aura != null) aura.SetState(armingProgress, Armed);
    }

    private void ClearGrowing()
    {
        if (growing != null) foreach (FireballFx f in growing) if (f != null) Object.Destroy(f.gameObject);
        growing = null;
    }

    private void ClearWaiting()
    {
        if (waiting != null) foreach (FireballFx f in waiting) if (f != null) Object.Destroy(f.gameObject);
        waiting = null;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        ClearGrowing();
        ClearWaiting();
        arming?.Destroy();
        // The aura is a separate object, not a child, so it has to be destroyed explicitly.
        if (aura != null) Object.Destroy(aura.gameObject);
    }
}

/// <summary>The Ember Staff's floor marker — two flat concentric rings lying on the floor where the
/// inferno will land; the outer one pulses, the inner one turns.</summary>
internal class InfernoRing : FloorMarker
{
    private const int Segments = 64;   // 360°/64 = 5.625°

    private LineRenderer outer;   // the full ring, 64 points = 360°
    private LineRenderer inner;   // 64 points = 360°
    private float age;
    private float radius;

    internal static InfernoRing Create(float radius)
    {
        var go = new GameObject("HWP Inferno Ring");
        var o = go.AddComponent<InfernoRing>();
        o.radius = radius;
        o.outer = o.Line("Outer", Segments, 0.045f, new Color(1f, 0.45f, 0.08f, 0.95f));
        o.inner = o.Line("Inner", Segments, 0.018f, new Color(1f, 0.75f, 0.3f, 0.5f));
        go.SetActive(false);
        return o;
    }

    internal override void Show(Vector3 point, Vector3 normal, float yaw)
    {
        Appear();
        // Lifted slightly along the normal so the rings do not flicker into the floor; the rings
        // lie in the local XY plane facing the normal.
        transform.SetPositionAndRotation(point + normal * 0.03f, Quaternion.LookRotation(normal));
        // The outer ring pulses by ±3% of its radius, about once a second.
        float pulse = 1f + 0.03f * Mathf.Sin(age * 6f);
        for (int i = 0; i < Segments; i++)
        {
            float a = i * Mathf.PI * 2f / Segments;
            outer.SetPosition(i, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * radius * pulse);
            // The inner ring turns at 0.8 radians per second and sits at 86% of the radius.
            float b = a + age * 0.8f;
            inner.SetPosition(i, new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0f) * (radius * 0.86f));
        }
    }

    private void Update() => age += Time.deltaTime;
}
