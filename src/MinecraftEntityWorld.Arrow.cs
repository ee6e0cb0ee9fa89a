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
}
