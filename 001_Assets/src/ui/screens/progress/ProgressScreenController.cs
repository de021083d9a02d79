/*
 * Drains a queue of EnumerableProcess objects. When none is running, Update takes the next one,
 * then steps it once a frame and mirrors its name, information and progress into the screen's
 * elements. A failure is put to the user once. QueueProcess shows the screen, and it hides when
 * the last queued process finishes.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;
using application.logic;
using ui.common;

namespace ui.screens
{
	/// <summary>
	/// The progress screen: runs the queued long operations (ProgressScreen.Run) one after the other, a step a
	/// frame, showing their name, information and progress; shown while one runs. A failed step asks the user
	/// whether to go on: its question, and the errors and questions of aux.Trace while it shows, in its user
	/// interaction; the answer to its question goes to the running operation (Continue runs it again).
	/// </summary>
	public sealed class ProgressScreenController : ui.common.Screen
	{
		[SerializeField]
		private Element operation;
		[SerializeField]
		private Element information;
		[SerializeField]
		private Element progress;
		[SerializeField]
		private UserInteractionController userInteraction;

		private readonly Queue<@async.EnumerableProcess> queue = new Queue<@async.EnumerableProcess>();
		private @async.EnumerableProcess current;
		/// <summary>
		/// Whether the current failure has already been put to the user; it gates both the question
		/// and the decision handler, so each failure asks once.
		/// </summary>
		private bool asked;

		public static ProgressScreenController Instance
		{
			get { return Singleton<ProgressScreenController>.Instance; }
		}

		protected override void Awake()
		{
			base.Awake();
			userInteraction.Initialize();
			userInteraction.OnUserMadeDicision += (decision, action) =>
			{
				if (current != null && asked)	// only the answer to its own question (not to an earlier message the box shows)
					current.ProvideUserDecision(decision, ok => !ok);	// Continue runs the failed operation again, Cancel ends it
				// Cleared on every answer, so the process's next failure asks again.
				asked = false;
			};
		}

		public override bool Minimized
		{
			get { return OriginalState; }
			set
			{
				if (OriginalState == value)
					return;
				OriginalState = value;
				if (OriginalState)
					userInteraction.Reset();
				else
					userInteraction.Subscribe();
				if (!OriginalState)
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROGRESS_SCREEN;
				else if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROGRESS_SCREEN)
					Singleton<FeaturesController>.Instance.RevertState();	// unless the finished process went on to its screen
			}
		}

		public bool QueueProcess(@async.EnumerableProcess process)
		{
			if (process == null)
				return false;
			queue.Enqueue(process);
			// If the screen is already shown, the setter returns early and the screen state is not
			// pushed again.
			Minimized = false;
			return true;
		}

		private void Update()
		{
			if (current == null)
			{
				if (queue.Count == 0)
					return;
				current = queue.Dequeue();
				// Each process starts with no question asked.
				asked = false;
				Debug.Log("Progress: " + current);
			}

			current.Step();
			operation.Title = current.OperationName;
			information.Title = current.Information;
			// P0 multiplies by 100 and rounds, so 0.456 shows as 46 with the culture's percent
			// sign.
			progress.Title = string.Format("{0:P0}", current.Progress);

			// A waiting process stays current because Step does nothing then, and every process
			// queued behind it waits too.
			if (current.IsWaitingForDecision && !asked)
			{
				asked = true;
				Trace.Confirmation(current.Information, UserText.Continue, UserText.Cancel);
				userInteraction.Refresh();	// the question replaces what the box shows
			}

			if (!current.IsFinished)
				return;
			Debug.Log("Progress: done " + current);
			current = null;
			// With more processes queued the screen stays up, and the next frame takes the next
			// one.
			if (queue.Count == 0)
				Minimized = true;
		}
	}
}
