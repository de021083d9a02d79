/*
 * Edits a marker title in a multiline field. Refersh loads the text and FocusOnText moves focus
 * into the field. The return button, the Enter key and ForceClose all report the field's current
 * value through onReturn.
 */
using UnityEngine;
using System;
using iGUI;
using ui.common;
using ui.text;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerEditTitle : MonoBehaviour, IToggleVisibilty, iEditInfo
{
    public event Action<string> onReturn;

    [NonSerialized]
    public iGUIElement container;

    [SerializeField] Element returnButton;
    [SerializeField] MultilineField textField;

    void Awake()
    {
        container = GetComponent<iGUIElement>();
        returnButton.clickCallback += OnReturnClicked;
        // Enter submits the text just like the return button.
        textField.enterKeyCallback += a => { OnReturnClicked(); };
    }

    public bool IsOpen()
    {
        return container.enabled;
    }

    /// <summary>
    /// Only sets the field; it does not raise onReturn.
    /// </summary>
    public void Refersh(string text)
    {
        textField.Value = text;
    }

    public void FocusOnText()
    {
        textField.focus();
    }

    #region IToggleVisibilty implementation
    public void ToggleVisible(bool enable)
    {
        container.setEnabled(enable);
    }
    #endregion

    #region iEditInfo implementation
    public void ForceClose()
    {
        OnReturnClicked();
    }
    #endregion

    void OnReturnClicked()
    {
        if (onReturn != null)
        {
            onReturn(textField.Value);
        }
    }
}
