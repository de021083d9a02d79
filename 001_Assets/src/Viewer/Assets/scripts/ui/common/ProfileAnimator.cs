/*
 * Slides between the profile and password tab containers when a switch button is clicked, and
 * moves a selection border under the active tab. AnimateTo places the target tab one screen width
 * to the side, then a coroutine lerps the parent container and the border over 0.3 seconds.
 * ResetOn then returns the container to x 0 and enables only the current tab. Clicks during an
 * animation, or on the tab already shown, are ignored.
 */
using System.Collections.Generic;
using common;
using iGUI;
using UnityEngine;
using ui.screens;

[RequireComponent(typeof(iGUIContainer))]
public class ProfileAnimator : MonoBehaviour {

	iGUIContainer container; 
	[SerializeField] List<iGUIContainer> tabs;
	[SerializeField] List<iGUIElementController> switchButtons;
	[SerializeField] iGUIElement selectionBorder;
	public enum Tabs {
		PROFILE = 0, 
		PASSWORD
	}
	Tabs _current;
	public Tabs Current {
		get { return _current; }
		private set {
			if(_current == value) return;
			_current = value;
		}
	}

	int icurrent
	{
		get { return (int)Current; }
	}

	void Start() {
		container = GetComponent<iGUIContainer>();
		ResetOn(Current);
		for(int i = 0;i< switchButtons.Count; i++) {
			// Copies the loop index so each handler keeps its own value; button i selects tab
			// (Tabs)i.
			int currentIndex = i;
			switchButtons[i].clickCallback += b =>
				AnimateTo((Tabs)currentIndex);
		}
	}

	bool animationIsRunning = false;
	System.Collections.IEnumerator Animate( float time, float containerToX, float selectionBorderToX) {
		animationIsRunning = true;
		float timeLeft = time;
		float containerFromX = container.positionAndSize.x;
		float selectionBorderfromX = selectionBorder.positionAndSize.x;
		while (timeLeft > 0) {
			float timeVal = 1 - timeLeft / time;
			container.setX(Mathf.Lerp(containerFromX, containerToX, timeVal));
			selectionBorder.setX(Mathf.Lerp(selectionBorderfromX, selectionBorderToX, timeVal));
			yield return null;
			timeLeft -= Time.deltaTime;
		}
		ResetOn(Current);
		animationIsRunning = false;
	}

	void ResetOn(Tabs gui) {
		container.setX(0f);
		for (int i = 0; i < tabs.Count; i++) {
			tabs[i].setX(0f);
			tabs[i].enabled = (i == (int)gui);
		}
		selectionBorder.setX(GetBorderX(gui));
	}

	float GetBorderX(Tabs gui) {
		if (gui == Tabs.PROFILE)
			return 0.17f; 
		return 0.83f;
	}

	public void AnimateTo(Tabs gui) {
		if (animationIsRunning)
			return;
		if (gui == Current)
			return;
		int index = (int)gui;
		// Example: going from PROFILE (0) to PASSWORD (1) gives sign 1. The password tab starts
		// one screen to the right, and the container slides left by Screen.width.
		int sign = index > icurrent ? 1 : -1;
		tabs[index].setX(sign * Screen.width);
		tabs[index].enabled = true;
		float time = 0.3f;
		Current = gui;
		StartCoroutine(Animate(time, -sign * Screen.width, GetBorderX(gui)));
	}

}
