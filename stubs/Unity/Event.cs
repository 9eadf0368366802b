// Stand-in for Unity's UnityEngine.Event and UnityEngine.EventType: the IMGUI event being handled.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public class Event
    {
        Vector2 m_ScreenMousePosition;

        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }

        // Set in screen GUI space (top-left origin, no matrix, no group); read in the current GUI space.
        public Vector2 mousePosition
        {
            get => GUI.ToGuiSpace(m_ScreenMousePosition);
            set => m_ScreenMousePosition = value;
        }

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use()
        {
            type = EventType.Used;
        }
    }
}
