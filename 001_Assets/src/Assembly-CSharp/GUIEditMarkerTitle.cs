/*
 * Runs a marker-title panel with two views that are never both enabled: title entry and delete
 * confirmation. Awake wires the input and button callbacks, so the serialized fields must be
 * assigned before it runs. The done event fires only for a non-empty title, from either Enter or
 * the done button. An empty title on the done button flashes the red outline instead. The delete
 * button switches to the confirmation view, whose confirm button raises confirmDelete and whose
 * cancel button switches back.
 */
using System;
using System.Collections;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;
// using Type = ui.text.Type; (unused here, and ui.text has no Type)

[RequireComponent(typeof(iGUIElement))]
public class GUIEditMarkerTitle : MonoBehaviour
{
	[NonSerialized]
	public iGUIElement container;

	[SerializeField]
	private iGUIElement enterTitleView;
	
	[SerializeField]
	private iGUIElement redTextOutluine;

	[SerializeField]
	private Element deleteButton;

	[SerializeField]
	private Element doneButton;

	[SerializeField]	
	private OnelineField titleInput;

	[SerializeField]
	private iGUIElement confirmDeleteView;

	[SerializeField]
	private Element cancelDeleteButton;

	[SerializeField]
	private Element confirmDeleteButton;

	public event Action done;
	
	public event Action confirmDelete;

	private Coroutine animationCoroutine;

	public string GetTitle()
	{
		return titleInput.Value;
	}

	public void SetTitle(string s)
	{
		titleInput.Value = s;
	}

	public void FocusOnTitle()
	{
		titleInput.focus();
	}

	/// <summary>
	/// Returns to the entry view with an empty title, an active done button and a hidden outline.
	/// </summary>
	public void RefreshToCleanState()
	{
		ToggleView(true);
		ToggleDoneAndCloseButtons(false);
		titleInput.Value = string.Empty;
		ToggleDoneButtonPasive(false);
		redTextOutluine.setOpacity(0);
	}
	
	public void ToggleDoneButtonPasive(bool passive)
	{
		doneButton.Passive = passive;
	}

	private void OnTitleChanged(TextControl control)
	{
		ToggleDoneAndCloseButtons(titleInput.Value != string.Empty);
	}
	
	private void Awake()
	{
		titleInput.enterKeyCallback += obj =>
		{
			if (!string.IsNullOrEmpty(titleInput.Value) && done != null)
			{
				done();
			}
		};
		titleInput.valueChangeCallback += OnTitleChanged;

		container = GetComponent<iGUIElement>();

		deleteButton.clickCallback += () => ToggleView(false);

		cancelDeleteButton.clickCallback += () => ToggleView(true);

		doneButton.clickCallback += () =>
		{
			if (string.IsNullOrEmpty(titleInput.Value))
			{
				if (animationCoroutine != null)
				{
					StopCoroutine(animationCoroutine);
				}
				
				// Any running flash is stopped first, so two coroutines never write the outline
				// opacity at once.
				animationCoroutine = StartCoroutine(OpacityAnimation());
			}
			else
			{
				redTextOutluine.setOpacity(0);

				if (done != null)
				{
					done();
				}
			}
		};

		confirmDeleteButton.clickCallback += () =>
		{
			if (confirmDelete != null)
			{
				confirmDelete();
			}
		};
	}

	/// <summary>
	/// Fades the outline in over 0.4 s, then out over 0.4 s; at 60 fps each frame moves the opacity
	/// by about 0.04. The setOpacity calls after each loop pin exactly 1 and 0, because timeLeft
	/// ends below zero.
	/// </summary>
	private IEnumerator OpacityAnimation()
	{
		var time = 0.4f;
		var timeLeft = time;
		redTextOutluine.setOpacity(0);

		while (timeLeft > 0)
		{
			timeLeft -= Time.deltaTime;
			redTextOutluine.opacity = 1 - timeLeft / time;
			yield return null;
		}
		redTextOutluine.setOpacity(1);
		
		timeLeft = time;
		while (timeLeft > 0)
		{
			timeLeft -= Time.deltaTime;
			redTextOutluine.opacity = timeLeft / time;
			yield return null;
		}
		redTextOutluine.setOpacity(0);

		animationCoroutine = null;
	}
	
	private void ToggleView(bool normal)
	{
		confirmDeleteView.setEnabled(!normal);
		enterTitleView.setEnabled(normal);
		container.refreshRect();
	}

	private void ToggleDoneAndCloseButtons(bool done)
	{
		
	}
}
