/*
 * Tracks every burning target in one dictionary on a singleton object that is created on demand.
 * Keys are the enemy, the player, or the rigidbody or root transform of a prop or dummy. The
 * Ignite methods check their gates and call Add, which either starts a new entry with its effect
 * or only pushes back the expiry of an existing one. Update walks the entries and fires any ticks
 * that are due, dealing damage only on the host and flashing the screen for the local player. It
 * collects finished or gone entries and stops and removes them after the loop. Extinguish and
 * OnDestroy remove entries outside the tick, and two helpers find players near a floor disc or a
 * point.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo
{
    // Host-authoritative burning. Every burned thing - enemy, player, or a prop or
    // target dummy hit by flame - is tracked here, and the fire only ever damages on
    // the host. A target that is gone is dropped before it takes another tick. The burn
    // ends at its expiry, when it is put out, or when the target is gone.
    internal class Burning : MonoBehaviour
    {
        private static float Seconds => Settings.EmberBurnSeconds.Value;
        /// <summary>
        /// The floor of 0.1 s keeps the catch-up loop in Update moving forward; a step of zero
        /// would never get past the current time.
        /// </summary>
        private static float Tick => Mathf.Max(0.1f, Settings.EmberBurnTickSeconds.Value);

        private static Burning instance;
        /// <summary>
        /// Keys are enemies, players or Transforms. A value can be null, so every reader checks it.
        /// </summary>
        private readonly Dictionary<UnityEngine.Object, Entry> burning = new Dictionary<UnityEngine.Object, Entry>();
        /// <summary>
        /// Reused each frame to collect keys, because the dictionary cannot be changed while Update
        /// is enumerating it.
        /// </summary>
        private readonly List<UnityEngine.Object> ended = new List<UnityEngine.Object>();

        private class Entry
        {
            public Enemy Enemy;
            public PlayerAvatar Player;
            public Collider Other;
            public float Until;
            public float NextTick;
            public BurnFx Fx;
        }

        private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        private static Burning Get()
        {
            // A destroyed instance also compares equal to null, so a fresh one is made after the
            // old one is gone.
            if (instance == null) instance = new GameObject("HWP Burning").AddComponent<Burning>();
            return instance;
        }

        internal static void Ignite(Enemy e)
        {
            if (e == null || LightningTargets.Gone(e) || Seconds <= 0f) return;
            if (!Elements.FireOn(e)) return;
            Get().Add(e, () => new Entry { Enemy = e, Fx = BurnFx.OnEnemy(e) });
        }

        internal static void Ignite(PlayerAvatar p)
        {
            // A player burn damage of zero or less turns off player burning entirely, including
            // the visual effect.
            if (!ProjectileHits.Alive(p) || Seconds <= 0f || Settings.EmberPlayerBurnDamage.Value <= 0) return;
            if (!Elements.FireOn(p)) return;
            Get().Add(p, () => new Entry { Player = p, Fx = BurnFx.OnPlayer(p) });
        }

        // A prop or a dummy hit by flame.
        internal static void IgniteOther(Collider c)
        {
            if (c == null || Seconds <= 0f) return;
            // The rigidbody's transform, or else the hierarchy root, is the key, so several
            // colliders on one object share one entry; the first collider is the one stored.
            Transform t = c.attachedRigidbody != null ? c.attachedRigidbody.transform : c.transform.root;
            if (!Elements.FireOn(t)) return;
            Get().Add(t, () => new Entry { Other = c, Fx = BurnFx.OnCollider(c) });
        }

        /// <summary>
        /// Ignites each enemy or dummy at most once per call, tracked with the same keys
        /// IgniteOther uses. Players and grabbable physics objects are skipped, and so is any
        /// collider with no TargetDummyHit receiver above it.
        /// </summary>
        internal static void IgniteColliders(Collider[] hits)
        {
            var done = new HashSet<UnityEngine.Object>();
            foreach (Collider c in hits)
            {
                if (c == null) continue;
                Enemy e = LightningTargets.Of(c);
                if (e != null)
                {
                    if (done.Add(e)) Ignite(e);
                    continue;
                }
                if (c.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (c.GetComponentInParent<PhysGrabObject>() != null) continue;
                if (!HasDummyReceiver(c)) continue;
                Transform t = c.attachedRigidbody != null ? c.attachedRigidbody.transform : c.transform.root;
                if (done.Add(t)) IgniteOther(c);
            }
        }

        internal static bool IsBurning(UnityEngine.Object key)
        {
            // Also checks the expiry, because an expired entry stays in the dictionary until the
            // next Update removes it.
            return key != null && instance != null
                && instance.burning.TryGetValue(key, out Entry e) && e != null && Time.time < e.Until;
        }

        internal static bool Extinguish(UnityEngine.Object key)
        {
            // The entry is removed even when its value is null. The method returns true only if
            // the burn still had time left.
            if (key == null || instance == null || !instance.burning.TryGetValue(key, out Entry e)) return false;
            instance.burning.Remove(key);
            if (e == null) return false;
            if (e.Fx != null) e.Fx.Stop();
            if (e.Player != null && e.Player == PlayerAvatar.instance) BurnScreen.Set(false);
            return Time.time < e.Until;
        }

        // ---- dummy receivers ------------------------------------------------------

        private static readonly Dictionary<Type, bool> receivers = new Dictionary<Type, bool>();

        /// <summary>
        /// Gives the same key IgniteOther would use. It returns null for grabbable objects and for
        /// colliders with no dummy receiver.
        /// </summary>
        internal static Transform DummyRoot(Collider c)
        {
            if (c == null || c.GetComponentInParent<PhysGrabObject>() != null) return null;
            if (!HasDummyReceiver(c)) return null;
            return c.attachedRigidbody != null ? c.attachedRigidbody.transform : c.transform.root;
        }

        /// <summary>
        /// Walks from the collider up through its parents. It uses reflection to check whether any
        /// component has an instance method named TargetDummyHit, the name Hurt sends to. The
        /// answer for each type is cached in the static receivers table.
        /// </summary>
        private static bool HasDummyReceiver(Collider c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                foreach (MonoBehaviour m in t.GetComponents<MonoBehaviour>())
                {
                    if (m == null) continue;
                    Type type = m.GetType();
                    if (!receivers.TryGetValue(type, out bool has))
                        receivers[type] = has = type.GetMethod("TargetDummyHit",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null;
                    if (has) return true;
                }
            }
            return false;
        }

        // ---- ticking --------------------------------------------------------------

        private void Add(UnityEngine.Object key, Func<Entry> make)
        {
            float now = Time.time;
            // Igniting something already burning only renews Until, keeping its tick schedule and
            // effect. make runs only for new entries, so a target never gets a second effect.
            if (burning.TryGetValue(key, out Entry existing) && existing != null)
            {
                existing.Until = now + Seconds;
                return;
            }
            Entry e = make();
            // Example: Seconds 4 and Tick 1, lit at time 10. Ticks fire at 11, 12, 13 and 14, and
            // the entry ends in the frame that reaches 14.
            e.Until = now + Seconds;
            e.NextTick = now + Tick;
            burning[key] = e;
            if (IsHost) Plugin.Log.LogInfo($"Ember Wand: {Name(e)} is burning.");
        }

        private static string Name(Entry e)
        {
            if (e.Enemy != null) return LightningTargets.Name(e.Enemy);
            if (e.Player != null) return SemiFunc.PlayerGetName(e.Player);
            return e.Other != null ? e.Other.transform.root.name : "?";
        }

        private static bool Gone(Entry e)
        {
            if (e.Enemy != null) return LightningTargets.Gone(e.Enemy);
            if (e.Player != null) return !ProjectileHits.Alive(e.Player);
            // A prop or dummy counts as gone once its collider is destroyed or inactive in the
            // hierarchy.
            return e.Other == null || !e.Other.gameObject.activeInHierarchy;
        }

        private void Update()
        {
            float now = Time.time;
            ended.Clear();
            bool localBurning = false;
            PlayerAvatar local = PlayerAvatar.instance;

            foreach (var kv in burning)
            {
                Entry e = kv.Value;
                // Gone targets are dropped before they take another tick.
                if (e == null || Gone(e)) { ended.Add(kv.Key); continue; }

                bool mine = local != null && e.Player == local;
                // Catches up any ticks missed during a long frame; a 2.5 s stall with a 1 s tick
                // fires two or three at once. The 0.01 margin lets a tick that lands on Until
                // still count despite float error. The loop stops early if the target dies partway
                // through.
                while (now >= e.NextTick && e.NextTick <= e.Until + 0.01f)
                {
                    e.NextTick += Tick;
                    if (IsHost) Hurt(e);
                    if (mine) BurnScreen.Flash();
                    if (Gone(e)) break;
                }
                // Expiry is checked after the ticks, so the final tick at Until is dealt before
                // the entry ends.
                if (now >= e.Until) { ended.Add(kv.Key); continue; }
                if (mine) localBurning = true;
            }

            // Set every frame from whether the local player has a live entry, so the overlay turns
            // off when that burn ends.
            BurnScreen.Set(localBurning);
            foreach (UnityEngine.Object key in ended)
            {
                if (burning.TryGetValue(key, out Entry e) && e != null && e.Fx != null) e.Fx.Stop();
                burning.Remove(key);
            }
        }

        /// <summary>
        /// Exceptions are caught and logged, so one failing target does not stop the rest of the
        /// Update loop.
        /// </summary>
        private static void Hurt(Entry e)
        {
            try
            {
                if (e.Enemy != null)
                {
                    LightningTargets.Hurt(e.Enemy, Settings.EmberBurnDamage.Value, Vector3.up);
                }
                else if (e.Player != null)
                {
                    int d = Settings.EmberPlayerBurnDamage.Value;
                    if (d > 0) ProjectileHits.HurtPlayer(e.Player, d, e.Player.transform.position + Vector3.up);
                }
                else if (e.Other != null)
                {
                    // The dummy receives four floats, with the burn damage first.
                    e.Other.SendMessageUpwards("TargetDummyHit",
                        new float[] { Settings.EmberBurnDamage.Value, 0f, 1f, 0f },
                        SendMessageOptions.DontRequireReceiver);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Burn damage failed: {ex}");
            }
        }

        private void OnDestroy()
        {
            BurnScreen.Set(false);
            // Effects are stopped, not destroyed, so they fade out and remove themselves.
            foreach (Entry e in burning.Values) if (e != null && e.Fx != null) e.Fx.Stop();
            burning.Clear();
            // Clears the static reference only if it still points here, so a newer instance is not
            // forgotten.
            if (instance == this) instance = null;
        }

        // ---- people near a spot ---------------------------------------------------

        // Players whose body is over a circle on the floor, within a height range.
        internal static List<PlayerAvatar> PlayersIn(Vector3 floor, float radius, float height)
        {
            var found = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!ProjectileHits.Alive(p) || !p.gameObject.activeInHierarchy) continue;
                Vector3 d = p.transform.position - floor;
                if (new Vector2(d.x, d.z).magnitude > radius + 0.3f) continue;
                // Only the height band: a little below the floor point up to the given height.
                if (d.y < -0.6f || d.y > height) continue;
                found.Add(p);
            }
            return found;
        }

        internal static List<PlayerAvatar> PlayersNear(Vector3 point, float radius)
        {
            var found = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
            {
                if (!ProjectileHits.Alive(p) || !p.gameObject.activeInHierarchy) continue;
                Vector3 center = p.transform.position;
                // The point's height is clamped to a segment from 0.4 to 1.2 above the player's
                // position, so distance is measured to the nearest spot on that body line.
                // Example: a point 2 m up is measured to the top of the segment at 1.2, then
                // allowed a margin of 0.4.
                Vector3 c = new Vector3(center.x, Mathf.Clamp(point.y, center.y + 0.4f, center.y + 1.2f), center.z);
                if ((point - c).magnitude <= radius + 0.4f) found.Add(p);
            }
            return found;
        }
    }
}
