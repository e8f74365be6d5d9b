// The shared test world: the plug-in loaded once per process as the start program loads it, and a fresh level a test.
using System.IO;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The stand-in world is static (one scene, one loaded plug-in), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaRo.Tests;

public static class World
{
    // The temp game folder that holds BepInEx/config/TaldaRo.cfg.
    public static readonly string GameFolder = Path.Combine(Path.GetTempPath(), "taldaro-tests-" + System.Environment.ProcessId);

    static World()
    {
        Host.Loader.Load(GameFolder);
    }

    // A fresh level (the loader has run by then); returns the local player.
    public static PlayerAvatar Fresh()
    {
        LevelGenerator.Generate();
        return PlayerAvatar.instance;
    }

    // Spawns a registered item in front of the local player as `spawn` does, runs the frame that starts it and holds it.
    public static GameObject SpawnHeld(string itemName)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        Item item = null;
        foreach (Item i in StatsManager.instance.itemDictionary.Values)
            if (i.itemName == itemName) item = i;
        Assert.NotNull(item);
        GameObject go = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath,
            me.transform.position + new Vector3(0f, 1f, 1.2f), Quaternion.identity, 0, null);
        StandInEngine.Step();
        Assert.True(me.physGrabber.Grab(go.GetComponent<PhysGrabObject>()));
        return go;
    }

    // Turns the local player's view to look at a point.
    public static void Aim(Vector3 point)
    {
        Transform view = PlayerAvatar.instance.localCamera.GetOverrideTransform();
        view.rotation = Quaternion.LookRotation(point - view.position);
    }
}
