/*
 * Each LateUpdate it reads the mouse, keyboard and gamepad state and picks a scene navigation
 * sub-mode according to the scheme in settings (game, Revit, SketchUp, Hybrid or Naviswork). It
 * publishes the result through the static SceneNavigationMode and IsThisNavigationMode properties,
 * whose events fire only on a real change. A sub-mode change blocks UI input and brings the
 * AdvancedCamera in line: it moves the pivot, reads or resets the mouse offset, and finally copies
 * in the sub-mode. The component enables itself only on the ruler, section cut, scene and track
 * recorder screens.
 */
using application.logic;
using aux;
using iGUI;
using settings;
using System;
using ui.screens;
using UnityEngine;
using FeaturesController = application.logic.FeaturesController;

public sealed class NavigationManager : MonoBehaviour
{
	/// <summary>
	/// Static, so every reader shares the last value computed by LateUpdate or OnDisable.
	/// </summary>
	private static AdvancedCamera.SceneNavigationSubModeEnum _sceneNavigationMode;
	/// <summary>
	/// Mouse position at the start of a Hybrid rotate, compared with the position at its end to
	/// tell a click from a drag.
	/// </summary>
	private Vector3 hybridStartRotateMousePos = Vector3.zero;
	private static bool _isThisNavigationMode = false;

	public static event Action OnIsThisNavigationModeWasChanged;
	public static event Action OnSceneNavigationModeWasChanged;
	
	/// <summary>
	/// Whether the currentState is compatible with the navigation mode
	/// </summary>
	public static bool IsThisNavigationCompatibleState
	{
		get
		{
			var featuresController = FeaturesController.Instance;
			// With no features controller, the state counts as NONE and so is not compatible.
			var screenState = (featuresController != null ? featuresController.CurrentState : ScreensEnum.NONE);
			switch (screenState)
			{
				case ScreensEnum.RULER_SCREEN:
				case ScreensEnum.SECTION_CUT:
				case ScreensEnum.SCENE_SCREEN:
				case ScreensEnum.TRACK_RECORDER_SCREEN:
					return true;

				default:
					return false;
			}
		}
	}

	/// <summary>
	/// Whether the navigation mode is active
	/// </summary>
	public static bool IsThisNavigationMode
	{
		get { return _isThisNavigationMode; }
		private set
		{
			// Assigning the same value raises nothing, so subscribers such as
			// StandalongPlatfornInput.CheckActivity run only on real changes.
			if (_isThisNavigationMode == value) return;
			
			_isThisNavigationMode = value;
			if (OnIsThisNavigationModeWasChanged != null)
				OnIsThisNavigationModeWasChanged();
		}
	}

	public static AdvancedCamera.SceneNavigationSubModeEnum SceneNavigationMode
	{
		get { return _sceneNavigationMode; }
		private set
		{
			// The change handler runs synchronously inside this setter, before the assignment
			// returns.
			if (_sceneNavigationMode == value) return;
			
			_sceneNavigationMode = value;
			if (OnSceneNavigationModeWasChanged != null)
				OnSceneNavigationModeWasChanged();
		}
	}

	public static NavigationManager Initialize()
	{
		return Singleton<NavigationManager>.Instance;
	}

	private void Awake()
	{
		// Requires the FeaturesController singleton to exist when this component wakes.
		Singleton<FeaturesController>.Instance.CurrentStateChanged += ScreenWasChangedHandler;
		OnSceneNavigationModeWasChanged += SceneNavigationModeWasChangedHandler;
	}
	
	private void SceneNavigationModeWasChangedHandler()
	{
		// UI input is ignored for as long as any sub-mode other than None is active.
		var inNavigationMode = SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
		UIHelper.IgnoreInput = inNavigationMode;

		SynchronizeScene(inNavigationMode);
	}

	private void ScreenWasChangedHandler(ScreensEnum from, ScreensEnum to)
	{
		// The same four screens as IsThisNavigationCompatibleState; on any other screen the
		// component disables itself, which runs OnDisable.
		switch (to)
		{
			case ScreensEnum.RULER_SCREEN:
			case ScreensEnum.SECTION_CUT:
			case ScreensEnum.SCENE_SCREEN:
			case ScreensEnum.TRACK_RECORDER_SCREEN:
				enabled = true;
				break;

			default:
				enabled = false;
				break;
		}
	}

