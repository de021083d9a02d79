/*
 * Header bar for a marker filter list. Awake wires the edit, clear and two done buttons to the
 * onEdit, onClear and onDone events, and each event fires only when something has subscribed.
 * ToggleView switches between the edit container and the clear-and-done container, so exactly one
 * of them is enabled at a time. SetCaption and SetSelectedCount update optional elements and do
 * nothing when those are unassigned.
 */
using System;
using iGUI;
using iGUILayouts;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public class MarkerFilterHeader : MonoBehaviour
{
	[NonSerialized]
	public iGUIElement container;

	[SerializeField] private iGUIElementController editButton;
	[SerializeField] private Element				clearButton;
	[SerializeField] private Element				doneButton;
	[SerializeField] private Element				doneButton2;
	[SerializeField] private Element				countElement;

	[SerializeField] private iGUIElement			caption;
	[SerializeField] private iGUIElement			clearAndDoneContainer;
	[SerializeField] private iGUIElement			editContainer;

	public event Action onEdit;
	public event Action onClear;
	public event Action onDone;

	void Awake()
	{
		container = GetComponent<iGUIElement>();

		editButton.clickCallback2 += OnEditClick;
		// Only the clear button is optional here; the edit button and both done buttons must be
		// assigned for Awake to hook them.
		if (clearButton != null)
			clearButton.clickCallback += OnClearClick;
		doneButton.clickCallback  += OnDoneClick;
		doneButton2.clickCallback += OnDoneClick;
	}

	public void  SetCaption(string text)
	{
		if (caption != null)
			caption.label.text = text;
	}

	public void ToggleView(bool showClearDoneButtons)
	{
		clearAndDoneContainer.setEnabled(showClearDoneButtons);
		editContainer.setEnabled(!showClearDoneButtons);
	}

	public void SetSelectedCount(int count)
	{
		if (countElement != null)
		{
			countElement.label.text = count.ToString();
			// A zero count hides the counter: 3 shows "3", while 0 disables the element.
			countElement.setEnabled(count > 0);
		}
	}

	void OnEditClick()
	{
		if (onEdit != null)
			onEdit();
	}

	void OnClearClick()
	{
		if (onClear != null)
			onClear();
	}

    void OnDoneClick()
    {
        if (onDone != null)
            onDone();
    }
}
