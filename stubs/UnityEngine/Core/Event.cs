// Stand-in for UnityEngine.Event and WWW's URL helper (no Unity here): keyboard events built from
// a key name or typed text, as InputField processing uses them.
using System;

namespace UnityEngine
{
    public class Event
    {
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }

        /// <summary>
        /// Unlike Unity's, this reads no modifier prefix such as # or ^, so a key string like "#a"
        /// falls to the name lookup and gives KeyCode.None.
        /// </summary>
        public static Event KeyboardEvent(string key)
        {
            var e = new Event { type = EventType.KeyDown };
            if (string.IsNullOrEmpty(key))
            {
                return e;
            }
            if (key.Length == 1)
            {
                e.character = key[0];
                return e;
            }
            switch (key.ToLowerInvariant())
            {
                case "tab":
                    e.keyCode = KeyCode.Tab;
                    e.character = '\t';
                    break;
                case "backspace":
                    e.keyCode = KeyCode.Backspace;
                    break;
                case "left":
                    e.keyCode = KeyCode.LeftArrow;
                    break;
                case "right":
                    e.keyCode = KeyCode.RightArrow;
                    break;
                case "return":
                case "enter":
                    e.keyCode = KeyCode.Return;
                    e.character = '\n';
                    break;
                default:
                    Enum.TryParse(key, true, out KeyCode k);
                    e.keyCode = k;
                    break;
            }
            return e;
        }
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        Used = 12
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8
    }

    public class WWW
    {
        public static string UnEscapeURL(string s)
        {
            return Uri.UnescapeDataString(s);
        }
    }
}
