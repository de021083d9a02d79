/*
 * Main toolbar: binds navigation, measuring, map, view point and home buttons to feature screens
 * and camera actions. It keeps the fly toggle and the issue-bubbles toggle in sync with settings
 * and FeaturesHlp events. The fly toggle is passive when the scene has no collisions. VR disables
 * the ruler, map and bubbles controls. A held gamepad X button toggles fly mode.
 */
namespace ui.screens {
	using application.logic;
	using aux;
	using UnityEngine;
	using ui.common;
	using settings;
	using vim;

	public class MainToolbar : MonoBehaviour {
		#region Inspector variables
		[SerializeField] ToggleButton flyMode;
		[SerializeField] Area viewPoints;
		[SerializeField] Area rullerMode;
		[SerializeField] Area mapMode;
		[SerializeField] ToggleButton2 showIssueBubblesToggle;
		[SerializeField] AddMarkerButton addMarker;
		[SerializeField] Area progressIndicator;
		[SerializeField] Area home;
		[SerializeField] Area quit;
		[SerializeField] Area activateIglooController;
		[SerializeField] Area fit2screen;
		#endregion
		#region Monobehaviour
		protected virtual void Start() {

			flyMode.clickCallback += ToggleFlyMode;
			viewPoints.clickCallback += ShowViewPointsPanel;
			rullerMode.clickCallback += SwitchOnRullerMode;
			mapMode.clickCallback += SwitchOnMapMode;

			// Captured once: the click lambda flips this object, while RefreshBubblesIn3DState
			// reads CurrentSettings again on every call.
			Paramerters settings = Singleton<SettingsService>.Instance.CurrentSettings;
			settings.OnShowIssueBubblesIn3DChanged += (b) => RefreshBubblesIn3DState();
			// The click only changes the setting and records the new value. The toggle redraws
			// through the settings change event, where state 1 means visible.
			showIssueBubblesToggle.clickCallback += () => {
				settings.ShowIssueBubblesIn3D = !settings.ShowIssueBubblesIn3D;
				Statistics.AddStat(StatActionType.SWITCHED_BUBBLES_VISIBILITY, "visible", settings.ShowIssueBubblesIn3D ? "true" : "false");
			};
			RefreshBubblesIn3DState();

			addMarker.onCreateMarker += () => Singleton<SceneScreen>.Instance.CreateNewIssue();

			// Both this field and quit may be left unassigned in the Inspector, and a null one is
			// skipped. When the bridge is not active, the button is disabled.
			if(activateIglooController != null) {
				if(Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive) {
					activateIglooController.clickCallback += Singleton<ViewerIglooControllerBridge>.Instance.SwitchIglooController;
				} else {
					activateIglooController.enabled = false;
				}
			}

			home.clickCallback += Go2HomeViewPoint;
			fit2screen.clickCallback += Fit2Screen;
			if(quit != null) {
				quit.clickCallback += Platform.Quit;
			}

			// Both navigation-mode and collision changes re-run the accessibility check, although
			// it reads only the collisions flag.
			Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += (NavigationModeEnum from, NavigationModeEnum to) => UpdateFlyWalkAccessibility();
			Singleton<FeaturesHlp>.Instance.AreCollisionsPresentChanged += (bool value) => UpdateFlyWalkAccessibility();
			Singleton<FeaturesHlp>.Instance.FlyModeChanged += OnFlyModeChanged;
			// The fly toggle uses inverted states: 0 while fly mode is on, 1 while off, matching
			// OnFlyModeChanged.
			flyMode.CurrentState = Singleton<FeaturesHlp>.Instance.FlyMode ? 0 : 1;
			UpdateFlyWalkAccessibility();

			if(VRManager.VRActive) {
				rullerMode.setEnabled(false);
				mapMode.setEnabled(false);
				showIssueBubblesToggle.SetEnabled(false);
			}

			Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
		}

		void RefreshBubblesIn3DState() {
			Paramerters settings = Singleton<SettingsService>.Instance.CurrentSettings;
			showIssueBubblesToggle.CurrentState = settings.ShowIssueBubblesIn3D ? 1 : 0;
		}

		/// <summary>
		/// Acts only on the scene screen and only while no input field has focus. Any held set
		/// containing X toggles fly mode.
		/// </summary>
		void OnGamepadButtonsHolded(GamepadButtonsHolded ev) {
			if(Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN) {
				return;
			}
			if(UIHelper.IsSomeInputFieldFocused) {
				return;
			}

			if(ev.buttons.Contains(GamepadButtons.X)) {
				Singleton<FeaturesHlp>.Instance.FlyMode = !Singleton<FeaturesHlp>.Instance.FlyMode;
			}
		}
		#endregion

		void ShowViewPointsPanel() {
			Singleton<RightPanel>.Instance.Child = Singleton<ui.panel.ViewPointsPanel>.Instance;
		}

		void UpdateFlyWalkAccessibility() {
			// Passive exactly when the project has no collisions.
			flyMode.Passive = !Singleton<FeaturesHlp>.Instance.AreCollisionsPresent;
		}

		void OnFlyModeChanged(bool state) {
			this.flyMode.CurrentState = state ? 0 : 1;
		}

		void ToggleFlyMode() {
			// Clicks on other screens are ignored, so fly mode changes only from the scene screen.
			if(Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN) {
				return;
			}

			Singleton<FeaturesHlp>.Instance.FlyMode = !Singleton<FeaturesHlp>.Instance.FlyMode;
		}

		void SwitchOnRullerMode() {
			// The ruler needs collisions. Without them, a Trace warning is raised and the screen
			// does not change.
			if(Singleton<FeaturesHlp>.Instance.AreCollisionsPresent) {
				Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.RULER_SCREEN);
			} else {
				Trace.Warning(aux.UserText.theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance);
			}
		}

		void SwitchOnMapMode() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MAP_SCREEN;
		}

		void Fit2Screen() {
			Singleton<AdvancedCamera>.Instance.cameraFit();
		}

		/// <summary>
		/// Closes any right-panel child first. It applies the home view point when one exists;
		/// otherwise it fits the camera, resets scene visibility with null and clears the section
		/// cut. The statistic is recorded in both cases.
		/// </summary>
		void Go2HomeViewPoint() {
			Singleton<RightPanel>.Instance.Child = null;
			ui.panel.ViewPointModel homeViewPoint = Singleton<ui.panel.ViewPointsPanel>.Instance.HomeViewPoint;
			if(null != homeViewPoint) {
				homeViewPoint.FireAction(EventModifiers.None, false);
			} else {
				Singleton<AdvancedCamera>.Instance.cameraFit();
				Singleton<LayersTable>.Instance.SetSceneVisibility(null);
				Singleton<SectionCut>.Instance.ClearSectionCut();
			}

			Statistics.AddStat(StatActionType.RESTORED_HOME_VIEW_POINT, null);
		}

		void ChangeUser() {
			Singleton<LeftPanel>.Instance.Minimized = true;
			Singleton<ProfileScreen>.Instance.Minimized = false;
		}
	}
}
