// The stand-in's engine loop (no Unity here): the scene's roots, the MonoBehaviour lifecycle in
// Unity's order, coroutines, Invoke, and Destroy at frame end. The host and the tests drive it
// through UnityStandIn.Driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Engine
    {
        static readonly List<GameObject> s_roots = new List<GameObject>();
        static readonly List<Behaviour> s_live = new List<Behaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_destroyQueue = new List<(Object, float)>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();

        class Invocation
        {
            public MonoBehaviour Owner;
            public string Method;
            public float At;
            public float Repeat;
        }

        /// <summary>Raised at the end of every frame, after destroys (the host's hook).</summary>
        public static event Action FrameEnded;

        public static void Reset()
        {
            foreach (GameObject root in s_roots.ToArray())
            {
                DestroyNow(root);
            }
            s_roots.Clear();
            s_live.Clear();
            s_coroutines.Clear();
            s_destroyQueue.Clear();
            s_invokes.Clear();
            FrameEnded = null;
            Time.Reset();
        }

        internal static void AddRoot(GameObject go)
        {
            if (!s_roots.Contains(go))
            {
                s_roots.Add(go);
            }
        }

        internal static void RemoveRoot(GameObject go)
        {
            s_roots.Remove(go);
        }

        public static IEnumerable<GameObject> Roots()
        {
            return s_roots.Where(r => !r.m_destroyed).ToArray();
        }

        public static IEnumerable<GameObject> AllGameObjects()
        {
            return Roots().SelectMany(r => r.SelfAndDescendants(true)).ToArray();
        }

        static void Call(Component c, string method)
        {
            try
            {
                object result = Messages.InvokeIfPresent(c, method);
                // Any message that returns IEnumerator is started as a coroutine here, Awake and
                // Update included, unlike Unity, which does this for Start but not for Awake or
                // Update.
                if (result is IEnumerator routine && c is MonoBehaviour mb && mb.isActiveAndEnabled)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e);
            }
        }

        internal static void Activate(GameObject go)
        {
            foreach (GameObject g in go.SelfAndDescendants(false).ToArray())
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (g.activeInHierarchy)
                    {
                        ActivateComponent(c);
                    }
                }
            }
        }

        internal static void ActivateComponent(Component c)
        {
            if (!(c is Behaviour b) || c.m_destroyed)
            {
                return;
            }
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                if (!s_live.Contains(b))
                {
                    s_live.Add(b);
                }
                Call(b, "Awake");
            }
            if (b.m_enabled && !b.m_enableCalled && b.gameObject.activeInHierarchy && !b.m_destroyed)
            {
                b.m_enableCalled = true;
                Call(b, "OnEnable");
            }
        }

        internal static void DisableComponent(Component c)
        {
            if (c is Behaviour b && b.m_enableCalled)
            {
                b.m_enableCalled = false;
                Call(b, "OnDisable");
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (GameObject g in go.SelfAndDescendants(false).ToArray())
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    DisableComponent(c);
                    if (c is MonoBehaviour mb)
                    {
                        StopCoroutines(mb);
                    }
                }
            }
        }

        internal static void QueueDestroy(Object obj, float t)
        {
            s_destroyQueue.Add((obj, Time.time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.m_components.ToArray().Reverse())
                {
                    DestroyComponent(c);
                }
                if (go.transform.m_parent != null)
                {
                    go.transform.m_parent.m_children.Remove(go.transform);
                }
                s_roots.Remove(go);
                go.m_destroyed = true;
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
            }
            else if (obj is Component comp)
            {
                DestroyComponent(comp);
                comp.gameObject.m_components.Remove(comp);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                DisableComponent(b);
                if (c is MonoBehaviour mb)
                {
                    StopCoroutines(mb);
                    CancelInvoke(mb, null);
                }
                if (b.m_awoken)
                {
                    Call(b, "OnDestroy");
                }
                s_live.Remove(b);
            }
            c.m_destroyed = true;
        }

        /// <summary>Runs one frame: Start, Update, coroutines, Invoke, LateUpdate, end of frame, destroys.</summary>
        public static void Step()
        {
            Time.Advance();
            foreach (Behaviour b in s_live.ToArray())
            {
                if (!b.m_started && !b.m_destroyed && b.isActiveAndEnabled)
                {
                    b.m_started = true;
                    Call(b, "Start");
                }
            }
            // This loop runs only Update and LateUpdate as per-frame phases, so it never calls
            // FixedUpdate or OnGUI, unlike Unity, which calls them on every physics step or GUI
            // event.
            RunPhase("Update");
            RunCoroutines(false);
            RunInvokes();
            RunPhase("LateUpdate");
            RunCoroutines(true);
            float now = Time.time;
            foreach (var item in s_destroyQueue.ToArray())
            {
                if (item.at <= now)
                {
                    s_destroyQueue.Remove(item);
                    DestroyNow(item.obj);
                }
            }
            FrameEnded?.Invoke();
        }

        static void RunPhase(string method)
        {
            foreach (Behaviour b in s_live.ToArray())
            {
                if (b.m_started && !b.m_destroyed && b.isActiveAndEnabled && s_live.Contains(b))
                {
                    Call(b, method);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_root = routine };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            co.m_ready = null;
            co.m_endOfFrame = false;
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_done = true;
                    break;
                }
                if (!more)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0)
                    {
                        co.m_done = true;
                    }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case CustomYieldInstruction custom:
                        co.m_ready = () => !custom.keepWaiting;
                        return;
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    case Coroutine other:
                        co.m_ready = () => other.m_done;
                        return;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.m_Seconds;
                        co.m_ready = () => Time.time >= until;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_endOfFrame = true;
                        return;
                    case AsyncOperation op:
                        co.m_ready = () => op.isDone;
                        return;
                    default:
                        return;
                }
            }
            s_coroutines.Remove(co);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done)
                {
                    s_coroutines.Remove(co);
                    continue;
                }
                if (co.m_endOfFrame != endOfFrame || co.m_owner == null || co.m_owner.m_destroyed)
                {
                    continue;
                }
                if (co.m_ready == null || co.m_ready())
                {
                    Advance(co);
                }
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_coroutines.Where(c => c.m_owner == owner && c.m_root == routine))
            {
                co.m_done = true;
            }
        }

        internal static void StopCoroutine(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in s_coroutines.Where(c => c.m_owner == owner && c.m_root != null && c.m_root.GetType().Name.Contains("<" + methodName + ">")))
            {
                co.m_done = true;
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_coroutines.Where(c => c.m_owner == owner))
            {
                co.m_done = true;
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_invokes.Add(new Invocation { Owner = owner, Method = method, At = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_invokes.RemoveAll(i => i.Owner == owner && (method == null || i.Method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            return s_invokes.Any(i => i.Owner == owner && i.Method == method);
        }

        static void RunInvokes()
        {
            foreach (Invocation inv in s_invokes.ToArray())
            {
                if (inv.At > Time.time || inv.Owner.m_destroyed)
                {
                    continue;
                }
                if (inv.Repeat > 0f)
                {
                    inv.At += inv.Repeat;
                }
                else
                {
                    s_invokes.Remove(inv);
                }
                if (inv.Owner.isActiveAndEnabled)
                {
                    Call(inv.Owner, inv.Method);
                }
            }
        }
    }

    /// <summary>Calls a MonoBehaviour's message methods by name, as Unity does.</summary>
    public static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static MethodInfo Find(Type type, string name, int argc)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(Flags | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == argc && !mi.IsGenericMethodDefinition);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        internal static object InvokeIfPresent(object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name, 0);
            return m == null ? null : m.Invoke(target, null);
        }

        public static object Invoke(object target, string name, object arg)
        {
            MethodInfo m = Find(target.GetType(), name, 1);
            if (m != null)
            {
                return m.Invoke(target, new[] { arg });
            }
            m = Find(target.GetType(), name, 0);
            return m == null ? null : m.Invoke(target, null);
        }

        internal static bool Call(MonoBehaviour target, string name, object arg)
        {
            MethodInfo m = Find(target.GetType(), name, 1) ?? Find(target.GetType(), name, 0);
            if (m == null)
            {
                return false;
            }
            try
            {
                m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }
    }
}
