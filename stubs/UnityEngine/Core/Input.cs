// Stand-in for the game engine: Input (fed by the host through EngineHost), KeyCode, Cursor and Screen.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269,
        KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    /// <summary>The keyboard and mouse as the host feeds them: an edge (down/up) is seen during exactly the next frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool pressed)> pendingKeys = new List<(KeyCode, bool)>();
        static readonly HashSet<KeyCode> hostHeld = new HashSet<KeyCode>();
        static readonly List<Event> pendingGui = new List<Event>();
        static readonly List<Event> frameGui = new List<Event>();
        static readonly StringBuilder pendingText = new StringBuilder();
        static Vector2 pendingPosition, position, lastPosition;
        static float pendingScroll, scroll;

        public static Vector3 mousePosition => new Vector3(position.x, position.y, 0f);
        public static Vector2 mouseScrollDelta => new Vector2(0f, scroll);
        public static string inputString { get; private set; } = "";
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        /// <summary>Mouse X/Y: pointer movement this frame in pixels times the default sensitivity 0.1; Horizontal/Vertical from the arrow and WASD keys.</summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return (position.x - lastPosition.x) * 0.1f;
                case "Mouse Y": return (position.y - lastPosition.y) * 0.1f;
                case "Mouse ScrollWheel": return scroll * 0.1f;
                case "Horizontal": return Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow);
                // An axis name not listed here gives 0 in this stub, unlike Unity, which throws an
                // ArgumentException for an axis that is not set up in the input manager.
                default: return 0f;
            }
        }

        static float Axis(KeyCode a, KeyCode b) => held.Contains(a) || held.Contains(b) ? 1f : 0f;

        /// <summary>The pointer in GUI space (top-left origin).</summary>
        internal static Vector2 GuiMousePosition => GuiPosition(position);

        internal static void FeedKey(KeyCode key, bool pressed)
        {
            pendingKeys.Add((key, pressed));
            if (pressed) hostHeld.Add(key); else hostHeld.Remove(key);
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return;
            pendingGui.Add(new Event(pressed ? EventType.KeyDown : EventType.KeyUp) { keyCode = key, modifiers = Modifiers(), screenPosition = GuiPosition(pendingPosition) });
        }

        internal static void FeedMouseButton(int button, bool pressed)
        {
            FeedKey(KeyCode.Mouse0 + button, pressed);
            // Every press gets clickCount 1 in this stub, unlike Unity, which counts quick
            // repeated clicks, so a double click there reports 2.
            pendingGui.Add(new Event(pressed ? EventType.MouseDown : EventType.MouseUp)
                { button = button, clickCount = 1, modifiers = Modifiers(), screenPosition = GuiPosition(pendingPosition) });
        }

        internal static void FeedMouseMove(Vector2 screenPosition) { pendingPosition = screenPosition; }

        internal static void FeedScroll(float delta)
        {
            pendingScroll += delta;
            pendingGui.Add(new Event(EventType.ScrollWheel) { delta = new Vector2(0f, -delta), modifiers = Modifiers(), screenPosition = GuiPosition(pendingPosition) });
        }

        internal static void FeedText(string text)
        {
            pendingText.Append(text);
            foreach (char c in text)
                pendingGui.Add(new Event(EventType.KeyDown) { character = c, modifiers = Modifiers(), screenPosition = GuiPosition(pendingPosition) });
        }

        // A locked pointer stands at the screen's centre, and the engine's GUI events carry that place; the axes still move.
        static Vector2 GuiPosition(Vector2 p) => Cursor.lockState == CursorLockMode.Locked ? new Vector2(Screen.width / 2f, Screen.height / 2f) : new Vector2(p.x, Screen.height - p.y);

        static EventModifiers Modifiers()
        {
            EventModifiers m = EventModifiers.None;
            if (hostHeld.Contains(KeyCode.LeftShift) || hostHeld.Contains(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (hostHeld.Contains(KeyCode.LeftControl) || hostHeld.Contains(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (hostHeld.Contains(KeyCode.LeftAlt) || hostHeld.Contains(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            if (hostHeld.Contains(KeyCode.LeftCommand) || hostHeld.Contains(KeyCode.RightCommand)) m |= EventModifiers.Command;
            return m;
        }

        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            foreach (var (key, pressed) in pendingKeys)
            {
                if (pressed) { if (held.Add(key)) down.Add(key); }
                else if (held.Remove(key)) up.Add(key);
            }
            pendingKeys.Clear();
            lastPosition = position;
            position = pendingPosition;
            scroll = pendingScroll;
            pendingScroll = 0f;
            inputString = pendingText.ToString();
            pendingText.Clear();
            frameGui.Clear();
            frameGui.AddRange(pendingGui);
            pendingGui.Clear();
        }

        /// <summary>The IMGUI events of this frame's input, in the order fed.</summary>
        internal static List<Event> TakeGuiEvents() => new List<Event>(frameGui);

        internal static void ResetState()
        {
            held.Clear(); down.Clear(); up.Clear(); pendingKeys.Clear(); hostHeld.Clear();
            pendingGui.Clear(); frameGui.Clear(); pendingText.Clear();
            pendingPosition = position = lastPosition = Vector2.zero;
            pendingScroll = scroll = 0f;
            inputString = "";
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        internal static void ResetState() { lockState = CursorLockMode.None; visible = true; }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    /// <summary>A fixed 1280 x 720 window unless SetResolution changes it.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        /// <summary>
        /// Setting this only stores the flag in this stub and leaves fullScreenMode unchanged,
        /// unlike Unity, where setting it switches the window into or out of full screen.
        /// </summary>
        public static bool fullScreen { get; set; }
        /// <summary>
        /// Always 96 in this stub, unlike Unity, which reports the actual display's dpi, or 0 when
        /// it cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 }
        };

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size takes effect at once in this stub, unlike Unity, where the switch
            // happens only when the current frame has finished.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }

        internal static void ResetState() { width = 1280; height = 720; fullScreen = false; fullScreenMode = FullScreenMode.Windowed; }
    }
}
