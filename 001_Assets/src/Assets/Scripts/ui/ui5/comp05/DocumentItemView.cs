/*
 * Base for first-column rows: it routes the click-area and double-click buttons to OnClick and
 * OnDoubleClick, places the row vertically, and draws the shared background and indentation from a
 * node. Subclasses call Refresh from their own typed Refresh and implement BeforeRelease.
 */
using System;
using UnityEngine.UI;
using UnityEngine;
using ui5;

public abstract class DocumentItemView : MonoBehaviour, IView5
{
	[SerializeField]
	public RectTransform rect;

	[SerializeField]
	public Text textName;

	[SerializeField]
	private ColorToggle5 backgroundColorToggle;

	[SerializeField]
	private HorizontalLayoutGroup horizontal;

	[SerializeField]
	public Button clickAreaBtn;

	[SerializeField]
	public DoubleClickButton doubleClickBtn;

	private DocumentNode model;

	public abstract void BeforeRelease ();

	public event System.Action OnClick;
	public event System.Action OnDoubleClick;

	public virtual void ResetEvents ()
	{
		OnClick = null;
		OnDoubleClick = null;
	}

	public void Repaint(float y)
	{
		// y is measured downward, so the row sits at -y from its anchor.
		rect.anchoredPosition = new Vector2(0, -y);
	}
		
	protected virtual void Awake ()
	{
		clickAreaBtn.onClick.AddListener(FireOnClick);
		doubleClickBtn.onDoubleClick.AddListener (FireOnDoubleClick);
	}

	protected void Refresh(DocumentNode data)
	{
		model = data;

		backgroundColorToggle.SetState (model.ShowBlueBackground);

		var padding = horizontal.padding;
		// Indents the row content by the node's offset.
		padding.left = model.offset;
		horizontal.padding = padding;

	}

	protected void FireOnClick()
	{
		if (OnClick != null)
			OnClick();
	}

	protected void FireOnDoubleClick ()
	{
		if (OnDoubleClick != null) 
			OnDoubleClick ();
	}
}
