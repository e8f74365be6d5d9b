// Stand-in for PUN's PunRPC attribute: marks the methods PhotonView.RPC may call by name.
using System;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}
