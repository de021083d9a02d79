/*
 * Base class for scene components that turns mouse clicks and touch gestures into scene
 * interaction. Start connects to an InteractiveProvider: double and hold taps run both the single
 * and the double interaction, and a single tap runs Escape, which clears the selection. On
 * non-touch platforms, Update detects clicks itself. A first click calls InteractWithScene and
 * opens a 0.25 s window, and a second click inside that window calls InteractWithSceneDoubleClick.
 * The class also keeps the lighting type, a one-second pivot animation window, and a report to
 * SceneLoader when it is destroyed.
 */
using System;
using UnityEngine;
using aux;
using application.logic;
using layers;
using ui.screens;
using vib.description;
using Environment = vib.description.Environment;

public abstract class Scene : MonoBehaviour
{
	[NonSerialized]
	private Environment.LightingType _lightingType;

	/// <summary>
	/// Static, so one reference is shared by every Scene; nothing in this class assigns it.
	/// </summary>
	[NonSerialized]
	public static Scene vimRoot;
	[NonSerialized]
	public string sceneName;

	public Environment.LightingType LightingType
	{
		get
		{
			return _lightingType;
		}
		set
		{
			_lightingType = value;
			// Setting the lighting type also switches the global Lighting setting: it is on for
			// every type except DAY.
			Singleton<SettingsService>.Instance.CurrentSettings.Lighting = value != Environment.LightingType.DAY;
		}
	}

	#region navigatePivot
	public Vector3 navigatePivot { get; set; }
	public float navigatePivot_timeStartAnimate { get; private set; }
	public float navigatePivot_timeStopAnimate { get; private set; }
	/// <summary>
	/// Opens a one-second window in real time unless one is still running. A call at t=10.0 sets
	/// 10.0–11.0, a call at 10.5 is ignored, and a call at 11.2 opens 11.2–12.2.
	/// realtimeSinceStartup is used, so the window ignores Time.timeScale.
	/// </summary>
	public void navigatePivot_trayStartAnimate()
	{
		var t = Time.realtimeSinceStartup;

      // The test is <=, so a call landing exactly on the stop time is also ignored.
      if (t <= navigatePivot_timeStopAnimate) {
         return;
      }

		navigatePivot_timeStartAnimate = t;
		navigatePivot_timeStopAnimate = t + 1.0f; // duration
	}
	#endregion



	/// <summary>
	/// Double-click state: oneClick marks that a first click is waiting, and timer_for_double_click
	/// holds that click's Time.time.
	/// </summary>
	private bool oneClick = false;
	private bool timer_running;
	private float timer_for_double_click = 0;
	private const float delay = 0.25f;

	public abstract void InteractWithScene (Vector3 position);

	protected abstract void InteractWithSceneDoubleClick (Vector3 position);

	/// <summary>
	/// A tap runs the single interaction and then the double interaction on the same point.
	/// </summary>
	protected virtual void InteractWithSceneTap(Vector3 position)
	{
		InteractWithScene(position);
		InteractWithSceneDoubleClick(position);
	}

	protected virtual void Escape(Vector3 position)
	{
		if(iGUIHelper.IsMouseOverAnyElement)
			return;

		if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBJECT_INFO_SCREEN)
		{
			Singleton<FeaturesController>.Instance.RevertState();
		}

		// Clears the tooltip and any selection in either item window, then restores the
		// transparency changed by item selection.
		if (Singleton<ToolTip>.Instance.IsActive || Singleton<LayerItemsWindow>.Instance.HasSelectedItem() || Singleton<LayersWindow>.Instance.HasSelectedItem())
		{
			if (!Singleton<ToolTip>.Instance.IsActive)
			{
				Singleton<ToolTip>.Instance.BacklightObject(null, false);
			}
			LayerItemsTransparator.RestoreTransparency();
			Singleton<LayerItemsWindow>.Instance.UnselectCurrentItem();
			Singleton<LayersWindow>.Instance.UnselectCurrentItem();
		   Singleton<ToolTip>.Instance.BacklightObject(null, false);
			Singleton<ToolTip>.Instance.IsActive = false;
		}
	}

	protected virtual void Start ()
	{
		var iProvider = FindObjectOfType(typeof(InteractiveProvider)) as InteractiveProvider;
		if (iProvider != null)
		{
			iProvider.DoubleTap += InteractWithSceneTap;
			iProvider.HoldTap += InteractWithSceneTap;
			iProvider.SingleTap += Escape;
		}
	}

	protected virtual void OnDestroy()
	{
		// SceneClosed is invoked directly as a delegate, so it is checked for null first to avoid
		// an exception when nothing is subscribed.
		if (Singleton<SceneLoader>.Instance != null)
		if (Singleton<SceneLoader>.Instance.SceneClosed != null)
			Singleton<SceneLoader>.Instance.SceneClosed(sceneName);
	}

	protected virtual void Update()
	{
		if (iGUIHelper.IsMouseOverAnyElement || NavigationManager.IsThisNavigationMode)
		{
			return;
		}

		//hide left menu with input
      if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) {
         // This runs before the platform check, so the left panel minimizes on mouse presses on
         // touch platforms as well.
         Singleton<LeftPanel>.Instance.Minimized = true;
      }

		// The click handling below serves desktop mouse input only; touch and debug-mouse input
		// reach the scene through the InteractiveProvider events.
		if (Singleton<InputmodeSelector>.Instance.debugMouse || TouchInput.TouchablePlatform)
			return;

		// On the object info screen, a click or a released Escape only reverts the state and is
		// not passed on to the scene.
		if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBJECT_INFO_SCREEN)
		{
			if(Input.GetMouseButtonDown(0) ||
            Input.GetMouseButtonDown(1) ||
            Input.GetKeyUp(KeyCode.Escape))
			{
				Singleton<FeaturesController>.Instance.RevertState();
			}
			return;
		}

		// Example: a click at t=5.00 calls InteractWithScene and sets oneClick, and a click at
		// 5.20 calls InteractWithSceneDoubleClick. The single interaction has already run for the
		// first click.
		if (Input.GetMouseButtonDown(0))
		{
			var pos3d = UnityHelpers.Camera3dMousePosition;
			if (oneClick == false)
			{
				oneClick = true;
				timer_for_double_click = Time.time;
				InteractWithScene(pos3d);
			}
			else
			{
				oneClick = false;
				InteractWithSceneDoubleClick(pos3d);

			}
		}
		// Checked every frame, so the window closes even with no further clicks. A second click
		// arriving after 5.25 therefore counts as a new first click.
		if (oneClick && (Time.time - timer_for_double_click) > delay)
			oneClick = false;
	}
}
