/*
 * When SteamVR is active, follows the camera-height setting by placing this object half that
 * height below its parent, and resets its world rotation every frame.
 */
using UnityEngine;
using settings;

public class MySteamVR_PlayAreaPosition : MonoBehaviour
{
		// Use this for initialization
		void Start()
		{
				if (SteamVR.active)
				{
						Paramerters settings = aux.Singleton<SettingsService>.Instance.CurrentSettings;
						settings.CameraHeightChanged += HandleCameraHeightChanged;
						HandleCameraHeightChanged(settings.CameraHeight);
				}
		}

		void OnDestroy()
		{
				// Unsubscribes even if Start never subscribed; removing a handler that was never
				// added has no effect.
				aux.Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged -= HandleCameraHeightChanged;
		}

		private void HandleCameraHeightChanged(float height)
		{
				Vector3 pos = transform.localPosition;
				pos.y = -height * 0.5f;
				transform.localPosition = pos;
		}

		// Update is called once per frame
		void Update()
		{
				transform.rotation = Quaternion.identity;
		}

}
