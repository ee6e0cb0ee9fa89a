// Stand-in for the school game's script SweepScript: Gotta Sweep leaves his closet now and then and sweeps the halls.
using UnityEngine;
using UnityEngine.AI;

public class SweepScript : MonoBehaviour
{
    public AILocationSelectorScript wanderer;
    public Transform wanderTarget;
    public NavMeshAgent agent;
    public Vector3 origin;
    public bool active;
    public int wanders;
    public float coolDown = 30f;

    void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        origin = transform.position;
    }

    void Update()
    {
        if (coolDown > 0f) coolDown -= Time.deltaTime;
        if (agent == null || !agent.isOnNavMesh || agent.pathPending || agent.hasPath) return;
        if (!active && coolDown <= 0f)
        {
            active = true;
            wanders = 0;
        }
        if (!active) return;
        if (wanders >= 5 || wanderer == null)
        {
            active = false;
            coolDown = 30f;
            agent.SetDestination(origin);
            return;
        }
        wanders++;
        wanderer.GetNewTarget();
        agent.SetDestination((wanderTarget != null ? wanderTarget : wanderer.transform).position);
    }
}
