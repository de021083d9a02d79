/*
 * Left side panel whose minimized state drives its toggle button, project title and indicator
 * animations. It collapses itself whenever the app moves to any screen other than the scene or an
 * overlay.
 */
namespace ui.screens {
	using application.logic;
	using UnityEngine;
	using ui.common;
	using aux;

	public sealed partial class LeftPanel : Panel {
		#region Inspector variables
		[SerializeField] ToggleButton minimizeButton;
		[SerializeField] Animatable projectTitle;
		[SerializeField] Animatable indicator;
		#endregion

		#region Monobehaviour events
		void Start() {
			OriginalStateChanged += (bool minimized) => {
				minimizeButton.CurrentState = minimized ? 0 : 1;
				projectTitle.OriginalState = !minimized;
				indicator.OriginalState = !minimized;
				// Escape is bound only while the panel is expanded, so the hotkey can only
				// collapse it.
				minimizeButton.hotKey = minimized ? KeyCode.None : KeyCode.Escape;
			};
			minimizeButton.clickCallback += () => Minimized = !Minimized;
			minimizeButton.CurrentState = Minimized ? 0 : 1;
			projectTitle.OriginalState = !Minimized;
		}
		#endregion

		#region Screen
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
			// Message and modal boxes overlay the current screen, so the panel keeps its state for
			// them. Every other non-scene screen minimizes it.
			if(to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX) {
				return;
			}
			if (to != ScreensEnum.SCENE_SCREEN) {
				Minimized = true;
			}
		}
		#endregion
	}
}
