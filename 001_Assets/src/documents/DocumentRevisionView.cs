/*
 * Draws a revision row from its model's texts and flags and places it by its distance from the
 * list's top. Its button's clicks are forwarded through OnClick to whichever model bound the row
 * last.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The row of a sheet revision: number, author, date and time, marks for current, latest and selected.</summary>
public class DocumentRevisionView : MonoBehaviour, IView5
{
	[SerializeField]
	private RectTransform rect;

	[SerializeField]
	private Text revisionText;

	[SerializeField]
	private Text authorText;

	[SerializeField]
	private Text dateText;

	[SerializeField]
	private Text timeText;

	[SerializeField]
	private GameObject currentMark;

	[SerializeField]
	private GameObject latestMark;

	[SerializeField]
	private GameObject selectedBackground;

	[SerializeField]
	private Button button;

	public event Action OnClick;

	private void Awake()
	{
		// The button listener is added once and looks up OnClick at click time, so ResetEvents can
		// swap subscribers without touching the button; the null check covers a row with no
		// subscriber.
		button.onClick.AddListener(() =>
		{
			if (OnClick != null)
				OnClick();
		});
	}

	public void ResetEvents()
	{
		OnClick = null;
	}

	public void Refresh(DocumentRevisionModel model)
	{
		revisionText.text = model.revisionString;
		authorText.text = model.authorString;
		dateText.text = model.dateString;
		timeText.text = model.timeString;
		currentMark.SetActive(model.isCurrent);
		latestMark.SetActive(model.isLatest);
		selectedBackground.SetActive(model.isSelected);
	}

	public void Repaint(float y)
	{
		// x stays at 0 and y is negated, because rows are laid out downward from the list's top.
		rect.anchoredPosition = new Vector2(0, -y);
	}
}
