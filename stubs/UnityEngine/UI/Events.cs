// Stand-in for the Unity engine (a host these machines lack): UnityEvent really invokes its listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
	public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
	public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

	// Listeners run in the order they were added; a listener added or removed while invoking takes effect next time.
	[Serializable]
	public abstract class UnityEventBase
	{
		internal readonly List<Delegate> listeners = new List<Delegate>();
		/// <summary>
		/// Always 0 in this stub, unlike Unity, which counts the persistent listeners set up in the
		/// Inspector; listeners added by AddListener are not counted there either.
		/// </summary>
		public int GetPersistentEventCount() { return 0; }
		public void RemoveAllListeners() { listeners.Clear(); }
		internal void Add(Delegate d) { if (d != null) listeners.Add(d); }
		internal void Remove(Delegate d) { int i = listeners.LastIndexOf(d); if (i >= 0) listeners.RemoveAt(i); }
		internal void Each<T>(Action<T> call) where T : class
		{
			foreach (var d in listeners.ToArray())
			{
				try { call(d as T); }
				catch (Exception e) { Debug.LogException(e); }
			}
		}
		internal int Count { get { return listeners.Count; } }
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void RemoveListener(UnityAction call) { Remove(call); }
		public void Invoke() { Each<UnityAction>(a => a()); }
	}
	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { Add(call); }
		public void RemoveListener(UnityAction<T0> call) { Remove(call); }
		public void Invoke(T0 arg0) { Each<UnityAction<T0>>(a => a(arg0)); }
	}
	[Serializable]
	public abstract class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) { Add(call); }
		public void RemoveListener(UnityAction<T0, T1> call) { Remove(call); }
		public void Invoke(T0 arg0, T1 arg1) { Each<UnityAction<T0, T1>>(a => a(arg0, arg1)); }
	}
	[Serializable]
	public abstract class UnityEvent<T0, T1, T2> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1, T2> call) { Add(call); }
		public void RemoveListener(UnityAction<T0, T1, T2> call) { Remove(call); }
		public void Invoke(T0 arg0, T1 arg1, T2 arg2) { Each<UnityAction<T0, T1, T2>>(a => a(arg0, arg1, arg2)); }
	}
}
