/// <summary>
/// Edit markups mode. Gesture handler. Handle gestures.
/// </summary>
public class EditMarkupsMode: IGestureHandler, IMarkupMode
{
    /// <summary>
    /// MarkupManager.
    /// </summary>
    private MarkupManager manager;
    /// <summary>
    /// The selected markup.
    /// </summary>
    private MarkupShape selectedMarkup = null;
    /// <summary>
    /// The selected markup handle.
    /// </summary>
    private MarkupShape.HandleData selectedHandle = null;
    /// <summary>
    /// Related inspector panel
    /// </summary>
    private markup.IInspector currentInspector = null;
    /// <summary>
    /// Part of UI interactions: last result for hovering cursor.
    /// </summary>
    private bool lastCursor = false;
    /// <summary>
    /// Hover reruns the hit test only after timeLeft2UpdateCursor has been counted down by frame
    /// time from time2UpdateCursor. Between runs, Hover returns the cached lastCursor. For example,
    /// at 60 frames per second with 0.2 s, the test runs about every 12 frames.
    /// </summary>
    private float time2UpdateCursor = 0.2f;
    private float timeLeft2UpdateCursor = 0.2f;
    /// <summary>
    /// This is the handle picked in DragStart, and every Drag call reads it. If isValid is false,
    /// Drag changes nothing. If index is 0 or more, Drag moves that handle. If index is negative,
    /// Drag moves the whole shape.
    /// </summary>
    private MarkupShape.HandleData lastHandle = new MarkupShape.HandleData();
    /// <summary>
    /// This is true from a successful DragStart until FinishDrag. Cancel reads it so that a drag in
    /// progress is committed before the selection is cleared.
    /// </summary>
    private bool isDragging = false;
    /// <summary>
    /// Initializes a new instance of the <see cref="EditMarkupsMode"/> class.
    /// </summary>
    /// <param name="manager">MarkupManager.</param>
    public EditMarkupsMode(MarkupManager manager)
    {
        this.manager = manager;
    }
    #region IGesturesHandler
    /// <summary>
    /// IGesturesHandler
    /// Gesture Zoom. Do Nothing. Return false.
    /// </summary>
    /// <param name="center">Center.</param>
    /// <param name="value">Value.</param>
    public bool ZoomGesture (UnityEngine.Vector2 center, float value)
    {
        // Pinch zoom goes through ZoomWheel, so this mode returns false for both and never
        // consumes a zoom.
        return ZoomWheel(center, value);
    }
    /// <summary>
    /// IGestureHandler
    /// Mouse Wheel. Do nothing.Return false.
    /// </summary>
    /// <param name="center">Center.</param>
    /// <param name="value">Value.</param>
    public bool ZoomWheel (UnityEngine.Vector2 center, float value)
    {
        return false;
    }
    /// <summary>
    /// Cancel gestures. Stop dragging markup.
    /// </summary>
    public void Cancel()
    {
        // FinishDrag needs selectedMarkup to record position history and restore rendering. It
        // must run before ChangeSelectedMarkup(null) below, or it could no longer reach the
        // dragged shape.
        if(isDragging)
        {
            FinishDrag();
        }
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        SelectHandle(null);
        ChangeSelectedMarkup(null);
        ChangeInspector(null);

    }
    #endregion
    #region IMarkupMode
    /// <summary>
    /// This removes the shape without recording a history entry, unlike OnDeleteMarkup.
    /// </summary>
    public void HistoryDeleteMarkup(MarkupShape shape)
    {
        if(shape == null)
            return;
        // Deselecting first closes the shape's inspector and hides the delete button before the
        // manager drops the shape.
        if (selectedMarkup != null && selectedMarkup == shape) 
        {
            ChangeSelectedMarkup (null);
        }
            
        manager.RemoveMarkup(shape);
    }

