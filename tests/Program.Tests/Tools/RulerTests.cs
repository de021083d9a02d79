using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// Job 13 through the start with the demo project open in 3D: the toolbar's ruler button opens the ruler window
	// (RULER_SCREEN) and switches the ruler on in its normals mode: two end points placed in the view, its label
	// showing the distance between them.
	[Collection("PlayerLoop")]
	public class RulerTests
	{
		[Fact]
		public void TheRulerButtonPutsARulerInTheViewThatShowsItsLength()
		{
			using (DemoStart.Open())
			{
				DemoStart.Click("ui.screens.MainToolbar", "rullerMode");
				PlayerLoopHost.Run(2);
				Assert.Equal("RULER_SCREEN", CloudStart.State);
				var ruler = aux.Singleton<Ruler>.Instance;
				Assert.Equal(Ruler.Mode.NORMALS, ruler.currentMode);

				PlayerLoopHost.Run(2);
				var data = CloudStart.Get(ruler, "data");
				var p1 = ((RulerEndpoint)CloudStart.Get(data, "point1")).transform.position;
				var p2 = ((RulerEndpoint)CloudStart.Get(data, "point2")).transform.position;
				var label = (iGUI.iGUILabel)CloudStart.Get(ruler, "sceneLabel");
				Assert.Equal(Ruler.GetDistanceText((p1 - p2).magnitude, Ruler.LabelMode.RULER), label.label.text);
				Assert.True((p1 - p2).magnitude > 0.01f);
			}
		}
	}
}
