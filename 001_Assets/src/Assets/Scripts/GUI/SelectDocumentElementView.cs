/*
 * Row view that shows a name and a highlight color and reports clicks: a single click raises
 * OnAreaClicked with false and a double click with true. ResetEvents drops all handlers so that
 * the model can subscribe again on each refresh.
 */
using System;
using UnityEngine;

public class SelectDocumentElementView : MonoBehaviour, IView5
{
	public event Action<bool> OnAreaClicked; //double
	
	[SerializeField]
    private ui.common.Element container;
	[SerializeField]
	private ui.common.Element label;
	[SerializeField]
	private Color highlightedColor;


	private void Awake()
	{
		container.clickCallback += () => 
		{
			if (OnAreaClicked != null)
			{
				OnAreaClicked(false);
			}
		};
		container.doubleClickCallback += () =>
		{
			if (OnAreaClicked != null)
			{
				OnAreaClicked(true);
			}
		};
	}
	
	public void ResetEvents()
	{
		OnAreaClicked = null;
	}

	public void Repaint(float y)
	{
		// Only the vertical position is set; x and size stay as they are.
		container.positionAndSize.y = y;
	}
	
	public void Refresh(SelectDocumentElementModel model)
	{
		label.Title = model.name;
		container.backgroundColor = model.highlighted ? highlightedColor : Color.white;
	}
}
