// Stand-in for PUN's PhotonNetwork: one process that is the master client, offline or "in a room" by a switch.
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    // Stand-in-only setter: the host and tests choose single-player (false, the default) or a multiplayer room
    // (true) without a server; SemiFunc.IsMultiplayer() reads it.
    public static bool InRoom { get; set; }

    // Nobody else is connected, so this process always decides as the master.
    public static bool IsMasterClient => true;

    public static Player LocalPlayer { get; } = new Player(1, "Player", true);

    // Spawns the prefab registered with Resources under that path (REPOLib registers each item's prefab there), at
    // the given pose. group and data have no use without other clients.
    public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation,
        byte group = 0, object[] data = null)
    {
        GameObject prefab = Resources.Load<GameObject>(prefabName);
        if (prefab == null)
        {
            System.Console.Error.WriteLine(
                $"PhotonNetwork.InstantiateRoomObject: no prefab \"{prefabName}\" is registered with Resources.");
            return null;
        }
        return Object.Instantiate(prefab, position, rotation);
    }
}
