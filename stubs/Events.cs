// Stand-in for the Unity engine: UnityEvent and UnityAction. Listeners added at run time are not
// serialized, so a cloned object starts with none.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners ??= new List<UnityAction>();
            listeners.Add(call);
        }

        public void RemoveAllListeners() => listeners?.Clear();

        public void Invoke()
        {
            if (listeners == null)
                return;
            foreach (UnityAction call in listeners.ToArray())
                call();
        }
    }
}
