/*
 * Drives a recorder through one button: each press calls the presenter's Record, and if recording
 * has stopped afterwards the model just captured goes to the Keep coroutine. Keep waits for the
 * model's preview, stores the track in the loaded project and opens the tracks gallery.
 */
using System.Collections;
using application.logic;
using UnityEngine;

namespace ui.screens
{
	// The video track recorder, shown in TRACK_RECORDER_SCREEN (the main menu's video button): its record button starts
	// a track of the 3D camera, which the user moves meanwhile; pressed again it stops (the track's state machine), and
	// the track (its frames, its sound, its first frame's picture) is kept in the project and the tracks gallery shows
	// it. Its close button goes back to the scene; leaving the recorder while it records drops the track.
	public sealed class TrackRecorderScreen : ui.common.Screen
	{
		[SerializeField] ui.common.ToggleButton record = null;
		[SerializeField] ui.common.Element closeButton = null;

		protected override void Start()
		{
			base.Start();
			record.clickCallback += Record;
			closeButton.clickCallback += () => FeaturesController.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Overlays leave the recorder as it is, so a message, modal or progress box neither
			// stops a recording nor minimizes the screen.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.PROGRESS_SCREEN)
				return;
			if (to != ScreensEnum.TRACK_RECORDER_SCREEN && TrackingPresenter.Instance.IsRecording)
				TrackingPresenter.Instance.Stop();
			// The button goes back to not recording on every other change, entering the recorder
			// included.
			record.CurrentState = 0;
			Minimized = to != ScreensEnum.TRACK_RECORDER_SCREEN;
		}

		void Record()
		{
			var presenter = TrackingPresenter.Instance;
			presenter.Record();
			// The button follows the presenter's state after the call rather than flipping
			// locally, and stopped after the call means this press ended a recording.
			record.CurrentState = presenter.IsRecording ? 1 : 0;
			if (!presenter.IsRecording)
				StartCoroutine(Keep(presenter.Model));
		}

		IEnumerator Keep(TrackingModel track)
		{
			yield return StartCoroutine(track.MakePreview(null));
			var project = ProjectOpener.Instance.LoadedProject;
			// Without a loaded project the finished track is not stored and the screen stays where
			// it is.
			if (project == null)
				yield break;
			project.Prj4_AddTrack(track.Name, track.GetFramesAsJSON(track.SoundFilePath), track.SoundFilePath, track.Preview.ToArray());
			FeaturesController.Instance.CurrentState = ScreensEnum.TRACKS_GALLERY_SCREEN;
		}
	}
}
