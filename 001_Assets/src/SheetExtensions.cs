/*
 * Provides two sheet-view UI components. SheetCreateMarker lets the user place a new marker by
 * dragging a pulsing marker inside a bounded area, then reports its absolute position on confirm,
 * or reports a cancel. SheetMarkers mirrors the shared marker list onto a 2D sheet overlay. It
 * keeps a GUID-keyed dictionary of spawned Marker2D elements, reconciles it whenever the
 * GUIMarkers list changes and highlights the marker GUIMarkers reports as selected. It also
 * answers click and double-click gestures by hit-testing marker icons. Init must run before
 * markers appear, because the list and resize handlers return early while no sheet document is
 * set, and Clear undoes the subscriptions and recycles every spawned element.
 */
using System;
using System.Collections;
using UnityEngine;
// using vim = vim_cs_cor.vim; (vim is the library's own namespace here)
using System.Collections.Generic;
using System.Linq;
using vibCommon.common;
using vib;
using vitmCommon;
using vitm.markup;
using aux;
using ui.common;
using iGUI;
using Vector2 = UnityEngine.Vector2;
using Screen = UnityEngine.Screen;

public class SheetCreateMarker: MonoBehaviour
{
    iGUIElement container;
    [SerializeField] Element newMarkerDone;
    [SerializeField] Element newMarkerCancel;

    [SerializeField] iGUIElement createMarkerArea;
    [SerializeField] Marker2D newMarkerElem;

    public event Action<Vector2> onDone;
    public event Action onCancel;

    /// <summary>
    /// Pointer position from the previous frame, with a top-left origin; each drag frame moves the
    /// marker by the difference from it.
    /// </summary>
    Vector2 lastPos;
    /// <summary>
    /// True only between a press that began on the marker's drag area and the matching release, so
    /// a held button elsewhere never moves the marker.
    /// </summary>
    bool drag = false;

    /// <summary>
    /// Centres the marker at half the screen size (a 1920x1080 screen puts it at 960,540), shows it
    /// pulsing and enables the whole overlay; drag is reset so a drag from an earlier session
    /// cannot carry over.
    /// </summary>
    public void EnterMode()
    {
        var resol = new Vector2(Screen.width, Screen.height);
        resol *= 0.5f;        
        newMarkerElem.container.setPosition(resol);
        newMarkerElem.SetEnabled(true);
        drag = false;
        StartAnimation();        
        container.setEnabled(true);
    }

    /// <summary>
    /// Reverses EnterMode: the animation stops and the marker and overlay hide; the marker's
    /// position is left as is, and EnterMode recentres it next time.
    /// </summary>
    public void ExitMode()
    {
        StopAnimation();
        newMarkerElem.SetEnabled(false);
        drag = false;
        container.setEnabled(false);
    }

    void Awake()
    {
        container = GetComponent<iGUIElement>();           
        
        // Reports the marker container's rect position in absolute GUI coordinates, not the point
        // under the pointer.
        newMarkerDone.clickCallback += () => {
            var markerRect = newMarkerElem.container.getAbsoluteRect();
            var p = markerRect.position;
            if(onDone != null)
                onDone(new Vector2(p.x, p.y));
        };
        
        newMarkerCancel.clickCallback += () => {
            if(onCancel != null)
                onCancel();
        };
    }

    void StartAnimation()
    {
        newMarkerElem.StartScaleAnimation();
    }

    void StopAnimation()
    {
        newMarkerElem.StopScaleAnimation();
    }

    void Update()
    {    
        // Input is handled only while the marker is visible, so nothing drags when the mode is
        // off.
        if(newMarkerElem.visible)
        {
            // dragging
            if(Input.GetMouseButtonDown(0))
            {
                var mousePos = (Vector2)Input.mousePosition;
                // Input.mousePosition has a bottom-left origin; flipping y gives the top-left
                // origin the GUI rects use, so y=100 on a 1080-high screen becomes 980.
                mousePos.y = Screen.height - mousePos.y;
                lastPos = mousePos;
                var dragarea = newMarkerElem.dragArea.getAbsoluteRect();
                // A drag starts only when the press lands inside the marker's drag area; pulsing
                // stops for the drag so scaling does not fight the move.
                if(dragarea.Contains(mousePos))
                {                    
                    drag = true;
                    StopAnimation();
                }
            }

            if(drag && Input.GetMouseButton(0))
            {
                var mousePos = (Vector2)Input.mousePosition;
                mousePos.y = Screen.height - mousePos.y;
                var ar = createMarkerArea.getAbsoluteRect();
                // Moves apply only while the pointer is inside createMarkerArea; outside it the
                // marker stays put but lastPos still updates, so coming back into the area resumes
                // without a jump.
                if(ar.Contains(mousePos))
                {
                    var r = newMarkerElem.container.positionAndSize;
                    // Adds this frame's pointer delta to the container position: a container at
                    // (500,300) with the pointer going from (510,310) to (520,305) ends at
                    // (510,295).
                    newMarkerElem.container.setPosition(new Vector2(r.x, r.y) + (mousePos - lastPos));
                }
                lastPos = mousePos;
            }

            // stop dragging
            if(drag && Input.GetMouseButtonUp(0))
            {
                // Release ends the drag and restarts the pulse, which the next press on the drag
                // area stops again.
                drag = false;
                StartAnimation();
            }
        }
    }
}

