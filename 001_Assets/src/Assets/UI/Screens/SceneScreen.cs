/*
 * Drives the scene screen beside the issue tracker. It decides whether the large snapshot preview
 * with markups, the fullscreen toolbar and the zoom buttons are shown, based on the tracker's
 * visibility, the current issue mode and the selected marker. Open sets the mode and the tracker
 * state, RefreshMarkups picks the preview content, RefreshLayout moves margins for the tracker's
 * side panels, and RefreshView enables the toolbars; most handlers end in RefreshView so these
 * stay in step. Creating or editing a markup closes the tracker and reopens it in the done or
 * cancel callbacks. Static helpers load the 3D scene behind a progress screen when none exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using iGUI;
using vim;
using Vector2 = UnityEngine.Vector2;
using aux;
using ui.common;
using application.logic;

namespace ui.screens
{
    public partial class SceneScreen : ui.common.Screen, ITHandler
    {
        /// <summary>
        /// Looked up from the singleton on first read and cached afterwards, so Awake's first use
        /// is what fills it.
        /// </summary>
        IssueTrackerScreen _issueTracker;
        IssueTrackerScreen issueTracker
        {
            get
            {
                if (_issueTracker == null)
                {
                    _issueTracker = Singleton<IssueTrackerScreen>.Instance;
                }
                return _issueTracker;
            }
        }

        Markers2 _markers2;
        /// <summary>
        /// Same lazy singleton lookup as issueTracker; the field stays null until first read.
        /// </summary>
        Markers2 markers2 { get { if (_markers2 == null) { _markers2 = Singleton<Markers2>.Instance; } return _markers2; } }

        [SerializeField]
        iGUI.iGUIElement commonContent;
        [SerializeField]
        iGUI.iGUIElement markupToolbar;
        [SerializeField]
        MarkerSnapshotPreview markerLargePreview;
        [SerializeField]
        MarkerFullscreenToolbar fullscreenToolbar;
        [SerializeField]
        Element editMarkup;
        [SerializeField]
        Element zoomIn;
        [SerializeField]
        Element fitToScreen;
        [SerializeField]
        Element zoomOut;

        [SerializeField]
        GUIGesturesHandler guiGestureBlocker;

        /// <summary>
        /// True for the duration of Open, so a second Open started inside it returns at once.
        /// ProcessStateChanging also checks it, so a state change made inside Open does not start
        /// another Open.
        /// </summary>
        bool opening;
        /// <summary>
        /// Backing field for isInNewIssueState; changes must go through the property so the tracker
        /// is closed or reopened.
        /// </summary>
        bool _isInNewIssueState;


        /// <summary>
        /// if screen is opened with screenshot
        /// </summary>
        /// <returns></returns>
        public bool OpenedWithScreenshot()
        {
            // True only while the screen is not minimized and the large snapshot preview is shown.
            return !Minimized && markerLargePreview.Visible;
        }


        protected override void Awake()
        {
            base.Awake();
            // Any tracker visibility change re-runs the minimize logic against the current screen
            // state, which also ends in RefreshView.
            issueTracker.OnVisibilityChanged += delegate (bool b)
                {
                    RefreshVisibility(Singleton<FeaturesController>.Instance.CurrentState);
                };
            editMarkup.clickCallback += HandleOnEditMarkup;
            Singleton<RevisionControl>.Instance.Prj4_ChangedViewerScene += Instance_Prj4_ChangedViewerScene;
            fullscreenToolbar.close.clickCallback +=() => ShowNormalView(true);
            guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;
            markerLargePreview.doubleClick += HandleMarkerPreviewDoubleClick;
            markerLargePreview.SetGuiBliockers(new List<GUIGesturesHandler>() { issueTracker.guiGestureBlocker, guiGestureBlocker });
            zoomIn.clickCallback += ZoomInHandler;
            zoomOut.clickCallback += ZoomOutHandler;
            fitToScreen.clickCallback += FitToScreenHandler;
            // The normal and fullscreen toolbars share the same three handlers, so zooming behaves
            // the same in either view.
            fullscreenToolbar.zoomIn.clickCallback += ZoomInHandler;
            fullscreenToolbar.zoomOut.clickCallback += ZoomOutHandler;
            fullscreenToolbar.fitToScreen.clickCallback += FitToScreenHandler;
        }

        /// <summary>
        /// Both button sets are switched together; the shown code calls this only through
        /// ToggleMarkerPreviewVisible, so the buttons follow the preview's visibility.
        /// </summary>
        private void ToggleZoomPanels(bool enabled)
        {
            zoomIn.enabled = enabled;
            zoomOut.enabled = enabled;
            fitToScreen.enabled = enabled;
            fullscreenToolbar.zoomIn.enabled = enabled;
            fullscreenToolbar.zoomOut.enabled = enabled;
            fullscreenToolbar.fitToScreen.enabled = enabled;
        }

        private void ToggleMarkerPreviewVisible(bool enabled)
        {
            ToggleZoomPanels(enabled);
            markerLargePreview.Visible = enabled;
        }

        /// <summary>
        /// The zoom handlers act only while the preview is visible; otherwise a click is ignored.
        /// </summary>
        private void ZoomInHandler()
        {
            if (markerLargePreview.Visible)
                markerLargePreview.ZoomIn();
        }

        private void ZoomOutHandler()
        {
            if (markerLargePreview.Visible)
                markerLargePreview.ZoomOut();
        }

        private void FitToScreenHandler()
        {
            if (markerLargePreview.Visible)
                markerLargePreview.FitToScreen(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height));

        }

        /// <summary>
        /// issueModes and guiMarkers are read through the tracker on every access, so they always
        /// reflect the tracker's current objects.
        /// </summary>
        public ToggleIssueModes issueModes { get { return issueTracker.issueModes; } }

        public GUIMarkers guiMarkers
        {
            get { return issueTracker.guiMarkers; }
        }

        /// <summary>
        /// zpne okno a jeho aktualni obsah podle stavu stavu IssueTrackeru a issueModes(napr. lze se rozbalit na Markup ikoku, 
        /// ale nelze se rozbalit na 3d)
        /// </summary>
        public void Open(bool openIssueTracker = false)
        {
            if (opening)
                return;
            opening = true;
            //pokud neni zapnut zadny mod
            if (issueModes.current == ToggleIssueModes.Mode.None)
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);

            // If a new-issue flow was active, setting false reopens the tracker and refreshes
            // markups. The branch below then sets the final tracker visibility.
            isInNewIssueState = false;
            if (openIssueTracker)
            {
                OpenIssueTracker();
            }
            else
            {
                CloseIssueTracker();
            }


            // This may trigger ProcessStateChanging; because opening is still true, that path will
            // not start a nested Open.
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;


            Marker vimMarker = guiMarkers.selectedVimMarker;
            // A 3D mode request falls back to markup when the tracker is shown and the selected
            // issue has no camera.
            if (issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode3D && vimMarker != null && vimMarker.Camera == null)
            {
                Debug.LogWarning("issue doesn't have 3d, switching to markup mode");
                //pokud se otvira issue bez 3d, prepne se na markup
                issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            }

            // RefreshMarkups ends with RefreshView, so the toolbars are updated here as well.
            RefreshMarkups();

            RefreshLayout();

            opening = false;
            // Fullscreen is left only when the tracker ended up hidden; with the tracker open,
            // fullscreen stays as it was.
            if (IsFullscreen && !issueTracker.Visible)
            {
                ShowNormalView(true);
            }

            fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
        }

        public void OpenWithIssueTracker()
        {
            Open(true);
        }

        public bool IsFullscreen { get { return fullscreenToolbar.Visible; } }



        /// <summary>
        /// A double click while fullscreen returns to normal view; otherwise it goes fullscreen.
        /// Clicks while the preview is hidden do nothing.
        /// </summary>
        void HandleMarkerPreviewDoubleClick(Vector2 mousePos)
        {
            if (markerLargePreview.Visible)
            {
                if (fullscreenToolbar.Visible)
                {
                    Debug.LogError("doubleckick");
                    ShowNormalView(true);
                }
                else
                {
                    int visiblePanelCount = guiMarkers.VisiblePanelsCount();
                    // Clicks over the right-hand marker panels, 256 px each, are ignored. For
                    // example, with a width of 1920 and 2 panels, any x above 1408 returns.
                    if (mousePos.x > UnityEngine.Screen.width - (visiblePanelCount * 256))
                        return;

                    ShowFullScreenView(true);
                }
            }
        }



        /// <summary>
        /// Leaves fullscreen without touching the tracker's own fullscreen flag, closes the
        /// tracker, then hides and clears the preview.
        /// </summary>
        public void CloseIssueTracker()
        {
            ShowNormalView(false);
            issueTracker.ActualClose(this);
            CloseSnapshotMarkups();
        }

        /// <summary>
        /// Forces markup mode before opening so Open does not keep an earlier 3D or markers mode,
        /// then replays the current selection so its markup opens.
        /// </summary>
        public void HandleIssueTrackerBtn()
        {
            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            OpenWithIssueTracker();
            HandleSelectedMarkerChanged(guiMarkers.selectedMarker);
        }

        /// <summary>
        /// otevre se issue tracker(to class ,ktery skrijem v tomto panelu)
        /// </summary>
        public void OpenIssueTracker()
        {
            issueTracker.Open(this);
        }

        /// <summary>
        /// Pairs with UnsubscribeFromIssueTracker. Calling it twice without an unsubscribe in
        /// between registers each handler twice, as with any C# event.
        /// </summary>
        public void SubscribeForIssueTracker()
        {
            guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
            issueTracker.OnVisibilityChanged += RefreshLayout;
            RefreshLayout();
        }

        public void UnsubscribeFromIssueTracker()
        {
            guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
            issueTracker.OnVisibilityChanged -= RefreshLayout;
        }

        /// <summary>
        /// These overloads match the bool visibility event and the int panel-count event; the
        /// argument is ignored.
        /// </summary>
        public void RefreshLayout(bool vis)
        {
            RefreshLayout();
        }

        public void RefreshLayout(int i)
        {
            RefreshLayout();
        }

        /// <summary>
        /// The preview and zoom buttons are made visible before the preview is filled with the
        /// marker and the given markups.
        /// </summary>
        public void ShowMarkupOnSnapshot(Marker marker, List<Marker.Markup> vimMarkups)
        {
            {
                ToggleMarkerPreviewVisible(true);
                markerLargePreview.Refresh(marker, vimMarkups);
            }
          
        }

        /// <summary>
        /// Hides the preview and its zoom buttons, then clears the preview content.
        /// </summary>
        public void CloseSnapshotMarkups()
        {
            ToggleMarkerPreviewVisible(false);
                markerLargePreview.Clear();
        }

        /// <summary>
        /// Reserves 256 px on the right per visible marker panel, but only while the tracker is
        /// visible. For example, 3 panels give a 768 px right margin for the markup toolbar and the
        /// preview caption; with the tracker hidden the margin is 0.
        /// </summary>
        void RefreshLayout()
        {
            int markerRightMargin = 0;
            if (issueTracker.Visible)
                markerRightMargin = guiMarkers.VisiblePanelsCount() * 256;
            RectOffset newMargin = new RectOffset(0, (int)markerRightMargin, 0, 0);
            markupToolbar.setMargin(newMargin);
            markerLargePreview.SetCaptionMarginFromRight(markerRightMargin);
        }

        /// <summary>
        /// Marker.Field is tested as bit flags. Any change set that includes TITLE, even combined
        /// with other bits, refreshes the fullscreen title.
        /// </summary>
        void OnSelectedMarkerPropsChanged(MarkerComponent arg1, Marker.Field arg2)
        {
            if ((arg2 & Marker.Field.TITLE) != 0)
            {
                fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
            }
        }

        /// <summary>
        /// With a marker selected, markup mode opens its markup, and 3D mode falls back to markup
        /// only when the marker's data has no camera. Other modes do nothing here. With no
        /// selection, the preview is refreshed instead.
        /// </summary>
        public void HandleSelectedMarkerChanged(MarkerElement2 mrk2)
        {
            fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
            if (mrk2 != null && mrk2.markerComponent != null)
            {
                MarkerComponent mrk = mrk2.markerComponent;

                if (issueModes.current == ToggleIssueModes.Mode.Mode3D)
                {
                    bool no3d = mrk.data.Camera == null;
                    if (no3d)
                    {
                        //nelze se rozbalit v 3d modu, vracim se zpet do markup
                        markers2.OpenIssueMarkup(mrk);
                    }
                }
                else if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
                {
                    markers2.OpenIssueMarkup(mrk);
                }
            }
            else
            {
                RefreshMarkups();
            }
        }

        public void HandleSelectedMarkupChanged()
        {
            RefreshMarkups();
        }

        /// <summary>
        /// Picks the preview content in priority order. First comes the marker's own snapshot with
        /// the tracker's selected markups. Next, for a sheet marker, comes its last markups
        /// comment. Otherwise a no-snapshot placeholder is shown. In any other mode, or with the
        /// tracker hidden or nothing selected, the preview is closed.
        /// </summary>
        private void RefreshMarkups()
        {
            Marker vimmarker = guiMarkers.selectedVimMarker;
            if (issueTracker.Visible && vimmarker != null)
            { //zobrazim markupy pouze pokud jsou: issuetracker zapnuty z markupu je vybrana nejaka issue
                if (issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
                {
                    {
                        bool displayed = false;
                        if (vimmarker.snapshot != null)
                        {
                            ShowMarkupOnSnapshot(vimmarker, issueTracker.selectedMarkups);
                            displayed = true;

                        }
                        else if (IssueSheetCache.IsSheetMarker(vimmarker))
                        {
                            Singleton<Markers2>.Instance.SyncComments(vimmarker, null);
                            if (vimmarker.Comments != null)
                            {
                                // This takes the last markups comment in list order. A result of
                                // -1 means the sheet marker has none, and the placeholder is
                                // shown.
                                var lastMarkupIndex = vimmarker.Comments.FindLastIndex(c => c is Marker.MarkupsComment);
                                if (lastMarkupIndex >= 0)
                                {
                                    Marker.MarkupsComment markup = vimmarker.Comments[lastMarkupIndex] as Marker.MarkupsComment;
                                    ToggleMarkerPreviewVisible(true);
                                    markerLargePreview.ShowOnlySnapshot(vimmarker, markup);
                                    displayed = true;
                                }
                            }
                        }

                        if (!displayed)
                        {
                            ToggleMarkerPreviewVisible(true);
                            markerLargePreview.ShowNoIssueSnapshot();
                        }
                    }
                }
                else //pokud zadny z mku neni zapnuty, je v bode bodu se zdekativuje okno zabirajici temer celou obrazovku
                {
                    CloseSnapshotMarkups();
                }
            }
            else
            {
                CloseSnapshotMarkups();
            }
            // Runs in every branch so the toolbar states follow the new preview state.
            RefreshView();
        }





        /// <summary>
        /// Acts only when a marker is selected and the clicked mode differs from the current one.
        /// This method does not change issueModes itself; it only calls the matching Markers2 open
        /// method.
        /// </summary>
        public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
        {

            MarkerElement2 mrk2 = guiMarkers.selectedMarker;
            if (mrk2 != null && mode != issueModes.current)
            {
                MarkerComponent mrk = mrk2.markerComponent;

                if (mode == ToggleIssueModes.Mode.Mode3D)
                {
                    markers2.OpenIn3D(mrk);
                }
                else if (mode == ToggleIssueModes.Mode.ModeMarkers)
                {
                    markers2.OpenMarkerSheet(mrk);
                }
                else if (mode == ToggleIssueModes.Mode.ModeMarkup)
                {
                    markers2.OpenIssueMarkup(mrk);
                }
            }
        }

        public void HandleOnCreateNewIssue()
        {
            CreateNewIssue();
        }

        /// <summary>
        /// Without a scene, a blank 1024x768 texture is used. With a scene, a screenshot is taken
        /// through a callback and scaled by TextureHelper before use. Both paths pass
        /// destroyTexture true, so the texture is destroyed when creation ends.
        /// </summary>
        public void CreateNewIssue()
        {
            if (SceneBuilder2.Instance == null)
            {
                CreateMarkerWithImage(new Texture2D(1024, 768), true);
            }
            else
            {
                System.Action<Texture2D> shotMade = delegate (Texture2D texture)
                    {
                        texture = aux.TextureHelper.Scale2FitIfLargerForIssue(texture);
                        CreateMarkerWithImage(texture, true);
                    };

                Singleton<ScreenBaker>.Instance.CreateScreenShot(shotMade);
            }

        }

        /// <summary>
        /// The setter acts only on a real change. Setting true closes the tracker for the creation
        /// window; setting false reopens it and refreshes the markups. Setting the same value again
        /// does nothing.
        /// </summary>
        bool isInNewIssueState
        {
            get { return _isInNewIssueState; }
            set
            {
                if (_isInNewIssueState == value)
                    return;
                _isInNewIssueState = value;
                if (_isInNewIssueState)
                {
                    CloseIssueTracker();
                }
                else
                {
                    OpenIssueTracker();
                    RefreshMarkups();
                }
            }
        }

        /// <summary>
        /// Both done and cancel first restore the tracker through isInNewIssueState = false, then
        /// destroy the texture if this call owns it. Done also switches to markup mode and passes
        /// the result to Markers2 before the texture is destroyed.
        /// </summary>
        private void CreateMarkerWithImage(Texture2D texture2Markup, bool destroyTexture)
        {
            isInNewIssueState = true;

            // Destruction happens only when the caller handed over ownership through
            // destroyTexture.
            Action destroyTextureAct = () =>
            {
                if (destroyTexture)
                {
                    UnityEngine.Object.Destroy(texture2Markup);
                }
            };

            Action restore = delegate
                {
                    isInNewIssueState = false;
                };

            Action<GUICreateIssueMarkup.ReturnData> markup_done = delegate (GUICreateIssueMarkup.ReturnData returnData)
                {
                    restore();
                    Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                    Singleton<Markers2>.Instance.UserFinishedMarkerCreation(returnData.title, returnData.screenShotTexture, null, returnData.texture, null, returnData.vimMarkups);
                    destroyTextureAct();
                };

            Action markup_cancel = () =>
                {
                    restore();
                    destroyTextureAct();
                };


            /* creation */
            GUICreateIssueMarkup.OpenData openGestureData = new GUICreateIssueMarkup.OpenData(
                GUICreateIssueMarkup.OpenData.Mode.eCREATION, markup_done, markup_cancel, false);

            //screenshot
            openGestureData.texture = texture2Markup;
            openGestureData.backgroundHandlers = new List<IGestureHandler> { new EmptyGestureHandler() };

            Singleton<GUICreateIssueMarkup>.Instance.Open(openGestureData);
            // RefreshView reads GUICreateIssueMarkup.Visible, so it runs after Open to take the
            // creation window into account.
            RefreshView();
        }


        /// <summary>
        /// Editing needs the tracker open in markup mode with a marker selected. The preview's
        /// image props are captured now, before the snapshot is fetched by callback.
        /// </summary>
        public void HandleOnEditMarkup()
        {
            if (!issueTracker.Visible || issueModes.current != ToggleIssueModes.Mode.ModeMarkup || guiMarkers.selectedMarker == null)
                return;


            Marker marker = guiMarkers.selectedMarker.markerComponent.data;

            ImageGestureHandler.ImgProps screenshotProps = null;

            if (markerLargePreview.Visible)
            {
                screenshotProps = markerLargePreview.GetProps();
            }

            // Remembered so the callback can tell whether the selection changed while the image
            // was being fetched.
            var lastSelectedMarker = guiMarkers.selectedMarker;

            Action<Texture2D> OpenEditGui = delegate (Texture2D tex)
                {
                    // Each check abandons the edit if the screen state, the creation window or the
                    // selection changed while waiting for the image.
                    if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN)
                        return;

                    if (Singleton<GUICreateIssueMarkup>.Instance.Visible)
                        return;

                    if (guiMarkers.selectedMarker != lastSelectedMarker)
                        return;

                    CloseIssueTracker();

                    // Shared by done and cancel: this reopens the tracker and releases the fetched
                    // texture with UnUse.
                    Action restore = () =>
                    {
                        OpenIssueTracker();
                        if (tex != null)
                            tex.UnUse();
                    };

                    // The edited markups become a new markups comment sent through the tracker;
                    // the existing comment is not modified here.
                    Action<GUICreateIssueMarkup.ReturnData> markup_done = delegate (GUICreateIssueMarkup.ReturnData returnData)
                        {
                            restore();
                            //vytvoit novy komentar
                            Marker.MarkupsComment comment = Markers2.CreateMarkupComment(returnData.screenShotTexture, returnData.vimMarkups);

                            issueTracker.SendNewMarkup(marker, comment);
                        };

                    Action markup_cancel = () =>
                    {
                        restore();
                        RefreshMarkups();
                    };

                    /* creation */
                    GUICreateIssueMarkup.OpenData openGestureData = new GUICreateIssueMarkup.OpenData(
                        GUICreateIssueMarkup.OpenData.Mode.eEDIT, markup_done, markup_cancel, false);

                    // The editor starts from the markups currently selected in the tracker.
                    openGestureData.markups2edt = issueTracker.selectedMarkups;

                    //screenshot
                    openGestureData.texture = tex;
                    openGestureData.backgroundHandlers = new List<IGestureHandler> { new EmptyGestureHandler() };
                    // Props are passed only when there is both a texture and props captured from a
                    // visible preview, so the editor starts from the preview's image properties.
                    if (tex != null && screenshotProps != null)
                    {
                        openGestureData.screenshotProps = screenshotProps;
                    }
                    Singleton<GUICreateIssueMarkup>.Instance.Open(openGestureData);
                };

            if (marker.snapshot != null)
            {
                // Requests the snapshot path, then downloads it with point filtering. An empty
                // path or a null texture ends the edit with no message.
                Action<amazon.lib.Result, string> RequestToPreviewMarkup = delegate (amazon.lib.Result result, string path)
                    {
                        if (!string.IsNullOrEmpty(path))
                        {
                            Action<UnityEngine.Texture> textureDone = delegate (Texture texture)
                                {
                                    if (texture != null)
                                    {
                                        OpenEditGui(texture as Texture2D);
                                    }
                                };
                            ProjectHelper.RequestToDownloadImage(path, true, FilterMode.Point, textureDone);
                        }
                    };

                Marker.api.RequestSnapshot(marker, false, RequestToPreviewMarkup);
            }
            else
            {
                Debug.LogError("issue does not have a screenshot to show markups on");
            }

            // Runs at once, before the snapshot request completes.
            RefreshView();
        }

        /// <summary>
        /// Toggles only while the tracker is visible; both directions also switch the tracker's own
        /// fullscreen state.
        /// </summary>
        public void ToggleIssueTrackerFullScreen()
        {
            if (issueTracker.Visible)
            {
                if (IsFullscreen)
                {
                    ShowNormalView(true);
                }
                else
                {
                    ShowFullScreenView(true);
                }
            }
        }

        public void ShowFullScreenView(bool withIssueTracker)
        {
            fullscreenToolbar.Visible = true;
            if (withIssueTracker)
            {
                issueTracker.ToggleFullScreen(true);
            }
            RefreshView();
        }

        public void ShowNormalView(bool withIssueTracker)
        {
            fullscreenToolbar.Visible = false;
            if (withIssueTracker)
            {
                issueTracker.ToggleFullScreen(false);
            }
            RefreshView();
        }

        protected override bool HideInOriginalState { get { return true; } }


        /// <summary>
        /// Holds the running delayed-minimize coroutine so a later state change can stop it.
        /// </summary>
        IEnumerator minimizeEnumerator;

        /// <summary>
        /// Compares Minimized before and after the refresh. Only a change from minimized to shown,
        /// outside Open, reopens the screen. The tracker is opened on that path only when no scene
        /// is loaded.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            bool era = Minimized;
            RefreshVisibility(to);
            bool now = Minimized;
            if (era != now && !now && !opening)
            {
                bool openIssueTracker = SceneBuilder2.Instance == null;
                Open(openIssueTracker);
            }


        }

        /// <summary>
        /// Progress and modal screens defer the minimize decision by 0.3 s. Message and modal boxes
        /// change nothing and skip RefreshView. Every other screen cancels a pending delay and
        /// minimizes unless it is SCENE_SCREEN.
        /// </summary>
        private void RefreshVisibility(ScreensEnum screen)
        {
            switch (screen)
            {
                case ScreensEnum.PROGRESS_SCREEN:
                case ScreensEnum.MODAL_SCREEN:
                    // ignoruju minimize stav, cekam a pak kouknu na to zase
                    minimizeEnumerator = MinimizeWithDelay(0.3f);
                    StartCoroutine(minimizeEnumerator);
                    break;

                case ScreensEnum.MEASSAGE_BOX:
                case ScreensEnum.MODAL_BOX:
                    //ignoruju
                    return;

                default:
                    if (minimizeEnumerator != null)
                    {
                        StopCoroutine(minimizeEnumerator);
                        minimizeEnumerator = null;
                    }
                    Minimized = screen != ScreensEnum.SCENE_SCREEN;
                    if (Minimized)
                        CloseSnapshotMarkups();
                    break;
            }

            RefreshView();
        }



        /// <summary>
        /// Edit markup needs a selected non-sheet issue with markers enabled. The markup toolbar
        /// needs the tracker open in markup mode outside fullscreen. Common content shows only when
        /// the tracker, fullscreen and the creation window are all off.
        /// </summary>
        void RefreshView()
        {

            editMarkup.setEnabled(guiMarkers.selectedVimMarker != null && !IssueSheetCache.IsSheetMarker(guiMarkers.selectedVimMarker) && markers2.IsMarkersEnabled());
            markupToolbar.setEnabled(issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.ModeMarkup && !IsFullscreen);
            commonContent.setEnabled(!issueTracker.Visible && !IsFullscreen && !Singleton<GUICreateIssueMarkup>.Instance.Visible);
            fullscreenToolbar.RefreshIssueTitle(guiMarkers.selectedVimMarker);
        }

        /// <summary>
        /// If a scene exists after loading, the tracker's close handler runs and this screen opens.
        /// Otherwise the tracker opens on the selected issue or an empty view.
        /// </summary>
        public static void Load3d()
        {
            Action<bool> onFinish = delegate (bool isLoaded)
                {
                    if (isLoaded)
                    {
                        Singleton<IssueTrackerScreen>.Instance.CallCloseOnHandler();
                        Singleton<SceneScreen>.Instance.Open();
                    }
                    else
                    {
                        Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView();
                    }
                };
            LoadTheSceneIfNotLoaded(onFinish);
        }



        /// <summary>
        /// onFinish receives whether SceneBuilder2.Instance exists at the moment it runs. If a
        /// scene is already present, final runs at once; otherwise the loaded project's scene is
        /// loaded through the progress screen. With no loaded project, onFinish is never called.
        /// </summary>
        public static void LoadTheSceneIfNotLoaded(Action<bool> onFinish)
        {

            Action callOnFinish = delegate
                {
                    if (onFinish != null)
                        onFinish(SceneBuilder2.Instance != null);
                };
            Action final = delegate
                {
                    bool isSceneLoaded = SceneBuilder2.Instance != null;
                    if (!isSceneLoaded)
                    {
                        callOnFinish();
                        return;
                    }

                    // When the setting is on and the platform is not mobile, completion waits for
                    // the navigation-mode screen's onFinish.
                    bool showNavigation = Singleton<SettingsService>.Instance.CurrentSettings.ShowNavigationModeOn3D && !Application.isMobilePlatform;
                    if (showNavigation)
                    {
                        Singleton<SelectNavigationModeScreen>.Instance.onFinish += () =>
                        {
                            callOnFinish();
                        };
                        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;

                    }
                    else
                    {
                        callOnFinish();
                    }
                };

            if (SceneBuilder2.Instance == null)
            {
                vib.Project prj = Singleton<ProjectOpener>.Instance.LoadedProject;
                if (prj != null)
                {
                    object cancelObject = null;
                    // LoadScene is given cancelChecker, which returns true once onCancel has
                    // created cancelObject.
                    Func<bool> cancelChecker = delegate { return cancelObject != null; };

                    IEnumerable<float> loader = ProjectOpener.LoadScene(prj, cancelChecker);



                    ProgressScreen.OperationName = UserText.OpeningScene;
                    string information = UserText.progressBarProjectLoading;
                    // string.Format fills the progress text's placeholder with an ellipsis.
                    information = string.Format(information, "...");
                    ProgressScreen.Information = information;

                    Action finish = delegate
                        {

                            Debug.LogWarning("finish scene load");
                            // The state is reverted before final runs, so any navigation-mode
                            // state set in final comes after it.
                            Singleton<FeaturesController>.Instance.RevertState();
                            final();
                        };

                    Func<MessageBoxWindow.UserDecisionEnum, bool> onCancel = delegate (MessageBoxWindow.UserDecisionEnum result)
                    {
                        if (cancelObject == null)
                        {
                            cancelObject = new object();
                        }
                        // Returning false keeps the message box open after a cancel request.
                        // Repeated cancels reuse the same cancelObject.
                        const bool closeWindowFlag = false;

                        return closeWindowFlag;
                    };



                    ProgressScreen.Run(loader, onCancel, finish, true);

                }
            }
            else
            {
                final();
            }



        }

        /// <summary>
        /// When the viewer scene changes, clipping is disabled and the current scene is closed. A
        /// reload without a completion callback follows only when the project opener is not busy.
        /// </summary>
        void Instance_Prj4_ChangedViewerScene()
        {
            if (SceneBuilder2.Instance == null)
                return;
            SceneBuilder2.Instance.DisableClipping(false);
            SceneBuilder2.Instance.Close();

            if (!Singleton<ProjectOpener>.Instance.Buzy)
            {
                LoadTheSceneIfNotLoaded(null);
            }
        }
    }
}
