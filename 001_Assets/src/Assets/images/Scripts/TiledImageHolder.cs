/*
 * Forwards pan and zoom input to a TilesControllerImpl, but only while gestures are enabled. Start
 * caches the holder element and appends the GUIMarkers panels to AreasToExcludeGestures. That list
 * must already exist, and Start must run before ZoomBy uses the holder. ZoomBy ignores points
 * outside the holder's rect and scales its delta by how wide the image currently is compared with
 * the screen.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// The required component makes sure that GetComponent in Start finds an element.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
/// <summary>
/// Script holding tiles.
/// </summary>
public class TiledImageHolder : MonoBehaviour
{
	public TilesControllerImpl tilesController;
	private iGUIElement holder;
	public List<iGUIElement> AreasToExcludeGestures;
	private bool gesturesEnabled = true;

	public void EnableGestures(bool state)
	{
		gesturesEnabled = state;
	}

	void Start()
	{
		holder = GetComponent<iGUIElement>();
		var gui = aux.Singleton<GUIMarkers>.Instance;

		AreasToExcludeGestures.Add(gui.markersList.GetComponent<iGUIElement>());
		AreasToExcludeGestures.Add(gui.markerInfo.GetComponent<iGUIElement>());
		AreasToExcludeGestures.Add(gui.markerFilters.GetComponent<iGUIElement>());
		AreasToExcludeGestures.Add(gui.markerChat.GetComponent<iGUIElement>());
	}

	public void RefreshRect()
	{
		holder.refreshRect();
	}

	public void MoveBy(Vector2 delta)
	{
		if(!gesturesEnabled) return;

		tilesController.MoveTiles(delta);
	}

	/// <summary>
	/// End panning gesture
	/// </summary>
	public void EndMove(){
		if(!gesturesEnabled) return;
		tilesController.EndMovingTiles();
	}

	/// <summary>
	/// Zoom in or out.
	/// </summary>
	public void ZoomBy(float delta, Vector2 toPosition)
	{
		if(!gesturesEnabled) return;
		// The check uses the holder's rect as last computed, and RefreshRect brings it up to date.
		if(!holder.rect.Contains(toPosition)) return;

		delta/=1.4f;
		var helper = tilesController.GetCoordinateHelper();

		var currentImageSize = helper.GetRealImageWidthHeight();
		// A delta of 1.4 becomes 1. With a screen width of 1024 and a current image width of 2048
		// it becomes 0.5, and ZoomOn receives 1.0. So the same pinch zooms less when the image is
		// large on screen.
		delta = delta * aux.UnityHelpers.ScreenWidth / currentImageSize.x;
		tilesController.ZoomOn(delta*2, toPosition, false);
	}

	/// <summary>
	/// Zoom in or out when zoom buttons pressed.
	/// </summary>
	public void ZoomByFromButton(float delta, Vector2 toPosition)
	{
		if(!gesturesEnabled) return;

		delta *= 2;
		// Button steps are made uneven: +1 reaches ZoomOn as 8 and -1 as -4, so zooming in moves
		// twice as far as zooming out.
		if(delta > 0) delta *= 2;
		tilesController.ZoomOn(delta*2, toPosition, true);
	}
}
