/*
 * Polls Unity's legacy Input once per frame in a fixed order: mouse, keyboard, gamepad, then
 * touches. Each non-zero reading becomes an event object handed to Events.Call. Events.Update then
 * runs last, so it takes in what the reads queued this frame. The only state carried between
 * frames is the last mouse position with its first-frame flag, and the set of gamepad buttons held
 * last frame, from which releases are worked out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The viewer's input system (a scene object): each frame it reads the devices through Unity's Input (the mouse, the
/// keyboard and the input manager's axes, the gamepad) and sends what they did as input events (InputEvents.cs,
/// MouseMove, MouseWheel; a touch drag: one finger turns, two move), then raises the events queued this frame (Events.Update) for those that take them: the
/// camera rig's input readers (KeyboardMouseInput) and the others.
/// </summary>
public class InputEventsReader : MonoBehaviour
{
	/// <summary>
	/// Enum.GetValues lists one entry per named member, so members sharing a value would repeat,
	/// and Distinct keeps one. The cut below Mouse0 leaves out the mouse and joystick codes, which
	/// start at Mouse0.
	/// </summary>
	static readonly KeyCode[] keyboardKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
		.Where(k => k != KeyCode.None && k < KeyCode.Mouse0).Distinct().ToArray();

	static readonly GamepadButtons[] gamepadButtons = ((GamepadButtons[])Enum.GetValues(typeof(GamepadButtons)))
		.Where(b => b != GamepadButtons.RightAxisUp && b != GamepadButtons.RightAxisDown).ToArray();

	Vector3 lastMousePosition;
	bool started;
	readonly HashSet<GamepadButtons> heldGamepad = new HashSet<GamepadButtons>();

	void Update()
	{
		readMouse();
		readKeyboard();
		readGamepad();
		readTouches();
		Events.Update();
	}

	void readMouse()
	{
		var position = Input.mousePosition;
		// On the first frame the last position is set to the current one, so the first delta is
		// zero rather than the whole distance from the origin.
		if (!started)
		{
			lastMousePosition = position;
			started = true;
		}
		var delta = position - lastMousePosition;
		lastMousePosition = position;
		if (delta != Vector3.zero)
		{
			// Max(1, …) keeps a zero-sized screen from dividing by zero. Example: a 96-pixel move
			// on a 1920-wide screen gives normalizedDelta.x 0.05.
			var size = new Vector3(Mathf.Max(1, Screen.width), Mathf.Max(1, Screen.height), 1);
			Events.Call(new MouseMove
			{
				pixelDelta = delta,
				normalizedDelta = new Vector3(delta.x / size.x, delta.y / size.y, 0),
				pixelPosition = position,
				normalizedPosition = new Vector3(position.x / size.x, position.y / size.y, 0),
			});
		}
		float wheel = Input.GetAxis("Mouse ScrollWheel");
		if (wheel != 0)
			Events.Call(new MouseWheel { delta = wheel });
		var look = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
		if (look != Vector2.zero)
			Events.Call(new LookAxis { axis = look });
	}

	void readKeyboard()
	{
		var held = new KeyboardButtonsHolded();
		var up = new KeyboardButtonsUp();
		foreach (var key in keyboardKeys)
		{
			if (Input.GetKey(key))
				held.buttons.Add(key);
			if (Input.GetKeyUp(key))
				up.buttons.Add(key);
		}
		if (held.buttons.Count > 0)
			Events.Call(held);
		if (up.buttons.Count > 0)
			Events.Call(up);
		// the movement keys (WASD, arrows) as the input manager's axes: x sideways, y along the view
		var movement = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Along"));
		if (movement != Vector2.zero)
			Events.Call(new MovementAxis { axis = movement });
	}

	void readGamepad()
	{
		var left = new Vector2(Input.GetAxis("HorizontalGamepad"), Input.GetAxis("VerticalGamepad"));
		if (left != Vector2.zero)
			Events.Call(new MovementAxisGamepad { axis = left });
		var right = new Vector2(GamepadRightAnalog.GetXAxis(), GamepadRightAnalog.GetYAxis());
		if (right != Vector2.zero)
			Events.Call(new LookAxisGamepad { axis = right });

		var held = new GamepadButtonsHolded();
		foreach (var button in gamepadButtons)
			if (Input.GetButton("Xbox_" + button) || Input.GetButton("PS_" + button))
				held.buttons.Add(button);
		// A stick y beyond ±0.5 counts as RightAxisUp or RightAxisDown. Between the two, neither
		// is held, so a stick going back to rest shows up as a release in the next step.
		if (right.y > 0.5f)
			held.buttons.Add(GamepadButtons.RightAxisUp);
		else if (right.y < -0.5f)
			held.buttons.Add(GamepadButtons.RightAxisDown);
		// A release is a button held last frame and missing now. Example: A held last frame and
		// not now goes into up. heldGamepad is replaced by this frame's set before anything is
		// sent.
		var up = new GamepadButtonsUp();
		foreach (var button in heldGamepad)
			if (!held.buttons.Contains(button))
				up.buttons.Add(button);
		heldGamepad.Clear();
		heldGamepad.UnionWith(held.buttons);
		if (held.buttons.Count > 0)
			Events.Call(held);
		if (up.buttons.Count > 0)
			Events.Call(up);
	}

	// A drag of one finger turns the view (degrees: a drag across the screen's width half a turn), of two fingers
	// moves it (axes: a drag across the screen, 4 units each way), by the fingers' mean motion this frame.
	void readTouches()
	{
		int count = Input.touchCount;
		if (count == 0 || count > 2)
			return;
		var delta = Vector2.zero;
		for (int i = 0; i < count; i++)
		{
			var touch = Input.GetTouch(i);
			// Only moving fingers add, each divided by the finger count. With two fingers, one
			// still and one moving 100 pixels, the mean is 50.
			if (touch.phase == TouchPhase.Moved)
				delta += touch.deltaPosition / count;
		}
		if (delta == Vector2.zero)
			return;
		float width = Mathf.Max(1, Screen.width), height = Mathf.Max(1, Screen.height);
		// Example on a 1920x1080 screen: one finger moving 960 pixels right turns 90 degrees, and
		// two fingers moving 540 pixels up move 2 units on y. The turn's y also divides by width,
		// so both axes give the same degrees per pixel.
		if (count == 1)
			Events.Call(new RotationAxesChange { stateAxes = new Vector2(delta.x / width * 180f, delta.y / width * 180f) });
		else
			Events.Call(new MovementAxesChange { stateAxes = new Vector2(delta.x / width * 4f, delta.y / height * 4f) });
	}
}
