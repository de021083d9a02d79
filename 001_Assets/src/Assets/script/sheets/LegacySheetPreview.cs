/*
 * Displays a legacy tiled sheet and handles its pan and zoom gestures by forwarding them to
 * tilesController and tiledImageHolder. Refresh closes any TiledImage opened earlier, opens the
 * named one through MiscFilesAPI and hands it to tilesController, optionally at a given position
 * and scale. Vertical coordinates are flipped on the way in, and gesture positions are also
 * divided by UnityHelpers.ScreenKffx2 before they reach tiledImageHolder. A warning about the old
 * sheet format is shown at most once per loaded project.
 */
using UnityEngine;
using System;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using aux;
using iGUI;

public class LegacySheetPreview : MonoBehaviour, IBasicSheetView, IGestureHandler
{
    [SerializeField]
    iGUI.iGUIElement container;

    [SerializeField]
    TilesControllerImpl tilesController;
    [SerializeField]
    TiledImageHolder tiledImageHolder;

    /// <summary>
    /// Reset whenever the loaded project changes, so the old-format warning appears at most once
    /// per project.
    /// </summary>
    bool userSeenWarningOfOldSheetFormat = false;
    TiledImage tiledImageDescriptor;

    #region IBasicSheetView
    public System.Action OnPositionChanged
    {
        get { return tilesController.OnPositionChanged; }
        set { tilesController.OnPositionChanged = value; }
    }
    #endregion

    public bool IsPDVF()
    {
        return false;
    }

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        // Hiding the container also disables gestures on tiledImageHolder, when one is assigned.
        set
        {
            container.enabled = value;
            ToggleGestures(value);
        }
    }

    void Start()
    {
        Singleton<ProjectOpener>.Instance.LoadedProjectChanged += (vib.Project proj) =>
        {
            userSeenWarningOfOldSheetFormat = false;
        };
    }


    public void FitToScreen(Rect fitRect)
    {
        tilesController.FitToScreen(fitRect);
    }

    #region IGestureHandler
    /// <summary>
    /// Every gesture handler here except BlockMouseDown returns true.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool OnMouseDown(Vector2 mouse)
    {
        return true;
    }

    public bool Click(Vector2 mouse)
    {
        return true;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return true;
    }

    public bool Press(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
        return true;
    }

    public bool Hover(Vector2 mouse)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
        return true;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        // Flips y against the screen height, e.g. y = 100 on a 1080-pixel screen becomes 980, then
        // divides by ScreenKffx2 as Drag does.
        center.y = Screen.height - center.y;
        center /= UnityHelpers.ScreenKffx2;
        tiledImageHolder.ZoomBy(value, center);
        return true;
    }

    public bool ZoomWheel(Vector2 center, float value)
    {
        // Flips y the same way but passes the point to tilesController without the ScreenKffx2
        // division.
        center.y = Screen.height - center.y;
        tilesController.StandAloneZoomOn(value, center);
        return true;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
        Drag(mouseFrom, delta);
        return true;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        // Negates vertical movement to match the flipped axis before scaling the delta.
        delta.y = -delta.y;
        tiledImageHolder.MoveBy(delta / UnityHelpers.ScreenKffx2);
    }

    public void FinishDrag()
    {
        tiledImageHolder.EndMove();
    }

    #endregion

    #region PreviewControl
    public void MoveToPosition(Vector2 pos)
    {
        // Mirrors y as 1 - y, e.g. 0.25 becomes 0.75, and then runs the animated move as a
        // coroutine on this component.
        pos.y = 1f - pos.y;
        StartCoroutine(tilesController.MoveTilesWithAnimation(pos));
    }

    public void SaveZoom()
    {
    }

    public void RestoreZoom()
    {
    }

    public void FocusOnRect(Rect rect)
    {
        // Moves to the rect's centre with the same 1 - y mirroring, but without animation.
        var pos = rect.center;
        pos.y = 1 - pos.y;
        tilesController.MoveSheet(pos);
    }

    public void HandleIssuesAreaChanged(int right)
    {
    }
    #endregion

    public void Clear()
    {
        // Closes and drops the TiledImage; calling Clear again does nothing.
        if (tiledImageDescriptor != null)
        {
            tiledImageDescriptor.Close();
            tiledImageDescriptor = null;
        }
	}


    public void Refresh(string sheetName, MySheetTiles sheetDoc, Vector2 pos, float scale)
    {
        if ((sheetDoc == null) || (sheetDoc.sheet == null))
        {
            UnityEngine.Debug.LogError("sheet is wrong");
            return;
        }
        var sheet = sheetDoc.sheet;
        // The previous image is closed before the next one opens, so at most one TiledImage is
        // held.
        if (tiledImageDescriptor != null)
        {
            tiledImageDescriptor.Close();
            tiledImageDescriptor = null;
        }

        tiledImageDescriptor = MiscFilesAPI.Instance.OpenTiledImage(sheetName);
        // If the image cannot be opened, no descriptor is kept and the format check is skipped.
        if (tiledImageDescriptor == null) return;
        // A zero position opens the sheet through the overload that takes no position; otherwise
        // x, the mirrored y and the scale travel together as a Vector3.
        if (pos != Vector2.zero)
        {
            var tmpPos = new Vector3(pos.x, 1 - pos.y, scale); //pos is already refactored by actual aspect - we have to undo it
            tilesController.OpenSheet(tiledImageDescriptor, tmpPos, sheet.guid);
        }
        else
        {
            tilesController.OpenSheet(tiledImageDescriptor, sheet.guid);
        }

        CheckForOldFormatWarning(sheet);
    }

    private void CheckForOldFormatWarning(vim.SSheet sheet)
    {
        if (!userSeenWarningOfOldSheetFormat)
        {
            if ((sheet.viewPorts != null) && (sheet.viewPorts.Count > 0))
            {
                var v = sheet.viewPorts[0];
                // Only the first viewport is checked; a cropBoxScale of zero shows the warning and
                // sets the flag.
                if (v.cropBoxScale == 0)
                {
                    userSeenWarningOfOldSheetFormat = true;
                    aux.Trace.Warning(aux.UserText.oldSheetFormatWarning);
                }
            }
        }
    }

    public void ToggleGestures(bool state)
    {
        if (tiledImageHolder)
        {
            tiledImageHolder.EnableGestures(state);
        }
    }

    public void ZoomIn()
    {
        // Zooms by a fixed 0.3 about the screen centre; integer division means a width of 1921
        // gives x = 960.
        tilesController.StandAloneZoomOn(0.3f, new Vector2(Screen.width / 2, Screen.height / 2));
    }

    public void ZoomOut()
    {
        tilesController.StandAloneZoomOn(-0.3f, new Vector2(Screen.width / 2, Screen.height / 2));
    }

    public UnityEngine.Vector2 TransformScreenPositionToSheetPosition(UnityEngine.Vector2 screenPosition)
    {
		return tilesController.TransformScreenPositionToSheetPosition(screenPosition);
	}

    public UnityEngine.Vector3 GetSheetParams()
    {
        return tilesController.GetCurrentSheetParams();
    }

    /// <returns>rect in points</returns>
    public Rect GetSheetRect()
    {
        return tilesController.GetSheetRect();
    }

    public float GetPointsWidth()
    {
        return tilesController.GetPointsWidth();
    }
}
