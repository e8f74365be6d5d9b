using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace TaldaRo;

/// <summary>
/// Healing Wand - a lime wand with a quick charge. Casts, resolved by the host from the
/// caster's aim:
///   looking up past the angle in its settings - a healing cylinder at the caster
///   otherwise, aimed at another player in the look cone - a beam that heals them
///   otherwise - a miss beam to where the look ends
/// A miss, or a beam at someone already at full health, uses no battery. A remote caster
/// reports its aim ~10 times a second; the host goes by that report while it is fresh.
/// </summary>
public class HealingWand : ChargedWand
{
    internal static readonly Color Lime = new Color(0.45f, 1f, 0.15f);

    const float CastSeconds = 0.15f;
    const float AimConeDegrees = 12f; // half-angle of the look cone that picks a player
    static readonly FieldInfo HealthField = AccessTools.Field(typeof(PlayerHealth), "health");
    static readonly FieldInfo MaxHealthField = AccessTools.Field(typeof(PlayerHealth), "maxHealth");

    /// <summary>
    /// The first value is the kind: 0 beam at a player, 1 cylinder, 2 miss. It is tested with 0.5
    /// and 1.5 limits because it travels as a float.
    /// </summary>
    float[] cast;             // resolved on cast start: {0, photonViewID} | {1, x, y, z} | {2, x, y, z}
    Sound beamSound, areaSound;
    Transform aura;           // the soft light at the tip of the wand, shown when pitched up
    ParticleSystem auraSparkles;
    SoftGlow auraHalo;
    float auraAmount;
    float[] reportedAim;      // the aim a remote caster reports (target, cylinder spot or miss point)
    float nextReport;
    const float ReportInterval = 0.1f;
    const float ReportMaxAge = 0.6f;

    internal const string BeamChimeFile = "heal_chime_1.pcm";
    internal const string AreaChimeFile = "heal_chime_2.pcm";

    protected override Color TipColor => Lime;
    /// <summary>
    /// This multiplies alpha too, so the dark tip is also more see-through.
    /// </summary>
    protected override Color TipDarkColor => Lime * 0.35f;
    protected override float ChargeSeconds => CastSeconds;
    protected override string ChargeLines => Settings.HealChargeLines.Value;
    protected override Vector3 TipLocalPosition => WandBuilder.TipPosition;

    // How far the caster looks up toward the cylinder angle (0 level, 1 at the angle),
    // from the caster's own look this frame.
    float LocalLookUp => Mathf.InverseLerp(0f, -Settings.HealLookUpAngle.Value, HolderPitch);

    float LookUp
    {
        get
        {
            if (Holder == null) return 0f;
            if (HeldByLocal) return LocalLookUp;
            // Without a fresh report of five values, the glow and aura treat a remote caster as
            // looking level.
            return ReportFresh && reportedAim.Length >= 5 ? reportedAim[4] : 0f;
        }
    }

    bool ReportFresh => reportedAim != null && Time.time - reportedAt <= ReportMaxAge;

    protected override float ReadyGlow => 1f + 1.2f * LookUp + (LookUp >= 1f ? 0.8f : 0f);

    /// <summary>
    /// The start value is far in the past, so no report counts as fresh before the first one
    /// arrives.
    /// </summary>
    float reportedAt = -10f;

