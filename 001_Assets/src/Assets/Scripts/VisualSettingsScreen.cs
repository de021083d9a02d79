/*
 * Screen for a project's visual settings. After the base class handles each appear and disappear
 * step, it forwards that step, and resets, to the embedded ProjectVisualsTab. This keeps the tab's
 * model creation, refresh, unsubscription and revert in step with the screen's lifecycle.
 */
using UnityEngine;
using application.logic;
using ui5;
using ui;
using threading;

namespace ui5
{
	public sealed class VisualSettingsScreen : EditProjectScreen
	{
		[SerializeField]	ProjectVisualsTab	contentPanelController;
		
		protected override void Awake()
		{
			base.Awake();
			// Tags this screen with its ScreensEnum value once the base has been set up.
			ScreenState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
		}
		
		protected override void Start() {
			base.Start();
		}

		protected override void WillDisappear() {
			base.WillDisappear();
			contentPanelController.ViewWillDisappear();
		}

		protected override void DidDisappear() {
			base.DidDisappear();
			contentPanelController.ViewDidDisappear();
		}

		protected override void WillAppear() {
			base.WillAppear();
			contentPanelController.ViewWillAppear();
		}

		protected override void DidAppear() {
			base.DidAppear();
			contentPanelController.ViewDidAppear();
		}

		protected override void ResetView() {
			base.ResetView();
			contentPanelController.Reset();
		}

		protected override void Refresh()
		{
			base.Refresh();
		}
	} //end of class VisualSettingsScreen
} //end of namespace ui5
