// Stand-in for the school game's script SwingingDoorScript: a hall door that swings open for whoever walks through.
using UnityEngine;

public class SwingingDoorScript : MonoBehaviour
{
    public MeshRenderer inside;
    public MeshRenderer outside;
    public Material closed;
    public Material open;
    public Material closedOutside;
    public Material openOutside;
    public MeshCollider trigger;
    public Collider barrier;
    public GameObject obstacle;
    public float lockTime;
    float openTime;

    void Update()
    {
        if (lockTime > 0f)
        {
            lockTime -= Time.deltaTime;
            if (lockTime <= 0f && barrier != null) barrier.enabled = false;
        }
        if (openTime > 0f)
        {
            openTime -= Time.deltaTime;
            if (openTime <= 0f) SetMaterials(closed, closedOutside);
        }
    }

    void OnTriggerStay(Collider other)
    {
        if (lockTime <= 0f && !other.isTrigger) Open();
    }

    // Opens for a character of the block mode; reportEntry is true when it has just stepped in.
    public bool OpenForNpc(bool reportEntry)
    {
        if (lockTime > 0f) return false;
        Open();
        return true;
    }

    // A copy placed in the block mode starts closed and unlocked.
    public void InitializeMinecraftPlaced()
    {
        lockTime = 0f;
        openTime = 0f;
        if (barrier != null) barrier.enabled = false;
        if (obstacle != null) obstacle.SetActive(false);
        SetMaterials(closed, closedOutside);
    }

    void Open()
    {
        openTime = 2f;
        SetMaterials(open, openOutside);
    }

    void SetMaterials(Material insideMaterial, Material outsideMaterial)
    {
        if (inside != null) inside.sharedMaterial = insideMaterial;
        if (outside != null) outside.sharedMaterial = outsideMaterial;
    }
}
