// Stand-in for the Unity engine (a host these machines lack): MonoBehaviour (coroutines, Invoke) and the
// yield instructions the player loop understands.
using System;
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		public bool useGUILayout { get; set; } = true;
		public static void print(object message) { Debug.Log(message); }

		public Coroutine StartCoroutine(IEnumerator routine) { return PlayerLoopHost.StartCoroutine(this, routine, null); }
		public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
		public Coroutine StartCoroutine(string methodName, object value)
		{
			var m = PlayerLoopHost.FindMethod(GetType(), methodName, value != null ? 1 : 0);
			if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
			return PlayerLoopHost.StartCoroutine(this, (IEnumerator)m.Invoke(this, value != null ? new[] { value } : null), methodName);
		}
		[Obsolete] public Coroutine StartCoroutine_Auto(IEnumerator routine) { return StartCoroutine(routine); }
		public void StopCoroutine(Coroutine routine) { PlayerLoopHost.StopCoroutines(this, c => c == routine); }
		public void StopCoroutine(IEnumerator routine) { PlayerLoopHost.StopCoroutines(this, c => c.m_root == routine); }
		public void StopCoroutine(string methodName) { PlayerLoopHost.StopCoroutines(this, c => c.m_methodName == methodName); }
		public void StopAllCoroutines() { PlayerLoopHost.StopCoroutines(this, c => true); }

		public void Invoke(string methodName, float time) { PlayerLoopHost.AddInvoke(this, methodName, time, -1f); }
		public void InvokeRepeating(string methodName, float time, float repeatRate) { PlayerLoopHost.AddInvoke(this, methodName, time, repeatRate); }
		public void CancelInvoke() { PlayerLoopHost.CancelInvoke(this, null); }
		public void CancelInvoke(string methodName) { PlayerLoopHost.CancelInvoke(this, methodName); }
		public bool IsInvoking() { return PlayerLoopHost.IsInvoking(this, null); }
		public bool IsInvoking(string methodName) { return PlayerLoopHost.IsInvoking(this, methodName); }
	}

	public class YieldInstruction { }

	// A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what the top waits for.
	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour m_owner;
		internal readonly IEnumerator m_root;
		internal readonly string m_methodName;
		internal readonly System.Collections.Generic.Stack<IEnumerator> m_stack = new System.Collections.Generic.Stack<IEnumerator>();
		internal object m_wait;
		internal int m_waitFrame, m_waitEndOfFrame;
		internal float m_resumeAt;
		internal bool m_done;
		internal Coroutine(MonoBehaviour owner, IEnumerator root, string methodName) { m_owner = owner; m_root = root; m_methodName = methodName; m_stack.Push(root); }
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_Seconds;
		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	public sealed class WaitForFixedUpdate : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public virtual void Reset() { }
	}
	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> m_predicate;
		public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
		public override bool keepWaiting { get { return !m_predicate(); } }
	}
	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> m_predicate;
		public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
		public override bool keepWaiting { get { return m_predicate(); } }
	}
	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		readonly float m_until;
		public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
		public override bool keepWaiting { get { return Time.realtimeSinceStartup < m_until; } }
	}

	public class AsyncOperation : YieldInstruction
	{
		/// <summary>
		/// Every operation starts done with progress 1, and allowSceneActivation is never read,
		/// unlike Unity, where a load reports progress over frames and holds at 0.9 while
		/// allowSceneActivation is false.
		/// </summary>
		public bool isDone { get; internal set; } = true;
		public float progress { get { return isDone ? 1f : 0f; } }
		public bool allowSceneActivation { get; set; } = true;
		public int priority { get; set; }
	}
}
