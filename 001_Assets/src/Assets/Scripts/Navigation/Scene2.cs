/*
 * A concrete scene that advances SceneBuilder2 every frame and turns clicks into picks of scene
 * objects and markers. Update updates SceneBuilder2 before the base class handles input. A single
 * interaction casts a ray from the camera, or from the VR controller, and compares SceneBuilder2's
 * nearest object with the nearest collider on the "markers" layer. It forwards a picked marker to
 * Markers2, then clears any selection. A double interaction goes to the issue tracker, the ruler
 * or the section cut, and otherwise toggles object selection and the tooltip.
 * renderScreenShotRequest puts the screenshot off until the end of the frame.
 */
using System.Collections;
using UnityEngine;
using aux;
using application.logic;
using ui.screens;
using vim;
using layers;
using Vector3 = UnityEngine.Vector3;
using Marker = overrides.Marker;

public class Scene2: Scene
{
	protected override void Update()
	{
		UpdateSceneBuilder();
		base.Update();
	}

	private void UpdateSceneBuilder()
	{
		// Nothing is updated until a SceneBuilder2 instance exists and is opened.
		if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
			return;

		SceneBuilder2.Instance.Update();

	}

	public override void InteractWithScene(Vector3 position)
	{
		if (UnityHelpers.Camera3d == null)
			return;

		// A single interaction acts only on the scene and map screens, and not while the ruler is
		// active.
		if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN &&
		   Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MAP_SCREEN)
		   return;

		if (Singleton<Ruler>.Instance.IsActive())
		    return;

		Ray ray;
		ray = UnityHelpers.Camera3d.ScreenPointToRay(position);

		// In VR the controller ray replaces the mouse ray, so the position argument no longer
		// affects the pick.
		if (VRManager.VRActive)
			ray = Singleton<VRManager>.Instance.RayCast();

		//scene obj
		float distOb;
		// When nothing is hit, getObject reports float.MaxValue as the distance, so any marker hit
		// is nearer.
		var obj = getObject(ray, out distOb);

