// Stand-in for UnityEngine.Events (no Unity here): UnityAction delegates and UnityEvent with zero to
// three arguments. Persistent calls (the editor's wiring: a target object and a method name, set by
// a prefab description) run first, then the runtime listeners in the order they were added, over a
// copy of the list, so a listener may add or remove listeners while the event runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    /// <summary>
    /// The common base of every UnityEvent. The engine's Instantiate keeps the fresh event a copy's
    /// constructor made, with no runtime listeners, and copies the persistent calls to it.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> m_Listeners = new List<Delegate>();
        internal readonly List<(Object target, string method, object argument)> m_PersistentCalls = new List<(Object, string, object)>();

        /// <summary>Calls each persistent method: with the given argument, else the event's own, else none.</summary>
        protected void InvokePersistent(params object[] args)
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.target == null)
                {
                    continue;
                }
                bool wantsArgument = call.argument != null || args.Length > 0;
                System.Reflection.MethodInfo[] candidates = call.target.GetType().GetMethods()
                    .Where(m => m.Name == call.method && m.GetParameters().Length <= 1).ToArray();
                System.Reflection.MethodInfo method = candidates.FirstOrDefault(m => m.GetParameters().Length == (wantsArgument ? 1 : 0))
                    ?? candidates.FirstOrDefault();
                if (method == null)
                {
                    Debug.LogError("Persistent call target has no method " + call.method);
                    continue;
                }
                object[] callArgs = method.GetParameters().Length == 0 ? null : new[] { call.argument ?? (args.Length > 0 ? args[0] : null) };
                try
                {
                    method.Invoke(call.target, callArgs);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    throw e.InnerException ?? e;
                }
            }
        }

        protected void AddDelegate(Delegate call)
        {
            if (call != null)
            {
                m_Listeners.Add(call);
            }
        }

        protected void RemoveDelegate(Delegate call)
        {
            m_Listeners.RemoveAll(d => d.Equals(call));
        }

        protected Delegate[] Listeners()
        {
            return m_Listeners.ToArray();
        }

        public void RemoveAllListeners()
        {
            m_Listeners.Clear();
        }

        public int GetPersistentEventCount()
        {
            return m_PersistentCalls.Count;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction call)
        {
            RemoveDelegate(call);
        }

        public void Invoke()
        {
            InvokePersistent();
            foreach (Delegate d in Listeners())
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveDelegate(call);
        }

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0);
            foreach (Delegate d in Listeners())
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction<T0, T1> call)
        {
            RemoveDelegate(call);
        }

        public void Invoke(T0 arg0, T1 arg1)
        {
            InvokePersistent(arg0, arg1);
            foreach (Delegate d in Listeners())
            {
                ((UnityAction<T0, T1>)d)(arg0, arg1);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call)
        {
            AddDelegate(call);
        }

        public void RemoveListener(UnityAction<T0, T1, T2> call)
        {
            RemoveDelegate(call);
        }

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            InvokePersistent(arg0, arg1, arg2);
            foreach (Delegate d in Listeners())
            {
                ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
            }
        }
    }
}
