/*
 * Combines a radio filter group with a stack of nested filter sets under one header, and itself
 * behaves as an IFilterSet. Open and Hide animate the container's height and y over 0.3 seconds,
 * and contentHidden makes repeated calls do nothing. Editing one nested set hides the others and
 * opens it below the header; once its opening finishes, the radio group is hidden and the rest are
 * disabled. When that set reports done, the unblocked sets are enabled again and the radio group
 * is shown. Header buttons are forwarded as events, or clear every nested set.
 */
using UnityEngine;
using iGUI;
using System;
using Daltalia;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

[RequireComponent(typeof(iGUIElement))]
public class ComplexToggleFilters : MonoBehaviour, IFilterSet {
    
    [NonSerialized]
    iGUIElement _container;

    [SerializeField] MarkerFilterHeader header;
    [SerializeField] iGUIElement crop;
    [SerializeField] iGUIElement toggleFiltersContainer;

    [SerializeField] public RadioFiltersSet radioFilters;
    public List<IFilterSet> toggleFilters = new List<IFilterSet>();

    /// <summary>
    /// Kept so the caption can be localized again after a language change.
    /// </summary>
    string localizationKey;

    const float headerHeight = 48f;
    const float filterHeight = 48f;
    const float searchHeight = 48f;

    [SerializeField] bool contentHidden = true;
    Coroutine anim;


    public event Action onEdit;
    public event Action onDone;
    public event Action OnRadioFilterValueChanged;
    public event Action onSelectedChanged;


    public iGUIElement container {
        get { return _container; }
    }

    public bool Blocked { get; set; }


    void Awake()
    {
        _container = GetComponent<iGUIElement>();

        if (header != null)
        {
            header.onEdit += OnEditClicked;
            header.onDone += OnDoneClicked;
            header.onClear += OnClearClicked;
        }

        aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
    }
    void HandleOnLanguageWasChanged ()
    {
        SetCaptionKey(localizationKey);
    }

    public void SetCaptionKey(string key)
    {
        if (header != null)
        {
            localizationKey = key;

            var localized = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(localizationKey);
            header.SetCaption(localized);
        }
    }

    public void SetTextAnchor(iGUIElement elem, bool centerOnElement)
    {
        foreach (var fRadio in toggleFilters)
            fRadio.SetTextAnchor(elem, centerOnElement);
    }

    public void Reset()
    {
        radioFilters.Reset();
        toggleFilters.ForEach((f) => { f.Reset(); });

        // Running the done step for each set re-enables the unblocked ones, shows the radio group
        // and hides every set.
        foreach (var f2 in toggleFilters)
            OnToggleFilterDone(f2);
    }

    public void ClearSelected()
    {
        OnClearClicked();
    }

    public void ToggleTopBorder(bool enable)
    {
    }

    public void InitRadioFilters(List<MarkerFilers.Name2Func> data, int indx)
    {
        radioFilters.OnFilterValueChanged += () =>
        {
            if (OnRadioFilterValueChanged != null)
                OnRadioFilterValueChanged();
        };
        radioFilters.Init(data, indx);
    }

    public void AddFilter(IFilterSet filtersSet)
    {
        filtersSet.container.transform.parent = toggleFiltersContainer.transform;

        // The index passed is 1-based, in insertion order.
        iGUIHelper.NameByOrder(filtersSet.container.gameObject, 1 + toggleFilters.Count);

        filtersSet.container.setWidth(256f);

        // The lambdas capture this set, so its done and edit events tell the parent which set they
        // came from.
        filtersSet.onDone += () => { OnToggleFilterDone(filtersSet); };
        filtersSet.onEdit += () => { OnToggleFilterEdit(filtersSet); };
        filtersSet.onSelectedChanged += HandleOneOfFiltersChanged;

        toggleFilters.Add(filtersSet);
    }

    void HandleOneOfFiltersChanged ()
    {
        // The header receives the number of nested sets that report changes.
        if( header != null )
            header.SetSelectedCount(toggleFilters.FindAll( f => f.HasChanges() ).Count);
    }

