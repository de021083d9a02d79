/*
 * Wraps an iGUI toggle controller with a width-fitted label, forwarding its click and state-change
 * events and exposing its on state and full label text. Toggle(bool) sets the state directly and
 * Toggle() flips it; list code identifies buttons by the text from Text.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class ToggleStrokeButton : MonoBehaviour {
    /// <summary>
    /// Taken from this object's own iGUIElement in Awake.
    /// </summary>
    [NonSerialized]
    public iGUIElement container;
    [SerializeField]
    private iGUIToggleButtonController toggle;
    [SerializeField]
    private WidthByLabel label;

    public event Action onClick;
    public event Action<bool> stateChanged;

    #region MonoBehaviour
    void Awake()
    {
        this.container = GetComponent<iGUIElement>();
        toggle.clickCallback2 += OnClick;
		toggle.stateChanged += HandleStateChanged;
    }
    #endregion

    private void HandleStateChanged(bool state){
        if(this.stateChanged != null) stateChanged(state);
    }

    void OnClick(iGUIToggleButtonController btn){
        if(this.onClick != null) onClick();
    }

    public bool IsOn()
    {
        return toggle.On;
    }

	public void SetText(string text, int maxWidth = 0)
    {
		// The tooltip always receives the full text passed in, whatever the label shows within
		// maxWidth.
		label.Refresh(text, maxWidth);
        toggle.area.label.tooltip = text;
    }
    public void Toggle(bool selected){
        this.toggle.SetState(selected);
    }
    public void Toggle(){
        this.toggle.Toggle();
    }
    public string Text()
    {
        return label.GetFullText();
    }
}
