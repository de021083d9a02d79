/*
 * Generic picker that builds one toggle of type G per data item and keeps at most one switched on.
 * Clicks route through OnElemClick to SelectItem, which switches the old toggle off, the new one
 * on, and raises onSelected with the item's data and index; clicking the item already on raises
 * clickedOnSelected instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim4;

/// <summary>
/// class for sharing functionality of GUI picker elements.
/// <para>See <see cref="GUISizePicker"/></para>
/// </summary>
public class GUIPicker<T, G> : MonoBehaviour, IToggleVisibilty where G : AdvancedToggle<T>
{

    [SerializeField]
    public iGUI.iGUIElement container;

    [SerializeField]
    G prefab;

    [SerializeField]
    iGUI.iGUIElement elementsContainer;

    [SerializeField]
    float itemX;
    [SerializeField]
    float itemY;

    [SerializeField]
    iGUI.iGUIPanel collapseTriangle;

    List<G> toggles = new List<G>();

    public event Action<T, int> onSelected;
    public event Action clickedOnSelected;

    G selectedElem;

    public bool IsVisble { get { return container.enabled; } }

    public void Toggle()
    {
        ToggleVisible(!IsVisble);
    }

    /// <summary>
    /// Visibility is the container's enabled state; the optional triangle is white while open and a
    /// fixed non-white colour while collapsed.
    /// </summary>
    public void ToggleVisible(bool visible)
    {
        container.setEnabled(visible);
        if (collapseTriangle != null)
        {
            collapseTriangle.backgroundColor = visible ? Color.white : ColorsDef.FromInt(178, 178, 178);
        }
    }

    /// <summary>
    /// numToSelect outside 0 to Count-1, including the default -1, leaves every toggle off and
    /// raises no event.
    /// </summary>
    public void Init(List<T> datas, int numToSelect = -1)
    {
		Vector2 offset = new Vector2(itemX, itemY);

        for (int i = 0; i < datas.Count; i++)
        {
            GameObject newElem = Instantiate(prefab.gameObject) as GameObject;
            newElem.transform.parent = elementsContainer.transform;
            // Zero-padded running number, e.g. the third toggle created gets "002." in front of
            // its instantiated name.
            newElem.name = string.Format("{0:000}.{1}", toggles.Count, newElem.name);

            G item = newElem.GetComponent<G>();
            item.SetData(datas[i]);
            item.SetState(false);
            // Copy of i for the closure; capturing the loop variable itself would give every
            // toggle the final value of i.
            int indx = i;
            item.clickCallback += (ComplexToggle t) => 
            {
                OnElemClick(t, indx);
            };
            item.container.setPosition(offset);

            toggles.Add(item);
        }

        if (numToSelect < datas.Count && numToSelect >= 0)
        {
            SelectItem(numToSelect);
        }
        
		elementsContainer.refreshRect();
    }

    public int SelectedIndex()
    {
        return toggles.FindIndex(t => t.On);
    }

    public T GetSelectedData()
    {
        int indx = toggles.FindIndex(t => t.On);
        if (indx >= 0)
        {
            return toggles[indx].GetData();
        }
        return default(T);
    }

    /// <summary>
    /// Clamps out-of-range indices, e.g. 7 with three toggles selects index 2; does nothing when
    /// there are no toggles.
    /// </summary>
    public void Select(int indx)
    {
        if (toggles.Any())
        {
            indx = Mathf.Clamp(indx, 0, toggles.Count - 1);
            SelectItem(indx);
        }
    }

    void OnElemClick(ComplexToggle circle, int indx)
    {
        if (circle.On)
        {
            if (clickedOnSelected != null)
            {
                clickedOnSelected();
            }
        }
        else
        {
            SelectItem(indx);
        }
    }

	/// <summary>
	/// Raises onSelected even when toggle i is already the selected one.
	/// </summary>
	void SelectItem(int i)
    {
        if (selectedElem != null)
        {
            selectedElem.SetState(false);
        }

        selectedElem = toggles[i];
        selectedElem.SetState(true);

        if (onSelected != null)
        {
            onSelected(selectedElem.GetData(), i);
        }
    }
}
