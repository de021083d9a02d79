/*
 * Drives a float sequence one MoveNext per Step, keeping the latest value, clamped to 0..1, as
 * Progress. The sequence's end, or Abort, finishes the process and disposes the enumerator, once.
 * A thrown exception parks the process until Continue, Abort or Terminate; subclasses map the
 * user's decision onto these in ProvideUserDecision.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace @async
{
	/// <summary>
	/// A long operation written as an enumeration of its progress (0..1), run one step a frame by the progress
	/// screen. When it fails the user decides: go on, abort it, or terminate the application.
	/// </summary>
	public abstract class EnumerableProcess
	{
		private IEnumerator<float> steps;

		protected EnumerableProcess(IEnumerable<float> process)
		{
			Process = process;
		}

		public IEnumerable<float> Process { get; private set; }

		public string OperationName { get; set; }

		public string Information { get; set; }

		public bool IsAbortable { get; set; }

		public float Progress { get; private set; }

		public bool IsFinished { get; private set; }

		/// <summary>Waiting for the user's decision after a failure.</summary>
		public bool IsWaitingForDecision { get; private set; }

		/// <summary>Runs one step; a failure waits for the user's decision (ProvideUserDecision).</summary>
		public void Step()
		{
			// The progress screen calls this every frame, so a finished or waiting process must do
			// nothing.
			if (IsFinished || IsWaitingForDecision)
				return;
			try
			{
				// The enumerator is made on the first step, and made anew after a failure.
				if (steps == null)
					steps = Process.GetEnumerator();
				if (steps.MoveNext())
					Progress = Mathf.Clamp01(steps.Current);
				else
					Finish();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				Information = e.Message;
				IsWaitingForDecision = true;
				steps = null;	// the failure ended the enumeration: Continue runs it again from its start
			}
		}

		public abstract void ProvideUserDecision(global::MessageBoxWindow.UserDecisionEnum decision, Func<bool, bool> externalConfirmation);

		/// <summary>Goes on with the operation (after a failure, from its start).</summary>
		public void Continue()
		{
			// Progress keeps its last value until the rerun's first step.
			IsWaitingForDecision = false;
		}

		/// <summary>Stops the operation.</summary>
		public void Abort()
		{
			IsWaitingForDecision = false;
			Finish();
		}

		/// <summary>Stops the operation and quits the application.</summary>
		public void Terminate()
		{
			Abort();
			// Unity ignores Application.Quit in the editor, where only the abort takes effect.
			Application.Quit();
		}

		protected virtual void Dispose()
		{
			if (steps != null)
				steps.Dispose();
			steps = null;
		}

		private void Finish()
		{
			// Makes finishing idempotent: a later Abort or Terminate leaves IsFinished and the
			// disposal as they are.
			if (IsFinished)
				return;
			IsFinished = true;
			Dispose();
		}

		public override string ToString()
		{
			return string.Format("process '{0}' ({1}): {2:P0}", OperationName, Information, Progress);
		}
	}
}
