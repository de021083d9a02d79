using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using iGUI;
using markup;
using ui.common;
using ui.panel_zoomable;
using UnityEngine;
using vim.Address;
using vim.Controller;
using vim.Exceptions;
using static vim.Marker;
using vim.OrderManager;
using vim.Sketch;
using vim.VimMarkup;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;
using Screen = UnityEngine.Screen;

public class MarkupManager : MonoBehaviour, IGestureHandler, IVDPResizable {
    public event Action<bool> OnSetPositionModeToggled;

    public static Dictionary<OpacityTypeEnum, float> opacityValues = new Dictionary<OpacityTypeEnum, float>() {
        { OpacityTypeEnum.None, 0f },
        { OpacityTypeEnum.Opacity10, 0.1f },
        { OpacityTypeEnum.Opacity20, 0.2f },
        { OpacityTypeEnum.Opacity30, 0.3f },
        { OpacityTypeEnum.Opacity40, 0.4f },
        { OpacityTypeEnum.Opacity50, 0.5f },
        { OpacityTypeEnum.Opacity60, 0.6f },
        { OpacityTypeEnum.Opacity70, 0.7f },
        { OpacityTypeEnum.Opacity80, 0.8f },
        { OpacityTypeEnum.Opacity90, 0.9f },
        { OpacityTypeEnum.Opacity100, 1f }
    };

    public class AuxData {
        public iGUIPanel linePrefab;
        public MarkupHandle handlePrefab;
        public iGUIContainer markupsContainer;
        public Vector2 imgSize;
        public iGUIPanel snapPrefab;
        public float widthPoints;
    }

    public AuxData GetAuxData() {
        var auxdata = new AuxData() {
            linePrefab = this.linePrefab,
            handlePrefab = this.handlePrefab,
            markupsContainer = this.markupsContainer,
            imgSize = this.currentImageRect.size,
            snapPrefab = this.snapPrefab,
            widthPoints = widthPoints
        };

        return auxdata;
    }

    #region Editor Properties
    [SerializeField]
    public iGUIContainer container;
    [SerializeField]
    public iGUIContainer markupsContainer;
    [SerializeField]
    EditMarkupsToolbar toolbar;
    [SerializeField]
    SetMarkupPositionMode setPositionMode;
    [SerializeField]
    MarkupEditText guiEditText;
    [SerializeField]
    iGUIElement inspectorsHolder;
    [SerializeField]
    Element undoBtn;
    [SerializeField]
    Element redoBtn;
    [SerializeField]
    public iGUIPanel linePrefab;
    [SerializeField]
    public MarkupHandle handlePrefab;
    [SerializeField]
    public iGUIPanel snapPrefab;
    #endregion

    [SerializeField]
    bool blockrectUpdates = false;

    #region Public properties

    [NonSerialized] public List<MarkupShape> markups = new List<MarkupShape>();
    public MarkupsHistory history;
    [NonSerialized]
    public bool isPositionMode = false;
    #endregion


    [SerializeField]
    Element img;

    int prevWidth = 0;
    int prevHeight = 0;

    public bool isEditModeAllowed { get; set; }

    bool isActive { get; set; }

    public bool Visible {
        get { return (this.container.enabled); }
        set {
            this.container.enabled = value;
            if (!value) {
                img.enabled = value;
            }
            this.isActive = value;
            VectorDocumentProcessor.Instance.SetMarkupsActive(this, value);
        }
    }

    void Awake() {
        this.history = new MarkupsHistory(this);
        if (undoBtn != null && redoBtn != null) {
            this.history.UndoRedoStackChanged += History_UndoRedoStackChanged;
            this.undoBtn.clickCallback += Undo;
            this.redoBtn.clickCallback += Redo;
        }

        if (toolbar != null) {
            toolbar.deafultMode.clickCallback += this.HandleClickDeafultMode;
            toolbar.callout.clickCallback += this.StartCalloutCreation;
            toolbar.text.clickCallback += this.StartTextCreation;
            toolbar.arrow.clickCallback += this.StartArrowCreation;
            toolbar.ellipse.clickCallback += this.StartEllipseCreation;
            toolbar.polyline.clickCallback += this.StartPolylineCreation;
            toolbar.rectangle.clickCallback += this.StartRectCreation;
            toolbar.setPositionMode.clickCallback += this.EnterSetPositionMode;
        }

        if (guiEditText != null && inspectorsHolder != null) {
            guiEditText.OnVisibilityChanged += (textVisible) => { inspectorsHolder.enabled = !textVisible; };
        }
    }

