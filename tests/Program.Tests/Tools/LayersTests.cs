using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// Job 14 through the start with the demo project open in 3D: the menu's objects button lists the project's layers
	// in the right panel, a layer's eye button hides its objects and its title lists them; the rooms button lists the
	// project's rooms.
	[Collection("PlayerLoop")]
	public class LayersTests
	{
		// The rows a window shows: the active children of its scroll view, top to bottom, as named when shown.
		internal static string[] Rows(string window)
		{
			var scrollView = (Component)CloudStart.Get(CloudStart.Instance(window), "scrollView");
			return scrollView.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf)
				.OrderBy(t => t.GetComponent<iGUI.iGUIElement>().positionAndSize.y).Select(t => t.name).ToArray();
		}

		internal static Transform Row(string window, string name)
		{
			var scrollView = (Component)CloudStart.Get(CloudStart.Instance(window), "scrollView");
			return scrollView.transform.Cast<Transform>().Single(t => t.gameObject.activeSelf && t.name == name);
		}

		static object RightPanelChild()
		{
			return CloudStart.Get(CloudStart.Instance("ui.screens.RightPanel"), "Child");
		}

		static string HitName(Ray ray)
		{
			SceneBuilder2.RaycastHitObj hit;
			Assert.True(SceneBuilder2.Instance.Raycast(ray, out hit, 100f));
			return ((SceneBuilder2.Obj)hit.obj).GetColliderDef().name;
		}

		[Fact]
		public void HidingALayerHidesItsObjects()
		{
			using (DemoStart.Open())
			{
				DemoStart.Click("ui.screens.MainMenu", "objects");
				Assert.Equal(new[] { "layer_Floors", "layer_Walls" }, Rows("layers.LayersWindow"));	// the rooms have their own window

				// with the panel open (the mouse at their places): the main toolbar's map button opens the map; the layers'
				// close closes the panel
				System.Func<string, string, iGUI.iGUIElement> element = (screen, name) => (iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance(screen), name);
				CloudStart.ClickAt(element("ui.screens.MainToolbar", "mapMode"));
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				CloudStart.ClickAt(element("iGUIMinimap", "minimizeButton"));
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				DemoStart.Click("ui.screens.MainMenu", "objects");
				Assert.False(ui.screens.RightPanel.Instance.Minimized);
				CloudStart.ClickAt(element("layers.LayersWindow", "closeWindowButton"));
				Assert.True(ui.screens.RightPanel.Instance.Minimized);
				DemoStart.Click("ui.screens.MainMenu", "objects");

				// through the upper north wall, from outside: the wall, then (the walls hidden) the room behind it
				var ray = new Ray(new Vector3(0, 4.4f, 10), Vector3.back);
				Assert.Equal("Wall North L2", HitName(ray));
				var walls = Row("layers.LayersWindow", "layer_Walls").GetComponent<layers.LayerElement>();
				CloudStart.Click(walls.visibilityButton);

				Assert.False(aux.Singleton<LayersTable>.Instance.layersStates[1].Visible);
				Assert.Equal(1, walls.visibilityButton.CurrentState);	// the eye shows the layer hidden
				Assert.Equal(new[] { "Wall North L1", "Wall South L1", "Wall North L2" },
					SceneBuilder2.Instance.GetAllObjects().Where(o => !o.enabled).Select(o => o.def.name).ToArray());
				Assert.Equal("Meeting 201", HitName(ray));

				// the layer's title lists its objects in the layer items window
				CloudStart.Click(walls.titleButton);
				Assert.Same(CloudStart.Instance("layers.LayerItemsWindow"), RightPanelChild());
				Assert.Equal(new[] { "item_Wall North L1", "item_Wall North L2", "item_Wall South L1" }, Rows("layers.LayerItemsWindow"));
			}
		}

		[Fact]
		public void TheRoomsButtonListsTheProjectsRooms()
		{
			using (DemoStart.Open())
			{
				DemoStart.Click("ui.screens.MainMenu", "rooms");
				Assert.Same(CloudStart.Instance("layers.RoomsWindow"), RightPanelChild());
				Assert.Equal(new[] { "item_Meeting 201", "item_Office 101" }, Rows("layers.RoomsWindow"));
			}
		}
	}
}
