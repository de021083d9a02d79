/*
 * Popup list of toggle buttons for choosing one of at least two names. The first and last buttons
 * are fixed. Buttons between them are created on demand, inserted before the last one and kept for
 * later calls, and any beyond the current name count are disabled. Show registers the caller's
 * callback on periodSelectedEvt so that it runs once, for a button click or a background click,
 * and then removes itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;

public class ReportingMessageBox : MonoBehaviour
{
	[SerializeField]
	private iGUI.iGUIWindow container;
	[SerializeField]
	private ToggleButton itemPrefab;
	[SerializeField]
	private iGUI.iGUIContainer itemsContainer;
	[SerializeField]
	private iGUI.iGUIContainer heightContainer;

	[SerializeField]
	private Element backgroundElem;

	[SerializeField]
	private ToggleButton first;
	[SerializeField]
	private ToggleButton last;

	private List<ToggleButton> elems = new List<ToggleButton>();

	private event Action<int> periodSelectedEvt;
	
	private List<string> currentNames = new List<string>();

	private void Awake()
	{
		iGUIHelper.NameByOrder(first.gameObject, 0);
		iGUIHelper.NameByOrder(last.gameObject, 1);
		first.clickCallback += () => periodSelectedEvt(0);
		last.clickCallback += LastClicked;
		
		elems.Add(first);
		elems.Add(last);

		backgroundElem.clickCallback += Cancel;
	}

	private void Cancel()
	{
		// A background click reports the button still in state 1, the one selected when shown, and
		// does nothing if no button is in that state.
		int selectedIndex = elems.FindIndex(e => e.CurrentState == 1);
		if (selectedIndex < 0)
		{
			return;
		}
		periodSelectedEvt(selectedIndex);
	}

	private void LastClicked()
	{
		// Maps the fixed last button to the last name.
		periodSelectedEvt(currentNames.Count - 1);
	}

	public void Show(List<string> names, int selectedIndex, Action<int> onIndexSelected)
	{
		if (names.Count < 2)
		{
			Debug.LogError("items count < 2");
			Close();
			return;
		}

		currentNames = new List<string>(names);

		int actualElementsCount = 0;
		
		for (int i = 0; i < currentNames.Count; i++)
		{
			ToggleStyleController tmpElem = null;
			
			int lastElemIndex = elems.Count - 1;
			
			// Example with four names: indexes 1 and 2 get new buttons inserted before the fixed
			// last one, giving first, new, new, last. Index 3, the last name, never creates a
			// button.
			if (i != currentNames.Count - 1 && i >= lastElemIndex)
			{
				GameObject tmp = UnityEngine.Object.Instantiate(itemPrefab.gameObject) as GameObject;
				tmp.transform.parent = itemsContainer.transform;
				iGUIHelper.NameByOrder(tmp, lastElemIndex);
				ToggleButton newElem = tmp.GetComponent<ToggleButton>();
				elems.Insert(lastElemIndex, newElem);
				int indx = i;
				newElem.clickCallback += () => periodSelectedEvt(indx);
			}
			
			tmpElem = elems[i].GetComponent<ToggleStyleController>();
			tmpElem.SetTitle(currentNames[i]);
			tmpElem.RefreshStyle();
			actualElementsCount += 1;
			
			elems[i].enabled = true;
			// State 1 marks the selected name and 0 marks the rest.
			elems[i].CurrentState = selectedIndex == i ? 1 : 0;
		}
		for (int i = currentNames.Count; i < elems.Count; i++)
		{
			elems[i].enabled = false;
		}
		
		// New buttons were named when they were inserted; renaming keeps the names in list order
		// after the inserts.
		RenameItemsByOrder();
		
		// 49 units per shown button minus 1, so four names give 195.
		heightContainer.setHeight(actualElementsCount * 49 - 1);
		container.enabled = true;

		Action<int> act = new Action<int>((i) =>
			{
				onIndexSelected(i);
			});
		// The added step removes act from the event after the callback runs, so each Show answers
		// only once.
		act += (i) => { periodSelectedEvt -= act; };
		periodSelectedEvt += act;
	}
	
	private void RenameItemsByOrder()
	{
		for (int i = 0; i < elems.Count; i++)
		{
			iGUIHelper.RenameByOrder(elems[i].gameObject, i);
		}
	}

	public void Close()
	{
		container.enabled = false;
	}
}
