/*
 * Animates a progress element as a loading indicator: it starts at the container's full height and
 * shrinks to 13 percent over 10 seconds, then stays there until hidden or restarted. Each call to
 * ShowAndStartAnimation enables the container and restarts the shrink from full height.
 */
using UnityEngine;
using System.Collections;
using iGUI;
using System.Collections.Generic;
using AnimationOrTween;

public class StatusAnimator : MonoBehaviour {
	[SerializeField]
	private iGUIElement container;
	[SerializeField]
	private iGUIElement progress;

	private float maxHeight;
	private IEnumerator enumerator;
	private Coroutine coroutine;

	void Awake() {
		RefershMaxHeight();
		progress.setHeight(maxHeight);
	}

	public bool IsVisible(){
		return container.enabled;
	}
	public void ShowAndStartAnimation(){
		container.setEnabled(true);
		StopAnimation();
		enumerator = HeightAnimation(maxHeight, 10, 13);
		coroutine = StartCoroutine(enumerator);
	}
	public void StopAnimation(){
		if(coroutine != null){
			StopCoroutine(enumerator);
		}
	}
	public void Hide(){
		container.setEnabled(false);
	}
	/// <summary>
	/// Reads the container's current absolute height; the animation starts from this stored value,
	/// so call this before ShowAndStartAnimation when the layout size changes.
	/// </summary>
	public void RefershMaxHeight(){
		maxHeight = container.getAbsoluteRect().height;
	}

	IEnumerator HeightAnimation(float heightFrom, float timeUntilCompleteStop, int percentsLeftWhenStop) {
		float time = timeUntilCompleteStop;
		float timeLeft = time;
		// With a 200-unit container, the target is 200 × 13 / 100 = 26.
		float heightTo = heightFrom * ((float)percentsLeftWhenStop / 100.0f);
		SetHeight(heightFrom);
		while(timeLeft >= 0.0f)
		{
		    SetHeight(Mathf.Lerp(heightFrom,heightTo,1.0f - (timeLeft / time)));
		    yield return new WaitForEndOfFrame();
		    timeLeft -= Time.deltaTime;
		}
		SetHeight(heightTo);
	}
	private void SetHeight(float height){
		progress.setHeight(height);
	}
}
