// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEventBase, UnityEvent and UnityEvent<T0..T3>): real listener lists.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    /// <summary>A listener saved with a scene or prefab (the inspector's list): Instantiate copies it onto the clone's target.</summary>
    [Serializable]
    public class PersistentCall
    {
        public UnityEngine.Object target;
        public string methodName;
        /// <summary>The constant argument set in the inspector (int, float, string, bool), or null.</summary>
        public object argument;
    }

    /// <summary>Keeps the listeners in order; Invoke calls a copy, so listeners may add or remove listeners.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> _listeners = new List<Delegate>();
        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        /// <summary>What the inspector saves (UnityEditor.Events.UnityEventTools.AddPersistentListener): a component's method, by name.</summary>
        protected void AddPersistentDelegate(Delegate call, object argument = null)
        {
            m_PersistentCalls.Add(new PersistentCall { target = (UnityEngine.Object)call.Target, methodName = call.Method.Name, argument = argument });
        }

        /// <summary>The saved calls of a target still alive, before the runtime listeners (as Unity orders them).</summary>
        protected Delegate[] PersistentDelegates(Type delegateType, Type[] parameters)
        {
            var calls = new List<Delegate>();
            foreach (PersistentCall p in m_PersistentCalls)
            {
                if (p.target == null) continue;
                var m = p.target.GetType().GetMethod(p.methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, p.argument != null ? new[] { p.argument.GetType() } : parameters, null);
                if (m != null && p.argument == null) calls.Add(m.CreateDelegate(delegateType, p.target));
                else if (m != null && delegateType == typeof(UnityAction)) { PersistentCall call = p; calls.Add((UnityAction)(() => m.Invoke(call.target, new[] { call.argument }))); }
            }
            return calls.ToArray();
        }

        protected void AddDelegate(Delegate call)
        {
            if (call != null)
            {
                _listeners.Add(call);
            }
        }

        /// <summary>Removes every registration of the same target and method, as Unity does.</summary>
        protected void RemoveDelegate(Delegate call)
        {
            if (call != null)
            {
                _listeners.RemoveAll(d => d.Target == call.Target && d.Method == call.Method);
            }
        }

        protected Delegate[] Listeners()
        {
            return _listeners.ToArray();
        }

        public void RemoveAllListeners()
        {
            _listeners.Clear();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddDelegate(call); }
        public void RemoveListener(UnityAction call) { RemoveDelegate(call); }
        public void AddPersistentListener(UnityAction call) { AddPersistentDelegate(call); }
        /// <summary>A saved call with a constant argument (UnityEventTools.AddIntPersistentListener, AddStringPersistentListener...).</summary>
        public void AddPersistentListener<T>(UnityAction<T> call, T argument) { AddPersistentDelegate(call, argument); }

        public void Invoke()
        {
            foreach (Delegate d in PersistentDelegates(typeof(UnityAction), Type.EmptyTypes))
            {
                ((UnityAction)d)();
            }
            foreach (Delegate d in Listeners())
            {
                ((UnityAction)d)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }
        /// <summary>A saved call that takes the event's own argument (a "dynamic" call in the inspector).</summary>
        public void AddPersistentListener(UnityAction<T0> call) { AddPersistentDelegate(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in PersistentDelegates(typeof(UnityAction<T0>), new[] { typeof(T0) }))
            {
                ((UnityAction<T0>)d)(arg0);
            }
            foreach (Delegate d in Listeners())
            {
                ((UnityAction<T0>)d)(arg0);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { RemoveDelegate(call); }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Listeners())
            {
                ((UnityAction<T0, T1>)d)(arg0, arg1);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) { RemoveDelegate(call); }

        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (Delegate d in Listeners())
            {
                ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) { RemoveDelegate(call); }

        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
        {
            foreach (Delegate d in Listeners())
            {
                ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3);
            }
        }
    }
}
