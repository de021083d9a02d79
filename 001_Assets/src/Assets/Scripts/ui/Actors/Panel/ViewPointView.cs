/*
 * Draws one row of the view points panel: a multistate button holding a title text, a home icon,
 * border buttons and a delete-selection mark. The owning model pushes its name, home flag and
 * visual-state flags in through Refresh. The row reports clicks, finished title edits and delete
 * taps back out through three events. When the icons change visibility, the title's right margin
 * changes so text is not drawn under them, and Reset returns a reused instance to a blank state
 * with all event subscribers cleared.
 */
using System;
using System.Collections;
using aux;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;

namespace ui.panel
{
    [RequireComponent(typeof(ui.common.MultistateButton))]
    public sealed class ViewPointView: MonoBehaviour
    {
        public const float Height = 48.0f;

        public float Y
        {
            get { return Holder.positionAndSize.y; }
        }

        [SerializeField]
        private Area actionButton;

        [SerializeField]
        private TextControl title;    

        [SerializeField]
        private MultistateButton[] borders;

        [SerializeField]
        private Element homeIcon;

        [SerializeField]
        private MultistateButton multipleSelectionToDeleteIcon;

        private MultistateButton Holder;

        public event Action<EventModifiers> OnClicked;
        public event Action<string> OnChangeTitle;
        public event Action OnSelectToDelete;

        void Awake()
        {
            Holder = GetComponent<MultistateButton>();
            // Clicks on the action area always report EventModifiers.None.
            actionButton.clickCallback += () => { if(OnClicked != null) OnClicked(EventModifiers.None); };
            multipleSelectionToDeleteIcon.clickCallback += () => { if(OnSelectToDelete != null) OnSelectToDelete(); };
            // Focusing the title selects all of its text. Losing focus reports the edited text,
            // even when it is unchanged.
            title.focusCallback += control => { title.Editor.SelectAll(); };
            title.unFocusCallback += control => { if(OnChangeTitle != null) OnChangeTitle(control.Title); };

            multipleSelectionToDeleteIcon.enableCallback += OnEnableCallback;
            multipleSelectionToDeleteIcon.disableCallback += OnEnableCallback;

            homeIcon.enableCallback += OnEnableCallback;
            homeIcon.disableCallback += OnDisableCallback;
        }

        /// <summary>
        /// Unsubscribes the same icon handlers that Awake added.
        /// </summary>
        void OnDestroy () {
            multipleSelectionToDeleteIcon.enableCallback -= OnEnableCallback;
            multipleSelectionToDeleteIcon.disableCallback -= OnEnableCallback;

            homeIcon.enableCallback -= OnEnableCallback;
            homeIcon.disableCallback -= OnDisableCallback;
        }

        void OnEnableCallback(iGUIElement e)
        {
            RefreshTitlePading(true);
        }

        void OnDisableCallback(iGUIElement e)
        {
            RefreshTitlePading(false);
        }

        /// <summary>
        /// The right margin is 42 while an icon is shown and 12 otherwise, and the visible text is
        /// then recomputed for the new width.
        /// </summary>
        void RefreshTitlePading (bool shortWidth)
        {
            var margin = title.margin;
            margin.right = (shortWidth ? 42 : 12);
            title.setMargin(margin);
            title.RefreshVisibleText();
        }

        public void Refresh(string viewPointTitle, bool isHome, ViewPointModel.VisualStateEnum visualState, float y, int order)
        {
            // Position and order are set only here. The three-argument Refresh leaves them as they
            // are.
            Holder.positionAndSize.y = y;
            Holder.order = order;
            Refresh(viewPointTitle, isHome, visualState);
        }

        public void Refresh(string viewPointTitle, bool isHome, ViewPointModel.VisualStateEnum visualState)
        {
            title.Title = viewPointTitle;
            Holder.Tooltip = viewPointTitle;

            // Focused and changed gives Pushed, focused only gives Hover, and anything unfocused
            // gives Normal.
            int buttonState = visualState.Has(ViewPointModel.VisualStateEnum.IsFocused) ?
                (visualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged) ? 
                 (int)MultistateButton.StatesEnum.Pushed : 
                 (int)MultistateButton.StatesEnum.Hover
                ) : 
                (int)MultistateButton.StatesEnum.Normal;
            Holder.CurrentState = buttonState;

            // Title editing is allowed only for an editable, focused view point whose scene is
            // unchanged. In that case the title takes mouse-over while the action button and home
            // icon ignore it, and in every other case the reverse holds.
            var isSelectedButNotChanged = visualState.Has(ViewPointModel.VisualStateEnum.IsEditable) && 
                visualState.Has(ViewPointModel.VisualStateEnum.IsFocused) && 
                !visualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged);
            
            var ignoreMouse = !isSelectedButNotChanged;
            
            actionButton.ignoreMouseOver = !ignoreMouse;
            homeIcon.ignoreMouseOver = !ignoreMouse;
            title.ignoreMouseOver = ignoreMouse;

            int borderState = visualState.Has(ViewPointModel.VisualStateEnum.IsFocused) ? (
                    visualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged) ? 
                    (int)MultistateButton.StatesEnum.Pushed : 
                    (int)MultistateButton.StatesEnum.Hover
                ) :
                (int)MultistateButton.StatesEnum.Normal;

            // The first border is shown only for Hover or Pushed, but every border still receives
            // the state.
            borders[0].enabled = !(borderState == (int)MultistateButton.StatesEnum.Normal);

            foreach (var m in borders)
            {
                m.CurrentState = borderState;
            }

            homeIcon.setEnabled(isHome);

            // The delete mark appears only in selection mode and never on the home view point.
            bool hasDeleteMarck = visualState.Has(ViewPointModel.VisualStateEnum.IsInSelectionMode) && !isHome;
            multipleSelectionToDeleteIcon.setEnabled(hasDeleteMarck);

            if(hasDeleteMarck)
            {
                // A non-editable item shows the mark as passive, and a marked item shows it
                // pushed.
                multipleSelectionToDeleteIcon.Passive = !visualState.Has(ViewPointModel.VisualStateEnum.IsEditable);
                multipleSelectionToDeleteIcon.CurrentState = visualState.Has(ViewPointModel.VisualStateEnum.HasBeenMarkedToDelete) ?
                    (int)MultistateButton.StatesEnum.Pushed :
                    (int)MultistateButton.StatesEnum.Normal;
            }
        }

        public void Reset(){
            Holder.CurrentState = 0;
            // Placeholder title until the first Refresh.
            title.Title = "non initialized";
            actionButton.ignoreMouseOver = false;
            homeIcon.ignoreMouseOver = false;
            title.ignoreMouseOver = true;
            homeIcon.enabled = false;
            multipleSelectionToDeleteIcon.enabled = false;
            borders[0].enabled = false;

            // Clearing the events drops subscribers from a previous use, so a caller must
            // subscribe again after Reset.
            OnClicked = null;
            OnChangeTitle = null;
            OnSelectToDelete = null;
        }

        public void SetAnchor(iGUIElement anchor){
            title.SetAnchor(anchor, true);
        }

        public void StartEditTitle()
        {
            StartCoroutine(StartEditTitleImpl());
        }

        /// <summary>
        /// Focus is taken only after two frames have finished, and the title's focus callback then
        /// selects its text.
        /// </summary>
        IEnumerator StartEditTitleImpl()
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            title.focus();
        }
    }
}
