/*
 * The text control is found in Awake and subscribed to in Start, so every change of its value
 * fires OnFilterValueChanged, which SearchRequest relays.
 */
using System;
using UnityEngine;
using ui.text;

/// <summary>Simple search field (iGUI text field): tells when its text changes.</summary>
[RequireComponent(typeof(TextControl))]
public class SimpleFilterViewImpl : MonoBehaviour, FilterView
{
	/// <summary>Fired when the input value changed.</summary>
	public event Action OnFilterValueChanged;

	/// <summary>The input field.</summary>
	public TextControl TextField { get; private set; }

	public void Clear()
	{
		if (TextField != null)
			TextField.Value = string.Empty;
	}

	public bool IsNullOrEmpty()
	{
		// Also true before Awake has found the text control.
		return TextField == null || string.IsNullOrEmpty(TextField.Value);
	}

	protected virtual void Awake()
	{
		TextField = GetComponent<TextControl>();
	}

	protected virtual void Start()
	{
		// Start runs after Awake, so TextField is set; RequireComponent keeps the control on the
		// object.
		TextField.valueChangeCallback += OnChangeCallback;
	}

	/// <summary>Notifies the listeners that input value was changed.</summary>
	protected virtual void OnChangeCallback(TextControl field)
	{
		if (OnFilterValueChanged != null)
			OnFilterValueChanged();
	}
}
