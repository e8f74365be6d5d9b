// Stand-in for the host game's SemiFunc: the static helpers the plug-in asks about the run, the network and the players.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class SemiFunc
{
    // Offline there is nobody else to decide, so single-player counts as the master too.
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // The stand-in is "multiplayer" exactly when the host or a test has switched PhotonNetwork into a room.
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    // What blocks sight: plain level geometry (Default) and the level's fixed grab parts (static grab objects and
    // hinged doors). Players, enemies and loose items never block. Layer names come from the layer table that
    // GameStandIn.SetLayers fills; a name missing from it adds nothing.
    public static LayerMask LayerMaskGetVisionObstruct()
    {
        LayerMask mask = default;
        mask.value = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        return mask;
    }

    // An RPC guarded by this is honoured only when the master sent it (or offline, where every call is local).
    // The plug-in's handlers run on every client, so the test is on the sender, not on this process.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !PhotonNetwork.InRoom || (info.Sender != null && info.Sender.IsMasterClient);

    // The local avatar's view id, or -1 when there is no local avatar (ids start at 1, so -1 matches nothing).
    public static int PhotonViewIDPlayerAvatarLocal()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        return local != null && local.photonView != null ? local.photonView.ViewID : -1;
    }

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewId)
    {
        foreach (PlayerAvatar player in PlayerGetList())
        {
            if (player != null && player.photonView != null && player.photonView.ViewID == viewId)
            {
                return player;
            }
        }
        return null;
    }

    // The avatar whose view that client owns. The local avatar is listed first, so when several views share an
    // owner the local player's avatar wins.
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player owner)
    {
        if (owner == null)
        {
            return null;
        }
        foreach (PlayerAvatar player in PlayerGetList())
        {
            if (player != null && player.photonView != null && player.photonView.Owner == owner)
            {
                return player;
            }
        }
        return null;
    }

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;

    // The live list itself (callers only read it); an empty list before any level exists so loops need no check.
    public static List<PlayerAvatar> PlayerGetList()
    {
        GameDirector director = GameDirector.instance;
        return director != null && director.PlayerList != null ? director.PlayerList : new List<PlayerAvatar>();
    }

    public static string PlayerGetName(PlayerAvatar player) => player != null ? player.playerName : null;

    // The stand-in's run is either an ordinary level or the shop, as LevelGenerator.Generate was told.
    public static bool RunIsLevel() => !LevelGenerator.Shop;

    public static bool RunIsShop() => LevelGenerator.Shop;
}