    void History_UndoRedoStackChanged(int undoCnt, int redoCnt) {
        if (undoBtn != null) {
            undoBtn.Passive = undoCnt < 1;
        }
        if (redoBtn != null) {
            redoBtn.Passive = redoCnt < 1;
        }
    }

    Vector2 offset = new Vector2(0, 0);
    [NonSerialized]
    public Rect currentImageRect = new Rect(0, 0, 1, 1);

    Vector2 markupPosition = new Vector2(0.5f, 0.5f);

    private float widthPoints = 1000;

    public void SetPointsWidth(float pointsFeet) {
        widthPoints = pointsFeet;
    }

    public void SetImageRect(Rect rect) {
        if (blockrectUpdates) {
            return;
        }
        if (!isActive) {
            return;
        }
        ChangeRect(rect);
    }

    void ChangeRect(Rect rect) {
        if (rect.width <= 0 || rect.height <= 0) {
            return;
        }
        bool shouldRefreshRect = false;
        var newpos = rect.position;
        if (!aux.MarkupHelper.Math2d.ApproximatelySame(this.currentImageRect.position, newpos)) {
            if (newpos.x >= -2 && newpos.x <= 2) {
                newpos.x = 0;
            }
            if (newpos.y >= -2 && newpos.y <= 2) {
                newpos.y = 0;
            }
            this.container.setPosition(newpos);
            shouldRefreshRect = true;
        }
        if (!aux.MarkupHelper.Math2d.ApproximatelySame(this.currentImageRect.size, rect.size)) {
            for (int i = 0; i < markups.Count; i++) {
                markups[i].ChangeImageSize(rect.size);
            }
            if (this.setPositionMode != null) {
                setPositionMode.ChangeImageSize(rect.size);
            }
            container.setPositionAndSize(rect);
            shouldRefreshRect = true;
        }
        if (shouldRefreshRect) {
            currentImageRect = rect;
            var absrect = this.container.getAbsoluteRect();
            this.offset = new Vector2(absrect.position.x, Screen.height - absrect.position.y - absrect.height);
            this.offset /= UnityHelpers.ScreenKffx2;
            if (this.shouldRenderOnChangeRect) {
                this.bUpdateRender = true;
            }
        }
    }

    public float imgWidth {
        get {
            return currentImageRect.width;
        }
    }

    public void AddMarkup(MarkupShape markup, int index = -1) {
        markup.renderShapeChanged = true;
        if (index >= 0) {
            if (index > markups.Count) {
                Debug.LogError($"Add markup: count -{markups.Count} index -{index}");
                markups.Add(markup);
            } else {
                markups.Insert(index, markup);
            }
        } else {
            markups.Add(markup);
        }
    }

    public void RemoveMarkup(MarkupShape markup) {
        markups.Remove(markup);
        markup.ReleaseSelection();
        this.doRefreshRect = true;
        VectorDocumentProcessor.Instance.RemoveMarkup(markup);
        bUpdateRender = true;
    }

    public void Undo() {
        if (CanUndoRedo()) {
            history.Undo();
        }
    }

    public void Redo() {
        if (CanUndoRedo()) {
            history.Redo();
        }
    }

    public int GetMarkupIndex(MarkupShape shape) {
        if (shape == null) {
            return -1;
        }
        return this.markups.FindIndex((s) => s == shape);
    }

    MarkupShape GetShape(int indx) {
        if (indx < 0 || indx >= markups.Count) {
            return null;
        }

        return markups[indx];
    }

