/*
 * Shows a live webcam preview in an iGUI panel, lets the user switch cameras, freeze a frame, then
 * accept it or retake, and reports the outcome through one callback. Open stores the callback,
 * picks a device and starts a WebCamTexture. TakeSnapshot pauses it, Retake resumes it, and Apply
 * copies the paused frame into a new Texture2D. Every exit goes through Close, which stops and
 * destroys the live texture, and through CallResult. Start must have wired the button callbacks
 * before the panel responds to clicks.
 */
using iGUI;
using System;
using UnityEngine;
using UnityEngine.UI;
using ui.common;


public class WebCameraPhotoTaker : MonoBehaviour {

	public static bool logsEnabled = false;

	[SerializeField] iGUIElement container; 
	[SerializeField] iGUIImage img; 
	[SerializeField] iGUIElement imageContainer;

	[SerializeField] iGUIElement takeContainer;
	[SerializeField] iGUIElement applyContainer;

	[SerializeField] Element closeBtn;
	[SerializeField] Element closeBtn2;
	[SerializeField] Element takeBtn;
	[SerializeField] iGUIElement nextPrevCameraContainer;
	[SerializeField] Element cameraName;
	[SerializeField] Element nextCameraBtn;
	[SerializeField] Element prevCameraBtn;

	[SerializeField] Element retakeBtn;
	[SerializeField] Element applyBtn;

	/// <summary>
	/// Index into WebCamTexture.devices; -1 means none chosen yet. It survives Close, so reopening
	/// reuses the last camera while the index is still in range.
	/// </summary>
	int currentCamera = -1;
#pragma warning disable 649 // don't assign
	/// <summary>
	/// Live preview texture. It is null whenever the panel is closed, and the camera, snapshot,
	/// retake and apply handlers ignore clicks while it is null.
	/// </summary>
	WebCamTexture wct;
	/// <summary>
	/// Set by Open and never cleared, so every later CallResult invokes the most recently supplied
	/// callback.
	/// </summary>
	Action<bool, Texture2D> onFinish;
	void Start(){
		container.setEnabled (false);
		closeBtn.clickCallback += () => OnUserClosed();
		closeBtn2.clickCallback += () => OnUserClosed();
		takeBtn.clickCallback += () => TakeSnapshot();
		nextCameraBtn.clickCallback += () => NextCamera();
		prevCameraBtn.clickCallback += () => PrevCamera();

		retakeBtn.clickCallback += () => Retake();
		applyBtn.clickCallback += () => Apply();
	}


	/// <summary>
	/// Success is derived only from the texture: null means the user cancelled or no camera exists.
	/// </summary>
	void CallResult(Texture2D tex){
		Debug.LogWarning ("result: " + (tex != null));
		if (onFinish != null) {
			onFinish (tex != null, tex);
		}
	}

	public void Open( Action<bool, Texture2D> onFinish){
		this.onFinish = onFinish;
		// Resets the panel to the take view, since a previous session may have ended while the
		// apply buttons were showing.
		ToggleTakeContainer ();
		container.setEnabled (true);
		var devices = WebCamTexture.devices;
		if (logsEnabled) {
			Debug.LogWarning ("Open, devices: " + devices.Length);
		}
		// With no devices the panel closes and failure is reported within the same Open call.
		if (devices.Length == 0) {
			Close ();
			CallResult (null);
		} else {
			nextPrevCameraContainer.setEnabled (devices.Length > 1);
			// Reselects only when the stored index is invalid, e.g. currentCamera 2 after the
			// device list shrank to 2 entries.
			if (currentCamera < 0 || currentCamera >= devices.Length) {
				bool found = false;
				// Because skipFront is always true, the loop takes the first device that is not
				// front facing: [front, back] gives 1. If every device is front facing, index 0 is
				// used.
				const bool skipFront = true;
				for (int i = 0; i < devices.Length; ++i) {
					if (!skipFront || !devices [i].isFrontFacing) {
						found = true;
						currentCamera = i;
						break;
					}
				}
				if (!found) {
					currentCamera = 0;
				}
			}
			StartCamera (devices [currentCamera]);
		}
	}

	/// <summary>
	/// Clear runs first so the previous texture is stopped and destroyed before a new one opens the
	/// chosen device.
	/// </summary>
	void StartCamera(WebCamDevice device){
		Clear ();
		var name = device.name;
		if(logsEnabled)
        
		Debug.LogWarning ("StartCamera: " + name);
		cameraName.Title = name;
		Debug.LogWarning (name);
		wct = new WebCamTexture (name);
		wct.Play ();
		SetTexureAndFit (wct);
	}

	void OnUserClosed () {
		if(logsEnabled)
        Debug.LogWarning ("OnUserClosed");

        // Failure is reported before Close hides the panel.
        CallResult (null);
		Close ();
	}

	void Close(){
		if(logsEnabled)
        Debug.LogWarning ("Close");
		Clear ();
		container.setEnabled (false);
	}

