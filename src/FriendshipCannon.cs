using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// Friendship Cannon mode: points at a living player who is currently tumbling (or at the
/// test dummy) and loads them as cannon ammo. Disabled or dead players are never picked.
///
/// A loaded rider is hidden, their colliders switched off, and their body is held at the
/// muzzle. The local rider's input is disabled and their camera aims along the barrel.
/// Firing launches the rider at the configured speed inside a bubble; the bubble pops on
/// first contact (or on timeout) and does the configured damage to the player or enemy it
/// hit. If the rider jumps while loaded, the cannon jams: a small explosion at the muzzle,
/// the rider is released, and the cannon goes to cooling. Putting the cannon away while
/// loaded sets the rider down beside whoever last held it. The host decides; every client
/// shows the hiding, the bubble and the effects.
/// </summary>
public class FriendshipCannon : MonoBehaviour
{
    const float BodyRadius = 0.45f;
    /// <summary>
    /// Load target id meaning the test dummy: no real player, so nothing is looked up
    /// by photon id.
    /// </summary>
    internal const int DummyId = -2;

    OrbCannon cannon;
    PhotonView view;

    /// <summary>Renderers hidden on the loaded player, restored on unload.</summary>
    readonly List<Renderer> hiddenRenderers = new List<Renderer>();
    /// <summary>Colliders disabled on the loaded player.</summary>
    readonly List<Collider> offColliders = new List<Collider>();
    PlayerAvatar loaded;
    /// <summary>Dummy-loaded state (mutually exclusive with <see cref="loaded"/>).</summary>
    FriendDummy dummy;
    PlayerTumble tumble;
    float nextKeepTumbling;
    float loadedAt;
    /// <summary>Shot in progress (host), or null.</summary>
    Flight flight;

    /// <summary>
    /// AccessTools.Field gives null when the field is absent. Every use checks for null, falling
    /// back to false or null.
    /// </summary>
    static readonly FieldInfo TumbleField = AccessTools.Field(typeof(PlayerAvatar), "tumble");
    static readonly FieldInfo IsTumblingField = AccessTools.Field(typeof(PlayerTumble), "isTumbling");
    static readonly FieldInfo TumbleRbField = AccessTools.Field(typeof(PlayerTumble), "rb");
    static readonly FieldInfo EquippedField = AccessTools.Field(typeof(ItemEquippable), "isEquipped");
    ItemEquippable equippable;
    /// <summary>
    /// Who was holding the cannon when last seen: when the cannon is put away while
    /// loaded, the rider is ejected beside them.
    /// </summary>
    PlayerAvatar lastHolder;
    bool Equipped => equippable != null && EquippedField != null && (bool)EquippedField.GetValue(equippable);

    /// <summary>Loaded player: the real player, or PlayerAvatar.instance when the dummy is loaded.</summary>
    internal PlayerAvatar Loaded => loaded != null ? loaded : (dummy != null ? PlayerAvatar.instance : null);
    bool HasRider => loaded != null || dummy != null;

    static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    static void Log(string m)
    {
        if (Settings.OrbDebugLog.Value) Plugin.Log.LogInfo("Friendship Cannon: " + m);
    }

    void Awake()
    {
        cannon = GetComponent<OrbCannon>();
        view = GetComponent<PhotonView>();
        equippable = GetComponent<ItemEquippable>();
    }

    internal static PlayerTumble TumbleOf(PlayerAvatar p)
    {
        return p != null && TumbleField != null ? TumbleField.GetValue(p) as PlayerTumble : null;
    }

    internal static bool IsTumbling(PlayerAvatar p)
    {
        PlayerTumble t = TumbleOf(p);
        return t != null && IsTumblingField != null && (bool)IsTumblingField.GetValue(t);
    }

    static Rigidbody BodyOf(PlayerTumble t)
    {
        return t != null && TumbleRbField != null ? TumbleRbField.GetValue(t) as Rigidbody : null;
    }

