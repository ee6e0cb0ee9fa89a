// Stand-in for the school game's script CraftersScript: gets angry when watched from close by, then rushes the player.
using UnityEngine;
using UnityEngine.AI;

public class CraftersScript : MonoBehaviour
{
    public Transform player;
    public CharacterController cc;
    public Transform playerCamera;
    public NavMeshAgent agent;
    public bool angry;
    public bool gettingAngry;
    public float anger;

    void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
    }

    void Update()
    {
        if (agent == null || !agent.isOnNavMesh || player == null) return;
        if (angry)
        {
            agent.SetDestination(player.position);
            return;
        }
        Vector3 toMe = transform.position - player.position;
        Transform view = playerCamera != null ? playerCamera : player;
        gettingAngry = toMe.magnitude < 30f && Vector3.Dot(view.forward, toMe.normalized) > 0.8f;
        if (gettingAngry) anger += Time.deltaTime;
        if (anger >= 1f) angry = true;
    }

    // Sends the robot toward a place (or away from it when it flees).
    public void GiveLocation(Vector3 location, bool flee)
    {
        if (agent != null && agent.isOnNavMesh) agent.SetDestination(flee ? transform.position + (transform.position - location) : location);
        if (GetComponent<MinecraftNativeNpcClone>() == null) MinecraftNativeNpcClone.ForwardCrafters(location, flee);
    }
}
