/*
 * Collapsible snapshot preview. The show button expands the container to 233 units and the hide
 * button collapses it to 48, each one swapping which button is visible. Each change runs as a 0.3
 * second coroutine, and any running coroutine is stopped first so two never fight. Every step
 * resizes the container, refreshes its parent's layout and raises heightChanged.
 */
using System;
using System.Collections;
using iGUI;
using UnityEngine;
using ui.common;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class MarkerInfoPreview : MonoBehaviour
{
	[NonSerialized]
	public iGUIElement container;
	
	[SerializeField]
	private iGUIElementController showButton;

	[SerializeField]
	private iGUIElementController hideButton;

	[SerializeField]
	private MarkerSnapshotPreview preview;

	private Coroutine anim;

	public event Action heightChanged;

	public void Refresh (Marker marker)
	{
	}

	void Awake ()
	{
		container = GetComponent<iGUIElement>();

		showButton.clickCallback2 += OnShowClicked;
		hideButton.clickCallback2 += OnHideClicked;
	}

	void OnShowClicked ()
	{
		Open();
	}

	void OnHideClicked ()
	{
		Hide();
	}

	void ToggleView (bool showHideButton)
	{
		showButton.container.setEnabled(!showHideButton);
		hideButton.container.setEnabled(showHideButton);
	}

	private void Open ()
	{
		StopAnimation();
		ToggleView(true);
		anim = StartCoroutine(AnimateCropHeight(233));
	}

	private void Hide ()
	{
		StopAnimation();
		ToggleView(false);		
		anim = StartCoroutine(AnimateCropHeight(48));
	}

	private void StopAnimation ()
	{
		if (anim != null)
			StopCoroutine(anim);
	}

	private IEnumerator AnimateCropHeight (float heightTo)
	{
		float time 		= 0.3f;
		float timeLeft  = time;
		float heightFrom = container.positionAndSize.height;

		while (timeLeft >= 0)
		{
			// The lerp factor runs from 0 to 1 as timeLeft falls, so halfway from 48 to 233 gives
			// about 140.
			SetHeight(Mathf.Lerp(heightFrom, heightTo, 1.0f - timeLeft / time));
			yield return new WaitForEndOfFrame();
			timeLeft -= Time.deltaTime;
		}
		// The last loop step can stop short of the target, so the final SetHeight lands on it
		// exactly.
		SetHeight(heightTo);
	}


	private void SetHeight (float h)
	{
		container.setHeight(h);
		container.container.refreshRect();

		if (heightChanged != null)
			heightChanged();
	}
	
}
