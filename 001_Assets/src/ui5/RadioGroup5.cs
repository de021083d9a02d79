/*
 * Keeps single selection over serialized items. Start subscribes to each item's click and adopts
 * the first item already marked selected. The SelectedItem setter unmarks the old item, marks the
 * new one and raises OnSelectedItemChanged only on a real change. A click goes through
 * OnActionHandler, so OnItemClicked fires even for the item already selected, while the change
 * event then does not.
 */
using System;
using UnityEngine;

namespace ui5
{
	/// <summary>A Unity UI radio group: of its items at most one is selected; a click selects the clicked one.</summary>
	public class RadioGroup5 : MonoBehaviour
	{
		public event Action<RadioGroupItem5> OnSelectedItemChanged;
		public event Action<RadioGroupItem5> OnItemClicked;

		[SerializeField]
		protected RadioGroupItem5[] items;

		private RadioGroupItem5 _selectedItem;

		public int SelectedItemId
		{
			// -1 means nothing is selected; setting an id that no item has selects null, which
			// clears the selection.
			get { return _selectedItem != null ? _selectedItem.Id : -1; }
			set
			{
				if (SelectedItemId != value)
					SelectedItem = Find(value);
			}
		}

		public RadioGroupItem5 Find(int id)
		{
			if (items == null)
				return null;
			foreach (var item in items)
			{
				if (item.Id == id)
					return item;
			}
			return null;
		}

		public RadioGroupItem5 SelectedItem
		{
			get { return _selectedItem; }
			set
			{
				if (_selectedItem == value)
					return;
				if (_selectedItem != null)
					_selectedItem.Selected = false;
				_selectedItem = value;
				if (_selectedItem != null)
					_selectedItem.Selected = true;
				if (OnSelectedItemChanged != null)
					OnSelectedItemChanged(_selectedItem);
			}
		}

		protected virtual void Start()
		{
			if (items == null)
				return;
			foreach (var item in items)
			{
				item.OnAction += OnActionHandler;
				if (item.Selected && _selectedItem == null)
					SelectedItem = item;
			}
		}

		protected virtual void OnActionHandler(RadioGroupItem5 item)
		{
			SelectedItem = item;
			if (OnItemClicked != null)
				OnItemClicked(item);
		}
	}
}
