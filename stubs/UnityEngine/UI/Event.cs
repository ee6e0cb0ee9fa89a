// Stand-in for the game engine: the IMGUI event (Event, EventType, EventModifiers), fed by the host's player loop.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    [System.Flags]
    public enum EventModifiers
    {
        None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64
    }

    public sealed class Event
    {
        static Event currentEvent;

        /// <summary>The event being handled; setting a Layout event starts a new frame of GUI.Drawn.</summary>
        public static Event current
        {
            get => currentEvent;
            set { currentEvent = value; if (value != null && value.type == EventType.Layout) GUI.ClearDrawn(); }
        }

        public EventType type { get; set; }
        public EventType rawType { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        /// <summary>Pointer position in the GUI space of the current GUI.matrix and group (top-left origin), as the engine maps it.</summary>
        public Vector2 mousePosition { get => GUI.ToGuiPoint(screenPosition); set => screenPosition = GUI.ToScreenPoint(value); }
        /// <summary>Pointer position in screen pixels (top-left origin), as the host fed it.</summary>
        internal Vector2 screenPosition;
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }

        public Event() { }
        public Event(EventType type) { this.type = type; rawType = type; }

        public bool shift { get => Has(EventModifiers.Shift); set => Set(EventModifiers.Shift, value); }
        public bool control { get => Has(EventModifiers.Control); set => Set(EventModifiers.Control, value); }
        public bool alt { get => Has(EventModifiers.Alt); set => Set(EventModifiers.Alt, value); }
        public bool command { get => Has(EventModifiers.Command); set => Set(EventModifiers.Command, value); }

        public void Use() { type = EventType.Used; }

        bool Has(EventModifiers m) => (modifiers & m) != 0;
        void Set(EventModifiers m, bool on) { modifiers = on ? modifiers | m : modifiers & ~m; }
    }
}
