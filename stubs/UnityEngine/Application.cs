// Stand-in for the Unity engine's Application: not the engine, only the members that the library calls.
// The caller (example, tests) sets the paths and platform, which the engine would set.
namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static LogCallback logCallback;

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        public static bool isEditor { get; set; }

        public static string streamingAssetsPath { get; set; } = string.Empty;

        public static string persistentDataPath { get; set; } = string.Empty;

        public static void RegisterLogCallbackThreaded(LogCallback handler)
        {
            logCallback = handler;
        }

        internal static void Report(string condition, string stackTrace, LogType type)
        {
            logCallback?.Invoke(condition, stackTrace, type);
        }
    }
}