    protected override float[] HostChargeData()
    {
        var caster = Holder;
        if (caster == null) return null;
        // The aim the wand goes by: the caster's fresh report when someone else holds it,
        // otherwise the local look.
        bool reported = !HeldByLocal && ReportFresh;
        var aim = reported ? reportedAim : Aim();
        // This returns null, so nothing is cast at all.
        if (aim == null || aim.Length < 4) { Plugin.Log.LogInfo("Healing Wand: no aim to cast with."); return null; }
        if (aim[0] < 0.5f)
        {
            var target = SemiFunc.PlayerAvatarGetFromPhotonID(Mathf.RoundToInt(aim[1]));
            if (target == null) { Plugin.Log.LogInfo($"Healing Wand: target {aim[1]} not found."); return null; }
            // A beam at a full-health player becomes kind 2, so CastUsesBattery lets it through
            // for free while it still draws a beam to their chest.
            if (IsFullHealth(target))
            {
                Plugin.Log.LogInfo($"Healing Wand: {Name(target)} is at full health (free beam).");
                var c = HealEffects.Chest(target);
                return new[] { 2f, c.x, c.y, c.z };
            }
            Plugin.Log.LogInfo($"Healing Wand: {Name(caster)} beams {Name(target)} (aim from {(reported ? "caster's report" : "host")}).");
            return new[] { 0f, aim[1] };
        }
        Plugin.Log.LogInfo(aim[0] < 1.5f
            ? $"Healing Wand: {Name(caster)} casts the healing cylinder."
            : $"Healing Wand: {Name(caster)} aimed at nobody (free beam).");
        // The lookUp value at index 4 is dropped; Launch reads only the first four.
        return new[] { aim[0], aim[1], aim[2], aim[3] };   // 1 cylinder | 2 miss
    }

    static string Name(PlayerAvatar p)
    {
        // This falls back to the object's name if the name lookup throws for any reason.
        try { return SemiFunc.PlayerGetName(p); }
        catch { return p != null ? p.name : "?"; }
    }

    static bool IsFullHealth(PlayerAvatar p)
    {
        // If a field is not found, the player is treated as not full, so the heal beam still casts
        // and uses battery.
        if (p.playerHealth == null || HealthField == null || MaxHealthField == null) return false;
        int hp = System.Convert.ToInt32(HealthField.GetValue(p.playerHealth));
        int max = System.Convert.ToInt32(MaxHealthField.GetValue(p.playerHealth));
        // A zero max counts as not full.
        return max > 0 && hp >= max;
    }

    /// <summary>
    /// {1, x, y, z, lookUp} when looking up past the settings angle, otherwise
    /// {0, viewID, 0, 0, lookUp} for an aimed player, or {2, x, y, z, lookUp} for the miss point.
    /// </summary>
    float[] Aim()
    {
        var caster = Holder;
        if (caster == null) return null;
        float lookUp = LocalLookUp;
        // Pitch at or beyond the negative angle means looking up at least that far.
        if (HolderPitch <= -Settings.HealLookUpAngle.Value)
        {
            var p = caster.transform.position + Vector3.up * 0.9f;   // the cylinder goes around the caster
            return new[] { 1f, p.x, p.y, p.z, lookUp };
        }
        var target = FindAimedPlayer(caster);
        if (target == null || target.photonView == null)
        {
            var p = MissPoint();
            return new[] { 2f, p.x, p.y, p.z, lookUp };
        }
        return new[] { 0f, target.photonView.ViewID, 0f, 0f, lookUp };
    }

    protected override void Update()
    {
        base.Update();
        // A caster holding it reports its aim ~10 times a second to the others;
        // the host casts by that report.
        if (!HeldByLocal || !SemiFunc.IsMultiplayer() || Time.time < nextReport) return;
        nextReport = Time.time + ReportInterval;
        var aim = Aim();
        if (aim == null) return;
        try { photonView.RPC(nameof(HWPHealAimRPC), RpcTarget.Others, aim); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Healing Wand aim report failed: {ex}");
            // After a failure, the next try waits 2 s instead of 0.1 s.
            nextReport = Time.time + 2f;   // don't spam a broken link
        }
    }

    [PunRPC]
    public void HWPHealAimRPC(float[] aim, PhotonMessageInfo info)
    {
        var sender = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        // A report only counts from the current holder, and with all five values, so LookUp can
        // read index 4.
        if (sender == null || sender != Holder || aim == null || aim.Length < 5) return;   // only while they hold it
        reportedAim = aim;
        reportedAt = Time.time;
    }

    /// <summary>
    /// Only kind 2 is free. Empty or null data still uses battery.
    /// </summary>
    protected override bool CastUsesBattery(float[] data) => data == null || data.Length == 0 || data[0] < 1.5f;

    /// <summary>The point where the look ray is blocked, or the beam range along it if nothing is there.</summary>
    Vector3 MissPoint()
    {
        var eye = HolderView;
        Vector3 origin = eye != null ? eye.position : Tip.position;
        Vector3 dir = eye != null ? eye.forward : Tip.forward;
        float range = Settings.HealBeamRange.Value;
        foreach (var hit in Physics.RaycastAll(origin, dir, range, SemiFunc.LayerMaskGetVisionObstruct().value, QueryTriggerInteraction.Ignore))
        {
            // Hits on the wand itself and on the caster are skipped, so the miss point is not at
            // the caster's own hand.
            if (hit.collider.GetComponentInParent<PhysGrabObject>() == PhysGrabObject) continue;
            if (Holder != null && hit.collider.GetComponentInParent<PlayerAvatar>() == Holder) continue;
            if (hit.distance < range) range = hit.distance;
        }
        return origin + dir * range;
    }

    /// <summary>
    /// The player closest to the look direction within the look cone and the beam range,
    /// when the line to them is clear or first hits that player or the wand itself.
    /// </summary>
    PlayerAvatar FindAimedPlayer(PlayerAvatar caster)
    {
        var eye = HolderView;
        Vector3 origin = eye != null ? eye.position : Tip.position;
        Vector3 dir = eye != null ? eye.forward : Tip.forward;
        float range = Settings.HealBeamRange.Value;

        int mask = SemiFunc.LayerMaskGetVisionObstruct().value;
        PlayerAvatar best = null;
        // The cone's half-angle sets the starting bar. Each accepted player lowers it, so the one
        // nearest the look line wins.
        float bestAngle = AimConeDegrees;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player == null || player == caster || player.playerHealth == null) continue;
            var pos = HealEffects.Chest(player);               // its middle, not its feet
            var to = pos - origin;
            if (to.magnitude > range) continue;
            float angle = Vector3.Angle(dir, to);
            if (angle > bestAngle) continue;
            // A player counts when nothing blocks the line, or when the first thing hit belongs to
            // that player or to this wand.
            if (!Physics.Linecast(origin, pos, out var hit, mask, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponentInParent<PlayerAvatar>() == player
                || hit.collider.GetComponentInParent<PhysGrabObject>() == PhysGrabObject)
            {
                best = player;
                bestAngle = angle;
            }
        }
        return best;
    }

