/*
 * Base class that tracks an area button's state and reapplies a style whenever that state changes.
 * Awake finds the area button if none is assigned and subscribes to its passive, activate, hover
 * and mouse-up events. Each handler calls RefreshStyle, which picks the passive, hover or normal
 * style through virtual methods that subclasses implement.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode]
public class iGUIStyleController : MonoBehaviour 
{
	[SerializeField]
	public iGUIAreaButton area;
	[SerializeField]
	public ColorScheme currentScheme;
	
	[SerializeField] protected FontScheme fontScheme;
	
	[SerializeField] bool refresh;
	
	protected virtual void Awake()
	{
		if (area == null)
			area = GetComponentInChildren<iGUIAreaButton>();
		if (area != null) { 
			area.onBecomePassiveCallback += OnBecomePassive;
			area.onActivatedCallback += OnActivated;
			
			area.mouseOverCallback += MouseOver;
			area.mouseOutCallback += MouseOut;
			
			area.onHot += OnBecomeHot;
			area.onMouseUp += OnMouseUp;
		}
	}
	
	void OnDisable()
	{
		RefreshStyle();
	}
	
	/// <summary>
	/// Without an area button no state events fire, so setting the value applies the style
	/// directly.
	/// </summary>
	public bool Passive {
		get {
			if (area != null)
				return area.Passive;
			return false;
		}
		set {
			if (area != null) {
				area.Passive = value;
			} else {
				if (value)
					SetPassiveStyle();
				else SetNormalStyle();
			}
		}
	}
	
	public void RefreshAppearence()
	{
		SetFontSheme(fontScheme);
		SetColorScheme(currentScheme);
		RefreshStyle();
	}
	
	protected virtual void SetNormalStyle() {}
	protected virtual void SetHoverStyle() {}
	protected virtual void SetPassiveStyle() {}
	protected virtual void SetFontSheme(FontScheme sheme){}
	protected virtual void SetColorScheme(ColorScheme sheme){}
	
	protected void RefreshStyle()
	{
		// With no area button there is no hover or passive state, so the normal style is always
		// used.
		if (area == null) { 
			SetNormalStyle();
			return;
		}
		if (Passive)
			SetPassiveStyle();
		else if (area.isMouseOver)
			SetHoverStyle();
		else SetNormalStyle();
	}
	
	protected void SetFont(iGUILabel label, Font font, int size) {
		label.style.font = font;
		label.style.fontSize = size;
	}
	
	void OnBecomePassive(iGUIElement caller) {
		RefreshStyle();
	}
	
	void OnActivated(iGUIElement caller) {
		RefreshStyle();
	}
	
	void MouseOver(iGUIElement caller)
	{
		if (area.Passive)
			return;
		RefreshStyle();
	}
	
	void MouseOut(iGUIElement caller)
	{
		if (area.Passive)
			return;
		RefreshStyle();
	}
	
	void OnBecomeHot(iGUIElement caller) {
		if (area.Passive)
			return;
		SetHoverStyle();
	}
	
	void OnMouseUp(iGUIElement caller) {
		if (area.Passive)
			return;
		// When the area is not reported visible, the normal style is set instead of reading the
		// hover state.
		if (iGUIHelper.IsVisible(area))
			RefreshStyle();
		else SetNormalStyle();
	}
}
