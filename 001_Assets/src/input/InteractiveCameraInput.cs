/*
 * Base for camera-rig readers. Awake fetches the AdvancedCamera on the same GameObject, OnEnable
 * and OnDisable call the subscribe hooks, and Start and OnDestroy add and remove the screen-change
 * handler on FeaturesController. Subclasses that override these lifecycle methods need to call
 * base to keep that wiring.
 */
using application.logic;
using aux;
using UnityEngine;

namespace InteractiveCamera
{
	/// <summary>
	/// An input reader of the camera rig: it sits beside the AdvancedCamera it drives, takes the input events it
	/// cares for while it is enabled (InputSubscribe / InputUnsubscribe) and hears when the screen changes. Active:
	/// enabled, with a camera to drive.
	/// </summary>
	public abstract class Input : MonoBehaviour
	{
		protected AdvancedCamera advancedCamera;

		protected bool IsActive
		{
			get { return enabled && advancedCamera != null; }
		}

		protected virtual void Awake()
		{
			advancedCamera = GetComponent<AdvancedCamera>();
		}

		protected virtual void Start()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenWasChanged;
		}

		protected virtual void OnDestroy()
		{
			// Skips the unhook when no FeaturesController is found at destruction.
			if (Singleton<FeaturesController>.Instance != null)
				Singleton<FeaturesController>.Instance.CurrentStateChanged -= OnScreenWasChanged;
		}

		protected virtual void OnEnable()
		{
			// Unity runs Awake before OnEnable, so advancedCamera is already looked up when a
			// subclass subscribes.
			InputSubscribe();
		}

		protected virtual void OnDisable()
		{
			InputUnsubscribe();
		}

		/// <summary>Takes the events this reader passes on to the camera (while it is enabled).</summary>
		protected virtual void InputSubscribe()
		{
		}

		protected virtual void InputUnsubscribe()
		{
		}

		protected virtual void OnScreenWasChanged(ScreensEnum from, ScreensEnum to)
		{
		}
	}
}