    public HealingWand() { }

    // ---------- charging / casting ----------

    protected override void Awake()
    {
        base.Awake();
        beamSound = MakeSound(BeamChimeFile, 0.7f);
        areaSound = MakeSound(AreaChimeFile, 0.7f);
    }

    protected override void ChargeBegin(float[] data) => cast = data;

    protected override void ChargeTick(float progress, float elapsed) { }

    protected override void ChargeEnd() { }

    protected override void Launch()
    {
        // The data is cleared before use, so one charge launches once.
        float[] data = cast; cast = null;
        if (data == null || data.Length < 2) return;

        // Kind 2 is checked first, because the cylinder test below (≥ 1) would also match it.
        if (data[0] >= 1.5f && data.Length >= 4)
        {
            // miss beam
            HealEffects.SpawnMissBeam(Tip, new Vector3(data[1], data[2], data[3]));
            PlayAt(beamSound, Tip, Tip.position);   // the beam chime
            return;
        }
        if (data[0] >= 1f && data.Length >= 4)
        {
            var point = new Vector3(data[1], data[2], data[3]);
            // Only the host's cylinder heals; the others draw it.
            HealEffects.SpawnArea(point, IsHost, null);   // the cylinder at its spot
            PlayAt(areaSound, null, point);
            return;
        }
        var target = SemiFunc.PlayerAvatarGetFromPhotonID(Mathf.RoundToInt(data[1]));
        // If the target has left, nothing is drawn but the chime still plays.
        if (target != null) HealEffects.SpawnBeam(this, Tip, target, IsHost);
        PlayAt(beamSound, Tip, Tip.position);   // the beam chime
    }

    protected override void ImpactEffect(Vector3 position) { }

    // The aura grows at the tip while the wand is idle, held and pitched up past the look
    // angle (locally or from the caster's report).
    protected override void LateUpdate()
    {
        base.LateUpdate();
        bool on = GunState == 0 && Holder != null && LookUp >= 1f;
        auraAmount = Mathf.MoveTowards(auraAmount, on ? 1f : 0f, Time.deltaTime * 4f);

        // Nothing is built until the aura is first needed, and once built it is kept.
        if (auraAmount <= 0f && aura == null) return;
        if (aura == null) BuildAura();

        aura.position = Tip.position;
        // The pulse depth is ±15 % of the size.
        float size = 1f + 0.15f * Mathf.Sin(Time.time * 6f);
        auraHalo.SetSize(0.12f * auraAmount * size);
        auraHalo.SetColor(new Color(Lime.r, Lime.g, Lime.b, 0.6f * auraAmount));
        var e = auraSparkles.emission;
        e.rateOverTime = 40f * auraAmount;
    }

    void BuildAura()
    {
        aura = new GameObject("Heal Aura").transform;
        aura.SetParent(transform, false);
        auraHalo = SoftGlow.Create(aura, Vector3.zero, "Aura Glow");
        auraSparkles = HealEffects.Sparkles(aura, 0.06f, 0f, Vector3.up * 0.4f);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (aura != null) Destroy(aura.gameObject);
    }
}
