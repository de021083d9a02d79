/*
 * One attachment row in a marker message draft. Init stores the envelope and shows its file name,
 * and the delete button raises deleteClicked so the owner can remove the row. Dispose releases the
 * attachment data and nulls the envelope, so a second call would fail.
 */
using System;
using iGUI;
using iGUILayouts;
using UnityEngine;

public class MarkerMessageAttach : MonoBehaviour 
{
	[SerializeField] private iGUILabel 			label;
	[SerializeField] private iGUIElementController deleteButton;

	public event Action deleteClicked;

	public MarkerMessageContent.Attach attachEnvelope     { get; private set; }


	public void Init (MarkerMessageContent.Attach attachEnvelope)
	{
		this.attachEnvelope = attachEnvelope;
		SetText(attachEnvelope.attach.Filename);
	}

	void Awake ()
	{
		deleteButton.clickCallback2 += OnDeleteClicked;
	}

	void OnDeleteClicked ()
	{
		if (deleteClicked != null)
			deleteClicked();
	}

	void SetText (string text)
	{
		label.label.text = text;
	}

	public void Dispose()
	{
		// Either data buffer may be absent, and only the ones that are present get disposed.
		if (attachEnvelope.attach.Data_original != null)
			attachEnvelope.attach.Data_original.Dispose();
		if (attachEnvelope.attach.Data_small != null)
			attachEnvelope.attach.Data_small.Dispose();
		attachEnvelope = null;
	}

}
