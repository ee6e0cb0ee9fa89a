// Stand-in for the school game's script NavMeshAgentRay: a helper on school characters that looks toward the player.
using UnityEngine;

public class NavMeshAgentRay : MonoBehaviour
{
    public Transform player;
}
