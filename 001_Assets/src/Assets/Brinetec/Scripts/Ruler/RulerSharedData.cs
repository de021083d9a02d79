/*
 * Keeps the ruler state in one object: camera, layers, both endpoints and the drag selection.
 * Setting selectedForDrag also stores the last non-null selection and raises
 * selectedForDragChanged.
 */
using System;
using UnityEngine;

public class RulerSharedData
{
	public Transform mainCameraTransform;
	public int layerRuler;
	public int layerOther;
	public RulerEndpoint point1;
	public RulerEndpoint point2;
	public bool infinityDistance;
	public RulerEndpoint lastSelectedForDrag;

	public event Action selectedForDragChanged;
	private RulerEndpoint _selectedForDrag;

	public RulerEndpoint selectedForDrag
	{
		get
		{
			return _selectedForDrag;
		}
		set
		{
			_selectedForDrag = value;

			if (value != null)
			{
				lastSelectedForDrag = _selectedForDrag;
			}

			if (selectedForDragChanged != null)
			{
				selectedForDragChanged ();
			}
		}
	}

}
