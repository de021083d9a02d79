/*
 * Keeps fly mode and collision detection as opposite switches: turning one on turns the other off,
 * and the other's property setter raises the matching event. The collision switch counts as on
 * only when the loaded scene has collision objects. Scene close and navigation-mode changes force
 * fly mode back on.
 */
using System;
using UnityEngine;

public partial class FeaturesHlp : MonoBehaviour
{
	private Features.FlyMode flyMode = new Features.FlyMode();
	private Features.CollisionsDetector collisionsDetector = new Features.CollisionsDetector();

	private bool _areCollisionsPresent;


	public event Action<bool> FlyModeChanged;
	public event Action<bool> CollisionsDetectorChanged;
	public event Action<bool> AreCollisionsPresentChanged;

	/// <summary>
	/// Sets fly mode without raising FlyModeChanged. flyMode.Enabled is assigned before the
	/// collision switch is flipped, so the reverse call back into FlyMode sees no change and stops.
	/// </summary>
	public bool FlyModeSilence
	{
		private get { return flyMode.Enabled; }
		set
		{
			if (flyMode.Enabled == value)
			{
				return;
			}
			flyMode.Enabled = value;

			// Example: enabling fly mode while collisions are enabled sets CollisionsDetector =
			// false.
			if (collisionsDetector.Enabled == value)
			{
				CollisionsDetector = !value;
			}
		}
	}

	public bool FlyMode
	{
		get { return FlyModeSilence; }
		set
		{
			if (FlyModeSilence == value)
				return;

			FlyModeSilence = value;

			if (FlyModeChanged != null)
				FlyModeChanged(value);
		}
	}

	public bool CollisionsDetector
	{
		// The effective value, so CollisionsDetectorChanged fires only when enabled AND present
		// actually flips.
		get { return collisionsDetector.Enabled && AreCollisionsPresent; }
		set
		{
			if (collisionsDetector.Enabled == value)
				return;

			bool oldCollisionsDetector = CollisionsDetector;
			collisionsDetector.Enabled = value;

			if (oldCollisionsDetector != CollisionsDetector && CollisionsDetectorChanged != null)
				CollisionsDetectorChanged(CollisionsDetector);

			if (FlyMode == value)
				FlyMode = !value;
		}
	}

	public bool AreCollisionsPresent
	{
		get { return _areCollisionsPresent; }
		private set
		{
			if (_areCollisionsPresent == value)
				return;

			// The old effective value is taken before the change so the combined event can be
			// compared.
			bool oldCollisionsDetector = CollisionsDetector;
			_areCollisionsPresent = value;

			if (AreCollisionsPresentChanged != null)
				AreCollisionsPresentChanged(_areCollisionsPresent);

			if (oldCollisionsDetector != CollisionsDetector && CollisionsDetectorChanged != null)
				CollisionsDetectorChanged(CollisionsDetector);
		}
	}

	private void Start()
	{
		// Relies on the SceneLoader and SettingsService singletons already existing when Start
		// runs.
		aux.Singleton<SceneLoader>.Instance.SceneClosed += name => { FlyMode = true; };
		aux.Singleton<SceneLoader>.Instance.SceneLoaded += OnSceneLoaded;
		aux.Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += HandleNavigationModeChanged;
	}

	void HandleNavigationModeChanged(settings.NavigationModeEnum from, settings.NavigationModeEnum to)
	{
		FlyMode = true;
	}

	private void OnSceneLoaded(string sceneName)
	{
		var p = aux.Singleton<ProjectOpener>.Instance.LoadedProject;

		// When no scene builder exists, this first assignment is the value left after the early
		// return.
		AreCollisionsPresent = SceneBuilder2.Instance == null;
		if (p == null || SceneBuilder2.Instance == null)
		{
			return;
		}

		AreCollisionsPresent = SceneBuilder2.Instance.GetLayersObjectCount() > 0;
	}
}
