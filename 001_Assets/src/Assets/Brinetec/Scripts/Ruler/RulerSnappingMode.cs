/*
 * Runs a ruler mode with two sphere endpoints that are dragged freely over scene geometry and snap
 * to a nearby triangle corner. Tick calls FreeModeUpdate each frame. It creates the pair when both
 * are missing, selects an endpoint on mouse press, moves it to the ray hit while the button is
 * held and clears the selection on release. The sphere's colour shows whether it is snapped.
 */
using System;
using aux;
using UnityEngine;

public class RulerSnapMode : RulerModeBase
{
	[SerializeField]
	private float snappingDistance = 0.4f;
	[SerializeField]
	private Color notSnappedColor = Color.yellow;
	[SerializeField]
	private Color snappedColor = Color.green;

	public override void OnEnabled ()
	{
		base.OnEnabled ();

		if (point1 != null)
		{
			point1.Enable (RulerEndpoint.Type.Sphere);
			point1.SetColor (notSnappedColor);
		}
		
		if (point2 != null)
		{
			point2.Enable (RulerEndpoint.Type.Sphere);
			point2.SetColor (notSnappedColor);
		}
	}
	
	public override void OnDisabled ()
	{
		
	}
	
	public override void Tick ()
	{
		FreeModeUpdate ();
	}

	private void FreeModeUpdate ()
	{
		if (point1 == null && point2 == null)
		{
			CreateRulerEndpointsForFreeMode();
		}
		
		if (Input.GetMouseButtonDown(0))
		{
			RulerEndpoint hitPoint = RaycastOnRulerEndpoint ();
			if (hitPoint != null)
			{
				selectedForDrag = hitPoint;

			}
		}
		
		if (Input.GetMouseButton(0) && selectedForDrag != null)
		{
			SceneBuilder2.Instance.renderDisableScreenshotRequest();

			Vector3 mousePos = UnityHelpers.Camera3dMousePosition;
			if (Input.touchCount > 0)
			{
				mousePos += fingerDragOffset;
			}

			Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePos);
			SceneBuilder2.RaycastHitObj outHit;
			Vector3 cornerPos1, cornerPos2, cornerPos3;
			if (SceneBuilder2.Instance.Raycast (ray, out outHit, UnityHelpers.Camera3d.farClipPlane, layerOther, out cornerPos1, out cornerPos2, out cornerPos3))
			{
				if (sendStatisticsOnMove)
				{
					sendStatisticsOnMove = false;
					Statistics.AddStat(vim.StatActionType.AngleFinished, "type", "Points");
				}

				// Of the three corners returned with the hit, the one with the smallest squared
				// distance to the hit point wins.
				Vector3[] corners = new Vector3[] {cornerPos1, cornerPos2, cornerPos3};
				float diff = float.MaxValue;
				int sanpInd = -1;
				
				for (int i = 0; i < corners.Length; i++)
				{
					float newDiff = (outHit.point-corners[i]).sqrMagnitude;
					if (newDiff < diff)
					{
						diff = newDiff;
						sanpInd = i;
					}
				}
				
				Vector3 cP;
				// diff is a squared distance compared directly with snappingDistance, so with the
				// default 0.4 a corner snaps when it lies within about 0.63 units.
				if (diff < snappingDistance)
				{
					selectedForDrag.SetColor(snappedColor);
					cP = corners[sanpInd];

						
				}else
				{
					selectedForDrag.SetColor(notSnappedColor);
					cP = outHit.point;
				}
				
				selectedForDrag.transform.position = cP;
			}
		}
		
		if (Input.GetMouseButtonUp(0))
		{
			selectedForDrag = null;
		}
	}
	
	private void CreateRulerEndpointsForFreeMode ()
	{
		Vector3 position = CalculateNewGizmosPosition ();
		// Both endpoints start one camera-right unit to either side of the gizmo position, in the
		// not-snapped colour.
		point1 = Singleton<Ruler>.Instance.CreateRulerEndpoint (position + mainCameraTransform.right, RulerEndpoint.Type.Sphere);
		point1.SetColor (notSnappedColor);
		
		point2 = Singleton<Ruler>.Instance.CreateRulerEndpoint (position - mainCameraTransform.right, RulerEndpoint.Type.Sphere);
		point2.SetColor (notSnappedColor);
	}
}
