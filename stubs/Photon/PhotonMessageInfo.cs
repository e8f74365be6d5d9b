// Stand-in for PUN's PhotonMessageInfo: who sent the RPC being run.
using Photon.Realtime;

namespace Photon.Pun;

public readonly struct PhotonMessageInfo
{
    // Stand-in-only constructor: PhotonView.RPC builds it with the local player; the game stand-in and tests may
    // build one to call an RPC method directly.
    public PhotonMessageInfo(Player sender)
    {
        Sender = sender;
    }

    public readonly Player Sender;
}
