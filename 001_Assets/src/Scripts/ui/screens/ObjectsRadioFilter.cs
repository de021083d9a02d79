/*
 * Wraps one toggle in the discipline radio group: it forwards the toggle's click as onClick but
 * leaves the state change to whoever handles the click, which calls Toggle. Toggle flips the 0/1
 * state and enables `pipka` only while the toggle is on. The label text and the Guid set by Init
 * identify the filter to its owner.
 */
using System;

using UnityEngine;

/// <summary>
/// Handles the objects of radio group.
/// </summary>
public class ObjectsRadioFilter : MonoBehaviour
{
    [NonSerialized]
    public iGUI.iGUIElement container;

    public event Action onClick;

    public iGUIToggleButtonController toggle;
    public iGUI.iGUIElement pipka;
    public iGUI.iGUILabel label;

    public string text
    {
        get { return label.label.text; }
    }

    public Guid ID { get; private set; }

    private void Awake()
    {
        container = GetComponent<iGUI.iGUIElement>();
        toggle.clickCallback2 += OnClick;
    }

    private void OnClick(iGUIToggleButtonController btn)
    {
        if (this.onClick != null)
        {
            this.onClick();
        }
    }

    public void Toggle()
    {
        // Flips between 1 and 0, so any state other than 1 becomes 1; `pipka` follows the new
        // state.
        this.toggle.CurrentState = this.toggle.CurrentState == 1 ? 0 : 1;
        this.pipka.setEnabled(this.toggle.CurrentState == 1);
    }

    public bool CurrentState { get { return this.toggle.CurrentState == 1; } }

    public void Init(string text, Guid id)
    {
        this.label.label.text = text;
        ID = id;
    }
}
