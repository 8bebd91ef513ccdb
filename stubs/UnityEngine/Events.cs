// Stand-in for UnityEngine.Events' UnityAction and UnityEvent (listeners kept and invoked in order).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEventBase : Il2CppSystem.Object { }

    public class UnityEvent : UnityEventBase
    {
        /// <summary>
        /// Only runtime listeners; Unity's UnityEvent also invokes persistent, Inspector-set ones.
        /// </summary>
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }
}
