// Stand-in for the school game's script EndlessNotebookScript: the endless mode's notebook, which comes back a while after it is taken.
using UnityEngine;

public class EndlessNotebookScript : MonoBehaviour
{
    public Transform player;
    public GameControllerScript gc;
    public float openingDistance = 10f;
    public float respawnTime = 120f;
    float hiddenTime;

    void Update()
    {
        if (hiddenTime > 0f)
        {
            hiddenTime -= Time.deltaTime;
            if (hiddenTime <= 0f) Show(true);
            return;
        }
        if (Time.timeScale == 0f || player == null || !MinecraftInteract.InteractPressed()) return;
        RaycastHit hit;
        if (!MinecraftInteract.Raycast(new Ray(player.position, player.forward), out hit) || hit.collider.GetComponentInParent<EndlessNotebookScript>() != this) return;
        if (!MinecraftInteract.WithinLegacyRange(player.position, transform.position, openingDistance)) return;
        hiddenTime = respawnTime;
        Show(false);
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        MinecraftItemUse use = manager != null && manager.isMinecraftMode ? manager.GetComponent<MinecraftItemUse>() : null;
        if (use != null) use.ProtectSchoolPickup();
        gc.CollectNotebook();
        gc.ActivateLearningGame();
    }

    void Show(bool value)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>()) renderer.enabled = value;
        foreach (Collider collider in GetComponentsInChildren<Collider>()) collider.enabled = value;
    }
}
