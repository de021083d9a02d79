// Stand-in for the extended iGUI elements that 001 names outside namespace iGUI and no first-commit file defines,
// written from their callers and kept beside the elements they extend: iGUIButtonExtended (a button whose look
// comes from a ButtonStyle; iGUIToggleButtonExtented derives from it) and ui.iGUIScrollViewExtented (callers name
// it in namespace ui: a scroll view with a message for when it is empty, and timed scrolling). Nothing draws.
using System.Collections;
using iGUI;
using UnityEngine;

[System.Serializable]
public class ButtonStyle
{
	public Texture2D normalBackground, hoverBackground, activeBackground;
	public Color textColor = Color.black;
}

public class iGUIButtonExtended : iGUIButton
{
	public ButtonStyle styleData;
	protected int id;

	protected virtual void Awake() { UpdateStyle(); }

	protected virtual void UpdateStyle() { UpdateStyle(styleData); }
	protected void UpdateStyle(ButtonStyle data)
	{
		if (data == null) return;
		style.normal.background = data.normalBackground;
		style.hover.background = data.hoverBackground;
		style.active.background = data.activeBackground;
		style.normal.textColor = style.hover.textColor = style.active.textColor = data.textColor;
	}
}

namespace ui
{
	public class iGUIScrollViewExtented : iGUIScrollView
	{
		// What the view says while it holds no items.
		public string NoElementsMessage = "";

		// Scrolls to the position over the given seconds (at once when 0).
		public new void scrollTo(Vector2 position, float time = 0.3f) { base.scrollTo(position, time); }
		public void scrollToVertical(float y, float time) { scrollTo(new Vector2(scrollPosition.x, y), time); }
	}
}
