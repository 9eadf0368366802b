// Stand-in for Unity's UnityEngine.Input, Touch, TouchPhase, KeyCode and TouchScreenKeyboardType: keys pressed through UnityStandIn.Engine, no touches.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        Return = 13,
        Escape = 27,
        Space = 32,
        KeypadEnter = 271
    }

    public enum TouchPhase
    {
        Began,
        Ended,
        Canceled
    }

    public enum TouchScreenKeyboardType
    {
    }

    public struct Touch
    {
        public int fingerId { get; }
        // Screen pixels, bottom-left origin.
        public Vector2 position { get; }
        public TouchPhase phase { get; }
    }

    public static class Input
    {
        // Keys that went down this frame.
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool simulateMouseWithTouches { get; set; }

        // No touch screen: there are never any touches.
        public static int touchCount => 0;

        public static Touch GetTouch(int index) => throw new System.ArgumentOutOfRangeException(nameof(index));

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }
}
