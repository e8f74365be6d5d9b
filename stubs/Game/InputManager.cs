// Stand-in for the host game's InputManager and its InputKey actions: game actions read from the keyboard.
using UnityEngine;

// The game's own input actions; only the one the plug-in asks about.
public enum InputKey
{
    Jump,
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Whether the action's key went down this frame (tests press it with Input.Press). The flag is part of the
    // game's signature (the plug-in passes true); the stand-in has no input blocking for it to override.
    public bool KeyDown(InputKey key, bool ignoreDisable)
    {
        switch (key)
        {
            case InputKey.Jump:
                return Input.GetKeyDown(KeyCode.Space);
            default:
                return false;
        }
    }
}
