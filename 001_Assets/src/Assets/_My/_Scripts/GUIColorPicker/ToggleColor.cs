/*
 * Paints every listed element's background one colour and reads it back from the first element, or
 * black when the list is empty.
 */
using UnityEngine;
using iGUI;
using System.Collections.Generic;
using System.Linq;

public class ToggleColor : AdvancedToggle<Color> {

	[SerializeField] List<iGUIElement> colorable;

	public override void SetData(Color color) {
		colorable.ForEach(c => c.backgroundColor = color);
	}

	public override Color GetData() {
		if(colorable.Any()) return colorable.First().backgroundColor;
		return Color.black;
	}
}
