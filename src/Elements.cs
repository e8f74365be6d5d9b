using UnityEngine;

namespace TaldaRo
{
    // Fire and ice magic cancel each other: fire thaws what ice holds, and ice
    // puts out what burns. A target just claimed by one element resists the
    // other for Settings.ElementGraceSeconds.
    internal static class Elements
    {
        internal static Sound Hiss;

        private enum Kind { Fire, Ice }

        private struct Mark
        {
            public Kind Kind;
            public float Time;
        }

        // The last element mark per hit object (enemy, player or dummy).
        private static readonly System.Collections.Generic.Dictionary<Object, Mark> last =
            new System.Collections.Generic.Dictionary<Object, Mark>();

        private static float Grace => Settings.ElementGraceSeconds.Value;
        private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        // An object's other-element mark, fresh within Settings.ElementGraceSeconds.
        private static bool Resists(Object key, Kind incoming)
        {
            if (key == null || !last.TryGetValue(key, out Mark mark))
            {
                return false;
            }
            // The same element never resists itself, and the grace window ends strictly at Grace
            // seconds.
            return mark.Kind != incoming && Time.time - mark.Time < Grace;
        }

        // Note (or refresh) a spell on an object, dropping long-dead or destroyed
        // marks so the table cannot outgrow the level.
        private static void Remember(Object key, Kind kind)
        {
            if (key == null)
            {
                return;
            }
            // Pruning only starts past 256 entries. It drops marks older than 30 s or on destroyed
            // objects, so fresh marks can still push the table above 256.
            if (last.Count > 256)
            {
                System.Collections.Generic.List<Object> stale = new System.Collections.Generic.List<Object>();
                foreach (System.Collections.Generic.KeyValuePair<Object, Mark> entry in last)
                {
                    if (entry.Key == null || Time.time - entry.Value.Time > 30f)
                    {
                        stale.Add(entry.Key);
                    }
                }
                foreach (Object staleKey in stale)
                {
                    last.Remove(staleKey);
                }
            }
            last[key] = new Mark { Kind = kind, Time = Time.time };
        }

        // ---------------- fire into ice ----------------

        // Fire on an enemy: refused while a recent ice mark resists it, otherwise
        // any ice on it thaws. False means the fire was refused.
        internal static bool FireOn(Enemy e)
        {
            if (e == null)
            {
                return false;
            }
            if (Resists(e, Kind.Fire))
            {
                return false;
            }
            // A thaw always refreshes the fire mark. Otherwise a mark is set only when the enemy
            // is not yet burning, so repeated fire does not extend the grace.
            if (IsChilled(e))
            {
                Thaw(e);
                Remember(e, Kind.Fire);
            }
            else if (!Burning.IsBurning(e))
            {
                Remember(e, Kind.Fire);
            }
            return true;
        }

        // Fire on any other object: the same elemental guard, without a thaw.
        internal static bool FireOn(Object key)
        {
            if (key == null)
            {
                return false;
            }
            if (Resists(key, Kind.Fire))
            {
                return false;
            }
            if (!Burning.IsBurning(key))
            {
                Remember(key, Kind.Fire);
            }
            return true;
        }

        // Everything ice magick can hold: encasement, frost, a slow, or being
        // held by an Ice Wall.
        internal static bool IsChilled(Enemy e) =>
            e != null && (IceEncasement.IsEncased(e) || FrostEffect.IsOn(e) || EnemySlow.IsSlowed(e) || IceWall.Holds(e));

        private static void Thaw(Enemy e)
        {
            Vector3 at = LightningTargets.Gone(e) ? e.transform.position : LightningTargets.Centre(e);
            IceEncasement.ShatterOn(e);
            FrostEffect.Melt(e);
            IceWall.Release(e);
            Steam.Spawn(at, 1.2f);
            // The ice visuals above clear on every client. Game state changes only on the host.
            if (!IsHost)
            {
                return;
            }
            // A failing Freeze is logged, and the stun and slow are still cleared.
            try
            {
                e.Freeze(0f);
            }
            catch (System.Exception err)
            {
                Plugin.Log.LogWarning($"Thaw failed: {err}");
            }
            LightningTargets.EndStun(e);
            EnemySlow.Clear(e);
            Plugin.Log.LogInfo($"Elements: fire thawed {LightningTargets.Name(e)}.");
        }

        // ---------------- ice into fire ----------------

        // Whether ice magick may still claim this enemy: false while a recent
        // fire mark resists it.
        internal static bool CanIce(Enemy e) => e != null && !Resists(e, Kind.Ice);

