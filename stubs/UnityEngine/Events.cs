// Stand-in for the Unity engine: UnityEvent with runtime listeners and persistent ones (those a
// scene sets). Invoke calls the persistent listeners that are not Off, then the runtime ones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    [Serializable]
    public abstract class UnityEventBase
    {
        readonly List<Delegate> persistent = new List<Delegate>();
        readonly List<UnityEventCallState> states = new List<UnityEventCallState>();
        readonly List<Delegate> listeners = new List<Delegate>();

        public int GetPersistentEventCount() => persistent.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state) => states[index] = state;

        protected void AddPersistent(Delegate call)
        {
            persistent.Add(call);
            states.Add(UnityEventCallState.RuntimeOnly);
        }

        protected void Add(Delegate call) => listeners.Add(call);
        protected void Remove(Delegate call) => listeners.Remove(call);

        protected IEnumerable<T> Calls<T>() where T : Delegate =>
            persistent.Where((call, i) => states[i] != UnityEventCallState.Off).Concat(listeners).Cast<T>().ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        /// <summary>What a scene file sets up in the inspector.</summary>
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);

        public void Invoke()
        {
            foreach (var call in Calls<UnityAction>()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void AddPersistentListener(UnityAction<T0> call) => AddPersistent(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in Calls<UnityAction<T0>>()) call(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void AddPersistentListener(UnityAction<T0, T1> call) => AddPersistent(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var call in Calls<UnityAction<T0, T1>>()) call(arg0, arg1);
        }
    }
}
