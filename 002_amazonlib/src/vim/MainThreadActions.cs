/*
 * Queues work from any thread to run later on the main thread. The static Add, Rem and
 * AddExceptionListener forward to cur, an instance that starts as the built-in Queue and can be
 * replaced. Queue keeps an immediate list and a timed list under one lock. Drain, called by the
 * main thread, takes what is due under that lock and then runs it outside the lock.
 */
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Work that must run on the main (UI) thread: other threads Add it, the main thread drains the queue.
	/// The host may put its own queue in place (cur); until then the built-in Queue holds the actions.
	/// </summary>
	public abstract class MainThreadActions
	{
		/// <summary>
		/// Replacing cur does not move actions already waiting in the old instance.
		/// </summary>
		public static MainThreadActions cur = new Queue();

		public static void Add(Action action)
		{
			// A null action is ignored rather than queued, so Drain never meets a null delegate.
			if (action != null)
				cur.add(action);
		}

		/// <summary>Runs the action on the main thread once timeout_sec have passed.</summary>
		public static void Add(double timeout_sec, Action action)
		{
			if (action != null)
				cur.add(timeout_sec, action);
		}

		/// <summary>Takes an action out if it has not run yet; true if it was waiting.</summary>
		public static bool Rem(Action action)
		{
			return action != null && cur.rem(action);
		}

		public static void AddExceptionListener(Action<Exception> listener)
		{
			cur.addExceptionListener(listener);
		}

		protected abstract void add(Action action);
		protected abstract void add(double timeout_sec, Action action);
		protected abstract bool rem(Action action);
		protected abstract void addExceptionListener(Action<Exception> listener);

		/// <summary>The built-in queue: the main thread calls Drain (e.g. once a frame).</summary>
		public class Queue : MainThreadActions
		{
			readonly List<Action> actions = new List<Action>();
			readonly List<KeyValuePair<DateTime, Action>> timed = new List<KeyValuePair<DateTime, Action>>();
			Action<Exception> exceptionListeners;

			protected override void add(Action action)
			{
				lock (actions)
					actions.Add(action);
			}

			protected override void add(double timeout_sec, Action action)
			{
				// The due time is computed when the action is added: a 2.5 s timeout becomes due
				// on the first Drain at or after that moment plus 2.5 s, and a zero or negative
				// timeout is due on the next Drain.
				lock (actions)
					timed.Add(new KeyValuePair<DateTime, Action>(DateTime.UtcNow.AddSeconds(timeout_sec), action));
			}

			protected override bool rem(Action action)
			{
				lock (actions)
					return actions.Remove(action) || timed.RemoveAll(p => p.Value == action) > 0;
			}

			protected override void addExceptionListener(Action<Exception> listener)
			{
				lock (actions)
					exceptionListeners += listener;
			}

			/// <summary>Runs the waiting actions and those whose time has come; returns how many ran.</summary>
			public int Drain()
			{
				List<Action> run;
				Action<Exception> listeners;
				lock (actions)
				{
					run = new List<Action>(actions);
					actions.Clear();
					var now = DateTime.UtcNow;
					// Timed actions that are due run after the immediate ones, in the order they
					// were added; later ones stay in the timed list.
					foreach (var p in timed)
						if (p.Key <= now) run.Add(p.Value);
					timed.RemoveAll(p => p.Key <= now);
					listeners = exceptionListeners;
				}
				int done = 0;
				// Actions run outside the lock so that other threads can keep adding; anything
				// added meanwhile waits for the next Drain.
				foreach (var a in run)
				{
					try
					{
						a();
					}
					catch (Exception e)
					{
						// With no listener, the actions after the failing one go back to the front
						// of the queue before the exception propagates. For run = [a, b, c] with b
						// throwing, done is 1 and only c is requeued. With a listener, the
						// listener gets the exception and the loop goes on.
						if (listeners == null)
						{
							lock (actions)
								actions.InsertRange(0, run.GetRange(done + 1, run.Count - done - 1));
							throw;
						}
						listeners(e);
					}
					done++;
				}
				// The count includes actions that threw.
				return run.Count;
			}
		}
	}
}
