/*
 * Drives the issue tracker's import button with files supplied by the file dialog through the
 * PCNATIVEDIALOGS_ANSWERS variable: an unreadable .vimmrk, a clash issue written by ExportFile,
 * and an unreadable .bcfzip picked together with a good one. Import errors are caught from Unity's
 * log by a callback attached only around each import. After the clash import, the selected issue's
 * clash test and the clash toolbar are checked. Its isolate toggle is clicked twice, turning
 * SceneBuilder2.doRender off and back on, while the service object given to the constructor is
 * polled for the service's reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using Program.Tests.Service;
using Program.Tests.Tools;
using UnityEngine;
using Xunit;

namespace Program.Tests.Markers
{
	// Issue import and clashes through the start with the demo project open in 3D: a file of issues that cannot be read (a .vimmrk, a BCF
	// zip) is told, and the good ones picked with it are imported; a clash
	// issue (a file of issues exported with its clash test) imported with the issue tracker's import button is selected
	// in the tracker, which shows the clash toolbar; its isolate button isolates the clash and asks the CAD app, through
	// the service, to show the issue's view: no CAD app is connected here, the service answers so.
	[Collection("PlayerLoop")]
	public class ClashTests
	{
		/// <summary>
		/// Given by xUnit through the constructor; WaitFor and Output read what the service wrote.
		/// </summary>
		readonly ServiceStandIn service;

		public ClashTests(ServiceStandIn service)
		{
			this.service = service;
		}

		// the tracker toolbar's import button, the file dialog answering with the file
		static void Import(CloudStart start, string file)
		{
			// The answers file lies in the viewer folder; clearing the variable in finally keeps a
			// throwing click from leaving an answer for a later dialog.
			var answers = Path.Combine(start.ViewerFolder, "dialog-answers.txt");
			File.WriteAllText(answers, file + "\n");
			Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
			try
			{
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(aux.Singleton<IssueTrackerScreen>.Instance, "toolbar"), "importButton"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
			}
		}

		[Fact]
		public void AnImportedClashShowsTheClashToolbarWhoseButtonsAskTheCadApp()
		{
			using (var start = DemoStart.Open())
			{
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "modeIssueTracker"));	// the tracker, whose toolbar's import button is used
				// a file that is not one of issues is told (its name, the reason) and adds nothing
				var broken = Path.Combine(start.ViewerFolder, "broken.vimmrk");
				// Truncated JSON, so the file cannot be read as issues.
				File.WriteAllText(broken, "[{ \"title\": ");
				string error = null;
				// Keeps only errors whose message begins with the file's name, so other errors
				// logged meanwhile do not replace it; the same callback is attached again for the
				// BCF import, overwriting error.
				Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Error && message.StartsWith("broken.")) error = message; };
				Application.logMessageReceived += onLog;
				try { Import(start, broken); }
				finally { Application.logMessageReceived -= onLog; }
				Assert.StartsWith("broken.vimmrk: ", error);
				// The failed import leaves the marker list empty.
				Assert.Empty(aux.Singleton<Markers2>.Instance.markers);

				// The seventh constructor argument carries the clash test whose name the tracker
				// shows.
				var clash = new vim.Marker("ann@example.org", null, null, null, null, null, new vim.ClashTest { name = "walls x ducts" }, null) { Title = "Duct through the wall" };
				var file = Path.Combine(start.ViewerFolder, "clashes.vimmrk");
				new vim.MarkerAPI.ExportFile(new List<vim.Marker> { clash }, false, file, p => true, r => { });
				Import(start, file);
				Assert.Equal("walls x ducts", aux.Singleton<GUIMarkers>.Instance.selectedVimMarker.clash.name);
				var toolbar = aux.Singleton<ClashToolbar>.Instance;
				Assert.True(toolbar.Visible);

				// its isolate toggle clicked with the mouse (once the toolbar has faded in and the tracker's panels stopped)
				var isolate = (iGUI.iGUIElement)CloudStart.Get(toolbar, "isolateToggle");
				// Waits up to 5000 ms for every Animatable and the tracker panels to stop, so the
				// click lands where the toggle finally rests.
				Assert.True(ServiceLinkTests.RunUntil(() => !UnityEngine.Object.FindObjectsOfType<ui.common.Animatable>().Any(a => a.IsInTheProcessOfAnimation)
					&& !(bool)CloudStart.Get(aux.Singleton<GUIMarkers>.Instance.GetComponent<GUIMarkersAnimation>(), "animationRunning"), 5000));
				CloudStart.ClickAt(isolate);
				Assert.False(SceneBuilder2.doRender);
				// On failure, the message lists everything the service printed.
				Assert.True(service.WaitFor("marker view: no CAD app connected"), string.Join("\n", service.Output));
				CloudStart.ClickAt(isolate);	// the whole model again
				Assert.True(SceneBuilder2.doRender);

				// a BCF file that cannot be read is told as well, and a good one picked after it is imported
				var brokenBcf = Path.Combine(start.ViewerFolder, "broken.bcfzip");
				// Only two bytes, so the file cannot be opened as a zip archive.
				File.WriteAllText(brokenBcf, "PK");
				var bcf = Path.Combine(start.ViewerFolder, "slab.bcfzip");
				new vim.MarkerAPI.ExportFile(new List<vim.Marker> { new vim.Marker("ann@example.org", null, null, null, null, null, null, null) { Title = "Crack in the slab" } }, true, bcf, p => true, r => { });
				Application.logMessageReceived += onLog;
				// Both paths sit on one answer line joined by "|", so the dialog returns the two
				// files together.
				try { Import(start, brokenBcf + "|" + bcf); }
				finally { Application.logMessageReceived -= onLog; }
				Assert.StartsWith("broken.bcfzip: ", error);
				// The good BCF issue is imported even though the file before it failed.
				Assert.Contains(aux.Singleton<Markers2>.Instance.markers, m => m.data.Title == "Crack in the slab");
			}
		}
	}
}
