// Stand-in for the game engine: Canvas, CanvasScaler, CanvasGroup, CanvasRenderer, GraphicRaycaster, RectOffset.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float scale = 1f;

        /// <summary>Enabled canvases on active objects, in the order they were enabled.</summary>
        internal static readonly List<Canvas> active = new List<Canvas>();

        void OnEnable() { active.Add(this); }
        void OnDisable() { active.Remove(this); }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public float scaleFactor { get => scale; set => scale = Mathf.Max(0.0001f, value); }

        /// <summary>True when no enabled canvas sits above this one.</summary>
        internal bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas above = t.GetComponent<Canvas>();
                    if (above != null && above.enabled) return false;
                }
                return true;
            }
        }

        /// <summary>A screen-space root canvas covers the screen: screen pixels divided by the scale factor.</summary>
        internal void DriveRoot(RectTransform rect)
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            rect.Drive(Vector2.zero, new Vector2(.5f, .5f), screen * .5f, screen / scale, scale);
        }

        /// <summary>Runs the layout of every active layout group and size fitter.</summary>
        public static void ForceUpdateCanvases() => UILayout.Run();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>
    /// CanvasRenderer has no members in this stub, while Unity's carries the color, alpha and mesh
    /// of each UI graphic.
    /// </summary>
    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        float factor = 1f;

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get => factor; set { factor = Mathf.Max(0.01f, value); Apply(); } }

        protected override void OnEnable() { base.OnEnable(); Apply(); }

        void Apply()
        {
            Canvas canvas = GetComponent<Canvas>();
            // Only ConstantPixelSize passes the factor on here; Unity's scaler also works one out
            // from a reference resolution or the screen's DPI in the other modes, and applies it
            // every frame rather than only on enable and on set.
            if (canvas != null && uiScaleMode == ScaleMode.ConstantPixelSize) canvas.scaleFactor = factor;
        }
    }

    /// <summary>Marks a canvas whose graphics take pointer raycasts from the EventSystem.</summary>
    public class GraphicRaycaster : UIBehaviour
    {
    }

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4 }
}