    /// <summary>
    /// ChangeInspector subscribes this to the inspector's OnDelete event. The shape is kept in a
    /// local, then deselected, which unsubscribes and hides the inspector. The deletion is saved to
    /// history before the shape is removed.
    /// </summary>
    public void OnDeleteMarkup()
    {
        if(selectedMarkup != null)
        {
            MarkupShape shape = selectedMarkup;
            ChangeSelectedMarkup (null);
            manager.SaveDeletingMarkupHistory(shape);
            manager.RemoveMarkup (shape);
        }
    }
    #endregion
    #region IGesturesHandler
    /// <summary>
    /// Mouse Hover. Update hover markup.
    /// </summary>
    /// <param name="mouse">Mouse position.</param>
    public bool Hover (UnityEngine.Vector2 mouse)
    {
        // Each call subtracts the frame time. Only when the countdown reaches zero is the pointer
        // converted and tested again, and then the countdown restarts.
        timeLeft2UpdateCursor -= UnityEngine.Time.deltaTime;
        if(timeLeft2UpdateCursor <=0)
        {
            // All hit tests in this class use coordinates converted by manager.TransformMouse,
            // never raw screen coordinates.
            var maux = manager.TransformMouse(mouse);
            lastCursor = UpdateHoveringCursor(maux);
            timeLeft2UpdateCursor = time2UpdateCursor;
        }
        return lastCursor;
    }

