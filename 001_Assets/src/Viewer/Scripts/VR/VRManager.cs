/*
 * Turns on VR at startup when SteamVR is running, or when Oculus is forced with a command-line
 * flag. In that case it shows the VR UI and rooms and switches navigation to Game mode. It watches
 * license changes: VR is shut down with a message when the license is invalid, and a restart is
 * suggested when a license arrives while VR is off. It also builds a ray from the VR cursor
 * through the 3D camera.
 */
using UnityEngine;
using System;
using aux;

public class VRManager : MonoBehaviour
{
	public GameObject uiHolder;
	public ViewerVRGUI vrGUI;
	bool statisticsHasBeenSent = false;
	bool firstLogin = true;

	public static string oculusFlag = "-force-oculus";
	public static string htcFlag = "-force-htcvive";

	public static bool HasCommandLineArg (string str)
	{
		bool hasStr = false;
		string[] args = System.Environment.GetCommandLineArgs ();
		if (args != null) {
			foreach (string arg in args) {
				// This is a substring match, so any argument that contains the flag counts, and
				// every argument is checked.
				if (arg.Contains (str)) {
					hasStr = true;
				}
			}
		}
		return hasStr;
	}

	void Awake ()
	{
		Debug.LogWarning ("VRSettings enabled: " + UnityEngine.VR.VRSettings.enabled);

		var oculusFlagHasBeenPassed = HasCommandLineArg (oculusFlag);

		if (SteamVR.ForceDontLaunch ()) {
			var camHolder = aux.UnityHelpers.CameraHead.GetComponent<Camera> ();

			if (camHolder != null) {
				camHolder.transform.localRotation = Quaternion.identity;
				camHolder.enabled = false;
			}
		}

		if (oculusFlagHasBeenPassed) {
			UnityEngine.VR.VRSettings.enabled = true;
		}

		// VR wiring and the license subscription happen only when a headset is already active at
		// Awake.
		if (SteamVR.instance != null || OculusVRActive) {
			Debug.LogWarning ("VR enabled: " + (OculusVRActive ? "Oculus Rift" : "HTC Vive"));
			uiHolder.SetActive (true);
			Singleton<RoomsInScene5>.Instance.gameObject.SetActive (true);
			Singleton<licenses.LicensesHelper>.Instance.OnDoesUserHaveAValidLicenseWasSet += LicenseWasChangedHandler;
		}
	}

	void Start ()
	{
		if (VRActive)
			SetGameNavMode ();
	}

	void LicenseWasChangedHandler (bool lic)
	{
		if (vim.UserInfo.CurrentUser == null)
			return;

		bool validVR = Singleton<licenses.LicensesHelper>.Instance.DoesUserHaveAValidLicense;
		amazon.lib.Result lastRes = Singleton<licenses.LicensesHelper>.Instance.LastRequestResult;

		Debug.Log ("VR license: " + validVR + " res: " + lastRes);

		// The VR statistic is sent once per run, on the first license event that finds a valid
		// license with VR active.
		if (validVR && VRActive && !statisticsHasBeenSent) {
			statisticsHasBeenSent = true;
			Statistics.AddStat (vim.StatActionType.VR);
			Debug.LogError ("TODO: statisctics HTC Vive");

		}

		if (VRActive && !validVR) {
			DisableVR ();
			// NotAllowed means the user lacks VR rights; any other failure result is reported as
			// offline.
			if (lastRes == amazon.lib.Result.NotAllowed)
				Singleton<MessageBoxWindow>.Instance.ShowInformation (aux.UserText.No_VR_Rights);
			else
				Singleton<MessageBoxWindow>.Instance.ShowInformation (aux.UserText.VR_DisabledOffline);
		} else if (!firstLogin && !VRActive && validVR) {
			// firstLogin keeps the restart hint from appearing on the first license event of the
			// run.
			Singleton<MessageBoxWindow>.Instance.ShowInformation (aux.UserText.RestartToActivateVR);
		}

		firstLogin = false;
	}

	public static bool VRActive {
		get {
			return OculusVRActive || SteamVRActive;
		}
	}

	public static bool SteamVRActive {
		get {
			return SteamVR.active;
		}
	}

	public static bool OculusVRActive {
		get {
			return UnityEngine.VR.VRSettings.enabled && UnityEngine.VR.VRSettings.loadedDevice == UnityEngine.VR.VRDeviceType.Oculus;
		}
	}

	void DisableVR ()
	{
		UnityEngine.VR.VRSettings.enabled = false;
		UnityEngine.VR.VRSettings.loadedDevice = UnityEngine.VR.VRDeviceType.None;
		SteamVR.enabled = false;
		Singleton<SteamVR_Camera>.Instance.enabled = false;
		Singleton<SteamVR_GameView>.Instance.enabled = false;
		Singleton<SteamVR_TrackedObject>.Instance.enabled = false;
		Singleton<SteamVR_CameraFlip>.Instance.enabled = false;
		uiHolder.SetActive (false);
		Singleton<RoomsInScene5>.Instance.gameObject.SetActive (false);
	}

	void SetGameNavMode ()
	{
		if (aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.Fly)
			aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Game;
	}

	public Ray RayCast ()
	{
		Camera cam3d = aux.UnityHelpers.Camera3d;

		// Without a 3D camera, the default Ray is returned.
		if (cam3d == null)
			return new Ray ();
        
		Vector3 ugui_pos = vrGUI.GetCursorPosition ();

		Vector3 pt;
		// The cursor's world position goes to screen space and then back into a ray from the
		// camera.
		pt = cam3d.WorldToScreenPoint (ugui_pos);

		Vector3 selectPostion;
		selectPostion = Vector3.one;
		selectPostion.x = pt.x;
		selectPostion.y = pt.y;

		Ray ray = cam3d.ScreenPointToRay (pt);

		return ray;
	}
}
