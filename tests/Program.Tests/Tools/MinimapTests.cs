using Program.Tests.Cloud;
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
	}
}
