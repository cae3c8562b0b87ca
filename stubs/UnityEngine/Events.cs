// Stand-in for the Unity engine (UnityEvent and UnityAction), written for this project's tests; it is not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);

public abstract partial class UnityEventBase
{
    internal readonly List<Delegate> m_calls = new List<Delegate>();
    public void RemoveAllListeners() => m_calls.Clear();
}

public partial class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => m_calls.Add(call);
    public void RemoveListener(UnityAction call) => m_calls.Remove(call);
    /// <summary>
    /// Only listeners added in code are called. Unity also calls the persistent listeners set in
    /// the Inspector.
    /// </summary>
    public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
}

public partial class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
    public void RemoveListener(UnityAction<T0> call) => m_calls.Remove(call);
    public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in m_calls.ToArray()) call(arg0); }
}