public class SheetMarkers: MonoBehaviour, IGestureHandler
{
    /// <summary>
    /// Pairs a marker component with the Marker2D spawned for it and the sheet position Markers2
    /// gave for it, which is what a click passes on.
    /// </summary>
    public class SheetMarker
    {
        public MarkerComponent comp;
        public Marker2D sheetMarker;
        public Vector2 pos;
    }

    /// <summary>
    /// pos is flipped as 1 - y when the marker is placed, so it is read as a fraction of the
    /// overlay container.
    /// </summary>
    public class MarkerCreateData
    {
        public MarkerComponent marker;
        public Vector2 pos;
    }

    /// <summary>
    /// One entry per marker currently drawn, keyed by the marker data GUID, so list reconciliation
    /// can tell added markers from removed ones.
    /// </summary>
    Dictionary<Guid, SheetMarker> guid2marker2d = new Dictionary<Guid, SheetMarker>();

    [SerializeField] iGUIElement markers2dContainer;
    [SerializeField] Marker2D markerPrefab;
    [SerializeField] iGUIElement topContainer;

    GUIMarkers guiMarkers;
    Markers2 markers2;
    Transform markers2dContainerTransform;

    /// <summary>
    /// Both events start with empty handlers, so they are raised without null checks.
    /// </summary>
    public event Action<bool> OnVisibilityChanged = (bool a) => {};
    public event Action<MarkerComponent, Vector2> OnMarkerClicked = (MarkerComponent a, Vector2 b) => {};

    /// <summary>
    /// Last rect applied to the overlay; it starts as the full screen, so the first rect that
    /// differs from it gets applied.
    /// </summary>
    Rect currentImageRect = new Rect(0, 0, Screen.width, Screen.height);

    vib.Project.Sheet sheetDoc;
    SheetMarker selectedMarker;

    void Awake() {
        markers2dContainerTransform = markers2dContainer.transform;
        guiMarkers = aux.Singleton<GUIMarkers>.Instance;
        markers2 = aux.Singleton<Markers2>.Instance;
    }

    public bool ZoomGesture (Vector2 center, float value) {
        return ZoomWheel (center, value);
    }

