// Stand-in for the school game's script FirstPrizeScript: a robot that rushes at the player once he sees him.
using UnityEngine;
using UnityEngine.AI;

public class FirstPrizeScript : MonoBehaviour
{
    public Transform player;
    public AILocationSelectorScript wanderer;
    public Transform wanderTarget;
    public NavMeshAgent agent;
    public bool playerSeen;
    public bool hugAnnounced;
    public float crazyTime;
    public float autoBrakeCool;
    public float normSpeed = 15f;
    public float currentSpeed = 15f;

    void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
    }

    void Update()
    {
        if (crazyTime > 0f) crazyTime -= Time.deltaTime;
        if (autoBrakeCool > 0f) autoBrakeCool -= Time.deltaTime;
        if (agent == null || !agent.isOnNavMesh) return;
        agent.speed = currentSpeed;
        // Here seeing means only being within 40 units, even through walls. The school game's
        // robot checks for a clear line of sight to the player.
        playerSeen = player != null && Vector3.Distance(transform.position, player.position) < 40f;
        if (playerSeen && crazyTime <= 0f)
        {
            if (!hugAnnounced) hugAnnounced = true;
            agent.SetDestination(player.position);
        }
        else
        {
            hugAnnounced = false;
            if (!agent.pathPending && !agent.hasPath && wanderer != null)
            {
                wanderer.GetNewTarget();
                agent.SetDestination((wanderTarget != null ? wanderTarget : wanderer.transform).position);
            }
        }
    }
}
