/*
 * Edits a yes/no marker value that can also be left unset. Awake wires the done and clear buttons
 * and the two toggles. Refresh sets the toggles from the caller's state. Done, a yes or no click,
 * and ForceClose all raise onFinish with two values: whether either toggle is on, and whether yes
 * is on.
 */
using UnityEngine;
using System;
using Daltalia.Localization;
using aux;
using iGUI;
using ui.common;

public class GUIMarkerEditBool : MonoBehaviour, IToggleVisibilty, iEditInfo
{
    public event Action<bool,bool> onFinish;

    [NonSerialized] public iGUIElement container;

    [SerializeField] Element clearButton;
    [SerializeField] Element doneButton;
    [SerializeField] ToggleStrokeButton yes;
    [SerializeField] ToggleStrokeButton no;

    public void ToggleVisible(bool enable)
    {
        container.setEnabled(enable);
    }



    void Awake()
    {
        container = GetComponent<iGUIElement>();
        doneButton.clickCallback += OnDoneClicked;
        clearButton.clickCallback += OnClearClicked;
        yes.onClick += HandleOnYesClick;
        no.onClick += HandleOnNoClick;
    }

    /// <summary>
    /// Both toggles are reset first so no earlier choice survives; yesSelected is ignored when
    /// anySelected is false.
    /// </summary>
    public void Refresh(bool anySelected, bool yesSelected)
    {
        yes.Toggle(false);
        no.Toggle(false);

        if (anySelected)
        {
            if (yesSelected)
            {
                yes.Toggle(true);
            }
            else
            {
                no.Toggle(true);
            }
        }
    }

    /// <summary>
    /// A yes or no click reports at once, without waiting for the done button.
    /// </summary>
    private void HandleOnYesClick()
    {
        yes.Toggle(true);
        no.Toggle(false);
        OnDoneClicked();
    }

    private void HandleOnNoClick()
    {
        yes.Toggle(false);
        no.Toggle(true);
        OnDoneClicked();
    }

    public bool IsOpen()
    {
        return container.enabled;
    }

    public void ForceClose()
    {
        OnDoneClicked();
    }

    /// <summary>
    /// Clearing raises nothing; listeners see the unset state (false, false) only on the next done
    /// or ForceClose.
    /// </summary>
    void OnClearClicked()
    {
        yes.Toggle(false);
        no.Toggle(false);
    }

    void OnDoneClicked()
    {
        if (onFinish != null)
        {
            onFinish(yes.IsOn() || no.IsOn(), yes.IsOn());
        }
    }

}