	private void LateUpdate()
	{
		// Without a scene root, both published values keep their previous state and are not reset.
		if (Scene.vimRoot == null) return;
		
		var analogX = GamepadRightAnalog.GetXAxis();
		var analogY = GamepadRightAnalog.GetYAxis();
		var directionalInputX = Input.GetAxis("HorizontalGamepad");
		var directionalInputY = Input.GetAxis("VerticalGamepad");
		// The D-pad axes use a 0.1 dead zone and the right stick 0.001. Both A buttons count while
		// held and on the frame of release.
		var isGamepadUsed = Mathf.Abs(directionalInputX) > 0.1f
						 || Mathf.Abs(directionalInputY) > 0.1f
						 || Mathf.Abs(analogY) > 0.001f
						 || Mathf.Abs(analogX) > 0.001f
						 || Input.GetButton("Xbox_A")
						 || Input.GetButtonUp("Xbox_A")
						 || Input.GetButton("PS_A")
						 || Input.GetButtonUp("PS_A");

		// The sub-mode is set first because DetermineIsThisNavigationMode reads it. The sub-mode
		// event therefore fires before the navigation-mode event.
		SceneNavigationMode = DetermineNavigationMode(isGamepadUsed);
		IsThisNavigationMode = DetermineIsThisNavigationMode(isGamepadUsed);
	}

	private void OnDisable()
	{
		// Recomputes both values with no gamepad input; on an incompatible screen they become None
		// and false, which lifts the UI input block.
		SceneNavigationMode = DetermineNavigationMode(false);
		IsThisNavigationMode = DetermineIsThisNavigationMode(false);
	}

	private void SynchronizeScene(bool inNavigationMode)
	{
		// Picks the camera setup step from the scheme in settings combined with the new sub-mode,
		// then copies the sub-mode into the camera.
		var navigationMode = Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode;
		if (inNavigationMode)
		{
			if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Game)
			{
				// Do nothing.
			}
			else if (navigationMode == NavigationModeEnum.SketchUp
			  && SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
			{
				// Navigate pivot should start aliased to the middle of the screen.
				UpdateSketchUpPivot();
			}
			else if (navigationMode == NavigationModeEnum.Hybrid
			  && SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
			{
				// Saved so that the end of the rotate can tell a click from a drag.
				hybridStartRotateMousePos = UnityHelpers.Camera3dMousePosition;
			}
			else if (navigationMode == NavigationModeEnum.Naviswork)
			{
				if (Singleton<AdvancedCamera>.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.None)
				{
					Singleton<AdvancedCamera>.Instance.normalizedMouseOffset = Vector2.zero;
				}
				else
				{
					// If the camera already has a sub-mode, it overrides the one derived from
					// input. For example, input says NavisFly while the camera holds NavisMove, so
					// the value becomes NavisMove. This assignment re-enters the setter, and
					// SynchronizeScene runs once more, nested, before this call finishes.
					SceneNavigationMode = Singleton<AdvancedCamera>.Instance.navigateSubMode;
				}
			}
		}
		else
		{
			// The camera still holds the sub-mode being left, because it is only overwritten at
			// the end of this method, which is how the end of a Hybrid rotate is detected.
			if (navigationMode == NavigationModeEnum.Hybrid
			  && Singleton<AdvancedCamera>.Instance.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
			{
				// Navigate pivot should be aliased to the middle of the screen if the users clicked on the screen (not dragged) after the rotation.
				if ((UnityHelpers.Camera3dMousePosition - hybridStartRotateMousePos).magnitude < 3)
					UpdateHybridPivot();
			}
			else if (navigationMode == NavigationModeEnum.Naviswork)
			{
				Singleton<AdvancedCamera>.Instance.normalizedMouseOffset = Vector2.zero;
			}
		}

		// Always last, so the branches above can read the camera's previous sub-mode.
		Singleton<AdvancedCamera>.Instance.navigateSubMode = SceneNavigationMode;
	}

	private void UpdateSketchUpPivot()
	{
		// Navigate pivot should start aliased to the middle of the screen.
		if (Scene.vimRoot == null) return;
		
		var screenCenter = new Vector3(UnityHelpers.ScreenWidth / 2, UnityHelpers.ScreenHeight / 2, 0);
		// Casts from the screen centre up to the far clip plane; if nothing is hit, the pivot is
		// left unchanged.
		var ray = UnityHelpers.Camera3d.ScreenPointToRay(screenCenter);
		Vector3 pos;
		if (UnityHelpers.Raycast(ray, out pos, UnityHelpers.Camera3d.farClipPlane))
		{
			Scene.vimRoot.navigatePivot = pos;
			Scene.vimRoot.navigatePivot_trayStartAnimate();
		}
	}

	private void UpdateHybridPivot()
	{
		if (Scene.vimRoot == null) return;
		var mousePosition = UnityHelpers.Camera3dMousePosition;
		// Like the SketchUp case, but the ray starts at the current mouse position.
		var ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePosition);
		Vector3 pos;
		if (UnityHelpers.Raycast(ray, out pos, UnityHelpers.Camera3d.farClipPlane))
		{
			Scene.vimRoot.navigatePivot = pos;
			Scene.vimRoot.navigatePivot_trayStartAnimate();
		}
	}

	/// <summary>
	/// True only on a compatible screen with a sub-mode other than None; it reads the value
	/// LateUpdate has just assigned.
	/// </summary>
	private bool DetermineIsThisNavigationMode(bool isGamepadUsed)
	{
		if (!IsThisNavigationCompatibleState) return false;
		return SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
	}

	private AdvancedCamera.SceneNavigationSubModeEnum DetermineNavigationMode(bool isGamepadUsed)
	{
		// Each guard below forces None: an incompatible screen, no settings service, navigation
		// disabled, a text field focused within the last two frames, or no scene root.
		if (!IsThisNavigationCompatibleState) return AdvancedCamera.SceneNavigationSubModeEnum.None;
		if(Singleton<SettingsService>.Instance == null) return AdvancedCamera.SceneNavigationSubModeEnum.None;
		if(!Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable) return AdvancedCamera.SceneNavigationSubModeEnum.None;
		
		// Some text field is focused
		if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}

		if (Scene.vimRoot == null)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}

