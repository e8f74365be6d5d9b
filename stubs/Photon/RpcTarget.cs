// Stand-in for PUN's RpcTarget: whom an RPC is sent to (only the targets the callers use).
namespace Photon.Pun;

public enum RpcTarget
{
    All,
    Others,
    MasterClient,
}
