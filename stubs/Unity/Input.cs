// Stand-in for Unity's UnityEngine.Input, Touch, TouchPhase, KeyCode and TouchScreenKeyboardType: input injected by UnityStandIn.Engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        KeypadEnter = 271
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public enum TouchScreenKeyboardType
    {
        Default
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        // Screen pixels, bottom-left origin.
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        internal static Touch[] touches = new Touch[0];
        // Keys that went down this frame.
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool simulateMouseWithTouches { get; set; }

        public static int touchCount => touches.Length;

        public static Touch GetTouch(int index) => touches[index];

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }
}
