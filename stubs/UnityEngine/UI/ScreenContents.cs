// Stand-in for the game engine: a host's view of what the UI shows (texts and buttons with their screen rects).
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public static class ScreenContents
    {
        /// <summary>
        /// Visible texts (any active Graphic with a string "text" property) and Buttons with their child text, in active
        /// screen-space canvases, with screen rects in pixels from the top-left; then what GUI.Label drew this frame.
        /// </summary>
        public static IEnumerable<(string text, Rect screenRect, bool clickable)> Visible()
        {
            UILayout.Run();
            List<(string, Rect, bool)> list = new List<(string, Rect, bool)>();
            List<Canvas> roots = new List<Canvas>();
            foreach (Canvas canvas in Canvas.active)
                if (canvas.isActiveAndEnabled && canvas.renderMode != RenderMode.WorldSpace && canvas.isRootCanvas) roots.Add(canvas);
            roots.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            foreach (Canvas canvas in roots)
                Walk(canvas.transform, 1f, new Rect(float.MinValue / 4, float.MinValue / 4, float.MaxValue / 2, float.MaxValue / 2), list);
            foreach ((Rect rect, string text) in GUI.Drawn) list.Add((text, rect, false));
            return list;
        }

        static void Walk(Transform t, float alpha, Rect clip, List<(string, Rect, bool)> list)
        {
            if (!t.gameObject.activeSelf) return;
            foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                if (group.enabled) alpha *= group.alpha;
            if (alpha <= 0f || !(t is RectTransform rect)) return;
            Rect world = rect.WorldRect();
            foreach (UIBehaviour clipper in t.GetComponents<UIBehaviour>())
                if ((clipper is Mask || clipper is RectMask2D) && clipper.enabled)
                    clip = Rect.MinMaxRect(Mathf.Max(clip.xMin, world.xMin), Mathf.Max(clip.yMin, world.yMin),
                        Mathf.Min(clip.xMax, world.xMax), Mathf.Min(clip.yMax, world.yMax));
            if (world.xMax < clip.xMin || world.xMin > clip.xMax || world.yMax < clip.yMin || world.yMin > clip.yMax) return;
            Rect screen = new Rect(world.xMin, Screen.height - world.yMax, world.width, world.height);
            Button own = t.GetComponent<Button>();
            if (own != null && own.enabled)
            {
                List<string> texts = new List<string>();
                Collect(t, texts);
                list.Add((string.Join(" ", texts), screen, own.IsInteractable()));
                return;
            }
            foreach (Graphic graphic in t.GetComponents<Graphic>())
                if (graphic.enabled && graphic.color.a > 0f && TextOf(graphic) is string text && text.Length > 0) list.Add((text, screen, false));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), alpha, clip, list);
        }

        static void Collect(Transform t, List<string> texts)
        {
            if (!t.gameObject.activeSelf) return;
            foreach (Graphic graphic in t.GetComponents<Graphic>())
                if (graphic.enabled && TextOf(graphic) is string text && text.Length > 0) texts.Add(text);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), texts);
        }

        static string TextOf(Graphic graphic) =>
            graphic.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance, null, typeof(string), System.Type.EmptyTypes, null)
                ?.GetValue(graphic) as string;
    }
}
