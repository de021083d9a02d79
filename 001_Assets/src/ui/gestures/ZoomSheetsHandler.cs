/*
 * Each frame that exactly two fingers touch, passes GestureSystem.ZoomTablet the relative change
 * in their distance.
 */
using UnityEngine;

/// <summary>
/// Pinch zoom on a touch screen: two fingers moving apart or together zoom through the gesture system that is
/// active (GestureSystem.SetActive hands itself over), by the change of their distance since the last frame.
/// </summary>
public class ZoomSheetsHandler : MonoBehaviour
{
	public GestureSystem gestureSystem;

	private float lastDistance = -1f;

	void Update()
	{
		if (gestureSystem == null || Input.touchCount != 2)
		{
			lastDistance = -1f;
			return;
		}

		Touch first = Input.GetTouch(0);
		Touch second = Input.GetTouch(1);
		float distance = Vector2.Distance(first.position, second.position);
		if (lastDistance > 0f && distance > 0f)
			gestureSystem.ZoomTablet(distance / lastDistance - 1f, (first.position + second.position) * 0.5f);
		lastDistance = distance;
	}
}
