// Stand-in for the game engine: the EventSystem, its standalone input module, event data and handler interfaces.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() { used = true; }
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir { get; set; } = MoveDirection.None;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public InputButton button { get; set; }
        /// <summary>Screen position, bottom-left origin.</summary>
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public int clickCount { get; set; }
        /// <summary>
        /// Always null here; Unity gives the camera used to raycast the press, which is null only
        /// for Screen Space Overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        bool selecting;

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        public GameObject currentSelectedGameObject { get; private set; }

        protected override void OnEnable() { base.OnEnable(); systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); base.OnDisable(); }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecting || selected == currentSelectedGameObject) return;
            selecting = true;
            try
            {
                BaseEventData data = new BaseEventData();
                UIEvents.Execute<IDeselectHandler>(currentSelectedGameObject, h => h.OnDeselect(data));
                currentSelectedGameObject = selected;
                UIEvents.Execute<ISelectHandler>(selected, h => h.OnSelect(data));
            }
            finally { selecting = false; }
        }

        protected virtual void Update()
        {
            if (current != this) return;
            // Layout is rebuilt here once per frame, before input is processed, while Unity
            // rebuilds layout when canvases are about to render.
            UILayout.Run();
            foreach (BaseInputModule module in GetComponents<BaseInputModule>())
                if (module.isActiveAndEnabled) { module.Process(); break; }
        }

        /// <summary>The topmost raycast-target graphic under a screen point (bottom-left origin), or null.</summary>
        internal static GameObject RaycastTop(Vector2 screen)
        {
            List<Canvas> roots = new List<Canvas>();
            foreach (Canvas canvas in Canvas.active)
                if (canvas.isActiveAndEnabled && canvas.renderMode != RenderMode.WorldSpace && canvas.isRootCanvas)
                {
                    GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
                    if (raycaster != null && raycaster.isActiveAndEnabled) roots.Add(canvas);
                }
            // Only Screen Space root canvases are tested, by rectangle alone, with no alpha
            // threshold or physics raycasters. Later canvases in ascending sortingOrder and later
            // children overwrite top, so what is drawn last wins.
            roots.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            GameObject top = null;
            foreach (Canvas canvas in roots) Walk(canvas.transform, screen, true, ref top);
            return top;
        }

        static void Walk(Transform t, Vector2 screen, bool blocks, ref GameObject top)
        {
            if (!t.gameObject.activeSelf) return;
            // ignoreParentGroups is not read, so a non-blocking ancestor group turns raycasts off
            // for the whole subtree, unlike Unity, where such a group starts afresh.
            foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                if (group.enabled) blocks = blocks && group.blocksRaycasts;
            RectTransform rect = t as RectTransform;
            bool masked = false;
            foreach (UIBehaviour clip in t.GetComponents<UIBehaviour>())
                if ((clip is Mask || clip is RectMask2D) && clip.enabled) masked = true;
            if (masked && (rect == null || !rect.WorldRect().Contains(screen))) return;
            if (blocks && rect != null)
                foreach (Graphic graphic in t.GetComponents<Graphic>())
                    if (graphic.enabled && graphic.raycastTarget && rect.WorldRect().Contains(screen)) top = t.gameObject;
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), screen, blocks, ref top);
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }

    /// <summary>Mouse (left button, wheel) and keyboard (arrows move, Return/Enter/Space submit) from Input.</summary>
    public class StandaloneInputModule : BaseInputModule
    {
        const float DragThreshold = 10f;
        readonly List<GameObject> hovered = new List<GameObject>();
        GameObject pointerEnter, pressed, dragTarget, lastPressed;
        Vector2 lastPosition, pressPosition;
        bool hasPosition, eligibleForClick, dragging;
        float lastClickTime;
        int clickCount;

        public override void Process()
        {
            EventSystem system = EventSystem.current;
            if (system == null) return;
            BaseEventData selectData = new BaseEventData();
            UIEvents.Execute<IUpdateSelectedHandler>(system.currentSelectedGameObject, h => h.OnUpdateSelected(selectData));
            // Touches are not read; only the mouse drives pointer events.
            ProcessMouse(system);
            if (selectData.used) return;
            GameObject selected = system.currentSelectedGameObject;
            // Moves come only from arrow key presses, one per press with no repeat while the key
            // is held, whereas Unity reads the Horizontal and Vertical axes with a repeat delay.
            // No cancel event is ever sent.
            MoveDirection move = Input.GetKeyDown(KeyCode.LeftArrow) ? MoveDirection.Left
                : Input.GetKeyDown(KeyCode.RightArrow) ? MoveDirection.Right
                : Input.GetKeyDown(KeyCode.UpArrow) ? MoveDirection.Up
                : Input.GetKeyDown(KeyCode.DownArrow) ? MoveDirection.Down : MoveDirection.None;
            AxisEventData axis = new AxisEventData { moveDir = move };
            if (move != MoveDirection.None) UIEvents.Execute<IMoveHandler>(selected, h => h.OnMove(axis));
            if (!axis.used && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space)))
            {
                BaseEventData submit = new BaseEventData();
                UIEvents.Execute<ISubmitHandler>(system.currentSelectedGameObject, h => h.OnSubmit(submit));
            }
        }

        void ProcessMouse(EventSystem system)
        {
            Vector3 mouse = Input.mousePosition;
            Vector2 position = Cursor.lockState == CursorLockMode.Locked ? new Vector2(-1f, -1f) : new Vector2(mouse.x, mouse.y);
            Vector2 delta = hasPosition ? position - lastPosition : Vector2.zero;
            lastPosition = position;
            hasPosition = true;
            GameObject over = EventSystem.RaycastTop(position);
            PointerEventData data = new PointerEventData
            {
                button = PointerEventData.InputButton.Left, position = position, delta = delta, clickCount = clickCount
            };

            if (Input.GetMouseButtonDown(0))
            {
                eligibleForClick = true;
                dragging = false;
                pressPosition = position;
                GameObject selectHandler = UIEvents.GetHandler<ISelectHandler>(over);
                if (selectHandler != system.currentSelectedGameObject) system.SetSelectedGameObject(null);
                GameObject target = UIEvents.GetHandler<IPointerDownHandler>(over);
                UIEvents.Execute<IPointerDownHandler>(target, h => h.OnPointerDown(data));
                if (target == null) target = UIEvents.GetHandler<IPointerClickHandler>(over);
                float now = Time.unscaledTime;
                clickCount = target != null && target == lastPressed && now - lastClickTime < 0.3f ? clickCount + 1 : 1;
                data.clickCount = clickCount;
                lastClickTime = now;
                pressed = lastPressed = target;
                dragTarget = UIEvents.GetHandler<IDragHandler>(over);
            }
            if (Input.GetMouseButtonUp(0))
            {
                UIEvents.Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
                GameObject clickHandler = UIEvents.GetHandler<IPointerClickHandler>(over);
                if (pressed != null && pressed == clickHandler && eligibleForClick)
                    UIEvents.Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
                pressed = dragTarget = null;
                dragging = false;
            }

            SetHover(over, data);

            // Only OnDrag is sent; Unity also sends initialize-potential-drag, begin-drag,
            // end-drag and drop events around it.
            if (dragTarget != null && Input.GetMouseButton(0))
            {
                if (!dragging && (position - pressPosition).sqrMagnitude >= DragThreshold * DragThreshold)
                {
                    dragging = true;
                    if (pressed != dragTarget)
                    {
                        UIEvents.Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
                        eligibleForClick = false;
                        pressed = null;
                    }
                }
                if (dragging && delta != Vector2.zero) UIEvents.Execute<IDragHandler>(dragTarget, h => h.OnDrag(data));
            }

            Vector2 scroll = Input.mouseScrollDelta;
            if (scroll != Vector2.zero)
            {
                data.scrollDelta = scroll;
                UIEvents.Execute<IScrollHandler>(UIEvents.GetHandler<IScrollHandler>(over), h => h.OnScroll(data));
            }
        }

        /// <summary>Exit to the old hovered chain up to the common ancestor, enter to the new one.</summary>
        void SetHover(GameObject over, PointerEventData data)
        {
            if (over == pointerEnter && over != null) return;
            Transform common = null;
            if (over != null && pointerEnter != null)
                for (Transform t = over.transform; t != null && common == null; t = t.parent)
                    if (pointerEnter.transform == t || pointerEnter.transform.IsChildOf(t)) common = t;
            for (int i = hovered.Count - 1; i >= 0; i--)
            {
                GameObject old = hovered[i];
                if (old != null && common != null && (common == old.transform || common.IsChildOf(old.transform))) continue;
                UIEvents.Execute<IPointerExitHandler>(old, h => h.OnPointerExit(data));
                hovered.RemoveAt(i);
            }
            pointerEnter = over;
            if (over == null) return;
            for (Transform t = over.transform; t != null && t != common; t = t.parent)
            {
                UIEvents.Execute<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(data));
                hovered.Add(t.gameObject);
            }
        }
    }

    /// <summary>Finds and calls event handlers on enabled components, as the engine's ExecuteEvents does.</summary>
    internal static class UIEvents
    {
        internal static bool Execute<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
                if (behaviour is T handler && behaviour.isActiveAndEnabled)
                {
                    any = true;
                    call(handler);
                }
            return any;
        }

        internal static GameObject GetHandler<T>(GameObject start) where T : class, IEventSystemHandler
        {
            for (Transform t = start != null ? start.transform : null; t != null; t = t.parent)
                foreach (MonoBehaviour behaviour in t.GetComponents<MonoBehaviour>())
                    if (behaviour is T && behaviour.isActiveAndEnabled) return t.gameObject;
            return null;
        }
    }
}
