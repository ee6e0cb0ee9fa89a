// Stand-in for the game engine: Selectable, Button, Slider, SpriteState.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        internal static readonly List<Selectable> all = new List<Selectable>();

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public SpriteState spriteState { get; set; }

        protected override void OnEnable() { base.OnEnable(); if (!all.Contains(this)) all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }

        /// <summary>Interactable, and no enabled CanvasGroup above forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // Unity stops climbing at a CanvasGroup whose ignoreParentGroups is set. This stub
            // never reads that flag, so any enabled, non-interactable group up to the root blocks
            // interaction.
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// These handlers are empty in this stub, and no transition is ever applied. In Unity they
        /// track hover, press and selection, and drive the colour tint, sprite swap or animation.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        /// <summary>Automatic navigation: selects the nearest interactable selectable in the direction moved.</summary>
        public virtual void OnMove(AxisEventData eventData)
        {
            // This stub always navigates automatically and scores rect centres. Unity's Selectable
            // first follows its navigation mode, where None, Horizontal, Vertical or Explicit
            // stops or changes the move.
            Vector2 dir = eventData.moveDir switch
            {
                MoveDirection.Left => Vector2.left, MoveDirection.Right => Vector2.right,
                MoveDirection.Up => Vector2.up, MoveDirection.Down => Vector2.down, _ => Vector2.zero
            };
            if (dir == Vector2.zero || !(transform is RectTransform rect)) return;
            Vector2 from = rect.WorldRect().center;
            Selectable best = null;
            float bestScore = float.NegativeInfinity;
            foreach (Selectable other in all)
            {
                if (other == this || !other.IsActive() || !other.IsInteractable() || !(other.transform is RectTransform otherRect)) continue;
                Vector2 to = otherRect.WorldRect().center - from;
                float dot = Vector2.Dot(dir, to);
                if (dot <= 0f) continue;
                float score = dot / to.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = other; }
            }
            if (best != null)
            {
                eventData.Use();
                best.Select();
            }
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
    }

    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        public class SliderEvent : UnityEvent<float> { }

        float current;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public RectTransform fillRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public virtual float value { get => wholeNumbers ? Mathf.Round(current) : current; set => Set(value, true); }

        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.Clamp01((value - minValue) / (maxValue - minValue));
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        bool Horizontal => direction == Direction.LeftToRight || direction == Direction.RightToLeft;
        bool Reversed => direction == Direction.RightToLeft || direction == Direction.TopToBottom;
        float StepSize => wholeNumbers ? 1f : (maxValue - minValue) * 0.1f;

        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }

        protected virtual void Set(float input, bool sendCallback)
        {
            float next = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) next = Mathf.Round(next);
            if (current == next) return;
            current = next;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(next);
        }

        void UpdateVisuals()
        {
            // Only the handle's anchors move here. Unity's Slider also resizes fillRect, or sets
            // the fill amount of a filled Image, which this stub never touches.
            if (handleRect == null) return;
            int axis = Horizontal ? 0 : 1;
            float at = Reversed ? 1f - normalizedValue : normalizedValue;
            Vector2 min = handleRect.anchorMin, max = handleRect.anchorMax;
            min[axis] = max[axis] = at;
            handleRect.anchorMin = min;
            handleRect.anchorMax = max;
        }

        bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        void UpdateDrag(PointerEventData eventData)
        {
            RectTransform area = handleRect != null ? handleRect.parent as RectTransform : transform as RectTransform;
            if (area == null) return;
            int axis = Horizontal ? 0 : 1;
            // A null camera is passed here. Unity's Slider uses the press event camera, and it
            // keeps an offset when the press lands on the handle.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out Vector2 local);
            Rect r = area.rect;
            if (r.size[axis] <= 0f) return;
            float at = Mathf.Clamp01((local - r.position)[axis] / r.size[axis]);
            normalizedValue = Reversed ? 1f - at : at;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            UpdateDrag(eventData);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (MayDrag(eventData)) UpdateDrag(eventData);
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            bool along = Horizontal ? eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right
                : eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down;
            if (!along) { base.OnMove(eventData); return; }
            bool toward = eventData.moveDir == MoveDirection.Right || eventData.moveDir == MoveDirection.Up;
            Set(value + (toward != Reversed ? StepSize : -StepSize), true);
        }
    }
}
