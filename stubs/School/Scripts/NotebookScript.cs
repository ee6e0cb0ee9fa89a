// Stand-in for the school game's script NotebookScript: a notebook that the player picks up by clicking it, which opens a math game.
using UnityEngine;

public class NotebookScript : MonoBehaviour
{
    public Transform player;
    public GameControllerScript gc;
    public float openingDistance = 10f;
    public bool up = true;

    void Update()
    {
        if (!up || Time.timeScale == 0f || player == null || !MinecraftInteract.InteractPressed()) return;
        RaycastHit hit;
        if (MinecraftInteract.Raycast(new Ray(player.position, player.forward), out hit)) TryCollect(hit);
    }

    // Collects this notebook when the hit is on it and within reach.
    public bool TryCollect(RaycastHit hit)
    {
        if (!up || hit.collider == null || hit.collider.GetComponentInParent<NotebookScript>() != this) return false;
        if (player != null && !MinecraftInteract.WithinLegacyRange(player.position, transform.position, openingDistance)) return false;
        up = false;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>()) renderer.enabled = false;
        foreach (Collider collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
        ProtectPickup();
        gc.CollectNotebook();
        gc.ActivateLearningGame();
        return true;
    }

    // In the block mode the click that took the notebook does not also use the held item.
    static void ProtectPickup()
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        MinecraftItemUse use = manager != null && manager.isMinecraftMode ? manager.GetComponent<MinecraftItemUse>() : null;
        if (use != null) use.ProtectSchoolPickup();
    }
}
