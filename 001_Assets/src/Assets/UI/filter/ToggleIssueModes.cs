/*
 * Keeps one of three mode toggle buttons (2D, 3D, markup) lit and reports clicks without changing
 * the lit mode itself; callers must call ToggleOn to move the highlight. The mode-to-button map is
 * built lazily from the serialized buttons, and visibility is stored inverted in an animatable's
 * original state.
 */
using System;
using UnityEngine;
using ui.common;
using System.Collections.Generic;
using iGUI;

public partial class ToggleIssueModes : MonoBehaviour
{
    public enum Mode
    {
        Mode2D,
        Mode3D,
        ModeMarkup,
        /// <summary>
        /// None has no button, so ToggleOn(None) turns every button off.
        /// </summary>
        None,
        /// <summary>
        /// Alias with the same value as Mode2D, so both names select the same toggle.
        /// </summary>
        ModeMarkers = Mode2D,
    }
    public event Action<Mode> OnModeClicked;

    [SerializeField]
    private Animatable transparencyAnimation;
    public iGUIElement sheetsIndicator, sheetsIndicatorLines, sheetsIndicatorArrow;

    [SerializeField]
    private ToggleButton toggle2D;
    [SerializeField]
    private ToggleButton toggle3D;
    [SerializeField]
    private ToggleButton toggleImg;
    private Dictionary<Mode, ToggleButton> _toggles;

    /// <summary>
    /// Built on first access from the serialized buttons and reused after that.
    /// </summary>
    private Dictionary<Mode, ToggleButton> toggles
    {
        get
        {
            if (_toggles == null)
            {
                _toggles = new Dictionary<Mode, ToggleButton>();
                _toggles.Add(Mode.Mode2D, toggle2D);
                _toggles.Add(Mode.Mode3D, toggle3D);
                _toggles.Add(Mode.ModeMarkup, toggleImg);
            }
            return _toggles;
        }
    }

    private Mode _current = Mode.ModeMarkup;
    public Mode current
    {
        get { return _current; }
        private set { _current = value; }
    }
    public bool Visible
    {
        get { return !transparencyAnimation.OriginalState; }
        set { transparencyAnimation.OriginalState = !value; }
    }

    /// <summary>
    /// Applies the initial ModeMarkup state, then hooks each button's click; copying the pair into
    /// local gives each lambda its own key.
    /// </summary>
    private void Awake()
    {
        ToggleOn(current);
        foreach (var t in toggles)
        {
            var local = t;
            local.Value.clickCallback += () => HandleModeClick(local.Key);
        }
    }

    public void ToggleOn(Mode mode)
    {
        current = mode;
        foreach (var t in toggles)
        {
            // CurrentState 1 marks the chosen button and 0 marks all the others.
            t.Value.CurrentState = t.Key == mode ? 1 : 0;
        }
    }

    public void ToggleActive(Mode mode, bool active)
    {
        toggles[mode].Passive = !active;
    }

    private void HandleModeClick(Mode mode)
    {
        if (OnModeClicked != null)
        {
            OnModeClicked(mode);
        }
    }
}
