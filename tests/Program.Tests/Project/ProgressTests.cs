/*
 * Exercises the progress object that a service operation reports through, and then the progress
 * screen's question on a failed open. In the first test, post reaches the update callback at once.
 * Two cancel requests and a listener added afterwards end with two listener calls in all. In the
 * second test, a broken demo database makes the open fail, and the question's Continue and Cancel
 * buttons are clicked at their places.
 */
using System.IO;
using DorviLin;
using Program.Tests.Scene;
using Xunit;

namespace Program.Tests.Project
{
	// The progress a service operation reports (RPC.ProgressAsync over vib.ProgressAsyncBase): its message reaches
	// the update, a cancel request reaches the listeners, also one that comes after it. The progress screen's
	// question when an operation's step fails (a project that is no v4 project, opened as fileToOpenUrl= opens it).
	[Collection("PlayerLoop")]
	public class ProgressTests
	{
		[Fact]
		public void MessageIsReportedAndCancelReachesEveryListener()
		{
			string seen = null;
			// The update callback reads the message with p.Get and keeps it for the assertion.
			var progress = new RPC.ProgressAsync(p => { string m; p.Get(out m); seen = m; }, false);
			progress.post("exporting");
			Assert.Equal("exporting", seen);

			// told counts calls across both listeners, the one added before the requests and the
			// one added after them.
			int told = 0;
			progress.AddCancelRequestListener(() => told++);
			progress.CancelRequest();
			progress.CancelRequest();
			Assert.True(progress.isCancelRequest());
			progress.AddCancelRequestListener(() => told++);
			Assert.Equal(2, told);
		}

		// The failed step asks whether to go on, with its reason: Continue runs the open again (which fails and asks
		// again), Cancel ends it (no project, the progress screen gone); each clicked with the mouse at its place.
		[Fact]
		public void AFailedOpenAsksAndGoesOnOnlyOnContinue()
		{
			using (var start = new SceneStart())
			{
				// Overwriting the demo's project.db with plain text makes the open fail at that
				// step.
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(start.DemoProject), "demo", "project.db"), "no database");
				start.StartViewer(start.DemoProject);
				var progress = UnityEngine.Object.FindObjectOfType<ui.screens.ProgressScreenController>();
				var ask = (ui.common.UserInteractionController)SceneStart.Get(progress, "userInteraction");
				var message = (ui.common.Element)SceneStart.Get(ask, "messageElement");
				Assert.True(SceneStart.RunUntil(() => ask.DoesSomethingHappen), SceneStart.State);
				Assert.Equal("not a v4 project: " + start.DemoProject, message.Title);
				Assert.Equal(aux.UserText.Continue, ((ui.common.Element)SceneStart.Get(ask, "okElement")).Title);

				int asked = 0;
				// Only showings are counted: Continue hides the question, the repeated failure
				// shows it again, and that gives one.
				ask.OnDoesSomethingHappenWasChanged += shown => asked += shown ? 1 : 0;	// the question shown anew
				Program.Tests.Tools.LayersTests.ClickAt((ui.common.Element)SceneStart.Get(ask, "okElement"));
				Assert.True(SceneStart.RunUntil(() => asked == 1 && ask.DoesSomethingHappen), SceneStart.State);
				// After Continue the app is still on the progress screen.
				Assert.Equal("PROGRESS_SCREEN", SceneStart.State);

				Program.Tests.Tools.LayersTests.ClickAt((ui.common.Element)SceneStart.Get(ask, "cancelElement"));
				// Cancel minimizes the progress screen, leaves that state, hides the question and
				// leaves no project loaded.
				Assert.True(SceneStart.RunUntil(() => progress.Minimized), SceneStart.State);
				Assert.NotEqual("PROGRESS_SCREEN", SceneStart.State);
				Assert.False(ask.DoesSomethingHappen);
				Assert.Null(aux.Singleton<ProjectOpener>.Instance.LoadedProject);
			}
		}
	}
}