    public bool HasChanges()
    {
        if (radioFilters.HasChanges())
            return true;

        foreach (var f in toggleFilters)
            if (f.HasChanges())
                return true;

        return false;
    }

    void OnClearClicked()
    {
        toggleFilters.ForEach((f) => { f.ClearSelected(); });
    }

    void OnEditClicked()
    {
        if (onEdit != null)
            onEdit();
    }

    void OnDoneClicked()
    {
        if (onDone != null)
            onDone();
    }

    void OnToggleFilterDone(IFilterSet filter)
    {
        // все включаются (тут может быть фильтр Blocked==0)
        foreach (var f in toggleFilters)
            if( !f.Blocked ) 
                f.container.setEnabled(true);

        radioFilters.ToggleVisible(true);

        filter.Hide();
        toggleFilters.First().ToggleTopBorder(false); // лишнее, если радио не выключается
    }

    void OnToggleFilterEdit(IFilterSet filter)
    {
        // The edited set opens to the container's height less one header row.
        float yPos = container.getAbsoluteRect().height - headerHeight;

        toggleFilters.ForEach((f) => { f.Hide(); });


        Action onDoneCallback = () =>
        {
            radioFilters.ToggleVisible(false);
            DisableToggleSetsExceptThis(filter);
        };

        // Row offset for the edited set: with the set at sibling index 3 and 2 radio filters,
        // order is 3 - 1 + 2 = 4.
        var order = filter.container.transform.GetSiblingIndex() - 1 + radioFilters.Count(); // -1 = header

        filter.Open(yPos, order, onDoneCallback);

		toggleFilters.First().ToggleTopBorder(true);
    }

    void DisableToggleSetsExceptThis(IFilterSet filter)
    {
        // Blocked state is not checked here; it only matters when sets are enabled again.
        foreach (var f in toggleFilters)
            if (f != filter)
                f.container.setEnabled(false);
    }


    public void Open(float height, int order, Action onFinish)
    {
        if (header == null || crop == null)
            return;

        // When already open, nothing is animated, but onFinish still runs at once so callers can
        // rely on it.
        if (!contentHidden)
        {
            if (onFinish != null)
                onFinish();
            return;
        }

        StopAnimation();

        header.ToggleView(true);

        contentHidden = false;
        crop.setEnabled(true);

        // Each row above is one header height, so order 4 moves the container to y = -192.
        float y = order * headerHeight;

        anim = StartCoroutine(AnimateCropHeight(height, -y, onFinish));
    }

    public void Hide()
    {
        if (header == null || crop == null)
            return;

        if (contentHidden)
            return;

        StopAnimation();

        if (header != null)
            header.ToggleView(false);

        contentHidden = true;

        // The crop is disabled only after the shrink animation completes.
        anim = StartCoroutine(AnimateCropHeight(headerHeight, 0f, () =>
        {
            crop.setEnabled(false);
        }));

        foreach (var f in toggleFilters)
            OnToggleFilterDone(f);
    }

    void StopAnimation()
    {
        if (anim != null)
        {
            StopCoroutine(anim);
            anim = null;
        }
    }

    IEnumerator AnimateCropHeight(float heightTo, float yTo, Action onFinish = null)
    {
        float time = 0.3f;
        float timeLeft = time;

        float yFrom = container.positionAndSize.y;
        float heightFrom = container.positionAndSize.height;

        // The factor 1 - timeLeft / time runs from 0 toward 1, and the loop ends once timeLeft
        // drops below zero. The final values are then set exactly, since the last step rarely
        // lands on 1.
        while (timeLeft >= 0f)
        {
            SetHeight(Mathf.Lerp(heightFrom, heightTo, 1f - timeLeft / time), Mathf.Lerp(yFrom, yTo, 1f - timeLeft / time));
            yield return new WaitForEndOfFrame();
            timeLeft -= Time.deltaTime;
        }

        SetHeight(heightTo, yTo);

        // Cleared before onFinish, so a new animation started by the callback keeps its handle in
        // anim.
        anim = null;

        if (onFinish != null)
            onFinish();
    }

    void SetHeight(float h, float y)
    {
        container.positionAndSize.y = y;
        container.positionAndSize.height = h;
        container.container.refreshRect();
    }
}
