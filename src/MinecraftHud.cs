// The gameplay overlay of block mode: draws the active effects' icons in the top right corner of the screen.
using UnityEngine;

public sealed class MinecraftHud : MonoBehaviour
{
    MinecraftIntegrationManager manager;
    MinecraftInventoryUI inventoryUI;
    MinecraftPlayerEffects effects;

    void OnGUI()
    {
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        if (inventoryUI == null) inventoryUI = GetComponent<MinecraftInventoryUI>();
        if (effects == null) effects = GetComponent<MinecraftPlayerEffects>();
        if (manager == null || !manager.isMinecraftMode || (manager.GameController != null && manager.GameController.IsLearningActive)) return;
        // The open inventory lists the effects beside its panel, so the corner icons give way to it.
        if (inventoryUI != null && inventoryUI.ShowsActiveEffects) return;
        MinecraftEffectDisplay.DrawHud(effects);
    }
}
