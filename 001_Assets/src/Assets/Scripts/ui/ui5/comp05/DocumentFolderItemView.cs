/*
 * Row view for a folder in the first list, with a label, an open/close button, a triangle coloured
 * by the folder's circle state and a name field for renaming. Each keystroke copies the typed text
 * into the model. When editing ends, the name is reported a frame later through OnRenameFinished.
 * It is reported at once if the row is inactive or is released while still renaming. The
 * open/close button raises OnOpenClose, which the folder forwards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class DocumentFolderItemView : DocumentItemView
{
	[SerializeField]
	private GameObject triangleContainer;

	[SerializeField]
	private SpriteToggle5 triangleToggle;

	[SerializeField]
	private Image triangleImage;

	[SerializeField]
	private Color triangleNormal;

	[SerializeField]
	private Color triangleGreen;

	[SerializeField]
	private Color triangleBlue;

	[SerializeField]
	public Button openCloseBtn;

	[SerializeField]
	private MultiStateAnimator openCloseBtnState;

	[SerializeField]
	private ColorToggle5 textColor;

	[SerializeField]
	private Toggle5 switchTextAndRenameObjects;

	[SerializeField]
	public InputField inputField;

	public override void ResetEvents()
	{
		base.ResetEvents ();
		OnRenameFinished = null;
		OnOpenClose = null;
	}

	protected override void Awake()
	{
		base.Awake();

		inputField.onValueChanged.AddListener(RenameValueChangeHandler);
		inputField.onEndEdit.AddListener(RenameFinishedHandler);

		openCloseBtn.onClick.AddListener(FireOpenClose);
	}

	private DocumentFolder model;

	public void Refresh(DocumentFolder data)
	{
		model = data;
		base.Refresh(data);

		textName.text = model.name;
		var disabled = model.isDisabledAsMoveToDestinaton;

		textColor.SetState(!disabled);

		// State 1 when selected, otherwise 2 when disabled as a move destination, otherwise 0.
		openCloseBtnState.SetState(model.isSelected ? 1 : disabled ? 2: 0);

		// The triangle is hidden in filter mode.
		triangleContainer.SetActive(!model.isFilterMode);
		triangleToggle.SetState(model.isOpen);
		// Blue takes precedence over green when both apply.
		triangleImage.color = model.ShowBlueCircle ? triangleBlue : 
								model.ShowGreenCircle ? triangleGreen : triangleNormal;

		switchTextAndRenameObjects.SetState(model.IsRenameView);

		// The click area is hidden while renaming so that clicks reach the input field.
		clickAreaBtn.gameObject.SetActive(!model.IsRenameView);
		inputField.text = model.inputNameString;

		if (model.IsRenameView)
			StartCoroutine(DeferredSelect());
	}

	public event System.Action<string> OnRenameFinished;
	public event System.Action OnOpenClose;

	void FireOpenClose()
	{
		if (OnOpenClose != null)
			OnOpenClose();
	}

	protected void RenameValueChangeHandler(string s)
	{
		if (model != null)
			model.inputNameString = s;
	}

	public override void BeforeRelease ()
	{
		if (model != null && model.IsRenameView)
			FireOnRenameFinished(inputField.text);
	}

	protected void RenameFinishedHandler(string s)
	{
		// A coroutine cannot run on an object that is inactive in the hierarchy, so the name is
		// reported directly in that case.
		if (gameObject.activeInHierarchy)
			StartCoroutine(DeferredCallBack(s));
		else
			FireOnRenameFinished(s);
	}

	private System.Collections.IEnumerator DeferredSelect()
	{
		yield return null;
		
		if (gameObject != null && model != null && model.IsRenameView)
		{	
			inputField.Select();
		}
	}

	private System.Collections.IEnumerator DeferredCallBack(string s)
	{
		yield return null;
		FireOnRenameFinished(s);
	}

	protected void FireOnRenameFinished(string s)
	{
		if (OnRenameFinished != null)
			OnRenameFinished(s);
	}
}
