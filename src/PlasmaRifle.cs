using System.Collections.Generic;
using Photon.Pun;
using System;
using UnityEngine;

namespace TaldaRo;

/// Plasma Rifle item script: every shot spawns a plasma bolt at the muzzle. The master client's bolt is
/// the authoritative one; where it ends is sent to everyone, who remove their copy and show the impact.
public class PlasmaRifle : MonoBehaviour
{
    private ItemGun gun;
    private PhysGrabObject physGrabObject;
    private PhotonView photonView;
    private readonly Dictionary<int, PlasmaBolt> inFlight = new();
    private int shotCounter;

    internal PhysGrabObject PhysGrabObject => physGrabObject;

    private void Awake()
    {
        gun = GetComponent<ItemGun>();
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
    }

    internal void OnShot()
    {
        // Ids start at 1 and count up per rifle; the host's bolt and each client's copy share an
        // id only while every client sees the same number of shots.
        int id = ++shotCounter;
        Transform muzzle = gun != null && gun.gunMuzzle != null ? gun.gunMuzzle : transform;
        // Spawned at the model's muzzle point rather than gunMuzzle's position, but aimed with
        // gunMuzzle's rotation.
        Vector3 origin = transform.TransformPoint(PlasmaRifleBuilder.MuzzlePosition);
        PlasmaBolt bolt = null;
        try
        {
            bolt = PlasmaBolt.Spawn(this, id, origin, muzzle.rotation, SemiFunc.IsMasterClientOrSingleplayer());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Plasma bolt spawn failed: {e}");
        }
        if (bolt != null)
        {
            // Registered only when spawning worked, so a later impact for a missing id just shows
            // the flash.
            inFlight[id] = bolt;
        }
    }

    /// Host only: broadcast the impact position, or show it locally in single-player.
    internal void HostImpact(int id, Vector3 position)
    {
        if (SemiFunc.IsMultiplayer())
        {
            // Sent to All, including the host, so the host removes its own bolt and shows the
            // flash through the same RPC path as every client.
            photonView.RPC(nameof(HWPPlasmaImpactRPC), RpcTarget.All, id, position);
            return;
        }
        Impact(id, position);
    }

    [PunRPC]
    private void HWPPlasmaImpactRPC(int id, Vector3 position, PhotonMessageInfo info)
    {
        // Impacts from anyone but the master client are ignored.
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        Impact(id, position);
    }

    private void Impact(int id, Vector3 position)
    {
        // A client whose copy already timed out still shows the flash at the reported point.
        if (inFlight.TryGetValue(id, out PlasmaBolt bolt))
        {
            inFlight.Remove(id);
            if (bolt != null)
            {
                Destroy(bolt.gameObject);
            }
        }
        PlasmaBolt.SpawnImpactFlash(position);
    }

    internal void Forget(int id)
    {
        inFlight.Remove(id);
    }

    private void OnDestroy()
    {
        foreach (PlasmaBolt bolt in inFlight.Values)
        {
            if (bolt != null)
            {
                Destroy(bolt.gameObject);
            }
        }
        inFlight.Clear();
    }
}
