// Stand-in for Unity's UnityEngine.GUI: IMGUI without a renderer. Drawing draws nothing; controls answer the input event in Event.current.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class GUI
    {
        // Scroll speed in pixels per wheel step.
        const float WheelStep = 20f;

        static GUISkin s_Skin;
        // Open groups and scroll views: the offset they add and whether the mouse is inside all of them.
        static readonly Stack<(Vector2 offset, bool inside)> s_Groups = new Stack<(Vector2, bool)>();
        static Vector2 s_Offset;
        static bool s_Inside = true;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => s_Skin ??= new GUISkin();

        // The frame loop calls this before each OnGUI call: every call starts with the default state.
        internal static void BeginOnGUI()
        {
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            s_Groups.Clear();
            s_Offset = Vector2.zero;
            s_Inside = true;
        }

        // Screen GUI space -> the space of the current matrix, group and scroll view.
        internal static Vector2 ToGuiSpace(Vector2 screen)
        {
            Vector3 p = matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x, p.y) - s_Offset;
        }

        // The current event if it has this type and the mouse is over position inside every open group.
        static Event MouseOver(Rect position, EventType type)
        {
            Event e = Event.current;
            return e != null && e.type == type && enabled && s_Inside && position.Contains(e.mousePosition) ? e : null;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true)
        {
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        // A press over the button takes the event; the release over it is the click.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Event down = MouseOver(position, EventType.MouseDown);
            down?.Use();
            Event up = MouseOver(position, EventType.MouseUp);
            up?.Use();
            return up != null;
        }

        // No keyboard focus without an input device: the text comes back, cut to maxLength.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        // Pressing or dragging over the slider moves the value to the mouse.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider = null, GUIStyle thumb = null)
        {
            Event e = MouseOver(position, EventType.MouseDown) ?? MouseOver(position, EventType.MouseDrag);
            if (e == null || position.width <= 0f) return value;
            value = Mathf.Lerp(leftValue, rightValue, (e.mousePosition.x - position.x) / position.width);
            e.Use();
            return value;
        }

        public static void BeginGroup(Rect position)
        {
            Push(position, Vector2.zero);
        }

        public static void EndGroup()
        {
            Pop();
        }

        // The wheel over the view scrolls it; the result is clamped to the content that does not fit.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal = false, bool alwaysShowVertical = false)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && s_Inside && position.Contains(e.mousePosition))
            {
                scrollPosition += e.delta * WheelStep;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Push(position, scrollPosition);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Pop();
        }

        static void Push(Rect position, Vector2 scroll)
        {
            Event e = Event.current;
            bool inside = s_Inside && (e == null || position.Contains(e.mousePosition));
            s_Groups.Push((s_Offset, s_Inside));
            s_Offset += position.position - scroll;
            s_Inside = inside;
        }

        static void Pop()
        {
            if (s_Groups.Count > 0) (s_Offset, s_Inside) = s_Groups.Pop();
        }
    }
}
