using System;
using UnityEngine;

public enum InputAction
{
    MoveLeft,
    MoveRight,
    MoveForward,
    MoveBackward,
    Interact,
    UseItem,
    Slot0,
    Slot1,
    Slot2,
    Run,
    LookBehind,
    Jump,
    PauseOrCancel,
    /// <summary>
    /// Number of actions, usable as an array size; not an action itself.
    /// </summary>
    Count
}

[Serializable]
public struct SimulatedKeyState
{
    /// <summary>
    /// Pressed state this frame; compare with previousFrame to detect presses and releases.
    /// </summary>
    public bool currentFrame;
    public bool previousFrame;
}


/// <summary>
/// The school mode's controls: each action is read from its key through Input once a frame, so a
/// press shows as down for exactly the frame it starts in.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class InputManager : MonoBehaviour
{
    private static InputManager instance;
    /// <summary>
    /// The scene's manager; one is made on first use when the scene has none.
    /// </summary>
    public static InputManager Instance
    {
        get
        {
            if (instance == null) instance = new GameObject("InputManager").AddComponent<InputManager>();
            return instance;
        }
    }

    /// <summary>
    /// Indexed by (int)InputAction. Look behind and jump share the space bar.
    /// </summary>
    private static readonly KeyCode[] keys =
    {
        KeyCode.A, KeyCode.D, KeyCode.W, KeyCode.S, KeyCode.Mouse0, KeyCode.Mouse1,
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.LeftShift, KeyCode.Space, KeyCode.Space, KeyCode.Escape
    };
    private readonly SimulatedKeyState[] states = new SimulatedKeyState[(int)InputAction.Count];

    void Awake()
    {
        instance = this;
        Refresh();
    }

    void Update() { Refresh(); }

    private void Refresh()
    {
        for (int i = 0; i < states.Length; i++)
        {
            states[i].previousFrame = states[i].currentFrame;
            states[i].currentFrame = Input.GetKey(keys[i]);
        }
    }

    public bool GetActionKey(InputAction action) { return states[(int)action].currentFrame; }
    public bool GetActionKeyDown(InputAction action) { return states[(int)action].currentFrame && !states[(int)action].previousFrame; }
}
