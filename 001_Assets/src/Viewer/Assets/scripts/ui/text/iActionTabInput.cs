/*
 * When Tab is pressed in one of the listed TextControls, moves focus to the next control in
 * textControls, wrapping from the last back to the first.
 */
using System;
using ui.common;
using UnityEngine;
using aux;
using ui.text;

public class iActionTabInput : MonoBehaviour {
	public TextControl[] textControls;
	
	void Start() {
		if(textControls == null || textControls.Length == 0)
			return;
		foreach(var c in textControls) {
			c.keyPressedCallback += OnTabInput;
		}
	}

	void OnTabInput(EventWrapper currentEvent) {
		if(currentEvent.Type == EventType.Used
		   || currentEvent.Type == EventType.Ignore
		   || currentEvent.KeyCode != KeyCode.Tab)
			return;
		var cont = GetNext(Singleton<FocusManager>.Instance.FocusedControl);
		if(cont != null)
			cont.focus();
	}
	
	/// <summary>
	/// Returns null when the reference is not in the array. For example, with three controls, index
	/// 2 leads to index 0.
	/// </summary>
	TextControl GetNext(TextControl reference) {
		for(int i = 0;i < textControls.Length; i++) {
			var cont = textControls[i];
			if(cont != reference)
				continue;
			int nextIndex = i == textControls.Length - 1? 0 : i + 1;
			return textControls[nextIndex];
		}
		return null;
	}
}
