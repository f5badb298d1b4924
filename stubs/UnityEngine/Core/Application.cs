// Stand-in for UnityEngine.Application (no Unity here): paths under folders the host chooses,
// OpenURL logged, Quit ends the host's loop, logMessageReceived raised by Debug.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// These four are settable here; on the engine they are read-only, taken from the player
        /// settings and the running platform.
        /// </summary>
        public static string productName { get; set; } = "Bruno";
        public static string version { get; set; } = "1.0";
        public static string identifier { get; set; } = "com.example.bruno";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isEditor
        {
            get { return false; }
        }
        /// <summary>
        /// Fixed at true here; on the engine it is false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying
        {
            get { return true; }
        }
        public static int loadedLevel
        {
            get { return 0; }
        }

        /// <summary>The project root: Assets/ lies under it. Set by the host and the tests.</summary>
        public static string RootPath { get; set; } = FindRoot();

        static string s_persistent;

        public static string dataPath
        {
            get { return Path.Combine(RootPath, "Assets"); }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(RootPath, "Assets", "StreamingAssets"); }
        }

        /// <summary>
        /// Here one folder under the system temp path, created on each read and settable; the
        /// engine's is read-only and chosen per platform from the company and product names.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_persistent == null)
                {
                    s_persistent = Path.Combine(Path.GetTempPath(), "standin-data");
                }
                Directory.CreateDirectory(s_persistent);
                return s_persistent;
            }
            set { s_persistent = value; }
        }

        public static string temporaryCachePath
        {
            get { return Path.Combine(persistentDataPath, "cache"); }
        }

        /// <summary>Set by Quit; the host's loop ends on it.</summary>
        public static bool QuitRequested { get; set; }

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            QuitRequested = true;
        }

        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL " + url);
        }

        internal static void ForgetLogHandlers()
        {
            logMessageReceived = null;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        static string FindRoot()
        {
            for (string dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, "App.sln")))
                {
                    return dir;
                }
            }
            return Directory.GetCurrentDirectory();
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        WSAPlayerX86 = 18,
        WSAPlayerX64 = 19,
        WSAPlayerARM = 20
    }
}
