using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The viewer's input system (a scene object): each frame it reads the devices through Unity's Input (the mouse, the
/// keyboard and the input manager's axes, the gamepad) and sends what they did as input events (InputEvents.cs,
/// MouseMove, MouseWheel), then raises the events queued this frame (Events.Update) for those that take them: the
/// camera rig's input readers (KeyboardMouseInput) and the others.
/// </summary>
public class InputEventsReader : MonoBehaviour
{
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
		Events.Update();
	}

	void readMouse()
	{
		var position = Input.mousePosition;
		if (!started)
		{
			lastMousePosition = position;
			started = true;
		}
		var delta = position - lastMousePosition;
		lastMousePosition = position;
		if (delta != Vector3.zero)
		{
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
		if (right.y > 0.5f)
			held.buttons.Add(GamepadButtons.RightAxisUp);
		else if (right.y < -0.5f)
			held.buttons.Add(GamepadButtons.RightAxisDown);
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
}
