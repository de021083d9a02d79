/*
 * Reports no 3Dconnexion device. Exist is always false, and ShowPropertyDialog only writes a
 * warning to the Unity console, so callers that check Exist first never reach it.
 */
using UnityEngine;

/// <summary>
/// Stand-in for the 3Dconnexion (SpaceMouse) device: the reader of the device's driver, which the viewer polls for
/// its motion and buttons (sent as SpaceWareEvent). This machine has no such driver and no device attached, so none
/// exists and nothing is read.
/// </summary>
public static class InputSpaceWare
{
	/// <summary>Whether a device is attached.</summary>
	public static bool Exist
	{
		get { return false; }
	}

	/// <summary>Opens the driver's settings of the device; with none attached there is none to open.</summary>
	public static void ShowPropertyDialog()
	{
		Debug.LogWarning("SpaceWare: no 3Dconnexion device attached, no property dialog");
	}
}
