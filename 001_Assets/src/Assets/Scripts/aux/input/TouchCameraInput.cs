/*
 * Routes touch-driven movement and rotation axis events to the advanced camera and to the
 * MouseLookAdvanced scripts in the children. It is enabled only on touch platforms or in
 * debug-mouse mode, and only on the four navigation screens.
 */
using application.logic;
using aux;
using GameEvents;
using ui.screens;
using UnityEngine;

public sealed class TouchCameraInput : InteractiveCamera.Input
{
	private MouseLookAdvanced[] lookScripts;

	protected override void Awake()
	{
		base.Awake();
		enabled = Singleton<InputmodeSelector>.Instance.debugMouse || TouchInput.TouchablePlatform;
		// The look scripts are collected once here; children added later receive no rotation
		// input.
		lookScripts = GetComponentsInChildren<MouseLookAdvanced>();
	}

	protected override void InputSubscribe()
	{
		Events.Subscribe<MovementAxesChange>(OnMovementAxesChange);
		Events.Subscribe<RotationAxesChange>(OnRotationAxesChange);
	}

	protected override void InputUnsubscribe()
	{
		Events.Unsubscribe<MovementAxesChange>(OnMovementAxesChange);
		Events.Unsubscribe<RotationAxesChange>(OnRotationAxesChange);
	}

	protected override void OnScreenWasChanged(ScreensEnum @from, ScreensEnum to)
	{
		switch (to)
		{
			case ScreensEnum.RULER_SCREEN:
			case ScreensEnum.SECTION_CUT:
			case ScreensEnum.SCENE_SCREEN:
			case ScreensEnum.TRACK_RECORDER_SCREEN:
				// Uses the same condition as Awake, so leaving a navigation screen and coming back
				// restores the earlier enabled state.
				enabled = Singleton<InputmodeSelector>.Instance.debugMouse || TouchInput.TouchablePlatform;
				break;

			default:
				enabled = false;
				break;
		}
	}

	public void OnMovementAxesChange(MovementAxesChange ev)
	{
		// Events that arrive while the base input reports not active are dropped.
		if (!IsActive) return;
		advancedCamera.AddTouchMovement(ev.stateAxes);
	}

	public void OnRotationAxesChange(RotationAxesChange ev)
	{
		if (!IsActive) return;
		if (lookScripts == null) return;
		// Every look script receives the same rotation axes.
		for (var i = 0; i < lookScripts.Length; i++)
		{
			lookScripts[i].InjectLookAxisByTouch(ev.stateAxes);
		}
	}
}
