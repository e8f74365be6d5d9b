/*
 * Runs on each copy of the rocket launcher item. It shows or hides the chambered rocket from the
 * gun's state, spawns a local RocketProjectile on each shot and pushes the local holder back.
 * Every copy keeps its own rockets in a dictionary keyed by a shot counter. The host's rocket
 * decides when it explodes, and HostExplode carries that id and position to every client, where
 * Explode removes the matching local rocket and spawns the explosion. Rockets still flying are
 * destroyed with the launcher.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo
{
    // Rocket launcher item: one rocket fired per shot. The shot spawns a rocket that flies
    // straight from the muzzle and detonates with the game's own explosion (explosive grenade
    // effects plus pulse grenade damage).
    public class RocketLauncher : MonoBehaviour
    {
        private static readonly FieldInfo StateField = AccessTools.Field(typeof(ItemGun), "stateCurrent");
        private static readonly FieldInfo HeldByLocalField = AccessTools.Field(typeof(PhysGrabObject), "heldByLocalPlayer");

        internal static float RocketSpeed => Settings.RocketSpeed.Value;
        internal static float RocketLifetime => Settings.RocketLifetime.Value;
        internal static float RecoilForce => Settings.RocketRecoil.Value;

        public GameObject rocketHead;

        private ItemGun gun;
        private PhysGrabObject physGrabObject;
        private PhotonView photonView;
        private int shotCounter;

        private readonly Dictionary<int, RocketProjectile> inFlight = new Dictionary<int, RocketProjectile>();

        private void Awake()
        {
            gun = GetComponent<ItemGun>();
            physGrabObject = GetComponent<PhysGrabObject>();
            photonView = GetComponent<PhotonView>();
        }

        /// <summary>
        /// Reads the gun's private state as an integer; without the field or the gun it returns 0,
        /// which keeps the rocket head shown.
        /// </summary>
        private int GunState => gun != null && StateField != null ? System.Convert.ToInt32(StateField.GetValue(gun)) : 0;

        private void LateUpdate()
        {
            // The rocket sits in the chamber: visible while idle or building up to the shot.
            int state = GunState;
            bool loaded = state == 0 || state == 2;
            // The head is only toggled when its state differs, not set again every frame.
            if (rocketHead != null && rocketHead.activeSelf != loaded)
            {
                rocketHead.SetActive(loaded);
            }
        }

        internal void OnShot()
        {
            // The host's explosion RPC carries this id and each client looks it up in its own
            // dictionary, so the ids line up only while every client has counted the same shots.
            int id = ++shotCounter;
            Transform muzzle = gun != null && gun.gunMuzzle != null ? gun.gunMuzzle : transform;
            // The rocket starts where the chambered head sits in the launcher's model space and
            // points along the muzzle.
            Vector3 spawnPosition = transform.TransformPoint(RocketLauncherBuilder.LoadedRocketCenter);
            Quaternion rotation = muzzle.rotation;
            // Only the host, or a solo game, gets a rocket that runs hit tests; other clients get
            // a cosmetic copy.
            bool authority = SemiFunc.IsMasterClientOrSingleplayer();
            RocketProjectile projectile = null;
            try
            {
                projectile = RocketProjectile.Spawn(this, id, spawnPosition, rotation, authority);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"Rocket spawn failed: {exception}");
            }
            if (projectile != null)
            {
                // A failed spawn leaves no entry, so a later explosion with this id only spawns
                // the blast.
                inFlight[id] = projectile;
            }

            bool localHolder = HeldByLocalField != null && (bool)HeldByLocalField.GetValue(physGrabObject)
                && PlayerController.instance != null;
            if (localHolder)
            {
                // Recoil pushes the holder opposite the camera's view, falling back to the muzzle
                // direction without a main camera.
                Vector3 aim = Camera.main != null ? Camera.main.transform.forward : muzzle.forward;
                PlayerController.instance.ForceImpulse(-aim.normalized * RecoilForce);
            }
        }

        internal PhysGrabObject PhysGrabObject => physGrabObject;

        internal void HostExplode(int id, Vector3 position)
        {
            if (SemiFunc.IsMultiplayer())
            {
                // RpcTarget.All includes the host, so in multiplayer the host also explodes
                // through the RPC rather than directly.
                photonView.RPC("HWPRocketExplodeRPC", RpcTarget.All, id, position);
            }
            else
            {
                Explode(id, position);
            }
        }

        [PunRPC]
        private void HWPRocketExplodeRPC(int id, Vector3 position, PhotonMessageInfo info)
        {
            // Calls not sent by the master client are dropped here.
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }
            Explode(id, position);
        }

        private void Explode(int id, Vector3 position)
        {
            Plugin.Log.LogInfo($"Rocket {id} exploded at {position}.");
            if (inFlight.TryGetValue(id, out RocketProjectile projectile))
            {
                inFlight.Remove(id);
                if (projectile != null)
                {
                    Object.Destroy(projectile.gameObject);
                }
            }
            RocketExplosion.Spawn(position);
        }

        internal void Forget(int id)
        {
            // Used by cosmetic copies that expire without an explosion, so their ids leave the
            // dictionary.
            inFlight.Remove(id);
        }

        private void OnDestroy()
        {
            foreach (RocketProjectile projectile in inFlight.Values)
            {
                if (projectile != null)
                {
                    Object.Destroy(projectile.gameObject);
                }
            }
            inFlight.Clear();
        }
    }
}
