// Stand-in for the host game's ItemAttributes: which Item an object is, its shop icon, its price and its owned-item key.
using Photon.Pun;
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;

    // The price of this one object, rolled from the item's Value when it first wakes. Private as in the game: the
    // plug-in reads and writes it by name ("value") and sends it with GetValueRPC.
    private int value;

    // This object's key in the run's owned items (StatsManager); the plug-in reads it by name ("instanceName").
    private string instanceName;

    // Numbers the instance names, so that two copies of one item have different keys.
    private static int instanceCount;

    private void Start()
    {
        if (item == null)
            return;
        if (string.IsNullOrEmpty(instanceName))
            instanceName = item.name + "/" + (++instanceCount);

        // The master rolls the price and tells everyone; a price set before Start (e.g. by the sender of a
        // GetValueRPC) is kept.
        if (value != 0 || item.value == null || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        int price = Mathf.RoundToInt(Random.Range(item.value.valueMin, item.value.valueMax));
        PhotonView view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view != null)
            view.RPC(nameof(GetValueRPC), RpcTarget.All, price);
        else
            value = price;
    }

    // Every client takes the price the master decided.
    [PunRPC]
    public void GetValueRPC(int _value)
    {
        value = _value;
    }
}
