/*
 * Drives a marker that can be hidden, faces the camera and animates in and out on a clipped map
 * view. Its collider is enabled only while neither slot of a two-slot FlagsAnyTrue is set: slot 0
 * comes from ToggleVisible and slot 1 from map visibility. In LateUpdate with an orthographic
 * camera and map clipping, the marker counts as visible only within 6 units of the clipping level.
 * When that visibility changes, a coroutine rotates the marker about x. With a perspective camera,
 * slot 1 is cleared and the marker turns toward the camera.
 */
using UnityEngine;
using System.Collections;
using common;

namespace overrides {
public class Marker : MonoBehaviour
{
		private Transform _transform;
		private Collider mcollider;
		private Renderer mRenderer;

		Coroutine coroutine;
		bool lastVisibleOnMap;
		bool lastCameraTypeOrtografic;

		/// <summary>
		/// Slot 0 is set when ToggleVisible hides the marker, and slot 1 when the marker lies off
		/// the current map level.
		/// </summary>
		FlagsAnyTrue disableColliderFlags = new FlagsAnyTrue(2);

		public Transform cachedTransform
		{
				get { return _transform; }
		}

		void Awake()
		{
				_transform = transform;
				disableColliderFlags.OnStateChanged += disableColliderFlags_OnStateChanged;

				// The first child is switched off at start.
				Transform UI = cachedTransform.GetChild(0);
				if (UI != null)
				{
						UI.gameObject.SetActive(false);
				}
				mcollider = GetComponent<Collider>();
				mRenderer = GetComponent<Renderer>();

				// A collider moved every frame without a rigidbody is treated as static; the
				// kinematic rigidbody lets the transform move it without physics acting on it.
				if (GetComponent<Rigidbody>() != null)
				{
						GetComponent<Rigidbody>().isKinematic = true;
				}
				else
				{
						Debug.LogError("attach kinematic rigidbody to avoid static collider movement");
				}
		}

		void disableColliderFlags_OnStateChanged(bool anyDisableFlagIsTrue)
		{
				if (mcollider != null)
						mcollider.enabled = !anyDisableFlagIsTrue;
		}

		void LateUpdate()
		{
				// Markers whose renderer is disabled skip all per-frame work, including the
				// map-level check.
				if (IsVisible() == false) return;

				var camera = aux.UnityHelpers.Camera3d;

				if (camera == null)
						return;

				if (camera.orthographic)
				{
						SceneBuilder2 building = SceneBuilder2.Instance;

						if (building != null && building.Clipping && building.IsMapClipping)
						{
								const float eps = 6;
								float currentMapLevel = building.MapClippingLevel;
								float verticalPosition = cachedTransform.position.y;
								// Example: with a clipping level of 10 and eps 6, markers with y
								// strictly between 4 and 16 are visible.
								bool visibleOnMap = currentMapLevel - eps < verticalPosition && verticalPosition < currentMapLevel + eps;

								// The camera-type comparison restarts the animation when switching
								// back to orthographic, because the perspective branch resets
								// lastVisibleOnMap to false.
								if (visibleOnMap != lastVisibleOnMap || camera.orthographic != lastCameraTypeOrtografic)
								{
										// Stops any running animation first, so two coroutines
										// never write the rotation at once.
										if (coroutine != null)
										{
												StopCoroutine(coroutine);
												coroutine = null;
										}

										disableColliderFlags.Set(1, !visibleOnMap, false);

										if (visibleOnMap)
										{
												coroutine = StartCoroutine(AnimateAppearance(true));
										}
										else
										{
												coroutine = StartCoroutine(AnimateAppearance(false));
										}
								}

								lastVisibleOnMap = visibleOnMap;
						}
				}
				else
				{
						// Map clipping does not apply in perspective view, so slot 1 is cleared
						// and map visibility is reset.
						disableColliderFlags.Set(1, false, false);
						lastVisibleOnMap = false;

						if (aux.Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive)
						{
								// The y component is flattened so the marker only yaws toward the
								// camera; a camera straight above or below gives a zero vector,
								// and the facing is then kept.
								Vector3 newForward = camera.transform.position - cachedTransform.position;
								newForward.y = 0;
								if (newForward != Vector3.zero)
										cachedTransform.forward = newForward;
						}
						else
						{
								// Otherwise the marker copies the camera's yaw plus 180 degrees.
								cachedTransform.rotation = Quaternion.Euler(0, 180 + camera.transform.eulerAngles.y, 0);
						}
				}
				lastCameraTypeOrtografic = camera.orthographic;
		}

		/// <summary>
		/// Appearing waits 0.2 seconds, then rotates x from 0 to -90; disappearing rotates from the
		/// current x angle to 90. Both take 0.3 seconds, and the final assignment lands exactly on
		/// the target even when the last frame overshoots.
		/// </summary>
		IEnumerator AnimateAppearance(bool appear)
		{
				if (appear)
				{
						yield return new WaitForSeconds(0.2f);
				}

				float time = 0.3f;
				float fromAngle = appear ? 0 : cachedTransform.rotation.eulerAngles.x;
				float toAngle = appear ? -90 : 90;
				float timeLeft = time;

				while (timeLeft > 0)
				{
						float val = Mathf.Lerp(fromAngle, toAngle, 1 - (timeLeft / time));
						cachedTransform.rotation = Quaternion.Euler(val, 0, 0);
						timeLeft -= Time.deltaTime;
						yield return null;
				}

				cachedTransform.rotation = Quaternion.Euler(toAngle, 0, 0);

				coroutine = null;
		}

		public void SetColor(Color color)
		{
				// Alpha is always forced to 0.5; reading .material gives this renderer its own
				// material instance.
				color.a = 0.5f;
				mRenderer.material.color = color;
		}

		public bool IsVisible()
		{
				return mRenderer.enabled;
		}

		public void DisableGameObject()
		{
				gameObject.SetActive(false);
		}

		public void ToggleVisible(bool visible)
		{
				mRenderer.enabled = visible;
				disableColliderFlags.Set(0, !visible, false);
		}
}
}
