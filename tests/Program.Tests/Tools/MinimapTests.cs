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
		[Fact]
		public void TheMapButtonOpensTheMinimapOverTheDemoScene()
		{
			using (DemoStart.Open())
			{
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Assert.True(SceneBuilder2.Instance.IsSceneLoaded);
				var minimap = CloudStart.Instance("iGUIMinimap");

				DemoStart.Click("ui.screens.MainToolbar", "mapMode");

				Assert.Equal("MAP_SCREEN", CloudStart.State);
				Assert.False((bool)CloudStart.Get(minimap, "Minimized"));

				aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
				UnityEngine.PlayerLoopHost.Run(5);
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Assert.True((bool)CloudStart.Get(minimap, "Minimized"));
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
			}
		}
	}
}
