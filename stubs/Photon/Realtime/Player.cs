// Stand-in for Photon Realtime's Player: a client in the room; this process is the only real one.
namespace Photon.Realtime;

public class Player
{
    // Stand-in-only constructor: PUN creates players itself when they join; here the stand-ins make the local one
    // (PhotonNetwork.LocalPlayer) and may make others to own a teammate's views.
    public Player(int actorNumber, string nickName, bool isLocal)
    {
        ActorNumber = actorNumber;
        NickName = nickName;
        IsLocal = isLocal;
    }

    public int ActorNumber { get; }
    public string NickName { get; }
    public bool IsLocal { get; }

    // This process hosts the room, so the local player is the master.
    public bool IsMasterClient => IsLocal;

    public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
}
