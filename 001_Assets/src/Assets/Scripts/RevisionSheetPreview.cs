/*
 * Shows one sheet revision full screen with zoom, fit, back, previous, next and make-current
 * controls, forwarding button clicks as events to its owner. SetSheet labels the controls, clears
 * the active view, then asks RevisionControl for the sheet's content asynchronously. When the
 * content arrives, the legacy or the PDVF view is chosen by the sheet's body type, then filled,
 * fitted and registered with the gesture system. Only one view is active at a time, tracked in
 * currentSheetView, and Clear releases it.
 */
using aux;
using amazon.lib;
using System;
using System.Collections.Generic;
using UnityEngine;
using vib.db;
using static vib.Project;
using vim;
using Vector2 = UnityEngine.Vector2;


public class RevisionSheetPreview : MonoBehaviour
{
    /// <summary>
    /// Events start with empty delegates so the click handlers can raise them without null checks.
    /// </summary>
    public event Action OnBack = delegate { };
    
    public event Action OnPrevious = delegate {};
    public event Action OnNext = delegate {};
    public event Action OnMakeCurrent = delegate {};

    [SerializeField]
    ui.common.Element zoomIn;
    [SerializeField]
    ui.common.Element fitToScreen;
    [SerializeField]
    ui.common.Element zoomOut;
    [SerializeField]
    ui.common.Element docName;
    [SerializeField]
    ui.common.Element back;
    [SerializeField]
    ui.common.Element prev;
    [SerializeField]
    ui.common.Element revisionText;
    [SerializeField]
    ui.common.Element next;
    [SerializeField]
    ui.common.Element makerCurrent;
    [SerializeField]
    iGUI.iGUIElement container;
    [SerializeField]
    GestureSystem gestureSystem;
    [SerializeField]
    GUIGesturesHandler guiBlockers;

    [SerializeField]
    LegacySheetPreview legacyView;
    [SerializeField]
    PDVFSheetView pdvfView;
    [SerializeField]
    ui.common.Element progressContainer;

    private Sheet sheetDocument;

    private IBasicSheetView currentSheetView;

    private bool isLoadingSheet
    {
        get { return _isLoadingSheet; }
        // The progress indicator follows this flag.
        set { _isLoadingSheet = value; progressContainer.setEnabled(_isLoadingSheet); }
    }
    private bool _isLoadingSheet;

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        set
        {
            // Visibility also switches gesture input for the preview on or off.
            container.enabled = value;
            gestureSystem.SetActive(value);
        }
    }

    void Awake()
    {
        zoomIn.clickCallback += OnZoomIn;
        zoomOut.clickCallback += OnZoomOut;
        fitToScreen.clickCallback += FitToScreenHandler;
        back.clickCallback += () => OnBack();
        prev.clickCallback += () => OnPrevious();
        next.clickCallback += () => OnNext();
        makerCurrent.clickCallback += () => OnMakeCurrent();
    }

    void FitToScreenHandler()
    {
        if (currentSheetView != null)
        {
            currentSheetView.FitToScreen(GetFitRect());
        }
    }

    public void SetSheet(Sheet sheetDoc, int revision, bool previousEnabled, bool nextEnabled, bool setCurrentEnabled)
    {
        this.sheetDocument = sheetDoc;
        if (sheetDocument == null)
        {
            return;
        }

        makerCurrent.Passive = !setCurrentEnabled;

        revisionText.Title = string.Format(UserText.DocumentRevisionX, revision);
        prev.Passive = !previousEnabled;
        next.Passive = !nextEnabled;

        docName.Title = aux.DocumentHelper.GetFullName(sheetDocument);

        // The previous view is cleared before loading so its old content is not shown under the
        // new labels.
        SetView(null);

        Action<string> setSheet = null;
        // VDF_ESX_6_5 bodies go to the legacy tile view, which fits at once. Other bodies go to
        // the PDVF view, which fits only from its loaded callback.
        if(sheetDocument.BodyType == Sheet.BodyTypeEnum.VDF_ESX_6_5)
        {
            setSheet = (sheetName) => 
            {
                SetView(legacyView);
                legacyView.Refresh(sheetName, new MySheetTiles(sheetDocument), Vector2.zero, 1.0f);
                legacyView.FitToScreen(GetFitRect());
            };
        }
        else
        {
            setSheet = (sheetName) =>
            {
                Action loaded = () =>
                {
                    pdvfView.FitToScreen(GetFitRect());
                };

                SetView(pdvfView);
                pdvfView.Refresh(sheetName, sheetDocument.PageNumber, 1.0f, Vector2.zero, sheetDocument.Rotation, loaded);
            };
        }

        // The requested sheet is captured so that a reply arriving after another SetSheet call is
        // recognised as stale and dropped.
        Sheet loadcDoc = sheetDocument;
        isLoadingSheet = true;
        RevisionControl.Prj4_RequestContent(sheetDocument.Body, vib.Project.ContentSubtype.VDF, (res, name) =>
        {
            if (res.res == Result.Success)
            {
                if (loadcDoc == sheetDocument)
                {
                    isLoadingSheet = false;
                    setSheet(name);
                    // The new view and the GUI blockers become the gesture handlers only after a
                    // successful load.
                    gestureSystem.Refresh(new List<IGestureHandler> { currentSheetView, guiBlockers });
                    gestureSystem.SetActive(true);
                }
                else
                {
                    Debug.LogWarning("wrong sheet loaded");
                }
            }
            else
            {
                Trace.Error("sheet load failed");
                isLoadingSheet = false;
                gestureSystem.SetActive(false);
            }

        });
    }

    void SetView(IBasicSheetView view)
    {
        // Passing the view already active keeps it; any other value, null included, clears the old
        // one first.
        if(currentSheetView != null && currentSheetView != view)
        {
            Clear();
        }
        currentSheetView = view;
        if(currentSheetView != null)
        {
            currentSheetView.Visible = true;
        }
    }
    public void Clear()
    {
        if(currentSheetView != null)
        {
            currentSheetView.Clear();
            currentSheetView.Visible = false;
            currentSheetView = null;
        }
    }

    void OnZoomIn()
    {
        if(currentSheetView != null)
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

    public Rect GetFitRect()
    {
        // Uses the full screen width and the height less 48 pixels; for example, 1920x1080 gives a
        // 1920x1032 rect at the origin.
        return new Rect(0, 0, Screen.width, Screen.height - 48);
    }
}
