/*
 * An IMGUI-drawn clickable area for iGUI that turns mouse or touch input into click and
 * double-click events. customDraw captures the control on mouse down through
 * FocusManager.HotControl and fires on mouse up inside the area. When ProccessCkickOnMouseDown is
 * set, it fires straight away on mouse down instead. ProcessClick tells single from double clicks
 * by timing for the mouse or by tap count for touch, and raises the named event, the callback and
 * the serialized actions in that order. Passive areas ignore presses and report passive or active
 * changes through callbacks.
 */
using UnityEngine;
using System.Collections.Generic;
using iGUI;

public class iGUIAreaButton : iGUICustomElement 
{
	[System.NonSerialized, HideInInspector]
	public iGUI.iGUIEventCallback onBecomePassiveCallback;
	[System.NonSerialized, HideInInspector]
	public iGUI.iGUIEventCallback onActivatedCallback;
	[System.NonSerialized, HideInInspector]
	public iGUI.iGUIEventCallback onHot;
	[System.NonSerialized, HideInInspector]
	public iGUI.iGUIEventCallback onMouseUp;

	[SerializeField]
	protected bool _passive = false;
	public iGUIAction[] onClick;
	public iGUIAction[] onDoubleClick;
	[System.NonSerialized, HideInInspector]
	public iGUIEventCallback clickCallback;
	[System.NonSerialized, HideInInspector]
	public iGUIEventCallback doubleClickCallback;
	
	/// <summary>
	/// Hint passed to GUIUtility.GetControlID for every area button.
	/// </summary>
	private static int hash = "iGUIAreaButton".GetHashCode();
	protected int id;
	private float lastClickTime = 0;
	private float clickBetweenTime = 0.3f; //double click time (sec)
	
	public GUIStyle style;
	public KeyCode hotKey = KeyCode.None;

	public bool ProccessCkickOnMouseDown = false;

	/// <summary>
	/// Where the area was on mouse down; mouse up counts a click only if it hasn't moved.
	/// </summary>
	private Vector2 lastClickRectPost = Vector2.zero;
	
	protected virtual void Awake()
	{
		id = GUIUtility.GetControlID(hash, FocusType.Native);
	}
	
	public bool Passive
	{
		get
		{
			return _passive;
		}
		set
		{
			// The callbacks fire only on a real change.
			if(_passive == value)
			{
				return;
			}
			_passive = value;
			if(_passive)
			{
				if(onBecomePassiveCallback != null)
				{
					onBecomePassiveCallback(this);
				}
			}
			else
			{
				if(onActivatedCallback != null)
				{
					onActivatedCallback(this);
				}
			}
		}
	}
	
	private bool Active
	{
		get
		{
			return !_passive;
		}
	}
	
	private bool IsMouseOver
	{
		get
		{
			return iGUIRoot.mouseOverElement == this;
		}
	}
	
	protected override void afterInit()
	{
		base.initActions(onClick);
		base.initActions(onDoubleClick);
	}
	
	public override List<string> getEventNames ()
	{
		var list = base.getEventNames();
		list.Add("Click");
		list.Add("DoubleClick");
		return eventNames;
	}
	
	public override void onCreate()
	{
		base.onCreate();
		style = getCopyStyle("button");
	}
	
	protected override void customDraw ()
	{
		// Requested on every draw call, so the ID stays consistent across the events of a GUI
		// pass.
		id = GUIUtility.GetControlID(hash, FocusType.Native);
		EventType evType = e.GetTypeForControl(id);
		Vector2 mousePos = iGUIRoot.mainEventMousePosition;
		var absRect = this.getAbsoluteRect();
		switch (evType)
		{
		case EventType.mouseDown:
			if(!Active)
				break;
			if(!absRect.Contains(mousePos))
				break;

			// Fires at once and takes no hot control, so the later mouse up is ignored here.
			if(ProccessCkickOnMouseDown)
			{
				aux.Singleton<ui.common.FocusManager>.Instance.HotControl = 0;
				ProcessClick();
			}
			else
			{
				// Otherwise the area takes the hot control and waits for mouse up.
				lastClickRectPost = this.getAbsoluteRect().position;
				aux.Singleton<ui.common.FocusManager>.Instance.HotControl = id;
				if(onHot != null)
				{
					onHot(this);
				}
			}
			break;
			
		case EventType.mouseUp:
			// Only the area that took the press handles its release, and it then gives the hot
			// control back.
			if(aux.Singleton<ui.common.FocusManager>.Instance.HotControl != id)
				break;
			aux.Singleton<ui.common.FocusManager>.Instance.HotControl = 0;
			// Released outside the area or while passive: no click, but onMouseUp still fires.
			if(!Active || !absRect.Contains(mousePos))
			{
				if(onMouseUp != null)
				{
					onMouseUp(this);
				}
			}
			else
			{
				var newRectPos = this.getAbsoluteRect().position;
				// A click counts only if the area hasn't moved between press and release. For
				// example, a list that scrolled under the pointer drops the click.
				if(Mathf.Approximately(lastClickRectPost.x, newRectPos.x) && Mathf.Approximately(lastClickRectPost.y, newRectPos.y))
				{
					ProcessClick();
				}
				if(onMouseUp != null)
				{
					onMouseUp(this);
				}
			}
			break;
			
		case EventType.Repaint:
			style.Draw(rect, label, id);
			break;
		}
	}	

	private void ProcessClick()
	{
		// Mouse path, used when no touches are active or Win7TouchInput exists.
		if (TouchInput.touchCount < 1 || Win7TouchInput.IsExist)
		{
			// A second click within clickBetweenTime becomes a double click. For example, clicks
			// at 5.0 s and 5.2 s are 0.2 s apart, which is within 0.3 s.
			if (Time.realtimeSinceStartup - lastClickTime <= clickBetweenTime)
			{
				// Pushes the last time far back so a third quick click counts as a single click
				// again: at 5.4 s the gap is 15.4 s.
				lastClickTime = -10.0F;
				
				executeEvent("DoubleClick");
				if (doubleClickCallback != null)
				{
					doubleClickCallback(this);
				}
				executeActions(onDoubleClick);
			}
			else
			{
				executeEvent("Click");
				if (clickCallback != null)
				{
					clickCallback(this);
				}
				executeActions(onClick);
				// Only single clicks start a new double-click window.
				lastClickTime = Time.realtimeSinceStartup;
			}
		}
		else
		{
			TouchInput.Touch touch;
			// The touch path relies on the touch's own tap count instead of timing.
			if (iGUIHelper.Touch(out touch) && touch.tapCount != 2)
			{
				executeEvent("Click");
				if (clickCallback != null)
				{
					clickCallback(this);
				}			
				executeActions(onClick);
			}
			else
			{
				executeEvent("DoubleClick");
				if (doubleClickCallback != null)
				{
					doubleClickCallback(this);
				}
				executeActions(onDoubleClick);
			}
		}
		
	}
}
