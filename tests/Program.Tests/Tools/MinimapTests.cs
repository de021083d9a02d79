/*
 * Opens the minimap from the scene screen with the demo project loaded, using simulated mouse and
 * key input. A click is a press and a release, each followed by one frame. A click on a named
 * element also runs five more frames, so a screen switch has time to finish. The first test leaves
 * the map three ways and checks that the camera rig moved across the ground only. The second
 * checks the level rows, level selection with its clipping height, zoom, and the panel toggle.
 */
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The minimap through the start with the demo project open in 3D: the toolbar's map button opens the minimap screen
	// (MAP_SCREEN), and leaving it closes the minimap again.
	[Collection("PlayerLoop")]
	public class MinimapTests
	{
		// A click of the left button at a point of the screen (pixels, y up); the Unity stand-in sends its GUI events.
		static void ClickAt(Vector2 at)
		{
			Input.mousePosition = at;
			Input.HostPress(KeyCode.Mouse0);
			// The frame between press and release lets the GUI see them as two separate events.
			PlayerLoopHost.Run(1);
			Input.HostRelease(KeyCode.Mouse0);
			PlayerLoopHost.Run(1);
		}

		// A click at a screen's element's place.
		static void ClickAt(string screen, string element)
		{
			// Looks up the element on the screen's instance and clicks at its place on screen.
			ClickAt(Program.Tests.Galleries.ScreenshotsTests.At((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance(screen), element)));
			PlayerLoopHost.Run(5);
		}

		// The map is left by its own button, by Escape, and by a double click on the map, which moves the camera to the
		// place clicked (at the camera's height).
		[Fact]
		public void TheMapButtonOpensTheMinimapWhichItsButtonEscapeOrADoubleClickLeave()
		{
			using (DemoStart.Open())
			{
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Assert.True(SceneBuilder2.Instance.IsSceneLoaded);
				var minimap = CloudStart.Instance("iGUIMinimap");

				ClickAt("ui.screens.MainToolbar", "mapMode");
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				// The minimap's Minimized field is read by name from its instance and must be
				// false while the map is shown.
				Assert.False((bool)CloudStart.Get(minimap, "Minimized"));
				ClickAt("iGUIMinimap", "minimizeButton");
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Assert.True((bool)CloudStart.Get(minimap, "Minimized"));

				ClickAt("ui.screens.MainToolbar", "mapMode");
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				// Escape is pressed through CloudStart, and five frames give the screen time to
				// switch.
				CloudStart.Press(KeyCode.Escape);
				PlayerLoopHost.Run(5);
				Assert.Equal("SCENE_SCREEN", CloudStart.State);

				var rig = GameObject.Find("InteractiveCamera").transform;
				// The rig's position is kept to compare after the double click on the map.
				var before = rig.position;
				ClickAt("ui.screens.MainToolbar", "mapMode");
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				// The point is 150 pixels left of the screen's centre, on the map.
				var at = new Vector2(Screen.width / 2 - 150, Screen.height / 2);
				ClickAt(at);
				// Two clicks in a row make the double click that moves the camera and leaves the
				// map.
				ClickAt(at);
				PlayerLoopHost.Run(5);
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Assert.True(Vector3.Distance(rig.position, before) > 1f, rig.position + " from " + before);
				// The rig's height must match its old height to two decimals, so it moved across
				// the ground only.
				Assert.Equal(before.y, rig.position.y, 2);
			}
		}

		// The minimap's right panel lists the demo project's levels (sceneDef.levels), highest first, one under another;
		// clicking a level's row selects it and cuts the map at its elevation (SceneBuilder2's map clipping, reached over
		// 0.4 s); the zoom buttons make the map's view smaller (in) and larger (out); the panel's toggle folds and unfolds it.
		// All with the mouse at the elements' places.
		[Fact]
		public void TheMinimapListsTheLevelsSwitchesLevelAndZooms()
		{
			using (DemoStart.Open())
			{
				ClickAt("ui.screens.MainToolbar", "mapMode");
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				var minimap = CloudStart.Instance("iGUIMinimap");
				// The level rows are read from the minimap's private levels list, in the order the
				// panel holds them.
				var rows = ((System.Collections.Generic.List<LevelElement>)CloudStart.Get(minimap, "levels")).ToArray();
				Assert.Equal(new[] { "Level 2", "Level 1" }, rows.Select(r => ((iGUI.iGUILabel)CloudStart.Get(r, "labelName")).label.text));
				Assert.All(rows, r => Assert.True(r.gameObject.activeInHierarchy));
				var buttons = rows.Select(r => (iGUI.iGUIElement)CloudStart.Get(r, "areaButton")).ToArray();
				// Level 2's button ends at or above where Level 1's begins, so the rows do not
				// overlap.
				Assert.True(buttons[0].getAbsoluteRect().yMax <= buttons[1].getAbsoluteRect().yMin);	// Level 2 above Level 1

				ClickAt(Program.Tests.Galleries.ScreenshotsTests.At(buttons[0]));
				// Forty frames give the clipping its time to reach the level's height.
				PlayerLoopHost.Run(40);
				var controller = aux.Singleton<MinimapController>.Instance;
				Assert.Same(rows[0].level, controller.SelectedLevel);
				// The clipping height is compared to three decimals.
				Assert.Equal(3.02f, SceneBuilder2.Instance.MapClippingLevel, 3);

				var camera = (Camera)CloudStart.Get(controller, "MainCamera");
				float size = camera.orthographicSize;
				ClickAt("iGUIMinimap", "zoomInButton");
				Assert.True(camera.orthographicSize < size, camera.orthographicSize + " after " + size);
				ClickAt("iGUIMinimap", "zoomOutButton");
				// Zooming in then out returns the camera to exactly its old size, so the two steps
				// are equal and opposite.
				Assert.Equal(size, camera.orthographicSize);

				// the panel's toggle folds it (its rows with it: a click at Level 1's row picks nothing) and unfolds it
				ClickAt("iGUIMinimap", "panelToggle");
				Assert.False(((iGUIMinimap)minimap).IsRightPanelOpen());
				// With the panel folded, a click where Level 1's row was picks nothing, so Level 2
				// stays selected.
				ClickAt(Program.Tests.Galleries.ScreenshotsTests.At(buttons[1]));
				PlayerLoopHost.Run(40);
				Assert.Same(rows[0].level, controller.SelectedLevel);
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				ClickAt("iGUIMinimap", "panelToggle");
				Assert.True(((iGUIMinimap)minimap).IsRightPanelOpen());
				ClickAt(Program.Tests.Galleries.ScreenshotsTests.At(buttons[1]));
				PlayerLoopHost.Run(40);
				// Unfolded again, the same click selects Level 1.
				Assert.Same(rows[1].level, controller.SelectedLevel);
			}
		}
	}
}