    public bool ZoomWheel (Vector2 center, float value) {
        return false;
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        return ClickAction(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return DoubleClickAction(mouse);
    }

    public bool Press(Vector2 mouse) {
        return false;
    }

    public bool Hover (Vector2 mouse) {
        return false;
    }

    public bool DragStart (Vector2 fromMouse, Vector2 delta) {
        return false;
    }

    public void Drag (Vector2 mouse, Vector2 delta) {
    }

    public void FinishDrag () {
    }

    /// <summary>
    /// Visibility is read from the container's enabled flag; setting it also raises
    /// OnVisibilityChanged even when the value is unchanged.
    /// </summary>
    public bool Visible {
        get { return markers2dContainer.enabled; }
        set { ToggleVisible(value); }
    }

    /// <summary>
    /// Ignored until Init has set a sheet and while hidden, so a hidden overlay does not follow the
    /// image; the first call after showing applies the current rect.
    /// </summary>
    public void SetImageRect(Rect rect)
    {
        if(sheetDoc == null || !Visible)
            return;

        ChangeRect(rect);
    }

    void ChangeRect(Rect rect)
    {
        bool positionDirty = false;
        bool sizeDirty = false;

        var pos = rect.position;

        // Position changes within ApproximatelySame are ignored; a real change within 2 units of
        // zero on an axis snaps that axis to 0, so (1.5, 40) becomes (0, 40).
        if(!MarkupHelper.Math2d.ApproximatelySame(currentImageRect.position, pos))
        {
            if(pos.x >= -2 && pos.x <= 2)
                pos.x = 0;
            if(pos.y >= -2 && pos.y <= 2)
                pos.y = 0;
            positionDirty = true;
        }

        if(!MarkupHelper.Math2d.ApproximatelySame(currentImageRect.size, rect.size))
        {
            sizeDirty = true;
        }
        
        if(positionDirty || sizeDirty)
        {
            // When only the position moved the size is left alone; any size change sets position
            // and size together.
            if(!sizeDirty)
            {
                markers2dContainer.setPosition(pos);
            }
            else
            {
                markers2dContainer.setPositionAndSize(rect);
            }

            // Stores the rect as given, not the snapped position, so the next comparison is
            // against the unsnapped value.
            currentImageRect = rect;
        }
    }

    void ToggleVisible(bool visible)
    {
        markers2dContainer.setEnabled(visible);
        OnVisibilityChanged(visible);
    }

    /// <summary>
    /// Clear first drops earlier markers and subscriptions; then handlers are re-added, the sheet
    /// is stored and the current list is applied at once instead of waiting for the next change
    /// event.
    /// </summary>
    public void Init(vib.Project.Sheet sheetDoc, vim.Marker marker = null) {
        Clear();
        SubscribeForIssueTracker();
        this.sheetDoc = sheetDoc;
        HandleOnMarkersListChanged(Singleton<GUIMarkersList>.Instance.GetList());
    }

    /// <summary>
    /// Unsubscribes, recycles every spawned element, empties the map and drops the selection and
    /// sheet; after this the list and resize handlers do nothing.
    /// </summary>
    public void Clear() {
        UnsubscribeFromIssueTracker();
        foreach(var i in guid2marker2d.Values)
        {
            i.sheetMarker.Recycle();
        }
        guid2marker2d.Clear();
        SelectMarker(null);
        
        sheetDoc = null;
    }

    /// <summary>
    /// Unsubscribing first keeps repeated calls from registering each handler twice, since removing
    /// a handler that is not attached has no effect.
    /// </summary>
    void SubscribeForIssueTracker () {
        UnsubscribeFromIssueTracker ();
        guiMarkers.OnSelectedMarkerChanged += HandleSelectedMarkerChanged;
        guiMarkers.OnMarkersListChanged += HandleOnMarkersListChanged;
        markers2.OnMarkerClickedInGUI += OnMarkerAreaClicked;
    }
     
    void UnsubscribeFromIssueTracker () {
        guiMarkers.OnSelectedMarkerChanged -= HandleSelectedMarkerChanged;
        guiMarkers.OnMarkersListChanged -= HandleOnMarkersListChanged;
        markers2.OnMarkerClickedInGUI -= OnMarkerAreaClicked;
    }

    void OnMarkerAreaClicked(MarkerComponent marker)
    {
    }

    void HandleOnMarkersListChanged(List<MarkerElement2> markersList)
    {
        if(sheetDoc == null)
            return;

        var markersOfSheet = markers2.GetSheetMarkers(sheetDoc);
        
        // remove
        var removedList = guid2marker2d.Keys.ToList();
        // Iterates a copy of the keys because DeleteMarker removes from the dictionary; a drawn
        // marker stays only if the new list holds it unfiltered, so a marker that is now filtered
        // out is deleted.
        foreach(var guid in removedList)
        {
            var find = markersList.Exists(m => {
                return !m.isFiltered && m.markerComponent.data.GUID == guid;
            });
            if(!find)
            {
                DeleteMarker(guid);
            }
        }

        // Add new
        for(int i=0; i<markersList.Count; i++)
        {
            var mel = markersList[i];
            var guid = mel.markerComponent.data.GUID;

            if(mel.isFiltered)
                continue;

            // Filtered entries and markers already drawn are skipped, and so are list entries that
            // GetSheetMarkers does not return for this sheet, so only this sheet's markers are
            // drawn.
            if(!guid2marker2d.ContainsKey(guid))
            {
                var md = markersOfSheet.Find(d => d.marker.data.GUID == guid);
                if(md == null)
                    continue;
                
                var m2d = CreateMarker2D(md);

                var sheetMarker = new SheetMarker();
                sheetMarker.comp = mel.markerComponent;
                sheetMarker.sheetMarker = m2d;
                sheetMarker.pos = md.pos;

                // New markers get their status colour here; the selection highlight is reapplied
                // after the loop.
                RefreshMarkerBackground(sheetMarker);

                guid2marker2d[guid] = sheetMarker;
            }
        }

        topContainer.refreshRect();

        // Reapplies the selection, because the selected marker may have just been created or
        // deleted.
        HandleSelectedMarkerChanged(guiMarkers.selectedMarker);
    }

    /// <summary>
    /// The early return on the same marker avoids restarting its animation. The previous marker
    /// gets its status colour back, stops pulsing and returns to order 0; the new one turns blue,
    /// pulses and is raised to order 1.
    /// </summary>
    void SelectMarker(SheetMarker marker)
    {
        if(selectedMarker == marker)
            return;

        if(selectedMarker != null)
        {
            RefreshMarkerBackground(selectedMarker);

            selectedMarker.sheetMarker.StopScaleAnimation();
            selectedMarker.sheetMarker.container.setOrder(0);
        }

        selectedMarker = marker;
        if(selectedMarker != null)
        {
            selectedMarker.sheetMarker.icon.backgroundColor = ColorsDef.base_blue;
            selectedMarker.sheetMarker.StartScaleAnimation();
            selectedMarker.sheetMarker.container.setOrder(1);
        }

    }

    /// <summary>
    /// A selected marker that is not drawn on this sheet leaves the current highlight as it is
    /// instead of clearing it.
    /// </summary>
    void HandleSelectedMarkerChanged(MarkerElement2 marker)
    {
        if(marker == null)
        {
            SelectMarker(null);
        }
        else
        {
            SheetMarker sheetMarker;
            if(guid2marker2d.TryGetValue(marker.markerComponent.data.GUID, out sheetMarker))
            {
                SelectMarker(sheetMarker);
            }
        }
    }

    /// <summary>
    /// Deselects before recycling so the selection never points at a recycled element; GUIDs that
    /// are not drawn are ignored.
    /// </summary>
    void DeleteMarker(Guid guid)
    {
        SheetMarker marker;
        if(guid2marker2d.TryGetValue(guid, out marker))
        {
            if(marker == selectedMarker)
            {
                SelectMarker(null);
            }

            marker.sheetMarker.Recycle();
            guid2marker2d.Remove(guid);
        }
    }

    /// <summary>
    /// Spawns from the prefab pool under the overlay container and flips y, so a marker at (0.25,
    /// 0.8) is placed at (0.25, 0.2).
    /// </summary>
    Marker2D CreateMarker2D(MarkerCreateData mData)
    {
        var marker2d = markerPrefab.Spawn();

        marker2d.transform.parent = markers2dContainerTransform;
        var pos = mData.pos;
        pos.y = 1 - pos.y;
        marker2d.container.setPosition(pos);

        return marker2d;
    }

    void RefreshMarkerBackground(SheetMarker marker)
    {
        // Status indexes MarkerElement2.statuses directly, so every status value needs an entry
        // there.
        marker.sheetMarker.icon.backgroundColor = MarkerElement2.statuses[marker.comp.data.Status].color;
    }
    
    /// <summary>
    /// Returns true when a marker was hit so the click counts as handled; listeners get the
    /// marker's stored sheet position, not the pointer position.
    /// </summary>
    bool ClickAction(Vector2 mousepos) {

        if(!Visible)
            return false;

        var transformOnMarker = GetMarkerUnderMouse(mousepos);
        if(transformOnMarker != null)
        {
            OnMarkerClicked(transformOnMarker.comp, transformOnMarker.pos);
        }

        return transformOnMarker != null;
    }

    /// <summary>
    /// Selects the marker in GUIMarkers, which leads back here through HandleSelectedMarkerChanged
    /// to highlight it, and opens it in 3D only when it has camera data; a hit still returns true
    /// without a camera.
    /// </summary>
    public bool DoubleClickAction(Vector2 mousepos) {

        if(!Visible)
            return false;

       var transformOnMarker = GetMarkerUnderMouse(mousepos);
        if(transformOnMarker != null)
        {
            MarkerComponent mc = transformOnMarker.comp;

            guiMarkers.SelectMarker(mc);

            if(mc.data.Camera != null)
            {
                markers2.OpenIn3D(mc);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Flips y to the GUI origin and collects every enabled marker whose icon contains the point;
    /// when icons overlap, the first in dictionary enumeration order is returned.
    /// </summary>
    SheetMarker GetMarkerUnderMouse(Vector2 mousepos)
    {
        mousepos.y = Screen.height - mousepos.y;
        var marker2ds = new List<SheetMarker>();
        var arrayOfMarkers = guid2marker2d.Values.ToList();
        for(int i=0; i<arrayOfMarkers.Count; i++)
        {
            var mar = arrayOfMarkers[i];
            var marker2d = mar.sheetMarker;
            if(marker2d.container.enabled)
            {
                if(marker2d.icon.getAbsoluteRect().Contains(mousepos))
                {
                    marker2ds.Add(arrayOfMarkers[i]);
                }
            }
        }
        
        if(marker2ds.Count > 0)
        {
            return marker2ds[0];
        }
        
        return null;
    }

    /// <summary>
    /// Runs until stopped, calling onClick with the raw bottom-left-origin mouse position whenever
    /// the button is released less than 0.2 s after the last press.
    /// </summary>
    IEnumerator MarkerClick(Action<Vector2> onClick) 
    {
        var time = 0f;

        while(true) {
            if (Input.GetMouseButtonDown (0)) {
                time = Time.time;
            }  

            if(Input.GetMouseButtonUp(0) && (Time.time - time) < 0.2f) {
                onClick ((Vector2) Input.mousePosition);
            }

            yield return null;
        }
    }
}
