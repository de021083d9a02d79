/*
 * Reads the right stick's two axes by name from Unity's input manager on each call.
 */
using UnityEngine;

/// <summary>
/// The gamepad's right stick (looking around), as the input manager's axes name it beside the left stick's
/// "HorizontalGamepad" and "VerticalGamepad": -1..1 each way.
/// </summary>
public static class GamepadRightAnalog
{
	/// <summary>
	/// Both names must exist as input manager axes, or Input.GetAxis throws.
	/// </summary>
	public const string XAxisName = "RightHorizontalGamepad";
	public const string YAxisName = "RightVerticalGamepad";

	public static float GetXAxis()
	{
		return Input.GetAxis(XAxisName);
	}

	public static float GetYAxis()
	{
		return Input.GetAxis(YAxisName);
	}
}
