/*
 * Collapsible watchers row. The header shows the localized "Watchers" caption with the count, and
 * the body lists the watchers' full names separated by commas. The show button expands the
 * container to the text height plus topHeight and textBottomBorder, and the hide button collapses
 * it to topHeight. Each change runs a 0.3 second coroutine that raises heightChanged at every
 * step. Refresh re-fits the height only while the row is expanded, which the hide button's enabled
 * state signals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using vim;
using static vib.Project;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoWatchers : MonoBehaviour
{
	/// <summary>
	/// The header height the collapsed row keeps; it is also added above the text when the row
	/// expands.
	/// </summary>
	private const float topHeight = 48;
	private const float textBottomBorder = 9;

	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUILabel text;

	[SerializeField]
	private iGUILabel countLabel;

	[SerializeField]
	private Element showButton;

	[SerializeField]
	private Element hideButton;

	[SerializeField]
	private Element editButton;

	[SerializeField]
	private StyleController editLabel;

	public event Action heightChanged;
	public event Action editClicked;

	/// <summary>
	/// The last watcher count, reused to rebuild the caption when the language changes.
	/// </summary>
	int count;

	Coroutine anim;
	/// <summary>
	/// StopAnimation stops this enumerator, while the Coroutine handle only marks that an animation
	/// has started.
	/// </summary>
	IEnumerator ienum;

	void Awake ()
	{
		container = GetComponent<iGUIElement>();

		showButton.clickCallback += OnShowClicked;
		hideButton.clickCallback += OnHideClicked;
		editButton.clickCallback += OnEditClicked;

		// A language change rebuilds the count caption, since its word is localized.
		Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
	}

	public void Refresh (List<TeamUser> watchers)
	{
		if (watchers == null)
			watchers = new List<TeamUser>();

		count = watchers.Count;
		RefreshWatchersLabel(count);

		text.label.text = string.Empty;
		for (int i = 0; i < watchers.Count - 1; i++)
			text.label.text += watchers[i].FullName + ", ";
		if (watchers.Any())
			text.label.text += watchers.Last().FullName;
		// When collapsed, only the caption and text change and the height stays at topHeight.
		if (hideButton.enabled)
			FitHeightToWatchers();
	}

	void RefreshWatchersLabel (int cnt)
	{
		string cntStr = cnt.ToString();
		string other = Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize("Watchers");
		// The count is wrapped in a rich-text color tag, so 3 watchers append
		// "<color=black>3</color>" after the localized caption.
		countLabel.label.text = other + " <color=black>" + cntStr + "</color>";
	}

	public void ToggleSingleView (bool single)
	{
		editLabel.SetText(single ? "Edit" : "Add");
	}

	void HandleOnLanguageWasChanged()
	{
		RefreshWatchersLabel(count);
	}

	void OnEditClicked()
	{
		if (editClicked != null)
			editClicked();
	}

	void OnShowClicked ()
	{
		FitHeightToWatchers();
	}

	void OnHideClicked ()
	{
		Hide();
	}

	void ShowHideButton ()
	{
		ToggleView(true);
	}

	void ShowEditAndShowButtons ()
	{
		ToggleView(false);
	}

	void ToggleView (bool showHideButton)
	{
		showButton.setEnabled(!showHideButton);
		hideButton.setEnabled(showHideButton);
	}

	private void FitHeightToWatchers ()
	{
		StopAnimation();
		ShowHideButton();

		GUIContent cont 	 = new GUIContent(text.label.text);
		float      textHeight = text.style.CalcHeight(cont, text.getAbsoluteRect().width);

		// The label is sized to its measured height, and the target is built from the same value,
		// so 30-unit text gives 30 + 48 + 9 = 87.
		text.setHeight(textHeight);

		ienum = AnimateCropHeight(textHeight + topHeight + textBottomBorder);
		anim = StartCoroutine(ienum);
	}

	private void Hide ()
	{
		StopAnimation();
		ShowEditAndShowButtons();

		ienum = AnimateCropHeight(topHeight);
		anim = StartCoroutine(ienum);
	}

	private void StopAnimation ()
	{
		if (anim != null && ienum != null)
			StopCoroutine(ienum);
	}

	private IEnumerator AnimateCropHeight (float heightTo)
	{
		float time 		= 0.3f;
		float timeLeft  = time;
		float heightFrom = container.positionAndSize.height;

		while (timeLeft >= 0)
		{
			// The lerp factor runs from 0 to 1 as timeLeft falls, stepping once per frame.
			SetHeight(Mathf.Lerp(heightFrom, heightTo, 1.0f - timeLeft / time));
			yield return new WaitForEndOfFrame();
			timeLeft -= Time.deltaTime;
		}
		// The loop can stop short of the target, so this last call lands on it exactly.
		SetHeight(heightTo);
	}


	private void SetHeight (float h)
	{
		container.setHeight(h);
		container.container.refreshRect();

		if (heightChanged != null)
			heightChanged();
	}

	public bool Passive
	{
		get
		{
			if (editButton != null)
				return editButton.Active;
			return false;
		}
		set
		{
			if (editButton != null)
				editButton.Passive = value;
		}
	}
	
}
