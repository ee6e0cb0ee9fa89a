// Stand-in for the game engine: the auto layout (VerticalLayoutGroup, LayoutElement, ContentSizeFitter), run when canvases update.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Only ignoreLayout and preferredHeight exist here; Unity's LayoutElement also has min and
    /// flexible sizes, a preferred width and a layout priority.
    /// </summary>
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        /// <summary>
        /// Only a vertical fit exists, and MinSize leaves the height unchanged; Unity also fits
        /// horizontally and uses the minimum size for MinSize.
        /// </summary>
        public FitMode verticalFit { get; set; }

        protected override void OnEnable() { base.OnEnable(); UILayout.fitters.Add(this); }
        protected override void OnDisable() { UILayout.fitters.Remove(this); base.OnDisable(); }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        protected override void OnEnable() { base.OnEnable(); UILayout.groups.Add(this); }
        protected override void OnDisable() { UILayout.groups.Remove(this); base.OnDisable(); }

        internal List<RectTransform> Children()
        {
            List<RectTransform> list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (!(transform.GetChild(i) is RectTransform child) || !child.gameObject.activeInHierarchy) continue;
                LayoutElement element = child.GetComponent<LayoutElement>();
                if (element != null && element.enabled && element.ignoreLayout) continue;
                list.Add(child);
            }
            return list;
        }

        internal abstract float Preferred(int axis);
        internal abstract void Place();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        float ChildSize(RectTransform child, int axis, bool control) =>
            control ? UILayout.PreferredSize(child, axis) : child.sizeDelta[axis];

        internal override float Preferred(int axis)
        {
            List<RectTransform> children = Children();
            if (axis == 0)
            {
                float widest = 0f;
                foreach (RectTransform child in children) widest = Mathf.Max(widest, ChildSize(child, 0, childControlWidth));
                return padding.left + padding.right + widest;
            }
            float total = padding.top + padding.bottom + spacing * Mathf.Max(0, children.Count - 1);
            foreach (RectTransform child in children) total += ChildSize(child, 1, childControlHeight);
            return total;
        }

        /// <summary>
        /// Children always start at the top-left of the padded area here; Unity's layout group
        /// places them by its childAlignment.
        /// </summary>
        internal override void Place()
        {
            RectTransform self = (RectTransform)transform;
            Rect area = self.rect;
            List<RectTransform> children = Children();
            float available = area.width - padding.left - padding.right;
            float surplus = childForceExpandHeight && children.Count > 0
                ? Mathf.Max(0f, area.height - Preferred(1)) / children.Count : 0f;
            float y = padding.top;
            foreach (RectTransform child in children)
            {
                float width = childControlWidth
                    ? (childForceExpandWidth ? available : Mathf.Min(available, UILayout.PreferredSize(child, 0)))
                    : child.sizeDelta.x;
                float height = ChildSize(child, 1, childControlHeight) + (childControlHeight ? surplus : 0f);
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                Vector2 size = child.sizeDelta, pivot = child.pivot;
                if (childControlWidth) size.x = width;
                if (childControlHeight) size.y = height;
                child.sizeDelta = size;
                child.anchoredPosition = new Vector2(padding.left + width * pivot.x, -y - height * (1f - pivot.y));
                y += height + (childControlHeight ? 0f : surplus) + spacing;
            }
        }
    }

    /// <summary>The layout pass: fitters and groups, parents before children.</summary>
    internal static class UILayout
    {
        internal static readonly List<LayoutGroup> groups = new List<LayoutGroup>();
        internal static readonly List<ContentSizeFitter> fitters = new List<ContentSizeFitter>();

        internal static float PreferredSize(RectTransform rect, int axis)
        {
            LayoutElement element = rect.GetComponent<LayoutElement>();
            if (element != null && element.enabled)
            {
                if (axis == 1 && element.preferredHeight >= 0f) return element.preferredHeight;
            }
            LayoutGroup group = rect.GetComponent<LayoutGroup>();
            return group != null && group.enabled ? group.Preferred(axis) : 0f;
        }

        static int Depth(Component c)
        {
            int depth = 0;
            for (Transform t = c.transform; t != null; t = t.parent) depth++;
            return depth;
        }

        internal static void Run()
        {
            List<Component> items = new List<Component>();
            foreach (ContentSizeFitter fitter in fitters) if (fitter != null && fitter.isActiveAndEnabled) items.Add(fitter);
            foreach (LayoutGroup group in groups) if (group != null && group.isActiveAndEnabled) items.Add(group);
            items.Sort((a, b) => (Depth(a) * 2 + (a is LayoutGroup ? 1 : 0)).CompareTo(Depth(b) * 2 + (b is LayoutGroup ? 1 : 0)));
            foreach (Component item in items)
            {
                if (!(item.transform is RectTransform rect)) continue;
                if (item is ContentSizeFitter fitter)
                {
                    Vector2 size = rect.sizeDelta;
                    Vector2 span = rect.rect.size - size;
                    if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize) size.y = PreferredSize(rect, 1) - span.y;
                    rect.sizeDelta = size;
                }
                else ((LayoutGroup)item).Place();
            }
        }
    }
}
