/*
 * WardenSuspect pairs an entity or a player with an anger count, and is stored in an Actor's
 * wardenSuspects list. WardenVibration records one vibration's position, source, distance, and
 * emitted and remaining counts.
 */
using UnityEngine;

public sealed partial class MinecraftEntityWorld
{
    internal sealed class WardenSuspect
    {
        public MinecraftNpcHealth entity;
        public bool player;
        public int anger;
    }

    internal sealed class WardenVibration
    {
        public Vector3 position;
        public MinecraftNpcHealth entity;
        public bool player;
        public bool projectile;
        public float distance;
        public int emitted;
        public int remaining;
    }
}
