// Stand-in for Unity's UnityEngine.Screen, SleepTimeout and FullScreenMode: a window size with no window.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        Windowed
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1600;
        public static int height { get; internal set; } = 900;

        internal static int pendingWidth, pendingHeight;

        // The whole screen.
        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static int sleepTimeout { get; set; }

        // Takes effect at the start of the next frame.
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            pendingWidth = width;
            pendingHeight = height;
        }
    }
}
