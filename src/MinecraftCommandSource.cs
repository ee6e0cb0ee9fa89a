// The command source: who runs a command, from where and facing which way, and where its results go.
using System;
using UnityEngine;

/// <summary>
/// Position is in world units and Yaw and Pitch in the engine's degrees, so a typed yaw is the
/// negation of Yaw. Executor is null for a source that is no entity, such as a command block.
/// </summary>
public sealed class MinecraftCommandSource
{
    public Vector3 Position;
    public float Yaw, Pitch;
    /// <summary>
    /// Set by "execute anchored eyes": local coordinates then start at the executor's eyes.
    /// </summary>
    public bool Eyes;
    public MinecraftCommandTarget Executor;
    public string Name;
    public int PermissionLevel;
    public Action<MinecraftCommandResult> ResultCallback;
    /// <summary>
    /// When set, message commands deliver their text here instead of returning it.
    /// </summary>
    public Action<string> MessageSink;

    /// <summary>
    /// A separate copy; changing it leaves this source as it was.
    /// </summary>
    public MinecraftCommandSource Copy() { return (MinecraftCommandSource)MemberwiseClone(); }

    /// <summary>
    /// The feet position, or with Eyes set the position raised by the executor's eye height.
    /// </summary>
    public Vector3 AnchoredPosition(float unitsPerBlock)
    {
        return Eyes ? Position + Vector3.up * EyeHeight(Executor) * unitsPerBlock : Position;
    }

    /// <summary>
    /// The local player as executor, at its position, with its yaw, the camera's pitch, its chat
    /// name and the session's permission level.
    /// </summary>
    public static MinecraftCommandSource Player(MinecraftIntegrationManager manager)
    {
        var player = new MinecraftCommandTarget { player = manager };
        return new MinecraftCommandSource
        {
            Position = manager.transform.position,
            Yaw = YawOf(player),
            Pitch = PitchOf(player),
            Executor = player,
            Name = player.Name,
            PermissionLevel = MinecraftSessionOptions.PermissionLevel(manager)
        };
    }

    public static float YawOf(MinecraftCommandTarget target) { return target.Transform.eulerAngles.y; }

    /// <summary>
    /// A player's pitch is its camera's; other entities use their own rotation about x.
    /// </summary>
    public static float PitchOf(MinecraftCommandTarget target)
    {
        return target.IsPlayer ? target.player.minecraftCamera.GetComponent<MinecraftCamera>().xRotation
            : target.Transform.eulerAngles.x;
    }

    /// <summary>
    /// In blocks: the player's controller eye height, 1.62 for anything else or no executor.
    /// </summary>
    public static float EyeHeight(MinecraftCommandTarget target)
    {
        return target != null && target.IsPlayer ? target.player.minecraftController.EyeHeight : 1.62f;
    }
}