        // Ice on an enemy: its flames go out. `force` skips the elemental guard.
        internal static bool IceOn(Enemy e, bool force = false)
        {
            if (e == null)
            {
                return false;
            }
            if (!force && Resists(e, Kind.Ice))
            {
                return false;
            }
            // Read before putting out the flames, because Extinguish may change what the enemy
            // carries.
            bool wasChilled = IsChilled(e);
            // Marks the enemy when flames went out or when it was not already chilled, so re-icing
            // a frozen enemy does not extend the grace.
            if (Burning.Extinguish(e))
            {
                Steam.Spawn(LightningTargets.Centre(e), 1.2f);
                if (IsHost)
                {
                    Plugin.Log.LogInfo($"Elements: ice put out {LightningTargets.Name(e)}.");
                }
                Remember(e, Kind.Ice);
            }
            else if (!wasChilled)
            {
                Remember(e, Kind.Ice);
            }
            // True whenever the guard let the ice through, even if nothing changed.
            return true;
        }

        // Any other object caught in cold: its flames go out.
        internal static void IceOn(Object key, Vector3 at, bool force = false)
        {
            if (key == null)
            {
                return;
            }
            if (!force && Resists(key, Kind.Ice))
            {
                return;
            }
            // Other objects are marked only when flames actually went out.
            if (Burning.Extinguish(key))
            {
                Steam.Spawn(at, 0.9f);
                Remember(key, Kind.Ice);
            }
        }

        // An icicle strike at this point: players and dummies near it are snuffed,
        // then the nearest living enemy is iced. Returns that enemy if the ice took.
        internal static Enemy IcicleImpact(Vector3 point)
        {
            // Players are caught within 0.25 of the strike, and dummies within 0.4.
            foreach (PlayerAvatar player in Burning.PlayersNear(point, 0.25f))
            {
                IceOn(player, player.transform.position + Vector3.up);
            }
            // A dummy with several colliders is iced only once.
            System.Collections.Generic.HashSet<Object> iced =
                new System.Collections.Generic.HashSet<Object>();
            foreach (Collider c in Physics.OverlapSphere(point, 0.4f, -1, QueryTriggerInteraction.Ignore))
            {
                // Enemies and players are handled separately, so their colliders are skipped here.
                if (c == null || LightningTargets.Of(c) != null || c.GetComponentInParent<PlayerAvatar>() != null)
                {
                    continue;
                }
                Transform dummy = Burning.DummyRoot(c);
                if (dummy != null && iced.Add(dummy))
                {
                    IceOn(dummy, c.bounds.center);
                }
            }
            Enemy living = FrostEffect.NearestEnemy(point);
            if (living != null && IceOn(living))
            {
                return living;
            }
            return null;
        }

        // An ice wall has risen: every living player and every dummy inside its
        // volume is snuffed regardless of the elemental guard, and fire areas
        // inside it go out.
        internal static void WallRises(Vector3 centre, Vector3 half, Quaternion rotation)
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!ProjectileHits.Alive(player))
                {
                    continue;
                }

                // Tests a point 0.8 above the feet in the wall's own axes. The margin is 0.3
                // sideways and in depth and 0.8 vertically, so a wall with half size (2, 1.5,
                // 0.25) catches players within 2.3, 2.3 and 0.55.
                Vector3 local = Quaternion.Inverse(rotation) * (player.transform.position + Vector3.up * 0.8f - centre);
                if (Mathf.Abs(local.x) <= half.x + 0.3f && Mathf.Abs(local.y) <= half.y + 0.8f && Mathf.Abs(local.z) <= half.z + 0.3f)
                {
                    IceOn(player, player.transform.position + Vector3.up, true);
                }
            }

            System.Collections.Generic.HashSet<Object> iced =
                new System.Collections.Generic.HashSet<Object>();
            foreach (Collider c in Physics.OverlapBox(centre, half, rotation, -1, QueryTriggerInteraction.Ignore))
            {
                if (c == null || LightningTargets.Of(c) != null || c.GetComponentInParent<PlayerAvatar>() != null)
                {
                    continue;
                }
                Transform dummy = Burning.DummyRoot(c);
                if (dummy != null && iced.Add(dummy))
                {
                    IceOn(dummy, c.bounds.center, true);
                }
            }

            // Fire areas inside the wall go out too.
            FireArea.ExtinguishIn(centre, half, rotation);
        }
    }
}
