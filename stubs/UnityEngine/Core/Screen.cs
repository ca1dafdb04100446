// Stands in for Unity's Screen, Cursor, CursorMode and QualitySettings: plain holders (nothing is drawn).
namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Starts at 1920 by 1080 and changes only internally, unlike Unity, which reports the real
        /// window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;

        public static bool fullScreen { get; set; } = true;

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
            fullScreen = true;
        }
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1,
    }

    public static class Cursor
    {
        internal static Texture2D texture;
        internal static Vector2 hotspot;

        public static bool visible { get; set; } = true;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }

        internal static void Reset()
        {
            visible = true;
            texture = null;
            hotspot = Vector2.zero;
        }
    }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; }

        public static int vSyncCount { get; set; }

        internal static void Reset()
        {
            antiAliasing = 0;
            vSyncCount = 0;
        }
    }
}
