/*
 * Ties a project-properties settings screen to its ProjectSettingsTab: the tab's
 * request-in-progress flag sets the screen's busy state and blocks input while a request runs, and
 * appear and disappear steps are passed on to the tab.
 */
using UnityEngine;

namespace ui5
{
	public sealed class ProjectPropertiesSettingsScreen : EditProjectScreen
	{
		[SerializeField]
		private ProjectSettingsTab contentPanelController;

		protected override void Awake()
		{
			base.Awake();
			ScreenState = application.logic.ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
		}

		protected override void Start()
		{
			base.Start();

			// Each later change of the tab's request flag updates busy state and interactivity,
			// while the Refresh run from DidAppear applies the flag's value at the moment the
			// screen shows.
			contentPanelController.OnIsRequestInProgressWasChanged += () =>
			{
				IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
				IsInteractable = !contentPanelController.IsRequestInProgress;
			};
		}

		protected override void WillDisappear()
		{
			IsInteractable = false;
		}

		protected override void DidDisappear()
		{
			base.DidDisappear();

			contentPanelController.ViewDidDisappear();
		}

		protected override void WillAppear()
		{
			base.WillAppear();

			contentPanelController.ViewWillAppear();
		}

		protected override void DidAppear()
		{
			Refresh();
		}

		protected override void ResetView()
		{
			base.ResetView();
		}

		protected override void Refresh()
		{
			base.Refresh();
			IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
			IsInteractable = !contentPanelController.IsRequestInProgress;
		}
	}
}