    /// <summary>Drivable rigidbody of whoever is loaded (player or dummy), or null.</summary>
    Rigidbody RiderBody => dummy != null ? dummy.Body : BodyOf(tumble);
    /// <summary>Root of the loaded rider.</summary>
    Transform RiderRoot => dummy != null ? dummy.transform
        : (tumble != null ? tumble.transform : null);

    /// <summary>Where a held rider is pinned: the muzzle, biased 0.3 m back.</summary>
    internal Vector3 HoldPoint =>
        transform.TransformPoint(cannon.muzzleLocal - new Vector3(0, 0, 0.3f));

    // ---------------- trigger ----------------

    /// <summary>
    /// Trigger pulled in Friendship Cannon mode. Loaded -> fire. Empty -> load the best
    /// tumbling player along the aim ray. Always returns false.
    /// </summary>
    internal bool HostTrigger(Vector3 origin, Vector3 dir)
    {
        switch (cannon.CurrentState)
        {
            case OrbCannon.State.Loaded:
            {
                Vector3 aim = cannon.AimPoint(origin, dir) - cannon.Muzzle;
                // Fire straight along the barrel when the aim point is within 0.5 m of the muzzle
                // or more than 60° off its axis.
                if (aim.sqrMagnitude < 0.25f || Vector3.Angle(aim, transform.forward) > 60f) aim = transform.forward;
                HostFire(aim.normalized);
                cannon.FriendSetState(OrbCannon.State.Cooling);
                return false;
            }
            case OrbCannon.State.Unloaded:
            {
                int id = FindTarget(origin, dir, out string who);
                // -1 means no target. The dummy uses -2, so -1 stays free to mean unload in
                // SendLoad.
                if (id == -1)
                {
                    Log("trigger pulled, but no tumbling player in reach along the aim.");
                    return false;
                }
                Log("loads " + who + ".");
                SendLoad(id);
                cannon.FriendSetState(OrbCannon.State.Loaded);
                return false;
            }
            default:
                return false;
        }
    }

