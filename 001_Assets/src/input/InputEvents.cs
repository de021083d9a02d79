/*
 * Each class here is an event payload: a sender fills its fields and sends it, and receivers read
 * them. Movement and looking come in separate keyboard, mouse and gamepad kinds, with key and
 * button lists per frame. GamepadButtons names the values the gamepad lists hold.
 */
using System.Collections.Generic;
using UnityEngine;

// The input events the input readers send (Events.Call) and the camera controllers receive, one a kind.

/// <summary>Keyboard movement (WASD, arrows): x sideways, y forward.</summary>
public class MovementAxis : EventBase<MovementAxis>
{
	public Vector2 axis;
}

/// <summary>Looking around with the mouse or the arrow keys.</summary>
public class LookAxis : EventBase<LookAxis>
{
	/// <summary>
	/// Mouse and arrow-key looking share this event, while the gamepad's right stick sends
	/// LookAxisGamepad instead.
	/// </summary>
	public Vector2 axis;
}

/// <summary>The gamepad's left stick.</summary>
public class MovementAxisGamepad : EventBase<MovementAxisGamepad>
{
	public Vector2 axis;
}

/// <summary>The gamepad's right stick.</summary>
public class LookAxisGamepad : EventBase<LookAxisGamepad>
{
	public Vector2 axis;
}

/// <summary>The keys held this frame.</summary>
public class KeyboardButtonsHolded : EventBase<KeyboardButtonsHolded>
{
	/// <summary>
	/// Starts empty, so an event with no keys held carries an empty list rather than null.
	/// </summary>
	public List<KeyCode> buttons = new List<KeyCode>();
}

/// <summary>The keys released this frame.</summary>
public class KeyboardButtonsUp : EventBase<KeyboardButtonsUp>
{
	public List<KeyCode> buttons = new List<KeyCode>();
}

/// <summary>The gamepad buttons held this frame.</summary>
public class GamepadButtonsHolded : EventBase<GamepadButtonsHolded>
{
	public List<GamepadButtons> buttons = new List<GamepadButtons>();
}

/// <summary>The gamepad buttons released this frame.</summary>
public class GamepadButtonsUp : EventBase<GamepadButtonsUp>
{
	public List<GamepadButtons> buttons = new List<GamepadButtons>();
}

/// <summary>A 3Dconnexion (SpaceWare) device: its translation, its rotation, and its buttons as bits.</summary>
public class SpaceWareEvent : EventBase<SpaceWareEvent>
{
	public Vector3 move;
	public Vector3 rotate;
	public int buttons;
}

/// <summary>The gamepad's buttons, the stick directions counting as buttons.</summary>
public enum GamepadButtons
{
	A,
	B,
	X,
	Y,
	LB,
	RB,
	LT,
	RT,
	Back,
	Start,
	/// <summary>
	/// The right stick's vertical directions count as buttons, so they can be held and released
	/// like the others.
	/// </summary>
	RightAxisUp,
	RightAxisDown
}

/// <summary>How the input devices drive the camera.</summary>
public static class InputSystem
{
	/// <summary>
	/// Whether the gamepad's right stick moves the camera up and down (in fly mode) instead of looking around:
	/// the user's navigation settings have no such choice in this version, so it looks around.
	/// </summary>
	public static bool MoveCameraInsteadOfLookingOnGamepadRight()
	{
		// Returns a constant, so every caller gets the same answer for every device and setting.
		return false;
	}
}

/// <summary>A touch drag that moves the camera (two fingers): the change of the touch axes this frame.</summary>
public class MovementAxesChange : EventBase<MovementAxesChange>
{
	public Vector2 stateAxes;
}

/// <summary>A touch drag that turns the camera (one finger): the change of the touch axes this frame.</summary>
public class RotationAxesChange : EventBase<RotationAxesChange>
{
	public Vector2 stateAxes;
}
