/*
 * Column of a marker info panel showing either one value through SetTex or the multiple-values
 * label, never both.
 */
using UnityEngine;
using iGUI;

/// <summary>
/// visible column in SheetMarkerInfoGUI
/// </summary>
public class GuiMarkerInfoToggle : MonoBehaviour
{
    [System.NonSerialized]
    public iGUIElement background;

    public ui.common.Element editButton;

    [SerializeField]
    iGUILabel multiple;

    [SerializeField]
    iGUILabel current;

    /// <summary>
    /// background is the element on this same object, found at Awake.
    /// </summary>
    void Awake()
    {
        background = GetComponent<iGUIElement>();
    }

    public void ShowMultiple()
    {
        current.setEnabled(false);
        multiple.setEnabled(true);
    }

    public void SetTex(string text)
    {
        current.label.text = text;
        current.setEnabled(true);
        multiple.setEnabled(false);
    }

    /// <summary>
    /// Write-only; passes the value to the edit button.
    /// </summary>
    public bool Passive
    {
        set
        {
            editButton.Passive = value;
        }
    }
}
