// Stand-in for the school game's script PickupScript: an item lying in the school that the player takes by clicking it.
using UnityEngine;

public class PickupScript : MonoBehaviour
{
    public Transform player;
    public GameControllerScript gc;
    // The school item's number (1 energy bar ... 11 teleporter).
    public int itemId = 1;
    public float openingDistance = 10f;

    void Update()
    {
        if (Time.timeScale == 0f || player == null || !MinecraftInteract.InteractPressed()) return;
        RaycastHit hit;
        if (!MinecraftInteract.Raycast(new Ray(player.position, player.forward), out hit) || hit.collider.GetComponentInParent<PickupScript>() != this) return;
        if (!MinecraftInteract.WithinLegacyRange(player.position, transform.position, openingDistance)) return;
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        if (manager != null && manager.isMinecraftMode)
        {
            // The block mode takes the item into its own inventory.
            MinecraftInventory inventory = manager.GetComponent<MinecraftInventory>();
            if (inventory != null) inventory.Add(new MinecraftItemStack(MinecraftItemRegistry.FromSchoolItem(itemId), 1));
            MinecraftItemUse use = manager.GetComponent<MinecraftItemUse>();
            if (use != null) use.ProtectSchoolPickup();
        }
        else gc.CollectItem(itemId);
        gameObject.SetActive(false);
    }
}