	/// <summary>
	/// Wraps forward and re-reads the device list on every click: with 3 devices, index 2 becomes
	/// 0.
	/// </summary>
	void NextCamera(){
		if (wct == null) {
			return;
		}
		var devices = WebCamTexture.devices;
		if (devices.Length == 0) {
			return;
		}

		++currentCamera;
		if (currentCamera >= devices.Length) {
			currentCamera = 0;
		}
		StartCamera (devices [currentCamera]);
	}
	/// <summary>
	/// Wraps backward: index 0 becomes Length - 1.
	/// </summary>
	void PrevCamera(){
		if (wct == null) {
			return;
		}
		var devices = WebCamTexture.devices;
		if (devices.Length == 0) {
			return;
		}

		--currentCamera;
		if (currentCamera < 0) {
			currentCamera = devices.Length - 1;
		}
		StartCamera (devices [currentCamera]);
	}

	/// <summary>
	/// Stops and destroys the texture and blanks the image, so img never keeps a destroyed texture.
	/// </summary>
	void Clear(){
		if (logsEnabled) {
			Debug.LogWarning ("Clear");
		}
		if (wct != null) {
			if (logsEnabled) {
				Debug.LogWarning ("Stop");
			}
			wct.Stop ();
			if (logsEnabled) {
				Debug.LogWarning ("Destroy");
			}
			UnityEngine.Object.Destroy (wct);
			wct = null;
		}
		img.image = null;
	}

	void ToggleTakeContainer(){
		ToggleView (true);
	}
	void ToggleApplyContainer(){
		ToggleView (false);
	}
	/// <summary>
	/// Exactly one of the two button groups is enabled at a time.
	/// </summary>
	void ToggleView(bool take){
		takeContainer.setEnabled (take);
		applyContainer.setEnabled (!take);
	}

	void TakeSnapshot(){
		if (logsEnabled) {
			Debug.LogWarning ("TakeSnapshot");
		}
		if (wct == null) {
			return;
		}

		if (logsEnabled) {
			Debug.LogWarning ("wct.Pause ();");
		}
		// Pausing freezes the preview on the current frame, which Apply later copies.
		wct.Pause ();
		if (logsEnabled) {
			Debug.LogWarning ("ToggleApplyContainer");
		}
		ToggleApplyContainer ();
	}

	void Retake(){
		if(logsEnabled)
        Debug.LogWarning ("Retake");
        if (wct == null)
        {
			return;
		}
		ToggleTakeContainer ();
		if(logsEnabled)
		Debug.LogWarning ("Play");
		// Resumes the same texture rather than reopening the device.
		wct.Play ();
	}

	void Apply(){
		if(logsEnabled)
        Debug.LogWarning ("Apply");
        if (wct == null)
        {
			return;
		}
		if (logsEnabled) {
			Debug.LogWarning ("webCam texture: " + wct.width + "x" + wct.height);
		}
        // The copy has to be made before Close, because Close destroys wct. The new texture goes
        // to the caller through CallResult.
        Texture2D texture = new Texture2D (wct.width, wct.height);
		if (logsEnabled) {
			Debug.LogWarning ("SetPixels");
		}
		texture.SetPixels (wct.GetPixels ());
		if(logsEnabled)
        Debug.LogWarning ("Apply");

        texture.Apply ();
		Close ();
		if(logsEnabled)
		Debug.LogWarning ("CallResult");
		CallResult (texture);
	}

	/// <summary>
	/// Scales the preview down, keeping its aspect ratio, only when it is larger than the container
	/// in either dimension; otherwise it shows at native size. Example: container 800x600 (ratio
	/// 1.33) and texture 1280x720 (ratio 1.78) take the else branch, giving width 800 and height
	/// 800 / 1.78 = 450.
	/// </summary>
	void SetTexureAndFit(Texture texture){
		img.image = texture;
        
		var parentRect = imageContainer.rect;
		var parentSize = parentRect.size;
		Vector2 currentSize = new Vector2( texture.width, texture.height );

		bool doFit = parentSize.x < currentSize.x || parentSize.y < currentSize.y;

		if (doFit) {
			Vector2 newSize = new Vector2 ();
			var current_ratio = currentSize.x / currentSize.y;
			var parent_ratio = parentSize.x / parentSize.y;
			if (parent_ratio > current_ratio) {
				newSize.y = parentSize.y;
				newSize.x = parentSize.y * current_ratio;
			} else {
				newSize.x = parentSize.x;
				newSize.y = parentSize.x / current_ratio;
			}
            
			img.setWidth (newSize.x);
			img.setHeight (newSize.y);
			if(logsEnabled)
			Debug.LogWarning ("setSize 1 " + newSize);
		} else {
			img.setWidth (currentSize.x);
			img.setHeight (currentSize.y);
			if(logsEnabled)
			Debug.LogWarning ("setSize 2 " + currentSize);
		}

	}
}
