// Stand-in for Unity's UnityEngine.Time, on the real clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static Stopwatch clock = Stopwatch.StartNew();

        // Read at the moment of the call.
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        // Fixed at the start of each frame by the frame loop.
        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }
    }
}
