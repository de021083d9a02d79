/*
 * Turns mouse, wheel and touch input into gestures (hover, press, click, double click, drag, wheel
 * zoom, pinch zoom) and offers each one to a list of IGestureHandler objects. Update runs every
 * frame while the system is active and has handlers. It merges all touches into one pointer and
 * drives a state machine built from mouseIsDown, waitingForDoubleClick, waitingForDoubleClickUp
 * and drag. ConsumeGesture asks the handlers from last to first and stops at the first that
 * returns true. Refresh replaces the handlers and resets all gesture state.
 */
using UnityEngine;

using System.Collections.Generic;
using System;

public class GestureSystem : MonoBehaviour
{
	/// <summary>
	/// Squared pixel distance allowed between the two presses of a double click: 324 (18 px) while
	/// any finger is down, otherwise 25 (5 px).
	/// </summary>
	float doubleClickThresholdSqr
	{
		get
		{
			return Input.touchCount > 0 ? 324f : sqrDragThreshold;
		}
	}
	/// <summary>
	/// A release within 0.15 s of the press starts waiting for a second click; a slower release
	/// sends Click at once.
	/// </summary>
	const float fistClickOfDoubleClickInterval = 0.15f;
	const float doubleClickInterval = 0.35f;
	const float sqrDragThreshold = 25f;

	float firstClickTime;
	bool mouseIsDown = false;
	bool waitingForDoubleClick = false;
	bool waitingForDoubleClickUp = false;
	Vector2 lastMouseDownPos = Vector2.zero;
	Vector2 lastMousePos = Vector2.zero;
	bool drag = false;

	bool _IsActive = false;

	int lastTouchCount = 0;

	struct Touch2Value
	{
		public Touch touch;
		public float value;

		public Touch2Value(Touch touch, float value)
		{
			this.touch = touch;
			this.value = value;
		}
	}	

	List<IGestureHandler> handlers = new List<IGestureHandler>();

	int handleDragIndx = -1;
	/// <summary>
	/// Index of the handler whose BlockMouseDown accepted the latest press; while it is 0 or more,
	/// Press and the single Click for that press are not sent.
	/// </summary>
	int blockerIndx = -1;
	
	public bool IsActive
	{
		get
		{
			return _IsActive;
		}

		private set
		{
			_IsActive = value;
		}
	}

	/// <summary>
	/// Only clears ZoomSheetsHandler's link when it still points at this system, so deactivating
	/// one system cannot unregister another.
	/// </summary>
	public void SetActive(bool active)
	{
		IsActive = active;
		if (TouchInput.TouchablePlatform)
		{
			ZoomSheetsHandler instance = aux.Singleton<ZoomSheetsHandler>.Instance;
			if (instance != null)
			{ 
				if (IsActive)
				{
					instance.gestureSystem = this;
				}
				else if (instance.gestureSystem == this)
				{
					instance.gestureSystem = null;
				}
			}
		}
	}

	public void Clear()
	{
		mouseIsDown = false;
		waitingForDoubleClick = false;
		waitingForDoubleClickUp = false;

		// FinishDrag runs before the list is emptied, so the handler holding the drag can still be
		// reached by its index.
		FinishDrag();

		handlers.Clear();
	}

	public void Refresh(List<IGestureHandler> newHandlers)
	{
		Clear();
		handlers = new List<IGestureHandler>(newHandlers);
	}

	public void ZoomTablet(float delta, Vector2 center)
	{ 
		if (!IsActive || handlers.Count == 0)
		{ 
			return;
		}
		// A pinch cancels any pending single or double click.
		waitingForDoubleClick = false;
		waitingForDoubleClickUp = false;

		center.y = Screen.height - center.y;
		ConsumeGesture(h => h.ZoomGesture(center, delta));
	}

	void FinishDrag()
	{
		if (drag && handleDragIndx >= 0 && handlers.Count > handleDragIndx)
		{
			handlers[handleDragIndx].FinishDrag();
		}

		drag = false;
	}

