/*
 * A button that cycles through a list of ToggleStates on each click. Each state sets the three
 * style backgrounds and the label text, and then runs that state's optional iGUIAction. Start
 * hooks the click handler and applies the initial state, action included. Assigning CurrentState
 * changes only the visuals and does not run the action.
 */
using System;
using UnityEngine;
using iGUI;

public class iGUIToggleButton : iGUIButton {
    [Serializable]
    public class ToggleState {
        public Texture2D normalBackground;
        public Texture2D hoverBackground;
        public Texture2D activeBackground;
        
        public string text;
        
        public iGUIAction onClick;
    }
    
    public ToggleState[] toggleStates;
    
    private int _currentState = 0;
    public int CurrentState {
        get {
            return _currentState;
        }
        set {
            _currentState = value;
            // Out-of-range values are stored but leave the visuals unchanged. Clicks are then
            // ignored until a valid value is assigned.
            if(_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState) {
                Set(toggleStates[_currentState]);
            }
        }
    }
    
	// Use this for initialization
	void Start () {
        this.clickCallback+=this.clickCallbackImplemetation;
        if(_currentState >= 0 && toggleStates != null && toggleStates.Length > _currentState) {
            Apply(toggleStates[_currentState]);
        }
	}

    void clickCallbackImplemetation(iGUIElement caller) {
        if (_currentState < 0 || toggleStates == null || toggleStates.Length <= _currentState) return;
        // The index wraps around. With three states, a click on state 2 goes to 0.
        _currentState++;
        _currentState %= toggleStates.Length;
        Apply(toggleStates[_currentState]);
    }
    
    void Apply(ToggleState state) {
        Set(state);
        if(state == null) return;
        iGUIAction action = state.onClick;
        if(action == null) return;
        action.startActRoutine(this);
    }
    
    void Set(ToggleState state) {
        if(state == null) return;
        this.style.normal.background     = state.normalBackground;
        this.style.hover.background      = state.hoverBackground;
        this.style.active.background     = state.activeBackground;
        
        this.label.text = state.text;
    }
}//class end
