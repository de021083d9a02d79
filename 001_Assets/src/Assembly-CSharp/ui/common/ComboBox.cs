/*
 * Builds a drop-down from an expand button Area and a RadioGroup. Clicking the button toggles
 * Expanded after a short delay. Picking an item, or clicking outside the list, folds it. Every
 * change of Expanded runs Refresh, which enables or disables the list. Passive and Blocked are
 * passed on to the Area on this object.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(Area))]

    public class ComboBox : MonoBehaviour
    {
        private bool _expanded;

        [SerializeField]
        protected Area expandButton;

        [SerializeField]
        private RadioGroup itemsGroup;

        private Area Container;

        public event Action<bool> OnExpandedChanged;

        public bool Expanded
        {
            get
            {
                return _expanded;
            }
            set
            {
                if (_expanded == value)
                {
                    return;
                }
                _expanded = value;
                if (OnExpandedChanged != null)
                {
                    OnExpandedChanged(_expanded);
                }
            }
        }

        public RadioGroup Items
        {
            get
            {
                return itemsGroup;
            }
        }

        #region MonoBehaviour

        protected virtual void Awake()
        {
            Container = GetComponent<Area>();
        }

        protected virtual void Start()
        {
            // These empty handlers make the list's Area count as having click handlers, so its
            // EventDispatcher queues mouse clicks instead of dropping them.
            itemsGroup.Holder.clickCallback += () => { };
            itemsGroup.Holder.clickCallbackWithDetails += (EventWrapper details) => { };
            itemsGroup.Holder.doubleClickCallback += () => { };
            itemsGroup.Holder.OnExternalClick += () => { if (!expandButton.isMouseOver) StartCoroutine(FoldWithDelay()); };	// the box's own click toggles

            // Folds right away when an item is clicked, with no delay, unlike the outside-click
            // and button paths.
            itemsGroup.OnItemClicked += (RadioGroupItem item) => { Expanded = false; };

            expandButton.clickCallback += () => { StartCoroutine(ToggleWithDelay(0.2f)); };

            OnExpandedChanged += (bool expanded) => Refresh();
        }

        #endregion

        public bool Passive
        {
            set
            {
                Container.Passive = value;
            }
        }

        public bool Blocked
        {
            set
            {
                Container.Blocked = value;
            }
        }

        /// <summary>
        /// Runs as a coroutine, so Expanded changes after the delay rather than inside the GUI
        /// event that caused it.
        /// </summary>
        private IEnumerator ToggleWithDelay(float delay = 0)
        {
            yield return new WaitForSeconds(delay);
            Expanded = !Expanded;
        }

        private IEnumerator FoldWithDelay()
        {
            yield return new WaitForSeconds(0.1f);
            Expanded = false;
        }

        protected virtual void Refresh()
        {
            // The folded list is only disabled, not destroyed, so its items and selection remain
            // for the next time it opens.
            itemsGroup.Holder.setEnabled(Expanded);
        }
    }
}