	void Update()
	{
		if (!IsActive || handlers.Count == 0)
		{
			return;
		}

		Vector2 mouse = Input.mousePosition;

		if (TouchInput.TouchablePlatform && Input.touches.Length > 0)
		{
			// Averages all touches, e.g. fingers at (100,100) and (200,300) give (150,200).
			mouse = Vector2.zero;
			for (int i = 0; i < Input.touches.Length; ++i)
			{
				mouse = mouse + Input.touches[i].position;
			}
			mouse /= Input.touches.Length;
		}
		
		#region Mouse wheel
		float mouseScroll = Input.GetAxis("Mouse ScrollWheel");
		
		if (Mathf.Approximately(mouseScroll, 0f))
		{
			mouseScroll = Input.mouseScrollDelta.y * 0.1f;
		}

		if (!Mathf.Approximately(mouseScroll, 0f))
		{
			ConsumeGesture(h => h.ZoomWheel(mouse, mouseScroll));
		}
		# endregion

		#region Click
		// A held-back first click becomes a single Click at the first press position once 0.35 s
		// pass or the pointer leaves the threshold.
		if (waitingForDoubleClick)
		{ 
			bool flag = (Time.time - firstClickTime) < doubleClickInterval && ((Vector2)mouse - lastMouseDownPos).sqrMagnitude < doubleClickThresholdSqr;
			if (!flag)
			{
				waitingForDoubleClick = false;
				ConsumeGesture(h => h.Click(lastMouseDownPos));
			}
		}
		#endregion

		#region Mouse down
		if (Input.GetMouseButtonDown(0))
		{ 
			lastMouseDownPos = mouse;
			mouseIsDown = true;

			blockerIndx = ConsumeGesture(h => h.BlockMouseDown(lastMousePos));
			// A press while a first click is pending becomes the second half of a double click,
			// decided on release.
			if (waitingForDoubleClick)
			{
				waitingForDoubleClick = false;
				waitingForDoubleClickUp = true;
			}
			else if (blockerIndx < 0)
			{
				firstClickTime = Time.time;
				ConsumeGesture(h => h.Press(mouse));
			}
		}
		#endregion

		#region Hover
		if (!mouseIsDown)
		{
			ConsumeGesture(h => h.Hover(mouse));
		}
		#endregion

		#region Drag
		// Drag advances only when the touch count matches the previous frame, because adding or
		// lifting a finger makes the averaged pointer jump.
		bool sameTouchCount = lastTouchCount == Input.touchCount;
		if (mouseIsDown && Input.GetMouseButton(0) && sameTouchCount)
		{ 
			bool prevDrag = drag;
			Vector2 mouseDelta = (Vector2)mouse - lastMouseDownPos;
			if (!drag && mouseDelta.sqrMagnitude > sqrDragThreshold)
			{
				drag = true;
				// The first drag offset is measured from the press point, not from the previous
				// frame.
				lastMousePos = lastMouseDownPos;
				handleDragIndx = -1;
			}

			if (drag)
			{ 
				Vector2 offset = (Vector2)mouse - lastMousePos;
				if (!prevDrag)
				{ 
					// Later frames call the accepting handler directly; if none accepted, nothing
					// more is sent for this drag.
					handleDragIndx = ConsumeGesture(h => h.DragStart(lastMousePos, offset));
				}
				else if (handleDragIndx >= 0)
				{ 
					handlers[handleDragIndx].Drag(lastMousePos, offset);
				}
			}
		}
		#endregion

		#region Mouse up
		if (mouseIsDown && Input.GetMouseButtonUp(0))
		{ 
			if (waitingForDoubleClickUp)
			{
				waitingForDoubleClickUp = false;
				if (!drag && (Time.time - firstClickTime) < doubleClickInterval)
				{
					ConsumeGesture(h => h.DoubleClick(mouse));
				}
			}
			else if (!waitingForDoubleClick && !drag)
			{
				// Example: a press at 1.00 s and a release at 1.10 s wait for a second press,
				// while a release at 1.20 s sends Click unless the press was blocked.
				if (Time.time - firstClickTime < fistClickOfDoubleClickInterval)
				{
					waitingForDoubleClick = true;
				}
				else if (blockerIndx < 0)
				{
					ConsumeGesture(h => h.Click(lastMouseDownPos));
				}
			}
			mouseIsDown = false;

			FinishDrag();
		}
		#endregion

		lastTouchCount = Input.touchCount;
		lastMousePos = mouse;
	}

	// returns index of consumed event
	int ConsumeGesture(Func<IGestureHandler, bool> gesture)
	{
		for (int i = handlers.Count - 1; i >= 0; --i)
		{
			IGestureHandler h = handlers[i];
			if (h == null)
			{ 
				continue;
			}

			if (gesture(h))
			{ 
				return i;
			}
		}
		return -1;
	}


}
