/*
 * Edits a marker's tags, keeping one toggle button per tag in toggleTags, sorted by text. Refresh
 * reconciles the buttons with a new tag list. It removes missing tags, inserts new ones at their
 * sorted position, renames every button by index and resizes the scroll area. The filter hides
 * buttons that fail it. The add button is active only when the input is non-empty and adding is
 * granted. Done or ForceClose report the texts of all toggled buttons through onDone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;
using Daltalia.Localization;
using aux;
using iGUI;
using ui.common;
using ui.text;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerEditTags : MonoBehaviour, IToggleVisibilty, iEditInfo
{
    public event Action<List<string>> onDone;

    [NonSerialized]
    public iGUIElement container;

    [SerializeField]
    iGUIScrollView scrollView;

    [SerializeField]
    ToggleStrokeButton tagPrefab;

    [SerializeField]
    iGUIElement tagsContainer;

    [SerializeField]
    iGUILabel selectedCount;

    [SerializeField] iGUILabel noMatchesFoundLabel;

    [SerializeField] Element clearButton;
    [SerializeField] Element doneButton;
    [SerializeField] Element addTagButton;

    [SerializeField] SimpleFilterViewImpl filterTagsView;
    [SerializeField] TextControl inputField;

    /// <summary>
    /// Kept sorted by text through BinarySearch inserts; list positions drive the object renaming.
    /// </summary>
    List<ToggleStrokeButton> toggleTags = new List<ToggleStrokeButton>();
    FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();

    /// <summary>
    /// Starts false, so the add button stays passive until RefreshAddTagAccessibility(true) is
    /// called.
    /// </summary>
    bool isAddEnabled;

    void Awake()
    {
        container = GetComponent<iGUIElement>();
        addTagButton.clickCallback += OnAddTagClicked;
        doneButton.clickCallback += OnDoneClicked;
        clearButton.clickCallback += OnClearClicked;
        filter.ConnectRequest(new ToggleButtonFilterRequest(filterTagsView, FilterObjectType.Objects));
        filter.OnFilterChanged += OnFilterChanged;

        // Enter adds the typed tag; each edit rechecks whether the add button should be active.
        inputField.enterKeyCallback += obj => { OnAddTagClicked(); };
        inputField.valueChangeCallback += obj => { RefreshAddTagAccessibility(); };
    }

    public void ToggleVisible(bool enable)
    {
        container.setEnabled(enable);

        RefreshAddTagAccessibility();
    }

   public void RefreshAddTagAccessibility(bool accessGranted)
    {
        isAddEnabled = accessGranted;
        RefreshAddTagAccessibility();
    }

    private void RefreshAddTagAccessibility()
    {
        addTagButton.Passive = string.IsNullOrEmpty(inputField.Value) || !isAddEnabled;
    }

    public bool IsOpen()
    {
        return container.enabled;
    }

    /// <summary>
    /// Destroys every button; Refresh(allTags, selected) calls this first, so it rebuilds from
    /// nothing and starts with all toggles off.
    /// </summary>
    public void Clear()
    {
        toggleTags.ForEach(a => 
            {
                a.transform.parent = null;
                Destroy(a.gameObject);
            });
        toggleTags.Clear();
    }

    /// <summary>
    /// Selection is restored by matching texts; names in selected that are not in allTags are
    /// ignored.
    /// </summary>
    public void Refresh(List<string> allTags, List<string> selected)
    {
        Clear();

        Refresh(allTags);
        foreach (var a in toggleTags)
        {
            var f = a;
            if (selected.Exists(s => s == f.Text()))
            {
                f.Toggle(true);
            }
        }

        RefreshLabelSelectedCount();
    }

    public void Refresh(List<string> allTags)
    {

        // Sorts the caller's list in place.
        allTags.Sort();

        // Buttons whose text is no longer in allTags are detached and destroyed; surviving buttons
        // keep their toggle state.
        var serf = toggleTags.Where(t => !allTags.Exists(newt => newt == t.Text())).ToList();

        serf.ForEach(a => 
            {
                a.transform.parent = null;
                Destroy(a.gameObject);
                toggleTags.Remove(a);
            });

        for (int i = 0; i < allTags.Count; i++)
        {
            var name = allTags[i];

            // Existing names are skipped; a new name is inserted at the complement of
            // BinarySearch, e.g. a result of -3 gives ~(-3) = 2, just before the third button.
            int index = toggleTags.FindIndex(t => t.Text() == name);
            if (index < 0)
            {
                var toggleTag = CreateTag(name);
                var toggleTagComparer = new ToggleStrokeButtonComparer();
                index = toggleTags.BinarySearch(toggleTag, toggleTagComparer);
                if (index < 0)
                {
                    index = ~index;
                    toggleTags.Insert(index, toggleTag);
                }
                else
                {
                    Debug.LogError("index > 0");
                    toggleTags.Add(toggleTag);
                }
            }
        }

        // Inserts shift positions away from the creation-time name prefixes, so every object is
        // renamed by its list index.
        for (int i = 0; i < toggleTags.Count; i++)
        {
            iGUIHelper.RenameByOrder(toggleTags[i].container.gameObject, i);
        }

        RefreshScroll();
        RefreshLabelSelectedCount();
    }

    void OnFilterChanged()
    {
        foreach (var toggleTag in toggleTags)
        {
            toggleTag.container.setEnabled(filter.PassFilter(toggleTag));
        }

        RefreshScroll();
    }

    private void RefreshScroll()
    {
        var countFiltered = toggleTags.Where(f => f.container.enabled).ToList().Count;
        // Each visible row adds 48 to the scroll height, e.g. 5 visible tags give 240.
        scrollView.areaHeight = countFiltered * 48f;
        scrollView.refreshRect();
        if (noMatchesFoundLabel != null)
        {
            noMatchesFoundLabel.enabled = countFiltered == 0;
            noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
        }
    }

    void OnClearClicked()
    {
        toggleTags.ForEach(f => f.Toggle(false));
    }

    void OnAddTagClicked()
    {
        var name = inputField.Value;

        // Empty input and duplicate texts are ignored, so the list never holds two buttons with
        // the same text.
        if (string.IsNullOrEmpty(name) || toggleTags.Exists(t => t.Text() == name))
        {
            return;
        }

        var toggleTag = CreateTag(name);
        var toggleTagComparer = new ToggleStrokeButtonComparer();
        var index = toggleTags.BinarySearch(toggleTag, toggleTagComparer);
        if (index < 0)
        {
            index = ~index;
            toggleTags.Insert(index, toggleTag);
        }
        for (int i = 0; i < toggleTags.Count; i++)
        {
            iGUIHelper.RenameByOrder(toggleTags[i].container.gameObject, i);
        }

        // A newly added tag starts selected, and the input is cleared for the next one.
        toggleTag.Toggle(true);

        inputField.Value = string.Empty;
    }

    ToggleStrokeButton CreateTag(string name)
    {
        GameObject go = GameObject.Instantiate(tagPrefab.gameObject) as GameObject;
        go.transform.parent = tagsContainer.transform;
        // The prefix is the count before insertion; callers replace it when they rename by order.
        go.name = string.Format("{0:0000}.{1}", toggleTags.Count, go.name);
        ToggleStrokeButton tag = go.GetComponent<ToggleStrokeButton>();
        tag.onClick += () =>
        {
            TagClicked(tag);
        };

        tag.SetText(name, 232);

        // The filter check comes after SetText, so a new button is shown or hidden by the current
        // filter as soon as it exists.
        tag.container.setEnabled(filter.PassFilter(tag));
        // stateChanged keeps the selected count label in step with every toggle.
        tag.stateChanged += HandleStateChanged;

        return tag;
    }

    private void HandleStateChanged(bool state)
    {
        RefreshLabelSelectedCount();
    }

    void OnDoneClicked()
    {
        // Result order follows toggleTags, so it is sorted by text.
        var result = toggleTags.Where(t=>t.IsOn()).ToList<ToggleStrokeButton>().ConvertAll(tb => tb.Text());
        if (onDone != null)
        {
            onDone(result);
        }
    }

    void TagClicked(ToggleStrokeButton tag)
    {
        tag.Toggle();
    }

    void RefreshLabelSelectedCount()
    {
        string selectedString = Singleton<LocalizationImpl>.Instance.Localize("Selected:");
        string selectedInt = toggleTags.FindAll(t => t.IsOn()).Count().ToString();
        // The count is wrapped in rich-text color tags, e.g. three selected gives the localized
        // prefix then <color=black>3</color>.
        selectedCount.label.text = selectedString + " <color=black>" + selectedInt + "</color>";
    }
}
