/*
 * Drives a tab bar in which each id links a header button to an ITabScreen. A header click sets
 * SelectedTabId. That stores the id, looks up the screen and raises SelectedTabIdWasSet with the
 * old and new ids. The handler added in Awake then slides the selector under the new button and
 * scrolls the new screen in from the side given by the order of the ids. SelectedTabIdSilence
 * changes the selection without the event or any animation. The appear and disappear methods pass
 * the host's lifecycle on to the screen animation.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using aux;

namespace ui5
{
    public class AnimatedTabs : MonoBehaviour
    {
        #region Inspector components
        #pragma warning disable 649
        [SerializeField]
        private ConvertibleRadioGroup5 tabHeaderButtons; // usage: .Add(...)
        [SerializeField]
        private TabSelectorAnimation selectorAnimation;
        [SerializeField]
        private TabScreenAnimation tabScreenAnimation;
        #pragma warning restore 649
        #endregion
        /// <summary>Fired with the previous and the new tab index (base 0).</summary>
        public Action<int, int> SelectedTabIdWasSet;

        #region Data
        /// <summary>
        /// Null when the selected id has no registered screen.
        /// </summary>
        protected ITabScreen _selectedTabScreen;

        /// <summary>
        /// Keyed by the same ids as the header buttons; filled by AddTab or by subclasses.
        /// </summary>
        protected Dictionary<int, ITabScreen> tabScreens = new Dictionary<int, ITabScreen>();
          
        /// <summary>
        /// -1 means nothing selected, so selecting any real id counts as a change.
        /// </summary>
        protected int _selectedTabId = -1;

        /// <summary>
        /// The getter is private, so other code reads the id through SelectedTabId.
        /// </summary>
        public int SelectedTabIdSilence {
            private get { return this._selectedTabId; }
            set
            {
                if (this._selectedTabId == value)
                    return;

                this._selectedTabId = value;
                ITabScreen val;
                // An unknown id leaves the selected screen null, and SetScreen then skips the
                // screen animation.
                this.SelectedTabScreen = this.tabScreens.TryGetValue(this._selectedTabId, out val) ? val : null;
            }
        }
            
        public int SelectedTabId
        {
            get
            {
                return this.SelectedTabIdSilence;
            }
            set
            {
                if (this.SelectedTabIdSilence == value)
                    return;
                    
                // The previous id is kept so the event can report both ends of the change.
                var tmp = this.SelectedTabIdSilence;

                this.SelectedTabIdSilence = value;

                if (this.SelectedTabIdWasSet != null)
                    this.SelectedTabIdWasSet(tmp, this.SelectedTabIdSilence);
            }
        }

        public ITabScreen SelectedTabScreen
        {
            get { return this._selectedTabScreen; }
            private set
            {
                if (this._selectedTabScreen == value)
                    return;

                this._selectedTabScreen = value;
            }
        }
        #endregion

        #region Initialize
        /// <summary>
        /// A click changes SelectedTabId, which raises the event this handler listens to. Moving to
        /// a lower id slides the screen LeftToRight and any other move RightToLeft: 2 to 0 is
        /// LeftToRight, -1 to 0 is RightToLeft.
        /// </summary>
        protected virtual void Awake()
        {
            this.tabHeaderButtons.OnItemClicked += this.OnCLicked;
            this.SelectedTabIdWasSet += (from, to) =>
            {
                // set selector to a new position
                this.SetSelector(to, false);

                // set new screen
                var type = (to < from)
                    ? TabScreenAnimation.AnimationEnum.LeftToRight
                    : TabScreenAnimation.AnimationEnum.RightToLeft;
                this.SetScreen(this.SelectedTabScreen, type, false);
            };
        }
        #endregion       

        /// <summary>
        /// Places the selector and the current screen at once, with no tween, before the tabs are
        /// shown.
        /// </summary>
        public void WillAppear()
        {
            this.SetSelector(this.SelectedTabId, true);
            this.tabScreenAnimation.Animate(this.SelectedTabScreen, TabScreenAnimation.AnimationEnum.LeftToRight, true);
        }

        public void DidAppear()
        {
            this.tabScreenAnimation.ElementDidAppear();
        }

        public void WillDisappear()
        {
            this.tabScreenAnimation.ElementWillDisappear();
        }

        public void DidDisappear()
        {
            this.tabScreenAnimation.ElementDidDisappear();
        }
       
        #region Public methods
        /// <summary>
        /// Only the screen that is shown now is reset.
        /// </summary>
        public void Reset()
        {
            // reset current screen
            if (this.SelectedTabScreen != null)
                this.SelectedTabScreen.Reset();
        }
        #endregion

        #region Animation
        /// <summary>
        /// Null items are ignored, and clicking the tab that is already selected changes nothing.
        /// </summary>
        private void OnCLicked(RadioGroupItem5 item)
        {
            if (item == null)
                return;

            this.SelectedTabId = item.Id;
        }

        /// <summary>
        /// Marks the matching radio item as selected. It then gives the selector the button's width
        /// but keeps its own height, and tweens it to the button's x but keeps its own y.
        /// </summary>
        private void SetSelector(int tabId, bool instantly)
        {
            // select item
            var item = this.tabHeaderButtons.Find(tabId);
            if (item != null)
                this.tabHeaderButtons.SelectedItem = item;

            // animate selector
            RectTransform headerButtonRect;
            if (!this.TryGetHeaderButtonRect(tabId, out headerButtonRect))
                return;

            var element = this.selectorAnimation.Element;
            var size = headerButtonRect.sizeDelta;
            size.y = element.sizeDelta.y;
            element.sizeDelta = size;
            var position = headerButtonRect.anchoredPosition;
            position.y = element.anchoredPosition.y;
            this.selectorAnimation.AnimateTo(position, instantly);
        }

        private void SetScreen(ITabScreen screen, TabScreenAnimation.AnimationEnum animationType, bool instantly)
        {
            if (screen == null)
                return;

            this.tabScreenAnimation.Animate(screen, animationType, instantly);
        }

        private bool TryGetHeaderButtonRect(int tabId, out RectTransform rect)
        {
            rect = null;
            var button = this.tabHeaderButtons.Find(tabId);
            if (button == null)
                return false;

            rect = button.holder.Rect;
            return true;
        }
        #endregion

        #region Editor only
        /// <summary>
        /// The header group serves as the duplicate check: an id already there is logged with this
        /// object's full name and refused with false. Otherwise a header button and the screen are
        /// registered under the same id.
        /// </summary>
        public bool AddTab(int id, string title, ITabScreen screen)
        {
            if (tabHeaderButtons.Find(id) != null)
            {
                Debug.Log("Try register tab twice: id " + id + ", title: " + title + "\n  " + this.FullName());

                return false;
            }

            tabHeaderButtons.Add(id, title);
            tabScreens.Add(id, screen);
            return true;
        }
        #endregion
    }
} // namespace ui5
