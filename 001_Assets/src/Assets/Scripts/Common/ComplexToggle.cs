/*
 * A two-state toggle built from two clickable elements and two views, with only the view matching
 * _state enabled. A click on either clicker only raises clickCallback with this toggle; the state
 * changes only through SetState or Toggle, so listeners decide whether to flip it.
 */
using System;
using iGUI;
using UnityEngine;
using common = ui.common;

public class ComplexToggle : MonoBehaviour
{
	[SerializeField]
	private ui.common.Element clickerOn;
	
	[SerializeField]
	private ui.common.Element clickerOff;
	
	[SerializeField]
	private iGUIElement viewOn;
	
	[SerializeField]
	private iGUIElement viewOff;
	
	[SerializeField]
	private bool _state;
	
	public ComplexToggle() : base()
	{
	}
	
	
	public event Action<ComplexToggle> clickCallback;
	
	private void Awake()
	{
		clickerOn.clickCallback += OnClick;
		// When one element serves as both clickers, subscribing it twice would raise clickCallback
		// twice per click.
		if (clickerOn != clickerOff)
		{
			clickerOff.clickCallback += OnClick;
		}
	}
	
	
	private void OnClick()
	{
		if (clickCallback != null)
		{
			clickCallback.Invoke(this);
		}
	}
	
	
	/// <summary>
	/// Keeps the views matching _state when it is edited in the inspector.
	/// </summary>
	private void OnValidate()
	{
		if (_state)
		{
			viewOff.setEnabled(false);
			viewOn.setEnabled(true);
		}
		else
		{
			viewOn.setEnabled(false);
			viewOff.setEnabled(true);
		}
	}
	
	
	public bool On
	{
		get
		{
			return _state;
		}
	}
	
	public void SetState(bool on)
	{
		if (_state != on)
		{
			_state = on;
			if (on)
			{
				viewOff.setEnabled(false);
				viewOn.setEnabled(true);
			}
			else
			{
				viewOn.setEnabled(false);
				viewOff.setEnabled(true);
			}
		}
	}
	
	public void Toggle()
	{
		SetState(!_state);
	}
}
