/*
 * Switches a profile text field between an editable look and a locked look. Toggle(true) sets the
 * enabled background and black text, makes the control editable and active, hides the stroke
 * element and shows the clear button. Toggle(false) does the reverse and uses ColorsDef.gb_def for
 * the text. Value and SetText pass straight through to the text control.
 */
using System;
using System.Runtime.CompilerServices;
using iGUI;
using UnityEngine;
using aux;

using ui.common;

[Serializable]
public class ProfileTextField : MonoBehaviour
{
    [SerializeField]
    public iGUIPanel container;
    [SerializeField]
    public ui.text.TextControl text;
    [SerializeField]
    public Element stroke;
    [SerializeField]
    public Element clear;

    [SerializeField]
    public Color disabledBackgroundColor;
    [SerializeField]
    public Color enabledBackgroundColor;

    public void Toggle(bool enabled)
    {
        container.backgroundColor = enabled ? enabledBackgroundColor : disabledBackgroundColor;
        text.labelColor = enabled ? Color.black : ColorsDef.gb_def;
        text.SetDefaultColor(text.labelColor);
        text.Passive = !enabled;
        text.readOnly = !enabled;
        stroke.enabled = !enabled;
        if (clear != null)
            clear.enabled = enabled;
    }

    public string Value
    {
        get
        {
            return text.Value;
        }
    }

    public void SetText(string s)
    {
        text.Value = s;
    }

    public bool IsReadOnly()
    {
        return text.readOnly;
    }
}
