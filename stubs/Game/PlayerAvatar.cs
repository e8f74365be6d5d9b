// Stand-in for the host game's PlayerAvatar and the small parts it points at (its camera, vision target, death head).
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

// One player in the level. LevelGenerator.Generate builds the local one and a teammate and wires these fields; the
// plug-in reads several of them by name (tumble, isDisabled, deadSet, playerDeathHead), so the names are kept.
public class PlayerAvatar : MonoBehaviour
{
    // The avatar this process plays; set by LevelGenerator for the local player.
    public static PlayerAvatar instance;

    // Every chat line sent in this process, "Name: text", oldest first. Stand-in only: the game shows chat in its
    // UI; here tests read this list (the line is also printed).
    public static readonly List<string> ChatLog = new List<string>();

    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public LocalCameraStandIn localCamera;
    public PlayerVisionTargetStandIn PlayerVisionTarget;
    public GameObject playerAvatarVisuals;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;

    // The name SemiFunc.PlayerGetName gives (the stand-in has no platform account names).
    public string playerName;

    // Set together when the player dies: the plug-in skips such players as targets.
    public bool isDisabled;
    public bool deadSet;

    // Says a line in chat as this player. The second argument is never anything but null from the plug-in, so the
    // stand-in ignores it.
    public void ChatMessageSend(string message, object extra)
    {
        string line = $"{playerName}: {message}";
        ChatLog.Add(line);
        Console.Out.WriteLine("[chat] " + line);
    }

    // Called by PlayerHealth when health reaches 0: the player is out of the game, and its body stops colliding
    // (the game swaps it for the death head).
    public void PlayerDeath()
    {
        if (deadSet)
        {
            return;
        }
        deadSet = true;
        isDisabled = true;
        foreach (Collider body in GetComponentsInChildren<Collider>(true))
        {
            body.enabled = false;
        }
        if (playerAvatarVisuals != null)
        {
            playerAvatarVisuals.SetActive(false);
        }
        if (playerDeathHead != null)
        {
            playerDeathHead.gameObject.SetActive(true);
        }
        Console.Out.WriteLine($"[game] {playerName} died");
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

// The camera rig of a player: its transform is where the player looks from and toward (held items follow it, the
// plug-in aims from it). CameraAim turns it.
public class LocalCameraStandIn : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

// The point other things aim at when they look at the player (about head height).
public class PlayerVisionTargetStandIn : MonoBehaviour
{
    public Transform VisionTransform;
}

// What is left of a dead player. It holds the head's model, which the plug-in copies for its icons; the object is
// shown when the player dies.
public class PlayerDeathHead : MonoBehaviour
{
    public GameObject meshHeadParent;
    public GameObject meshParent;
}
