/*
 * Tests the section box and the plane cut by clicking and dragging in the view, then checks the
 * gizmo's transform, SceneBuilder2's clipping flags, the shader globals and what a raycast through
 * SceneBuilder2 hits. Picked and Drag serve both tests. Picked returns the name and hit point in
 * one string, so a single assert compares both, and it returns null when nothing lies within 100
 * units. With a zero offset and two clicks, Drag acts as a double click.
 */
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The section box through the start with the demo project open in 3D (navigation mode Revit), the main menu's section cut
	// button pressed: the section cut screen's box mode puts a box around what the view's centre shows, and the box,
	// scaled with the mouse, clips the scene to it (SceneBuilder2's clipping box: what the renderer and the picking are
	// told); in plane mode a double click on the model moves the cut onto the clicked face.
	[Collection("PlayerLoop")]
	public class SectionBoxTests
	{
		// What a pick finds first, and where, the section tools' gizmos left out (as the tools pick the scene).
		static string Picked(Ray ray)
		{
			SceneBuilder2.RaycastHitObj hit;
			// The mask sets the sectionCut and markers layer bits, and its complement passed to
			// the raycast keeps those gizmos from blocking the pick.
			int gizmos = (1 << LayerMask.NameToLayer("sectionCut")) | (1 << LayerMask.NameToLayer("markers"));
			if (!SceneBuilder2.Instance.Raycast(ray, out hit, 100f, ~gizmos))
				return null;
			// The point is formatted by Vector3's default ToString with one decimal per axis,
			// which is the form of the expected strings, e.g. (2.0, 5.8, 1.0).
			return ((SceneBuilder2.Obj)hit.obj).GetColliderDef().name + " " + hit.point;
		}

		// The left button pressed at a screen point, the mouse moved by an offset and the button released, clicks times.
		static void Drag(Vector3 from, Vector3 by, int clicks = 1)
		{
			Input.mousePosition = from;
			PlayerLoopHost.Run(1);
			for (int i = 0; i < clicks; i++)
			{
				Input.HostPress(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
				// The mouse moves while the button is held, and two frames pass before the release
				// so the drag is seen.
				Input.mousePosition += by;
				PlayerLoopHost.Run(2);
				Input.HostRelease(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
			}
		}

		[Fact]
		public void TheSectionBoxScaledDownClipsTheSceneToIt()
		{
			using (DemoStart.Open(navigationMode: settings.NavigationModeEnum.Revit))
			{
				var builder = SceneBuilder2.Instance;
				LayersTests.Menu("sectionCut");
				var toggle = ((Component)CloudStart.Get(CloudStart.Instance("SectionCutScreen"), "togglePlaneCube")).GetComponent<iGUI.iGUIElement>();
				CloudStart.ClickAt(toggle);	// the plane / box toggle, with the mouse at it
				var box = aux.Singleton<SectionCube>.Instance;
				Assert.True(box.IsActive() && !aux.Singleton<SectionCut>.Instance.IsActive());
				var cube = (Transform)CloudStart.Get(box, "cubeTransform");	// around Office 101's west face (x -4.8), 8 wide
				Assert.False(builder.Clipping);
				// Before any clipping, the downward ray at x 2 hits Meeting 201 at height 5.8.
				Assert.Equal("Meeting 201 (2.0, 5.8, 1.0)", Picked(new Ray(new Vector3(2, 10, 1), Vector3.down)));

				// the scale-all mode, the box dragged from 100 pixels right of its centre 60 pixels towards it
				CloudStart.ClickAt(((Component)CloudStart.Get(box, "scaleAllMode")).GetComponent<iGUI.iGUIElement>());
				Assert.True(((ui.common.ToggleButton2)CloudStart.Get(box, "scaleAllMode")).IsOn);
				// Dragging toward the centre shrinks the box, and the assert below only bounds the
				// new width between 1 and 6, down from 8.
				Drag(new Vector3(Screen.width / 2f + 100, Screen.height / 2f, 0), new Vector3(-60, 0, 0));
				Assert.True(cube.localScale.x < 6 && cube.localScale.x > 1, cube.localScale.ToString());
				Assert.True(builder.Clipping && builder.IsSectionClipping && builder.IsClippingCube);
				Assert.Equal(1f, Shader.GetGlobalFloat("_IsCubeCut"));
				// For a box centred at x c with width w, _ClipD1 is -(c + w/2) and _ClipD2 is c -
				// w/2. For example, c -4.8 and w 4 give 2.8 and -6.8. The 3 is the number of
				// decimal places compared.
				Assert.Equal(-(cube.position.x + cube.localScale.x / 2), Shader.GetGlobalFloat("_ClipD1"), 3);	// its east face
				Assert.Equal(cube.position.x - cube.localScale.x / 2, Shader.GetGlobalFloat("_ClipD2"), 3);	// its west face
				// outside the box nothing is picked; inside it, below its top, Meeting 201's floor under the roof cut away
				Assert.Null(Picked(new Ray(new Vector3(2, 10, 1), Vector3.down)));
				Assert.Equal("Meeting 201 (-4.0, 3.0, 1.0)", Picked(new Ray(new Vector3(-4, 10, 1), Vector3.down)));

				// the toggle again: back to the plane
				CloudStart.ClickAt(toggle);
				Assert.True(aux.Singleton<SectionCut>.Instance.IsActive() && !box.IsActive());
			}
		}

		[Fact]
		public void ADoubleClickOnTheModelMovesTheCutThere()
		{
			using (DemoStart.Open(navigationMode: settings.NavigationModeEnum.Revit))
			{
				var builder = SceneBuilder2.Instance;
				LayersTests.Menu("sectionCut");
				var cutTransform = (Transform)CloudStart.Get(aux.Singleton<SectionCut>.Instance, "cutTransform");
				var mouse = new Vector3(Screen.width / 2f, Screen.height / 2f - 20, 0);
				var ray = aux.UnityHelpers.Camera3d.ScreenPointToRay(mouse);
				// Twenty pixels below the centre, the pick hits Office 101's west face at x -4.8.
				Assert.Equal("Office 101 (-4.8, 1.5, 0.0)", Picked(ray));

				// A zero-offset drag done twice is the double click.
				Drag(mouse, Vector3.zero, 2);
				// the cut on the clicked face, 0.01 in front of it, facing the view; the scene cut 0.01 behind that
				Assert.Equal(-4.81f, cutTransform.position.x, 3);
				// A near-zero cross product between the ray's direction and the offset from its
				// origin means the cut's centre lies on the clicked ray.
				Assert.True(Vector3.Cross(ray.direction, cutTransform.position - ray.origin).magnitude < 0.01f, cutTransform.position.ToString());
				Assert.True(Vector3.Angle(Vector3.left, cutTransform.forward) < 0.01f, cutTransform.forward.ToString());
				Assert.True(builder.Clipping && builder.IsSectionClipping && !builder.IsClippingCube);
				Assert.Equal(-1f, Shader.GetGlobalFloat("_ClipA1"), 3);
				// The clip value is -4.79, against the gizmo's -4.81, which is a 0.02 offset.
				Assert.Equal(-4.79f, Shader.GetGlobalFloat("_ClipD1"), 3);
				// the same pick now passes the cut-away face and finds the office's east wall
				Assert.Equal("Office 101 (4.8, 1.2, 0.0)", Picked(ray));
			}
		}
	}
}
