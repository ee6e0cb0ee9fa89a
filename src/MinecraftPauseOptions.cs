/*
 * Replaces the legacy pause panel with a MinecraftMainMenu page while Minecraft mode is on and the
 * game is paused outside learning. Each LateUpdate checks that condition: when it holds, the
 * legacy panel is hidden through its CanvasGroup and the page is created or reactivated; otherwise
 * the page is deactivated and the panel's saved CanvasGroup values are put back. Static queries go
 * through the last awakened instance, so the game controller can ask whether the page is visible
 * and whether to ignore its own pause key.
 */
using UnityEngine;

[DefaultExecutionOrder(-1000), DisallowMultipleComponent]
public sealed class MinecraftPauseOptions : MonoBehaviour
{
    /// <summary>
    /// Static queries use this instance; OnDestroy clears it only if it still points here.
    /// </summary>
    private static MinecraftPauseOptions current;

    MinecraftIntegrationManager manager;
    GameControllerScript owner;
    GameObject menuRoot;
    MinecraftMainMenu menu;
    CanvasGroup legacyGroup;
    float originalAlpha;
    bool originalInteractable;
    bool originalBlocksRaycasts;
    bool masked;
    /// <summary>
    /// Last frame the subpage was seen open; starting at -10 keeps early frames outside the
    /// blocking window (0 &lt;= -9 is false).
    /// </summary>
    int blockedPauseFrame = -10;

    void Awake()
    {
        current = this;
        manager = GetComponent<MinecraftIntegrationManager>();
        ResolveOwner();
    }

    void ResolveOwner()
    {
        // Once found the owner stays cached; until then every call retries the lookup.
        if (owner != null) return;
        if (manager == null) manager = GetComponent<MinecraftIntegrationManager>();
        // Falls back to the PlayerScript's gc when the manager has no GameController.
        if (manager != null) owner = manager.GameController ?? manager.GetComponent<PlayerScript>()?.gc;
    }

    // The legacy pause panel also activates while learning, which must keep its
    // original behavior. This page only shows during a true game pause.
    bool ShouldShow =>
        manager != null && manager.isMinecraftMode && owner != null &&
        owner.IsGamePaused && !owner.IsLearningActive;

    public static bool IsVisible(GameControllerScript controller)
    {
        if (current == null) return false;
        current.ResolveOwner();
        // A different controller gets false even while this page is shown.
        return current.owner == controller && current.ShouldShow;
    }

    // Suppress the legacy pause key while the custom subpage is open so pressing
    // Esc there goes back instead of resuming. The short window absorbs the
    // triggering key event.
    public static bool BlocksLegacyPauseKey(GameControllerScript controller)
    {
        if (!IsVisible(controller)) return false;
        // Example: subpage seen open at frame 50 and closed during frame 51; at frame 51, 51 <= 51
        // still blocks, so the Esc that closed it does not also resume; at frame 52 nothing
        // blocks.
        return Time.frameCount <= current.blockedPauseFrame + 1 ||
            (current.menu != null && current.menu.PauseSubpageOpen);
    }

    void Update()
    {
        ResolveOwner();
        // Execution order -1000 lets this record the frame before most other scripts' Update reads
        // it.
        if (ShouldShow && menu != null && menu.PauseSubpageOpen)
            blockedPauseFrame = Time.frameCount;
    }

    void LateUpdate()
    {
        ResolveOwner();
        if (!ShouldShow)
        {
            if (menuRoot != null && menuRoot.activeSelf) menuRoot.SetActive(false);
            RestoreLegacy();
            return;
        }

        // Called every shown frame, but the masked flag makes the capture happen once.
        MaskLegacy();
        if (menuRoot == null)
        {
            menuRoot = new GameObject("Minecraft pause options", typeof(RectTransform));
            menuRoot.transform.SetParent(transform, false);
            menu = menuRoot.AddComponent<MinecraftMainMenu>();
            menu.InitializePause(owner);
        }
        else if (!menuRoot.activeSelf)
        {
            menuRoot.SetActive(true);
            // InitializePause runs on creation and on each reactivation, not on frames where the
            // page is already active.
            menu.InitializePause(owner);
        }
    }

    // Never destroy the legacy object; restore the exact alpha/interaction state.
    void MaskLegacy()
    {
        // Capturing again while masked would save the zeroed values as the originals.
        if (masked || owner.pauseMenu == null) return;
        legacyGroup = owner.pauseMenu.GetComponent<CanvasGroup>();
        if (legacyGroup == null) legacyGroup = owner.pauseMenu.AddComponent<CanvasGroup>();
        originalAlpha = legacyGroup.alpha;
        originalInteractable = legacyGroup.interactable;
        originalBlocksRaycasts = legacyGroup.blocksRaycasts;
        legacyGroup.alpha = 0;
        legacyGroup.interactable = false;
        legacyGroup.blocksRaycasts = false;
        masked = true;
    }

    void RestoreLegacy()
    {
        if (!masked) return;
        // If the panel's CanvasGroup is gone, only the flags are reset.
        if (legacyGroup != null)
        {
            legacyGroup.alpha = originalAlpha;
            legacyGroup.interactable = originalInteractable;
            legacyGroup.blocksRaycasts = originalBlocksRaycasts;
        }
        legacyGroup = null;
        masked = false;
    }

    void OnDisable()
    {
        RestoreLegacy();
        if (menuRoot != null) menuRoot.SetActive(false);
    }

    void OnDestroy()
    {
        if (current == this) current = null;
        RestoreLegacy();
        if (menuRoot != null) Destroy(menuRoot);
    }
}
