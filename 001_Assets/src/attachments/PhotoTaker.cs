/*
 * Checks for a camera, then hands the callback to the WebCameraPhotoTaker singleton, which answers
 * it from there.
 */
using System;
using UnityEngine;

/// <summary>
/// Takes a photo with the device's camera for an issue or its chat: opens the camera window (WebCameraPhotoTaker)
/// and answers with the picture taken (false when the user closed the window or there is no camera).
/// </summary>
public class PhotoTaker : MonoBehaviour
{
	public static bool HasCamera()
	{
		return WebCamTexture.devices.Length > 0;
	}

	public void BeginInvoke(Action<bool, Texture2D> answer)
	{
		if (!HasCamera())
		{
			// Answered at once, before returning.
			answer(false, null);
			return;
		}
		aux.Singleton<WebCameraPhotoTaker>.Instance.Open(answer);
	}
}
