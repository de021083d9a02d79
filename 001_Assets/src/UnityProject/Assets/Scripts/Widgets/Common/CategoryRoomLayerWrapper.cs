/*
 * Extends the layer wrapper for room layers, which carry an elevation and spawn a
 * RoomsLayerElement. The elevation is passed to the spawned element at spawn time and again
 * whenever it changes.
 */
using System;

using iGUI;

using static LayersTable;
using layers;

using UnityEngine;

public class CategoryRoomLayerWrapper: CategoryLayerWrapper, IComparable<CategoryRoomLayerWrapper>
{
	float elevation;

	RoomsLayerElement roomsLayerElement;

	public CategoryRoomLayerWrapper(LayerState link):base(link)
	{
	}
	
	public float Elevation
	{
		get {
			return this.elevation;
		}
		set {
			this.elevation = value;

			if (roomsLayerElement != null)
				roomsLayerElement.SetElevation(elevation);
		}
	}

	/// <summary>
	/// Hides the base LayerPrefab; callers must set this one, because the Spawn override reads only
	/// this property.
	/// </summary>
	public new RoomsLayerElement LayerPrefab {
		get;
		set;
	}
	
	public override void Spawn(Transform parent, float position)
	{
		roomsLayerElement = LayerPrefab.Spawn<RoomsLayerElement>(parent);
		
		roomsLayerElement.Initialize(LayerLink);
		roomsLayerElement.VisibilityChange += VisibilityChangeHandler;
		roomsLayerElement.OpacityChange += OpacityChangeHandler;
		
		roomsLayerElement.Holder.positionAndSize.y = position;

		roomsLayerElement.SetElevation(this.Elevation);
	}

	/// <summary>
	/// Sorts by descending elevation, e.g. a room at 10 comes before one at 3.
	/// </summary>
	public int CompareTo(CategoryRoomLayerWrapper comparePart)
	{
		// A null value means that this object is greater.
		if (comparePart == null)
			return 1;
		else
			return -1 * Elevation.CompareTo(comparePart.Elevation);
	}
}
