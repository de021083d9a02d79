/*
 * Gallery screen for sheets that switches between a full top bar and a minimal one with its own
 * search field. Start wires three filter requests into the filter manager: sheet filters, the
 * minimal-bar search and an id-based request. It also sets name sorting and hooks the back button
 * and project-access changes. A VisualState change raises OnVisualStateWasChanged, which calls
 * Refresh; ResetScreen returns to All, and OnAnimationFinished reapplies the current state.
 */
using System;
using amazon.lib;
using iGUI;
using vim;

namespace ui.screens.gallery.mvc
{
    public sealed class SheetsScreen : ImageBasedOnDocumentGalleryScreen
    {
        [UnityEngine.SerializeField]
        private SheetFilters sheetFilters;

        [UnityEngine.SerializeField]
        private ui.common.Area maximalTopBar;
        private SheetModelByIdRequest sheetByIdRequest;

        [UnityEngine.SerializeField]
        private ui.common.Area minimalTopBar;

        [UnityEngine.SerializeField]
        private ui.common.Area backButton;

        [UnityEngine.SerializeField]
        private ui.common.Element minimalTitle;

        [UnityEngine.SerializeField]
        private SimpleFilterViewImpl minimalTopBarElementsSearchView;

        /// <summary>
        /// Starts at None so the first assignment to All in Start counts as a change and fires the
        /// event.
        /// </summary>
        private VisualStateEnum _visualState = VisualStateEnum.None;

        public enum VisualStateEnum
        {
            None = -1,
            All = 0,
            DisplayOnlySheetsThatHasParticularIssue,
            FULLVIEW_SHEET
        }

        public event Action<VisualStateEnum> OnVisualStateWasChanged;

        protected override void Start()
        {
            base.Start();
            deleteGroupButton.setEnabled(false);
            filterRequestManager.ConnectRequest(sheetFilters);
            var searchRequest = new GalleryElementModelSearchRequest(minimalTopBarElementsSearchView);
            filterRequestManager.ConnectRequest(searchRequest);
            sheetByIdRequest = new SheetModelByIdRequest();
            filterRequestManager.ConnectRequest(sheetByIdRequest);

            // Back reverts the features state, then restores the right panel only if it holds a
            // child.
            backButton.clickCallback += () =>
            {
                aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();

                var rightPanel = aux.Singleton<RightPanel>.Instance;
                if (rightPanel.Child != null)
                {
                    rightPanel.Minimized = false;
                }
            };
            Controller.SortingType = GalleryScrollView.SortingTypeEnum.ByName;



            aux.Singleton<ProjectOpener>.Instance.OnProjectAccessChanged += (projectAccess, access) =>
            {

                // Public projects make the delete-group button passive; any other access makes it
                // active again.
                bool passive = access == ProjectAccess.PUBLIC_ACCESS;

                deleteGroupButton.Passive = passive;
            };

            // Subscribed before the first VisualState assignment, so that assignment already runs
            // Refresh.
            OnVisualStateWasChanged += Refresh;
            VisualState = VisualStateEnum.All;
        }

        protected override void ClearSearch()
        {
            base.ClearSearch();
            minimalTopBarElementsSearchView.TextField.Value = string.Empty;
        }

        public VisualStateEnum VisualState {
            get { return _visualState; }
            private set { 
                if (_visualState == value)
                {
                    return;
                }
                _visualState = value;
                if (OnVisualStateWasChanged != null)
                {
                    OnVisualStateWasChanged(_visualState);
                }
            }
        }
        private void Refresh(VisualStateEnum state)
        {
            // While hidden nothing is applied; OnAnimationFinished calls Refresh again with the
            // current state, so the layout catches up later.
            if (!Visible)
            {
                return;
            }
            // FULLVIEW_SHEET and None fall through without changes.
            switch (state)
            {
                case VisualStateEnum.All:
                    ShowAll();
                    break;
                case VisualStateEnum.DisplayOnlySheetsThatHasParticularIssue:
                    ShowSheetsThatHasParticularIssue();
                    break;

            }
        }

        private void ShowAll()
        {
            // Null switches the id request off, since its IsActive needs a non-empty array.
            sheetByIdRequest.IdsThatShouldPassFilter = null;
            maximalTopBar.setEnabled(true);
            minimalTopBar.setEnabled(false);
        }

        private void ShowSheetsThatHasParticularIssue()
        {
            // Entering the issue view drops any sheet filters the full bar had set.
            sheetFilters.ClearAllFilters();
            maximalTopBar.setEnabled(false);
            minimalTopBar.setEnabled(true);                      
        }


        protected override void ResetScreen()
        {
            base.ResetScreen();
            VisualState = VisualStateEnum.All;
        }
        protected override void OnAnimationFinished(bool minimized)
        {
            Refresh(VisualState);
            base.OnAnimationFinished(minimized);
        }

        public void ShowGalleryScreenAndFilterSheets(Marker marker)
        {
        }

        public bool InternalFilter()
        {
            // True whenever ids are set, even an empty array, unlike the request's IsActive, which
            // also needs at least one id.
            return sheetByIdRequest != null && sheetByIdRequest.IdsThatShouldPassFilter != null;
        }

        protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
        }
    }
}
