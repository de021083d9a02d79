/*
 * Turns the attached camera off while screens that do not need it are shown and back on for the
 * rest, driven by screen changes, the settings window, a camera-need flag and movie export. Most
 * disables go through a 0.5 s coroutine kept in disableEnumerator, and every change passes through
 * the IsCameraEnabled setter, which updates the cached flag, the camera and the bridge together.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using vim;
using aux;
using application.logic;
using ui.screens;
using cloud;
using amazon.lib;

[RequireComponent(typeof(Camera))]
public class CameraOptimizer : MonoBehaviour
{
	Camera targetCamera;
	bool _isCameraEnabled;
	IEnumerator disableEnumerator;

	void Start()
	{
        targetCamera = GetComponent<Camera>();
		Singleton<VideoTrackExporter>.Instance.OnStartExportMovie += OnStartMoviewExport;
		Singleton<VideoTrackExporter>.Instance.OnEndExportMovie += OnEndMoviewExport;
		Singleton<SettingsWindow>.Instance.OnWindowStateWasChanged += OnWindowStateWasChangedHandler;
		Singleton<SettingsWindow>.Instance.CameraDisablingNeedWasChanged += OnCameraDisablingNeedWasChangedHandler;
		// Modal and message boxes are ignored, so the camera keeps whatever state the screen
		// beneath them set.
		Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) => {
			if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
				return;
			switch (to)
			{
			case ScreensEnum.SETTINGS_SCREEN:
				OnWindowStateWasChangedHandler(Singleton<SettingsWindow>.Instance.WindowState);
				break;
			case ScreensEnum.INITIALIZATiON:
			case ScreensEnum.PROGRESS_SCREEN:
			case ScreensEnum.MODAL_SCREEN:
			case ScreensEnum.PROJECTS_GALLERY_SCREEN:
			case ScreensEnum.PROJECT_REVISINS_SCREEN:
			case ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN:
			case ScreensEnum.SCREENSHOTS_GALLERY_SCREEN:
			case ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN:
			case ScreensEnum.TRACKS_GALLERY_SCREEN:
			case ScreensEnum.ATTACHMENTS_GALLERY_SCREEN:
			case ScreensEnum.ATTACHMENT_FULL_VIEW:
			case ScreensEnum.NEW_PROJECT_SCREEN:
			case ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
			case ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN:
			case ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN:
			case ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN:
			case ScreensEnum.TUTORIAL_SCREEN:
			case ScreensEnum.SHEETS_GALLERY_SCREEN:
			case ScreensEnum.SHEET_FULLVIEW_SCREEN:
				// Restarting the coroutine keeps only one delayed disable pending.
				if (disableEnumerator != null)
					StopCoroutine(disableEnumerator);
				disableEnumerator = DisableCamera();
                StartCoroutine(disableEnumerator);
				break;
			default:
				EnableCamera();
				break;
			}
		};
		_isCameraEnabled = targetCamera.enabled;
	}

	public bool IsCameraEnabled
	{
		get
		{
			return _isCameraEnabled;
		}
		private set
		{
			// While VR is active every change is ignored, leaving both the camera and the cached
			// flag untouched.
			if (VRManager.VRActive) {
                return;
            }
			// Repeated assignments of the same value return here, so the bridge call and the asset
			// unload run only on a real change.
			if (_isCameraEnabled == value)
				return;
			_isCameraEnabled = value;
			targetCamera.enabled = _isCameraEnabled;
			Singleton<ViewerIglooControllerBridge>.Instance.SetEnableCameras(_isCameraEnabled);
			if (!_isCameraEnabled)
                Resources.UnloadUnusedAssets();
		}
	}

	public Camera GetCamera()
	{
		return targetCamera;
	}

	void EnableCamera()
	{
		if (disableEnumerator != null)
		    StopCoroutine(disableEnumerator);
		IsCameraEnabled = true;
	}

	IEnumerator DisableCamera()
	{
		// Example: leaving a gallery for a 3D screen within 0.5 s calls EnableCamera, which stops
		// this coroutine before the camera turns off.
		yield return new WaitForSeconds(0.5f);
		IsCameraEnabled = false;
        // Cleared so later callers know no disable is pending.
        disableEnumerator = null;
	}

	void OnStartMoviewExport()
	{
		if (!IsCameraEnabled)
		    IsCameraEnabled = true;
	}

	void OnEndMoviewExport(bool result, int exportCount, int errorCount)
	{
		if (IsCameraEnabled)
			IsCameraEnabled = false;
	}

	void OnWindowStateWasChangedHandler (SettingsWindow.WindowStateEnum state)
	{
		if (state == SettingsWindow.WindowStateEnum.Closed) {
			if (disableEnumerator != null)
				StopCoroutine (disableEnumerator);
			disableEnumerator = DisableCamera ();
			StartCoroutine (disableEnumerator);
		} else
			EnableCamera ();
	}

	void OnCameraDisablingNeedWasChangedHandler (bool doesCameraNeed)
	{
		// Applied at once, without the 0.5 s delay.
		IsCameraEnabled = doesCameraNeed;
	}
}
