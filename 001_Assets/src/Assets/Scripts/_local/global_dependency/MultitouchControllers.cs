/*
 * Receives single-finger events from the TouchController base and queues them into began, moved
 * and ended buffers. Once per Update it merges those buffers into the live touchPoints list, then
 * notifies the Gesture components on the same object (ordered by executionID) and the
 * TouchesBegan/Moved/Ended subscribers. OnTouch decides whether to accept each touch. It remembers
 * accepted fingers so their Ended still gets through after the controller becomes inactive. When
 * ProcessThroughHierarchy is set and a gesture recognizes the touch, it stops the event from
 * reaching base.OnTouch. Subclasses narrow ControllerIsActive to the map or sheet screens.
 */
using application.logic;
using aux;
using GameEvents;
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ui.screens;
using UnityEngine;
using FeaturesController = application.logic.FeaturesController;

/// <summary>
/// Active only while the features controller is on the map screen; this replaces the base class's
/// screen rules and its issue-markup check.
/// </summary>
public class MapMultiTouchController : MultiTouchController
{
	public override bool ControllerIsActive()
	{
		return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN;
	}
}

/// <summary>
/// Main touch class 
/// 
/// </summary>
public class MultiTouchController : TouchController
{
	/// <summary>
	/// Raised from OnTouch when touchPoints.Count differs from the last reported value. touchPoints
	/// normally changes during the Update merge, so the new count is usually reported on the next
	/// touch event after the merge.
	/// </summary>
	public event Action<int> OnTouchCountChanged = delegate { };


	/// <summary>
	/// Defines if a overlaping mtc should process touch points itself
	/// or to pass them below to elements in the hierarchy. 
	/// Should be set to true for MTCs which have MTCs as children in hierarchy 
	/// or to work together with the old TouchController type.
	/// </summary>
	public bool ProcessThroughHierarchy = false;
	/// <summary>
	/// Last count sent through OnTouchCountChanged.
	/// </summary>
	private int touchCount = 0;

	private EventHandler<MultiTouchEventArgs> touchesBeganInvoker = null;
	public event EventHandler<MultiTouchEventArgs> TouchesBegan {
		add { touchesBeganInvoker += value; }
		remove { touchesBeganInvoker -= value; }
	}

	private EventHandler<MultiTouchEventArgs> touchesMovedInvoker = null;
	public event EventHandler<MultiTouchEventArgs> TouchesMoved {
		add { touchesMovedInvoker += value; }
		remove { touchesMovedInvoker -= value; }
	}

	private EventHandler<MultiTouchEventArgs> touchesEndedInvoker = null;
	public event EventHandler<MultiTouchEventArgs> TouchesEnded {
		add { touchesEndedInvoker += value; }
		remove { touchesEndedInvoker -= value; }
	}

	private EventHandler<MultiTouchEventArgs> touchesCancelledInvoker = null;
	public event EventHandler<MultiTouchEventArgs> TouchesCancelled {
		add { touchesCancelledInvoker += value; }
		remove { touchesCancelledInvoker -= value; }
	}

	/// <summary>
	/// Finger ids whose Began was accepted and whose Ended or Canceled has not arrived yet.
	/// </summary>
	HashSet<int> touchIds = new HashSet<int>();


	List<Gesture> gestures = new List<Gesture>();

	/// <summary>
	/// Contains all touch provided by the touchinput.
	/// </summary>
	protected List<TouchInput.Touch> touchPoints = new List<TouchInput.Touch>();
	/// <summary>
	/// Maps a finger id to the touch instance stored in touchPoints; ended touches are removed from
	/// touchPoints by that same instance.
	/// </summary>
	private Dictionary<int, TouchInput.Touch> idToTouch = new Dictionary<int, TouchInput.Touch>();
	/// <summary>
	/// Buffers filled from OnTouch and drained in UpdateTouchPoints, each under a lock on itself.
	/// The moved buffer is keyed by finger id, so only the latest move per finger survives until
	/// the next merge.
	/// </summary>
	List<TouchInput.Touch> touchesBegan = new List<TouchInput.Touch>();
	Dictionary<int, TouchInput.Touch> touchesMoved = new Dictionary<int, TouchInput.Touch>();
	List<TouchInput.Touch> touchesEnded = new List<TouchInput.Touch>();

