/*
 * One selectable microphone entry that reports clicks through OnSelect. Clicking an unselected
 * item toggles it and reports. Clicking the selected item reports again without toggling, which
 * lets the list close. Select toggles the button only when the state actually changes, which keeps
 * selected in step with the button.
 */
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using ui.text;

//Script for every item in list of microphones on Join Room screen
public class MicrophoneItem : MonoBehaviour
{

    private ToggleButton mainButton;
    private bool selected;

    private string microName;
    private ToggleStyleController styleController;

    /// <summary>
    /// Starts as an empty delegate so that OnClick can invoke it without a null check.
    /// </summary>
    public System.Action<MicrophoneItem, string> OnSelect = (MicrophoneItem a, string b) => { };

    void Awake()
    {
        mainButton = GetComponent<ToggleButton>();
        styleController = GetComponent<ToggleStyleController>();
        if (mainButton)
        {
            mainButton.clickCallback += OnClick;
        }
        selected = false;
    }

    private void OnClick()
    {
        if (selected)
        {
            OnSelect(this, microName);
            return;
        }

        // Toggle is called only here and in Select, always paired with flipping selected.
        mainButton.Toggle();
        selected = !selected;
        if (selected)
        {
            OnSelect(this, microName);
        }
    }

    public void SetName(string name)
    {
        microName = name;
        if (styleController)
        {
            styleController.SetTitle(name);
        }
    }

    public void Select(bool state)
    {
        if (selected != state)
        {
            selected = state;
            mainButton.Toggle();
        }
    }

}
