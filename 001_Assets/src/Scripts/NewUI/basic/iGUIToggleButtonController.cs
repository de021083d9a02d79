/*
 * Draws an iGUI button with an on/off state and a color set for each state. A click runs
 * clickCallback, then clickCallback2, then each onClick action, but never flips the state itself.
 * Callers change the state through SetState, Toggle or CurrentState, and only a real change
 * restyles the button and raises stateChanged. The setting actions in this program flip a setting
 * on click and let its change event set CurrentState. The normal, hover and passive style
 * overrides pick the on or off set by the current state.
 */
using iGUI;
using UnityEngine;
using System;

[ExecuteInEditMode]
public class iGUIToggleButtonController : iGUIStyleController
{
	/// <summary>
	/// Texture and text colors used while off; stateOn below is used while on.
	/// </summary>
	[SerializeField]
	private ToggleButtonColors stateOff;
	[SerializeField]
	private ToggleButtonColors stateOn;
	[SerializeField]
	private iGUIPanel panel;
	[SerializeField]
	private iGUILabel label;
	
	public iGUIAction[] onClick;

	[NonSerialized, HideInInspector]
	public iGUIEventCallback clickCallback;
	public event Action<iGUIToggleButtonController> clickCallback2;
	
	/// <summary>
	/// Serialized, so a button can start on from the inspector.
	/// </summary>
	[SerializeField]
	private bool _state = false;
	public bool On { get { return _state; } }
	public event Action<bool> stateChanged;

	protected override void Awake ()
	{
		base.Awake();
		
		// Falls back to the first child panel; if there is none, only an error is logged.
		if(panel == null)
		{
			panel = GetComponentInChildren<iGUIPanel>();
			if(panel == null)
			{
				Debug.LogError("no panel");
			}
		}
		
		// Styles the button for its serialized state before any click can arrive.
		RefreshAppearence();
		
		area.clickCallback += OnClickAction;
	}
	
	//can be binded with UI
	public int CurrentState 
	{ 
		get{ return On ? 1 : 0; } 
		set{ SetState(value == 1);} 
	}
	public void Toggle()
	{
		SetState(!_state);
	}
	public void SetState(bool on)
	{
		// The same value does nothing: no restyle and no event.
		if(_state != on)
		{
			_state = on;
			RefreshStyle();
			if(stateChanged != null)
			{
				stateChanged(_state);
			}
		}
	}
	private void OnClickAction(iGUIElement caller)
	{
		if(clickCallback != null)
		{
			clickCallback(caller);
		}
		if(clickCallback2 != null)
		{
			clickCallback2(this);
		}
		// Null entries in onClick are skipped.
		foreach (var action in onClick)
		{
			if(action != null)
			{
				action.act(caller);
			}
		}
	}
	
	protected override void SetColorScheme (ColorScheme scheme)
	{
		// None leaves the colors as they are and skips the refresh.
		if(scheme == ColorScheme.None)
			return;
		
		switch(scheme)
		{
		// Each scheme gives the on and off sets identical colors. OnWhite alone uses a separate
		// normal color for text.
		case ColorScheme.OnGray:
			stateOff.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
			stateOn.textureStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
			stateOff.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
			stateOn.textStyle.SetColors(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis);
			break;
		case ColorScheme.OnWhite:
			stateOff.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
			stateOn.textureStyle.SetColors(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
			stateOff.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
			stateOn.textStyle.SetColors(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
			break;
		case ColorScheme.OnBlack:
			stateOff.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
			stateOn.textureStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
			stateOff.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
			stateOn.textStyle.SetColors(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis);
			break;
		}
		
		RefreshStyle();
	}
	
	protected override void SetFontSheme (FontScheme scheme)
	{
		if(this.fontScheme == FontScheme.None)
			return;
		
		switch(scheme)
		{
		case FontScheme.FontLight14:
			SetFont(label, FontsDef.RobotoLight, FontsDef.FontSize14);
			break;
		case FontScheme.FontBold14:
			SetFont(label, FontsDef.RobotoBold, FontsDef.FontSize14);
			break;
		case FontScheme.FontMedium14:
			SetFont(label, FontsDef.RobotoMedium, FontsDef.FontSize14);
			break;
		case FontScheme.FontRegular14:
			SetFont(label, FontsDef.RobotoRegular, FontsDef.FontSize14);
			break;
		}
	}
	
	protected override void SetNormalStyle ()
	{
		base.SetNormalStyle();
		// Chooses the on or off set by the current state, after the base style is applied; hover
		// and passive below do the same.
		var currentStateStyle = On ? stateOn : stateOff;
		SetStyle(currentStateStyle.textureStyle.normalTexture, currentStateStyle.textureStyle.normalColor, currentStateStyle.textStyle.normalColor);
	}
	
	protected override void SetHoverStyle ()
	{
		base.SetHoverStyle ();
		var currentStateStyle = On ? stateOn : stateOff;
		SetStyle(currentStateStyle.textureStyle.hoverTexture, currentStateStyle.textureStyle.hoverColor, currentStateStyle.textStyle.hoverColor);
	}
	
	protected override void SetPassiveStyle ()
	{
		base.SetPassiveStyle ();
		var currentStateStyle = On ? stateOn : stateOff;
		SetStyle(currentStateStyle.textureStyle.passiveTexture, currentStateStyle.textureStyle.passiveColor, currentStateStyle.textStyle.passiveColor);
	}
	
	/// <summary>
	/// A null texture keeps the panel's existing background, and the label is optional.
	/// </summary>
	private void SetStyle(Texture2D texture, Color texColor, Color labelColor)
	{
		panel.backgroundColor = texColor;
		if(texture != null)
		{
			panel.style.normal.background = texture;
		}
		if(label != null)
		{
			label.labelColor = labelColor;
		}
	}
	
	/// <summary>
	/// One state's look: a texture style for the panel and a color set for the label text.
	/// </summary>
	[Serializable]
	public class ToggleButtonColors
	{
		public TextureColorStyle textureStyle = new TextureColorStyle();
		public ColorSet textStyle = new ColorSet();
	}
}
