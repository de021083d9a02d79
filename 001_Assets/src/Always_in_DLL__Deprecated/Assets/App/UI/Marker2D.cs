/*
 * Animates a 2D marker held in an iGUI container in two ways: a looping pulse that scales it
 * between two sizes, and a one-shot double bounce that lifts its position and drops it back. Both
 * are coroutines stepped by Time.deltaTime through private cubic easing helpers.
 * StartScaleAnimation keeps the running handle in scaleRoutine so that StopScaleAnimation can end
 * the pulse and put the scale back to 1. Jump is handed back as an enumerator for the caller to
 * run.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using ui.common;
using ui.screens;
using iGUI;
using amazon.lib;

public class Marker2D : MonoBehaviour {
	[SerializeField]
	public iGUIElement container;

	[SerializeField]
	public iGUIElement dragArea;

	[SerializeField]
	public iGUIElement scaleContainer;

	[SerializeField]
	public Element icon;

	private Coroutine scaleRoutine;

	public bool visible {
		get {
			return container.enabled;
		}
	}

	public void SetEnabled(bool enabled) {
		container.setEnabled(enabled);
	}

	public void StartScaleAnimation() {
		scaleRoutine = StartCoroutine(Scale(1, 1.2f));
	}

	public void StopScaleAnimation() {
		if(scaleRoutine != null) {
			StopCoroutine(scaleRoutine);
			scaleRoutine = null;
			// Goes back to scale 1, the scaleFrom that StartScaleAnimation uses, because the pulse
			// may have been stopped partway through.
			SetScale(1);
			container.refreshRect();
		}
	}

	/// <summary>
	/// This loop never ends. Each cycle eases from scaleFrom up to scaleTo over one second, then
	/// back down. After each half it snaps to the exact end value, because on the last frame
	/// animTimeLeft can go below zero and push the fraction past 1.
	/// </summary>
	public IEnumerator Scale(float scaleFrom, float scaleTo) {
		float duration = 1;
		while(true) {
			var animTimeLeft = duration;
			while(animTimeLeft > 0) {
				animTimeLeft -= Time.deltaTime;
				// Example: with duration 1 and 0.25 s gone, the fraction is 0.25, and
				// easeInOutCubic(1, 1.2, 0.25) gives 1 + 0.1 * 0.125 = 1.0125.
				var size = easeInOutCubic(scaleFrom, scaleTo, 1 - (animTimeLeft / duration));
				SetScale(size);
				yield return null;
			}
			SetScale(scaleTo);
			animTimeLeft = duration;
			while(animTimeLeft > 0) {
				animTimeLeft -= Time.deltaTime;
				var size = easeInOutCubic(scaleTo, scaleFrom, 1 - (animTimeLeft / duration));
				SetScale(size);
				yield return null;
			}
			SetScale(scaleFrom);
			yield return null;
		}
	}

	private void SetScale(float scale) {
		container.setScale(scale);
	}

	/// <summary>
	/// Makes two bounces from the starting position, found by subtracting h from y. The first rises
	/// 25 units with ease-out and comes back down with ease-in, each half taking 0.4 s. The second
	/// bounce is 10 units at 0.25 s per half. The starting position is captured once and set
	/// exactly after each bounce, so rounding in the last frame can't leave the marker offset.
	/// </summary>
	public IEnumerator Jump() {
		Vector2 pos = container.positionAndSize.position;
		float time1 = 0.4f;
		float height1 = 25;
		float time2 = 0.25f;
		float height2 = 10;
		
		float height = height1;
		float animTime = time1;
		float animTimeLeft = animTime;
		while(animTimeLeft > 0) {
			animTimeLeft -= Time.deltaTime;
			var h = easeOutCubic(0, height, 1 - (animTimeLeft / animTime));
			container.setPosition(pos - new Vector2(0, h));
			yield return null;
		}
		animTime = time1;
		animTimeLeft = animTime;
		while(animTimeLeft > 0) {
			animTimeLeft -= Time.deltaTime;
			var h = easeInCubic(height, 0, 1 - (animTimeLeft / animTime));
			container.setPosition(pos - new Vector2(0, h));
			
			yield return null;
		}
		
		container.setPosition(pos);
		
		height = height2;
		animTime = time2;
		animTimeLeft = animTime;
		while(animTimeLeft > 0) {
			animTimeLeft -= Time.deltaTime;
			var h = easeOutCubic(0, height, 1 - (animTimeLeft / animTime));
			container.setPosition(pos - new Vector2(0, h));
			
			yield return null;
		}
		animTime = time2;
		animTimeLeft = animTime;
		while(animTimeLeft > 0) {
			animTimeLeft -= Time.deltaTime;
			var h = easeInCubic(height, 0, 1 - (animTimeLeft / animTime));
			container.setPosition(pos - new Vector2(0, h));
			yield return null;
		}
		container.setPosition(pos);
	}

	/// <summary>
	/// Returns start + (end - start) * value^3. Value 0 gives start and value 1 gives end, and the
	/// motion is slow at first.
	/// </summary>
	private float easeInCubic(float start, float end, float value) {
		end -= start;
		return end*value*value*value + start;
	}
	
	private float easeOutCubic(float start, float end, float value) {
		// Shifting value down by one mirrors the cubic, so the motion is fast first. Value 0.5
		// gives start + (end - start) * 0.875.
		value--;
		end -= start;
		return end*(value*value*value + 1) + start;
	}
	
	private static float easeInOutCubic(float start, float end, float value) {
		// Doubling value splits the curve at the midpoint. Below it the curve is an ease-in over
		// half the delta; from there it is an ease-out over the other half.
		value /= 0.5f;
		end -= start;
		if (value < 1) return end/2*value*value*value + start;
		value -= 2;
		return end/2*(value*value*value + 2) + start;
	}
}
