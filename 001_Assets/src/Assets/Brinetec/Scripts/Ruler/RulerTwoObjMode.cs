/*
 * Measures the shortest distance between two scene objects picked with double clicks. A mouse
 * press within delta seconds of the stored press time raycasts the scene: the first object hit
 * becomes obj1 and a different later one becomes obj2, both highlighted green. Once both are set,
 * CalculateDistance runs as a coroutine that steps through TrianlgesHelper.MesureDistance one
 * block per frame, updates progressGui and finally places sphere endpoints at the closest pair.
 * Cancelling or disabling the mode sets cancel, which the coroutine checks after each block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using CompleteBuildingInterop;
using SimpleJSON;
using UnityEngine;

public class RulerTwoObjMode : RulerModeBase
{
	[SerializeField]
	private RulerProgressGUI progressGui;

	private SceneBuilder2.ObjectColliderMem obj1, obj2;
	private bool cancel;
	private float delta = 0.3f;
	private DateTime lastClick = new DateTime();
	
	private void Awake()
	{
		progressGui.onCancel += HandleCancelProgress;
	}

	public override void OnEnabled ()
	{
		base.OnEnabled ();

		obj1 = null;
		Singleton<Ruler>.Instance.DestroyRulerEndpoint (point1);
		point1 = null;

		obj2 = null;
		Singleton<Ruler>.Instance.DestroyRulerEndpoint (point2);
		point2 = null;

		Singleton<ObjectHighlighter>.Instance.RemoveHighlighting ();

	}

	public override void Tick ()
	{
		TwoObjModeUpdate ();
	}
	
	public override void OnDisabled ()
	{
		obj1 = null;
		obj2 = null;
		Singleton<ObjectHighlighter>.Instance.RemoveHighlighting ();

		HandleCancelProgress();
	}
	
	private void TwoObjModeUpdate ()
	{
		if (obj1 != null && obj2 != null) // calculating
		{
			return;
		}
		
		if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
		{
			
			// Only a press within delta (0.3 s) of the stored time selects. A slower press only
			// stores its time, and a press that selects leaves the stored time unchanged.
			double delta = (DateTime.Now - lastClick).TotalSeconds;
			
			if (delta < this.delta)
			{
				Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.Camera3dMousePosition);
				SceneBuilder2.RaycastHitObj outHit;
				
				
				if (SceneBuilder2.Instance.Raycast (ray, out outHit))
				{
					SceneBuilder2.ObjectColliderMem hitObj = outHit.obj as SceneBuilder2.ObjectColliderMem;
					if (hitObj != null)
					{
						if (obj1 == null)
						{
							obj1 = hitObj;
							
							Singleton<ObjectHighlighter>.Instance.HighLightObject(obj1, Color.green);
						}
						
						// obj2 must differ from obj1, so on the press that sets obj1 this check
						// fails for the same hit, and a second object is still needed.
						if (obj2 == null && obj1 != hitObj)
						{
							obj2 = hitObj;

							Singleton<ObjectHighlighter>.Instance.HighLightObjects(
								new List<SceneBuilder2.ObjectColliderMem>{obj1, obj2},
								 new List<Color>{Color.green, Color.green});
						}
					}
				}
				
				if (obj1 != null && obj2 != null)
				{
					if (sendStatisticsOnMove)
					{
						sendStatisticsOnMove = false;
						Statistics.AddStat(vim.StatActionType.AngleFinished, "type", "Objects");
					}

					StartCoroutine(CalculateDistance());
				}
			}else
			{
				lastClick = DateTime.Now;
			}
		}
	}

	private void HandleCancelProgress()
	{
		cancel = true;
	}

	private IEnumerator CalculateDistance ()
	{
		// Waits for one frame end before starting; cancel is reset only after that wait.
		yield return new WaitForEndOfFrame();

		cancel = false;
		progressGui.Visible = true;
		progressGui.SetProgress(0f);

		var process = TrianlgesHelper.MesureDistance( obj1, obj2);
		TrianlgesHelper.Output output = new TrianlgesHelper.Output();
		// Each step runs a block of about a million pair tests. This loop then waits for the end
		// of the frame, checks cancel, and copies the latest best result and its progress.
		foreach (var iteration in process)
		{
			yield return new WaitForEndOfFrame();
			
			if (cancel)
			{
				obj1 = null;
				obj2 = null;
				Singleton<ObjectHighlighter>.Instance.RemoveHighlighting ();

				ExitFromProgressGui();
				yield break;
			}

			output = iteration;
			progressGui.SetProgress(output.progress);
		}
		ExitFromProgressGui();

		// Existing endpoints are reused. Clearing obj1 and obj2 afterwards lets the next double
		// click start a new measurement.
		if (point1 == null)
		{
			point1 = Singleton<Ruler>.Instance.CreateRulerEndpoint (output.minPoint1, RulerEndpoint.Type.Sphere);
		}
		else
		{
			point1.transform.position = output.minPoint1;
		}
		
		if (point2 == null)
		{
			point2 = Singleton<Ruler>.Instance.CreateRulerEndpoint (output.minPoint2, RulerEndpoint.Type.Sphere);
		}else
		{
			point2.transform.position = output.minPoint2;
		}
		
		obj1 = null;
		obj2 = null;
	}

	private void ExitFromProgressGui()
	{
		progressGui.Visible = false;
		SceneBuilder2.Instance.renderDisableScreenshotRequest();
	}
}
