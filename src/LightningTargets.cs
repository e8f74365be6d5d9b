/*
 * Reads enemy state through Unity, Photon and reflected fields of Enemy, EnemyParent and
 * EnemyHealth, and uses it to choose, stun and hurt targets. Alive builds the list of spawned,
 * active, living enemies that Pick, ChainFrom, OnScreen and NearestFrom search. Each candidate
 * line is tested by Clear, which raycasts against vision-obstructing layers and, for jumps and
 * NearestFrom, the Enemy layer too. Pick finds a first target by ray or aim cone and then grows a
 * chain of nearest jumps; ChainFrom grows the same chain from a given enemy. Stun, EndStun and
 * Hurt act on one enemy and log a warning instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// Finding, stunning and hurting enemies for the lightning weapons: who is
/// alive, who a bolt strikes first, and which enemies it can jump to along
/// a clear line.
/// </summary>
internal static class LightningTargets
{
    /// <summary>
    /// AccessTools.Field gives null when the field is not found. Every use checks for that, then
    /// falls back to a component lookup or skips the check.
    /// </summary>
    private static readonly FieldInfo SpawnedField =
        AccessTools.Field(typeof(EnemyParent), "Spawned");
    private static readonly FieldInfo ParentEnemyField =
        AccessTools.Field(typeof(EnemyParent), "Enemy");
    private static readonly FieldInfo ViewField =
        AccessTools.Field(typeof(Enemy), "PhotonView");
    private static readonly FieldInfo HealthField =
        AccessTools.Field(typeof(Enemy), "Health");
    private static readonly FieldInfo HasStunField =
        AccessTools.Field(typeof(Enemy), "HasStateStunned");
    private static readonly FieldInfo StunField =
        AccessTools.Field(typeof(Enemy), "StateStunned");
    private static readonly FieldInfo RigidbodyField =
        AccessTools.Field(typeof(Enemy), "Rigidbody");
    private static readonly FieldInfo DeadField =
        AccessTools.Field(typeof(EnemyHealth), "dead");

    /// <summary>The enemies spawned and not dead, for the local client.</summary>
    internal static List<Enemy> Alive()
    {
        var found = new List<Enemy>();
        EnemyDirector director = EnemyDirector.instance;
        // With no director or no list there is nothing to search, and callers get an empty list.
        if (director == null || director.enemiesSpawned == null)
        {
            return found;
        }

        foreach (EnemyParent parent in director.enemiesSpawned)
        {
            if (parent == null)
            {
                continue;
            }

            // A parent can be listed before its enemy has spawned.
            if (SpawnedField != null && !(bool)SpawnedField.GetValue(parent))
            {
                continue;
            }

            // The reflected field is read first. When it is null or missing, the enemy is looked
            // for among the parent's children.
            Enemy enemy = ParentEnemyField != null
                ? ParentEnemyField.GetValue(parent) as Enemy : null;
            enemy ??= parent.GetComponentInChildren<Enemy>();

            // Inactive enemies and enemies whose health reads dead are left out.
            if (enemy == null || !enemy.gameObject.activeInHierarchy || IsDead(enemy))
            {
                continue;
            }

            found.Add(enemy);
        }

        return found;
    }

    /// <summary>
    /// Returns null for a null enemy; otherwise the reflected Health field, or else an EnemyHealth
    /// found among the children.
    /// </summary>
    internal static EnemyHealth Health(Enemy e)
    {
        if (e == null)
        {
            return null;
        }

        EnemyHealth health = HealthField != null
            ? HealthField.GetValue(e) as EnemyHealth : null;
        return health ?? e.GetComponentInChildren<EnemyHealth>();
    }

    // EnemyHealth.dead, read by reflection.
    internal static bool IsDead(Enemy e)
    {
        EnemyHealth health = Health(e);
        // Returns false when the health or the field is missing, so an enemy whose state cannot be
        // read counts as alive.
        return health != null && DeadField != null && (bool)DeadField.GetValue(health);
    }
    /// <summary>
    /// True for null, inactive or dead enemies, the same tests Alive uses.
    /// </summary>
    internal static bool Gone(Enemy e) =>
        e == null || !e.gameObject.activeInHierarchy || IsDead(e);

    /// <summary>The enemy's centre transform, or its own transform when it has none.</summary>
    internal static Transform CentreTransform(Enemy e) =>
        e == null ? null : e.CenterTransform != null ? e.CenterTransform : e.transform;

    internal static Vector3 Centre(Enemy e) => CentreTransform(e).position;

    /// <summary>
    /// Used only in log lines: the parent's enemyName when it is set, else the object name, and "?"
    /// for null.
    /// </summary>
    internal static string Name(Enemy e)
    {
        if (e == null)
        {
            return "?";
        }

        EnemyParent parent = e.GetComponentInParent<EnemyParent>();
        return parent != null && !string.IsNullOrEmpty(parent.enemyName)
            ? parent.enemyName
            : e.name;
    }

    /// <summary>
    /// Returns 0 when no view is found. FromViewId treats 0 or less as no enemy, so a missing view
    /// maps back to null.
    /// </summary>
    internal static int ViewId(Enemy e)
    {
        PhotonView view = ViewField != null
            ? ViewField.GetValue(e) as PhotonView : null;
        if (view == null)
        {
            view = e.GetComponentInParent<PhotonView>();
        }

        return view != null ? view.ViewID : 0;
    }

    internal static Enemy FromViewId(int id)
    {
        if (id <= 0)
        {
            return null;
        }

        // The Enemy is looked for on the view's own object, then its children, then its parents.
        PhotonView view = PhotonView.Find(id);
        return view == null ? null
            : view.GetComponent<Enemy>()
              ?? view.GetComponentInChildren<Enemy>()
              ?? view.GetComponentInParent<Enemy>();
    }

    /// <summary>The enemy a collider belongs to, through its EnemyRigidbody when it has one.</summary>
    internal static Enemy Of(Collider c)
    {
        if (c == null)
        {
            return null;
        }

        // An EnemyRigidbody in the parents leads to its enemy. Otherwise the nearest Enemy in the
        // parents is used, which may be null.
        EnemyRigidbody body = c.GetComponentInParent<EnemyRigidbody>();
        return body != null ? body.enemy : c.GetComponentInParent<Enemy>();
    }

    // Enemy.Rigidbody when set, otherwise the enemy itself.
    internal static Component Body(Enemy e)
    {
        // Returned as a Component so that BodyBounds can search its children for colliders.
        var body = RigidbodyField != null
            ? RigidbodyField.GetValue(e) as Component : null;
        return body != null ? body : e;
    }

    /// <summary>
    /// The bounds of the body's enabled, solid colliders. Without any, a
    /// fixed box around the centre, and false.
    /// </summary>
    internal static bool BodyBounds(Enemy e, out Bounds bounds)
    {
        // The fallback box is 0.7 by 1 by 0.7 m around the centre. It is also returned, with
        // false, when there is no enemy or no solid collider.
        bounds = new Bounds(e != null ? Centre(e) : Vector3.zero, new Vector3(0.7f, 1f, 0.7f));
        if (e == null)
        {
            return false;
        }

        bool any = false;
        // Disabled and trigger colliders are skipped. The first solid collider replaces the
        // fallback box, so the box never widens the result; each later collider is encapsulated.
        foreach (Collider c in Body(e).GetComponentsInChildren<Collider>())
        {
            if (c == null || !c.enabled || c.isTrigger)
            {
                continue;
            }

            if (!any)
            {
                bounds = c.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(c.bounds);
            }
        }
        return any;
    }

    // Sets the enemy's stunned state for the given time, if it has one.
    internal static void Stun(Enemy e, float seconds)
    {
        if (e == null || seconds <= 0f)
        {
            return;
        }

        try
        {
            // An enemy flagged without a stunned state is left alone. If the flag field is
            // missing, the check is skipped and the state field decides.
            if (HasStunField != null && !(bool)HasStunField.GetValue(e))
            {
                return;
            }

            EnemyStateStunned state = StunField != null
                ? StunField.GetValue(e) as EnemyStateStunned : null;
            // Nothing happens when the stunned state cannot be read.
            if (state != null)
            {
                state.Set(seconds);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Lightning stun failed: {ex}");
        }
    }

    // Ends a stun that Stun keeps up (fire thawed the enemy): the stunned state is set to zero
    // seconds, as Freeze(0) ends a freeze.
    internal static void EndStun(Enemy e)
    {
        if (e == null)
        {
            return;
        }

        try
        {
            // Uses the same flag check as Stun, so EndStun only touches enemies that Stun could
            // have stunned.
            if (HasStunField != null && !(bool)HasStunField.GetValue(e))
            {
                return;
            }

            (StunField != null ? StunField.GetValue(e) as EnemyStateStunned : null)?.Set(0f);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Lightning stun end failed: {ex}");
        }
    }

    internal static void Hurt(Enemy e, int damage, Vector3 direction)
    {
        // Zero or negative damage and dead enemies are ignored, so the same target cannot be hurt
        // after it has died.
        if (e == null || damage <= 0 || IsDead(e))
        {
            return;
        }

        try
        {
            EnemyHealth health = Health(e);
            // Nothing happens when no EnemyHealth is found.
            health?.Hurt(damage, direction);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Lightning damage failed: {ex}");
        }
    }

    /// <summary>
    /// The charge split across this many targets: the base each, the
    /// remainder to the first few, whose order the chain keeps.
    /// </summary>
    internal static int[] Split(int charges, int targets)
    {
        // With zero targets the loop never runs, so there is no division by zero and the array is
        // empty.
        var shares = new int[targets];
        for (int i = 0; i < targets; i++)
        {
            // Example: 7 charges over 3 targets gives 2 each, with the remainder of 1 going to the
            // first, so 3, 2, 2.
            shares[i] = charges / targets + (i < charges % targets ? 1 : 0);
        }

        return shares;
    }

    /// <summary>
    /// What a loosed bolt strikes: the living enemy the ray hits first, or
    /// else the one nearest the aim inside the cone, then a chain of
    /// nearest jumps from there.
    /// </summary>
    internal static List<Enemy> Pick(Vector3 origin, Vector3 dir, float range, float cone,
        float chainRange, int max, PhysGrabObject self, PlayerAvatar caster,
        out Vector3 missPoint)
    {
        var chosen = new List<Enemy>();
        List<Enemy> alive = Alive();
        // Stays at the end of the range when no ray hit is accepted.
        missPoint = origin + dir * range;

        Enemy first = null;
        float reach = range;
        // RaycastAll returns hits in no fixed order. Reach shrinks to each accepted hit, so the
        // hit left at the end is the nearest. If that hit is a wall, first is null, and a wall in
        // front of an enemy blocks the direct pick.
        foreach (RaycastHit hit in Physics.RaycastAll(
                     origin, dir, range, ProjectileHits.Mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.distance >= reach)
            {
                continue;
            }

            if (self != null && hit.collider.GetComponentInParent<PhysGrabObject>() == self)
            {
                continue;
            }

            if (caster != null && hit.collider.GetComponentInParent<PlayerAvatar>() == caster)
            {
                continue;
            }

            reach = hit.distance;
            missPoint = hit.point;
            first = Of(hit.collider);
        }

        // A hit on a dead or inactive enemy does not count, and the cone search runs instead.
        if (first != null && !alive.Contains(first))
        {
            first = null;
        }

        if (first == null)
        {
            // Starting at cone admits only enemies within that many degrees of the aim, and each
            // accepted one lowers the bound, so the smallest angle wins. Other enemies do not
            // block this line.
            float bestAngle = cone;
            foreach (Enemy candidate in alive)
            {
                Vector3 at = Centre(candidate);
                Vector3 to = at - origin;
                if (to.magnitude > range)
                {
                    continue;
                }

                float off = Vector3.Angle(dir, to);
                if (off > bestAngle || !Clear(origin, at, candidate, null, self, caster, false))
                {
                    continue;
                }

                first = candidate;
                bestAngle = off;
            }
        }

        if (first == null)
        {
            return chosen;
        }

        chosen.Add(first);
        // Each step takes the nearest unchosen living enemy within chainRange of the last link
        // that CanJump allows. It stops when none qualifies or max is reached; a max of 1 or less
        // keeps only the first.
        while (chosen.Count < max)
        {
            Enemy from = chosen[chosen.Count - 1];
            Vector3 fromPos = Centre(from);
            Enemy next = null;
            float bestDist = chainRange;
            // The bound shrinks to each accepted distance, so the closest candidate is kept.
            foreach (Enemy candidate in alive)
            {
                if (chosen.Contains(candidate))
                {
                    continue;
                }

                float d = Vector3.Distance(fromPos, Centre(candidate));
                if (d > bestDist || !CanJump(from, candidate))
                {
                    continue;
                }

                next = candidate;
                bestDist = d;
            }

            if (next == null)
            {
                break;
            }

            chosen.Add(next);
        }

        return chosen;
    }

    /// <summary>
    /// Uses the same nearest-jump loop as Pick, starting from the given enemy without checking
    /// whether it is alive.
    /// </summary>
    internal static List<Enemy> ChainFrom(Enemy first, float chainRange, int max)
    {
        var chosen = new List<Enemy>();
        if (first == null)
        {
            return chosen;
        }

        chosen.Add(first);
        // The list is read once, so enemies that die during the search are not noticed here;
        // CanJump still rejects dead ones.
        List<Enemy> alive = Alive();

        while (chosen.Count < max)
        {
            Enemy from = chosen[chosen.Count - 1];
            Vector3 fromPos = Centre(from);
            Enemy next = null;
            float bestDist = chainRange;
            foreach (Enemy candidate in alive)
            {
                if (chosen.Contains(candidate))
                {
                    continue;
                }

                float d = Vector3.Distance(fromPos, Centre(candidate));
                if (d > bestDist || !CanJump(from, candidate))
                {
                    continue;
                }

                next = candidate;
                bestDist = d;
            }

            if (next == null)
            {
                break;
            }

            chosen.Add(next);
        }

        return chosen;
    }

    /// <summary>
    /// Living enemies inside the view cone with a clear line to them,
    /// nearest off-centre first.
    /// </summary>
    internal static List<Enemy> OnScreen(Vector3 origin, Vector3 dir, float range,
        float halfAngle, PhysGrabObject self, PlayerAvatar caster)
    {
        // Each entry keeps its angle from the aim so the list can be sorted by it.
        var sighted = new List<(Enemy enemy, float off)>();
        foreach (Enemy candidate in Alive())
        {
            Vector3 at = Centre(candidate);
            Vector3 to = at - origin;
            if (to.magnitude > range)
            {
                continue;
            }

            float off = Vector3.Angle(dir, to);
            if (off > halfAngle || !Clear(origin, at, candidate, null, self, caster, false))
            {
                continue;
            }

            sighted.Add((candidate, off));
        }

        // Smallest angle first, so the enemy nearest the aim comes first.
        sighted.Sort((a, b) => a.off.CompareTo(b.off));
        var inCone = new List<Enemy>();
        foreach ((Enemy enemy, _) in sighted)
        {
            inCone.Add(enemy);
        }

        return inCone;
    }

    /// <summary>
    /// Returns the closest living enemy within range of the point whose line is not blocked by
    /// geometry or another enemy, or null when there is none.
    /// </summary>
    internal static Enemy NearestFrom(Vector3 point, float range)
    {
        Enemy best = null;
        float bestDist = range;
        foreach (Enemy candidate in Alive())
        {
            Vector3 at = Centre(candidate);
            float d = Vector3.Distance(point, at);
            if (d > bestDist || !Clear(point, at, candidate, null, null, null, true))
            {
                continue;
            }

            best = candidate;
            bestDist = d;
        }
        return best;
    }

    /// <summary>
    /// Whether a bolt can jump between two enemies: the target is alive and
    /// active, and neither geometry nor another enemy is in the way.
    /// </summary>
    internal static bool CanJump(Enemy from, Enemy to)
    {
        // The starting enemy only has to exist; the target must be alive and active.
        if (from == null || to == null || IsDead(to) || !to.gameObject.activeInHierarchy)
        {
            return false;
        }

        // Passing from lets the ray leave the starting enemy's own colliders without counting them
        // as a block.
        return Clear(Centre(from), Centre(to), to, from, null, null, true);
    }

    private static bool Clear(Vector3 a, Vector3 b, Enemy target, Enemy from,
        PhysGrabObject self, PlayerAvatar caster, bool enemiesBlock)
    {
        Vector3 d = b - a;
        float len = d.magnitude;
        // Points less than 0.01 m apart count as clear, with no raycast.
        if (len < 0.01f)
        {
            return true;
        }

        // The vision-obstruct mask is the base. The Enemy layer is added only when enemiesBlock is
        // true.
        int mask = SemiFunc.LayerMaskGetVisionObstruct().value;
        if (enemiesBlock)
        {
            mask |= LayerMask.GetMask("Enemy");
        }

        foreach (RaycastHit hit in Physics.RaycastAll(
                     a, d / len, len, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null)
            {
                continue;
            }

            Enemy hitEnemy = Of(hit.collider);
            // Hits on the target or on the starting enemy are ignored; a hit on any other enemy
            // blocks the line.
            if (hitEnemy != null && (hitEnemy == target || hitEnemy == from))
            {
                continue;
            }

            if (self != null && hit.collider.GetComponentInParent<PhysGrabObject>() == self)
            {
                continue;
            }

            if (caster != null && hit.collider.GetComponentInParent<PlayerAvatar>() == caster)
            {
                continue;
            }

            // The first hit that is not the target, the starting enemy, the held object or the
            // caster blocks the line.
            return false;
        }

        return true;
    }
}
