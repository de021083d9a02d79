/*
 * Hands each frame's scene rendering to SceneBuilder2 and cancels SceneBuilder2's pending
 * screenshot request whenever a visual setting changes. Start subscribes one handler to each of
 * eleven change events on the current settings, and every handler calls DisableScreenShortRequest.
 * That method forwards the cancel only while a SceneBuilder2 instance exists and is opened. Before
 * culling, OnPreCull asks SceneBuilder2 to render for this camera. OnRenderImage then shows
 * SceneBuilder2's RenderImage instead of the camera image whenever that texture is created.
 */
using aux;
using settings;
using UnityEngine;

public class ObjectsRenderer : MonoBehaviour
{
	void Start()
	{

		// Every handler ignores the new value it receives, so any change to these settings has the
		// same effect: the screenshot request is cancelled.
		Singleton<SettingsService>.Instance.CurrentSettings.OverallQualityChanged += delegate(QualityLevel value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.HDRChanged += delegate(bool value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.SSAOChanged += delegate(bool value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.ToneMappingChanged += delegate(bool value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.SunShaftsChanged += delegate(bool value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.GlassReflectionChanged += delegate(bool value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.FogChanged += delegate(bool value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.LightingChanged += delegate(bool value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += delegate(float value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistanceChanged += delegate(float value)
		{
			DisableScreenShortRequest();
		};
		Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightChanged += delegate(float value)
		{
			DisableScreenShortRequest();
		};

	}

	void OnPreCull()
	{
		// OnPreCull is only called on a component that sits on a Camera, so GetComponent<Camera>()
		// gives that camera, and SceneBuilder2 renders for it before Unity culls.
		if (SceneBuilder2.Instance != null)
			SceneBuilder2.Instance.renderScene(GetComponent<Camera>());
	}

	void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened && SceneBuilder2.Instance.RenderImage != null)
		{
			// If RenderImage exists but its texture is not created, the camera's own source image
			// is passed on unchanged and the pending screenshot request is dropped.
			if (SceneBuilder2.Instance.RenderImage.IsCreated())
			{
				source = SceneBuilder2.Instance.RenderImage;
			}
			else
			{
				DisableScreenShortRequest();
			}
		}

		// The blit runs on every call, so the destination is always written, whichever image was
		// chosen above.
		Graphics.Blit(source, destination);
		// Sends event ID 0 to native rendering plugins after the blit.
		GL.IssuePluginEvent(0);
	}

	private void DisableScreenShortRequest()
	{
		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened)
		{
			SceneBuilder2.Instance.renderDisableScreenshotRequest();
		}
	}
	/// <summary>
	/// Unity may call OnGUI several times per frame, once per GUI event, so the debug GUI is drawn
	/// for each event.
	/// </summary>
	void OnGUI()
	{
		SceneBuilder2.OnDebugGui();
	}
}
