// The stand-in's driver for the host and the tests (no Unity here): reset the world, step frames,
// feed keys and taps, click or type into a UI object found by path or visible text, and print the
// screen: the active UI as an indented tree.
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityStandIn
{
    public static class Driver
    {
        /// <summary>Destroys every object and forgets input, caches and preferences.</summary>
        public static void Reset()
        {
            Engine.Reset();
            Resources.ClearCache();
            Input.s_held.Clear();
            Input.EndFrame();
            Input.s_touches.Clear();
            Input.touchSupported = true;
            VRBuild = false;
            PlayerPrefs.Forget();
            Application.QuitRequested = false;
            Application.ForgetLogHandlers();
            GoogleARCore.Session.Forget();
            Tango.VideoOverlayProvider.Intrinsics = null;
            CameraFeed.Forget();
            PhotonServer.Forget();
            EventSystem.s_Pressed = null;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Step();
                Input.EndFrame();
            }
        }

        /// <summary>
        /// Runs frames at the frame rate, as a running game does, for the given seconds: work that
        /// other threads hand to the main thread (the LAN server's requests) is done meanwhile.
        /// </summary>
        public static void Run(float seconds)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; watch.Elapsed.TotalSeconds < seconds; i++)
            {
                Frames(1);
                int wait = (int)((i + 1) * Time.FrameStep * 1000 - watch.ElapsedMilliseconds);
                if (wait > 0)
                {
                    System.Threading.Thread.Sleep(wait);
                }
            }
        }

        public static void Key(KeyCode key)
        {
            Input.s_down.Add(key);
            Frames(1);
        }

        /// <summary>A finger (and the mouse) down at a screen point for one frame, then up.</summary>
        public static void Tap(float x, float y)
        {
            EventSystem.s_Pressed = null;
            Input.mousePosition = new Vector3(x, y, 0f);
            Input.s_touches.Add(new Touch { fingerId = 0, position = new Vector2(x, y), phase = TouchPhase.Began, tapCount = 1 });
            Input.s_down.Add(KeyCode.Mouse0);
            Frames(1);
            Input.s_touches[0] = new Touch { fingerId = 0, position = new Vector2(x, y), phase = TouchPhase.Ended, tapCount = 1 };
            Frames(1);
        }

        /// <summary>The device has a touch screen (Input.touchSupported); true after Reset.</summary>
        public static bool TouchScreen
        {
            get { return Input.touchSupported; }
            set { Input.touchSupported = value; }
        }

        /// <summary>A VR build (XRSettings.supportedDevices lists Windows MR) with no headset present; false after Reset.</summary>
        public static bool VRBuild
        {
            get { return UnityEngine.XR.XRSettings.supportedDevices.Length > 0; }
            set { UnityEngine.XR.XRSettings.supportedDevices = value ? new[] { "WindowsMR" } : new string[0]; }
        }

        /// <summary>A finger (and the mouse) down at a screen point for one frame, and held there until Release.</summary>
        public static void Hold(float x, float y)
        {
            EventSystem.s_Pressed = null;
            Input.mousePosition = new Vector3(x, y, 0f);
            Input.s_touches.Add(new Touch { fingerId = 0, position = new Vector2(x, y), phase = TouchPhase.Began, tapCount = 1 });
            Input.s_down.Add(KeyCode.Mouse0);
            Input.s_held.Add(KeyCode.Mouse0);
            Frames(1);
        }

        /// <summary>The held finger (and mouse button) lifts, then a frame runs.</summary>
        public static void Release()
        {
            Input.s_held.Remove(KeyCode.Mouse0);
            for (int i = 0; i < Input.s_touches.Count; i++)
            {
                Touch t = Input.s_touches[i];
                t.phase = TouchPhase.Ended;
                Input.s_touches[i] = t;
            }
            Frames(1);
        }

        public static string PathOf(GameObject go)
        {
            Transform t = go.transform;
            string path = t.name;
            for (t = t.parent; t != null; t = t.parent)
            {
                path = t.name + "/" + path;
            }
            return path;
        }

        /// <summary>An active object by its path (or the path's end), its visible text, or its name.</summary>
        public static GameObject Find(string target)
        {
            GameObject[] active = Engine.AllGameObjects().Where(go => go.activeInHierarchy).ToArray();
            return active.FirstOrDefault(go => PathOf(go) == target)
                ?? active.FirstOrDefault(go => PathOf(go).EndsWith("/" + target))
                ?? active.FirstOrDefault(go => go.GetComponent<Text>() != null && go.GetComponent<Text>().text != null && go.GetComponent<Text>().text.Trim() == target)
                ?? active.FirstOrDefault(go => go.name == target);
        }

        /// <summary>
        /// Presses, releases and clicks the object (or the first handler above it) as a real click
        /// does, so the press selects a selectable, then runs a frame.
        /// </summary>
        public static bool Click(string target)
        {
            GameObject go = Find(target);
            if (go == null)
            {
                return false;
            }
            // The finger that pressed it stays over it, as on a touch screen, until the pointer moves.
            EventSystem.s_Pressed = go;
            EventSystem.s_PressedAt = Input.mousePosition;
            var pointer = new PointerEventData(EventSystem.current);
            ExecuteEvents.ExecuteHierarchy(go, pointer, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(go, pointer, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.ExecuteHierarchy(go, pointer, ExecuteEvents.pointerClickHandler);
            Frames(1);
            return true;
        }

        /// <summary>Types into an input field and ends the edit, then runs a frame.</summary>
        public static bool Type(string target, string text)
        {
            GameObject go = Find(target);
            InputField field = go == null ? null : go.GetComponentInParent<InputField>() ?? go.GetComponentInChildren<InputField>();
            if (field == null)
            {
                return false;
            }
            field.text = text;
            field.onEndEdit.Invoke(field.text);
            Frames(1);
            return true;
        }

        /// <summary>The active UI as an indented tree.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (GameObject root in Engine.Roots())
            {
                Print(root, 0, sb);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The object tree under the object X (every root when X is empty), active or not: names,
        /// components (but transforms and mesh renderers), and each mesh's vertex and index counts.
        /// </summary>
        public static string Objects(string target)
        {
            var sb = new StringBuilder();
            GameObject[] roots = string.IsNullOrEmpty(target)
                ? Engine.AllGameObjects().Where(go => go.transform.parent == null).ToArray()
                : Engine.AllGameObjects().Where(go => PathOf(go) == target || PathOf(go).EndsWith("/" + target) || go.name == target).Take(1).ToArray();
            foreach (GameObject root in roots)
            {
                PrintObject(root, 0, sb);
            }
            return sb.ToString();
        }

        static void PrintObject(GameObject go, int depth, StringBuilder sb)
        {
            sb.Append(new string(' ', depth * 2)).Append(go.name);
            if (!go.activeSelf)
            {
                sb.Append(" (inactive)");
            }
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is MeshFilter filter && filter.sharedMesh != null)
                {
                    Mesh mesh = filter.sharedMesh;
                    sb.Append(" [mesh ").Append(mesh.vertexCount).Append(" vertices, ")
                        .Append(mesh.subMeshCount == 0 ? 0 : Enumerable.Range(0, mesh.subMeshCount).Sum(i => mesh.GetIndices(i).Length))
                        .Append(' ').Append(mesh.subMeshCount > 0 ? mesh.GetTopology(0).ToString().ToLowerInvariant() : "indices").Append(']');
                }
                else if (!(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer))
                {
                    sb.Append(" <").Append(c.GetType().Name).Append('>');
                }
            }
            sb.AppendLine();
            foreach (Transform child in go.transform)
            {
                PrintObject(child.gameObject, depth + 1, sb);
            }
        }

        static bool Shows(Component c)
        {
            return c is Graphic || c is Selectable || c is Canvas;
        }

        static void Print(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy || !go.GetComponentsInChildren<Component>().Any(Shows))
            {
                return;
            }
            sb.Append(new string(' ', depth * 2)).Append(go.name);
            foreach (Component c in go.GetComponents<Component>())
            {
                switch (c)
                {
                    case Text text:
                        sb.Append(" \"").Append(text.text).Append('"');
                        break;
                    case Button button:
                        sb.Append(button.interactable ? " [button]" : " [button, disabled]");
                        break;
                    case Toggle toggle:
                        sb.Append(toggle.isOn ? " [x]" : " [ ]");
                        break;
                    case InputField field:
                        sb.Append(" [field: \"").Append(field.text).Append("\"]");
                        break;
                    case Slider slider:
                        sb.Append(" [slider ").Append(slider.value).Append(']');
                        break;
                    default:
                        if (c.GetType().Assembly != typeof(Component).Assembly && c.GetType().Name != go.name)
                        {
                            sb.Append(" <").Append(c.GetType().Name).Append('>');
                        }
                        break;
                }
            }
            sb.AppendLine();
            foreach (Transform child in go.transform)
            {
                Print(child.gameObject, depth + 1, sb);
            }
        }

        /// <summary>Runs one host command; false on quit.</summary>
        public static bool Command(string line, TextWriter output)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "":
                    return true;
                case "quit":
                    return false;
                case "frames":
                    Frames(int.Parse(arg));
                    return true;
                case "run":
                    Run(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "screen":
                    output.Write(Screen());
                    return true;
                case "objects":
                    output.Write(Objects(arg));
                    return true;
                case "click":
                    if (!Click(arg))
                    {
                        output.WriteLine("not found: " + arg);
                    }
                    return true;
                case "type":
                    string[] typeArgs = arg.Split(new[] { ' ' }, 2);
                    if (!Type(typeArgs[0], typeArgs.Length > 1 ? typeArgs[1] : ""))
                    {
                        output.WriteLine("no input field: " + typeArgs[0]);
                    }
                    return true;
                case "key":
                    Key((KeyCode)Enum.Parse(typeof(KeyCode), arg, true));
                    return true;
                case "tap":
                    string[] xy = arg.Split(' ');
                    Tap(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                case "peer":
                    PhotonPeer.Command(arg, output);
                    return true;
                case "plane":
                    float[] p = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    GoogleARCore.Session.AddPlane(new Vector3(p[0], p[1], p[2]), p[3], p[4], p.Length > 5 ? p[5] : 0f, p.Length > 6 ? p[6] : 0f);
                    return true;
                case "tracking":
                    GoogleARCore.Session.Status = arg == "off" ? GoogleARCore.SessionStatus.LostTracking : GoogleARCore.SessionStatus.Tracking;
                    return true;
                case "camframe":
                    CameraFeed.FrameFile = Path.GetFullPath(arg);
                    return true;
                default:
                    output.WriteLine("unknown command: " + parts[0] + " (frames N, run SECONDS, screen, objects [X], click X, type X TEXT, key K, tap X Y, plane X Y Z SIZEX SIZEZ [YAW [TILT]], tracking off|on, camframe FILE, quit)");
                    return true;
            }
        }
    }
}
