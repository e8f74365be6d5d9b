using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace TaldaRo;

public class LightningStaff : LightningWand
{
    // The wind-up of the lightning orb cast.
    private const float OrbChargeSeconds = 0.6f;

    // The delay handed to the aura for its arming flash.
    private const float ArmFlashDelay = 0.9f;

    // Every orb by id, on every client.
    private readonly Dictionary<int, LightningOrb> orbs =
        new Dictionary<int, LightningOrb>();

    // The arming state, the aura shown while arming or armed, and its sound.
    private StaffArming arming;
    private StaffAura aura;
    private Sound armSound;

    // Whether the host's current charge is an orb cast.
    private bool hostOrb;

    // The chains picked on the host for each strike, matched back up when they land.
    private List<List<Enemy>> hostStrikes;
    private int orbCounter;

    protected override Vector3 TipLocalPosition => WandBuilder.StaffShape.Tip;

    // A bare strike uses the configured channel time, the orb its own wind-up.
    protected override float ChargeSeconds =>
        IsOrb(cast) ? OrbChargeSeconds : Settings.LStaffChannel.Value;

    protected override string ChargeLines => Settings.LStaffVoiceLines.Value;
    protected override string LinesFor(float[] data) =>
        IsOrb(data) ? Settings.LStaffReleaseLine.Value : ChargeLines;

    // Glows brighter when armed.
    protected override float ReadyGlow => Armed ? 2.4f : 1f;

    /// <summary>
    /// Reads the arming state as seen by this client, whether the staff is held here or by someone
    /// else.
    /// </summary>
    private bool Armed => arming != null &&
        arming.Armed(HeldByLocal, Holder != null);

    // An orb cast, either while charging (6) or once released (5).
    private static bool IsOrb(float[] data) =>
        data != null && data.Length >= 1 && (Mathf.Approximately(data[0], 6f) || Mathf.Approximately(data[0], 5f));

    // The chain options for a staff strike, started after the given delay.
    private LightningChain.Options StrikeOptions(float delay)
    {
        LightningChain.Options options = new LightningChain.Options();
        options.StartDelay = delay;
        options.InstantDamage = true;
        options.MaxDamageCharges = Mathf.Max(1, Settings.LStaffMaxDamageCharges.Value);
        options.DamagePerCharge = Settings.LStaffChargeDamage.Value;
        return options;
    }

    protected override void Awake()
    {
        base.Awake();
        arming = new StaffArming(null);
        armSound = MakeSound("staff_arm_lightning.pcm", 0.8f);
    }

    protected override void Update()
    {
        base.Update();

        // The arming state is updated locally and reported to the others when it changes.
        bool changed = arming.Update(
            HeldByLocal, HolderPitch, HolderView, PhysGrabObject, Holder,
            Settings.LStaffLookUpAngle.Value, 0f,
            Settings.LStaffChargeUpSeconds.Value);
        // The voice line is played on the frame that arming begins charging, independent of the
        // state report below.
        if(arming.ChargeStarted)
            ChargedWand.Say(Settings.LStaffChargeUpLine.Value);
        // The state is sent only on frames where Update reports a change, not every frame.
        if(!changed)
            return;

        try
        {
            photonView.RPC(
                "HWPLightningStaffStateRPC", RpcTarget.Others, arming.State());
        }
        catch(System.Exception exception)
        {
            Plugin.Log.LogWarning(
                $"Lightning Staff state report failed: {exception}");
        }
    }

    // A held staff's state is accepted from its holder only.
    [PunRPC]
    public void HWPLightningStaffStateRPC(
        float[] state, PhotonMessageInfo info)
    {
        PlayerAvatar sender = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        // Rejects reports from anyone other than the current holder, including when nobody holds
        // the staff.
        if(sender == null || sender != Holder)
            return;

        arming.Receive(state);
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();

        float progress = arming != null
            ? arming.Progress(HeldByLocal, Holder != null)
            : 0f;
        if(progress > 0f || Armed)
        {
            // The aura is created the first time arming shows progress and kept afterwards;
            // SetState handles showing or hiding it.
            if(aura == null)
                aura = StaffAura.Create(
                    Tip, StaffAura.Lightning, armSound, ArmFlashDelay,
                    Settings.LStaffChargeUpSeconds.Value);
        }

        if(aura != null)
            aura.SetState(progress, Armed);
    }

    // An armed staff charges an orb; otherwise the charge is the wand's own.
    protected override float[] HostChargeData()
    {
        // Cleared on every charge so a later release cannot reuse chains picked for an earlier
        // one.
        hostStrikes = null;
        if(Holder == null)
            return null;

        float[] arm = arming.HostState(HeldByLocal);
        // The orb decision is fixed at charge time and read again at release through hostOrb.
        hostOrb = arm != null && arm[0] > 0.5f;
        if(!hostOrb)
            return base.HostChargeData();

        return new float[] { 6f };
    }