	/// <summary>
	/// Scratch list rebuilt on each updateMoved call.
	/// </summary>
	List<TouchInput.Touch> reallyMoved = new List<TouchInput.Touch>();

	Gesture activeGesture;

	/// <summary>
	/// Screen dpi times 0.3937; for example, 160 dpi gives about 63 dots per centimetre.
	/// </summary>
	public static float DotsPerCentimeter { get { return Screen.dpi * CM_TO_INCH; } }

	#region private static fields
	private static float dpi = 72;

	public const float CM_TO_INCH = 0.39370078f;
	public const float INCH_TO_CM = 2.54f;
	#endregion


	#region Controller Configuration

	/// <summary>
	/// This method defines the condition where a controller needs to process touches.
	/// </summary>
	/// <returns>true if touch processing is allowed</returns>
	virtual public bool ControllerIsActive()
	{
		// An open issue-markup panel blocks touch processing on every screen.
		if (Singleton<GUICreateIssueMarkup>.Instance.Visible)
			return false;

		switch (Singleton<FeaturesController>.Instance.CurrentState)
		{
			case ScreensEnum.SCENE_SCREEN:
				return !Singleton<SceneScreen>.Instance.OpenedWithScreenshot();
			case ScreensEnum.RULER_SCREEN:
			case ScreensEnum.SECTION_CUT:
			case ScreensEnum.TRACK_RECORDER_SCREEN:
				return true;
			default:
				return false;
		}
	}

	#endregion

	#region TouchController processing


	protected override void OnTouch(TouchEvent e)
	{
		bool isActive = ControllerIsActive();

		// While the ruler or a section tool is being dragged, the controller counts as inactive,
		// so only the Ended of an already tracked finger is processed.
		if ((Singleton<Ruler>.Instance.IsActive() && Singleton<Ruler>.Instance.IsDragging())|| 
			(Singleton<SectionCut>.Instance.IsDragging() || Singleton<SectionCube>.Instance.IsDragging()))
		{
			isActive = false;
		}

		TouchInput.Touch touch = e.touch;
		// When inactive, only an Ended for a tracked finger passes, so a finger lifted after
		// deactivation is still removed from touchIds and touchPoints; Canceled does not pass
		// here.
		if (!isActive)
		{
			if (touch.phase != TouchPhase.Ended)
			{
				return;
			}
			else
			{
				if (!touchIds.Contains(touch.fingerId))
				{
					return;
				}
			}
		}

		// Only Began and Stationary must lie inside the touched rect; a Moved touch that leaves
		// the rect keeps being processed.
		if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Stationary)
		{
			if (!IsInTouchedRect(touch.position))
			{
				return;
			}
		}

		bool eaten = false;
		switch (touch.phase)
		{
			case TouchPhase.Began:
				// A Began for a finger still tracked means its end was never seen. The stale touch
				// is queued as ended and flushed at once, so the new touch can take its place.
				if (touchIds.Contains(touch.fingerId))
				{
					if (idToTouch.ContainsKey(touch.fingerId))
					{
						touchesEnded.Add(idToTouch[touch.fingerId]);

						updateEnded();
					}
				}
				else
				{
					touchIds.Add(touch.fingerId);
				}
				eaten = OnBeganTouch(touch);
				break;
			case TouchPhase.Canceled:
			case TouchPhase.Ended:
				// Ended and Canceled leave eaten false, so they are always forwarded to
				// base.OnTouch.
				if (touchIds.Contains(touch.fingerId))
				{
					touchIds.Remove(touch.fingerId);
					OnEndedTouch(touch);
				}
				break;
			case TouchPhase.Moved:
			case TouchPhase.Stationary:
				eaten = OnMovedTouch(touch);
				break;
		}

		if (touchCount != touchPoints.Count)
		{
			touchCount = touchPoints.Count;
			OnTouchCountChanged(touchCount);
		}

