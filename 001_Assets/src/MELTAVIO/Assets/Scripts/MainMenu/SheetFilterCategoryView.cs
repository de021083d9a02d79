/*
 * Header row for a filter category: its name, an expand toggle, and either a selected count when
 * collapsed or a clear button when expanded. Both appear only when something is selected. Button
 * clicks go out through OnExpandCollapse and OnClear, which the model resets and binds again on
 * every Refresh. Repaint places the row y pixels down from the top of its parent.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SheetFilterCategoryView : MonoBehaviour, IView5
{
	[SerializeField] RectTransform rect;
	[SerializeField] GameObject topBorder;
	[SerializeField] GameObject bottomBorder;

	[SerializeField] Text nameText;
	[SerializeField] Text countElement;
	[SerializeField] Button clearButton;
	[SerializeField] ButtonToggle5 expandCollapseButton;

	public event Action OnExpandCollapse;
	public event Action OnClear;

	public void ResetEvents()
	{
		OnExpandCollapse = null;
		OnClear = null;
	}

	public bool DrawTopBorder
	{
		set
		{
			topBorder.SetActive(value);
		}
	}

	public bool DrawBottomBorder
	{
		set
		{
			bottomBorder.SetActive(value);
		}
	}

	private void Awake()
	{
		expandCollapseButton.clickCallback += HandleExpandCollpseClick;
		clearButton.onClick.AddListener(OnClearClick);
	}

	public void Refresh(SheetFilterCategoryModel model)
	{
		gameObject.name = model.name;
		nameText.text = model.name;
		expandCollapseButton.SetState(model.Expanded);
		countElement.text = model.selectedCount.ToString();
		// Reads the toggle after SetState, e.g. 3 selected and collapsed shows "3" with no clear
		// button.
		countElement.gameObject.SetActive(model.selectedCount > 0 && !expandCollapseButton.IsOn);
		clearButton.gameObject.SetActive(model.selectedCount > 0 && expandCollapseButton.IsOn);
	}

	void HandleExpandCollpseClick()
	{
		if (OnExpandCollapse != null)
			OnExpandCollapse();
	}

	void OnClearClick()
	{
		if (OnClear != null)
			OnClear();
	}

	public void Repaint(float y)
	{
		rect.anchoredPosition = new Vector2(0, -y);
	}
}
