// Stand-in for UnityEngine.Events: UnityEvent / UnityEvent<T> with runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        readonly List<Delegate> listeners = new List<Delegate>();

        protected void Add(Delegate call) => listeners.Add(call);
        // Delegates are equal when they have the same target and method.
        protected void Remove(Delegate call) => listeners.RemoveAll(l => l.Equals(call));
        public void RemoveAllListeners() => listeners.Clear();
        // Invoke runs a snapshot: listeners added during Invoke wait for the next one.
        protected Delegate[] Snapshot() => listeners.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (UnityAction l in Snapshot()) l();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> l in Snapshot()) l(arg0);
        }
    }
}
