// Stands in for Unity's Application and RuntimePlatform.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        WebGLPlayer = 17,
    }

    public static class Application
    {
        // Not Unity: every URL given to OpenURL, in order, for tests (no browser here).
        public static List<string> OpenedURLs { get; } = new List<string>();

        // From UNITY_PERSISTENT_DATA_PATH, else "PersistentData" beside the program; created if missing.
        public static string persistentDataPath
        {
            get
            {
                string path = FromEnvironment("UNITY_PERSISTENT_DATA_PATH", "PersistentData");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // From UNITY_STREAMING_ASSETS_PATH, else "StreamingAssets" beside the program.
        public static string streamingAssetsPath => FromEnvironment("UNITY_STREAMING_ASSETS_PATH", "StreamingAssets");

        private static string FromEnvironment(string variable, string folder)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(value)) return value;
            return Path.Combine(AppContext.BaseDirectory, folder);
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static bool isEditor => false;

        public static bool isPlaying => true;

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
            OpenedURLs.Add(url);
        }

        // Ends the frame loop at the end of the current frame.
        public static void Quit()
        {
            FrameLoop.QuitRequested = true;
        }
    }
}
