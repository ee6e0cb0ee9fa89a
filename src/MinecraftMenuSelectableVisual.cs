/*
 * Keeps a selectable's label colour and handle sprite in step with its state. The label turns grey
 * when the widget is not interactable, and the handle uses the focused sprite while the widget is
 * interactable and hovered or selected. Pointer and selection events update flags, and Apply runs
 * on each event and every LateUpdate. Apply changes graphics only when the enabled or focused
 * state differs from the last applied one.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class MinecraftMenuSelectableVisual : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
    private Selectable selectable;
    private MinecraftMenuText label;
    private Image handle;
    private Sprite handleNormal, handleFocused;
    private bool hover, selected;
    private bool? lastEnabled, lastFocused;

    public void Initialize(
        Selectable widget, MinecraftMenuText text, Image knob,
        Sprite normal, Sprite focused)
    {
        selectable = widget;
        label = text;
        handle = knob;
        handleNormal = normal;
        handleFocused = focused;
        // For sprite-swap widgets, the target graphic's tint is reset to white at once so that
        // only the sprite reflects the state.
        if (widget != null && widget.transition == Selectable.Transition.SpriteSwap &&
            widget.targetGraphic != null)
            widget.targetGraphic.CrossFadeColor(Color.white, 0f, true, true);
        Apply();
    }

    public void OnPointerEnter(PointerEventData e) { hover = true; Apply(); }
    public void OnPointerExit(PointerEventData e) { hover = false; Apply(); }
    public void OnSelect(BaseEventData e) { selected = true; Apply(); }
    public void OnDeselect(BaseEventData e) { selected = false; Apply(); }

    private void OnDisable()
    {
        hover = selected = false;
        // Clearing the cached states forces the next Apply to repaint after the component is
        // re-enabled.
        lastEnabled = lastFocused = null;
    }

    private void LateUpdate() => Apply();

    private void Apply()
    {
        if (selectable == null)
            return;
        bool enabled = selectable.IsInteractable();
        bool focused = enabled && (hover || selected);
        // Only touch the graphics when the state changes.
        if (lastEnabled == enabled && lastFocused == focused)
            return;
        lastEnabled = enabled;
        lastFocused = focused;
        if (label != null)
            label.SetColor(enabled ? Color.white
                : (Color)new Color32(160, 160, 160, 255));
        if (handle != null)
        {
            Sprite sprite = focused ? handleFocused : handleNormal;
            if (sprite != null)
                handle.sprite = sprite;
        }
    }
}
