/*
 * Picks a marker status. Start builds one selectable entry per status, and a single highlighted
 * entry is tracked. Clicking an entry selects it and reports through onReturn at once. The return
 * button and ForceClose also report through onReturn. Restore clears the selection first, so it
 * reports (false, none). SelectStatus with an enum presets the highlight, but before Start the
 * list is empty and the call just clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using iGUI;
using ui.common;
using vim;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerEditStatus : MonoBehaviour, IToggleVisibilty, iEditInfo
{
    public event Action<bool, Marker.StatusEnum> onReturn;

    [NonSerialized]
    public iGUIElement container;

    [SerializeField] SelectableStatus statusPrefab;
    [SerializeField] iGUIElement statusesContainer;
    [SerializeField] Element returnButton;
    [SerializeField] Element restoreButton;

    SelectableStatus selectedStatus;
    List<SelectableStatus> statuses = new List<SelectableStatus>();

    public void ToggleVisible(bool enable)
    {
        container.setEnabled(enable);
    }

    public void ToggleView(bool single)
    {
        restoreButton.setEnabled(!single);
    }

    public bool IsOpen()
    {
        return container.enabled;
    }

    void Awake()
    {
        container = GetComponent<iGUIElement>();
        returnButton.clickCallback += OnReturnClicked;
        restoreButton.clickCallback += OnRestoreClicked;
    }

    private void OnRestoreClicked()
    {
        ClearSelection();
        OnReturnClicked();
    }

    void Start()
    {
        CreateStatuses();
    }

    public void ForceClose()
    {
        OnReturnClicked();
    }

    /// <summary>
    /// No selection gives (false, none), distinct from choosing the none entry, which gives (true,
    /// none).
    /// </summary>
    void OnReturnClicked()
    {
        if (onReturn != null)
        {
            if (selectedStatus == null)
            {
                onReturn(false, Marker.StatusEnum.none);
            }
            else
            {
                onReturn(true, selectedStatus.eType);
            }
        }
    }

    public void ClearSelection()
    {
        SelectStatus((SelectableStatus)null);
    }

    /// <summary>
    /// An enum with no matching entry resolves to null and clears the selection.
    /// </summary>
    public void SelectStatus(Marker.StatusEnum estatus)
    {
        var s = statuses.Where(s1 => s1.eType == estatus).FirstOrDefault();

        SelectStatus(s);
    }

    /// <summary>
    /// Entries are created in this fixed order and named with a three-digit index prefix, e.g. the
    /// third becomes 002.&lt;prefab name&gt;.
    /// </summary>
    void CreateStatuses()
    {
        var t = new List<Marker.StatusEnum>();
        t.Add(Marker.StatusEnum.none);
        t.Add(Marker.StatusEnum.qa);
        t.Add(Marker.StatusEnum.rdy);
        t.Add(Marker.StatusEnum.wip);

        foreach (Marker.StatusEnum s in t)
        {
            MarkerElement2.Status status = MarkerElement2.statuses[s];

            GameObject go = GameObject.Instantiate(statusPrefab.gameObject) as GameObject;
            go.transform.parent = statusesContainer.transform;
            go.name = string.Format("{0:000}.{1}", statuses.Count, go.name);
            SelectableStatus statusC = go.GetComponent<SelectableStatus>();
            // statusC is declared inside the loop, so each handler captures its own entry.
            statusC.onClick += () =>
            {
                StatusClicked(statusC);
                OnReturnClicked();
            };
            statusC.Refresh(status);
            statuses.Add(statusC);
        }
    }

    void StatusClicked(SelectableStatus status)
    {
        SelectStatus(status);
    }

    /// <summary>
    /// Reselecting the current entry does nothing; otherwise the old highlight is removed before
    /// the new one is set, and null only removes it.
    /// </summary>
    void SelectStatus(SelectableStatus status)
    {
        if (selectedStatus == status)
        {
            return;
        }
        if (selectedStatus != null)
        {
            selectedStatus.ToggleHighlight(false);
        }
        selectedStatus = status;
        if (status != null)
        {
            selectedStatus.ToggleHighlight(true);
        }
    }
}
