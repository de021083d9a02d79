/*
 * Row view for a sheet in the first list, with a label plus name and description fields shown in
 * rename mode. Each keystroke copies the field text into the model. When an edit ends, the view
 * waits a frame to see whether focus moved to the other field. Only when neither field is focused
 * are the name and description reported through OnRenameFinished. BeforeRelease also reports them
 * if the row is released while still renaming.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using ui5;

public class DocumentFileItemView : DocumentItemView
{
	[SerializeField]
	private ColorToggle5 textColor;

	[SerializeField]
	private ColorToggle5 iconColor;

	[SerializeField]
	private Toggle5 switchTextAndRenameObjects;

	[SerializeField]
	public  InputField inputNameField;

	[SerializeField]
	public InputField inputDescField;

	private DocumentFile model;

	public override void ResetEvents ()
	{
		base.ResetEvents ();
		// Drops the subscribers of this class's own event; the base call clears the click events.
		OnRenameFinished = null;
	}

	protected override void Awake ()
	{
		base.Awake();

		inputNameField.onValueChanged.AddListener(NameValueChangeHandler);
		inputNameField.onEndEdit.AddListener(s => StartCoroutine(CheckForRenameFinished()));

		inputDescField.onValueChanged.AddListener(DescValueChangeHandler);
		inputDescField.onEndEdit.AddListener(s => StartCoroutine(CheckForRenameFinished()));
	}
		
	public void Refresh(DocumentFile data)
	{
		// model is set first so the change handlers write into the new node from now on.
		model = data;
		base.Refresh(data);

		textName.text = aux.DocumentHelper.GetFullName(model.document);
		var disabled = model.isDisabledAsMoveToDestinaton;
		textColor.SetState(!disabled);
		iconColor.SetState(!disabled);

		switchTextAndRenameObjects.SetState(model.IsRenameView);

		inputNameField.text = model.inputNameString;
		inputDescField.text = model.inputDescString;

		if (model.IsRenameView)
			StartCoroutine(DeferredSelect());
	}

	public event System.Action<string, string> OnRenameFinished;

	System.Collections.IEnumerator DeferredSelect()
	{
		// Waits one frame, then checks that the node is still renaming before it focuses the name
		// field.
		yield return null;

		if (gameObject != null && model != null && model.IsRenameView)
		{	
			inputNameField.Select();
		}
	}

	protected void NameValueChangeHandler(string s)
	{
		if (model != null)
			model.inputNameString = s;
	}

	protected void DescValueChangeHandler (string s)
	{
		if (model != null)
			model.inputDescString = s;
	}

	protected System.Collections.IEnumerator CheckForRenameFinished()
	{
		// Waiting a frame lets focus settle, so moving from the name field to the description
		// field does not end the rename.
		yield return null;

		if (!inputNameField.isFocused && !inputDescField.isFocused)							
		{
			// Coroutines cannot start on an inactive object, so in that case the callback fires at
			// once.
			if (gameObject.activeSelf)
				StartCoroutine(DeferredCallBack(inputNameField.text, inputDescField.text));
			else
				FireOnRenameFinished(inputNameField.text, inputDescField.text);
		}
	}



	private System.Collections.IEnumerator DeferredCallBack(string name, string desc)
	{
		yield return null;
		FireOnRenameFinished(name, desc);
	}

	public override void BeforeRelease()
	{
		if (model != null && model.IsRenameView)
			FireOnRenameFinished(inputNameField.text, inputDescField.text);
	}

	protected void FireOnRenameFinished (string name, string desc)
	{
		if (OnRenameFinished != null)
			OnRenameFinished(name, desc);
	}
}
