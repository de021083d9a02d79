/*
 * Builds and manages a collapsible list of named toggle buttons, one per IGotName item, inside a
 * scroll view under a header. Refresh reconciles existing buttons with a new sorted name list,
 * matching them by label text; control2data maps each button to its item, and selectedFilters is
 * rebuilt from it whenever a toggle changes state. An optional search view hides buttons that fail
 * the text filter, and RefreshScroll sizes the scroll area to the visible ones. Open and Hide
 * animate the container's height and y offset over 0.3 seconds, and SetHeight splits that height
 * between the header rows and the scroll area.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using System;
using Daltalia.Localization;
using aux;
using ui.text;
using iGUI;

[RequireComponent(typeof(iGUIElement))]
public class ToggleFiltersController : MonoBehaviour,IFilterSet {
    /// <summary>
    /// Row heights in UI units; SetHeight subtracts the filter and search rows from the container
    /// height to size the scroll area.
    /// </summary>
    const float headerHeight = 48.0f;
    const float filterHeight = 48.0f;
    const float searchHeight = 48.0f;
    /// <summary>
    /// Assigned from this object's own iGUIElement in Awake, so it is null before Awake runs.
    /// </summary>
    [NonSerialized]
    public iGUIElement _container;
    [SerializeField]
    private MarkerFilterHeader header;
    [SerializeField]
    private iGUILabel headerName;
    [SerializeField]
    private iGUIElement crop;
    [SerializeField]
    private iGUIScrollView scrollView;
    [SerializeField]
    private ToggleStrokeButton toggleFilterPrefab;
    [SerializeField]
    private iGUIElement scrollContainer;
    [SerializeField]
    private iGUIElement topHeaderBorder;
    [SerializeField]
    private SimpleFilterViewImpl objectsFilterView;
    [SerializeField]
    private iGUILabel noMatchesFoundLabel;
    
    public event Action onEdit;
    public event Action onDone;

    [SerializeField]
    private ComplexToggle crossSelected;
    [SerializeField]
    private iGUIElement crossBtnContainer;
    [SerializeField]
    private iGUIElement searchAndCrossContainer;
    /// <summary>
    /// Set by ToggleCrossButtonVisibility; when true, SetHeight reserves one more filter row for
    /// the cross toggle.
    /// </summary>
    private bool crossButtonEnabled;

    public event System.Action onSelectedChanged;
    public event System.Action onUserClick;

    public iGUIElement container
    {
        get { return _container; }
    }

    public bool Blocked { get; set; }

    /// <summary>
    /// While true, HandleStateChanged returns at once, so OnClearClicked can switch off every
    /// toggle and then rebuild the selection only once.
    /// </summary>
    private bool consumeToggleEvents;
    private string localizationKey;

    #region Filters
    private List<ToggleStrokeButton> toggleFilters = new List<ToggleStrokeButton>();
    /// <summary>
    /// Button-to-item map whose keys are the same buttons held in toggleFilters; Refresh and Clear
    /// update both collections together.
    /// </summary>
    private Dictionary<ToggleStrokeButton, IGotName> control2data = new Dictionary<ToggleStrokeButton, IGotName>();
    private FilterImpl<ToggleStrokeButton> filter = new FilterImpl<ToggleStrokeButton>();
    #endregion
    #region selected filters
    /// <summary>
    /// HandleStateChanged replaces this with a new list each time, so a list returned earlier by
    /// SelectedItems does not reflect later changes.
    /// </summary>
    private List<IGotName> selectedFilters = new List<IGotName>();
    #endregion

    #region behaviours
    /// <summary>
    /// Wires the header buttons, the optional search filter and the cross toggle, and re-localizes
    /// the caption whenever the language changes. The cross toggle's click handler flips its own
    /// state before recomputing the selection.
    /// </summary>
    void Awake()
    {
        this._container = GetComponent<iGUIElement>();
        this.header.onEdit += OnEditClicked;
        this.header.onDone += OnDoneClicked;
        this.header.onClear += OnClearClicked;
        if (objectsFilterView != null)
        {
            filter.ConnectRequest(new ToggleButtonFilterRequest(objectsFilterView));
            filter.OnFilterChanged += OnFilterChanged;
        }
        crossSelected.clickCallback += (t) =>
        {
            crossSelected.Toggle();
            HandleStateChanged();
        };
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }

    void HandleOnLanguageWasChanged()
    {
        SetCaptionKey(localizationKey);
    }
    #endregion
    public List<IGotName> SelectedItems()
    {
        return this.selectedFilters;
    }

    public void SetTextAnchor(iGUIElement elem, bool centerOnElement)
    {
        if (objectsFilterView != null)
        {
            var txtControl = objectsFilterView.GetComponent<TextControl>();
            if (txtControl != null)
            {
                txtControl.SetAnchor(elem, centerOnElement);
            }
        }
    }

    /// <summary>
    /// Shows or hides the cross toggle row; the search container becomes two rows (96) tall when it
    /// is visible and one row (48) otherwise.
    /// </summary>
    public void ToggleCrossButtonVisibility(bool visible)
    {
		this.crossButtonEnabled = visible;
        this.crossBtnContainer.setEnabled(visible);
        this.searchAndCrossContainer.setHeight(visible ? filterHeight * 2 : filterHeight);
    }

    public bool CrossItems()
    {
        return crossSelected.On;
    }

    /// <summary>
    /// Turns the cross toggle on and then clears all filter toggles, which publishes one selection
    /// update.
    /// </summary>
    public void Reset()
    {
        this.crossSelected.SetState(true);
        this.ClearSelected();
    }
    public void ClearSelected()
    {
        OnClearClicked();
    }

    /// <summary>
    /// Hides each button that fails the search request, then resizes the scroll area to fit the
    /// buttons still enabled.
    /// </summary>
    private void OnFilterChanged()
    {
        foreach (var toggler in toggleFilters)
        {
            toggler.container.setEnabled(filter.PassFilter(toggler));
        }
        RefreshScroll();
    }

    #region event handlers
    private void OnClearClicked()
    {
        // Suppresses per-button state events during the bulk untoggle; the single
        // HandleStateChanged call afterwards publishes the empty selection.
        consumeToggleEvents = true;
        this.toggleFilters.ForEach((f) => f.Toggle(false));
        consumeToggleEvents = false;
        HandleStateChanged();
    }

    private void OnEditClicked()
    {
        if (onEdit != null) onEdit();
    }
    private void OnDoneClicked()
    {
        if (onDone != null) onDone();
    }
    #endregion

    public void ToggleTopBorder(bool enable)
    {
        this.topHeaderBorder.setEnabled(enable);
    }

    /// <summary>
    /// Culture-sensitive string comparison on nameStr; Refresh uses it to sort the incoming names.
    /// </summary>
    public static int CompareIGotName(IGotName x, IGotName y)
    {
        return x.nameStr.CompareTo(y.nameStr);
    }
    /// <summary>
    /// Detaches and destroys every button, then empties both the button list and the button-to-item
    /// map.
    /// </summary>
    private void Clear()
    {
        this.toggleFilters.ForEach((a) =>
        {
            a.transform.parent = null;
            Destroy(a.gameObject);
        });
        this.toggleFilters.Clear();
        this.control2data.Clear();
    }

    /// <summary>
    /// Stores the key so HandleOnLanguageWasChanged can localize it again after a language switch.
    /// </summary>
    public void SetCaptionKey(string key)
    {
        localizationKey = key;
        var localizedCaption = Singleton<LocalizationImpl>.Instance.Localize(localizationKey);
        headerName.label.text = localizedCaption;
    }

    public List<IGotName> GetItems()
    {
        return this.control2data.Values.ToList();
    }

    public void SelectItem(IGotName item)
    {
        // Looks up the button by reference equality with the stored item; when nothing matches,
        // FirstOrDefault returns a default pair whose key is null, so unknown items are ignored.
        var entry = this.control2data.FirstOrDefault((kv) => kv.Value == item);
        if (entry.Key != null)
        {
            entry.Key.Toggle(true);
        }
    }
    /// <summary>
    /// Sorts the caller's list in place, then reconciles buttons by label text: buttons matching no
    /// new name are destroyed, names without a button get a new one, and buttons out of position
    /// are renamed to their sorted index. Example with buttons A, C and names B, C: A is destroyed,
    /// B is created at order 0, and C, which sits at list index 0 but name index 1, is renamed to
    /// order 1.
    /// </summary>
    public void Refresh(List<IGotName> toggleNames)
    {
    	toggleNames.Sort(CompareIGotName);
		List<ToggleStrokeButton> forDestroy = toggleFilters.Where(t => {
  			return !toggleNames.Exists(newt=>newt.nameStr== t.Text());
  		})
    	.ToList();
        // Captured before destruction because a removed button that was on leaves control2data, so
        // the selection must be recomputed at the end.
        bool hadSelectedItems = forDestroy.Exists(b=>b.IsOn());
        forDestroy.ForEach((a) =>
        { 
            // Unparenting before Destroy takes the button out of the hierarchy at once, since
            // Destroy only takes effect at the end of the frame.
            a.transform.parent = null;
            Destroy(a.gameObject);
            toggleFilters.Remove(a);
            control2data.Remove(a);
        });
        for (int i = 0; i < toggleNames.Count; ++i)
        {
			IGotName item = toggleNames [i];
			// Matches by label text, so two items with the same nameStr share one button.
			int index = toggleFilters.FindIndex (t => t.Text () == item.nameStr);
			if (index < 0) {
				IGotName temp = item;
                var go = (GameObject)Instantiate(toggleFilterPrefab.gameObject);
                go.transform.parent = scrollView.transform;
                var btn = go.GetComponent<ToggleStrokeButton>();
				// Names the new object by its sorted position i; existing buttons that are out of
				// place are renamed the same way through RenameByOrder below.
				iGUIHelper.NameByOrder(btn.gameObject, i);
				btn.onClick += () => FilterClicked(btn);
                // Each reported state change recomputes the selection unless consumeToggleEvents
                // is set.
                btn.stateChanged += (state) => HandleStateChanged();
				// The label is limited to 232 units inside a button 256 units wide.
				btn.SetText(temp.nameStr, 232);
                btn.container.setWidth(256);
                // New buttons are checked against the current search text straight away, so they
                // start hidden if the filter already excludes them.
                btn.container.setEnabled(filter.PassFilter(btn));
				toggleFilters.Add(btn);
				control2data.Add(btn,temp);
			} else if (index != i) {
                var btn = toggleFilters[index];
                iGUIHelper.RenameByOrder(btn.container.gameObject, i);
			}
        }
        RefreshScroll();
        // Only the removal of a button that was on forces a selection update here.
        if (hadSelectedItems)
        {
            HandleStateChanged();
        }
    }

    /// <summary>
    /// True when at least one toggle was on at the last selection update.
    /// </summary>
    public bool HasChanges(){
        return selectedFilters.Count > 0;
    }

    private void HandleStateChanged(){
        if (consumeToggleEvents)
        {
            return;
        }
        // Rebuilds the selection from every button that reports on, in dictionary enumeration
        // order, then updates the header count and notifies listeners.
        this.selectedFilters = control2data
            .Where(k2v=>k2v.Key.IsOn())
            .ToList()
            .ConvertAll(k2vl=>k2vl.Value);
        header.SetSelectedCount(this.selectedFilters.Count);
        if (onSelectedChanged != null)
        {
            onSelectedChanged();
        }
    }
    /// <summary>
    /// Flips the button and then raises onUserClick; inside this method the parameter hides the
    /// filter field.
    /// </summary>
    private void FilterClicked(ToggleStrokeButton filter)
    {
        filter.Toggle();
        if (onUserClick != null)
            onUserClick();
    }
    private void RefreshScroll()
    {
        // Only enabled buttons count: with 5 visible rows the area is 5 × 48 = 240 units tall, and
        // with none the no-matches label is shown.
        var visibleFilterCount = toggleFilters.Where(f => f.container.enabled).ToList().Count;
        scrollView.areaHeight = visibleFilterCount * filterHeight;
        scrollView.refreshRect();
        if (noMatchesFoundLabel != null)
        {
            noMatchesFoundLabel.enabled = visibleFilterCount == 0;
            noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
        }
    }

    /// <summary>
    /// Starts as true, so the first Open call animates, and Hide does nothing until Open has run.
    /// </summary>
    public bool contentHidden = true;
    private Coroutine anim;

    /// <summary>
    /// Expands to the given height and moves the container up by order rows, so order 2 targets y =
    /// -96. If the content is already open, only onFinish is called, right away.
    /// </summary>
    public void Open(float height, int order, System.Action onFinish)
    {
        if (this.contentHidden)
        {
            // Stopping any running animation first makes the new one start from the container's
            // current size, which may be partway through an earlier animation.
            this.StopAnimation();
            header.ToggleView(true);
            this.contentHidden = false;
            this.crop.setEnabled(true);
            var y = order * filterHeight;
            this.anim = StartCoroutine(AnimateCropHeight(height, -y, onFinish));
        }
        else
        {
            if (onFinish != null) onFinish();
        }
    }

    public void Hide()
    {
        if (!this.contentHidden)
        {
            this.StopAnimation();
            header.ToggleView(false);
            this.contentHidden = true;
            // Collapses to just the header row at y 0; the crop element is disabled only after the
            // animation completes, so the content stays visible while it shrinks.
            this.anim = StartCoroutine(AnimateCropHeight(headerHeight, 0, () =>
            {
                this.crop.setEnabled(false);
            }));
        }
    }

    void StopAnimation()
    {
        if (this.anim != null)
        {
            StopCoroutine(this.anim);
            this.anim = null;
        }
    }

    /// <summary>
    /// Interpolates height and y from their current values over 0.3 s, one step per frame; the last
    /// loop step may fall short of the targets, so the final SetHeight sets them exactly.
    /// </summary>
    private IEnumerator AnimateCropHeight(float heightTo, float yTo, Action onFinish=null)
    {
        float time = 0.3f;
        float timeLeft = time;

        float yFrom = container.positionAndSize.y;
        float heightFrom = container.positionAndSize.height;
        while (timeLeft >= 0)
        {
            SetHeight(Mathf.Lerp(heightFrom, heightTo, 1.0f - (timeLeft / time)),
                Mathf.Lerp(yFrom, yTo, 1.0f - (timeLeft / time)));
            yield return new WaitForEndOfFrame();
            timeLeft -= Time.deltaTime;
        }

        SetHeight(heightTo, yTo);

        // The handle is cleared before onFinish runs, so the callback can start a new animation.
        anim = null;
        if (onFinish != null)
            onFinish();
    }
    private void SetHeight(float h, float y)
    {
    	// For example, h = 300 gives a scroll area of 300 - 48 - 48 = 204 units, or 156 with the
    	// cross row shown; heights below 96 give a negative value, which is written unchanged.
    	float scrollHeight = h - filterHeight - searchHeight;
        if (crossButtonEnabled)
        {
            scrollHeight -= filterHeight;
        }

        this.scrollContainer.positionAndSize.height = scrollHeight;

        this.container.positionAndSize.y = y;
        this.container.positionAndSize.height = h;
        this.container.container.refreshRect();
    }
}

/// <summary>
/// Orders buttons by their full label text using string.CompareTo.
/// </summary>
public class ToggleStrokeButtonComparer : IComparer<ToggleStrokeButton>
{
	public int Compare(ToggleStrokeButton x, ToggleStrokeButton y)
	{
		return x.Text().CompareTo(y.Text());
	}
}
