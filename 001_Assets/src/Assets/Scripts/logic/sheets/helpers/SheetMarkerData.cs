/*
 * Plain data holder pairing a sheet and marker position with view state and optional 3D placement.
 */
using UnityEngine;
using aux;
public class SheetMarkerData {
	public vib.Project.Sheet sheetDoc;
	public Vector2 markerPosSheet;
	public Vector2 viewCenter;
	public float viewZoom;

	public bool mapsOn3D;
	public string portId;
	public Vector2 markerPosPort;
	public Vector3 position3d;
	public Vector3 forward3d;
}
