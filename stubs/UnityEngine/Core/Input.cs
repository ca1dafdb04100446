// Stands in for Unity's Input and KeyCode.
// Keys and the mouse are set by the caller (tests, the start): PressKey holds a key down for one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only these keys exist in this stub, and they keep the numbers Unity gives them; Unity's
    /// KeyCode has many more.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        I = 105,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        RightShift = 303,
        LeftShift = 304,
        LeftControl = 306,
        LeftAlt = 308,
        LeftCommand = 310,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly List<KeyCode> queued = new List<KeyCode>();
        private static readonly List<KeyCode> releaseNext = new List<KeyCode>();

        // Unity's key names for the KeyCodes above.
        private static readonly Dictionary<string, KeyCode> names = new Dictionary<string, KeyCode>
        {
            { "tab", KeyCode.Tab }, { "return", KeyCode.Return }, { "escape", KeyCode.Escape }, { "space", KeyCode.Space },
            { "0", KeyCode.Alpha0 }, { "1", KeyCode.Alpha1 }, { "2", KeyCode.Alpha2 }, { "3", KeyCode.Alpha3 }, { "4", KeyCode.Alpha4 },
            { "5", KeyCode.Alpha5 }, { "6", KeyCode.Alpha6 }, { "7", KeyCode.Alpha7 }, { "8", KeyCode.Alpha8 }, { "9", KeyCode.Alpha9 },
            { "i", KeyCode.I },
            { "[0]", KeyCode.Keypad0 }, { "[1]", KeyCode.Keypad1 }, { "[2]", KeyCode.Keypad2 }, { "[3]", KeyCode.Keypad3 }, { "[4]", KeyCode.Keypad4 },
            { "[5]", KeyCode.Keypad5 }, { "[6]", KeyCode.Keypad6 }, { "[7]", KeyCode.Keypad7 }, { "[8]", KeyCode.Keypad8 }, { "[9]", KeyCode.Keypad9 },
            { "enter", KeyCode.KeypadEnter }, { "up", KeyCode.UpArrow }, { "down", KeyCode.DownArrow },
            { "f6", KeyCode.F6 }, { "f7", KeyCode.F7 }, { "f8", KeyCode.F8 },
            { "right shift", KeyCode.RightShift }, { "left shift", KeyCode.LeftShift }, { "left ctrl", KeyCode.LeftControl },
            { "left alt", KeyCode.LeftAlt }, { "left cmd", KeyCode.LeftCommand },
            { "mouse 0", KeyCode.Mouse0 }, { "mouse 1", KeyCode.Mouse1 }, { "mouse 2", KeyCode.Mouse2 },
        };

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>
        /// Only the names in the table above are known, so a key name that Unity accepts but that
        /// is missing here throws ArgumentException.
        /// </summary>
        public static bool GetKeyDown(string name)
        {
            if (!names.TryGetValue(name, out KeyCode key)) throw new ArgumentException("Input Key named: " + name + " is unknown");
            return GetKeyDown(key);
        }

        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        // Button 0 is the left button (KeyCode.Mouse0), 1 the right, 2 the middle.
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static bool anyKey => held.Count > 0;

        public static bool anyKeyDown => down.Count > 0;

        public static Vector3 mousePosition { get; private set; }

        // Not Unity: the key (or mouse button, KeyCode.Mouse0...) goes down in the next frame and up in
        // the frame after.
        public static void PressKey(KeyCode key)
        {
            queued.Add(key);
        }

        // Not Unity: moves the mouse.
        public static void SetMousePosition(Vector3 position)
        {
            mousePosition = position;
        }

        /// <summary>
        /// The order of steps sets what a frame sees. A key given to PressKey before frame N is
        /// held and down in N, then not held and up in N+1. If the same key is pressed again for
        /// N+1, it is released and then pressed again, and removing it from up leaves it held and
        /// down only.
        /// </summary>
        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode key in releaseNext)
            {
                held.Remove(key);
                up.Add(key);
            }
            releaseNext.Clear();
            foreach (KeyCode key in queued)
            {
                held.Add(key);
                down.Add(key);
                up.Remove(key);
                releaseNext.Add(key);
            }
            queued.Clear();
        }

        internal static void Reset()
        {
            held.Clear();
            down.Clear();
            up.Clear();
            queued.Clear();
            releaseNext.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
