// Stand-in for the SteamVR Unity plug-in's scripts, written from their callers in 001 (VRManager,
// SteamVRCameraTracking, MySteamVR_PlayArea, MySteamVR_PlayAreaPosition): no headset runtime exists here, so
// SteamVR is never active and has no instance; the components keep their settings and place nothing.
using UnityEngine;

public class SteamVR
{
	public static bool enabled = true;
	// A headset session: none on this machine.
	public static SteamVR instance { get { return null; } }
	public static bool active { get { return enabled && instance != null; } }
	// Whether SteamVR is kept from starting: when the code has turned it off.
	public static bool ForceDontLaunch() { return !enabled; }
}

public class SteamVR_Camera : MonoBehaviour { }
public class SteamVR_GameView : MonoBehaviour { }
public class SteamVR_CameraFlip : MonoBehaviour { }

public class SteamVR_TrackedObject : MonoBehaviour
{
	public enum EIndex { None = -1, Hmd = 0 }
	/// <summary>
	/// Nothing here reads index or moves the object, unlike the plug-in, which places it at that
	/// device's tracked pose each frame.
	/// </summary>
	public EIndex index;
	// Places the object at a tracked position (metres; subclasses scale it).
	protected virtual void AssignPosition(Vector3 position) { transform.localPosition = position; }
}

public class SteamVR_PlayArea : MonoBehaviour
{
	// Units per metre of the play area.
	protected virtual float Scale() { return 1f; }
}