    void SaveHistory(MarkupShape markup, Func<int, MarkupsHistory.MarkupHistoryElem> act) {
        int markupIndx = this.GetMarkupIndex(markup);
        if(markupIndx >= 0) {
            var histElem = act.Invoke(markupIndx);
            history.AddHistory(histElem);
        }
    }

    public void SaveCreatedMarkupHistory(MarkupShape markup) {
        SaveHistory(markup, (index) => {
            var convertedMarkup = markup.Convert2Vim();
            return new MarkupsHistory.MarkupCreated(index, convertedMarkup);
        });
    }

    public void SaveDeletingMarkupHistory(MarkupShape markup) {
        SaveHistory(markup, (index) => {
            var convertedMarkup = markup.Convert2Vim();
            return new MarkupsHistory.MarkupDeleted(index, convertedMarkup);
        });
    }

    public void SaveChangePositionMarkupHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.MarkupMoved(index, changeData);
        });
    }

    public void SaveMarkupTextHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData, string textOld, string textNew) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.TextPropChanged(index, changeData, textOld, textNew);
        });
    }

    public void SaveMarkupTextSizeHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData, float textOld, float textNew) {
        int markupIndx = this.GetMarkupIndex(markup);
        if(markupIndx >= 0) {
            var histElem = new MarkupsHistory.TextSizePropChanged(markupIndx, changeData, textOld, textNew);
            history.AddHistory(histElem);
        }
    }

    public void SaveMarkupStrokeSizeHistory(MarkupShape markup, MarkupShape.ChangePositionData changeData, float strokeOld, float strokeNew) {
        int markupIndx = this.GetMarkupIndex(markup);
        if (markupIndx >= 0) {
            var histElem = new MarkupsHistory.StrokeThicknessPropChanged(markupIndx, changeData, strokeOld, strokeNew);
            history.AddHistory(histElem);
        }
    }

    public void SaveMarkupArrowSizePropChanged(MarkupShape markup,  float oldVaule, float newValue) {
        int markupIndx = this.GetMarkupIndex(markup);
        if (markupIndx >= 0) {
            var histElem = new MarkupsHistory.ArrowSizePropChanged(markupIndx, oldVaule, newValue);
            history.AddHistory(histElem);
        }
    }

    public void SaveMarkupStrokeTypePropChanged(MarkupShape markup, LineTypeEnum oldVaule, LineTypeEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.StrokeTypePropChanged(index, oldVaule, newValue);
        });
    }

    public void SaveMarkupTextColorPropChanged(MarkupShape markup, ColorTypeEnum oldVaule, ColorTypeEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.TextColorPropChanged(index, oldVaule, newValue);
        });
    }

    public void SaveMarkupStrokeColorPropChanged(MarkupShape markup, ColorTypeEnum oldVaule, ColorTypeEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.StrokeColorPropChanged(index, oldVaule, newValue);
        });
    }

    public void SaveMarkupFillColorPropChanged(MarkupShape markup, ColorTypeEnum oldVaule, ColorTypeEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.FillColorPropChanged(index, oldVaule, newValue);
        });
    }

    public void SaveMarkupTextAlignmentPropChanged(MarkupShape markup, TextAlignmentEnum oldVaule, TextAlignmentEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.TextAlignmentPropChanged(index, oldVaule, newValue);
        });
    }

    public void SaveMarkupOpacityPropChanged(MarkupShape markup, OpacityTypeEnum oldVaule, OpacityTypeEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.OpacityPropChanged(index, oldVaule, newValue);
        });
    }
    public void SaveMarkupArrowStartPropChanged(MarkupShape markup, ArrowheadTypeEnum oldVaule, ArrowheadTypeEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.ArrowStartPropChanged(index, oldVaule, newValue);
        });
    }
    public void SaveMarkupArrowEndPropChanged(MarkupShape markup, ArrowheadTypeEnum oldVaule, ArrowheadTypeEnum newValue) {
        SaveHistory(markup, (index) => {
            return new MarkupsHistory.ArrowEndPropChanged(index, oldVaule, newValue);
        });
    }

    bool CanUndoRedo() {
        EditMarkupsMode editMode;
        return CanUndoRedo(out editMode);
    }

    bool CanUndoRedo(out EditMarkupsMode editMode) {
        editMode = null;
        if (currentMode == null || !(currentMode is EditMarkupsMode) || this.guiEditText.Visible) {
            return false;
        }
        editMode = currentMode as EditMarkupsMode;

        return editMode != null;
    }

    void ActOnShape(MarkupsHistory.MarkupHistoryElem historyElem, Action<MarkupShape, EditMarkupsMode> act, bool refreshInspector = true) {
        MarkupShape shape = null;
        EditMarkupsMode editMode;

        if (!CanUndoRedo(out editMode)) {
            return;
        }

        shape = GetShape(historyElem.markupIndex);
        if(shape != null) {
            act.Invoke(shape, editMode);
            if (refreshInspector) {
                editMode.RefreshInspector();
            }
        }
    }

    public void Undo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { editMode.HistoryDeleteMarkup(shape); },false);
    }
    public void Redo_MarkupCreated(MarkupsHistory.MarkupCreated historyElem) {
        EditMarkupsMode editMode;
        if (!CanUndoRedo(out editMode)) {
            return;
        }
        var markup = Convert2Shape(historyElem.newMarkup);
        AddMarkup(markup, historyElem.markupIndex);
    }

    public void Undo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem) {
        EditMarkupsMode editMode;
        if (!CanUndoRedo(out editMode)) {
            return;
        }
        var markup = Convert2Shape(historyElem.wasMarkup);
        AddMarkup(markup, historyElem.markupIndex);
    }

    public void Redo_MarkupDeleted(MarkupsHistory.MarkupDeleted historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { editMode.HistoryDeleteMarkup(shape); }, false);
    }

    public void Undo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
        }, false);
    }
    public void Redo_MarkupMoved(MarkupsHistory.MarkupMoved historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
        }, false);
    }
    public void Undo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
            shape.text = historyElem.textFrom;
         }, false);
    }
    public void Redo_MarkupTextChanged(MarkupsHistory.TextPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
            shape.text = historyElem.textTo;
        }, false);
    }
    public void Undo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
            shape.textSize = historyElem.sizeFrom;
        });
    }
    public void Redo_MarkupTextSizeChanged(MarkupsHistory.TextSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
            shape.textSize = historyElem.sizeTo;
        });
    }
    public void Undo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.from);
            shape.strokeThickness = historyElem.strokeThicknessFrom;
        });
    }
    public void Redo_MarkupStrokeThicknessChanged(MarkupsHistory.StrokeThicknessPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => {
            shape.SetPositionFromData(historyElem.moveChangeData.to);
            shape.strokeThickness = historyElem.strokeThicknessTo;
        });
    }

    public void Undo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.arrowSize = historyElem.oldValue; });
    }
    public void Redo_MarkupArrowSizePropChanged(MarkupsHistory.ArrowSizePropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.arrowSize = historyElem.newValue; });
    }

    public void Undo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eStrokeType = historyElem.oldValue; });
    }
    public void Redo_MarkupStrokeTypePropChanged(MarkupsHistory.StrokeTypePropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eStrokeType = historyElem.newValue; });
    }

    public void Undo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eTextColor = historyElem.oldValue; });
    }
    public void Redo_MarkupTextColorPropChanged(MarkupsHistory.TextColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eTextColor = historyElem.newValue; });
    }

    public void Undo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.textAlignment = historyElem.oldValue; });
    }
    public void Redo_MarkupTextAlignmentPropChanged(MarkupsHistory.TextAlignmentPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.textAlignment = historyElem.newValue; });
    }

    public void Undo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eStrokeColor = historyElem.oldValue; });
    }
    public void Redo_MarkupStrokeColorPropChanged(MarkupsHistory.StrokeColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eStrokeColor = historyElem.newValue; });
    }

    public void Undo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eFillColor = historyElem.oldValue; });
    }
    public void Redo_MarkupFillColorPropChanged(MarkupsHistory.FillColorPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eFillColor = historyElem.newValue; });
    }

    public void Undo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eOpacity = historyElem.oldValue; });
    }
    public void Redo_MarkupOpacityPropChanged(MarkupsHistory.OpacityPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eOpacity = historyElem.newValue; });
    }

    public void Undo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eArrowStart = historyElem.oldValue; });
    }
    public void Redo_MarkupArrowStartPropChanged(MarkupsHistory.ArrowStartPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eArrowStart = historyElem.newValue; });
    }

    public void Undo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eArrowEnd = historyElem.oldValue; });
    }
    public void Redo_MarkupArrowEndPropChanged(MarkupsHistory.ArrowEndPropChanged historyElem) {
        ActOnShape(historyElem, (shape, editMode) => { shape.eArrowEnd = historyElem.newValue; });
    }

    void CallRenderMarkups() {
        float h = currentImageRect.size.y - currentImageRect.size.x;
        VectorDocumentProcessor.Instance.AsyncRenderMarkups(new Vector2(currentImageRect.xMin, currentImageRect.yMin + h),
           new Vector2(currentImageRect.size.x, currentImageRect.size.x), img.Image);
    }

    void Update() {
        // Только если маркет Активен - отображаем
        if (!isActive) {
            return;
        }

        for (int i = 0; i < markups.Count; i++) {
            var mrkp = markups[i];
            if (mrkp.UpdateRenderShape && mrkp.renderShapeChanged) {
                mrkp.OnBeforeRender();
                VectorDocumentProcessor.Instance.UpdateMarkup(mrkp);
                mrkp.renderShapeChanged = false;
                bUpdateRender = true;
                if (mrkp.IsTextElement()) {
                    VectorDocumentProcessor.Instance.AsyncGetTextExtents(mrkp, (w, h) => { mrkp.RefreshWithTextExtents(w, h); });
                }
            }
            if (mrkp.selectionChanged && mrkp.ShowSelection) {
                mrkp.DrawSelection();
            }
        }
        VectorDocumentProcessor.Instance.CheckResized();
        if (bUpdateRender) {
            CallRenderMarkups();
            bUpdateRender = false;
        }

        if (Input.GetMouseButtonDown(0)) {
            modeToGetMouseDown = currentMode;
        }

        if (undoBtn != null && redoBtn != null && Input.anyKeyDown) {
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Z)) {
                if (Input.GetKey(KeyCode.LeftShift)) {
                    this.Redo();
                } else {
                    this.Undo();
                }
            }
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Y)) {
                this.Redo();
            }
        }
    }

    public void ToggleDeleteButton(bool enabled) {
    }

    void LateUpdate() {
        if (!isActive) {
            if (this.doRefreshRect || refreshNow) {
                this.container.refreshRect();
                this.doRefreshRect = false;
                this.refreshNow = false;
            }

        } else {
            bool refresh = this.doRefreshRect;
            for (int i = 0; i < markups.Count; i++) {
                refresh |= markups[i].refreshRect;
                markups[i].refreshRect = false;
            }
            if (refreshNow) {
                this.container.refreshRect();
                refreshNow = false;
            }
            if (refresh) {
                this.doRefreshRect = false;
                refreshNow = true;
            }
        }
    }

    bool bUpdateRender = false;
    bool shouldRenderOnChangeRect = false;
    [SerializeField]
    public bool doRefreshRect;
    IMarkupMode modeToGetMouseDown = null;
        
    bool refreshNow;

    bool shouldRenderOnResize = false;

    public void ShowMarkups(List<vim.Marker.Markup> vimMarkups, bool shouldRenderOnChangeRect, Rect rect, float widthPoints, bool allowSetPositionMode = false, bool markupsOnImage = false) {
        history.Clear();
        this.widthPoints = widthPoints;
        this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
        if (vimMarkups == null) {
            vimMarkups = new List<vim.Marker.Markup>();
        }
        Debug.Log("ShowMarkups " + vimMarkups.Count);
        Clear();
        ChangeRect(rect);
        foreach (var markup in vimMarkups) {
            var shape = Convert2Shape(markup);
            if (shape != null) {
                AddMarkup(shape);
            }
        }

        if (toolbar != null) {
            toolbar.ToggleSetPositionModeEnabled(allowSetPositionMode);
            ToggleDeleteButton(false);
        }

        if (allowSetPositionMode) {
            EnterSetPositionMode();
        } else {
            SetStandartMode();
        }
        doRefreshRect = true;
        bUpdateRender = true;
        shouldRenderOnResize = markupsOnImage;

        StartCoroutine(HideImageUntilRendered());
    }

    public void SetRenderOnChangeRect(bool shouldRenderOnChangeRect) {
        this.shouldRenderOnChangeRect = shouldRenderOnChangeRect;
    }

    IEnumerator HideImageUntilRendered() {
        img.enabled = false;
        yield return VectorDocumentProcessor.Instance.WaitForRendered();
        if (isActive) {
            img.enabled = true;
        }
    }

    public Vector2 GetMarkupPosition() {
        if (this.IsMarkupPositionSet) {
            return this.markupPosition;
        }
        if (markups.Any()) {
            return GetMassCenter();
        }
        return TransformMouse(new Vector2(Screen.width, Screen.height) * 0.5f);
    }

    Vector2 GetMassCenter() {
        if (!markups.Any()) {
            return new Vector2(0.5f, 0.5f);
        }

        var center = Vector2.zero;
        foreach (var markup in markups) {
            center += markup.GetMassCenter();
        }
        center /= (float)markups.Count;

        return center;
    }

    public Rect GetMarkupsAABB() {
        if (!markups.Any()) {
            return new Rect();
        }
        var points = new List<Vector2>();
        for (int i = 0; i < markups.Count; i++) {
            var bnd = markups[i].GetBounds();
            points.Add(bnd.min);
            points.Add(bnd.max);
        }
        var aabb = aux.MarkupHelper.Math2d.CalculateAABB(points.ToArray());
        float imageRatio = this.currentImageRect.width / currentImageRect.height;
        aabb.height *= imageRatio;
        aabb.y *= imageRatio;
        return aabb;
    }

    public void DeleteAllMarkups() {
        foreach (var mrkp in markups) {
            mrkp.ReleaseSelection();
        }
        this.markups.Clear();
        this.doRefreshRect = true;
        VectorDocumentProcessor.Instance.ClearMarkups();
    }

    public void Clear() {
        history.Clear();
        CancelCurrentMode();
        if (this.guiEditText != null) {
            this.guiEditText.ForceClose();
        }

        this.IsMarkupPositionSet = false;

        DeleteAllMarkups();
    }

    void Start() {
        OnResized();
        VectorDocumentProcessor.Instance.SubscribeOnResized(this);
    }

    public void OnResized() {
        img.Image = VectorDocumentProcessor.Instance.AcquireMarkupTexture();
        img.setPositionAndSize(new Rect(0, 0, img.Image.width, img.Image.height));
        if (shouldRenderOnChangeRect || shouldRenderOnResize) {
            this.bUpdateRender = true;
        }
    }

    IMarkupMode currentMode = null;
    bool IsMarkupPositionSet = false;

    void HandleClickDeafultMode() {
        this.SetStandartMode();
    }

    public void SetStandartMode() {
        if (isEditModeAllowed) {
            this.CancelCurrentMode();
            this.currentMode = new EditMarkupsMode(this);
            this.SelectToggleBtn(toolbar.deafultMode);
        }
    }

    void CancelCurrentMode() {
        if (isEditModeAllowed) {
            ExitSetPositionMode();
            if (this.currentMode != null) {
                this.currentMode.Cancel();
                this.currentMode = null;
                this.doRefreshRect = true;
            }
            SelectToggleBtn(null);
        }
    }

    void EnterSetPositionMode() {
        if(this.setPositionMode == null) {
            return;
        }
        if (!ReferenceEquals(this.currentMode, this.setPositionMode)) {
            CancelCurrentMode();
            this.ToggleMarkupsVisible(false);
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            this.SelectToggleBtn(toolbar.setPositionMode);
            Vector2 newPos;
            if (this.IsMarkupPositionSet) {
                newPos = this.markupPosition;
            } else {
                newPos = this.TransformMouse(new Vector2(Screen.width, Screen.height) * 0.5f);
            }
            this.setPositionMode.EnterMode(newPos);
            this.currentMode = setPositionMode;
            this.doRefreshRect = true;
            isPositionMode = true;
            OnSetPositionModeToggled?.Invoke(true);
        }
    }

    void ExitSetPositionMode() {
        if (this.setPositionMode == null) {
            return;
        }
        if (ReferenceEquals(this.currentMode, this.setPositionMode)) {
            this.ToggleMarkupsVisible(true);
            this.markupPosition = setPositionMode.ExitMode();
            this.IsMarkupPositionSet = true;
            this.doRefreshRect = true;
            currentMode = null;
            isPositionMode = false;
            OnSetPositionModeToggled?.Invoke(false);
        }
    }

    void ToggleMarkupsVisible(bool visible) {
        markupsContainer.setEnabled(visible);
        img.setEnabled(visible);
    }

    void StartArrowCreation() {
        EnterCreationMode<ArrowMarkupCreationMode, MPArrow>((m, f) => new ArrowMarkupCreationMode(this, f), toolbar.arrow);
    }

    void StartRectCreation() {
        EnterCreationMode<RectangleMarkupCreationMode, MPRect>((m, f) => new RectangleMarkupCreationMode(this, f), toolbar.rectangle);
    }

    void StartTextCreation() {
        Action<MPRect> onShapeCreated = (shape) => this.EditMarkupText(shape);
        EnterCreationMode((m, f) => new TextMarkupCreationMode(this, f), toolbar.text, onShapeCreated);
    }

    void StartEllipseCreation() {
        EnterCreationMode<EllipseMarkupCreationMode, MPRect>((m, f) => new EllipseMarkupCreationMode(this, f), toolbar.ellipse);
    }

    void StartCalloutCreation() {
        Action<MPCallout> onShapeCreated = (shape) => this.EditMarkupText(shape);
        EnterCreationMode((m, f) => new CalloutMarkupCreationMode(this, f), toolbar.callout, onShapeCreated);
    }

    void StartPolylineCreation() {
        if (Input.touchCount > 0) {
            EnterCreationMode<PolylineTabletMarkupCreationMode, MPPolyline>((m, f) => new PolylineTabletMarkupCreationMode(this, f), toolbar.polyline);
        } else {
            EnterCreationMode<PolylineStandaloneMarkupCreationMode, MPPolyline>((m, f) => new PolylineStandaloneMarkupCreationMode(this, f), toolbar.polyline);
        }
    }

    void EnterCreationMode<T, S>(Func<MarkupManager, Action, T> constructor, ToggleButton2 modebtn, Action<S> onShapeCreated = null) 
        where T : MarkupCreationMode<S>
        where S : MarkupShape{
        this.CancelCurrentMode();
        CursorManager.SetCursor(CursorManager.CURSOR.eCREATING);
        this.SelectToggleBtn(modebtn);
        Action resetmode = () => {
            modebtn.SetState(false);
            EditMarkupsMode editMode = new EditMarkupsMode(this);
            if (currentMode is T) {
                var shape = (currentMode as T).CurrentShape;
                if (shape != null) {
                    Statistics.AddStat(shape.StatisticsEvent);

                    this.SaveCreatedMarkupHistory(shape);
                    shape.UpdateRenderShape = true;
                    editMode.ChangeSelectedMarkup(shape, true);
                    if (onShapeCreated != null) {
                        onShapeCreated.Invoke(shape);
                    }
                }
            }
            this.currentMode = editMode;
            this.SelectToggleBtn(this.toolbar.deafultMode);
        };

        this.currentMode = constructor(this, resetmode);
    }

    public void EditMarkupText(MarkupShape shape, Action onFinish = null, Action onCancel = null) {
        Action<string> action = (str) => {
            shape.SavePositionData();
            string oldText = shape.text;
            shape.text = str;
            var changeData = shape.GetChangePositionData();
            this.SaveMarkupTextHistory(shape, changeData, oldText, str);
            if (onFinish != null) {
                onFinish();
            }
        };
        this.guiEditText.Show(shape.text, action, onCancel);
    }

    ToggleButton2 selectedModeBtn;

    void SelectToggleBtn(ToggleButton2 modebtn) {
        if (this.selectedModeBtn == modebtn) {
            return;
        }
        if (this.selectedModeBtn != null) {
            this.selectedModeBtn.SetState(false);
        }
        this.selectedModeBtn = modebtn;
        if (this.selectedModeBtn != null) {
            this.selectedModeBtn.SetState(true);
        }
    }

    public Vector2 TransformMouse(Vector2 mouse) {
        mouse /= aux.UnityHelpers.ScreenKffx2;
        mouse -= offset;
        mouse /= currentImageRect.width;
        return mouse;
    }

    private MarkupShape Convert2Shape(vim.Marker.Markup markup) {
        MarkupShape shape = null;
        switch (markup.type) {
            case MarkupType.eArrow:
                if (markup.arrow != null) {
                    MPArrow arrow = new MPArrow( GetAuxData());
                    arrow.SetPosition(markup.arrow.start.ToV2(), markup.arrow.end.ToV2());
                    shape = arrow;
                }
                break;
            case MarkupType.eCallout:
                if (markup.rect != null && markup.arrow != null) {
                    MPCallout callout = new MPCallout(GetAuxData());
                    callout.SetPosition(markup.rect.center.ToV2(), markup.rect.size.ToV2(), markup.rect.rotation, markup.arrow.start.ToV2(), markup.arrow.end.ToV2());

                    shape = callout;
                }
                break;
            case MarkupType.eElipse:
            case MarkupType.eRect:
            case MarkupType.eText:
                if (markup.rect != null) {
                    var type = markup.type == MarkupType.eElipse ? MPRect.eType.ELLIPSE :
                        markup.type == MarkupType.eText ? MPRect.eType.TEXT : MPRect.eType.RECT;
                    MPRect rect = new MPRect(type, GetAuxData());
                    rect.SetPosition(markup.rect.center.ToV2(), markup.rect.size.ToV2(), markup.rect.rotation);
                    shape = rect;
                }
                break;
            case MarkupType.ePolyline:
                if (markup.points != null && markup.points.Count > 1) {
                    MPPolyline polyline = new MPPolyline(GetAuxData());
                    polyline.SetPosition(markup.points.ConvertAll(v => v.ToV2()).ToArray());

                    shape = polyline;
                }
                break;
            default:
                break;
        }
        if (shape != null) {
            shape.FillData(markup);
        }
        return shape;
    }

    public virtual bool BlockMouseDown(Vector2 mouse) {
#if UNITY_IOS || UNITY_ANDROID
			return false;
#else
        return false;
#endif
    }

    public virtual bool ZoomGesture(Vector2 center, float value) {
        return ZoomWheel(center, value);
    }

    public virtual bool ZoomWheel(Vector2 center, float value) {
#if UNITY_IOS || UNITY_ANDROID
        return false;
#else
        return false;
#endif
    }

    public bool Click(Vector2 mouse) {
        if (!isActive || currentMode == null || currentMode != modeToGetMouseDown) {
            return false;
        }
        return currentMode.Click(mouse);
    }

    public bool DoubleClick(Vector2 mouse) {
        if (!isActive || currentMode == null) {
            return false;
        }
        return currentMode.DoubleClick(mouse);
    }

    public bool Press(Vector2 mouse) {
        if (!isActive || currentMode == null) {
            return false;
        }
        return currentMode.Press(mouse);
    }

    public bool Hover(Vector2 mouse) {
        if (!isActive || currentMode == null) {
            return false;
        }
        return currentMode.Hover(mouse);
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
        if (!isActive || currentMode == null) {
            return false;
        }
        return currentMode.DragStart(mouseFrom, delta);
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta) {
        if (!isActive || currentMode == null) {
            return;
        }
        currentMode.Drag(mouseFrom, delta);
    }

    public void FinishDrag() {
        if (!isActive || currentMode == null) {
            return;
        }
        currentMode.FinishDrag();
    }
}