    /// <summary>Best-scoring player near the ray who is tumbling (host).</summary>
    int FindTarget(Vector3 origin, Vector3 dir, out string who)
    {
        who = null;
        PlayerAvatar holder = cannon.Holder;
        Vector3 rear = cannon.RearPoint, front = cannon.Muzzle;
        float bestScore = float.MaxValue;
        int bestId = -1;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            // The holder cannot load themselves. A photon view is required, because the target is
            // sent by ViewID.
            if (p == null || p == holder || !ProjectileHits.Alive(p) || !IsTumbling(p) || p.photonView == null) continue;
            float s = Score(TumbleOf(p).transform.position, origin, dir, rear, front);
            if (s < bestScore)
            {
                bestScore = s;
                bestId = p.photonView.ViewID;
                who = SemiFunc.PlayerGetName(p);
            }
        }
        // Test dummy.
        if (FriendDummy.Instance != null && FriendDummy.Instance.Body != null
            && Score(FriendDummy.Instance.Body.worldCenterOfMass, origin, dir, rear, front) < bestScore)
        {
            bestId = DummyId;
            who = "the test dummy";
        }
        return bestId;
    }

    /// <summary>
    /// Score for a candidate body centre: float.MaxValue if out of reach or not aimed at;
    /// otherwise smaller offset from the aim ray wins, distance along the ray breaking ties.
    /// </summary>
    float Score(Vector3 c, Vector3 origin, Vector3 dir, Vector3 rear, Vector3 front)
    {
        // Reach is measured from the barrel segment (rear to muzzle), less body and bore radius.
        if (Vector3.Distance(OrbCannon.ClosestOnSegment(rear, front, c), c)
            - BodyRadius - cannon.BoreRadius > Settings.FriendLoadRange.Value) return float.MaxValue;
        Vector3 to = c - origin;
        float along = Vector3.Dot(to, dir);
        // Bodies behind the aim origin are rejected.
        if (along <= 0f) return float.MaxValue;
        float offset = (to - dir * along).magnitude;   // body centre's offset from the aim ray
        // Only bodies within 0.6 m of the aim ray qualify.
        if (offset > 0.6f) return float.MaxValue;
        // Lateral offset dominates: at 5 m along with a 0.3 m offset the score is 0.3 / 0.45 +
        // 0.05 ≈ 0.72. Each 0.1 m of offset (≈ 0.22) outweighs 22 m of distance.
        return offset / BodyRadius + along * 0.01f;
    }

    /// <summary>Release: the loaded rider is placed just in front of the muzzle with the given velocity.</summary>
    internal void HostRelease(Vector3 velocity)
    {
        if (!HasRider) return;
        // Read the body before SendLoad, because unloading clears the dummy and tumble fields that
        // RiderBody reads.
        Rigidbody rb = RiderBody;
        SendLoad(-1);
        if (rb != null)
        {
            // FixedUpdate kept the body kinematic while held; it must be dynamic to take the
            // velocity.
            rb.isKinematic = false;
            rb.position = cannon.Muzzle + transform.forward * 0.6f;
            rb.linearVelocity = velocity;
            rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// The cannon was put away while loaded: the rider is set down in front of whoever
    /// last held it, with a small push up and forward.
    /// </summary>
    void HostEject()
    {
        if (!HasRider) return;
        Rigidbody rb = RiderBody;
        SendLoad(-1);
        if (rb == null) return;
        Transform stand = lastHolder != null ? lastHolder.transform : transform;
        Vector3 fwd = stand.forward;
        fwd.y = 0f;
        // If the holder faces straight up or down, the flattened forward is near zero, so world
        // forward is used.
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        fwd.Normalize();
        rb.isKinematic = false;
        // The rider is set 1 m ahead and 0.8 m up, moving 2 m/s forward and 1.5 m/s up.
        rb.position = stand.position + fwd * 1.0f + Vector3.up * 0.8f;
        rb.linearVelocity = fwd * 2f + Vector3.up * 1.5f;
        rb.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Fire them: out of the muzzle at the configured launch speed, tumbling, with a bubble
    /// that pops on first contact.
    /// </summary>
    void HostFire(Vector3 dir)
    {
        if (!HasRider) return;
        Rigidbody rb = RiderBody;
        // Capture the player and id before SendLoad(-1) clears them. The flight and the fire
        // effect still need both.
        PlayerAvatar loadedPlayer = loaded;
        int id = dummy != null ? DummyId : loaded.photonView.ViewID;
        Log($"fires {(loadedPlayer != null ? SemiFunc.PlayerGetName(loadedPlayer) : "the test dummy")} at {Settings.FriendLaunchSpeed.Value:0} m/s.");
        // The rider becomes visible again and gets the bubble, on multiplayer clients too.
        SendLoad(-1);
        // RpcTarget.All includes the host, so effects run once everywhere. In single player they
        // run locally.
        if (SemiFunc.IsMultiplayer() && view != null)
            view.RPC("HWPFriendFireRPC", RpcTarget.All, id, cannon.Muzzle);
        else
            ShowFire(id, cannon.Muzzle);

        // Without a body, the effects still show but no flight is tracked.
        if (rb == null) return;
        rb.isKinematic = false;
        rb.position = cannon.Muzzle + dir * 0.9f;
        rb.linearVelocity = dir * Settings.FriendLaunchSpeed.Value;
        rb.angularVelocity = Random.insideUnitSphere * 8f;
        if (loadedPlayer != null)
        {
            PlayerTumble tumbleComp = TumbleOf(loadedPlayer);
            try { tumbleComp.TumbleOverrideTime(1.5f); } catch { }
            // Brief invincibility for the rider.
            try { loadedPlayer.playerHealth.InvincibleSet(0.3f); } catch { }
        }
        // The holder is stored so they are ignored as a target for the first 0.25 s.
        flight = new Flight
        {
            Body = rb, Player = loadedPlayer,
            Root = loadedPlayer != null ? TumbleOf(loadedPlayer).transform : rb.transform,
            Last = rb.position, Dir = dir, Start = Time.time, Holder = cannon.Holder,
        };
    }

    /// <summary>Shot in progress: detect contact, pop, clean up.</summary>
    void FlightTick()
    {
        Flight f = flight;
        // A body destroyed mid-flight ends the shot without a pop or damage.
        if (f.Body == null) { flight = null; return; }
        float age = Time.time - f.Start;
        float radius = Settings.FriendBubbleRadius.Value;
        // Brief invincibility for the rider while in flight; self-hits are filtered below.
        if (f.Player != null)
            try { f.Player.playerHealth.InvincibleSet(0.3f); } catch { }
        Vector3 c = f.Body.worldCenterOfMass;
        Vector3 step = c - f.Last;
        Collider hitCollider = null;
        PlayerAvatar hitPlayer = null;
        Vector3 hitPoint = c;
        bool contact = false;
        // Players first, along the step since the last tick
        PlayerAvatar playerHit; Vector3 playerHitPoint;
        if (step.sqrMagnitude > 1e-6f
            && ProjectileHits.Player(f.Last, step, radius, step.magnitude + radius,
                age < 0.25f ? f.Holder : null, out playerHit, out playerHitPoint))
        {
            // A hit on the rider itself is not contact. The collider casts below still get a
            // chance.
            if (playerHit != f.Player) { contact = true; hitPlayer = playerHit; hitPoint = playerHitPoint; }
        }
        if (!contact)
        {
            // Use the launch direction when the body has not moved, and give the cast at least
            // 0.01 m of length.
            Vector3 from = f.Last, dir = step.sqrMagnitude > 1e-6f ? step.normalized : f.Dir;
            float span = Mathf.Max(step.magnitude, 0.01f);
            var hits = Physics.SphereCastAll(from, radius, dir, span, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
                if (Counts(h.collider, f, age)) { contact = true; hitCollider = h.collider;
                    // A sphere cast reports a zero point for a collider it starts inside; the body
                    // centre is used instead.
                    hitPoint = h.point == Vector3.zero ? c : h.point; break; }
        }
        if (!contact)
        {
            // And anything it is standing in the middle of
            foreach (Collider col in Physics.OverlapSphere(c, radius, ~0, QueryTriggerInteraction.Ignore))
                if (Counts(col, f, age)) { contact = true; hitCollider = col;
                    hitPoint = col.ClosestPoint(c); break; }
        }
        // The 0.08 s delay lets the launch speed register first. For example, with a launch speed
        // of 20 m/s, anything under 8 m/s counts as contact.
        if (!contact && age > 0.08f)
        {
            // A body that has lost most of its launch speed has hit something the casts
            // above missed: treat it as contact.
            if (f.Body.linearVelocity.magnitude < Settings.FriendLaunchSpeed.Value * 0.4f)
                contact = true;
        }
        f.Last = c;
        // A timeout pops with contact false: no target, no damage.
        if (!contact && age < Settings.FriendBubbleSeconds.Value) return;
        Pop(f, hitCollider, hitPlayer, hitPoint, contact);
    }

    /// <summary>Counts as contact? (not the rider; not the cannon or holder in the first 0.25 s; no player controller)</summary>
    bool Counts(Collider c, Flight f, float age)
    {
        if (c == null || c.isTrigger) return false;
        // The rider's own hierarchy never counts.
        if (f.Root != null && c.transform.IsChildOf(f.Root)) return false;
        if (f.Player != null && c.GetComponentInParent<PlayerAvatar>() == f.Player) return false;
        if (age < 0.25f)
        {
            // During the first 0.25 s, the cannon's own colliders are ignored so the shot does not
            // pop on its barrel.
            if (c.transform.IsChildOf(transform)) return false;
            if (f.Holder != null && (c.GetComponentInParent<PlayerAvatar>() == f.Holder
                || c.GetComponentInParent<PlayerController>() != null)) return false;
        }
        // Player controllers never count here; players are found by the player check
        if (c.GetComponentInParent<PlayerController>() != null) return false;
        return true;
    }

    void Pop(Flight f, Collider hitCollider, PlayerAvatar hitPlayer, Vector3 point, bool contact)
    {
        // Clear the flight first so FlightTick never runs it again after the pop.
        flight = null;
        // The pop deals the configured damage to whatever it hit
        int damage = Settings.FriendBubbleDamage.Value;
        string what = !contact ? "nothing (timed out)"
            : hitPlayer != null ? SemiFunc.PlayerGetName(hitPlayer)
            : hitCollider != null ? hitCollider.name : "something";
        if (hitPlayer != null)
            ProjectileHits.HurtPlayer(hitPlayer, damage, point);
        else if (hitCollider != null)
            ProjectileHits.HurtEnemy(hitCollider, damage, f.Dir);
        // A longer 0.5 s window after the pop covers the landing.
        if (f.Player != null)
            try { f.Player.playerHealth.InvincibleSet(0.5f); } catch { }
        // A kinematic body's velocity cannot be driven, so it is left as is.
        if (f.Body != null && !f.Body.isKinematic)
        {
            // The body is slowed to walking pace along its current course, and its spin damped.
            Vector3 v0 = f.Body.linearVelocity;
            Vector3 dir0 = v0.sqrMagnitude > 0.01f ? v0.normalized : f.Dir;
            // The local controller's move speed is used when it is above 0.1. Otherwise the
            // fallback is 2.5 m/s.
            float walk = PlayerController.instance != null && PlayerController.instance.MoveSpeed > 0.1f
                ? PlayerController.instance.MoveSpeed : 2.5f;
            f.Body.linearVelocity = dir0 * walk;
            f.Body.angularVelocity *= 0.2f;
        }
        Log($"the bubble pops on {what} after {Time.time - f.Start:0.00} s" +
            (hitPlayer != null || hitCollider != null ? $" ({damage} damage)" : "") + ".");
        Vector3 popPos = f.Body != null ? f.Body.worldCenterOfMass : point;
        if (SemiFunc.IsMultiplayer() && view != null)
            view.RPC("HWPFriendPopRPC", RpcTarget.All, popPos);
        else
            ShowPop(popPos);
    }

    /// <summary>
    /// Jam: the rider jumped while loaded. A small explosion at the muzzle, the rider is
    /// released up and forward, and the cannon goes to cooling. Host only.
    /// </summary>
    internal void HostJam()
    {
        // A jam only applies while the cannon is Loaded with a rider, so repeated jump messages do
        // nothing.
        if (cannon.CurrentState != OrbCannon.State.Loaded || !HasRider) return;
        Vector3 muzzle = cannon.Muzzle;
        Log("the rider jumped: malfunction.");
        if (SemiFunc.IsMultiplayer() && view != null)
            view.RPC("HWPFriendJamRPC", RpcTarget.All, muzzle);
        else
            ShowJam(muzzle);
        // The rider is released 2 m/s forward and 1.5 m/s up, relative to the cannon.
        HostRelease(transform.forward * 2f + Vector3.up * 1.5f);
        cannon.FriendSetState(OrbCannon.State.Cooling);
    }

    [PunRPC]
    public void HWPFriendJumpRPC(PhotonMessageInfo info)
    {
        // A dummy rider cannot jam through this RPC; it uses the debug key instead.
        if (!IsHost || loaded == null) return;
        // Only the loaded player's own client can trigger a jam.
        if (SemiFunc.PlayerAvatarGetFromPhotonPlayer(info.Sender) != loaded) return;
        HostJam();
    }

    // ---------------- hide / unhide (every client) ----------------

    void SendLoad(int id)
    {
        if (SemiFunc.IsMultiplayer() && view != null)
            view.RPC("HWPFriendLoadRPC", RpcTarget.All, id);
        else
            ApplyLoad(id);
    }

    [PunRPC]
    public void HWPFriendLoadRPC(int id, PhotonMessageInfo info)
    {
        // Only the master's load messages are applied.
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ApplyLoad(id);
    }

    void ApplyLoad(int id)
    {
        // Unloading first restores any previous rider, so the hidden and disabled lists never mix
        // two riders.
        ApplyUnload();
        if (id == -1) return;
        Transform colliderRoot;
        IEnumerable<Renderer> renderers;
        if (id == DummyId)
        {
            dummy = FriendDummy.Instance;
            if (dummy == null) return;
            colliderRoot = dummy.transform;
            renderers = dummy.GetComponentsInChildren<Renderer>(true);
        }
        else
        {
            PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (p == null) return;
            loaded = p;
            tumble = TumbleOf(p);
            colliderRoot = tumble != null ? tumble.transform : null;
            renderers = p.playerAvatarVisuals != null
                ? p.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }
        loadedAt = Time.time;
        nextKeepTumbling = 0f;
        foreach (Renderer r in renderers)
            if (r != null && r.enabled) { r.enabled = false; hiddenRenderers.Add(r); }
        if (colliderRoot != null)
            foreach (Collider c in colliderRoot.GetComponentsInChildren<Collider>(true))
                if (c != null && c.enabled) { c.enabled = false; offColliders.Add(c); }
        // Local rider: the tunnel view
        if (loaded != null && loaded == PlayerAvatar.instance) FriendshipView.Show();
        Log($"(this game) {(dummy != null ? "the test dummy" : loaded.name)} is loaded: hidden {hiddenRenderers.Count} renderer(s), {offColliders.Count} collider(s) off{(loaded != null && loaded == PlayerAvatar.instance ? "; that's you: tunnel view on" : "")}.");
    }

    void ApplyUnload()
    {
        // Entries may have been destroyed since loading, hence the null checks.
        foreach (Renderer r in hiddenRenderers) if (r != null) r.enabled = true;
        foreach (Collider c in offColliders) if (c != null) c.enabled = true;
        hiddenRenderers.Clear();
        offColliders.Clear();
        // Must run before loaded is cleared, or the local rider's tunnel view would stay up.
        if (loaded != null && loaded == PlayerAvatar.instance) FriendshipView.Hide();
        loaded = null;
        dummy = null;
        tumble = null;
    }

    [PunRPC]
    public void HWPFriendFireRPC(int id, Vector3 muzzle, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ShowFire(id, muzzle);
    }

    void ShowFire(int id, Vector3 muzzle)
    {
        OrbCannon.Play(cannon.boomSound ?? cannon.shotSound, muzzle, 2f);
        OrbFx.LaserFlare(muzzle, transform.forward, OrbTubes.LiquidBlue, OrbTubes.LiquidBlueLight);
        Transform bubbleOn = null;
        if (id == DummyId)
            bubbleOn = FriendDummy.Instance != null ? FriendDummy.Instance.transform : null;
        else
        {
            PlayerTumble tb = TumbleOf(SemiFunc.PlayerAvatarGetFromPhotonID(id));
            bubbleOn = tb != null ? tb.transform : null;
        }
        if (bubbleOn != null) FriendBubble.Attach(bubbleOn, Settings.FriendBubbleRadius.Value);
    }

    [PunRPC]
    public void HWPFriendPopRPC(Vector3 at, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ShowPop(at);
    }

    void ShowPop(Vector3 at)
    {
        FriendBubble.PopAll(at);
        OrbCannon.Play(cannon.shotSound, at, 1f);
    }

    [PunRPC]
    public void HWPFriendJamRPC(Vector3 at, PhotonMessageInfo info)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        ShowJam(at);
    }

    /// <summary>
    /// Jam effect: a small explosion at the muzzle with the configured jam radius, damage
    /// and knockback.
    /// </summary>
    static void ShowJam(Vector3 at)
    {
        float jamRadius = Settings.FriendJamRadius.Value;
        RocketExplosion.SpawnSmall(at,
            Mathf.Clamp(jamRadius * 1.2f, 0.3f, 2f), jamRadius,
            Settings.FriendJamDamage.Value, Settings.FriendJamKnockback.Value);
    }

    // ---------------- maintenance ----------------

    void FixedUpdate()
    {
        // Only the host simulates holding, flight and unloading; other clients only show the
        // results.
        if (!IsHost) return;
        // The flight runs before the HasRider check, because firing has already unloaded the
        // rider.
        if (flight != null) FlightTick();
        if (!HasRider) return;
        if (dummy == null)
        {
            // Unload conditions: loaded player is dead/disabled/gone, or no longer tumbling
            // (they stood up). Give a 1 s grace right after loading.
            if (!ProjectileHits.Alive(loaded) || tumble == null ||
                (Time.time - loadedAt > 1f && !IsTumbling(loaded)))
            {
                Log("the loaded player is gone or no longer tumbling; letting go.");
                HostRelease(Vector3.zero);
                // Only move to Cooling from Loaded, so another state set meanwhile is not
                // overridden.
                if (cannon.CurrentState == OrbCannon.State.Loaded) cannon.FriendSetState(OrbCannon.State.Cooling);
                return;
            }
        }
        // Remember the last holder, so a put-away can set the rider down beside them
        PlayerAvatar holder = cannon.Holder;
        // A null holder keeps the previous value, so an eject after the cannon leaves the hands
        // still has someone to stand beside.
        if (holder != null) lastHolder = holder;
        // Being equipped is the put-away case here. The rider is ejected rather than held.
        if (Equipped)
        {
            Log("put away while loaded: the rider is ejected.");
            HostEject();
            if (cannon.CurrentState == OrbCannon.State.Loaded) cannon.FriendSetState(OrbCannon.State.Cooling);
            return;
        }
        // Hold them: kinematic body pinned to the muzzle; re-extend tumble so they stay down.
        Rigidbody rb = RiderBody;
        if (rb != null)
        {
            // The body is re-pinned kinematic every tick so physics never carries the rider away
            // from the muzzle.
            rb.isKinematic = true;
            rb.MovePosition(HoldPoint);
            rb.MoveRotation(transform.rotation);
        }
        // The tumble override is refreshed every 0.5 s at 1.5 s, which keeps about 1 s of margin.
        // A dummy rider has no tumble.
        if (tumble != null && Time.time >= nextKeepTumbling)
        {
            nextKeepTumbling = Time.time + 0.5f;
            try { tumble.TumbleOverrideTime(1.5f); } catch { }
        }
    }

    void LateUpdate()
    {
        if (!HasRider) return;
        // Re-hidden every frame in case anything else re-enables them while loaded.
        foreach (Renderer r in hiddenRenderers)
            if (r != null && r.enabled) r.enabled = false;
        // Test dummy rider: a debug key stands in for the rider's jump
        if (dummy != null && IsHost
            && Settings.FriendDebugJumpKey.Value.IsDown())
        {
            HostJam();
            return;
        }
        // The rest applies only on the rider's own client.
        if (loaded == null || loaded != PlayerAvatar.instance) return;   // you're riding
        // The rider has no movement and a fixed aim along the barrel, refreshed every frame
        try
        {
            // Input and aim locks last 0.2 s and are renewed each frame, so they lapse on their
            // own shortly after unloading.
            if (PlayerController.instance != null) PlayerController.instance.InputDisable(0.2f);
            if (CameraAim.Instance != null)
                CameraAim.Instance.AimTargetSet(cannon.Muzzle + transform.forward * 30f, 0.2f, 60f, gameObject, 999);
            if (InputManager.instance != null
                && InputManager.instance.KeyDown(InputKey.Jump, true)
                && Time.time - loadedAt > 0.5f)   // ignore presses right after loading
            {
                // The host jams directly; a client asks the master, which checks the sender is the
                // rider.
                if (IsHost) HostJam();
                else if (view != null) view.RPC("HWPFriendJumpRPC", RpcTarget.MasterClient);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Friendship Cannon: the rider's controls failed: " + e.Message);
        }
    }

    void OnDisable()
    {
        // Disabled while loaded: release on our way out
        try { if (IsHost && HasRider) HostRelease(Vector3.zero); } catch { }
        ApplyUnload();
        flight = null;
    }

    sealed class Flight
    {
        internal Rigidbody Body;
        internal PlayerAvatar Player;
        internal Transform Root;
        internal Vector3 Last;
        internal Vector3 Dir;
        internal float Start;
        internal PlayerAvatar Holder;
    }
}