		// Mouse over iGUI element, but gamepad is not used.
		if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.None
		  && iGUIHelper.IsMouseOverAnyElement
		  && !isGamepadUsed)
		{
			return AdvancedCamera.SceneNavigationSubModeEnum.None;
		}

		// Game navigation takes precedence over the selected scheme. Any listed key, button or
		// gamepad input selects Game, including Shift held without Ctrl.
		if (Singleton<SettingsService>.Instance.CurrentSettings.IsGameNavigation)
		{
			if (Input.GetKey(KeyCode.Mouse1)
				|| Input.GetButton("Up")
				|| Input.GetButton("Down")
				|| Input.GetButton("Along")
				|| Input.GetButton("Horizontal")
				|| Input.GetButton("Jump")
				|| Input.GetButtonUp("Jump")
				|| Input.GetKey(KeyCode.V)
				|| Input.GetKey(Singleton<AdvancedCamera>.Instance.inputSettings.flyDownKey)
				|| Input.GetKey(Singleton<AdvancedCamera>.Instance.inputSettings.flyUpKey)
				|| Input.GetKey(Singleton<AdvancedCamera>.Instance.inputSettings.lookLeft)
				|| Input.GetKey(Singleton<AdvancedCamera>.Instance.inputSettings.lookRight)
				|| Input.GetKey(Singleton<AdvancedCamera>.Instance.inputSettings.lookUp)
				|| Input.GetKey(Singleton<AdvancedCamera>.Instance.inputSettings.lookDown)
				|| ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
				  && !Input.GetKey(KeyCode.LeftControl)
				  && !Input.GetKey(KeyCode.RightControl))
				|| isGamepadUsed
				)
				return AdvancedCamera.SceneNavigationSubModeEnum.Game;
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Revit)
		{
			// In Unity, Mouse1 is the right button and Mouse2 the middle one. Middle alone selects
			// Move, right or middle with Shift selects Rotate, and with Ctrl selects Pivot. Shift
			// together with Ctrl matches none of these and falls through to None.
			if (Input.GetKey(KeyCode.Mouse2)
			  && !Input.GetKey(KeyCode.LeftShift)
			  && !Input.GetKey(KeyCode.RightShift)
			  && !Input.GetKey(KeyCode.LeftControl)
			  && !Input.GetKey(KeyCode.RightControl))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Move;
			}
			else if ((Input.GetKey(KeyCode.Mouse1) || Input.GetKey(KeyCode.Mouse2))
			  && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
			  && !Input.GetKey(KeyCode.LeftControl)
			  && !Input.GetKey(KeyCode.RightControl))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
			}
			else if ((Input.GetKey(KeyCode.Mouse1) || Input.GetKey(KeyCode.Mouse2))
			  && !Input.GetKey(KeyCode.LeftShift)
			  && !Input.GetKey(KeyCode.RightShift)
			  && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Pivot;
			}
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.SketchUp)
		{
			// Only the middle button navigates here: without Shift it rotates, with Shift it
			// moves.
			if (Input.GetKey(KeyCode.Mouse2)
			  && !Input.GetKey(KeyCode.LeftShift)
			  && !Input.GetKey(KeyCode.RightShift))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
			}
			else if (Input.GetKey(KeyCode.Mouse2)
			  && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Move;
			}
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Hybrid)
		{
			// If both buttons are held, the right button wins and gives Rotate.
			if (Input.GetKey(KeyCode.Mouse1))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
			}
			else if (Input.GetKey(KeyCode.Mouse2))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.Move;
			}
		}
		else if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Naviswork)
		{
			// Left drag flies; left with Ctrl or the middle button moves.
			if (Input.GetKey(KeyCode.Mouse0))
			{
				if (Input.GetKey(KeyCode.LeftControl)
				  || Input.GetKey(KeyCode.RightControl))
				{
					return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
				}

				return AdvancedCamera.SceneNavigationSubModeEnum.NavisFly;
			}
			else if (Input.GetKey(KeyCode.Mouse2))
			{
				return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
			}
		}

		// With no navigation input held, the result is None, which ends navigation on this frame.
		return AdvancedCamera.SceneNavigationSubModeEnum.None;
	}
}
