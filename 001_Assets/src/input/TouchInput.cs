/*
 * Copies Unity's touches into its own Touch struct, keeping only fingerId, phase, tapCount and
 * position. It reports the platform as touchable only on Android and iOS players. Win7TouchInput's
 * IsExist is a constant false.
 */
using UnityEngine;

/// <summary>
/// The touches of the device (Unity's Input), in the one form the viewer's controls read on every platform.
/// </summary>
public static class TouchInput
{
	public struct Touch
	{
		public int fingerId;
		public TouchPhase phase;
		public int tapCount;
		public Vector2 position;

		/// <summary>
		/// Reads and writes the same position field, so both names see one value.
		/// </summary>
		public Vector2 Position
		{
			get { return position; }
			set { position = value; }
		}
	}

	/// <summary>Whether the viewer runs on a touch device (tablets, phones).</summary>
	public static bool TouchablePlatform
	{
		get { return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer; }
	}

	public static int touchCount
	{
		get { return Input.touchCount; }
	}

	public static Touch GetTouch(int index)
	{
		var touch = Input.GetTouch(index);
		// A new struct is built on every call, so changing it does not change Unity's touch.
		return new Touch { fingerId = touch.fingerId, phase = touch.phase, tapCount = touch.tapCount, position = touch.position };
	}
}

/// <summary>
/// Windows 7 touch input, read through its native plugin; the plugin is not part of this build, so it never exists.
/// </summary>
public static class Win7TouchInput
{
	public static bool IsExist
	{
		get { return false; }
	}
}
