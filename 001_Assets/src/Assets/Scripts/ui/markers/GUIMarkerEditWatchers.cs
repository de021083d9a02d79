/*
 * Picks a marker's watchers, showing one toggle button per team user ordered by full name. Refresh
 * destroys the previous buttons, rebuilds them from the user list and toggles those in the watcher
 * list. toggleWatchers holds display order, while user2control maps each user to its button for
 * clicks and results. The filter hides buttons that fail it, and the scroll height follows the
 * visible count. Done or ForceClose raise onDone.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using static vib.Project;
using ui.common;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerEditWatchers : MonoBehaviour, IToggleVisibilty, iEditInfo
{
    public event Action<List<TeamUser>> onDone;

    [NonSerialized]
    public iGUIElement container;

    [SerializeField] iGUIScrollView scrollView;

    [SerializeField] ToggleStrokeButton watcherPrefab;
    [SerializeField] iGUIElement watchersContainer;

    [SerializeField] Element clearButton;
    [SerializeField] Element doneButton;

    [SerializeField] SimpleFilterViewImpl objectsFilterView;

    [SerializeField] iGUILabel noMatchesFoundLabel; 

    List<ToggleStrokeButton> toggleWatchers = new List<ToggleStrokeButton>();
    /// <summary>
    /// Keyed by TeamUser, so lookups follow TeamUser equality; a user listed twice maps to the last
    /// button created for it.
    /// </summary>
    Dictionary<TeamUser, ToggleStrokeButton> user2control = new Dictionary<TeamUser, ToggleStrokeButton>();
    FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();
    #region IToggleVisibilty implementation
    public void ToggleVisible(bool enable)
    {
        container.setEnabled(enable);
    }
    #endregion

    void Awake()
    {
        container = GetComponent<iGUIElement>();
        doneButton.clickCallback += OnDoneClicked;
        clearButton.clickCallback += OnClearClicked;

        filter.ConnectRequest(new ToggleButtonFilterRequest(objectsFilterView, FilterObjectType.Objects));
        filter.OnFilterChanged += OnFilterChanged;
    }

    public bool IsOpen()
    {
        return container.enabled;
    }

    public void ForceClose()
    {
        OnDoneClicked();
    }

    void OnClearClicked()
    {
        toggleWatchers.ForEach(f => f.Toggle(false));
    }

    void OnDoneClicked()
    {
        // Results are read from the dictionary, so their order is its enumeration order, not the
        // display order.
        var result = user2control.Where(b => b.Value.IsOn()).ToList().ConvertAll(a => a.Key);

        if (onDone != null)
        {
            onDone(result);
        }
    }

    /// <summary>
    /// string.CompareTo compares with the current culture; a null FullName on x throws.
    /// </summary>
    static int CompareTeamUser(TeamUser x, TeamUser y)
    {
        return x.FullName.CompareTo(y.FullName);
    }

    /// <summary>
    /// Both lists belong to the caller, and users is sorted in place.
    /// </summary>
    public void Refresh(List<TeamUser> users, List<TeamUser> watchers)
    {
        toggleWatchers.ForEach(a => 
            {
                a.transform.parent = null;
                Destroy(a.gameObject);
            });
        user2control.Clear();
        toggleWatchers.Clear();

        users.Sort(CompareTeamUser);
        foreach (var user in users)
        {
            AddItem(user);
        }

        // Every watcher must also be in users, or the indexer throws KeyNotFoundException.
        watchers.ForEach(w => {
            user2control[w].Toggle();
        });

        RefreshScroll();
    }

    private void AddItem(TeamUser user)
    { 
        GameObject go = GameObject.Instantiate(watcherPrefab.gameObject) as GameObject;
        go.transform.parent = watchersContainer.transform;
        // Named by the dictionary count before insertion, which is the user's position in the
        // sorted list.
        iGUIHelper.NameByOrder(go, user2control.Count);
        ToggleStrokeButton watcher = go.GetComponent<ToggleStrokeButton>();
        var localUser = user;
        watcher.onClick += () =>
        {
            watcherClicked(localUser);
        };
        watcher.SetText(user.FullName, 232);

        watcher.container.setEnabled(filter.PassFilter(watcher));
        user2control[user] = watcher;
        toggleWatchers.Add(watcher);
    }

    void OnFilterChanged()
    {
        foreach (var watcherControl in toggleWatchers)
        {
            watcherControl.container.setEnabled(filter.PassFilter(watcherControl));
        }

        RefreshScroll();
    }

    private void RefreshScroll()
    {
        var countFiltered = toggleWatchers.Where(f => f.container.enabled).ToList().Count;
        // Each visible row adds 48 to the scroll height, e.g. 4 visible users give 192.
        scrollView.areaHeight = countFiltered * 48f;
        scrollView.refreshRect();
        if (noMatchesFoundLabel != null)
        {
            noMatchesFoundLabel.enabled = countFiltered == 0;
            noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
        }
    }

    /// <summary>
    /// A click only flips the user's button; nothing is reported until done or ForceClose.
    /// </summary>
    void watcherClicked(TeamUser user)
    {
        ToggleStrokeButton a = user2control[user];
        a.Toggle();
    }
}
