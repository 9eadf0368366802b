// Stand-in for Unity's UnityEngine.Application and UnityEngine.RuntimePlatform.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        Android = 11,
        LinuxPlayer = 13
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        internal static void ClearLogHandlers() => logMessageReceived = null;

        public static int targetFrameRate { get; set; } = -1;

        // Set by UnityStandIn.Engine.
        public static bool isBatchMode { get; internal set; }
        public static bool isEditor => false;
        public static bool isPlaying { get; internal set; }
        public static bool isMobilePlatform => false;
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        // Paths: UnityStandIn.Engine.PersistentDataPath / DataPath, else the BRALEMEX_PERSISTENT_DATA_PATH /
        // BRALEMEX_DATA_PATH environment variables, else the defaults:
        // persistentDataPath = <user config folder (~/.config, %APPDATA%)>/BraleMex, created on first use;
        // dataPath = <program folder>/BraleMex_Data, so the evidence folder dataPath/../../.. lies two levels
        // above the program folder (examples/Player/bin, tests/BraleMex.Tests/bin), a writable place.
        internal static string persistentOverride;
        internal static string dataOverride;

        public static string persistentDataPath
        {
            get
            {
                string p = persistentOverride ?? Environment.GetEnvironmentVariable("BRALEMEX_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BraleMex");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string dataPath
        {
            get
            {
                string p = dataOverride ?? Environment.GetEnvironmentVariable("BRALEMEX_DATA_PATH");
                return string.IsNullOrEmpty(p) ? Path.Combine(AppContext.BaseDirectory, "BraleMex_Data") : p;
            }
        }

        public static void Quit() => Quit(0);

        // Only requests the exit: the frame loop ends after the current frame; the last code given wins.
        public static void Quit(int exitCode) => UnityStandIn.Engine.RequestQuit(exitCode);

        // No browser: the URL is only logged.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }
}
