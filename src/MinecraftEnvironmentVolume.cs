using System;
using System.Collections.Generic;
using UnityEngine;

/// Generic physical traits attached to ordinary trigger colliders.
///
/// Enabled volumes register themselves in one small static list, so movement
/// code does not search the scene geometry or depend on block type names.
[RequireComponent(typeof(Collider))]
public class MinecraftEnvironmentVolume : MonoBehaviour
{
    public enum Kind
    {
        Water,
        Lava,
        Ladder,
        Scaffolding,
        Cobweb,
        Fire,
        PowderSnow,
        BubbleUp,
        BubbleDown,
        PlayerVolume
    }

    /// <summary>
    /// Shared by all volumes; only enabled volumes appear, each at most once.
    /// </summary>
    public static readonly List<MinecraftEnvironmentVolume> Active = new List<MinecraftEnvironmentVolume>();

    public Kind kind;

    /// Stored in blocks per Minecraft tick.
    public Vector3 flowBlocksPerTick;
    public Collider Volume { get; private set; }

    void Awake()
    {
        Volume = GetComponent<Collider>();
    }

    void OnEnable()
    {
        // The Contains check keeps a repeated enable from adding a duplicate.
        if (!Active.Contains(this)) Active.Add(this);
    }

    void OnDisable()
    {
        Active.Remove(this);
    }
}
