/*
 * Runs a small per-frame gesture state machine over one pointer: the first touch when any finger
 * is down, else the left mouse button. A press that moves more than moveTolerance pixels is
 * dropped, and one still down after holdTime fires HoldTap. A release is either matched with a
 * pending tap as a double tap, or kept pending until it becomes a single tap.
 */
using System;
using UnityEngine;

/// <summary>
/// Tells the scene of taps on it (the first touch, or the left mouse button): a single tap, a double tap (two
/// taps within doubleTapTime) and a hold (pressed longer than holdTime without moving), each with the screen position.
/// A single tap is told once the double-tap time has passed without a second tap.
/// </summary>
public class InteractiveProvider : MonoBehaviour
{
	public event Action<Vector3> SingleTap;
	public event Action<Vector3> DoubleTap;
	public event Action<Vector3> HoldTap;

	public float doubleTapTime = 0.3f;
	public float holdTime = 0.8f;
	public float moveTolerance = 10f;

	private bool pressed, held;
	private float pressTime, lastTapTime = float.MinValue;
	private Vector3 pressPosition, tapPosition;
	private bool tapPending;

	private void Update()
	{
		bool down, up, isPressed;
		Vector3 position;
		if (TouchInput.touchCount > 0)
		{
			var touch = TouchInput.GetTouch(0);
			position = touch.position;
			down = touch.phase == TouchPhase.Began;
			up = touch.phase == TouchPhase.Ended;
			isPressed = !up && touch.phase != TouchPhase.Canceled;
		}
		else
		{
			position = Input.mousePosition;
			down = Input.GetMouseButtonDown(0);
			up = Input.GetMouseButtonUp(0);
			isPressed = Input.GetMouseButton(0);
		}

		float now = Time.time;
		if (down)
		{
			pressed = true;
			held = false;
			pressTime = now;
			pressPosition = position;
		}
		// Once cleared it stays cleared until the next press, so returning within 10 pixels does
		// not make it a tap again.
		if (pressed && (position - pressPosition).magnitude > moveTolerance)
			pressed = false;	// a drag, not a tap
		// With the default 0.8 s, a press at t=2.0 fires HoldTap on the first frame at or after
		// 2.8. held then keeps the release from counting as a tap, and any pending tap is dropped.
		if (pressed && !held && isPressed && now - pressTime >= holdTime)
		{
			held = true;
			tapPending = false;
			if (HoldTap != null) HoldTap(pressPosition);
		}
		if (up && pressed && !held)
		{
			// Example with 0.3 s: a tap released at 1.0 and another at 1.2 gives DoubleTap. A
			// second tap at 1.4 finds the first already sent as a single tap and starts a new
			// pending one.
			if (tapPending && now - lastTapTime <= doubleTapTime)
			{
				tapPending = false;
				if (DoubleTap != null) DoubleTap(position);
			}
			else
			{
				tapPending = true;
				lastTapTime = now;
				tapPosition = position;
			}
		}
		if (up)
			pressed = false;
		// Checked after the release handling, so on the frame a tap is recorded the gap is zero
		// and nothing fires yet.
		if (tapPending && now - lastTapTime > doubleTapTime)
		{
			tapPending = false;
			if (SingleTap != null) SingleTap(tapPosition);
		}
	}
}
