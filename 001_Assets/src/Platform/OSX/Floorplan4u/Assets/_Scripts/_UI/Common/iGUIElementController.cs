/*
 * Extends the style controller with real colour and font handling for lists of labels and
 * background elements, and routes clicks from the area button to callbacks. Awake applies the
 * stored font and colour schemes and the style for the current state, then subscribes
 * OnClickAction to the area's click event. The scheme setters fill the two ColorSets. The normal,
 * hover and passive overrides push the matching colour from each set into every listed label and
 * background element.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using iGUI;

[ExecuteInEditMode]
public class iGUIElementController : iGUIStyleController
{
	/// <summary>
	/// The lookup is cached, so GetComponent runs only on first access.
	/// </summary>
	private iGUIElement _container;
	public iGUIElement container { 
		get {
			if (_container == null)
				_container = GetComponent<iGUIElement>();
			return _container;
		}
	}
	
	[SerializeField] private List<iGUILabel> labelElements = new List<iGUILabel>();
	[SerializeField] private List<iGUIElement> backgroundElements = new List<iGUIElement>();
	
	[SerializeField]
	public ColorSet labelColors = new ColorSet();
	[SerializeField]
	public ColorSet backgroundColors = new ColorSet();

	/// <summary>
	/// These inspector-configured actions run in order on every click, after both delegate
	/// callbacks.
	/// </summary>
	public iGUIAction[] onClick;

	[NonSerialized][HideInInspector]
	public iGUIEventCallback clickCallback;

	[HideInInspector]
	public event Action clickCallback2; 
	
	
	/// <summary>
	/// base.Awake must run first so the area button is found and its state callbacks hooked before
	/// the initial style is applied.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		RefreshAppearence();
		if (area != null)
			area.clickCallback += OnClickAction;
	}
	
	void OnClickAction(iGUIElement caller) {
		if (clickCallback != null)
			clickCallback(caller);

		if (clickCallback2 != null)
			clickCallback2();
		
		foreach (var action in onClick) {
			if (action != null)
				action.act(caller);
		}
	}
	
	protected override void SetColorScheme(ColorScheme scheme)
	{
		// Default leaves the serialized colours untouched, so colour sets edited in the inspector
		// are kept.
		if (scheme == ColorScheme.Default)
			return;
		switch (scheme) {
		case ColorScheme.OnGray:
			labelColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
			backgroundColors.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
			break;
		case ColorScheme.OnWhite:
			labelColors.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
			backgroundColors.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
			break;
		case ColorScheme.OnBlack:
			labelColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
			backgroundColors.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
			break;
		default:
			// do nothing
			break;
		}
		// Reapplies the state style so the newly chosen colours show at once, not at the next
		// state change.
		RefreshStyle();
	}
	
	protected override void SetFontSheme(FontScheme scheme)
	{
		if (fontScheme == FontScheme.Default)
			return;
		switch (scheme) {
		case FontScheme.FontLight14:
			labelElements.ForEach((label) => SetFont(label, FontsDef.RobotoLight,	FontsDef.FontSize14) );
			break;
		case FontScheme.FontBold14:
			labelElements.ForEach((label) => SetFont(label, FontsDef.RobotoBold, 	FontsDef.FontSize14) );
			break;
		case FontScheme.FontMedium14:
			labelElements.ForEach((label) => SetFont(label, FontsDef.RobotoMedium,	FontsDef.FontSize14) );
			break;
		case FontScheme.FontRegular14:
			labelElements.ForEach((label) => SetFont(label, FontsDef.RobotoRegular,	FontsDef.FontSize14) );
			break;
		default:
			Debug.LogWarning("unknown font");
			break;
		}
	}
	
	protected override void SetNormalStyle()
	{
		base.SetNormalStyle();
		SetStyle(labelColors.normalColor, backgroundColors.normalColor);
	}
	
	protected override void SetHoverStyle()
	{
		base.SetHoverStyle();
		SetStyle(labelColors.hoverColor, backgroundColors.hoverColor);
	}
	
	protected override void SetPassiveStyle()
	{
		base.SetPassiveStyle();
		SetStyle(labelColors.passiveColor, backgroundColors.passiveColor);
	}
	
	void SetStyle(Color lableColor, Color backgroundColor)
	{
		// Labels take the text colour and background elements take the background colour; either
		// list may be empty.
		labelElements.ForEach((e) => e.labelColor = lableColor);
		backgroundElements.ForEach((e) => e.backgroundColor = backgroundColor);
	}
}
