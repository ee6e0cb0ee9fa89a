/*
 * HappyPassenger records one rider kept in an Actor's happyPassengers or animalPassengers list. It
 * holds an NPC or a player flag, its NavMeshAgent, destination and feet offsets, and a bool per
 * Behaviour component. HappyDetachedNpc wraps such a passenger while it falls, tracking its feet,
 * velocity, box, fall distance and age.
 */
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    public sealed partial class HappyPassenger
    {
        public MinecraftNpcHealth npc;
        public bool player;
        internal float feetOffset;
        internal bool agentEnabled;
        internal bool stopped;
        internal bool hadPath;
        internal UnityEngine.AI.NavMeshAgent agent;
        internal Vector3 destination, initialFeet;
        internal readonly System.Collections.Generic.Dictionary<Behaviour, bool> behaviours = new System.Collections.Generic.Dictionary<Behaviour, bool>();
    }

    /// <summary>
    /// A scene NPC left falling after its happy ghast dismount, until it lands.
    /// </summary>
    private sealed class HappyDetachedNpc
    {
        public HappyPassenger passenger;
        public DVec feet, velocity;
        public DBox box;
        public float fallDistance;
        public int age;
    }
}
