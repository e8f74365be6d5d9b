using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TaldaRo
{
    /// <summary>
    /// THE FROST WAND. Volley after volley of icicles, each one forming in front of the tip, turning toward the crosshair and then fired by the host; impacts shatter and encase the nearest enemy.
    /// </summary>
    public class FrostWand : ChargedWand
    {
        private enum Ice { Pending, Forming, Flown, Gone }
        private const float GrowSeconds = 0.25f;
        private const float MaxConvergeAngle = 20f;
        private const float AimRange = 40f;
        private const float ReportInterval = 0.1f;
        private const float ReportMaxAge = 0.6f;
        internal static readonly Color Cyan = new Color(0.1f, 0.85f, 1f);
        internal static readonly Color DarkCyan = new Color(0.03f, 0.15f, 0.2f);
        private static readonly string[] ConjureFiles = { "ice_conjure_1.pcm", "ice_conjure_2.pcm", "ice_conjure_3.pcm" };
        protected Sound[] conjureSounds;   // the forming tones - one picked at random per icicle
        protected Sound flySound;
        protected Sound crashSound;
        private ItemEquippable equip;

        private float[] pending;           // the host's plan, held until launch
        private int volley;
        private bool volleyActive;
        private float volleyAge;
        private Vector2[] offsets;
        private Ice[] state;
        private Transform[] forming;
        private int hostVolleyCounter;

        protected override void Awake()
        {
            base.Awake();
            conjureSounds = new Sound[ConjureFiles.Length];
            for (int i = 0; i < ConjureFiles.Length; i++) conjureSounds[i] = MakeSound(ConjureFiles[i], 0.5f);
            flySound = MakeSound("icicle_fly.pcm", 0.45f);
            crashSound = MakeSound("icicle_crash.pcm", 0.6f);
            equip = GetComponent<ItemEquippable>();
        }

        protected override Color TipColor => Cyan;
        protected override Color TipDarkColor => DarkCyan;
        protected override float ChargeSeconds => 0.05f;
        protected override string ChargeLines => Settings.FrostChargeLines.Value;
        protected override Vector3 TipLocalPosition => WandBuilder.TipPosition;

        protected virtual int IcicleCount => Mathf.Max(1, Settings.FrostIcicleCount.Value);
        internal virtual int IcicleDamage => Settings.FrostIcicleDamage.Value;
        protected virtual int IciclesAtOnce => 1;
        protected virtual float Interval => Mathf.Max(0.05f, Settings.FrostIcicleInterval.Value);
        protected virtual float LaunchDelay => Mathf.Max(0f, Settings.FrostLaunchDelay.Value);

        /// <summary>When icicle i appears - batches of <c>IciclesAtOnce</c>, one <c>Interval</c> apart.</summary>
        private float AppearTime(int i) => (i / Mathf.Max(1, IciclesAtOnce)) * Interval;
        private bool Stowed => (equip != null && equip.IsEquipped()) || transform.lossyScale.x < 0.5f;

        // ---- volley planning: one fan of formations per trigger, rolled by the host and shared by all ---------------------------

        /// <summary>[volleyNumber, then an angle around the tip and a spawn distance for each icicle] - rolled by the host so every machine forms the same volley.</summary>
        protected override float[] HostChargeData()
        {
            // Icicles split into batches of c, rounded up. Example: n = 7, c = 3 gives batches =
            // 3, the last one holding a single icicle.
            int n = IcicleCount, c = Mathf.Clamp(IciclesAtOnce, 1, n), batches = (n + c - 1) / c;
            // dmax is raised to dmin when the settings are inverted, so Random.Range never gets a
            // reversed range.
            float dmin = Settings.FrostSpawnDistanceMin.Value, dmax = Mathf.Max(dmin, Settings.FrostSpawnDistanceMax.Value);
            float[] data = new float[1 + n * 2];
            // The volley number is stored as a float in the shared array and rounded back on
            // launch. Clients use it to ignore launch messages for an older volley.
            data[0] = ++hostVolleyCounter;
            // band turns the whole fan by a random amount. vstep is one n-th of the circle and
            // scales the jitter, so neighbours never swap places. Example: n = 8 gives vstep = 45
            // degrees and jitter within ±11.25 degrees.
            float band = Random.Range(0f, Mathf.PI * 2f), vstep = Mathf.PI * 2f / n;
            for (int i = 0; i < n; i++)
            {
                int batch = i / c, pos = i % c;
                // The c icicles in a batch are spaced evenly round the circle, and each later
                // batch is turned by a further 1/batches of that spacing. Example: c = 2 and
                // batches = 2 puts the spokes at 0, 180, 90 and 270 degrees.
                float angle = band + pos * Mathf.PI * 2f / c + batch * Mathf.PI * 2f / c / batches;   // spread over the whole circle
                data[1 + 2 * i] = angle + Random.Range(-0.25f, 0.25f) * vstep;           // slightly off-spoke
                data[2 + 2 * i] = Random.Range(dmin, dmax);
            }
            return data;
        }
        protected override void ChargeBegin(float[] data) { pending = data; }    // held until launch
        protected override void ChargeTick(float progress, float elapsed) { }    // nothing forms while charging
        protected override void ChargeEnd() { }

        /// <summary>Starts the volley from the host's plan - every machine forms the icicles at the same spots and times.</summary>
        protected override void Launch()
        {
            // The plan is taken and cleared first, so one charge can never start two volleys.
            float[] planned = pending; pending = null;
            // Icicles from a volley still forming are destroyed before the new arrays replace the
            // old ones.
            ClearVolley();
            // Fewer than 3 values means there is not even one icicle pair, so nothing forms.
            if (planned == null || planned.Length < 3) return;
            // The planned array holds the volley number and then two values per icicle.
            int n = (planned.Length - 1) / 2;
            volley = Mathf.RoundToInt(planned[0]);
            offsets = new Vector2[n]; state = new Ice[n]; forming = new Transform[n];
            for (int i = 0; i < n; i++) offsets[i] = new Vector2(planned[1 + 2 * i], planned[2 + 2 * i]);
            volleyAge = 0f; volleyActive = true;
        }

        /// <summary>The world spot of icicle i: ahead of the tip, offset around its axis by the icicle's angle and distance.</summary>
        private Vector3 SpotFor(int i)
        {
            Vector2 o = offsets[i];
            Transform t = Tip;
            // o.x is an angle in radians in the tip's right/up plane, and o.y is the radius. The
            // spot is also pushed forward along the tip's axis.
            return t.position + t.forward * Settings.FrostSpawnForwardOffset.Value
                + (t.right * Mathf.Cos(o.x) + t.up * Mathf.Sin(o.x)) * o.y;
        }

        /// <summary>The aim as [origin x,y,z, direction x,y,z]: the holder's view when held locally, else the tip.</summary>
        private float[] LocalAim()
        {
            Transform view = HeldByLocal ? HolderView : null;
            Vector3 origin = view != null ? view.position : Tip.position;
            Vector3 dir = view != null ? view.forward : Tip.forward;
            return new[] { origin.x, origin.y, origin.z, dir.x, dir.y, dir.z };
        }

        private float[] reportedAim; private float reportedAt = -10f;
        private float nextReport;

        /// <summary>The aim ray: the holder's last report when held by someone else and still fresh, else the local aim.</summary>
        private void AimRay(out Vector3 origin, out Vector3 dir)
        {
            // A report from a remote holder is used only within ReportMaxAge seconds of arriving.
            // After that the host falls back to the wand's own tip.
            float[] p = !HeldByLocal && reportedAim != null && Time.time - reportedAt <= ReportMaxAge ? reportedAim : LocalAim();
            origin = new Vector3(p[0], p[1], p[2]);
            dir = new Vector3(p[3], p[4], p[5]);
            // A zero-length reported direction would normalize to zero, so the tip's forward is
            // used instead.
            if (dir.sqrMagnitude < 1e-6f) dir = Tip.forward;
            dir.Normalize();
        }

        /// <summary>The point the holder aims at: the first hit along the aim ray, skipping the wand itself and its holder, or <c>AimRange</c> ahead if nothing is hit.</summary>
        private Vector3 CrosshairPoint(out Vector3 aimDir)
        {
            AimRay(out Vector3 origin, out aimDir);
            float dist = AimRange;
            PlayerAvatar holder = Holder;
            RaycastHit[] hits = Physics.RaycastAll(origin, aimDir, AimRange, ProjectileHits.Mask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                // RaycastAll results are unordered, so the nearest valid hit is kept by shrinking
                // dist.
                if (h.collider == null || h.distance >= dist) continue;
                // Hits on the wand's own grab object are skipped.
                if (h.collider.GetComponentInParent<PhysGrabObject>() == PhysGrabObject) continue;
                if (holder != null && h.collider.GetComponentInParent<PlayerAvatar>() == holder) continue;   // the holder's own body
                dist = h.distance;
            }
            // The point is kept at least 1 m out. A crosshair pressed against the tip would
            // otherwise make the icicles fan wildly.
            return origin + aimDir * Mathf.Max(dist, 1f);
        }

        /// <summary>Rotation from a spot toward the crosshair, kept within <c>MaxConvergeAngle</c> of the aim direction.</summary>
        private Quaternion TowardsCrosshair(Vector3 spot, Vector3 target, Vector3 aimDir)
        {
            Vector3 dir = target - spot;
            // A spot lying almost on the target falls back to the aim direction, since normalizing
            // a near-zero vector gives no heading.
            if (dir.sqrMagnitude < 1e-4f) dir = aimDir;
            dir.Normalize();
            if (Vector3.Angle(aimDir, dir) > MaxConvergeAngle)
                dir = Vector3.RotateTowards(aimDir, dir, MaxConvergeAngle * Mathf.Deg2Rad, 0f);
            return Quaternion.LookRotation(dir, Tip.up);
        }

        protected override void Update()
        {
            base.Update();
            // The host reads its own local aim, so only a non-host holder in a multiplayer game
            // sends reports. Reports go out at most every ReportInterval.
            if (!HeldByLocal || !SemiFunc.IsMultiplayer() || IsHost || Time.time < nextReport) return;   // only the holder reports, and only to a host elsewhere
            nextReport = Time.time + ReportInterval;
            try { photonView.RPC("HWPFrostAimRPC", RpcTarget.MasterClient, (object)LocalAim()); }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Frost Wand aim report failed: {e}");
                // After a failed send, the next attempt waits 2 s instead of logging ten warnings
                // a second.
                nextReport = Time.time + 2f;
            }
        }

        /// <summary>The holder's aim, reported to the host for its volleys.</summary>
        [PunRPC]
        public void HWPFrostAimRPC(float[] aim, PhotonMessageInfo info)
        {
            PlayerAvatar from = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
            // Only aim from the current holder is accepted, and it needs all six components.
            if (from == null || from != Holder || aim == null || aim.Length < 6) return;
            reportedAim = aim; reportedAt = Time.time;
        }

        /// <summary>Forms each icicle in turn, grows it at its spot turned toward the crosshair, and has the host launch it after the delay; stowing the wand melts what is still forming.</summary>
        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (!volleyActive) return;
            volleyAge += Time.deltaTime;
            bool stowed = Stowed;
            // The crosshair is worked out once per frame and shared by every icicle.
            Vector3 target = CrosshairPoint(out Vector3 aim);
            bool anyPending = false;
            for (int i = 0; i < state.Length; i++)
            {
                float at = AppearTime(i);
                if (state[i] == Ice.Pending)
                {
                    // Later icicles keep the volley alive until their appear time comes.
                    if (volleyAge < at) { anyPending = true; continue; }      // not its turn yet
                    if (stowed) { state[i] = Ice.Gone; continue; }            // stowed before it formed
                    GameObject ice = Icicle.CreateVisual("HWP Icicle (forming)"); ice.transform.localScale = Vector3.zero;
                    forming[i] = ice.transform; state[i] = Ice.Forming;
                    if (conjureSounds != null && conjureSounds.Length > 0) PlayAt(conjureSounds[Random.Range(0, conjureSounds.Length)], null, SpotFor(i));
                }
                if (state[i] == Ice.Forming)
                {
                    // A forming icicle counts as unsettled until a launch or melt moves it out of
                    // Forming.
                    anyPending = true;
                    // Only the host broadcasts the cancel. A non-host just melts its own visual.
                    if (stowed) { Melt(i); if (IsHost) SendLaunch(i, false, Vector3.zero, Quaternion.identity); continue; }  // stowed - never thrown
                    float grow = Mathf.Clamp01((volleyAge - at) / GrowSeconds), s = grow * grow * (3f - 2f * grow);   // smoothstep
                    Vector3 spot = SpotFor(i);
                    if (forming[i] != null)
                    {
                        // Depth grows slower than width, so the icicle stretches into shape as it
                        // grows.
                        forming[i].localScale = new Vector3(s, s, Mathf.Lerp(0.3f, 1f, s) * s);
                        forming[i].SetPositionAndRotation(spot, TowardsCrosshair(spot, target, aim));  // turned toward the crosshair while it grows
                    }
                    // Launch is sent every frame until DoLaunch marks the icicle Flown. In
                    // multiplayer that happens when the RPC loops back, and the Flown check drops
                    // the extra sends.
                    if (IsHost && volleyAge >= at + LaunchDelay) SendLaunch(i, true, spot, TowardsCrosshair(spot, target, aim));  // the host decides the launch
                    else if (!IsHost && volleyAge >= at + LaunchDelay + 3f) Melt(i);   // belt and braces in case the host's decision never arrives
                }
            }
            if (!anyPending) volleyActive = false;   // every icicle settled
        }

        /// <summary>Host only: launches (or cancels) icicle i on every machine.</summary>
        private void SendLaunch(int i, bool fly, Vector3 start, Quaternion rotation)
        {
            // Id 0 goes with a cancel, which spawns no icicle.
            int id = fly ? NextId() : 0;
            if (SemiFunc.IsMultiplayer()) photonView.RPC("HWPFrostLaunchRPC", RpcTarget.All, volley, i, id, fly, start, rotation);
            else DoLaunch(volley, i, id, fly, start, rotation);
        }

        /// <summary>The forming icicle stands down; when <paramref name="fly"/> is on, icicle <paramref name="id"/> travels from <paramref name="start"/> along <paramref name="rotation"/> - both decided by the host.</summary>
        [PunRPC]
        public void HWPFrostLaunchRPC(int volleyNumber, int index, int id, bool fly, Vector3 start, Quaternion rotation, PhotonMessageInfo info)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            DoLaunch(volleyNumber, index, id, fly, start, rotation);
        }

        private void DoLaunch(int volleyNumber, int index, int id, bool fly, Vector3 start, Quaternion rotation)
        {
            // A launch for an older volley or an out-of-range index skips the tracking. A flying
            // launch still spawns its icicle.
            if (volleyNumber == volley && state != null && index >= 0 && index < state.Length)    // only the current volley's icicles are tracked
            {
                // Duplicate launch messages are ignored once an icicle is Flown or Gone.
                if (state[index] == Ice.Flown || state[index] == Ice.Gone) return;     // decided once - or already cancelled
                // The state is set after Melt, so the icicle ends as Flown even though Melt would
                // otherwise mark it Gone.
                Melt(index); state[index] = Ice.Flown;      // the forming icicle stands down - the ice is actually fired
            }
            if (!fly) return;
            // Only the host's copy is told it has authority.
            Icicle ic = Icicle.Spawn(this, id, start, rotation, IsHost);
            if (ic != null) Track(id, ic.gameObject);
            PlayAt(flySound, ic != null ? ic.transform : null, start);
        }

        private void Melt(int i)
        {
            if (forming[i] != null) Destroy(forming[i].gameObject);
            forming[i] = null;
            // A flown icicle keeps its state when its visual is cleared.
            if (state[i] != Ice.Flown) state[i] = Ice.Gone;
        }

        private void ClearVolley()
        {
            if (forming != null) foreach (Transform t in forming) if (t != null) Destroy(t.gameObject);
            forming = null; state = null; offsets = null; volleyActive = false;
        }

        /// <summary>Shatter, crash sound and ice encasement of the nearest enemy at the impact point.</summary>
        protected override void ImpactEffect(Vector3 position)
        {
            IceShatter.Spawn(position);
            PlayAt(crashSound, null, position);
            IcicleStun.Apply(position);
            // Ice puts out what burns at the strike; the nearest enemy is encased only if the ice
            // took (a fresh fire resists it).
            IceEncasement.Encase(Elements.IcicleImpact(position), crashSound, Settings.FrostStunSeconds.Value);
        }

        /// <summary>
        /// Forming visuals are not children of the wand, so they are destroyed here.
        /// </summary>
        protected override void OnDestroy() { base.OnDestroy(); ClearVolley(); }
    }
}