		//markers
		int idx = LayerMask.NameToLayer("markers");
		RaycastHit hit;
		GameObject aux2 = null;
		float distMarker = float.MaxValue;
		// 1 << idx builds a mask that holds only the markers layer, and the ray is limited to the
		// camera's far clip plane.
		if (Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << idx))
		{
			aux2 = hit.collider.gameObject;
			distMarker = hit.distance;
		}
		object pickableObj = null;

		// The nearer hit wins: a marker at 4.0 beats an object at 7.5. Because the comparison is
		// strict, equal distances go to the scene object.
		if (obj != null && aux2!= null)
			   pickableObj = distMarker < distOb ? aux2 : obj;

		if (obj == null && aux2 != null)
			pickableObj = aux2;
		else if (obj != null && aux2 == null)
			pickableObj = obj;


		// Only a picked GameObject that carries a Marker component is forwarded to Markers2.
		var gObjBefore = pickableObj as GameObject;
		if (gObjBefore != null)
		{
			Marker marker = gObjBefore.GetComponent<Marker>();
			if (marker != null)
			{
				Singleton<Markers2>.Instance.OnMarkerMouseDown(marker);
			}
		}

		//unselect
		if (Singleton<ToolTip>.Instance.IsActive || Singleton<LayerItemsWindow>.Instance.HasSelectedItem() || Singleton<LayersWindow>.Instance.HasSelectedItem())
		{
			// Every click that passes the early checks reaches this point, so a single click
			// always clears the tooltip and list selections, whether or not something was picked.
			if (!Singleton<ToolTip>.Instance.IsActive)
			{
				Singleton<ToolTip>.Instance.BacklightObject(null, false);
			}
			LayerItemsTransparator.RestoreTransparency();
			Singleton<LayerItemsWindow>.Instance.UnselectCurrentItem();
			Singleton<LayersWindow>.Instance.UnselectCurrentItem();
		   Singleton<ToolTip>.Instance.BacklightObject(null, false);
			Singleton<ToolTip>.Instance.IsActive = false;
		}

	}

	protected override void InteractWithSceneDoubleClick(Vector3 position)
	{
		if (UnityHelpers.Camera3d == null)
			return;

		// A double interaction is accepted on the scene, ruler and section-cut screens.
		var state = Singleton<FeaturesController>.Instance.CurrentState;
		if (state != ScreensEnum.SCENE_SCREEN && state != ScreensEnum.RULER_SCREEN &&
			state != ScreensEnum.SECTION_CUT)
			return;

		Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(position);

		if (VRManager.VRActive)
			ray = Singleton<VRManager>.Instance.RayCast();

		float dist;
      // sceneObject is null when nothing was hit or when the hit is not a SceneBuilder2.Obj.
      var obj = getObject(ray, out dist);
      var sceneObject = obj as SceneBuilder2.Obj;

  		var issueTrackerVisible = Singleton<IssueTrackerScreen>.Instance.Visible;

		// A visible issue tracker takes priority over the ruler, cut and cube modes: the double
		// click only toggles its full-screen state.
		if (issueTrackerVisible)
		{
			Singleton<SceneScreen>.Instance.ToggleIssueTrackerFullScreen();
			return;
		}

      if (Singleton<Ruler>.Instance.IsActive()) {
          Singleton<Ruler>.Instance.TryRepositionRulerInNormalsMode(ray);
          return;
      }

      if (Singleton<SectionCut>.Instance.IsActive()) {
          Singleton<SectionCut>.Instance.TryRepositoinCut(position);
          return;
      }

      // While the section cube is active, double clicks do nothing.
      if (Singleton<SectionCube>.Instance.IsActive()) {
          return;
      }

		if (!Singleton<ToolTip>.Instance.IsActive)
		{
			Singleton<LayerItemsWindow>.Instance.SelectItem(sceneObject);
			Singleton<ToolTip>.Instance.SceneObject = sceneObject;
			// IsActive is read again after SceneObject is assigned. Whether the tooltip became
			// active decides between highlighting the object and recording a click stat, or
			// clearing the highlight.
			if (Singleton<ToolTip>.Instance.IsActive)
			{
				Singleton<ToolTip>.Instance.BacklightObject(sceneObject, true);
				Statistics.AddStat(StatActionType.ClickObject, null);
			}
			else
			{
				Singleton<ToolTip>.Instance.BacklightObject(null, false);
			}
		}
		else
		{
			if (!Singleton<ToolTip>.Instance.IsActive)
			{
				Singleton<ToolTip>.Instance.BacklightObject(null, false);
			}
			// When the tooltip is already active, a double click anywhere deselects everything
			// instead of picking.
			LayerItemsTransparator.RestoreTransparency();
			Singleton<LayerItemsWindow>.Instance.UnselectCurrentItem();
			Singleton<LayersWindow>.Instance.UnselectCurrentItem();
		   Singleton<ToolTip>.Instance.BacklightObject(null, false);
			Singleton<ToolTip>.Instance.IsActive = false;
		}
	}

	private IEnumerator renderMakeScreenshot()
	{
		// Waits for the end of the frame so the screenshot is taken after this frame has rendered.
		// Igloo mode and VR skip it.
		yield return new WaitForEndOfFrame();

		if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.IsOpened) 
		{
         if (Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive) {
            yield break;
         }

			if (VRManager.VRActive)
				yield break;


			SceneBuilder2.Instance.renderMakeScreenshot();
		}
	}

	public void renderScreenShotRequest()
	{
		// StartCoroutine needs this component's GameObject to be active, otherwise no screenshot
		// is scheduled.
		StartCoroutine(renderMakeScreenshot());
	}

	/// <summary>
	/// Returns SceneBuilder2's hit object and its distance, or null with float.MaxValue when the
	/// builder is closed or nothing is hit.
	/// </summary>
	private object getObject(Ray ray, out float dist)
	{
		if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened)
		{
			dist = float.MaxValue;
			return null;
		}

		SceneBuilder2.RaycastHitObj selectedObj;
		if (SceneBuilder2.Instance.Raycast(ray, out selectedObj))
		{
			dist = selectedObj.distance;
			return selectedObj.obj;
		}
		dist = float.MaxValue;
		return null;
	}
}
