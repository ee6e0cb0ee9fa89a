using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    public sealed partial class HappyPassenger
    {
        /// <summary>
        /// Either npc is set, or player marks the rider as the player.
        /// </summary>
        public MinecraftNpcHealth npc;
        public bool player;
        internal float feetOffset;
        /// <summary>
        /// Records the agent's state from before mounting, so it can be restored after dismounting.
        /// </summary>
        internal bool agentEnabled;
        internal bool stopped;
        internal bool hadPath;
        internal UnityEngine.AI.NavMeshAgent agent;
        internal Vector3 destination, initialFeet;
    }
}
