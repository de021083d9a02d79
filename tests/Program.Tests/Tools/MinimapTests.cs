using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// Job 11 through the start with the demo project open in 3D: the toolbar's map button opens the minimap screen
	// (MAP_SCREEN), and leaving it closes the minimap again.
	[Collection("PlayerLoop")]
	public class MinimapTests
	{
		static void Press(KeyCode key)
		{
			Input.HostPress(key);
			PlayerLoopHost.Run(1);
			Input.HostRelease(key);
			PlayerLoopHost.Run(1);
		}

		// A click of the left button at a point of the screen (pixels, y up); the Unity stand-in sends its GUI events.
		static void ClickAt(Vector2 at)
		{
			Input.mousePosition = at;
			Input.HostPress(KeyCode.Mouse0);
			PlayerLoopHost.Run(1);
			Input.HostRelease(KeyCode.Mouse0);
			PlayerLoopHost.Run(1);
		}

		// A click at a screen's element's place.
		static void ClickAt(string screen, string element)
		{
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
				Assert.False((bool)CloudStart.Get(minimap, "Minimized"));
				ClickAt("iGUIMinimap", "minimizeButton");
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Assert.True((bool)CloudStart.Get(minimap, "Minimized"));

				DemoStart.Click("ui.screens.MainToolbar", "mapMode");
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				Press(KeyCode.Escape);
				PlayerLoopHost.Run(5);
				Assert.Equal("SCENE_SCREEN", CloudStart.State);

				var rig = GameObject.Find("InteractiveCamera").transform;
				var before = rig.position;
				DemoStart.Click("ui.screens.MainToolbar", "mapMode");
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				var at = new Vector2(Screen.width / 2 - 150, Screen.height / 2);
				ClickAt(at);
				ClickAt(at);
				PlayerLoopHost.Run(5);
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Assert.True(Vector3.Distance(rig.position, before) > 1f, rig.position + " from " + before);
				Assert.Equal(before.y, rig.position.y, 2);
			}
		}

		// The minimap's right panel lists the demo project's levels (sceneDef.levels), highest first; clicking a level
		// selects it and cuts the map at its elevation (SceneBuilder2's map clipping, reached over 0.4 s); the zoom
		// buttons make the map's view smaller (in) and larger (out).
		[Fact]
		public void TheMinimapListsTheLevelsSwitchesLevelAndZooms()
		{
			using (DemoStart.Open())
			{
				DemoStart.Click("ui.screens.MainToolbar", "mapMode");
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				var minimap = CloudStart.Instance("iGUIMinimap");
				var rows = ((System.Collections.Generic.List<LevelElement>)CloudStart.Get(minimap, "levels")).ToArray();
				Assert.Equal(new[] { "Level 2", "Level 1" }, rows.Select(r => ((iGUI.iGUILabel)CloudStart.Get(r, "labelName")).label.text));
				Assert.All(rows, r => Assert.True(r.gameObject.activeInHierarchy));

				((iGUI.iGUIButton)CloudStart.Get(rows[0], "areaButton")).click();
				PlayerLoopHost.Run(40);
				var controller = aux.Singleton<MinimapController>.Instance;
				Assert.Same(rows[0].level, controller.SelectedLevel);
				Assert.Equal(3.02f, SceneBuilder2.Instance.MapClippingLevel, 3);

				var camera = (Camera)CloudStart.Get(controller, "MainCamera");
				float size = camera.orthographicSize;
				((iGUI.iGUIButton)CloudStart.Get(minimap, "zoomInButton")).click();
				Assert.True(camera.orthographicSize < size, camera.orthographicSize + " after " + size);
				((iGUI.iGUIButton)CloudStart.Get(minimap, "zoomOutButton")).click();
				Assert.Equal(size, camera.orthographicSize);

				// the panel's toggle closes and opens it
				var toggle = (iGUI.iGUIButton)CloudStart.Get(minimap, "panelToggle");
				toggle.click();
				Assert.False(((iGUIMinimap)minimap).IsRightPanelOpen());
				toggle.click();
				Assert.True(((iGUIMinimap)minimap).IsRightPanelOpen());
			}
		}
	}
}
