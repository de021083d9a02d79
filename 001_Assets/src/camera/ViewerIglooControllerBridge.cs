/*
 * Holds the Igloo mode state: whether the mode is on, which controller drives the camera, whether
 * the view follows rotation, and whether the cameras are enabled. The two property setters raise
 * their events only on a real change, so handlers never see the same value twice in a row. The
 * shared instance comes from aux.Singleton. Switching the mode flips the flag and logs it, and
 * enabling the cameras only records the value.
 */
using UnityEngine;

/// <summary>
/// The Igloo (immersive dome) display system's controllers of the viewer's camera.
/// </summary>
public enum ViewerIglooControllerEnumeration
{
	ViewerControler,
	GyroController,
	XBOXController,
	TRUE_VR,
	VRViewerCardboard
}

/// <summary>
/// The bridge to an Igloo (immersive dome) display system: whether the viewer shows through it, and which
/// controller drives the camera then. No Igloo system is attached here, so its mode stays off until switched.
/// </summary>
public partial class ViewerIglooControllerBridge : MonoBehaviour
{
	public bool iglooModeIsActive;

	public event System.Action<ViewerIglooControllerEnumeration> OnIglooControllerChanged;
	public event System.Action<bool> OnIglooFollowRotationChanged;

	/// <summary>
	/// Starts at ViewerControler, and no event is raised for this initial value.
	/// </summary>
	ViewerIglooControllerEnumeration iglooController = ViewerIglooControllerEnumeration.ViewerControler;
	bool iglooFollowRotation;

	/// <summary>The controller that drives the camera in the Igloo mode (the Igloo settings' radio group).</summary>
	public ViewerIglooControllerEnumeration IglooController
	{
		get { return iglooController; }
		set
		{
			// Setting the same value returns early, so the event does not fire.
			if (iglooController == value)
				return;
			iglooController = value;
			// The null check covers the case with no subscribers.
			if (OnIglooControllerChanged != null)
				OnIglooControllerChanged(value);
		}
	}

	/// <summary>Whether the Igloo view turns with the controller's rotation.</summary>
	public bool IglooFollowRotation
	{
		get { return iglooFollowRotation; }
		set
		{
			if (iglooFollowRotation == value)
				return;
			iglooFollowRotation = value;
			if (OnIglooFollowRotationChanged != null)
				OnIglooFollowRotationChanged(value);
		}
	}

	public bool CamerasEnabled { get; private set; }

	public static ViewerIglooControllerBridge Instance
	{
		get { return aux.Singleton<ViewerIglooControllerBridge>.Instance; }
	}

	/// <summary>Turns the Igloo mode on or off.</summary>
	public void SwitchIglooController()
	{
		// Each call flips the flag, so two calls restore the starting state.
		iglooModeIsActive = !iglooModeIsActive;
		Debug.Log("Igloo mode: " + (iglooModeIsActive ? "on" : "off"));
	}

	/// <summary>Turns the Igloo cameras on or off (with the viewer's camera).</summary>
	public void SetEnableCameras(bool enable)
	{
		// Only records the value, which is read back through CamerasEnabled.
		CamerasEnabled = enable;
	}
}
