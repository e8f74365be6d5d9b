/*
 * Runs a held cannon that swallows a soul orb and fires it back out in one of three ways,
 * depending on the orb's size. The host owns the Unloaded → Loaded → Cooling → Unloaded cycle and
 * pushes each change to every client through SendState and ApplyState. A non-host holder streams
 * their camera ray to the host so that host-side aiming matches their crosshair. Small orbs fire a
 * cone shockwave, medium orbs fire a burst of bolts and large orbs fire one exploding bolt; only
 * the host deals damage. Bolts are tracked by shot id in inFlight until Impact or Forget removes
 * them, and each frame UpdateLooks animates the tubes, sight, light and smoke from the current
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

public class OrbCannon : MonoBehaviour
{
    /// <summary>
    /// Orb size. It travels through RPCs as an int and is passed as an index to OrbFx.OrbModel and
    /// sight.Show, so the member order is part of the wire format.
    /// </summary>
    internal enum Kind { Small, Medium, Large }
    /// <summary>
    /// Also sent as an int over RPC. The host moves Loaded to Cooling on firing, and Update moves
    /// Cooling to Unloaded once coolUntil has passed.
    /// </summary>
    internal enum State { Unloaded, Loaded, Cooling }

    internal static readonly Color Pink = new Color(1f, 0.32f, 0.72f, 1f);
    internal static readonly Color PinkLight = new Color(1f, 0.62f, 0.86f, 1f);

    internal PhysGrabObject PhysGrabObject => physGrabObject;
    internal Vector3 Muzzle => transform.TransformPoint(muzzleLocal);
    /// <summary>
    /// World-space bore radius: the authored local radius times the x scale, with the scale floored
    /// at 0.01 so a collapsed transform cannot give zero.
    /// </summary>
    internal float BoreRadius => boreRadius * Mathf.Max(0.01f, transform.lossyScale.x);
    private bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
    internal PlayerAvatar Holder => ProjectileHits.Holder(physGrabObject);
    internal State CurrentState => state;
    internal Vector3 RearPoint => transform.TransformPoint(rearLocal);

    /// <summary>
    /// Private game fields reached by reflection. Each can be null if the lookup finds nothing, so
    /// every use checks for null first.
    /// </summary>
    private static readonly FieldInfo HeldByLocalField =
        AccessTools.Field(typeof(PhysGrabObject), "heldByLocalPlayer");
    private static readonly FieldInfo SuppressBatteryUIField =
        AccessTools.Field(typeof(ItemBattery), "suppressBatteryUI");
    private static readonly FieldInfo BatteryVisualField =
        AccessTools.Field(typeof(ItemBattery), "batteryVisualLogic");

    // ------------------------------------------------------------------
    // Fields
    // ------------------------------------------------------------------

    public MeshRenderer tubeRenderer;
    /// <summary>
    /// Local-space points at the front and back of the barrel; TryLoad and Fire turn them into
    /// world points every time they are used.
    /// </summary>
    public Vector3 muzzleLocal;
    public Vector3 rearLocal;
    /// <summary>
    /// Index into tubeRenderer's shared materials used only by the fallback glow look; -1 or out of
    /// range turns that fallback off.
    /// </summary>
    public int traceSlot = -1;
    public float boreRadius = 0.1f;
    public Sound shotSound;
    public Sound boomSound;
    public Sound loadSound;
    /// <summary>
    /// When set, the trigger is handed to FriendshipCannon and the tubes, light and sight use the
    /// blue look.
    /// </summary>
    public bool friendship;

    private FriendshipCannon friend;
    private ItemGun gun;
    private PhysGrabObject physGrabObject;
    private PhotonView photonView;
    private ItemBattery battery;

    /// <summary>
    /// Changed only inside ApplyState, so clients stay in step with whatever the host last sent.
    /// </summary>
    private State state = State.Unloaded;
    private Kind kind = Kind.Small;
    private float coolUntil;
    /// <summary>
    /// Host-side counter. Each shot id is multiplied by 16 in Fire and Burst, giving every bolt of
    /// one trigger pull its own key.
    /// </summary>
    private int shotCounter;
    /// <summary>
    /// Bolts spawned on this client, keyed by shot id, so that an impact RPC can find and destroy
    /// the matching local object.
    /// </summary>
    private readonly Dictionary<int, OrbShot> inFlight = new Dictionary<int, OrbShot>();

    private Material[] darkMaterials;
    private Material[] glowMaterials;
    private Material glowTrace;

    private OrbTubes.Parts tubes;
    private OrbSight sight;
    private const float FlowSpeed = 0.9f;

    private GameObject loadedOrb;
    private Light loadedLight;
    private ParticleSystem smokeMuzzle;
    private ParticleSystem smokeRear;
    /// <summary>
    /// Drive the 0.30 s animation of the orb flying from where it lay into the muzzle after
    /// loading.
    /// </summary>
    private float suckUntil;
    private Vector3 suckFrom;

    /// <summary>
    /// Last aim array received from the remote holder and the time it arrived. AimRay ignores it
    /// once it is older than ReportMaxAge.
    /// </summary>
    private float[] reportedAim;
    private float reportedAt;
    private float nextReport;
    private const float ReportInterval = 0.1f;
    private const float ReportMaxAge = 0.6f;

    // ------------------------------------------------------------------
    // Setup
    // ------------------------------------------------------------------

    private void Awake()
    {
        // Sibling components. Any of them may be missing, and later code checks battery, friend
        // and the renderers for null before using them.
        gun = GetComponent<ItemGun>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        battery = GetComponent<ItemBattery>();
        friend = GetComponent<FriendshipCannon>();
        SetupLooks();
    }

    /// <summary>
    /// The holder's camera override transform, or null if there is no holder or camera, or if the
    /// call throws.
    /// </summary>
    private Transform HolderView
    {
        get
        {
            PlayerAvatar a = Holder;
            if (a == null || a.localCamera == null) return null;
            try { return a.localCamera.GetOverrideTransform(); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Packs an aim ray as six floats: origin x, y, z, then direction x, y, z. It prefers the local
    /// main camera when this client holds the cannon, then the holder's view, and finally the
    /// muzzle and barrel forward.
    /// </summary>
    private float[] LocalAim()
    {
        Transform t = HeldByLocal && Camera.main != null ? Camera.main.transform : HolderView;
        Vector3 o = t != null ? t.position : Muzzle;
        Vector3 d = t != null ? t.forward : transform.forward;
        return new[] { o.x, o.y, o.z, d.x, d.y, d.z };
    }

    /// <summary>
    /// Accepts an aim report only from the player currently holding the cannon, and only with at
    /// least six values. Anything else is dropped silently.
    /// </summary>
    [PunRPC]
    public void HWPOrbCannonAimRPC(float[] aim, PhotonMessageInfo info)
    {
        PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender);
        if (p == null || p != Holder || aim == null || aim.Length < 6) return;
        reportedAim = aim;
        reportedAt = Time.time;
    }

    /// <summary>
    /// Reads the game's private held-by-local flag; false when the field could not be found or
    /// there is no grab object.
    /// </summary>
    private bool HeldByLocal =>
        HeldByLocalField != null && physGrabObject != null &&
        (bool)HeldByLocalField.GetValue(physGrabObject);

    /// <summary>
    /// Uses the remote holder's report while it is at most 0.6 s old and the local player is not
    /// the one holding; otherwise it computes the aim here.
    /// </summary>
    internal void AimRay(out Vector3 origin, out Vector3 dir)
    {
        float[] a = !HeldByLocal && reportedAim != null && Time.time - reportedAt <= ReportMaxAge
            ? reportedAim : LocalAim();
        origin = new Vector3(a[0], a[1], a[2]);
        dir = new Vector3(a[3], a[4], a[5]);
        // A zero-length reported direction would normalize to zero, so the barrel's forward is
        // used instead.
        if (dir.sqrMagnitude < 1e-6f) dir = transform.forward;
        dir.Normalize();
    }

    /// <summary>
    /// Distance along the ray to the nearest hit that counts, capped at 80 m. RaycastAll returns
    /// hits in no particular order, so the loop keeps the minimum: a player at 2 m and a wall at 5
    /// m give a point 5 m out.
    /// </summary>
    internal Vector3 AimPoint(Vector3 origin, Vector3 dir)
    {
        const float max = 80f;
        float d = max;
        RaycastHit[] hits = Physics.RaycastAll(origin, dir, max, ProjectileHits.Mask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Collider c = hit.collider;
            // Any hit at or beyond the best distance so far cannot win.
            if (c == null || hit.distance >= d) continue;
            if (c.GetComponentInParent<PlayerAvatar>() != null ||
                c.GetComponentInParent<PlayerController>() != null ||
                LayerMask.LayerToName(c.gameObject.layer).StartsWith("Player")) continue;
            PhysGrabObject pg = c.GetComponentInParent<PhysGrabObject>();
            // The cannon's own body and anything currently grabbed are looked through, so a
            // carried object does not pull the target onto itself.
            if (pg != null && (pg == physGrabObject || pg.grabbed)) continue;
            d = hit.distance;
        }
        return origin + dir * d;
    }

    // ------------------------------------------------------------------
    // The trigger
    // ------------------------------------------------------------------

    /// <summary>Host only. Send whatever the cannon is ready to do.</summary>
    internal bool HostTrigger()
    {
        // Returns true only when a shot actually went out. Loading and the cooling state return
        // false.
        AimRay(out Vector3 origin, out Vector3 dir);
        if (friendship)
            return friend != null && friend.HostTrigger(origin, dir);
        switch (state)
        {
            case State.Loaded:
            {
                // Where the shooter is looking. The bolts fly there, so the
                // crosshair is on the thing you shoot.
                Vector3 target = AimPoint(origin, dir);
                int id = ++shotCounter;
                // RpcTarget.All includes the host, so in multiplayer the host's own Fire also runs
                // through the RPC.
                if (SemiFunc.IsMultiplayer())
                    photonView.RPC("HWPOrbCannonFireRPC", RpcTarget.All, (int)kind, id, target);
                else Fire(kind, id, target);
                // Cooling is broadcast with the current kind and the muzzle as the from point; the
                // from point only matters on a Loaded transition.
                SendState(State.Cooling, kind, Muzzle);
                coolUntil = Time.time + Settings.OrbCooldown.Value;
                return true;
            }
            case State.Unloaded:
                // Aim at a soul orb to load it.
                TryLoad(origin, dir);
                return false;
            default:
                return false;     // Cooling: let the trigger go and pull again
        }
    }

    /// <summary>
    /// Loads the orb that best fits the aim. An orb must pass two tests: its surface must be within
    /// OrbLoadRange of the barrel, and it must lie in front of the aim origin, near the line of
    /// sight.
    /// </summary>
    private void TryLoad(Vector3 origin, Vector3 dir)
    {
        // Along the aim: the orb closest to the line of sight wins, as long as
        // it is within the load range of the barrel.
        EnemyValuable best = null;
        float bestScore = float.MaxValue;
        Vector3 muzzle = Muzzle;
        float slack = Settings.OrbLoadRange.Value;

        foreach (EnemyValuable ev in UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None))
        {
            // Skips destroyed or disabled orbs and those whose grab object is already marked dead,
            // such as an orb eaten a moment ago.
            if (ev == null || !ev.isActiveAndEnabled) continue;
            PhysGrabObject pg = ev.GetComponent<PhysGrabObject>();
            if (pg == null || pg.dead) continue;
            Vector3 c = Centre(ev);
            float r = OrbRadius(ev);

            // Must be within reach of the barrel.
            Vector3 onBore = ClosestOnSegment(RearPoint, muzzle, c);
            // Gap from the orb's surface to the bore surface, measured from the nearest point on
            // the rear-to-muzzle segment. Example: centre 0.6 m from the barrel, orb radius 0.15
            // and bore 0.1 give a gap of 0.35, which passes if the range setting is 0.5.
            if (Vector3.Distance(onBore, c) - r - BoreRadius > slack) continue;

            // Only in front of the shooter and close to the line of sight.
            Vector3 to = c - origin;
            float along = Vector3.Dot(to, dir);
            if (along <= 0f) continue;
            // Perpendicular distance from the orb centre to the aim line; along is how far ahead
            // of the origin the orb lies.
            float off = (to - dir * along).magnitude;
            if (off > r + 0.12f) continue;
            // Mostly how far off-line the orb is, relative to its size, with a small nudge towards
            // nearer orbs. Example: off 0.1, r 0.2, along 3 scores 0.53; off 0.05, r 0.2, along 10
            // scores 0.35 and wins.
            float score = off / Mathf.Max(0.05f, r) + along * 0.01f;
            if (score < bestScore) { bestScore = score; best = ev; }
        }
        if (best == null)
        {
            if (Settings.OrbDebugLog.Value) Plugin.Log.LogInfo("Orb Cannon: trigger pulled, but no soul orb in reach along the aim.");
            return;
        }

        Kind k = KindOf(best);
        Vector3 from = Centre(best);
        PhysGrabObject orbPg = best.GetComponent<PhysGrabObject>();
        // Acts on the object that carries the grab component, which may differ from the one
        // carrying EnemyValuable.
        GameObject orb = orbPg != null ? orbPg.gameObject : best.gameObject;
        PhotonView orbView = orb.GetComponent<PhotonView>();
        if (Settings.OrbDebugLog.Value)
            Plugin.Log.LogInfo($"Orb Cannon: eating '{orb.name}' (parent '{(orb.transform.parent != null ? orb.transform.parent.name : "none")}', view {(orbView != null ? orbView.ViewID : -1)}, renderers {orb.GetComponentsInChildren<Renderer>(true).Length}).");

        // Hide it EVERYWHERE first, so it vanishes into the mouth
        try
        {
            // Hides the orb on every client first. Without a PhotonView it can only be hidden
            // here, even in multiplayer.
            if (SemiFunc.IsMultiplayer() && orbView != null)
                photonView.RPC("HWPOrbCannonEatRPC", RpcTarget.All, orbView.ViewID);
            else Vanish(orb);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Orb Cannon: hiding the orb failed: {e}"); }
        try
        {
            // Marking it dead first keeps TryLoad and the grab code from treating it as live while
            // it is destroyed. In single player the object itself is also destroyed.
            if (orbPg != null) { orbPg.dead = true; orbPg.DestroyPhysGrabObject(); }
            if (!SemiFunc.IsMultiplayer() && orb != null) UnityEngine.Object.Destroy(orb);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Orb Cannon: removing the orb failed: {e}"); }

        if (Settings.OrbDebugLog.Value)
            Plugin.Log.LogInfo($"Orb Cannon: loaded a {k} orb ('{best.name}').");

        // The orb's centre goes along as the from point so that every client can animate it flying
        // into the muzzle.
        SendState(State.Loaded, k, from);
    }

    [PunRPC]
    public void HWPOrbCannonEatRPC(int orbViewId, PhotonMessageInfo info)
    {
        // Acts only when SemiFunc.MasterOnlyRPC accepts the sender.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        PhotonView v = PhotonView.Find(orbViewId);
        if (v != null) Vanish(v.gameObject);
    }

    /// <summary>
    /// Turns off every renderer, collider and light, including those on inactive children, before
    /// deactivating the object. The orb then disappears at once.
    /// </summary>
    private static void Vanish(GameObject orbObject)
    {
        if (orbObject == null) return;
        foreach (Renderer r in orbObject.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (Collider c in orbObject.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (Light l in orbObject.GetComponentsInChildren<Light>(true)) l.enabled = false;
        orbObject.SetActive(false);
    }

    /// <summary>
    /// Rigidbody centre of mass when there is one, otherwise the transform position.
    /// </summary>
    private static Vector3 Centre(Component c)
    {
        Rigidbody rb = c.GetComponent<Rigidbody>();
        return rb != null ? rb.worldCenterOfMass : c.transform.position;
    }

    /// <summary>
    /// Largest half-extent estimate over solid colliders: for a cube, the extents magnitude is
    /// e·√3, so dividing by √3 gives e back (extents 0.2 on each axis give 0.2). Triggers are
    /// ignored, and a result of 0.01 or below falls back to 0.15.
    /// </summary>
    private static float OrbRadius(EnemyValuable ev)
    {
        float r = 0f;
        foreach (Collider c in ev.GetComponentsInChildren<Collider>())
            if (!c.isTrigger) r = Mathf.Max(r, c.bounds.extents.magnitude / Mathf.Sqrt(3f));
        return r > 0.01f ? r : 0.15f;
    }

    /// <summary>What size of orb this is, taken from the orb itself.</summary>
    private static Kind KindOf(EnemyValuable ev)
    {
        // Checked in order, so a name containing both "small" and "large" counts as Small.
        string n = ev.name.ToLowerInvariant();
        if (n.Contains("small")) return Kind.Small;
        if (n.Contains("medium")) return Kind.Medium;
        if (n.Contains("big") || n.Contains("large")) return Kind.Large;

        // Second source: the explosion component's size, with any size other than Small or Medium
        // read as Large.
        EnemyValuableExplosion exp = ev.enemyValuableExplosion != null
            ? ev.enemyValuableExplosion.GetComponent<EnemyValuableExplosion>() : null;
        if (exp != null)
        {
            switch (exp.size)
            {
                case EnemyValuableExplosion.Size.Small: return Kind.Small;
                case EnemyValuableExplosion.Size.Medium: return Kind.Medium;
                default: return Kind.Large;
            }
        }
        // Last resort, by radius: below 0.15 is Small, below 0.25 is Medium (a 0.2 orb), anything
        // else is Large.
        float r = OrbRadius(ev);
        return r < 0.15f ? Kind.Small : r < 0.25f ? Kind.Medium : Kind.Large;
    }

    /// <summary>
    /// Projects p onto the segment from a to b and clamps to the ends; a degenerate segment returns
    /// a. Example: a=(0,0,0), b=(0,0,1), p=(0,1,2) gives t=2, clamped to 1, which is b.
    /// </summary>
    internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
        return a + ab * t;
    }

    /// <summary>
    /// Lets a caller switch state while keeping the current kind. Cooling also restarts the host's
    /// cooldown timer.
    /// </summary>
    internal void FriendSetState(State s)
    {
        if (s == State.Cooling) coolUntil = Time.time + Settings.OrbCooldown.Value;
        SendState(s, kind, Muzzle);
    }

    /// <summary>
    /// In multiplayer every client, the host included, applies the state through the RPC; in single
    /// player it is applied directly.
    /// </summary>
    private void SendState(State s, Kind k, Vector3 from)
    {
        if (SemiFunc.IsMultiplayer())
            photonView.RPC("HWPOrbCannonStateRPC", RpcTarget.All, (int)s, (int)k, from);
        else ApplyState(s, k, from);
    }

    [PunRPC]
    public void HWPOrbCannonStateRPC(int s, int k, Vector3 from, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ApplyState((State)s, (Kind)k, from);
    }

    /// <summary>
    /// The load effects run only on the transition into Loaded, so a repeated Loaded does not
    /// replay the sound or rebuild the model.
    /// </summary>
    private void ApplyState(State s, Kind k, Vector3 from)
    {
        State prev = state;
        state = s;
        kind = k;
        if (s == State.Loaded && prev != State.Loaded)
        {
            suckFrom = from;
            // 0.30 s is the length of the suck animation; UpdateLooks divides by the same value.
            suckUntil = Time.time + 0.30f;
            Play(loadSound, Muzzle);
            // Any earlier model is destroyed before a new one is made, so only one loaded orb
            // object exists at a time. Friendship mode makes none.
            if (loadedOrb != null) Destroy(loadedOrb);
            loadedOrb = friendship ? null : OrbFx.OrbModel(transform, "Loaded Orb", (int)k, 1f);
        }
        // Each client sets its own cooldown end from its own clock; non-host clients use it only
        // for the smoke timeout in UpdateLooks.
        if (s == State.Cooling) coolUntil = Time.time + Settings.OrbCooldown.Value;
        ShowState();
    }

    private void Update()
    {
        // Keep the shooter's eye on the crosshair the whole time they hold it.
        if (HeldByLocal && SemiFunc.IsMultiplayer() && !IsHost && Time.time >= nextReport)
        {
            nextReport = Time.time + ReportInterval;
            try { photonView.RPC("HWPOrbCannonAimRPC", RpcTarget.MasterClient, (object)LocalAim()); }
            catch (Exception e) { Plugin.Log.LogWarning($"Orb Cannon aim report failed: {e}"); nextReport = Time.time + 2f; }
        }
        // Only the host ends the cooldown, and it broadcasts Unloaded so clients follow.
        if (IsHost && state == State.Cooling && Time.time >= coolUntil)
            SendState(State.Unloaded, kind, Muzzle);

        UpdateLooks();
    }

    /// <summary>
    /// Held, the game draws a battery counter over the weapon. It means
    /// nothing for this, so it is turned off: the state is shown on the
    /// sight and on the body.
    /// </summary>
    private void LateUpdate()
    {
        if (battery == null)
            return;
        if (SuppressBatteryUIField != null)
            SuppressBatteryUIField.SetValue(battery, true);
        // Besides setting the suppress flag, it deactivates the battery's visual object every
        // frame in case it gets switched back on.
        if (BatteryVisualField != null &&
            BatteryVisualField.GetValue(battery) is Component c &&
            c != null && c.gameObject.activeSelf)
            c.gameObject.SetActive(false);
    }

    // ------------------------------------------------------------------
    // Firing
    // ------------------------------------------------------------------

    [PunRPC]
    public void HWPOrbCannonFireRPC(int k, int id, Vector3 target, PhotonMessageInfo info)
    {
        // Acts only when SemiFunc.MasterOnlyRPC accepts the sender.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Fire((Kind)k, id, target);
    }

    /// <summary>
    /// Runs on every client for the effects. Only the host, which has authority, starts the damage
    /// coroutine or spawns bolts that can deal hits.
    /// </summary>
    private void Fire(Kind k, int id, Vector3 target)
    {
        bool authority = IsHost;
        Vector3 o = Muzzle, d = target - o;
        // A target closer than 0.1 m (squared 0.01) gives no usable direction, so the flare points
        // along the barrel.
        OrbFx.LaserFlare(o, d.sqrMagnitude > 0.01f ? d : transform.forward, OrbTubes.LiquidPink, OrbTubes.LiquidPinkLight);
        PlayerAvatar shooter = Holder;

        if (Settings.OrbDebugLog.Value && authority)
            Plugin.Log.LogInfo($"Orb Cannon: firing a {k} orb from {o} at {target} ({Vector3.Distance(o, target):0.0} m, " +
                $"{Vector3.Angle(transform.forward, target - o):0}° off the barrel).");

        switch (k)
        {
            case Kind.Small:
            {
                // Straight out the front, towards the target. The wave spreads
                // out and hits what the cone reaches as it gets there.
                Vector3 origin = Muzzle;
                Vector3 dir = target - origin;
                if (dir.sqrMagnitude < 0.0001f) dir = transform.forward;
                dir.Normalize();
                OrbFx.Shockwave(origin, dir, Settings.OrbConeRange.Value,
                    Settings.OrbConeAngle.Value, Settings.OrbConeSpeed.Value);
                // With no boom sound the shot sound plays in its place; the boom call that follows
                // returns at once on null.
                if (boomSound == null) Play(shotSound, origin, 2f);
                Play(boomSound, origin, 2f);
                if (authority) StartCoroutine(HostShockwave(origin, dir, shooter));
                break;
            }
            case Kind.Medium:
                StartCoroutine(Burst(id, target, authority, shooter));
                break;
            default:
                // A large orb is one bolt whose shot id is id*16, the same base that Burst uses.
                Launch(id * 16, Kind.Large, target, authority, shooter);
                break;
        }
    }

    /// <summary>
    /// Fires OrbBurstShots bolts with shot ids id*16 + i, waiting OrbBurstGap between bolts but not
    /// after the last one.
    /// </summary>
    private System.Collections.IEnumerator Burst(int id, Vector3 target, bool authority, PlayerAvatar shooter)
    {
        int n = Settings.OrbBurstShots.Value;
        for (int i = 0; i < n; i++)
        {
            Launch(id * 16 + i, Kind.Medium, target, authority, shooter);
            if (i < n - 1) yield return new WaitForSeconds(Settings.OrbBurstGap.Value);
        }
    }

    private void Launch(int shotId, Kind k, Vector3 target, bool authority, PlayerAvatar shooter)
    {
        Vector3 muzzle = Muzzle;
        Vector3 dir = target - muzzle;
        if (dir.sqrMagnitude < 0.0001f) dir = transform.forward;
        dir.Normalize();

        // Clear of the iron before the first fixed step, and never past the
        // thing being aimed at.
        float ahead = Settings.OrbSpawnAhead.Value;
        if (Physics.Raycast(muzzle, dir, out RaycastHit hit, ahead,
                SemiFunc.LayerMaskGetVisionObstruct().value, QueryTriggerInteraction.Ignore) &&
            hit.collider.GetComponentInParent<PlayerAvatar>() == null &&
            hit.collider.GetComponentInParent<PhysGrabObject>() != physGrabObject)
            ahead = Mathf.Max(0f, hit.distance - 0.05f);
        Vector3 origin = muzzle + dir * ahead;
        // Re-aims from the spawn point while the target is more than 0.2 m away (0.04 squared) and
        // still in front, so the bolt heads at the crosshair rather than running parallel to it.
        if ((target - origin).sqrMagnitude > 0.04f && Vector3.Dot(target - origin, dir) > 0f)
            dir = (target - origin).normalized;

        // Speed is set relative to the plasma bolt: the big-orb ratio for Large, the burst ratio
        // otherwise.
        float speed = PlasmaBolt.Speed *
            (k == Kind.Large ? Settings.OrbBigSpeedVsPlasma.Value : Settings.OrbBurstSpeedVsPlasma.Value);
        // Sized from the measured orb radii where known, otherwise a fallback.
        float radius = k == Kind.Large
            ? (OrbCannonBuilder.OrbRadii[2] > 0.01f ? OrbCannonBuilder.OrbRadii[2] : Mathf.Max(0.06f, BoreRadius * 0.85f))
            : (OrbCannonBuilder.OrbRadii[0] > 0.01f ? OrbCannonBuilder.OrbRadii[0] : 0.055f);

        Play(shotSound, muzzle);
        OrbFx.MuzzleFlash(muzzle, dir, k == Kind.Large ? 1.4f : 0.7f);

        try
        {
            OrbShot shot = OrbShot.Spawn(this, shotId, k, origin, Quaternion.LookRotation(dir),
                speed, radius, authority, shooter);
            // Registered by id so that Impact on this client can remove it.
            if (shot != null) inFlight[shotId] = shot;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Orb Cannon: launching an orb failed: {e}");
        }
    }

    // ------------------------------------------------------------------
    // The small orb: nothing flies, a wave of plasma leaves the iron
    // ------------------------------------------------------------------

    /// <summary>
    /// Every enemy, object and player (other than the shooter) in the cone and
    /// not behind a wall is hit, nearest first, as the wave reaches them.
    /// </summary>
    private System.Collections.IEnumerator HostShockwave(Vector3 from, Vector3 dir, PlayerAvatar shooter)
    {
        float range = Settings.OrbConeRange.Value;
        float half = Settings.OrbConeAngle.Value / 2f;
        int damage = Settings.OrbConeDamage.Value;
        float speed = Mathf.Max(1f, Settings.OrbConeSpeed.Value);

        // One hit per enemy, or per root transform for anything else, even when several of its
        // colliders are found.
        var hurt = new HashSet<UnityEngine.Object>();
        var targets = new List<(float dist, Collider col, Enemy en, PlayerAvatar pa)>();

        // One cast for everything in reach; then check what each one actually is.
        Collider[] found = Physics.OverlapSphere(from, range,
            ProjectileHits.Mask | LayerMask.GetMask("PhysGrabObject"),
            QueryTriggerInteraction.Collide);
        foreach (Collider c in found)
        {
            if (c == null || c.GetComponentInParent<PhysGrabObject>() == physGrabObject)
                continue;
            EnemyRigidbody erb = c.GetComponentInParent<EnemyRigidbody>();
            Enemy en = erb != null ? erb.enemy : c.GetComponentInParent<Enemy>();
            // Items, valuables and players are skipped here unless they belong to an enemy.
            // Players are gathered separately below.
            if (en == null && (c.GetComponentInParent<ItemAttributes>() != null ||
                c.GetComponentInParent<ValuableObject>() != null || c.GetComponentInParent<PlayerAvatar>() != null))
                continue;
            UnityEngine.Object key = en != null ? (UnityEngine.Object)en : c.transform.root;
            if (hurt.Contains(key)) continue;
            // Enemies are tested at their centre transform when they have one; anything else is
            // tested at its collider point nearest the blast.
            Vector3 at = en != null && en.CenterTransform != null ? en.CenterTransform.position : c.ClosestPoint(from);
            if (!InCone(from, dir, at, range, half)) continue;
            // A wall or a door in the way keeps what is behind it safe.
            if (Blocked(from, at) && Blocked(from, c.ClosestPoint(from))) continue;
            hurt.Add(key);
            targets.Add((Vector3.Distance(from, at), c, en, null));
        }

        // And the crew themselves, if they are standing in it.
        foreach (PlayerAvatar pa in SemiFunc.PlayerGetList())
        {
            if (pa == shooter || !ProjectileHits.Alive(pa) || !pa.gameObject.activeInHierarchy)
                continue;
            // Players are tested at a point 0.9 m above their feet, with 0.3 m of extra range.
            Vector3 chest = pa.transform.position + Vector3.up * 0.9f;
            if (!InCone(from, dir, chest, range + 0.3f, half) || Blocked(from, chest)) continue;
            targets.Add((Vector3.Distance(from, chest), null, null, pa));
        }

        // Nearest first: the hits land as the wave reaches them.
        targets.Sort((x, y) => x.dist.CompareTo(y.dist));
        if (Settings.OrbDebugLog.Value)
            Plugin.Log.LogInfo($"Orb Cannon: the shockwave will reach {targets.Count} target(s).");

        float start = Time.time;
        foreach (var tgt in targets)
        {
            // Hit time is the distance divided by the wave speed. Example: 9 m at 12 m/s lands
            // 0.75 s after the shot.
            float due = start + tgt.dist / speed;
            while (Time.time < due) yield return null;
            if (tgt.pa != null)
            {
                // Checked again at hit time, since the player may have died while the wave
                // travelled.
                if (ProjectileHits.Alive(tgt.pa))
                    ProjectileHits.HurtPlayer(tgt.pa, damage, tgt.pa.transform.position + Vector3.up * 0.9f);
                continue;
            }
            // The collider may have been destroyed while waiting; Unity's null test catches that.
            if (tgt.col == null)
                continue;
            if (tgt.en != null)
            {
                // Enemies take a small blast just in front of the point hit.
                Vector3 hitAt = tgt.col.ClosestPoint(from);
                Vector3 push = (hitAt - from).sqrMagnitude > 0.0001f ? (hitAt - from).normalized : dir;
                // A small blast of radius 0.45 is set 0.25 m back towards the cannon from the hit
                // point, pushing along the line from the blast.
                RocketExplosion.EnemyHit(hitAt - push * 0.25f, 0.45f, damage, Settings.OrbConePush.Value);
                if (Settings.OrbDebugLog.Value)
                    Plugin.Log.LogInfo($"Orb Cannon: the shockwave hit '{tgt.en.name}' at {tgt.dist:0.0} m.");
            }
            else ProjectileHits.HurtEnemy(tgt.col, damage, (tgt.col.bounds.center - from).normalized);
        }
    }

    /// <summary>
    /// True when a vision-obstructing surface lies between the points. Enemies, players and grab
    /// objects never count as blockers. The cast stops 0.02 m short, and points under 0.05 m apart
    /// are never blocked.
    /// </summary>
    private bool Blocked(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        if (len < 0.05f) return false;
        RaycastHit[] hits = Physics.RaycastAll(from, d / len, len - 0.02f,
            SemiFunc.LayerMaskGetVisionObstruct().value, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit h in hits)
        {
            Collider c = h.collider;
            if (c == null) continue;
            if (c.GetComponentInParent<EnemyRigidbody>() != null || c.GetComponentInParent<Enemy>() != null ||
                c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerController>() != null ||
                c.GetComponentInParent<PhysGrabObject>() != null) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Anything within 0.3 m counts as inside regardless of angle; otherwise it must be within
    /// range and within halfAngle of dir.
    /// </summary>
    private static bool InCone(Vector3 from, Vector3 dir, Vector3 at, float range, float halfAngle)
    {
        Vector3 to = at - from;
        float len = to.magnitude;
        if (len > range) return false;
        if (len < 0.3f) return true;
        return Vector3.Angle(dir, to) <= halfAngle;
    }

    /// <summary>Host only: the orb has hit something.</summary>
    internal void HostImpact(int shotId, Kind k, Vector3 position)
    {
        if (SemiFunc.IsMultiplayer())
            photonView.RPC("HWPOrbCannonImpactRPC", RpcTarget.All, shotId, (int)k, position);
        else Impact(shotId, k, position);
    }

    [PunRPC]
    public void HWPOrbCannonImpactRPC(int shotId, int k, Vector3 position, PhotonMessageInfo info)
    {
        // Acts only when SemiFunc.MasterOnlyRPC accepts the sender.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        Impact(shotId, (Kind)k, position);
    }

    /// <summary>
    /// Removes and destroys the local bolt if it is still tracked, then plays the plasma explosion
    /// and blast for Large, or a small burst for the others.
    /// </summary>
    private void Impact(int shotId, Kind k, Vector3 position)
    {
        if (inFlight.TryGetValue(shotId, out OrbShot shot))
        {
            inFlight.Remove(shotId);
            if (shot != null) UnityEngine.Object.Destroy(shot.gameObject);
        }
        if (k == Kind.Large)
        {
            OrbFx.PlasmaExplosion(position, RocketExplosion.SplashRadius);
            RocketExplosion.SpawnBlastOnly(position);
        }
        else
        {
            OrbFx.Burst(position, 0.45f);
        }
    }

    /// <summary>Forget a shot the host has spent.</summary>
    internal void Forget(int shotId) => inFlight.Remove(shotId);

    // ------------------------------------------------------------------
    // Looks and sound
    // ------------------------------------------------------------------

    internal static void Play(Sound s, Vector3 at, float reach = 1f)
    {
        if (s == null) return;
        // Any exception is logged and swallowed, so a failing sound cannot stop a shot or a load.
        try { s.Play(at, 1f, reach, 1f, reach); }
        catch (Exception e) { Plugin.Log.LogWarning($"Orb Cannon sound failed: {e}"); }
    }

    /// <summary>
    /// Destroys live bolts and the materials and sight this component built for itself.
    /// </summary>
    private void OnDestroy()
    {
        foreach (OrbShot s in inFlight.Values)
            if (s != null) Destroy(s.gameObject);
        inFlight.Clear();
        if (glowTrace != null) Destroy(glowTrace);
        if (tubes != null) { Destroy(tubes.Glow); Destroy(tubes.Dark); Destroy(tubes.Glass); }
        if (sight != null) sight.Cleanup();
    }

    /// <summary>
    /// Picks the first tube material whose name contains "Metal" to base the tubes and sight on,
    /// then builds the lights and smoke used by ShowState.
    /// </summary>
    private void SetupLooks()
    {
        Material metal = null;
        if (tubeRenderer != null)
        {
            foreach (Material m in tubeRenderer.sharedMaterials)
                if (m != null && m.name.Contains("Metal")) { metal = m; break; }
        }

        if (tubeRenderer != null)
        {
            try
            {
                tubes = friendship
                    ? OrbTubes.Attach(tubeRenderer.transform, metal, OrbTubes.LiquidBlue, OrbTubes.LiquidBlueLight)
                    : OrbTubes.Attach(tubeRenderer.transform, metal);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Orb Cannon: building the liquid tubes failed: {e}");
                tubes = null;
            }
            try { sight = OrbSight.Create(tubeRenderer.transform, metal, friendship); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Orb Cannon: building the sight screen failed: {e}");
                sight = null;
            }
        }

        // Fallback only when the liquid tubes could not be built: the trace slot is swapped
        // between the original and a glowing copy of the material array.
        if (tubes == null && tubeRenderer != null && traceSlot >= 0 && traceSlot < tubeRenderer.sharedMaterials.Length)
        {
            darkMaterials = tubeRenderer.sharedMaterials;
            glowMaterials = (Material[])darkMaterials.Clone();
            // Without the shader, glowMaterials is left null, and ShowState then skips the swap
            // entirely.
            Shader glow = Shader.Find("Sprites/Default");
            if (glow != null)
            {
                glowTrace = new Material(glow) { color = Pink, name = "HWP Orb Cannon Trace Glow" };
                glowMaterials[traceSlot] = glowTrace;
            }
            else glowMaterials = null;
        }

        loadedOrb = null;

        GameObject lightObject = new GameObject("Loaded Orb Light");
        lightObject.transform.SetParent(transform, false);
        lightObject.transform.localPosition = muzzleLocal;
        loadedLight = lightObject.AddComponent<Light>();
        loadedLight.type = LightType.Point;
        loadedLight.color = friendship ? OrbTubes.LiquidBlue : Pink;
        loadedLight.range = 2.5f;
        // Dark until loaded; UpdateLooks drives the intensity while the state is Loaded.
        loadedLight.intensity = 0f;
        loadedLight.shadows = LightShadows.None;

        // One emitter just in front of the muzzle and one just behind the rear, pointing outward;
        // ShowState switches them on during Cooling.
        smokeMuzzle = OrbFx.Smoke(transform, muzzleLocal + new Vector3(0f, 0f, 0.02f), Vector3.forward);
        smokeRear = OrbFx.Smoke(transform, rearLocal - new Vector3(0f, 0f, 0.02f), Vector3.back);
    }

    /// <summary>
    /// Sets the static look for the current state. The sight gets the kind index when Loaded, -2
    /// when Cooling and -1 when Unloaded.
    /// </summary>
    private void ShowState()
    {
        bool loaded = state == State.Loaded;
        if (tubeRenderer != null && darkMaterials != null && glowMaterials != null)
            tubeRenderer.sharedMaterials = loaded ? glowMaterials : darkMaterials;
        if (tubes != null && tubes.Core != null)
        {
            tubes.Core.sharedMaterial = loaded ? tubes.Glow : tubes.Dark;
            if (loaded) OrbTubes.SetLit(tubes, 0f);
            else OrbTubes.SetUnlit(tubes);
        }
        if (sight != null)
        {
            if (friendship)
                sight.ShowHead(state == State.Loaded && friend != null ? friend.Loaded : null,
                    state == State.Cooling);
            else
                sight.Show(state == State.Loaded ? (int)kind : (state == State.Cooling ? -2 : -1));
        }
        if (loadedOrb != null) loadedOrb.SetActive(loaded);
        if (!loaded && loadedLight != null) loadedLight.intensity = 0f;
        SetSmoke(state == State.Cooling);
    }

    /// <summary>
    /// Toggles emission while leaving the system playing, so particles already emitted finish on
    /// their own.
    /// </summary>
    private void SetSmoke(bool on)
    {
        foreach (ParticleSystem p in new[] { smokeMuzzle, smokeRear })
        {
            if (p == null) continue;
            var em = p.emission;
            em.enabled = on;
            if (on && !p.isPlaying) p.Play();
        }
    }

    /// <summary>
    /// While Loaded, this runs a pulse from 0 to 1 with a period of about 1.96 s (2π/3.2), which
    /// drives the glow colour, tube flow, orb size and light.
    /// </summary>
    private void UpdateLooks()
    {
        if (state == State.Loaded)
        {
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 3.2f);
            if (glowTrace != null)
                glowTrace.color = Color.Lerp(Pink, PinkLight, pulse * 0.6f);
            if (tubes != null && tubes.Glow != null)
            {
                tubes.Glow.mainTextureOffset = new Vector2(-Time.time * FlowSpeed, 0f);
                OrbTubes.SetLit(tubes, pulse * 0.35f);
            }
            if (loadedOrb != null)
            {
                // Orb size in local units: the world bore radius times a per-kind factor, divided
                // back by the scale. A 0.1 bore on a Medium orb gives 0.165.
                float w = BoreRadius * (kind == Kind.Small ? 1.4f : kind == Kind.Medium ? 1.65f : 1.85f)
                        / Mathf.Max(0.01f, transform.lossyScale.x);
                Vector3 rest = muzzleLocal - new Vector3(0f, 0f, w * 0.45f);
                Transform t = loadedOrb.transform;
                if (Time.time < suckUntil)
                {
                    // Example: with 0.15 s left, f is 0.5, so the orb is a quarter of the way
                    // there (f²) at 1.25 times its resting size.
                    float f = 1f - (suckUntil - Time.time) / 0.30f;   // 0 -> 1 as it arrives
                    Vector3 from = transform.InverseTransformPoint(suckFrom);
                    t.localPosition = Vector3.Lerp(from, rest, f * f);
                    t.localScale = Vector3.one * w * Mathf.Lerp(1.5f, 1f, f);
                }
                else
                {
                    t.localPosition = rest;
                    t.localScale = Vector3.one * w * (0.95f + 0.05f * pulse);
                }
            }
            if (loadedLight != null) loadedLight.intensity = 1.5f + 1.0f * pulse;
            return;
        }

        // Non-host clients stop the smoke on their own 0.5 s after their local cooldown ends,
        // without waiting for the Unloaded state.
        if (state == State.Cooling && Time.time >= coolUntil + 0.5f && !IsHost)
            SetSmoke(false);
    }
}