    /// <summary>
    /// Mouse Press. Update hover markup.
    /// </summary>
    /// <param name="mouse">Mouse position.</param>
    public bool Press (UnityEngine.Vector2 mouse)
    {
        var mouseTransformed = manager.TransformMouse (mouse);
        // Press skips the throttle and tests at once. It also refreshes the cache that Hover
        // returns.
        lastCursor = UpdateHoveringCursor(mouseTransformed);
        return lastCursor;
    }
    /// <summary>
    /// IGestureHandler
    /// Do Nothing. Return false.
    /// </summary>
    /// <param name="mouse">Mouse.</param>
    public bool BlockMouseDown(UnityEngine.Vector2 mouse)
    { return false; }
    /// <summary>
    /// IGestureHandler
    /// Mouse Click. Update selected markup.
    /// </summary>
    /// <param name="mouse">Mouse.</param>
    /// <returns>
    /// Return true if mouse is over something on screen. (On selected markup or hover some markup).
    /// Otherwise - false.
    /// </returns>
    public bool Click (UnityEngine.Vector2 mouse)
    {
        var mouseTransformed = manager.TransformMouse (mouse);
        var haveSelection = false;
        // The list is scanned from the end, so when several shapes contain the point, the one
        // latest in manager.markups is selected.
        for (int i = manager.markups.Count - 1; i >= 0; --i)
        {
            MarkupShape shape = manager.markups [i];
            if (shape.IsClicked (mouseTransformed))
            {
                haveSelection = true;
                ChangeSelectedMarkup (shape);
                break;
            }
        }
        // A click on empty space deselects, which also closes the inspector and hides the delete
        // button.
        if (!haveSelection)
        {
            ChangeSelectedMarkup (null);
        }
 
        return haveSelection;
    }
    public bool DoubleClick (UnityEngine.Vector2 mouse)
    {
        var maux = manager.TransformMouse(mouse);

        // The selected markup's text wins, even if a shape later in the list also covers the
        // point.
        if (selectedMarkup != null && selectedMarkup.IsClickedOnText (maux))
        {
            manager.EditMarkupText (selectedMarkup, null, null);
            return true;
        }
        
        // When the selected markup's text was not hit, the first text hit scanning from the end is
        // selected and opened for editing.
        for (int i = manager.markups.Count - 1; i >= 0; --i)
        {
            MarkupShape shape = manager.markups [i];
            if (shape.IsClickedOnText (maux))
            {
                ChangeSelectedMarkup (shape);
                manager.EditMarkupText (shape, null, null);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// IGestureHandler
    /// Start drag. Update handler. 
    /// </summary>
    /// <param name="fromMouse">Mouse position.</param>
    /// <param name="delta">Delta after last mouse touch.</param>
    public bool DragStart (UnityEngine.Vector2 fromMouse, UnityEngine.Vector2 delta)
    {
		// While touches are active, the destination of the drag is shifted by 45 in y. The hit
		// tests below use the unshifted fromMouse.
		if(UnityEngine.Input.touchCount > 0)
		{
			delta += new UnityEngine.Vector2(0f, 45f);
		}
        // Reset first, so that a DragStart which grabs nothing leaves no drag in progress.
        isDragging = false;
        UnityEngine.Vector2 mouseTo = fromMouse + delta;
        UnityEngine.Vector2 mouseTransformed = manager.TransformMouse(fromMouse);
        if (selectedMarkup != null)
        {
            // Handles of the selected markup are tested before any shape body, so a handle lying
            // outside its shape can still be grabbed.
            lastHandle = selectedMarkup.GetHandle(mouseTransformed);
            if (lastHandle.isValid)
            {
                // FinishDrag compares the shape against this snapshot through
                // GetChangePositionData to build the history entry.
                selectedMarkup.SavePositionData();
                // The start point is moved back by the handle's offset times imgWidth. The delta
                // is then recomputed, so fromMouse plus delta still equals mouseTo and the first
                // Drag puts the handle under the pointer. For example, an offset of (0.01, 0) with
                // imgWidth 1000 shifts fromMouse by 10 in x.
                fromMouse -= lastHandle.offset * manager.imgWidth;

                delta = mouseTo - fromMouse;

                Drag(fromMouse, delta);

                CursorManager.SetCursor(lastHandle.cursor);
                selectedMarkup.ShowIfRotationHandler(lastHandle.index, mouseTransformed);
                isDragging = true;
                return true;
            }
        }

        // A fresh HandleData is marked valid below for a body grab. Drag then moves the shape as a
        // whole only while its index is negative.
        lastHandle = new MarkupShape.HandleData();
        for (int i = manager.markups.Count - 1; i >= 0; --i)
        {
            MarkupShape shape = manager.markups [i];
            if (shape.IsClicked (mouseTransformed))
            {
                ChangeSelectedMarkup (shape);
                selectedMarkup.SavePositionData();
                lastHandle.isValid = true;
                isDragging = true;
                return true;
            }
        }

        return false;
    }
    public void Drag (UnityEngine.Vector2 mousefromMouse, UnityEngine.Vector2 delta)
    {
        UnityEngine.Vector2 fromInMarkup = manager.TransformMouse(mousefromMouse);
        UnityEngine.Vector2 toInMarkup = manager.TransformMouse(mousefromMouse+delta);
        
        if (selectedMarkup != null)
        {
            // Shape rendering updates and handles stay off for the length of the drag, and
            // FinishDrag turns both back on.
            selectedMarkup.UpdateRenderShape = false;
            selectedMarkup.ToggleHandlesVisible (false);
            if (lastHandle.isValid)
            {
                // Both endpoints are converted separately, so a move uses the difference in markup
                // space rather than in screen pixels.
                if(lastHandle.index >= 0)
                    selectedMarkup.DragHandle (fromInMarkup, toInMarkup, lastHandle.index);
                else
                    selectedMarkup.Move (toInMarkup - fromInMarkup);
            }
        }
    }
    public void FinishDrag()
    {
        if (selectedMarkup != null)
        {
            MarkupShape.ChangePositionData data = selectedMarkup.GetChangePositionData();
            // A null result means no change to record, so no history entry is saved.
            if(data != null)
                manager.SaveChangePositionMarkupHistory(selectedMarkup, data);
			
			selectedMarkup.UpdateRenderShape = true;
            selectedMarkup.OnMouseUp ();
            selectedMarkup.ToggleHandlesVisible (true);
        }
        
        isDragging = false;
    }
    #endregion

    /// <summary>
    /// Passing the current shape again returns at once, so its inspector is not recreated. With
    /// select set to false, the shape still becomes selected, opens its inspector and enables the
    /// delete button, but its outline and handles stay hidden.
    /// </summary>
    public void ChangeSelectedMarkup(MarkupShape markup, bool select = true)
    {
        if(selectedMarkup == markup)
            return;
        if(selectedMarkup != null)
        {
            selectedMarkup.ToggleHandlesVisible(false);
            selectedMarkup.ShowSelection = false;
        }
        selectedMarkup = markup;
        if(selectedMarkup != null)
        {
            selectedMarkup.ShowSelection = select;
            selectedMarkup.ToggleHandlesVisible(select);
            ChangeInspector(selectedMarkup.CallInspector(manager));
        }else
        {
            ChangeInspector(null);
        }
        manager.ToggleDeleteButton(selectedMarkup != null);
    }

    public void RefreshInspector()
    {
        if (currentInspector != null)
        {
            currentInspector.ForceRefresh ();
        }
    }

    /// <summary>
    /// Handlers are removed from the old inspector before it is replaced, so a hidden inspector
    /// cannot fire delete or close. Its model's shape properties are saved before it is hidden.
    /// Passing the same inspector again changes nothing, so handlers are never added twice.
    /// </summary>
    public void ChangeInspector(markup.IInspector inspector)
    {
        if(currentInspector == inspector)
            return;

        if (currentInspector != null)
        {
            currentInspector.OnDelete -= OnDeleteMarkup;
            currentInspector.OnWantsToBeClosed -= InspectorOnWantsToBeClosed;
            if(currentInspector.Model != null)
            {
                currentInspector.Model.SaveShapeProps();
            }
            currentInspector.IsVisible = false;
        }
        currentInspector = inspector;
        if (null != currentInspector)
        {
            currentInspector.IsVisible = true;
            currentInspector.OnWantsToBeClosed += InspectorOnWantsToBeClosed;
            currentInspector.OnDelete += OnDeleteMarkup;
        }
    }

    /// <summary>
    /// Closing the inspector only deselects. ChangeSelectedMarkup(null) then hides the inspector
    /// through ChangeInspector(null).
    /// </summary>
    void InspectorOnWantsToBeClosed ()
    {
        ChangeSelectedMarkup (null);
    }

    /// <summary>
    /// The checks run in order of priority. A handle of the selected markup gives that handle's
    /// cursor and highlights it. The body of the selected markup gives eMOVE. Any other markup
    /// gives eCAN_SELECT. If none applies, the cursor is left unchanged and false is returned.
    /// </summary>
    private bool UpdateHoveringCursor (UnityEngine.Vector2 mouseTransformed)
    {
        var flag = false;
        var haveCursorOnMarkup = false;
        var cursor = CursorManager.CURSOR.eNONE;
        if (selectedMarkup != null)
        {
            var handle = selectedMarkup.GetHandle(mouseTransformed);
            if (handle.cursor != CursorManager.CURSOR.eNONE)
            {
                haveCursorOnMarkup = true;
                cursor = handle.cursor;
                flag = true;
                SelectHandle(handle);
            }
            else if (selectedMarkup.IsClicked(mouseTransformed))
            {
                haveCursorOnMarkup = true;
                cursor = CursorManager.CURSOR.eMOVE;
            }
        }

        // The handle highlight is cleared whenever the pointer is not on a handle of the selected
        // markup.
        if (!flag)
            SelectHandle(null);

        if (!haveCursorOnMarkup)
        {
            // Other shapes are checked only when the pointer is on neither a handle nor the body
            // of the selected markup.
            for (int i = manager.markups.Count - 1; i >= 0; --i)
            {
                MarkupShape shape = manager.markups [i];
                if (shape.IsClicked (mouseTransformed))
                {
                    cursor = CursorManager.CURSOR.eCAN_SELECT;
                    break;
                }
            }
        }

        if (cursor != CursorManager.CURSOR.eNONE)
        {
            CursorManager.SetCursor(cursor);
            return true;
        }

        return false;
    }

     
    /// <summary>
    /// The old highlight is switched off before the new one is switched on. A null value, or one
    /// without a handle, just clears the highlight.
    /// </summary>
    private void SelectHandle (MarkupShape.HandleData handleData)
    {
        if (selectedHandle != null && selectedHandle.handle != null)
        {
            selectedHandle.handle.ToggleSelection (false);
        }

        selectedHandle = handleData;

        if (selectedHandle != null && selectedHandle.handle != null)
        {
            selectedHandle.handle.ToggleSelection (true);
        }
    }
}
