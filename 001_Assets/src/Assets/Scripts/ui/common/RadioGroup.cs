/*
 * Keeps at most one RadioGroupItem selected among the items assigned in the inspector. A click on
 * an item reaches OnActionHandler, which selects it and reports the click. The SelectedItem setter
 * turns the old item off and the new one on, then raises OnSelectedItemChanged. A title change on
 * the selected item re-raises that event, so listeners see the new title.
 */
using UnityEngine;
using System;

namespace ui.common
{
    [RequireComponent(typeof(Area))]
    public class RadioGroup : MonoBehaviour
    {
        public event Action<RadioGroupItem> OnSelectedItemChanged;
        public event Action<RadioGroupItem> OnItemClicked;

        [SerializeField]
        private RadioGroupItem[] items;

        private RadioGroupItem _selectedItem;

        /// <summary>
        /// The Area on this object, set in Awake; Passive forwards to it.
        /// </summary>
        public Area Holder { get; private set; }

        public bool Passive
        {
            get
            {
                return Holder.Passive;
            }

            set
            {
                Holder.Passive = value;
            }
        }

        public int SelectedItemId
        {
            get
            {
                // Returns -1 when nothing is selected.
                return _selectedItem != null?_selectedItem.Id : -1;
            }

            set
            {
                if (SelectedItemId == value)
                {
                    return;
                }

                // An id not found among the items yields null, which deselects the current item.
                SelectedItem = Find(value);
            }
        }

        public RadioGroupItem Find(int id)
        {
            if (items == null || items.Length == 0)
            {
                return null;
            }

            // Linear search that returns the first item with the id.
            foreach (var item in items)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }

            return null;
        }

        public RadioGroupItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }

            set
            {
                if (_selectedItem == value)
                {
                    return;
                }

                // The old item is turned off before the new one is turned on, and listeners are
                // notified only after both changes.
                if (_selectedItem != null)
                {
                    _selectedItem.Selected = false;
                }

                _selectedItem = value;

                if (_selectedItem != null)
                {
                    _selectedItem.Selected = true;
                }

                if (OnSelectedItemChanged != null)
                {
                    OnSelectedItemChanged(_selectedItem);
                }
            }
        }

        protected virtual void Awake()
        {
            Holder = GetComponent<Area>();
        }

        protected virtual void Start()
        {
            Holder.clickCallback += () => {};
            foreach (var item in items)
            {
                item.OnAction += OnActionHandler;
                // Only the selected item forwards title changes.
                item.OnTitleWasChanged += value =>
                    {
                        if (!item.Selected)
                        {
                            return;
                        }

                        if (OnSelectedItemChanged != null)
                        {
                            OnSelectedItemChanged(item);
                        }
                    };

                // Items already on at start are announced to listeners; this does not assign
                // SelectedItem.
                if (item.Selected && OnSelectedItemChanged != null)
                {
                    OnSelectedItemChanged(item);
                }
            }
        }

        protected virtual void OnActionHandler(RadioGroupItem item)
        {
            // Clicking the already selected item raises OnItemClicked but not
            // OnSelectedItemChanged, because the setter returns early.
            SelectedItem = item;
            if (OnItemClicked != null)
            {
                OnItemClicked(item);
            }
        }
    }
}
