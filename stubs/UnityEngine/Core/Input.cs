// Stand-in for UnityEngine.Input (no Unity here): keys, mouse and touches fed by the host and the
// tests through UnityStandIn.Driver; a key press lasts one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        internal static readonly List<Touch> s_touches = new List<Touch>();

        public static string inputString { get; internal set; } = "";
        public static Vector3 mousePosition { get; internal set; }
        /// <summary>
        /// Always true here; Unity reports whether a mouse is detected.
        /// </summary>
        public static bool mousePresent
        {
            get { return true; }
        }
        /// <summary>The device has a touch screen; the host's --no-touch and the tests set it through Driver.TouchScreen.</summary>
        public static bool touchSupported { get; internal set; } = true;

        public static bool anyKey
        {
            get { return s_held.Count > 0 || s_down.Count > 0; }
        }

        public static bool anyKeyDown
        {
            get { return s_down.Count > 0; }
        }

        public static int touchCount
        {
            get { return s_touches.Count; }
        }

        public static Touch[] touches
        {
            get { return s_touches.ToArray(); }
        }

        public static Touch GetTouch(int index)
        {
            return s_touches[index];
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        public static bool GetKeyDown(string name)
        {
            return GetKeyDown(Parse(name));
        }

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key) || s_down.Contains(key);
        }

        public static bool GetKey(string name)
        {
            return GetKey(Parse(name));
        }

        /// <summary>
        /// Always false here, so a key release is never reported; Unity gives true in the frame the
        /// key is released.
        /// </summary>
        public static bool GetKeyUp(KeyCode key)
        {
            return false;
        }

        public static bool GetMouseButton(int button)
        {
            return GetKey(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        /// <summary>
        /// Always false here, unlike Unity, which reports the frame a button is released.
        /// </summary>
        public static bool GetMouseButtonUp(int button)
        {
            return false;
        }

        /// <summary>
        /// Always 0 here for any name; Unity reads the configured axis and throws for an undefined
        /// one.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            return 0f;
        }

        /// <summary>
        /// Names are parsed as KeyCode member names, and an unknown one gives KeyCode.None and so
        /// false; Unity takes names such as "left shift" and throws for an unknown name.
        /// </summary>
        static KeyCode Parse(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0]))
            {
                return KeyCode.Alpha0 + (name[0] - '0');
            }
            return Enum.TryParse(name, true, out KeyCode k) ? k : KeyCode.None;
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            inputString = "";
            for (int i = s_touches.Count - 1; i >= 0; i--)
            {
                Touch t = s_touches[i];
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                {
                    s_touches.RemoveAt(i);
                }
                else
                {
                    t.phase = TouchPhase.Stationary;
                    s_touches[i] = t;
                }
            }
        }
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
        public int tapCount { get; set; }
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Minus = 45,
        Period = 46,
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
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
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
        KeypadPeriod = 266,
        KeypadMinus = 269,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightApple = 309,
        LeftApple = 310,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }
}
