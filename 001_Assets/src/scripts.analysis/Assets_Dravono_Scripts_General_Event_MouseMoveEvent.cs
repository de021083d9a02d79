/*
 * Input messages for mouse motion, the wheel and left-button presses. Positions and deltas come
 * both in pixels and normalized, and two of the types override ToString for readable logs.
 */
using UnityEngine;

/// <summary>Event`s raised after updates in the system. Mouse, Keyboard and Window events. (Only UnityEditor for
/// debug purpose).
/// </summary>
public class MouseMove : EventBase<MouseMove>
{
	public Vector3	pixelDelta;
	public Vector3	normalizedDelta;
	public Vector3	pixelPosition;
	public Vector3	normalizedPosition;

	public override string ToString()
	{
		// Prints only the pixel values; the normalized fields are left out.
		return string.Format("MouseMove, pixelDelta: {0}, pixelPosition: {1}", this.pixelDelta, this.pixelPosition);
	}
}

/// <summary>
/// Event`s raised after updates in the system. Mouse, Keyboard and Window events. (Only UnityEditor for
/// debug purpose).
/// </summary>
public class MouseWheel : EventBase<MouseWheel>
{
	/// <summary>
	/// The sign carries the direction, so a negative and a positive value mean opposite wheel
	/// turns.
	/// </summary>
	public float	delta;	// Need down or up, check result if less or greater that zero

	public override string ToString()
	{
		return string.Format("MouseWheel, delta: {0}", this.delta);
	}
}

/// <summary>
/// Event`s raised after updates in the system. Mouse, Keyboard and Window events. (Only UnityEditor for
/// debug purpose).
/// </summary>
public class MouseLeftDown : EventBase<MouseLeftDown>
{
	public Vector3	pixelPosition;
	public Vector3	normalizedPosition;
}
