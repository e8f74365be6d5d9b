using UnityEngine;

namespace TaldaRo
{
    /// <summary>
    /// Arms a staff when its holder looks up for the charge time, and finds the floor point the spell
    /// would land on. The holder reports its state; other clients read the latest fresh report.
    /// </summary>
    internal class StaffArming
    {
        private const float ReportMaxAge = 0.6f;
        internal const float ReportInterval = 0.1f;

        private readonly System.Func<FloorMarker> makeMarker;
        // Whether a wall counts as well as the floor (the Ember Staff's inferno burns off a wall).
        private readonly bool walls;
        private FloorMarker marker;
        private bool armed;
        private bool lookingUp;
        private bool valid;
        private bool charging;
        private float chargeStart;
        private float chargeSeconds = 1f;
        private Vector3 point;
        private Vector3 normal = Vector3.up;
        private float yaw;
        private float[] reported;
        private float reportedAt = -10f;
        private float nextReport;

        internal bool ChargeStarted { get; private set; }

        internal StaffArming(System.Func<FloorMarker> makeMarker, bool walls = false)
        {
            this.makeMarker = makeMarker;
            this.walls = walls;
        }

        private float LocalProgress
        {
            get
            {
                if (armed) return 1f;
                if (!charging) return 0f;
                return Mathf.Clamp01((Time.time - chargeStart) / chargeSeconds);
            }
        }

        internal float[] State()
        {
            // Report layout: [0] armed, [1] valid, [2..4] floor point, [5] yaw, [6] charge
            // progress. Receivers accept six or more entries, so index 6 is optional.
            // [7..9] is the surface normal, which NormalOf reads.
            return new float[] { armed ? 1f : 0f, valid ? 1f : 0f, point.x, point.y, point.z, yaw, LocalProgress,
                normal.x, normal.y, normal.z };
        }

        // The surface normal in a state; a report without one counts as the floor's up.
        internal static Vector3 NormalOf(float[] state) =>
            state != null && state.Length >= 10 ? new Vector3(state[7], state[8], state[9]) : Vector3.up;

        internal float Progress(bool heldByLocal, bool hasHolder)
        {
            if (heldByLocal) return LocalProgress;
            if (!hasHolder || !ReportFresh) return 0f;
            if (reported[0] > 0.5f) return 1f;
            return reported.Length < 7 ? 0f : Mathf.Clamp01(reported[6]);
        }

        /// <summary>
        /// A report stays usable for 0.6 s, which is six send intervals of 0.1 s.
        /// </summary>
        private bool ReportFresh => reported != null && reported.Length >= 6 && Time.time - reportedAt <= ReportMaxAge;

        internal bool Armed(bool heldByLocal, bool hasHolder)
        {
            if (heldByLocal) return armed;
            return hasHolder && ReportFresh && reported[0] > 0.5f;
        }

        internal float[] HostState(bool heldByLocal)
        {
            if (heldByLocal) return State();
            return ReportFresh ? reported : null;
        }

        internal void Receive(float[] state)
        {
            if (state == null || state.Length < 6) return;
            // The received array is kept as given, not copied.
            reported = state;
            reportedAt = Time.time;
        }

        internal void Disarm()
        {
            armed = false;
            charging = false;
            valid = false;
            if (marker != null) marker.Hide();
        }

        /// <summary>Returns true when the local holder should send its state now.</summary>
        internal bool Update(bool heldByLocal, float pitch, Transform view, PhysGrabObject self, PlayerAvatar holder,
            float lookUpAngle, float range, float chargeSeconds)
        {
            ChargeStarted = false;
            // A floor of 0.05 s keeps LocalProgress from dividing by zero.
            this.chargeSeconds = Mathf.Max(0.05f, chargeSeconds);

            // Non-holders clear their local state, so whoever picks up the staff next starts
            // unarmed and not charging.
            if (!heldByLocal)
            {
                armed = false;
                lookingUp = false;
                valid = false;
                charging = false;
                if (marker != null) marker.Hide();
                return false;
            }

            // Negative pitch means looking up. With lookUpAngle 60, a pitch of -60 or lower counts
            // as up.
            bool up = pitch <= -lookUpAngle;
            if (armed)
            {
                // Looking up again while armed cancels.
                if (up && !lookingUp) armed = false;
            }
            else if (up)
            {
                // A charge only begins on a fresh look up. This keeps the charge from restarting
                // right after arming or cancelling while the holder is still looking up.
                if (!charging && !lookingUp)
                {
                    charging = true;
                    chargeStart = Time.time;
                    ChargeStarted = true;
                }
                // The staff arms in the first frame where the full charge time has passed. Looking
                // away before then clears charging below.
                if (charging && Time.time - chargeStart >= this.chargeSeconds)
                {
                    armed = true;
                    charging = false;
                }
            }
            else
            {
                charging = false;
            }
            lookingUp = up;

            // The landing point only counts once armed and after looking back down. Without a
            // marker factory there is no floor test at all.
            valid = makeMarker == null
                ? armed && !up
                : armed && !up && FindFloor(view, self, holder, range, out point, out normal);

            if (view != null)
            {
                Vector3 forward = view.forward;
                // When looking almost straight up or down, the horizontal heading is undefined, so
                // the previous yaw is kept.
                if (new Vector2(forward.x, forward.z).sqrMagnitude > 0.0001f)
                    yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            }

            if (valid && makeMarker != null)
            {
                // The marker is created lazily, once, on the first valid frame.
                if (marker == null) marker = makeMarker();
                marker.Show(point, normal, yaw);
            }
            else if (marker != null)
            {
                marker.Hide();
            }

            // Reports are throttled to one per 0.1 s, and never sent in single player.
            if (!SemiFunc.IsMultiplayer() || Time.time < nextReport) return false;
            nextReport = Time.time + ReportInterval;
            return true;
        }

        private bool FindFloor(Transform view, PhysGrabObject self, PlayerAvatar holder, float range,
            out Vector3 point, out Vector3 normal)
        {
            point = default(Vector3);
            normal = Vector3.up;
            if (view == null) return false;

            // RaycastAll returns hits in no particular order, so the nearest accepted hit within
            // range is picked here.
            float nearest = range;
            RaycastHit best = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(view.position, view.forward, range,
                SemiFunc.LayerMaskGetVisionObstruct().value, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.distance >= nearest) continue;
                // Skips the staff itself and its holder, so the ray passes through them.
                if (self != null && hit.collider.GetComponentInParent<PhysGrabObject>() == self) continue;
                if (holder != null && hit.collider.GetComponentInParent<PlayerAvatar>() == holder) continue;
                nearest = hit.distance;
                best = hit;
                found = true;
            }

            // Only fairly flat ground counts (or a wall, when walls count, but never a ceiling), and
            // never a player or a lightning target.
            if (!found || best.normal.y < (walls ? -0.7f : 0.7f)) return false;
            if (best.collider.GetComponentInParent<PlayerAvatar>() != null || LightningTargets.Of(best.collider) != null)
                return false;

            point = best.point;
            normal = best.normal;
            return true;
        }

        internal void Destroy()
        {
            // Only the marker needs destroying; this object is not a component.
            if (marker != null) UnityEngine.Object.Destroy(marker.gameObject);
            marker = null;
        }
    }
}
