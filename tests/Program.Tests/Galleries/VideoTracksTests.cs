/*
 * Records a camera track by holding W for 20 frames between two presses of the recorder's record
 * button. It then checks the track in the gallery, its playback and its AVI export; a second test
 * deletes a track in select mode. CameraAt reads the 3D camera's position, so playback is checked
 * against the positions taken when recording started and ended. ClickAt waits for animations to
 * stop, then clicks at the place ScreenshotsTests.At gives. The export's dialog answer goes
 * through a file named by PCNATIVEDIALOGS_ANSWERS, and that variable is cleared in finally.
 */
using System;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using Program.Tests.Service;
using Program.Tests.Tools;
using ui.screens.gallery.mvc;
using UnityEngine;
using Xunit;

namespace Program.Tests.Galleries
{
	// Video tracks through the start with the demo project open in 3D: the main menu's video button shows the track recorder,
	// whose record button records the camera while W flies it forward and, pressed again, keeps the track in the
	// project; the tracks gallery lists it, its full view plays it (the camera back along the recorded move) and exports
	// it to the file the save video dialog answers: an AVI of the quality picked there, with a frame each 1/25 s of the
	// track. The name was typed without an extension: the export adds ".avi".
	[Collection("PlayerLoop")]
	public class VideoTracksTests
	{
		static Vector3 CameraAt { get { return aux.UnityHelpers.Camera3d.transform.position; } }

		// a click with the mouse at a screen's element's place, once the screens have stopped moving (a click on a moving
		// screen is no click)
		static void ClickAt(string screen, string element)
		{
			// The wait is asserted, so a screen that is still moving fails here instead of
			// swallowing the click.
			Assert.True(ServiceLinkTests.RunUntil(() => !UnityEngine.Object.FindObjectsOfType<ui.common.Animatable>().Any(a => a.IsInTheProcessOfAnimation), 3000));
			ObjectInfoTests.Click(ScreenshotsTests.At((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance(screen), element)), 1);
		}

		[Fact]
		public void ATrackRecordedOverACameraMoveIsListedPlayedAndExportedWithItsFrames()
		{
			using (var start = DemoStart.Open())
			{
				LayersTests.Menu("video");
				Assert.Equal("TRACK_RECORDER_SCREEN", CloudStart.State);
				ObjectInfoTests.Click(new Vector3(Screen.width / 2, Screen.height / 2, 0), 1);	// a click on the view records nothing
				Assert.False(TrackingPresenter.Instance.IsRecording);
				ClickAt("ui.screens.TrackRecorderScreen", "record");
				// The camera's position right after recording starts; playback must return the
				// camera here.
				var from = CameraAt;
				Input.HostPress(KeyCode.W);
				PlayerLoopHost.Run(20);
				Input.HostRelease(KeyCode.W);
				// One more frame after the release, before the end position is read.
				PlayerLoopHost.Run(1);
				var to = CameraAt;
				// The move must exceed one unit, so that the start and end checks below, at 0.2,
				// cannot both pass at one position.
				Assert.True((to - from).magnitude > 1f);
				ClickAt("ui.screens.TrackRecorderScreen", "record");
				Assert.True(ServiceLinkTests.RunUntil(() => CloudStart.State == "TRACKS_GALLERY_SCREEN", 3000));
				// Single fails unless the project now holds exactly this one track.
				var track = ProjectOpener.Instance.LoadedProject.Prj4_GetTracks().Single();
				Assert.StartsWith("Video ", track.Name);
				// The recorded span must be between 1000 and 2000 ms.
				Assert.InRange(track.body.DurationMS, 1000, 2000);
				// back in the recorder, its close goes to the scene, where the left panel's tracks button lists it
				ClickAt("ui.screens.gallery.mvc.VideoTracksScreen", "closeButton");
				ClickAt("ui.screens.TrackRecorderScreen", "closeButton");
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				LayersTests.Menu("videotracks");
				Assert.Equal("TRACKS_GALLERY_SCREEN", CloudStart.State);
				var gallery = (VideoTracksScreen)CloudStart.Instance("ui.screens.gallery.mvc.VideoTracksScreen");
				Assert.False(gallery.Minimized);
				var element = (VideoTrackElementModel)gallery.Controller.Find(track.UUID);
				Assert.Equal(track.Name, element.Title);

				// played (its row double-clicked): the camera from the move's start to its end
				ScreenshotsTests.DoubleClick(element);
				PlayerLoopHost.Run(30);
				Assert.Equal("TRACK_FULLVIEW_SCREEN", CloudStart.State);
				// Opening the full view puts the camera at the track's start, within 0.2.
				Assert.True((CameraAt - from).magnitude < 0.2f, CameraAt + " for " + from);
				var fullView = CloudStart.Instance("ui.screens.gallery.mvc.VideoTrackFullViewScreen");
				ClickAt("ui.screens.gallery.mvc.VideoTrackFullViewScreen", "bigPlayButton");
				Assert.True((bool)CloudStart.Get(fullView, "isPlaying"));
				// paused at the small play and pause button (the picture's click area lies above it), played on there
				ClickAt("ui.screens.gallery.mvc.VideoTrackFullViewScreen", "smallPlayPauseButton");
				Assert.False((bool)CloudStart.Get(fullView, "isPlaying"));
				ClickAt("ui.screens.gallery.mvc.VideoTrackFullViewScreen", "smallPlayPauseButton");
				Assert.True((bool)CloudStart.Get(fullView, "isPlaying"));
				// Waits up to 30000 for playback to end; the camera must then stand at the move's
				// end.
				Assert.True(ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(fullView, "isPlaying"), 30000));
				Assert.True((CameraAt - to).magnitude < 0.2f, CameraAt + " for " + to);

				// exported: the save video dialog answered with a name without an extension, and the quality
				var answers = Path.Combine(start.ViewerFolder, "dialog-answers.txt");
				// One answer line: the path without an extension, a tab, then the quality label
				// picked in the dialog.
				File.WriteAllText(answers, Path.Combine(start.ViewerFolder, "tour") + "\t640x360 (360p)\n");
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
				try
				{
					ClickAt("ui.screens.gallery.mvc.VideoTrackFullViewScreen", "exportButton");
					// The export is done once the exporter is idle and the state is back to the
					// full view.
					Assert.True(ServiceLinkTests.RunUntil(() => CloudStart.State == "TRACK_FULLVIEW_SCREEN"
						&& VideoTrackExporter.Instance.state == VideoTrackExporter.State.IDLE, 20000));
				}
				finally
				{
					Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
				}
				var avi = File.ReadAllBytes(Path.Combine(start.ViewerFolder, "tour.avi"));
				// Reads a little-endian Int32 at a byte offset of the file.
				Func<int, int> at = i => BitConverter.ToInt32(avi, i);
				// In the AVI's RIFF layout, a 12-byte RIFF header and a 12-byte hdrl LIST header
				// come first, so the main header's chunk id sits at 24. Its fields start at 32,
				// which puts total frames at 48, width at 64 and height at 68.
				Assert.Equal("avih", System.Text.Encoding.ASCII.GetString(avi, 24, 4));
				// At 40 ms a frame (25 per second), a 1460 ms track gives 36.5, which Math.Round
				// rounds to even, 36.
				Assert.Equal(Math.Round(track.body.DurationMS / 40.0), at(48));	// frames
				// The size matches the "640x360" quality in the answer.
				Assert.Equal(new[] { 640, 360 }, new[] { at(64), at(68) });
				// the left panel's toggle (beside the full view's gallery button) opens the menu and closes it; that button goes
				// to the gallery
				LayersTests.OpenAndCloseTheMenu();
				ClickAt("ui.screens.gallery.mvc.VideoTrackFullViewScreen", "galleryButton");
				Assert.Equal("TRACKS_GALLERY_SCREEN", CloudStart.State);
			}
		}

