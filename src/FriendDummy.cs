using UnityEngine;
using Random = UnityEngine.Random;

namespace TaldaRo;

/// <summary>
/// A test dummy for the cannon: a plain physics body wearing a copy of the local player's
/// head. When enabled, the host gets one in front of them a few seconds into a level, and
/// the respawn key moves it there again. It is removed when the option is switched off.
/// </summary>
internal class FriendDummy : MonoBehaviour
{
    /// <summary>
    /// Runs every frame on the hidden object made by CreateWatcher, which survives scene loads.
    /// </summary>
    private class Watcher : MonoBehaviour
    {
        private void Update()
        {
            bool level = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                && SemiFunc.RunIsLevel();
            if (!Settings.FriendDebugDummy.Value || !level || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The timer and the spawned flag reset only outside a level. While a level stays
                // loaded, switching the option or host status back on does not trigger another
                // automatic spawn.
                if (!level)
                {
                    levelAt = -1f;
                    spawned = false;
                }
                // Only switching the option off removes the dummy. Leaving the level or losing
                // host status leaves it alone.
                if (Instance != null && !Settings.FriendDebugDummy.Value)
                {
                    Destroy(Instance.gameObject);
                }
                return;
            }

            if (levelAt < 0f)
            {
                levelAt = Time.time;
            }
            // The automatic spawn happens once per level, just over 3 seconds after a generated
            // level is first seen.
            if (!spawned && Time.time - levelAt > 3f)
            {
                spawned = true;
                Spawn();
            }
            if (Settings.FriendDebugRespawnKey.Value.IsDown())
            {
                // Spawn reuses an existing dummy, so the key moves it rather than adding another.
                Spawn();
            }
        }
    }

    internal static FriendDummy Instance;
    internal Rigidbody Body;
    private static bool spawned;
    private static float levelAt = -1f;

    internal static void CreateWatcher()
    {
        var host = new GameObject("TaldaRo.FriendDummyWatcher");
        DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        host.AddComponent<Watcher>();
    }

    private static void Spawn()
    {
        var me = PlayerAvatar.instance;
        if (me == null)
        {
            return;
        }
        Vector3 forward = me.transform.forward;
        forward.y = 0f;
        // When looking nearly straight up or down, the flattened forward is close to zero, so
        // world forward is used instead.
        if (forward.sqrMagnitude < 0.01f)
        {
            forward = Vector3.forward;
        }
        // Two steps out and a little up, so it drops onto the level instead of inside it.
        Vector3 where = me.transform.position + forward.normalized * 2.5f + (Vector3.up * 1.2f);
        if (Instance == null)
        {
            var go = new GameObject("Friendship Cannon Test Dummy");
            Instance = go.AddComponent<FriendDummy>();
            go.AddComponent<SphereCollider>().radius = 0.4f;
            Instance.Body = go.AddComponent<Rigidbody>();
            Instance.Body.mass = 3f;
            Instance.Body.angularDamping = 0.6f;
            Instance.Body.interpolation = RigidbodyInterpolation.Interpolate;
            Instance.Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (OrbSight.CopyHeadModel(me, go.transform, 0.8f, Vector3.zero, false) == null)
            {
                // No head model to copy: fall back to a plain sphere.
                var ghost = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(ghost.GetComponent<Collider>());
                ghost.transform.SetParent(go.transform, false);
                ghost.transform.localScale = Vector3.one * 0.8f;
            }
        }
        // Both the transform and the body are placed, and motion is zeroed, so a moved dummy does
        // not keep its old momentum.
        Instance.Body.isKinematic = false;
        Instance.transform.position = where;
        Instance.Body.position = where;
        Instance.Body.linearVelocity = Vector3.zero;
        Instance.Body.angularVelocity = Vector3.zero;
        Plugin.Log.LogInfo($"Friendship Cannon: the test dummy is at {where} (in front of you).");
    }

    private void OnDestroy()
    {
        // A destroyed dummy clears the reference only if it is still the current one.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
