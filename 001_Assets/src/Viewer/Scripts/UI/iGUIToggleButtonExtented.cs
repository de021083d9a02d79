/*
 * A two-state button that flips CurrentState between 0 and 1 on click and restyles itself, using
 * styleData for state 0 and styleData2 for state 1. Every click also raises a "Toggle" event,
 * which is listed by getEventNames and bound to the onToggle actions in afterInit.
 */
using UnityEngine;
using System.Collections.Generic;

public class iGUIToggleButtonExtented : iGUIButtonExtended
{
    static int hash;

	public ButtonStyle styleData2;

	public bool enableClickCallback = true;

	/***
	 * Actions
	 * **/
	public iGUI.iGUIAction[] onToggle = new iGUI.iGUIAction[]{};

	static iGUIToggleButtonExtented()
	{
        // The type-name hash seeds the GUI control id taken in Awake.
        hash = "iGUIToggleButtonExtented".GetHashCode();
    }

	protected override void Awake()
	{
		base.Awake();

        id = GUIUtility.GetControlID(hash, FocusType.Native);

		clickCallback+=clickCallbackImplemetation;

		//Update style
		UpdateStyle();
	}

	int _currentState = 0;

	public int CurrentState
	{
		get
		{
			return _currentState;
		}
		set
		{
			if(_currentState == value) return;

			_currentState = value;

			UpdateStyle();
		}
	}

	[System.NonSerialized]
	[HideInInspector]
	public iGUI.iGUIEventCallback toggleCallback;

	void clickCallbackImplemetation(iGUI.iGUIElement caller)
	{
		// The Toggle event is raised even when enableClickCallback is off; only the state flip is
		// suppressed.
		triggerEvent("Toggle");

		if(!enableClickCallback) return;

		// A state outside 0 or 1, set through CurrentState, is never flipped by clicks.
		if(CurrentState < 0 || 1 < CurrentState) return;

		CurrentState = (CurrentState+1)%2;
	}

    protected override void UpdateStyle()
	{
		// Any state other than 1, including out-of-range ones, uses styleData.
		ButtonStyle currentStyle = (CurrentState == 1 ? styleData2 : styleData);

		UpdateStyle(currentStyle);
	}

	public override List<string> getEventNames()
	{
		base.getEventNames();
		eventNames.Add("Toggle");

		return eventNames;
	}

	protected override void afterInit()
	{
		base.initActions(onToggle);
	}
}