		// A gesture recognized the touch, so it is consumed here instead of being forwarded.
		if (ProcessThroughHierarchy && eaten)
		{
			return;
		}
		base.OnTouch(e);
	}

	#region DEBUG
	/// <summary>
	/// Debug helper that logs the sizes of the internal collections.
	/// </summary>
	void LogStatus(string header)
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine(header);
		sb.AppendLine(string.Format("TouchPoints count: {0} ", touchPoints.Count));
		sb.AppendLine(string.Format("idToTouch count: {0} ", idToTouch.Count));
		sb.AppendLine(string.Format("touchesBegan count: {0} ", touchesBegan.Count));
		sb.AppendLine(string.Format("touchesMoved count: {0} ", touchesMoved.Count));
		sb.AppendLine(string.Format("touchesEnded count: {0} ", touchesEnded.Count));
		Debug.Log(sb.ToString());
	}
	#endregion

	#endregion

	#region UNITY

	protected override void Start()
	{
		base.Start();

		// Gestures run in ascending executionID; RecognizeTouches stops at the first one that
		// matches.
		gestures = base.GetComponents<Gesture>().OrderBy(o => o.executionID).ToList();
	}

	protected override void Update()
	{
		base.Update();
		UpdateTouchPoints();
	}

	/// <summary>
	/// Private method to merge TouchEvents in blocks form the event thread
	/// </summary>
	private void UpdateTouchPoints()
	{
		bool changes;
		// The buffers drain in began, moved, ended order, so a finger that began and ended within
		// one frame is added and then removed, and gestures see its Began before its Ended.
		lock (touchesBegan) { changes = updateBegan(); }
		lock (touchesMoved) { changes = updateMoved() || changes; }
		lock (touchesEnded) { changes = updateEnded() || changes; }
	}

	/// <summary>
	/// Adds each new touch to touchPoints and replaces any idToTouch entry for that finger.
	/// Gestures and subscribers get copies of the list because the buffer is cleared right
	/// afterwards. Returns true when anything was merged.
	/// </summary>
	private bool updateBegan()
	{
		if (touchesBegan.Count > 0)
		{
			foreach (TouchInput.Touch t in touchesBegan)
			{
				touchPoints.Add(t);
				TouchInput.Touch touch;
				if (idToTouch.TryGetValue(t.fingerId, out touch))
				{
					idToTouch[t.fingerId] = t;
				}
				else
				{
					idToTouch.Add(t.fingerId, t);
				}
			}
			GesturesTouchesBegan(new List<TouchInput.Touch>(touchesBegan));

			if (touchesBeganInvoker != null)
			{
				touchesBeganInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchesBegan)));
			}
			touchesBegan.Clear();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Copies each queued position onto the tracked touch instance itself, so idToTouch sees the
	/// update too. Gestures are called only if some position really changed, and they receive the
	/// whole touchPoints list. For example, with two fingers down and only one moved, both touches
	/// are passed. TouchesMoved subscribers are called whenever any move was queued.
	/// </summary>
	private bool updateMoved()
	{
		if (touchesMoved.Count > 0)
		{
			reallyMoved.Clear();
			foreach (TouchInput.Touch touch in touchPoints)
			{
				if (touchesMoved.ContainsKey(touch.fingerId))
				{
					Vector2 position = touchesMoved[touch.fingerId].Position;
					// Stationary events arrive here with an unchanged position and are filtered
					// out.
					if (position != touch.Position)
					{
						touch.Position = position;
						reallyMoved.Add(touch);
					}
				}
				if (touchesBegan.Contains(touch))
				{
					reallyMoved.Add(touch);
				}
			}
			if (reallyMoved.Count > 0)
			{
				GesturesTouchesMoved(new List<TouchInput.Touch>(touchPoints));
			}

			if (touchesMovedInvoker != null)
			{
				touchesMovedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchPoints)));
			}

			touchesMoved.Clear();
			return touchPoints.Count > 0;
		}
		return false;
	}

	/// <summary>
	/// Drops each ended touch from idToTouch and touchPoints, then reports the batch.
	/// </summary>
	private bool updateEnded()
	{
		if (touchesEnded.Count > 0)
		{
			foreach (TouchInput.Touch touch in touchesEnded)
			{
				idToTouch.Remove(touch.fingerId);
				touchPoints.Remove(touch);
			}
			GesturesTouchesEnded(new List<TouchInput.Touch>(touchesEnded));

			if (touchesEndedInvoker != null)
			{
				touchesEndedInvoker(this, new MultiTouchEventArgs(new List<TouchInput.Touch>(touchesEnded)));
			}

			touchesEnded.Clear();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Queues the touch, then returns whether any gesture recognizes the buffered began touches;
	/// OnTouch uses that result as eaten.
	/// </summary>
	private bool OnBeganTouch(TouchInput.Touch touch)
	{
		lock (touchesBegan)
		{
			touchesBegan.Add(touch);
			if (RecognizeTouches(touchesBegan))
			{
				return true;
			}
			return false;
		}
	}

	private void OnStationaryTouch(TouchInput.Touch touch)
	{
	}

	/// <summary>
	/// Keeps only the latest event per finger. Recognition is tested against the merged
	/// touchPoints, not against the buffered moves.
	/// </summary>
	private bool OnMovedTouch(TouchInput.Touch touch)
	{
		lock (touchesMoved)
		{
			TouchInput.Touch trackedTouch;
			if (touchesMoved.TryGetValue(touch.fingerId, out trackedTouch))
			{
				touchesMoved[touch.fingerId] = touch;
			}
			else
			{
				touchesMoved.Add(touch.fingerId, touch);
			}

			if (RecognizeTouches(touchPoints))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Looks up the tracked instance so that the later touchPoints.Remove matches it. A finger that
	/// began and ended before the next merge is found in touchesBegan instead. If it is found in
	/// neither place, nothing is queued.
	/// </summary>
	private bool OnEndedTouch(TouchInput.Touch endedTouch)
	{
		lock (touchesEnded)
		{
			TouchInput.Touch touch;
			if (!idToTouch.TryGetValue(endedTouch.fingerId, out touch))
			{
				foreach (TouchInput.Touch t in touchesBegan)
				{
					if (t.fingerId == endedTouch.fingerId)
					{
						touch = t;
						break;
					}
				}
				if (touch == null)
				{
					return false;
				}
			}
			touchesEnded.Add(touch);

			if (RecognizeTouches(touchesEnded))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Returns true as soon as any gesture, in execution order, recognizes the list.
	/// </summary>
	private bool RecognizeTouches(List<TouchInput.Touch> touches)
	{
		foreach (var gesture in gestures)
		{
			if (gesture.IsRecognized(touches))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Unlike RecognizeTouches, this calls every gesture that recognizes the touches, not just the
	/// first.
	/// </summary>
	private bool GesturesTouchesBegan(List<TouchInput.Touch> touches)
	{
		foreach (var gesture in gestures)
		{
			if (gesture.IsRecognized(touches) == false)
				continue;
			gesture.TouchesBegan(touches);
		}
		return false;
	}

	private bool GesturesTouchesMoved(List<TouchInput.Touch> touches)
	{
		foreach (var gesture in gestures)
		{
			if (gesture.IsRecognized(touches) == false)
				continue;
			gesture.TouchesMoved(touches);
		}
		return false;
	}

	/// <summary>
	/// Every gesture receives ended touches, whether or not it recognizes them.
	/// </summary>
	private bool GesturesTouchesEnded(List<TouchInput.Touch> touches)
	{
		foreach (var gesture in gestures)
		{
			gesture.TouchesEnded(touches);
		}
		return true;
	}
	#endregion
}

/// <summary>
/// Takes touches in the cases the base controller refuses: when issue markup is visible or when the
/// scene was opened with a screenshot, on any screen. It also takes them on the full sheet view.
/// </summary>
public class SheetsMultiTouchController : MultiTouchController
{
	public override bool ControllerIsActive()
	{
		return (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN) 
			|| Singleton<SceneScreen>.Instance.OpenedWithScreenshot() 
			|| Singleton<GUICreateIssueMarkup>.Instance.Visible;
	}
}
