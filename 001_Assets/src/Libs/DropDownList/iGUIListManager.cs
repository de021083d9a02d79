/*
 * Base for drop-down lists: a title toggle button opens or closes an item container, and opening
 * rebuilds the items through ListBuilder when a rebuild is pending. The build runs as a coroutine
 * that adds each produced iGUIListItem under the container. Afterwards it reselects the item whose
 * Id matches the title captured before the build. SelectedItem keeps exactly one item in the
 * selected state and writes its Id, or a placeholder text, into the title.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using aux;


namespace DropDownList
{
    [RequireComponent(typeof (iGUIElement))]
    public abstract class iGUIListManager : MonoBehaviour
    {
        public iGUIToggleButtonExtented titleButton;
        public iGUIContainer itemList;

        private iGUIElement holder;

        private iGUIListItem _selectedItem;

        public ListBuilder ListBuilder;

        private Coroutine coroutine;

        public bool Visible
        {
            get
            {
                return itemList != null && itemList.enabled;
            }
            set
            {
                if (itemList == null || titleButton == null)
                    return;

                if (itemList.enabled == value)
                    return;

                itemList.setEnabled(value);
                // The title button's state follows visibility: 1 while the list is open, 0 while
                // it is closed.
                titleButton.CurrentState = value ? 1 : 0;
                if (value)
                    Refresh();
            }
        }

        public string Title
        {
            get
            {
                return titleButton != null ? titleButton.label.text : String.Empty;
            }
            set
            {
                if (titleButton == null)
                    return;
                titleButton.label.text = value;
            }
        }

        protected virtual void Awake()
        {
            holder = GetComponent<iGUIElement>();
            // Any change to the holder's enabled state closes the list.
            holder.enableCallback += e =>
            {
                Visible = false;
            };
            if (titleButton != null)
                titleButton.clickCallback += clickCallback;
        }

        public virtual void ProcessItem(iGUIListItem item)
        {
            Visible = false;
        }

        public iGUIListItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem == value)
                    return;

                if (_selectedItem != null)
                    _selectedItem.UnSelect();
                _selectedItem = value;
                if (_selectedItem != null)
                    _selectedItem.Select();

                // Clearing the selection puts UserText.selectDropDownListItem back in the title.
                string txt = _selectedItem != null ? _selectedItem.Id : UserText.selectDropDownListItem;
                Title = txt;
            }
        }

        private bool _needRebuild = true;

        protected bool NeedRebuild
        {
            get
            {
                // Once the flag is set it stays true until a build finishes, even if
                // ListBuilder.Dirty later reads false.
                _needRebuild |= ListBuilder != null ? ListBuilder.Dirty : false;
                return _needRebuild;
            }
        }

        protected IEnumerator BuildList(Action<bool> finishCallBack)
        {
            if (!NeedRebuild)
            {
                if (finishCallBack != null)
                    finishCallBack(false);
                yield break;
            }

            // The old items and the selection are removed before the builder check, so a missing
            // ListBuilder leaves an empty list.
            ClearList();

            if (ListBuilder == null)
            {
                if (finishCallBack != null)
                    finishCallBack(false);
                yield break;
            }

            Action<iGUIListItem> action = item =>
            {
                AddItem2Gallery(item);
            };
            IEnumerator enumerator = ListBuilder.BuildList(action);
            // Steps the builder by hand, so each value it yields passes on to Unity's coroutine
            // runner while items are added through AddItem2Gallery.
            while(enumerator.MoveNext())
                yield return enumerator.Current;

            itemList.refreshRect();
            // The flag is cleared only when the builder's enumeration has run to its end.
            _needRebuild = false;
            if (finishCallBack != null)
                finishCallBack(true);
        }

        protected void Select(string id)
        {
            iGUIListItem item = Find(id);
            SelectedItem = item;
        }

        protected virtual void clickCallback(iGUIElement caller)
        {
            Visible = !Visible;
        }

        protected iGUIListItem Find(string id)
        {
            if (itemList == null || itemList.itemCount == 0)
                return null;
            foreach (iGUIElement element in itemList.items)
            {
                iGUIListItem item = element.GetComponent<iGUIListItem>();
                if (item == null)
                    continue;
                // Ids match without regard to case, so "Red" finds an item whose Id is "red".
                if (item.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        public void Refresh()
        {
            if (coroutine != null)
                return;
            // Captured before BuildList runs, because ClearList resets the title to the
            // placeholder.
            string selectedId = Title;
            bool finished = false;
            Action<bool> FinishCallback = result =>
            {
                if (result)
                {
                    // If last selected item still exist in items list we will select it
                    Select(selectedId);
                }
                coroutine = null;
                finished = true;
            };
            IEnumerator enumerator = BuildList(FinishCallback);
            // StartCoroutine runs BuildList up to its first yield, so the build may already be
            // finished and coroutine cleared. Storing the coroutine then would block every later
            // Refresh.
            Coroutine started = StartCoroutine(enumerator);
            if (!finished)
                coroutine = started;
        }

        private void AddItem2Gallery(iGUIListItem item)
        {
            if (item == null)
                return;
            item.controller = this;
            // Re-parenting the item under itemList's transform is what places it in the container.
            item.transform.parent = itemList.transform;
        }

        private void ClearList()
        {
            SelectedItem = null;
            if (itemList != null && itemList.itemCount > 0)
                itemList.removeAll();
        }

        private static void ArrangeItems(iGUIContainer container)
        {
            // Stacks the items from top to bottom: heights of 20 and 30 put them at y 0 and y 20.
            float height = 0;
            foreach (iGUIElement item in container.items)
            {
                item.setY(height);
                height += item.getAbsoluteRect().height;
            }
            container.refreshRect();
        }
    }
}
