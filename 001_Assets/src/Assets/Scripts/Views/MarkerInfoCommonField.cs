/*
 * One captioned value row in the marker info panel. ChangeText shows a single value, and
 * ShowMultiple swaps in a multiple-values label instead. RefreshStyle tints the row: Red gives a
 * light red background, a black caption, visible borders and deadline-red text. Blue gives a light
 * blue background, Normal stays white, and both of these use a grey caption and black text. The
 * optional button forwards its clicks to onClick.
 */
using iGUI;
using System;
using ui.common;
using UnityEngine;

public class MarkerInfoCommonField : MonoBehaviour
{
	public enum eStyle
	{
		Normal,
		Red,
		Blue,
		// the names the markers info panels of the later version use: an overdue deadline is red, a field being edited blue
		Overdue = Red,
		EditSelected = Blue,
	}

	public iGUIElement container;
	
	[SerializeField]
	private iGUILabel caption;

	[SerializeField]
	private iGUILabel textLabel;

	[SerializeField]
	private iGUILabel multiple;

	[SerializeField]
	private Element button;

	[SerializeField]
	private iGUIElement borders;

	public event Action onClick;

	void Awake ()
	{
		container = GetComponent<iGUIElement>();
		if (button != null)
			button.clickCallback += OnClick;
	}

	void OnClick ()
	{
		if (onClick != null)
			onClick();
	}

	public void ChangeText (string text)
	{
		multiple  .setEnabled(false);
		textLabel.setEnabled(true);
		if (textLabel != null)
			textLabel.label.text = text;		
	}

	public void ShowMultiple ()
	{
		multiple  .setEnabled(true);
		textLabel.setEnabled(false);
	}

	public void RefreshStyle (eStyle style)
	{
		// White is kept for Normal and for any value the switch does not name.
		Color containerColor = Color.white;
		switch (style)
		{
			case eStyle.Blue:
				containerColor = ColorsDef.lightBlueInfo;
				break;
			case eStyle.Red:
				containerColor = ColorsDef.lightRedInfo;
				break;
			default:
				break;
		}
		container.setBackgroundColor(containerColor);

		if (caption != null)
			caption.labelColor = style == eStyle.Red ? Color.black : ColorsDef.FromInt(128,128,128);
		
		if (borders != null)
			borders.setEnabled(style == eStyle.Red);

		textLabel.labelColor = style == eStyle.Red ? ColorsDef.redDeadlineText : Color.black;
	}

	public bool Passive
	{
		get
		{
			if (button != null)
				return button.Active;
			return false;
		}
		set
		{
			if (button != null)
				button.Passive = value;
		}
	}
}
