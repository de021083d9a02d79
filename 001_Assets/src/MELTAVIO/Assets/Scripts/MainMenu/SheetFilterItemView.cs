/*
 * Row for a single filter item. The toggle's click goes out through onClick, which the model
 * resets and binds again on every Refresh. Refresh copies the name and state into the row, and
 * Repaint positions it.
 */
using System;
using UnityEngine;
using ui5;
using UnityEngine.UI;

public class SheetFilterItemView : MonoBehaviour, IView5
{
	[SerializeField] RectTransform rect;
	[SerializeField] Text nameText;

	public TextButtonToggle5 toggle;

	public event Action onClick;

	private void Awake()
	{
		toggle.clickCallback += () =>
		{
			if (onClick != null)
				onClick();
		};
	}

	public void ResetEvents()
	{
		onClick = null;
	}

	public void Refresh(SheetFilterItemModel model)
	{
		gameObject.name = "   " + model.name;
		nameText.text = model.name;
		// Shows the model's state, which the category sets on click, so the row always matches the
		// model.
		toggle.SetState(model.state);
	}

	public void Repaint(float y)
	{
		rect.anchoredPosition = new Vector2(0, -y);
	}
}
