/*
 * Right side panel hosting one child window, kept mutually exclusive with the left panel.
 * Expanding either side minimizes the other. This cannot loop, because each reacts only to the
 * other expanding. Screen changes minimize it or drop its child.
 */
namespace ui.screens {
	using application.logic;
	using UnityEngine;
	using ui.common;
	using aux;

	public sealed partial class RightPanel : ChildHolderPanel {
		[SerializeField] ToggleButton minimizeButton;

		#region MonoBehaviour
		protected override void Start() {
			base.Start();
			Singleton<LeftPanel>.Instance.OriginalStateChanged += (bool minimized) => {
				if(!minimized) {
					Minimized = true;
				}
			};
			minimizeButton.clickCallback += ToggleClicked;
			// Toggle state 0 means minimized, kept in step by ToggleState.
			minimizeButton.CurrentState = Minimized ? 0 : 1;
		}
		#endregion
		void ToggleClicked() {
			Minimized = !Minimized;
		}

		protected override void ToggleState(bool minimized) {
			base.ToggleState(minimized);
			minimizeButton.CurrentState = minimized ? 0 : 1;
			if(!minimized) {
				Singleton<LeftPanel>.Instance.Minimized = true;
			}
		}

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
			if(to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX) {
				return;
			}
			if(to != ScreensEnum.SCENE_SCREEN) {
				// Progress, observer and initialization screens remove the child outright. Other
				// non-scene screens only minimize the panel.
				if(to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.OBSERVER_SCREEN || to == ScreensEnum.INITIALIZATiON) {
					Child = null;
				} else {
					Minimized = true;
				}
			}
		}
	}
}
