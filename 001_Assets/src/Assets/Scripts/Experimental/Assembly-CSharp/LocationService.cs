/*
 * Starts device location tracking, keeps the latest fix, and maps that fix to a scene position
 * relative to a reference location. StartTrackingLocation runs a coroutine that waits up to twenty
 * one-second steps for the service to leave Initializing, then reports success or failure through
 * the callback. After a successful start, Update refreshes the stored fix every frame while the
 * service is running. GetDeviceLocationOnScene scales the degree difference by the size of the
 * SceneBuilder2 bounding box, and OnGUI draws that size and the current coordinates as labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LocationService : MonoBehaviour
{
		/// <summary>
		/// Written only by StartTracking on success and by Update while the service is Running.
		/// </summary>
		private LocationPosition location;

		public void StartTrackingLocation(Action<bool> onTrackingStarted)
		{
				print("StartTrackingLocation");
				StartCoroutine(StartTracking(onTrackingStarted));
		}

		public void EndTrackingLocation()
		{
				print("EndTrackingLocation");
				if (Input.location.status == LocationServiceStatus.Running)
				{
						Input.location.Stop();
				}
		}

		/// <summary>
		/// Each axis divides the scene extent by 360 to get units per degree, then multiplies by
		/// the reference-minus-device difference. Example: a scene z size of 720 gives 2 units per
		/// degree, so a reference longitude 3 degrees above the device's gives z = 6. Latitude maps
		/// to x, longitude to z, and y stays 0.
		/// </summary>
		public Vector3 GetDeviceLocationOnScene(LocationPosition sceneCenterLocation)
		{
				Vector3 position = new Vector3();

				Vector3 sceneSize = GetSceneSize();
				double locationPixel = sceneSize.z / 360.0;
				double latitudePixel = sceneSize.x / 360.0;

				// Left as a zero vector, so the result is measured from the world origin.
				Vector3 sceneCenter = new Vector3();

				double z = (sceneCenterLocation.Longtitude - location.Longtitude) * locationPixel + sceneCenter.z;
				double x = (sceneCenterLocation.Latitude - location.Latitude) * latitudePixel + sceneCenter.x;

				position.x = (float)x;
				position.z = (float)z;

				return position;
    }

    /// <summary>
    /// Returns zero when no scene is open or no BVH exists, and GetDeviceLocationOnScene then
    /// returns the origin.
    /// </summary>
    private Vector3 GetSceneSize()
    {
				if (SceneBuilder2.Instance==null || SceneBuilder2.Instance.IsOpened==false )
						return Vector3.zero;
				SceneBuilder2.QuantizedBvh bvh = SceneBuilder2.Instance.GetBvhObjects();
				if (bvh==null)
						return Vector3.zero;
				Vector3 min = bvh.m_bvhAabbMin;
				Vector3 max = bvh.m_bvhAabbMax;
				return (max - min);
		}

		private IEnumerator StartTracking(Action<bool> onTrackingStarted)
		{
				if (!Input.location.isEnabledByUser)
				{
						if (onTrackingStarted != null)
								onTrackingStarted(false);
						yield break;
				}

				// Desired accuracy and update distance are both 1 metre, following Unity's
				// Start(accuracy, distance) order.
				Input.location.Start(1.0f, 1.0f);

				// Allows up to 20 one-second waits; a service still Initializing after them leaves
				// maxWait at 0, which takes the timeout branch.
				int maxWait = 20;
				while (Input.location.status == LocationServiceStatus.Initializing && maxWait > 0)
				{
						yield return new WaitForSeconds(1);
						maxWait--;
				}

				if (maxWait < 1)
				{
						print("Timed out");
						if (onTrackingStarted != null)
								onTrackingStarted(false);
						yield break;
				}

				if (Input.location.status == LocationServiceStatus.Failed)
				{
						print("Unable to determine device location");
						if (onTrackingStarted != null)
								onTrackingStarted(false);
						yield break;
				}

				location = new LocationPosition(Input.location.lastData);

				if (onTrackingStarted != null)
						onTrackingStarted(true);
		}

		/// <summary>
		/// Polling every frame keeps the stored fix current without any further callback.
		/// </summary>
		void Update()
		{
				if (Input.location.status != LocationServiceStatus.Running)
				{
						return;
				}
				location = new LocationPosition(Input.location.lastData);
		}

		void OnGUI()
		{
				if (Input.location.status != LocationServiceStatus.Running)
						return;
				Vector2 center = new Vector2(Screen.width / 2, Screen.height / 2);

				Vector3 sceneSize = GetSceneSize();
				GUI.Label(new Rect(center.x, center.y - 150, 200, 20), "sceneSize z: " + sceneSize.z);
				GUI.Label(new Rect(center.x, center.y - 120, 200, 20), "sceneSize x: " + sceneSize.x);
				GUI.Label(new Rect(center.x, center.y - 90, 200, 20), "sceneSize y: " + sceneSize.y);
				GUI.Label(new Rect(center.x, center.y - 60, 200, 20), "Lat: " + location.Latitude);
				GUI.Label(new Rect(center.x, center.y - 30, 200, 20), "Long: " + location.Longtitude);
		}
}