		// the tracks gallery's select mode: the track's selection mark picked, the group delete (confirmed) takes it out of
		// the project and the gallery, and select mode ends.
		[Fact]
		public void ATrackPickedInSelectModeIsDeletedAndSelectModeEnds()
		{
			using (var start = DemoStart.Open())
			{
				LayersTests.Menu("video");
				ClickAt("ui.screens.TrackRecorderScreen", "record");
				Input.HostPress(KeyCode.W);
				PlayerLoopHost.Run(20);
				Input.HostRelease(KeyCode.W);
				PlayerLoopHost.Run(1);
				ClickAt("ui.screens.TrackRecorderScreen", "record");
				Assert.True(ServiceLinkTests.RunUntil(() => CloudStart.State == "TRACKS_GALLERY_SCREEN", 3000));
				var track = ProjectOpener.Instance.LoadedProject.Prj4_GetTracks().Single();
				var gallery = (VideoTracksScreen)CloudStart.Instance("ui.screens.gallery.mvc.VideoTracksScreen");
				// The toggle's state 1 means select mode is on.
				var select = (ui.common.ToggleButton)CloudStart.Get(gallery, "selectButton");
				ClickAt("ui.screens.gallery.mvc.VideoTracksScreen", "selectButton");
				Assert.Equal(1, select.CurrentState);
				var row = gallery.Controller.Find(track.UUID);
				ObjectInfoTests.Click(ScreenshotsTests.At((iGUI.iGUIElement)CloudStart.Get(row.View, "selectionElement")), 1);
				ClickAt("ui.screens.gallery.mvc.VideoTracksScreen", "deleteGroupButton");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("MessageBoxWindow"), "okButton"));
				Assert.Empty(ProjectOpener.Instance.LoadedProject.Prj4_GetTracks());
				Assert.Null(gallery.Controller.Find(track.UUID));
				// Leaving select mode can take frames, so this waits for state 0 instead of
				// reading it once.
				Assert.True(ServiceLinkTests.RunUntil(() => select.CurrentState == 0, 3000), "select mode stays");
			}
		}
	}
}