    // What the release carries: an orb launched towards the crosshair, a free bolt when no
    // enemy is on screen, or a number of strikes spread over the enemies on screen.
    protected override float[] HostReleaseData()
    {
        AimRay(out Vector3 origin, out Vector3 direction, out bool remote);

        if(hostOrb)
        {
            // Launched from just in front of the tip, towards what the holder is aiming at.
            Vector3 start = Tip.position + Tip.forward *
                (0.35f + Mathf.Clamp(Settings.LStaffOrbRadius.Value / 3f, 0.1f, 0.5f));
            Vector3 orbDirection = Crosshair(origin, direction, 60f) - start;
            // A crosshair less than 1 unit from the start gives an unreliable direction, so the
            // raw aim is used instead.
            orbDirection = orbDirection.sqrMagnitude < 1f
                ? direction
                : orbDirection.normalized;
            Plugin.Log.LogInfo(
                $"Lightning Staff: lightning orb cast.");
            // Layout: tag 5, start xyz, direction xyz, then the orb id; Launch requires at least 8
            // values.
            return new float[]
            {
                5f, start.x, start.y, start.z,
                orbDirection.x, orbDirection.y, orbDirection.z, ++orbCounter
            };
        }

        List<Enemy> onScreen = LightningTargets.OnScreen(
            origin, direction, Settings.LStaffScreenRange.Value,
            Settings.LStaffScreenAngle.Value, PhysGrabObject, Holder);
        if(onScreen.Count == 0)
        {
            // No enemy on screen: a single bolt to where the holder is aiming.
            Vector3 far = Crosshair(origin, direction, Settings.LStaffScreenRange.Value);
            Plugin.Log.LogInfo(
                $"Lightning Staff: no enemy on screen (free bolt).");
            // Layout: tag 2 and the aim point; this case is left to the base wand's launch.
            return new float[] { 2f, far.x, far.y, far.z };
        }

        int strikes = Mathf.Max(1, Settings.LStaffStrikes.Value);
        int perBolt = Mathf.Max(1, Settings.LightningChargesPerBolt.Value);
        // A chain never holds more targets than charges per bolt, so each target can receive at
        // least one charge.
        int maxTargets = Mathf.Clamp(Settings.LightningMaxTargets.Value, 1, perBolt);
        // Layout: tag 4, strike count, then for each strike a chain id followed by that chain's
        // targets.
        List<float> data = new List<float> { 4f, strikes };

        hostStrikes = new List<List<Enemy>>();
        List<string> picked = new List<string>();
        for(int i = 0; i < strikes; i++)
        {
            List<Enemy> chained = LightningTargets.ChainFrom(
                onScreen[i % onScreen.Count],
                Settings.LightningChainRange.Value, maxTargets);
            data.Add(NextChainId());
            int[] charges = AppendTargets(data, chained, perBolt);
            // Kept in strike order so Launch can pair the host's enemy objects with the packed
            // targets by index.
            hostStrikes.Add(chained);

            List<string> links = new List<string>();
            for(int j = 0; j < chained.Count; j++)
                links.Add(
                    $"{LightningTargets.Name(chained[j])} " +
                    $"x{charges[j]}");
            picked.Add(string.Join(", ", links));
        }

        Plugin.Log.LogInfo(
            $"Lightning Staff: {strikes} strikes: [{string.Join("] [", picked)}] " +
            $"(aim from {(remote ? "caster's report" : "host")}).");
        return data.ToArray();
    }

    // The nearest hit along the aim, skipping the staff itself and its holder.
    private Vector3 Crosshair(Vector3 origin, Vector3 direction, float range)
    {
        float reached = range;
        PlayerAvatar holder = Holder;
        foreach(RaycastHit hit in Physics.RaycastAll(
            origin, direction, range, ProjectileHits.Mask, QueryTriggerInteraction.Ignore))
        {
            // Hits are not ordered, so only ones nearer than the best so far are considered.
            if(hit.collider == null || hit.distance >= reached)
                continue;

            PhysGrabObject body = hit.collider.GetComponentInParent<PhysGrabObject>();
            if(body == PhysGrabObject)
                continue;
            if(holder != null &&
                hit.collider.GetComponentInParent<PlayerAvatar>() == holder)
                continue;

            reached = hit.distance;
        }

        // With no hit the point sits at full range along the aim.
        return origin + direction * reached;
    }

    // An orb cast drains the configured number of battery bars, anything else one.
    protected override void ChargeBegin(float[] data)
    {
        // Bars are set before the base charge begins, so this cast drains the intended amount.
        if(gun != null)
            gun.batteryDrainFullBars = IsOrb(data)
                ? Mathf.Max(1, Settings.LStaffOrbBatteryBars.Value)
                : 1;

        base.ChargeBegin(data);
    }

    protected override void Launch()
    {
        // An orb cast: spawn the orb, replacing any older one with the same id.
        float[] batch = cast;
        if(batch != null && batch.Length >= 8 && Mathf.Approximately(batch[0], 5f))
        {
            // Cleared first so base.Launch and later calls do not process the same cast again.
            cast = null;
            int id = Mathf.RoundToInt(batch[7]);
            // An orb with the same id is destroyed first so two copies never run under one key.
            if(orbs.TryGetValue(id, out LightningOrb existing) && existing != null)
                Destroy(existing.gameObject);

            orbs[id] = LightningOrb.Spawn(
                this, id,
                new Vector3(batch[1], batch[2], batch[3]),
                new Vector3(batch[4], batch[5], batch[6]),
                IsHost, crackleSound);
            // Only the holder disarms; other clients receive the arming state through the state
            // RPC.
            if(HeldByLocal)
                arming.Disarm();
            return;
        }

        // A salvo: one chain per strike, each started a configured gap after the last.
        if(batch != null && batch.Length >= 2 && Mathf.Approximately(batch[0], 4f))
        {
            cast = null;

            List<List<Enemy>> chains = hostStrikes;
            // The host's picks are taken once; clients have none and resolve targets from the
            // packed data alone.
            hostStrikes = null;

            int count = Mathf.RoundToInt(batch[1]);
            int at = 2;
            float gap = Mathf.Max(0f, Settings.LStaffStrikeGap.Value);
            // Also bounded by the data length, so a short or malformed batch stops early instead
            // of reading past the end.
            for(int i = 0; i < count && at < batch.Length; i++)
            {
                int id = Mathf.RoundToInt(batch[at++]);
                List<LightningChain.Target> targets = ReadTargets(
                    batch, ref at, chains != null && i < chains.Count ? chains[i] : null);
                if(targets.Count == 0)
                    continue;

                RegisterChain(id, LightningChain.Spawn(
                    this, id, Tip, targets, IsHost, null,
                    crackleSound, StrikeOptions(i * gap)));
            }
            return;
        }

        base.Launch();
    }

    // Called by an authoritative orb when it strikes: the chain is sent to the others and
    // spawned locally.
    internal void HostOrbStrike(
        LightningOrb orb, List<Enemy> chain)
    {
        if(orb == null || chain == null || chain.Count == 0)
            return;

        int perBolt = Mathf.Max(1, Settings.LightningChargesPerBolt.Value);
        List<float> data = new List<float> { NextChainId() };
        AppendTargets(data, chain, perBolt);
        float[] packed = data.ToArray();

        if(SemiFunc.IsMultiplayer())
        {
            try
            {
                photonView.RPC(
                    "HWPLightningOrbStrikeRPC", RpcTarget.Others,
                    orb.Id, packed);
            }
            catch(System.Exception exception)
            {
                Plugin.Log.LogWarning($"Lightning orb strike RPC failed: {exception}");
            }
        }

        // The host spawns with its own enemy list; others receive only the packed data.
        SpawnOrbStrike(orb.Id, packed, chain);
    }

    [PunRPC]
    public void HWPLightningOrbStrikeRPC(
        int orbId, float[] data, PhotonMessageInfo info)
    {
        // Strikes are accepted only from the master client, which runs the authoritative orb.
        if(!SemiFunc.MasterOnlyRPC(info))
            return;

        SpawnOrbStrike(orbId, data, null);
    }

    // Spawns a strike's chain from the orb; dropped when the orb is not known here.
    private void SpawnOrbStrike(int orbId, float[] data, List<Enemy> picked)
    {
        // A strike for an orb this client never spawned or has already forgotten is dropped.
        if(data == null || data.Length < 2 ||
            !orbs.TryGetValue(orbId, out LightningOrb orb) || orb == null)
            return;

        int id = Mathf.RoundToInt(data[0]);
        int at = 1;
        List<LightningChain.Target> targets = ReadTargets(data, ref at, picked);
        if(targets.Count == 0)
            return;

        RegisterChain(id, LightningChain.Spawn(
            this, id, orb.transform, targets, IsHost, null,
            crackleSound, StrikeOptions(0f)));
    }

    // Sends the authoritative orb's position and velocity to the others.
    internal void HostOrbSync(LightningOrb orb)
    {
        if(orb == null || !SemiFunc.IsMultiplayer())
            return;

        try
        {
            photonView.RPC(
                "HWPLightningOrbSyncRPC", RpcTarget.Others,
                orb.Id, orb.transform.position, orb.Velocity);
        }
        catch(System.Exception exception)
        {
            Plugin.Log.LogWarning($"Lightning orb sync failed: {exception}");
        }
    }

    [PunRPC]
    public void HWPLightningOrbSyncRPC(
        int orbId, Vector3 position, Vector3 velocity,
        PhotonMessageInfo info)
    {
        if(!SemiFunc.MasterOnlyRPC(info))
            return;

        // A sync for an unknown orb is ignored rather than spawning one.
        if(orbs.TryGetValue(orbId, out LightningOrb orb) && orb != null)
            orb.Correct(position, velocity);
    }

    // Called by an orb when it ends; only forgets it if it is still the one registered.
    internal void ForgetOrb(LightningOrb orb)
    {
        // An older orb with a reused id is not allowed to remove its replacement.
        if(orb != null && orbs.TryGetValue(orb.Id, out LightningOrb held) && held == orb)
            orbs.Remove(orb.Id);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        arming?.Destroy();
        if(aura != null)
            Destroy(aura.gameObject);
    }
}
