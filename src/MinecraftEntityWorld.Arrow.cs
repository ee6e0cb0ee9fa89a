using System.Collections.Generic;
using UnityEngine;

public sealed partial class MinecraftEntityWorld
{
    /// <summary>
    /// One arrow in flight or stuck in the world. The owner is kept so hits can be credited.
    /// </summary>
    private sealed class Arrow
    {
        public GameObject visual;
        public MinecraftNpcHealth owner;
        public MinecraftNpcHealth lastDeflectedBy;
        public Vector3 position;
        public Vector3 velocity;
        public float damage;
        public int age;
        public int stuckTicks;
        public bool stopped;
        public bool crossbow;
        public int piercing;
        /// <summary>
        /// Records which ids this arrow has already pierced. Because it is a set, each id is
        /// recorded once.
        /// </summary>
        public readonly HashSet<int> pierced = new HashSet<int>();
    }

    /// <summary>
    /// One thrown egg in flight. Positions and velocity are in blocks.
    /// </summary>
    public sealed class EggProjectile
    {
        public GameObject visual;
        public SchoolMinecraft.DVec position, previousPosition, velocity;
        public MinecraftItemStack item;
        public bool playerOwned;
        public bool leftOwner;
        public int ticks;
        public MinecraftNpcHealth lastDeflectedBy;
    }

    /// <summary>
    /// One evoker fang: hidden for warmup ticks, then shown and animated for its life.
    /// </summary>
    private sealed class EvokerFang
    {
        public MinecraftEntityPose pose;
        public Vector3 feet;
        public MinecraftNpcHealth owner;
        public int warmup;
        public bool started;
        public int life = 22;
    }

    /// <summary>
    /// One shulker bullet homing on its target, one axis leg at a time.
    /// </summary>
    private sealed class ShulkerShot
    {
        public MinecraftEntityPose pose;
        public MinecraftNpcHealth health, owner, target, lastDeflectedBy;
        public bool player;
        public bool removed;
        public Vector3 position, previous, desired, velocity;
        public Vector3Int direction;
        public int steps;
        public int age;
    }
}
