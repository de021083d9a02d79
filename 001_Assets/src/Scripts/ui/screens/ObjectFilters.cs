/*
 * Provides the discipline filter panel: one toggle per discipline, each carrying a bit value,
 * built at Start from the list filled in Awake. Every toggle click records a statistic, flips the
 * toggle and recomputes `selectedDiscipline` as the OR of the checked bits. It then raises
 * OnFilterValueChanged. As a FilterRequest, MatchFilter tests an item's Discipline bits against
 * that mask. The zero-valued "None" entry is tracked separately through
 * `noneDisciplineIsSelected`, because a zero bit cannot show up in an OR.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;
using vim;

[RequireComponent(typeof(iGUI.iGUIElement))]
public class ObjectFilters : MonoBehaviour, FilterRequest<layers.CategoryItem>
{
    [NonSerialized]
    public iGUI.iGUIElement container;

    [SerializeField]
    private ObjectsRadioFilter radioFilterPrefab;

    [SerializeField]
    private iGUI.iGUIElement radioFiltersCropContainer;

    [SerializeField]
    private iGUI.iGUIElement toggleFiltersContainer;

    [SerializeField]
    private ToggleFiltersController toggleFiltersPrefab;

    /// <summary>
    /// Bit values are powers of two, so any set of checked disciplines combines into one int
    /// without overlap; "None" is 0.
    /// </summary>
    private List<DisciplineFilterData> radioFiltersData = new List<DisciplineFilterData>();
    private List<ObjectsRadioFilter> radioFilters = new List<ObjectsRadioFilter>();
    private MarkerRadioFilter selectedRadioFilter;

    /// <summary>
    /// OR of the checked disciplines' bits. It is -1 until the first click, then 0 when nothing is
    /// checked or only "None" is checked.
    /// </summary>
    private int selectedDiscipline = -1;
    private bool noneDisciplineIsSelected;

    public event Action OnFilterValueChanged = () => {}; 

    public void ToggleVisibility(bool visible)
    {
        this.container.setEnabled(visible);
    }

    private void Awake()
    {
        container = GetComponent<iGUI.iGUIElement>();

        radioFiltersData.Add(new DisciplineFilterData("None", 0));
        radioFiltersData.Add(new DisciplineFilterData("Architecture", 1));
        radioFiltersData.Add(new DisciplineFilterData("Structure", 2));
        radioFiltersData.Add(new DisciplineFilterData("Mechanical", 4));
        radioFiltersData.Add(new DisciplineFilterData("Electrical", 8));
        radioFiltersData.Add(new DisciplineFilterData("Pipes", 16));
    }

    private void Start()
    {
        InitRadioFilters();
    }

    private void InitRadioFilters()
    {
        foreach (var data in radioFiltersData)
        {
            // One toggle is created per discipline entry. The closure below captures each toggle's
            // own local variable, so every click handler refers to its own toggle.
            GameObject radioGO = (GameObject)Instantiate(radioFilterPrefab.gameObject);
            if (radioGO == null) continue;
            radioGO.transform.parent = radioFiltersCropContainer.transform;

            iGUIHelper.NameByOrder(radioGO, radioFiltersData.Count);
            var radioFilter = radioGO.GetComponent<ObjectsRadioFilter>();
            radioFilter.onClick += () => OnRadioFilterClick(radioFilter);
            // Each toggle carries the entry's Guid, which is how a click is mapped back to its bit
            // value.
            radioFilter.Init(data.Title, data.ID);
            radioFilter.container.setWidth(256);
            radioFilters.Add(radioFilter);
        }


        // Tune CONTAINERS HEIGHT AND WIDTH
        radioFiltersCropContainer.setHeight(radioFilters.Count * 48);

        
    }

    private void OnRadioFilterClick(ObjectsRadioFilter filter)
    {
        Dictionary<string, string> param = new Dictionary<string, string>() {
            { "id", filter.text },
            { "is_active", filter.CurrentState.ToString() }
        };
        Statistics.AddStat(vim.StatActionType.FilterCategory, param);

        SelectFilter(filter);
    }

    private void SelectFilter(ObjectsRadioFilter filter)
    {
        // The state is flipped here rather than by the toggle itself, so the read-back below sees
        // the new state.
        filter.Toggle();

        var f = radioFiltersData.FirstOrDefault(d => d.ID == filter.ID);
        // Only a click on the zero-valued entry changes the "None" flag. Clicks on other toggles
        // leave it as it was.
        if (f != null && f.BitValue == 0)
        {
            noneDisciplineIsSelected = filter.CurrentState;
        }

        // Rebuilt from scratch over every checked toggle. For example, Structure (2) and
        // Electrical (8) checked gives 2 | 8 = 10.
        selectedDiscipline = -1;
        bool first = true;
        foreach (var radioFilter in radioFilters)
        {
            if (!radioFilter.CurrentState)
            {
                continue;
            }

            var data = radioFiltersData.FirstOrDefault(d => d.ID == radioFilter.ID);
            if (data == null)
            {
                return;
            }

            if (first)
            {
                selectedDiscipline = data.BitValue;
                first = false;
            }
            else
            {
                selectedDiscipline |= data.BitValue;
            }
        } 

        OnFilterValueChanged();
    }

    #region FilterRequest implementation
    public bool IsActive
    {
        get
        {
            return true;
        }
    }

    public bool HasSelected()
    {
        return radioFilters.Any(radioFilter => radioFilter.CurrentState);
    }

    /// <summary>
    /// With nothing checked, every item matches. With mask 10, an item with Discipline 6 matches
    /// because 6 &amp; 10 = 2. With "None" also checked, an item with Discipline 0 matches too.
    /// With only "None" checked the mask is 0, so exactly the items with Discipline 0 match. A null
    /// item always matches.
    /// </summary>
    public bool MatchFilter(layers.CategoryItem item)
    {
        bool match = true;

        if (HasSelected() && item != null)
        {
            if (this.selectedDiscipline != 0)
            {
                match = (item.Discipline & this.selectedDiscipline) != 0;

                if (this.noneDisciplineIsSelected)
                {
                    match = match || item.Discipline == 0;
                }
            }
            else
            {
                match = item.Discipline == 0;
            }            
        }

        return match;
    }

    public int OrderID { get { return 0; } set { } }
    #endregion

    private class DisciplineFilterData
    {
        public DisciplineFilterData(string title, int value)
        {
            Title = title;
            BitValue = value;
            // A fresh Guid per entry is what links a toggle back to its entry; entries are matched
            // by this ID, not by title.
            ID = Guid.NewGuid();
        }

        public string Title { get; private set; }
        public Guid ID { get; private set; }
        public int BitValue { get; private set; }     
    }   
}
