// Stands in for Unity's immediate-mode GUI, GUIStyle and GUIStyleState: settings kept; nothing is drawn.
namespace UnityEngine
{
    public static class GUI
    {
        private static string focusedControl = "";

        public static int depth { get; set; }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        /// <summary>
        /// Null or "" takes the keyboard focus away from every control.
        /// </summary>
        public static void FocusControl(string name)
        {
            focusedControl = name ?? "";
        }
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }
}
