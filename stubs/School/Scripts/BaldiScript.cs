// Stand-in for the school game's script BaldiScript: wanders, hears, and chases the player once he sees him.
using UnityEngine;
using UnityEngine.AI;

public class BaldiScript : MonoBehaviour
{
    public Transform player;
    public GameControllerScript gc;
    public AILocationSelectorScript wanderer;
    public Transform wanderTarget;
    public NavMeshAgent agent;
    public bool endless;
    // True while Baldi sees the player and chases him.
    public bool db;
    public float coolDown;
    public float anger;
    public float tempAnger;
    public float antiHearingTime;
    public float baseSpeed = 5f;

    void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        Wander();
    }

    void Update()
    {
        if (coolDown > 0f) coolDown -= Time.deltaTime;
        if (antiHearingTime > 0f) antiHearingTime -= Time.deltaTime;
        if (tempAnger > 0f) tempAnger = Mathf.Max(0f, tempAnger - Time.deltaTime * 0.02f);
        if (agent == null || !agent.isOnNavMesh) return;
        // Speed here is continuous: the base plus both angers. The school game's Baldi instead
        // moves in short bursts, and the wait between bursts shrinks as his anger grows.
        agent.speed = baseSpeed + anger + tempAnger;
        db = player != null && Sees(player);
        if (db) agent.SetDestination(player.position);
        else if (!agent.pathPending && !agent.hasPath) Wander();
    }

    // The player's body is whatever is tagged "Player" (in the block mode, its own body object).
    bool Sees(Transform target)
    {
        Vector3 direction = MinecraftNativeNpcClone.PlayerSightDirection(target, transform.position, target.position - transform.position);
        RaycastHit hit;
        return Physics.Raycast(transform.position, direction, out hit, float.PositiveInfinity, ~0, QueryTriggerInteraction.Ignore) && (hit.transform == target || hit.transform.CompareTag("Player"));
    }

    void Wander()
    {
        if (wanderer == null || agent == null || !agent.isOnNavMesh) return;
        wanderer.GetNewTarget();
        agent.SetDestination((wanderTarget != null ? wanderTarget : wanderer.transform).position);
    }

    public void GetAngry(float value)
    {
        anger += value;
        MinecraftNativeNpcClone.ForwardBaldi(this, "anger", value);
    }

    public void GetTempAngry(float value)
    {
        tempAnger += value;
        MinecraftNativeNpcClone.ForwardBaldi(this, "temporary", value);
    }

    public void Hear(Vector3 soundLocation, float priority)
    {
        if (antiHearingTime <= 0f && !db && agent != null && agent.isOnNavMesh) agent.SetDestination(soundLocation);
        MinecraftNativeNpcClone.ForwardBaldi(this, "hear", priority, soundLocation);
    }

    public void ActivateAntiHearing(float time)
    {
        antiHearingTime = time;
        MinecraftNativeNpcClone.ForwardBaldi(this, "silence", time);
    }
}
