/*
 * Base for second-column rows, which show an open button or a multi-select toggle beside each
 * node. Refresh picks the control from the node's mode and dims the row when the node is disabled
 * as a move destination. Button clicks are passed on through the public OnClick, OnDoubleClick and
 * OnOpenClick delegates, which ResetEvents clears.
 */
using UnityEngine.UI;
using UnityEngine;
using ui5;

public abstract class DocumentItemView2 : MonoBehaviour, IView5
{
	private enum BtnMode
	{
		NONE,
		OPEN,
		SELECT_TOGGLE
	}

	[SerializeField]
	private RectTransform rect;

	[SerializeField]
	private ColorToggle5 backgroundColorToggle;

	[SerializeField]
	private CanvasGroup notifCanvasGroup;

	[SerializeField]
	private ButtonToggle5 selectToggle;

	[SerializeField]
	private Button openBtn;

	[SerializeField]
	public Button clickAreaBtn;

	[SerializeField]
	private DoubleClickButton doubleClickBtn;

	/// <summary>
	/// These are plain delegate fields, so a caller can replace them with = as well as add handlers
	/// with +=.
	/// </summary>
	public System.Action OnClick;
	public System.Action OnDoubleClick;
	public System.Action OnOpenClick;

	public virtual void ResetEvents()
	{
		OnClick = null;
		OnDoubleClick = null;
		OnOpenClick = null;
	}

	public void Repaint(float y)
	{
		rect.anchoredPosition = new Vector2(0, -y);
	}

	protected virtual void Awake()
	{
		clickAreaBtn.onClick.AddListener(FireOnClick);
		doubleClickBtn.onDoubleClick.AddListener(FireDoubleClick);
		openBtn.onClick.AddListener(FireOnOpen);
	}


	public void Refresh(DocumentNode model)
	{
		backgroundColorToggle.SetState(model.ShowBlueBackground);

		var navDisabled = model.isDisabledAsMoveToDestinaton;
		notifCanvasGroup.alpha = navDisabled ? 0.55f : 1f;

		// Multi-select mode wins. Otherwise files, and every node in filter mode, get the open
		// button, while a folder in normal mode gets neither control.
		var btnMode = BtnMode.NONE;
		if (model.isMultiSelectMode)
			btnMode = BtnMode.SELECT_TOGGLE;
		else if (model.isFilterMode || model.isFile)
			btnMode = BtnMode.OPEN;

		openBtn.gameObject.SetActive(btnMode == BtnMode.OPEN);
		selectToggle.gameObject.SetActive(btnMode == BtnMode.SELECT_TOGGLE);

		selectToggle.SetState(model.isSelectedInMultiSelectMode);
		// A disabled file keeps its button visible but not clickable; folders stay clickable.
		openBtn.interactable = !(model.isFile && navDisabled);
	}

	void FireOnClick()
	{
		if (OnClick != null)
			OnClick();
	}

	void FireDoubleClick()
	{
		if (OnDoubleClick != null)
			OnDoubleClick();
	}

	void FireOnOpen()
	{
		if (OnOpenClick != null)
			OnOpenClick();
	}

}
