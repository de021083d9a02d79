/*
 * Notification row announcing a saved viewpoint. Clicking its action opens the scene screen with
 * the viewpoints panel in the right panel, and either click raises an event that the builder uses
 * to close the row.
 */
using System;
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using ui.panel;
using ui.screens;
using ui.text;
using application.logic;

public class NewViewPointNotification : BaseNotification
{
    [SerializeField]
    TextControl textLabel;
    [SerializeField]
    TextControl secondTextLabel;
    [SerializeField]
    Element goToViewpoint;
    [SerializeField]
    Element wholeElem;

    public event System.Action actionClicked = () => { };
    public event System.Action wholeElementClicked = () => { };

    void Awake()
    {
        goToViewpoint.clickCallback += HandleClickCallback;
        wholeElem.clickCallback += () => { wholeElementClicked(); };

        Type = NotificationType.ViewPoints;
    }

    public void SetText(string name)
    {
        // The viewpoint name fills the localized template, and Value keeps the bare name.
        textLabel.Value = String.Format(UserText.ViewPointSaved, name);
        Value = name;
    }

    void HandleClickCallback()
    {
        Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.SCENE_SCREEN);
        Singleton<RightPanel>.Instance.Child = Singleton<ViewPointsPanel>.Instance;
        actionClicked();
    }
}
