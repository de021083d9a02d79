/*
 * Takes screenshots with the viewer overlays hidden. The crosshair in igloo mode and the top
 * toolbar are hidden before capture and shown again in the completion callback, before onFinish
 * gets the texture. If completion never arrives, the overlays stay hidden.
 */
using aux;
using System;
using UnityEngine;

public partial class ScreenBaker : MonoBehaviour
{
	public void CreateGUIScreenShot(Action<Texture2D> onFinish)
	{
		// A full-screen RGB24 texture without mipmaps, baked by a coroutine running on this
		// component.
		Texture2D screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
		System.Action onCompleted = () =>
		{
			ToggleViewOnScreenshot(true);
			if (onFinish != null)
			{
				onFinish(screenshot);
			}
		};
		Rect guiRect2Bake = new Rect(0, 0, Screen.width, Screen.height);
		ToggleViewOnScreenshot(false);
		StartCoroutine(MarkerScreenshot.BakeRect(screenshot, guiRect2Bake, onCompleted));
	}
	
	public void CreateScreenShot(Action<Texture2D> onFinish)
	{
		// An empty Rect is passed on to MarkerScreenshot.Take unchanged.
		CreateScreenShot(new Rect(), onFinish);
	}

	public void CreateScreenShot(Rect guiRect2Bake, Action<Texture2D> onFinish)
	{
		Action<Texture2D> onCompleted = (screenshot) =>
		{
			ToggleViewOnScreenshot(true);
			if (onFinish != null)
			{
				onFinish(screenshot);
			}
		};
		ToggleViewOnScreenshot(false);
		MarkerScreenshot.Take(onCompleted, guiRect2Bake);
	}

	private void ToggleViewOnScreenshot(bool active)
	{
		ViewerIglooControllerBridge iglooController = Singleton<ViewerIglooControllerBridge>.Instance;
		if (iglooController.iglooModeIsActive)
		{
			iglooController.ToggleCrosshair(active);
		}

		Singleton<SuperTopToolbar>.Instance.forceHideOnScreenShot = !active;
	}
}
