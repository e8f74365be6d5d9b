using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo
{
    // The Lightning Wand throws a bolt from a held charge. The host picks up
    // to the configured number of enemies along the holder's aim and splits
    // the bolt's charges across them. With no enemy in sight the bolt flies
    // straight, and it may hit an ally in its way. The host decides the hits,
    // and remote clients only render them.
    public class LightningWand : ChargedWand
    {
        /// <summary>
        /// Shared with other code in the assembly as the bolt's base colour; the charge glow and
        /// light are tinted from it.
        /// </summary>
        internal static readonly Color Yellow = new Color(1f, 0.86f, 0.12f);

        /// <summary>
        /// Live chains by per-shot id, so jump and stop RPCs can find the chain they belong to.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, LightningChain> chains =
            new System.Collections.Generic.Dictionary<int, LightningChain>();

        private const float AimConeDegrees = 10f;

        // A remote holder reports its aim to the host by RPC. A sample older
        // than ReportMaxAge is no longer used.
        private const float ReportInterval = 0.1f;
        /// <summary>
        /// Six report intervals: a holder may miss a few reports before the host stops using their
        /// aim.
        /// </summary>
        private const float ReportMaxAge = 0.6f;
        private float[] reportedAim;
        /// <summary>
        /// Starts well in the past, so no report counts as fresh before one has arrived.
        /// </summary>
        private float reportedAt = -10f;

        protected float[] cast;                      // the bolt being thrown
        private System.Collections.Generic.List<Enemy> hostChain;   // host: who the charge jumps to
        private PlayerAvatar hostAlly;               // host: the ally the free bolt hit

        private Sound castSound;
        protected Sound crackleSound;

        // The cast sound plays shortly before the charge ends, so that it
        // lines up with the bolt leaving.
        private bool castPlayed;

        /// <summary>
        /// Seconds before the charge ends that the cast sound starts. With a charge shorter than
        /// this, it plays on the first tick.
        /// </summary>
        private const float CastLead = 1.04f;

        // Sparks on the tip while the wand charges.
        private ShockEffect tipSparks;

        // The charge holding in the tip: a glow that swells and whitens over
        // the wind-up, plus a point light in the same colour.
        private SoftGlow chargeGlow;
        private UnityEngine.Light chargeLight;

        private const float MaxGlowRadius = 0.1f;

        protected override Color TipColor { get { return Yellow; } }
        protected override Color TipDarkColor { get { return new Color(0.30f, 0.24f, 0.03f); } }

        protected override float ChargeSeconds { get { return Settings.LightningChargeSeconds.Value; } }
        protected override string ChargeLines { get { return Settings.LightningChargeLines.Value; } }
        protected override Vector3 TipLocalPosition { get { return WandBuilder.TipPosition; } }

        protected override void Awake()
        {
            base.Awake();
            castSound = MakeSound("lightning_cast.pcm", 0.75f);
            crackleSound = MakeSound("lightning_crackle.pcm", 0.45f);
        }

        // Per-shot ids, so a second bolt's chain never reuses the first one's.
        private int chainCounter;

        // Where the holder is aiming, as {origin x,y,z, dir x,y,z}.
        protected float[] LocalAim()
        {
            Transform cam = HolderView;
            // Without a holder camera the tip stands in for both origin and direction.
            Vector3 origin = cam != null ? cam.position : Tip.position;
            Vector3 forward = cam != null ? cam.forward : Tip.forward;
            return new float[] { origin.x, origin.y, origin.z, forward.x, forward.y, forward.z };
        }

        private float nextReport;

        protected override void Update()
        {
            base.Update();

            // Only a holder on a non-host client reports its aim to the host,
            // at 10 Hz, because the host can't know where it's pointed.
            if (!HeldByLocal || !SemiFunc.IsMultiplayer() || IsHost || Time.time < nextReport)
            {
                return;
            }
            // The next slot is booked before sending, so a slow or failing RPC can't fire every
            // frame.
            nextReport = Time.time + ReportInterval;
            try
            {
                photonView.RPC("HWPLightningAimRPC", RpcTarget.MasterClient, (object)LocalAim());
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Lightning Wand aim report failed: " + e);
                // After a failure, wait 2 s rather than 0.1 s so the log isn't flooded.
                nextReport = Time.time + 2f;
            }
        }

        [PunRPC]
        public void HWPLightningAimRPC(float[] aim, PhotonMessageInfo info)
        {
            PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
            // Only the current holder's reports count, and only with at least six floats, so the
            // readers can index 0..5 without checks.
            if (avatar == null || avatar != Holder || aim == null || aim.Length < 6)
            {
                return;
            }
            reportedAim = aim;
            reportedAt = Time.time;
        }

        // The ray to pick targets along: the holder's own view while they're
        // here, else the newest report.
        protected void AimRay(out Vector3 origin, out Vector3 dir, out bool reported)
        {
            // The report is used only when someone else holds the wand and the sample is at most
            // ReportMaxAge old. Otherwise this machine's own view is used.
            reported = !HeldByLocal && reportedAim != null && Time.time - reportedAt <= ReportMaxAge;
            float[] a = reported ? reportedAim : LocalAim();
            origin = new Vector3(a[0], a[1], a[2]);
            dir = new Vector3(a[3], a[4], a[5]);
            // A zero direction can't be normalised, so the tip's forward stands in.
            if (dir.sqrMagnitude < 0.000001f)
            {
                dir = Tip.forward;
            }
            dir.Normalize();
        }

        /// <summary>
        /// Pre-increment, so the first id is 1.
        /// </summary>
        protected int NextChainId() { return ++chainCounter; }

        private protected void RegisterChain(int id, LightningChain chain)
        {
            LightningChain stale;
            // Any different chain already under this id is destroyed before it is replaced, so it
            // isn't left running unreachable.
            if (chains.TryGetValue(id, out stale) && stale != null && stale != chain)
            {
                Destroy(stale.gameObject);
            }
            chains[id] = chain;
        }

        // Appends {count; then per target: viewId, charges, x, y, z} and
        // returns the charges each target gets.
        protected static int[] AppendTargets(System.Collections.Generic.List<float> data,
            System.Collections.Generic.List<Enemy> chain, int charges)
        {
            int[] counts = LightningTargets.Split(charges, chain.Count);
            data.Add(chain.Count);
            for (int i = 0; i < chain.Count; i++)
            {
                Vector3 o = LightningTargets.Centre(chain[i]);
                data.Add(LightningTargets.ViewId(chain[i]));
                data.Add(counts[i]);
                data.Add(o.x); data.Add(o.y); data.Add(o.z);
            }
            return counts;
        }

        // {count; then per target: viewId, charges, x, y, z}
        private protected System.Collections.Generic.List<LightningChain.Target> ReadTargets(
            float[] d, ref int k, System.Collections.Generic.List<Enemy> picked)
        {
            var list = new System.Collections.Generic.List<LightningChain.Target>();
            // No data, or k already past the end, gives an empty list.
            if (d == null || k >= d.Length) return list;
            int n = Mathf.RoundToInt(d[k++]);
            // A record is read only if all five of its floats are present. A count larger than the
            // data stops at the last whole record.
            for (int i = 0; i < n && k + 4 < d.Length; i++)
            {
                // The host uses its own picked list by index. Other clients resolve the enemy from
                // the sent view id.
                Enemy e = IsHost && picked != null && i < picked.Count ? picked[i] : LightningTargets.FromViewId(Mathf.RoundToInt(d[k]));
                list.Add(new LightningChain.Target
                {
                    Enemy = e,
                    Charges = Mathf.Max(1, Mathf.RoundToInt(d[k + 1])),
                    Position = new Vector3(d[k + 2], d[k + 3], d[k + 4]),
                });
                // k is left just past the block for the caller's next read.
                k += 5;
            }
            return list;
        }

        // {kind, targetCount, id, viewId, charges, x, y, z, ...}
        protected override float[] HostChargeData()      // host: who the charge jumps to is judged at release
        {
            hostChain = null;
            // Kind 3 marks a charge whose targets are chosen only at release. There is no data
            // without a holder.
            return Holder != null ? new float[] { 3f } : null;
        }

        // Host, any holder: the Lightning Wand's throw, picked from wherever the
        // holder is aiming: their own live view while they're here, else the
        // newest report.
        protected override float[] HostReleaseData()
        {
            hostChain = null;
            var holder = Holder;
            bool reported = !HeldByLocal && reportedAim != null && Time.time - reportedAt <= ReportMaxAge;
            float[] a = reported ? reportedAim : LocalAim();
            var origin = new Vector3(a[0], a[1], a[2]);
            var dir = new Vector3(a[3], a[4], a[5]);
            if (dir.sqrMagnitude < 0.000001f)
            {
                dir = Tip.forward;
            }
            dir.Normalize();

            // At least one charge per bolt. The target cap is kept between 1 and that count, so
            // there are never more targets than charges.
            int chargesPerBolt = Mathf.Max(1, Settings.LightningChargesPerBolt.Value);
            int cap = Mathf.Clamp(Settings.LightningMaxTargets.Value, 1, chargesPerBolt);
            Vector3 end;
            var picked = LightningTargets.Pick(origin, dir, Settings.LightningRange.Value,
                AimConeDegrees, Settings.LightningChainRange.Value, cap, PhysGrabObject, holder, out end);

            if (picked.Count == 0)
            {
                return FreeBolt(origin, end, "Lightning Wand");
            }

            // The charges are split across the chain. Ids are per-shot so a
            // second bolt never plugs into the first one's jumps.
            int[] counts = LightningTargets.Split(chargesPerBolt, picked.Count);
            hostChain = picked;
            // Kind 0 layout is {0, count, id}, then five floats per target. For example, two
            // targets make 3 + 10 = 13 floats.
            var data = new System.Collections.Generic.List<float> { 0f, picked.Count, ++chainCounter };
            var names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < picked.Count; i++)
            {
                Vector3 o = LightningTargets.Centre(picked[i]);
                data.Add(LightningTargets.ViewId(picked[i]));
                data.Add(counts[i]);
                data.Add(o.x); data.Add(o.y); data.Add(o.z);
                names.Add(LightningTargets.Name(picked[i]) + " x" + counts[i]);
            }
            Plugin.Log.LogInfo("Lightning Wand: bolt chains to " + string.Join(", ", names.ToArray()) +
                               " (aim from " + (reported ? "caster's report" : "host") + ").");
            return data.ToArray();
        }

        // The straight bolt's damage to an ally: all the charges per bolt,
        // capped at the configured maximum of damage charges.
        protected virtual int AllyBoltDamage
        {
            get
            {
                // At least one charge each way. For example, 10 per charge with 4 per bolt and a
                // maximum of 3 gives 10 × 3 = 30.
                return Settings.LightningDamagePerCharge.Value *
                    Mathf.Min(Mathf.Max(1, Settings.LightningChargesPerBolt.Value), Mathf.Max(1, Settings.LightningMaxDamageCharges.Value));
            }
        }

        // No enemy in the way, so no chain: a straight bolt out to whatever it
        // meets, or to where the wand was pointed. If allowed and an ally other
        // than the holder is in the way, the bolt hits that ally instead.
        protected float[] FreeBolt(Vector3 origin, Vector3 end, string who)
        {
            hostAlly = null;
            Vector3 delta = end - origin;
            // A bolt shorter than 0.01 is not tested against players.
            if (Settings.LightningBoltHitsAllies.Value && delta.sqrMagnitude > 0.0001f)
            {
                PlayerAvatar ally;
                Vector3 point;
                // A 0.1-radius cast along the bolt that skips the holder. A hit that isn't alive
                // falls through to the plain free bolt.
                if (ProjectileHits.Player(origin, delta, 0.1f, delta.magnitude, Holder, out ally, out point)
                    && ProjectileHits.Alive(ally))
                {
                    hostAlly = ally;
                    // 0 is sent when the ally has no PhotonView.
                    int viewId = ally.photonView != null ? ally.photonView.ViewID : 0;
                    Plugin.Log.LogInfo(who + ": no enemy; the straight bolt hits " +
                                       SemiFunc.PlayerGetName(ally) + " for " + AllyBoltDamage + ".");
                    // {8, hit point x,y,z, the ally's view id}
                    return new float[] { 8f, point.x, point.y, point.z, viewId };
                }
            }
            Plugin.Log.LogInfo(who + ": no enemy in sight (free bolt).");
            // Kind 2: a bolt to the end point with no hit.
            return new float[] { 2f, end.x, end.y, end.z };
        }

        // A bolt that hit nothing (kind 2) costs no battery.
        protected override bool CastUsesBattery(float[] data)
        {
            // Kinds travel as floats, so kind 2 is matched by range. Null, empty and every other
            // kind use the battery.
            return data == null || data.Length == 0 || data[0] < 1.5f || data[0] > 2.5f;
        }

        protected override void ReleaseData(float[] data)
        {
            cast = data;
        }

        protected override void ChargeBegin(float[] data)
        {
            cast = data;
            castPlayed = false;
            // Effects left from an earlier charge are removed before new ones are made.
            ChargeEnd();
            // The sparks outlive the wind-up by half a second.
            tipSparks = ShockEffect.Create(Tip, Vector3.zero, Vector3.one * 0.07f, ChargeSeconds + 0.5f, null, 0.4f);
            chargeGlow = SoftGlow.Create(Tip, Vector3.zero, "Lightning Charge Glow");
            chargeGlow.SetSize(0f);
            var lightObj = new GameObject("Lightning Charge Light");
            lightObj.transform.SetParent(Tip, false);
            chargeLight = lightObj.AddComponent<UnityEngine.Light>();
            chargeLight.type = LightType.Point;
            chargeLight.color = Yellow;
            chargeLight.intensity = 0f;
            chargeLight.range = 0.3f;
        }

        protected override void ChargeTick(float progress, float elapsed)
        {
            // castPlayed keeps the sound to once per charge.
            if (!castPlayed && elapsed >= ChargeSeconds - CastLead)
            {
                castPlayed = true;
                ChargedWand.PlayAt(castSound, Tip, Tip.position);
            }
            // After ChargeEnd the ticks only drive the sound.
            if (chargeGlow == null)
            {
                return;
            }
            // Smoothstepped so the glow grows visibly over the wind-up; the
            // flicker gives it a life of its own.
            float eased = progress * progress * (3f - 2f * progress);
            // Up to 12% dimmer, scaled by progress, so there is no flicker at the start.
            float flicker = 1f - 0.12f * progress * UnityEngine.Random.value;
            // Radius runs from 0.015 to 0.1. SetSize takes the diameter.
            float radius = MaxGlowRadius * Mathf.Lerp(0.15f, 1f, eased) * flicker;
            chargeGlow.SetSize(radius * 2f);
            // Over the wind-up, green moves 30% towards 1, blue gains 0.3 and alpha rises from
            // 0.35 to 0.95, so the glow whitens.
            chargeGlow.SetColor(new Color(Yellow.r, Mathf.Lerp(Yellow.g, 1f, 0.3f * eased), Yellow.b + 0.3f * eased, Mathf.Lerp(0.35f, 0.95f, eased)));
            chargeLight.intensity = Mathf.Lerp(0.3f, 3.5f, eased) * flicker;
            chargeLight.range = Mathf.Lerp(0.3f, 2f, eased);
        }

        protected override void ChargeEnd()
        {
            if (tipSparks != null) Destroy(tipSparks.gameObject);
            if (chargeGlow != null) Destroy(chargeGlow.gameObject);
            if (chargeLight != null) Destroy(chargeLight.gameObject);
            tipSparks = null;
            chargeGlow = null;
            chargeLight = null;
        }

        protected override void Launch()
        {
            float[] d = cast;
            var picked = hostChain;
            // Taken and cleared first, so each cast launches at most once.
            cast = null;
            hostChain = null;
            // A one-float array, such as the {3} charge placeholder, launches nothing.
            if (d == null || d.Length < 2)
            {
                return;
            }

            // Kind 8 is checked first because 8 is also ≥ 1.5 and would otherwise be drawn as a
            // plain miss.
            if (Mathf.Approximately(d[0], 8f) && d.Length >= 5)                // free bolt onto an ally
            {
                // The point where the host found the bolt hitting the ally.
                var hitPoint = new Vector3(d[1], d[2], d[3]);
                // host: the ally it picked; everyone else resolves it by view id.
                PlayerAvatar ally = IsHost ? hostAlly : SemiFunc.PlayerAvatarGetFromPhotonID(Mathf.RoundToInt(d[4]));
                // Cleared so the next shot can't reuse this ally.
                hostAlly = null;
                LightningChain.SpawnMiss(Tip, hitPoint, null);
                if (ally != null)
                {
                    ShockEffect.Create(ally.transform, new Vector3(0f, 0.8f, 0f), new Vector3(0.3f, 0.75f, 0.3f), 1f, crackleSound, 0.8f);
                }
                // Everyone draws the hit, but only the host deals damage.
                if (IsHost && ally != null)
                {
                    ProjectileHits.HurtPlayer(ally, AllyBoltDamage, hitPoint);
                }
                return;
            }

            // Kind 2 and any other kind from 1.5 up with a point attached: the bolt is drawn out
            // to the point.
            if (d[0] >= 1.5f && d.Length >= 4)                         // fizzle: free bolt
            {
                LightningChain.SpawnMiss(Tip, new Vector3(d[1], d[2], d[3]), null);
                return;
            }

            // Kind 0: d[1] is the count, d[2] the shot id, and target i starts at 3 + 5i.
            int n = Mathf.RoundToInt(d[1]);
            int id = d.Length > 2 ? Mathf.RoundToInt(d[2]) : 0;
            var targets = new System.Collections.Generic.List<LightningChain.Target>();
            for (int i = 0; i < n; i++)
            {
                int t = 3 + i * 5;
                // A truncated record ends the list.
                if (t + 4 >= d.Length) break;
                Enemy e = IsHost && picked != null && i < picked.Count ? picked[i] : LightningTargets.FromViewId(Mathf.RoundToInt(d[t]));
                targets.Add(new LightningChain.Target
                {
                    Enemy = e,
                    Charges = Mathf.Max(1, Mathf.RoundToInt(d[t + 1])),
                    Position = new Vector3(d[t + 2], d[t + 3], d[t + 4]),
                });
            }
            if (targets.Count == 0) return;
            LightningChain prior;
            // A chain already under this id is destroyed first, so only one draws per shot.
            if (chains.TryGetValue(id, out prior) && prior != null)
            {
                Object.Destroy(prior.gameObject);
            }
            chains[id] = LightningChain.Spawn(this, id, Tip, targets, IsHost, null, crackleSound, null);
        }

        internal void Forget(LightningChain chain)
        {
            LightningChain registered;
            // Removed only if this exact chain is registered, so an old chain ending can't drop a
            // newer one under the same id.
            if (chain != null && chains.TryGetValue(chain.Id, out registered) && registered == chain)
            {
                chains.Remove(chain.Id);
            }
        }

        // Host: the bolt just jumped. Called the instant the host steps the
        // link forward, so the other clients' copies of the chain follow.
        internal void HostJumped(int id, int index)
        {
            // Single player has no other copies to update.
            if (!SemiFunc.IsMultiplayer()) return;
            try
            {
                photonView.RPC("HWPLightningJumpRPC", RpcTarget.Others, id, index);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Lightning jump RPC failed: " + e);
            }
        }

        // Host: the chain stopped at this link; the other clients' copies stop
        // there too.
        internal void HostStopped(int id, int index)
        {
            if (!SemiFunc.IsMultiplayer()) return;
            try
            {
                photonView.RPC("HWPLightningStopRPC", RpcTarget.Others, id, index);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Lightning stop RPC failed: " + e);
            }
        }

        [PunRPC]
        public void HWPLightningJumpRPC(int id, int index, PhotonMessageInfo info)
        {
            // Only the master client may drive the chain.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            LightningChain chain;
            // An id with no chain here, not yet spawned or already gone, is ignored.
            if (chains.TryGetValue(id, out chain) && chain != null)
            {
                chain.RemoteJump(index);
            }
        }

        [PunRPC]
        public void HWPLightningStopRPC(int id, int index, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            LightningChain chain;
            if (chains.TryGetValue(id, out chain) && chain != null)
            {
                chain.RemoteStop(index);
            }
        }

        // The chain and the miss draw their own effects.
        protected override void ImpactEffect(Vector3 position) { }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The tip effects are parented to the wand but are destroyed explicitly as well.
            ChargeEnd();
        }
    }
}
