// Stand-in for the game engine: the immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIUtility); drawing records labels and textures.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in memory for the run.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        static readonly List<(Rect rect, string text)> drawn = new List<(Rect, string)>();
        static readonly List<(Rect rect, Texture image)> drawnTextures = new List<(Rect, Texture)>();
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        static Vector2 groupOffset;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>What GUI.Label drew in this frame's Repaint rounds, in screen pixels with a top-left origin.</summary>
        public static IReadOnlyList<(Rect rect, string text)> Drawn => drawn;
        /// <summary>What GUI.DrawTexture and DrawTextureWithTexCoords drew in this frame's Repaint rounds, in screen pixels with a top-left origin.</summary>
        public static IReadOnlyList<(Rect rect, Texture image)> DrawnTextures => drawnTextures;

        internal static void ClearDrawn()
        {
            drawn.Clear();
            drawnTextures.Clear();
            groups.Clear();
            groupOffset = Vector2.zero;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        /// <summary>
        /// scaleMode and alphaBlend are ignored, so the whole position is recorded even for
        /// ScaleToFit or ScaleAndCrop, where Unity draws into a fitted or cropped rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || image == null) return;
            drawnTextures.Add((ToScreen(position), image));
        }
        /// <summary>
        /// texCoords is ignored here; Unity draws only that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        /// <summary>
        /// style is ignored here; Unity lays out and draws the text with the style's font size,
        /// alignment, wrapping and color.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            drawn.Add((ToScreen(position), text));
        }

        static Rect ToScreen(Rect position)
        {
            Vector2 min = ToScreenPoint(position.min), max = ToScreenPoint(position.max);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>A point in screen pixels mapped into the current GUI space: through the inverse of GUI.matrix, then into the group.</summary>
        internal static Vector2 ToGuiPoint(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - groupOffset.x, p.y - groupOffset.y);
        }

        internal static Vector2 ToScreenPoint(Vector2 gui)
        {
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(gui.x + groupOffset.x, gui.y + groupOffset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// Only offsets later drawing in this stub; Unity's group also clips its contents to
        /// position.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
            groups.Push(groupOffset);
            groupOffset += position.position;
        }

        public static void EndGroup()
        {
            groupOffset = groups.Count > 0 ? groups.Pop() : Vector2.zero;
        }
    }
}
