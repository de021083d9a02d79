/*
 * Shows one sheet page and picks between legacyView for legacy-body sheets and pdvfView for all
 * other sheets. The zoom, fit and close buttons act on whichever view is current. A sheet arrives
 * either by file path and page, which pdvfView shows straight away, or by project sheet UUID,
 * whose body is first fetched through RevisionControl and then shown in the callback. After each
 * load the gesture system is rebuilt with the current view followed by guiBlockers. Only one view
 * is live at a time: SetView clears the previous one, and Clear releases it and forgets the sheet.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using amazon.lib;

public class ImportSheetPreview : MonoBehaviour
{
    [SerializeField]
    ui.common.Element zoomIn;
    [SerializeField]
    ui.common.Element fitToScreen;
    [SerializeField]
    ui.common.Element zoomOut;
    [SerializeField]
    ui.common.Element close;
    [SerializeField]
    iGUI.iGUIElement container;
    [SerializeField]
    ui.iGUIScrollViewExtented crop;
    [SerializeField]
    iGUI.iGUIElement sheetsContainer;
    [SerializeField]
    LegacySheetPreview legacyView;
    [SerializeField]
    PDVFSheetView pdvfView;
    [SerializeField]
    GUIGesturesHandler guiBlockers;
    [SerializeField]
    GestureSystem gestureSystem;

    public event System.Action OnClose = () => { };

    /// <summary>
    /// Set only by the UUID overload of SetSheet and nulled by Clear; the content callback checks
    /// it to discard results that arrive after the sheet has changed.
    /// </summary>
    private vib.Project.Sheet sheetDocument;
    private IBasicSheetView currentSheetView;
    private string currentSheetPath = string.Empty;
    /// <summary>
    /// True after the path overload of SetSheet and false after the UUID overload; Clear leaves it
    /// as it is but empties currentSheetPath.
    /// </summary>
    private bool isCurrentSheetSetByPath = false;
    private int currentPagendex = 0;

    /// <summary>
    /// Matches only sheets opened by path; e.g. after SetSheet("a", 2, r), IsItTheCurrentSheet("a",
    /// 2) is true and IsItTheCurrentSheet("a", 1) is false.
    /// </summary>
    public bool IsItTheCurrentSheet(string path, int page)
    {
        if (!isCurrentSheetSetByPath)
            return false;
        return ((currentSheetPath == path) && (currentPagendex == page));
    }

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        // Showing or hiding the container also switches the gesture system on or off, so a hidden
        // preview no longer takes input.
        set
        {
            container.enabled = value;
            gestureSystem.SetActive(value);
        }
    }

    void Awake()
    {
        zoomIn.clickCallback += OnZoomIn;
        fitToScreen.clickCallback += FitToScreenHandler;
        zoomOut.clickCallback += OnZoomOut;
        close.clickCallback += () =>
        {
            OnClose();
        };
        pdvfView.HackFlipped = true;

        // Keeps sheetsContainer sized to the screen after every resolution change, not only at
        // Start.
        Events.Subscribe<ResolutionChange>((ResolutionChange e) => {
            UpdateRects();
        });
    }


	void Start()
    {
        UpdateRects();
    }

    void UpdateRects()
    {
        var crop = this.crop.baseRect;
		sheetsContainer.setWidth(aux.UnityHelpers.ScreenWidth);
        // Width follows the full screen, and height follows the crop scroll view's base rect.
        sheetsContainer.setHeight(crop.height);
    }

    public void SetSheet(string path, int pageIndex, int rotation)
    {
        isCurrentSheetSetByPath = true;
        currentSheetPath = path;
        currentPagendex = pageIndex;
        SetView(pdvfView);
        currentSheetView.Visible = true;
        // Fitting waits for the refresh callback, so it runs after pdvfView has loaded the page.
        Action callback = () =>
        {
            pdvfView.FitToScreen(GetFitRect());
        };
        pdvfView.Refresh(path, pageIndex, 1, Vector2.zero, rotation, callback);
        // The list puts the sheet view ahead of guiBlockers; a UUID load uses the same order.
        gestureSystem.Refresh(new List<IGestureHandler> { pdvfView, guiBlockers });
        gestureSystem.SetActive(true);
    }

    public void SetSheet(string uuid, Vector2 pos)
    {
        isCurrentSheetSetByPath = false;
        var proj = ProjectOpener.LoadedProjectS;
        // With no loaded project the call returns early and the current view stays as it was.
        if (proj == null)
            return;
        sheetDocument = proj.Prj4_GetSheet(uuid);
        if (sheetDocument != null)
        {
			Action<string> setSheet = null;
            if (sheetDocument.BodyType == vib.Project.Sheet.BodyTypeEnum.LEGACY)
            {
                SetView(legacyView);
                currentSheetView.Visible = true;
                setSheet = (string sheetName) => {
                    legacyView.Refresh(sheetName, new MySheetTiles(sheetDocument), pos, 1);
                    legacyView.FitToScreen(GetFitRect());
                };
            }
            else
            {
                SetView(pdvfView);
                currentSheetView.Visible = true;
                setSheet = (string sheetName) => {
                    Action callback = () =>
                    {
                        pdvfView.FitToScreen(GetFitRect());
                    };
                    pdvfView.Refresh(sheetName, sheetDocument.PageNumber, 1, Vector2.zero, sheetDocument.Rotation, callback);
                };
            }

            // Captures the requested UUID so the callback can tell whether sheetDocument still
            // refers to this request.
            var loadingSheetUUID = uuid;
            Action<amazon.lib.ResultInfo, string> callbackDelegate = (amazon.lib.ResultInfo res, string name) =>
            {
				// If Clear ran or another UUID was requested before the body arrived, the result
				// is dropped and the current view stays untouched.
				if ((sheetDocument == null) || (loadingSheetUUID != sheetDocument.UUID))
                {
                    //recall sheet - gui invisible now 
					Debug.LogWarning("sheet loaded too late");
                    return;
                }
                // On success setSheet refreshes the chosen view with the returned name and fits
                // it; on failure gestures are switched off.
                if (res.res == amazon.lib.Result.Success)
                {
                    setSheet(name);
                    gestureSystem.Refresh(new List<IGestureHandler> { currentSheetView, guiBlockers });
                    gestureSystem.SetActive(true);
                }
                else
                {
                    aux.Trace.Error("sheet load failed");
                    gestureSystem.SetActive(false);
                }
            };

            var prjProgress = null as vib.ProgressAsyncInterface;
            RevisionControl.Prj4_RequestContent(sheetDocument.Body, vib.Project.ContentSubtype.WORKING_SHEET, callbackDelegate, prjProgress);
        }
        else
        {
            Debug.LogWarning("Can't find sheet with guid: " + uuid);
            // An unknown UUID empties the preview instead of leaving the previous sheet on screen.
            Clear();
        }
    }

    public Rect GetFitRect()
    {
        // Full screen width, and screen height minus 48 and 309; e.g. a screen 1080 pixels tall
        // gives a rect 723 pixels high.
        return new Rect(0, 0, Screen.width, Screen.height - 48 - 309);
    }

    private void SetView(IBasicSheetView view)
    {
            // Switching between legacyView and pdvfView clears and hides the old view; asking for
            // the same view again keeps it and its content.
            if (currentSheetView != null && currentSheetView != view)
            {
                ClearCurrentSheetView();
            }
            currentSheetView = view;
    }

    public void Clear()
    {
        ClearCurrentSheetView();
        currentSheetPath = string.Empty;
        sheetDocument = null;
    }

    private void ClearCurrentSheetView()
    {
        if (currentSheetView != null)
        {
            currentSheetView.Clear();
            currentSheetView.Visible = false;
            currentSheetView = null;
        }
    }

    void OnZoomIn()
    {
        if (currentSheetView != null)
        {
            currentSheetView.ZoomIn();
        }
    }

    void OnZoomOut()
    {
        if (currentSheetView != null)
        {
            currentSheetView.ZoomOut();
        }
    }

    /// <summary>
    /// Fits the current view to the same rect that is used after each load.
    /// </summary>
    void FitToScreenHandler()
    {
        if (currentSheetView != null)
        {
            currentSheetView.FitToScreen(GetFitRect());
        }
    }
}

public interface IBasicSheetView : IGestureHandler
{
    bool Visible { get; set; }
    void Clear();
    void ZoomIn();
    void ZoomOut();
    void FitToScreen(Rect fitRect);
    System.Action OnPositionChanged { get; set; }
}
