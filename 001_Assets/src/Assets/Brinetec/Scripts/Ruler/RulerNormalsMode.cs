/*
 * Runs a ruler mode with two cone endpoints that measure along a surface normal. Tick calls
 * NormalsModeUpdate, which creates the pair when neither exists, selects an endpoint on mouse
 * press and, while the button is held, casts a ray from the cursor to move it. DragByRay puts the
 * dragged endpoint on the hit surface. PositionDestinationRulerEndpoint then casts a second ray
 * along that surface's normal to place the other endpoint, and both cones are turned to face each
 * other.
 */
using aux;
using SimpleJSON;
using System;
using UnityEngine;

public class RulerNormalsMode : RulerModeBase
{
	public override void OnEnabled ()
	{
		base.OnEnabled ();

		if (point1 != null)
		{
			point1.Enable (RulerEndpoint.Type.Cone);
		}
		
		if (point2 != null)
		{
			point2.Enable (RulerEndpoint.Type.Cone);
		}

		// Turning each endpoint toward the other keeps the two cones pointing along the same
		// measuring line.
		if (point1 != null && point2 != null)
		{
			point1.transform.LookAt (point2.transform.position);
			point2.transform.LookAt (point1.transform.position);
		}
	}
	
	public override void OnDisabled ()
	{
		
	}
	
	public override void Tick ()
	{
		NormalsModeUpdate ();
	}
	
	private void NormalsModeUpdate ()
	{
		if (point1 == null && point2 == null)
		{
			// The pair is created only when neither endpoint exists, each one camera-right unit to
			// either side of the computed gizmo position.
			Vector3 position = CalculateNewGizmosPosition ();
			point1 = Singleton<Ruler>.Instance.CreateRulerEndpoint (position + mainCameraTransform.right, RulerEndpoint.Type.Cone);
			point2 = Singleton<Ruler>.Instance.CreateRulerEndpoint (position - mainCameraTransform.right, RulerEndpoint.Type.Cone);

			point1.transform.LookAt (point2.transform.position);
			point2.transform.LookAt (point1.transform.position);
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
			// With touch input the screen position is shifted by fingerDragOffset before the ray
			// is built, so the ray does not start at the exact touch point.
			if (Input.touchCount > 0)
			{
				mousePos += fingerDragOffset;
			}

			Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(mousePos);
			DragByRay(ray, selectedForDrag);
		}
		
		if (Input.GetMouseButtonUp(0))
		{
			selectedForDrag = null;
		}
	}

	public void DragByRay (Ray ray, RulerEndpoint point)
	{
		Vector3 normal;
		Vector3 hit;
		bool backFacing;
		if (UnityHelpers.Raycast (ray, out hit, out normal, out backFacing, UnityHelpers.Camera3d.farClipPlane, layerOther))
		{
			if (sendStatisticsOnMove)
			{
				sendStatisticsOnMove = false;
				Statistics.AddStat(vim.StatActionType.AngleFinished, "type", "Laser");
			}

			// A back-face hit flips the normal so that it points toward the side the ray came
			// from; the second endpoint is then cast away from the surface, not into it.
			if (backFacing)
			{
				normal = -normal;
			}

			point.transform.position = hit;
			point.Enable (RulerEndpoint.Type.Cone);

			RulerEndpoint ep2 = (point == point1 ? point2 : point1);
			// The other endpoint's ray starts 0.01 units off the surface along the normal, so it
			// does not at once hit the surface it leaves.
			PositionDestinationRulerEndpoint (ep2, hit + normal * 0.01f, normal);

			point.transform.LookAt (ep2.transform.position);
		}
	}

	private void PositionDestinationRulerEndpoint (RulerEndpoint point, Vector3 origin, Vector3 direction)
	{
		Ray ray = new Ray ( origin, direction);
		Vector3 hit;
		// infinityDistance is true when the normal ray hits nothing within the camera's far clip
		// plane.
		infinityDistance = !(UnityHelpers.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, layerOther));
		if (!infinityDistance)
		{
			point.transform.position = hit;
			point.Enable (RulerEndpoint.Type.Cone);
		}
		else
		{
			// With no hit, the endpoint is placed 2.99 units along the normal and shown as a
			// LongCone, which marks an open-ended measurement.
			point.transform.position = origin + direction.normalized * 2.99f;
			point.Enable (RulerEndpoint.Type.LongCone);
		}

		point.transform.LookAt (origin);
	}
}
