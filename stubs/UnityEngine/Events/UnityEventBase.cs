// Stand-in for Unity's UnityEngine.Events.UnityEventBase: runtime listeners only, no persistent (serialized) ones.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => null;
        public void RemoveAllListeners() => listeners.Clear();
    }
}
