/*
 * Shows the date strip of a chat entry. Init stores the date, renders it through Markers2 and
 * turns the container white. Awake subscribes to language changes and OnDestroy unsubscribes, so
 * the label is re-rendered in the current language.
 */
using iGUI;
using UnityEngine;
using Daltalia.Localization;
using System;

[RequireComponent(typeof(iGUIElement))]
public class MarkerDateElement : MonoBehaviour
{
    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    public iGUILabel dateLabel;

    private DateTime initDate;

    private void Awake()
    {
        aux.Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshDateLabel;
    }

    private void OnDestroy()
    {
        aux.Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= RefreshDateLabel;
    }

    public void Init(DateTime date)
    {
        initDate = date;
        RefreshDateLabel();

        container.backgroundColor = Color.white;
    }

    private void RefreshDateLabel()
    {
        dateLabel.label.text = aux.Singleton<Markers2>.Instance.GetDateString(initDate);
    }

    /// <summary>
    /// Ignores the color, so the strip keeps the white set in Init.
    /// </summary>
    public void SetBackground(Color color)
    {
    }
}
