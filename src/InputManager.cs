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
