/*
 * Wraps LegacySheetPreview as a full sheet view. It passes gestures, zoom and positioning calls
 * through and adds section-cut buttons built from the sheet document. It also keeps a stack of
 * markup containers: Awake subscribes to the preview's position changes, and each change is
 * forwarded only to the container added most recently.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using vim;
using Vector2 = UnityEngine.Vector2;
using aux;
using amazon.lib;
using iGUI;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Sheet view for legacy sheets
/// </summary>
public class LegacySheetView : MonoBehaviour, ISheetView
{
	[SerializeField]
	iGUI.iGUIElement container;
	[SerializeField]
	List<iGUIElement>	toggleOnScreenShot = null;


    #region components
	[SerializeField]
	Sheet2SceneButtons 	viewport2SceneButtons;
	[SerializeField]
	LegacySheetPreview 			sheetPreview;
	#endregion
  
	#region ISheetView

    public event Action OnDoubleClick = () => { };
	public bool IsPDVF()
	{
		return false;
	}
  /// <summary>
  /// Kept in order of registration; the last entry receives position updates.
  /// </summary>
  List<ISheetControl> mupContainer = new List<ISheetControl>();
	void Awake()
	{
		sheetPreview.OnPositionChanged = SheetPositionUpdated;
	}
    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        set
        {
            container.enabled = value;
            // Showing or hiding the view does the same for the preview, which in turn toggles its
            // gestures.
            sheetPreview.Visible = value;
        }
    }

	public void ToggleSectionCutShields(bool enabled)
	{
		viewport2SceneButtons.ToggleVisible(enabled);
	}
	#endregion ISheetView

	#region IBasicSheetView
	public void MoveToPosition(Vector2 pos)
	{
		sheetPreview.MoveToPosition(pos);
	}

	public void FocusOnRect(Rect rect)
	{
		sheetPreview.FocusOnRect(rect);
	}

	public void FitToScreen(Rect fitRect) {
		sheetPreview.FitToScreen(fitRect);
	}

	public void HandleIssuesAreaChanged(int right)
	{
		sheetPreview.HandleIssuesAreaChanged(right);
	}
	#endregion

	#region IGestureHandler
	public bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
	    var result=sheetPreview.ZoomGesture(center, value);
		return result;
	}

	public bool ZoomWheel(Vector2 center, float value)
	{
        var result = sheetPreview.ZoomWheel(center, value);
        return result;
	}

	public bool Click(Vector2 mouse)
	{
		return sheetPreview.Click(mouse);
	}

    public bool DoubleClick(Vector2 mouse)
    {
        // Listeners of OnDoubleClick run before the preview handles the click.
        OnDoubleClick();
        return sheetPreview.DoubleClick(mouse);
    }

    public bool Press(Vector2 mouse)
	{
		return sheetPreview.Press(mouse);
	}

	public bool Hover(Vector2 mouse)
    {
        return sheetPreview.Hover(mouse);
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		var result = sheetPreview.DragStart(mouseFrom, delta);
		return result;
	}

	public void Drag(Vector2 mouse, Vector2 delta)
	{
		sheetPreview.Drag(mouse, delta);
	}

	public void FinishDrag()
	{
		sheetPreview.FinishDrag();
	}

	public void SaveZoom()
	{
		sheetPreview.SaveZoom();
	}

	public void RestoreZoom()
	{
		sheetPreview.RestoreZoom();
	}

	public void Clear()
	{
		// Closes the tiled image and removes the section-cut buttons.
		sheetPreview.Clear();
		viewport2SceneButtons.Clear();
	}

	public void Refresh(string sheetName, MySheetTiles sheetDoc, Vector2 pos, float scale)
	{
		// Checking here as well means a bad document neither refreshes the preview nor rebuilds
		// the buttons.
		if ((sheetDoc == null) || (sheetDoc.sheet == null))
		{
			UnityEngine.Debug.LogError("sheet is wrong");
			return;
		}
        sheetPreview.Refresh(sheetName, sheetDoc, pos, scale);
		// Buttons from the previous sheet are cleared before the buttons for this document are
		// created.
		viewport2SceneButtons.Clear();
		viewport2SceneButtons.CreateOpenSheetBtns(sheetDoc);
	}

	private void OnErrorHandled(bool state)
	{
	}

	public void ToggleGestures(bool state)
	{
	    sheetPreview.ToggleGestures(state);
	}

	#endregion
  

  public void SetMarkupContainer(ISheetControl _mupContainer)
  {
    // Adding a container twice is ignored, so it is never notified twice and a single Pop removes
    // it.
    if (!mupContainer.Contains(_mupContainer))
      mupContainer.Add(_mupContainer);
  }

  public void PopMarkupContainer(ISheetControl _mupContainer)
  {
    // Removing a container that was never added does nothing.
    mupContainer.Remove( _mupContainer );
  }
    
  private void SheetPositionUpdated()
  {
    // With no containers the update is dropped; e.g. after adding A and then B, only B is notified
    // until B is popped.
    if (mupContainer.Count > 0)
      mupContainer[mupContainer.Count-1].OnSheetPositionUpdated();
  }

	public Rect GetDocumentRect()
	{
		return sheetPreview.GetSheetRect();
	}

	public float GetPointsWidth()
	{
		return sheetPreview.GetPointsWidth();
	}

	public void ZoomIn()
	{
		sheetPreview.ZoomIn();
	}

	public void ZoomOut()
	{
		sheetPreview.ZoomOut();
	}
		
	/// <returns>point in points</returns>
	public UnityEngine.Vector2 TransformScreenPositionToSheetPosition(UnityEngine.Vector2 screenPosition) {
		return sheetPreview.TransformScreenPositionToSheetPosition(screenPosition);
	}

	Vector3 GetSheetParams()
	{
		return sheetPreview.GetSheetParams();
	}
}
