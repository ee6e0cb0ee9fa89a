// Stand-in for the school game's script PrincipalScript: wanders, chases rule breakers into detention and warns bullies.
using UnityEngine;
using UnityEngine.AI;

public class PrincipalScript : MonoBehaviour
{
    public Transform player;
    public PlayerScript playerScript;
    public BullyScript bully;
    public AILocationSelectorScript wanderer;
    public Transform wanderTarget;
    public NavMeshAgent agent;
    public DoorScript officeDoor;
    public AudioSource audioDevice;
    public AudioClip audNoBullying;
    public bool angry;
    public bool seesRuleBreak;
    public bool bullySeen;
    public bool inOffice;
    public float coolDown;
    public float timeSeenRuleBreak;
    public float detentionTime = 15f;

    void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        Wander();
    }

    void Update()
    {
        if (coolDown > 0f) coolDown -= Time.deltaTime;
        if (agent == null || !agent.isOnNavMesh) return;
        BullyScript guilty = MinecraftNativeNpcClone.VisibleGuiltyBully(this);
        if (guilty == null && bully != null && bully.active && bully.guilt > 0f && Sees(bully.transform)) guilty = bully;
        bullySeen = guilty != null;
        if (guilty != null)
        {
            agent.SetDestination(guilty.transform.position);
            if (Vector3.Distance(transform.position, guilty.transform.position) < 10f) WarnBully(guilty);
            return;
        }
        seesRuleBreak = playerScript != null && playerScript.guilt > 0f && coolDown <= 0f && Sees(player);
        if (seesRuleBreak) timeSeenRuleBreak += Time.deltaTime;
        if (seesRuleBreak && timeSeenRuleBreak >= 0.5f) angry = true;
        if (angry && player != null) agent.SetDestination(player.position);
        else if (!agent.pathPending && !agent.hasPath) Wander();
    }

    // The player's body is whatever is tagged "Player" (in the block mode, its own body object).
    bool Sees(Transform target)
    {
        if (target == null) return false;
        Vector3 direction = MinecraftNativeNpcClone.PlayerSightDirection(target, transform.position, target.position - transform.position);
        RaycastHit hit;
        return Physics.Raycast(transform.position, direction, out hit, float.PositiveInfinity, ~0, QueryTriggerInteraction.Ignore) && (hit.transform.IsChildOf(target) || (target == player && hit.transform.CompareTag("Player")));
    }

    void Wander()
    {
        if (wanderer == null) return;
        wanderer.GetNewTarget();
        agent.SetDestination((wanderTarget != null ? wanderTarget : wanderer.transform).position);
    }

    void WarnBully(BullyScript guilty)
    {
        guilty.guilt = 0f;
        guilty.active = false;
        if (audioDevice != null) audioDevice.PlayOneShot(audNoBullying);
        MinecraftSchoolDiscipline discipline = Discipline();
        if (discipline != null) discipline.RecordWarning(this);
    }

    void OnTriggerStay(Collider other)
    {
        if (!angry || !other.CompareTag("Player")) return;
        // Detention: the office door stays locked for a while.
        angry = false;
        timeSeenRuleBreak = 0f;
        coolDown = 5f;
        inOffice = true;
        if (officeDoor != null) officeDoor.lockTime = detentionTime;
        MinecraftSchoolDiscipline discipline = Discipline();
        if (discipline != null) discipline.RecordDetention(this);
    }

    static MinecraftSchoolDiscipline Discipline()
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        return manager != null && manager.isMinecraftMode ? manager.GetComponent<MinecraftSchoolDiscipline>() : null;
    }
}
