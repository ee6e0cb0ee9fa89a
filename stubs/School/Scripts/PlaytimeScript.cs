// Stand-in for the school game's script PlaytimeScript: wanders and runs to the player to play jump rope.
using UnityEngine;
using UnityEngine.AI;

public class PlaytimeScript : MonoBehaviour
{
    public Transform player;
    public PlayerScript ps;
    public AILocationSelectorScript wanderer;
    public Transform wanderTarget;
    public NavMeshAgent agent;
    public bool playerSeen;
    public bool playerSpotted;
    public bool jumpRopeStarted;
    public bool disappointed;
    public float coolDown;
    // Seconds until Playtime wants to play again.
    public float playCool;

    void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
    }

    void Update()
    {
        if (coolDown > 0f) coolDown -= Time.deltaTime;
        if (playCool > 0f) playCool -= Time.deltaTime;
        if (agent == null || !agent.isOnNavMesh) return;
        playerSeen = player != null && Vector3.Distance(transform.position, player.position) < 40f;
        if (playerSeen && !playerSpotted) playerSpotted = true;
        if (!playerSeen) playerSpotted = false;
        jumpRopeStarted = ps != null && ps.jumpRope && ps.playtime == this;
        if (playerSeen && playCool <= 0f && !jumpRopeStarted) agent.SetDestination(player.position);
        else if (!agent.pathPending && !agent.hasPath && wanderer != null)
        {
            wanderer.GetNewTarget();
            agent.SetDestination((wanderTarget != null ? wanderTarget : wanderer.transform).position);
        }
    }
}
