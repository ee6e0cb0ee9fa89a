// Stand-in for the school game's script BullyScript: stands in the player's way now and then.
using UnityEngine;

public class BullyScript : MonoBehaviour
{
    public Transform player;
    public PlayerScript ps;
    public bool active;
    public bool spoken;
    public float guilt;
    public float activeTime;
    public float waitTime = 20f;

    void Update()
    {
        if (guilt > 0f) guilt -= Time.deltaTime;
        if (active)
        {
            activeTime += Time.deltaTime;
            if (activeTime >= 180f) active = false;
            return;
        }
        waitTime -= Time.deltaTime;
        if (waitTime <= 0f)
        {
            active = true;
            activeTime = 0f;
            spoken = false;
            waitTime = Random.Range(60f, 120f);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (!active || !other.CompareTag("Player")) return;
        // Pushing past the bully counts against him.
        spoken = true;
        guilt = 10f;
    }
}
