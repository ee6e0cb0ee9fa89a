/*
 * CreakingHeart holds one heart's protector actor, its counters and its emitter target position.
 */
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld
{
    private sealed class CreakingHeart
    {
        public Actor protector;
        public int ticker;
        public int emitter;
        public int analog;
        public UnityEngine.Vector3 emitterTarget;
    }
}
