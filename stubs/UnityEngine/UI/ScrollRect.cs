// Stand-in for the game engine: ScrollRect and Scrollbar (wheel scrolling, clamping, normalized position, scrollbar handle).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// A plain property here: setting it neither moves the handle nor raises an event, while
        /// Unity's Scrollbar updates the handle and fires onValueChanged; in this stub the handle
        /// follows only when UpdateVisuals runs.
        /// </summary>
        public float value { get; set; }
        public float size { get; set; } = 0.2f;

        internal void UpdateVisuals()
        {
            if (handleRect == null) return;
            int axis = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
            bool reversed = direction == Direction.RightToLeft || direction == Direction.TopToBottom;
            Vector2 min = Vector2.zero, max = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1f - size);
            min[axis] = reversed ? 1f - movement - size : movement;
            max[axis] = reversed ? 1f - movement : movement + size;
            handleRect.anchorMin = min;
            handleRect.anchorMax = max;
        }
    }

    /// <summary>
    /// Only wheel scrolling and a vertical scrollbar exist in this stub; Unity's ScrollRect also
    /// drags with inertia, has a horizontal scrollbar and raises onValueChanged.
    /// </summary>
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        /// <summary>0 shows the bottom of the content, 1 its top.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                Bounds(out Rect view, out Rect box);
                if (box.height <= view.height) return view.yMin > box.yMin ? 1f : 0f;
                return (view.yMin - box.yMin) / (box.height - view.height);
            }
            set
            {
                if (content == null) return;
                Bounds(out Rect view, out Rect box);
                float hidden = box.height - view.height;
                float wantedMin = view.yMin - value * hidden;
                Vector2 position = content.anchoredPosition;
                position.y += wantedMin - box.yMin;
                content.anchoredPosition = position;
                UpdateScrollbar();
            }
        }

        /// <summary>The viewport rect and the content's bounds in viewport space, a short content padded to the view as the engine does.</summary>
        void Bounds(out Rect view, out Rect box)
        {
            UILayout.Run();
            RectTransform viewRect = View;
            view = viewRect.rect;
            box = new Rect(0f, 0f, 0f, 0f);
            if (content == null) return;
            Vector3[] corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 lo = viewRect.InverseTransformPoint(corners[0]), hi = viewRect.InverseTransformPoint(corners[2]);
            box = Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y), Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
            Vector2 pivot = content.pivot;
            for (int axis = 0; axis < 2; axis++)
            {
                float excess = view.size[axis] - box.size[axis];
                if (excess <= 0f) continue;
                Vector2 center = box.center, size = box.size;
                center[axis] -= excess * (pivot[axis] - .5f);
                size[axis] = view.size[axis];
                box = new Rect(center - size * .5f, size);
            }
        }

        /// <summary>
        /// Elastic is clamped at once here, just like Clamped; Unity lets elastic content overshoot
        /// and eases it back over time.
        /// </summary>
        Vector2 ClampOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            Bounds(out Rect view, out Rect box);
            for (int axis = 0; axis < 2; axis++)
            {
                if (axis == 0 ? !horizontal : !vertical) continue;
                float maxOffset = view.max[axis] - (box.max[axis] + delta[axis]);
                float minOffset = view.min[axis] - (box.min[axis] + delta[axis]);
                if (maxOffset > 0.001f) offset[axis] = maxOffset;
                else if (minOffset < -0.001f) offset[axis] = minOffset;
            }
            return offset;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            delta *= scrollSensitivity;
            content.anchoredPosition += delta + ClampOffset(delta);
            UpdateScrollbar();
        }

        public virtual void Rebuild(CanvasUpdate executing) { UpdateScrollbar(); }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            Vector2 offset = ClampOffset(Vector2.zero);
            if (offset != Vector2.zero) content.anchoredPosition += offset;
            UpdateScrollbar();
        }

        void UpdateScrollbar()
        {
            if (verticalScrollbar == null || content == null) return;
            Bounds(out Rect view, out Rect box);
            verticalScrollbar.size = box.height > 0f ? Mathf.Clamp01(view.height / box.height) : 1f;
            verticalScrollbar.value = verticalNormalizedPosition;
            verticalScrollbar.UpdateVisuals();
            // Both auto-hide modes only show or hide the bar here; Unity's
            // AutoHideAndExpandViewport also grows the viewport into the hidden bar's space.
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent)
            {
                bool needed = box.height > view.height + 0.001f;
                if (verticalScrollbar.gameObject.activeSelf != needed) verticalScrollbar.gameObject.SetActive(needed);
            }
        }
    }
}
