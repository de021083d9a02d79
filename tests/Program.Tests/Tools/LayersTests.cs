/*
 * Drives the scene screen's layers, rooms and galleries through mouse clicks and checks both the
 * GUI and the model behind it. Helpers look up screens and their fields by name through
 * CloudStart. They read a window's rows from its scroll view and wait for every panel animation to
 * stop before each click. Visible and Opaque read the first two entries of the layers table. Each
 * test runs inside DemoStart.Open. Its steps must keep their order, since each relies on the
 * panels' state the one before left.
 */
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The layers through the start with the demo project open in 3D, with the mouse at each element's middle: the left
	// panel's menu's objects button lists the project's layers in the right panel, a layer's eye button hides its objects,
	// its opacity button makes them transparent, the window's all buttons do so for all, and its title lists them; the
	// rooms button lists the project's rooms, one picked there, its switch hides them; the screenshots button opens
	// their gallery, and the menu reached there the tracks' gallery.
	[Collection("PlayerLoop")]
	public class LayersTests
	{
		// The rows a window shows: the active children of its scroll view, top to bottom, as named when shown.
		internal static string[] Rows(string window)
		{
			// Inactive children are skipped as not shown. Each active child needs an iGUIElement,
			// which gives the y the rows are ordered by.
			var scrollView = (Component)CloudStart.Get(CloudStart.Instance(window), "scrollView");
			return scrollView.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf)
				.OrderBy(t => t.GetComponent<iGUI.iGUIElement>().positionAndSize.y).Select(t => t.name).ToArray();
		}

		internal static Transform Row(string window, string name)
		{
			var scrollView = (Component)CloudStart.Get(CloudStart.Instance(window), "scrollView");
			// Single throws when no active row has the name or more than one does, so a missing or
			// duplicated row fails the test here.
			return scrollView.transform.Cast<Transform>().Single(t => t.gameObject.activeSelf && t.name == name);
		}

		static iGUI.iGUIElement Element(object screen, string name)
		{
			return (iGUI.iGUIElement)CloudStart.Get(screen, name);
		}

		// Once the panels have stopped sliding (a click on a moving button is no click), a click at an element's middle.
		internal static void ClickAt(iGUI.iGUIElement element)
		{
			// Waits up to 3000 for every Animatable to stop; on timeout the message names those
			// still moving.
			Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => !Object.FindObjectsOfType<ui.common.Animatable>().Any(a => a.IsInTheProcessOfAnimation), 3000), "still moving: " + string.Join(", ", Object.FindObjectsOfType<ui.common.Animatable>().Where(a => a.IsInTheProcessOfAnimation).Select(a => a.name)));
			CloudStart.ClickAt(element);
		}

		// The left panel opened by its minimize button (it is minimized), and its menu's button clicked, with the mouse.
		internal static void Menu(string button)
		{
			// Opening the panel with its toggle only works from the minimized state, so it is
			// asserted first.
			Assert.True(ui.screens.LeftPanel.Instance.Minimized);
			ClickAt(Element(ui.screens.LeftPanel.Instance, "minimizeButton"));
			Assert.False(ui.screens.LeftPanel.Instance.Minimized);
			ClickAt(Element(CloudStart.Instance("ui.screens.MainMenu"), button));
		}

		// The left panel's toggle (it is minimized) opens the menu and closes it again, with the mouse.
		internal static void OpenAndCloseTheMenu()
		{
			var toggle = Element(ui.screens.LeftPanel.Instance, "minimizeButton");
			ClickAt(toggle);
			Assert.False(ui.screens.LeftPanel.Instance.Minimized);
			ClickAt(toggle);
			Assert.True(ui.screens.LeftPanel.Instance.Minimized);
		}

		static layers.LayerElement Layer(string name)
		{
			return Row("layers.LayersWindow", name).GetComponent<layers.LayerElement>();
		}

		static bool[] Visible()
		{
			// Index 0 is the floors and index 1 the walls, the same order the assertions' arrays
			// use.
			return aux.Singleton<LayersTable>.Instance.layersStates.Take(2).Select(l => l.Visible).ToArray();	// the floors', the walls'
		}

		static bool[] Opaque()
		{
			// Same two layers, in the same order as Visible.
			return aux.Singleton<LayersTable>.Instance.layersStates.Take(2).Select(l => l.Opaque).ToArray();
		}

		static object RightPanelChild()
		{
			// The right panel's Child is the window it currently shows; several steps compare it
			// with a window's instance.
			return CloudStart.Get(CloudStart.Instance("ui.screens.RightPanel"), "Child");
		}

		static string HitName(Ray ray)
		{
			// The ray must hit within 100 units; the name comes from the hit object's collider
			// definition.
			SceneBuilder2.RaycastHitObj hit;
			Assert.True(SceneBuilder2.Instance.Raycast(ray, out hit, 100f));
			return ((SceneBuilder2.Obj)hit.obj).GetColliderDef().name;
		}

		[Fact]
		public void HidingALayerHidesItsObjects()
		{
			using (DemoStart.Open())
			{
				Menu("objects");
				Assert.Equal(new[] { "layer_Floors", "layer_Walls" }, Rows("layers.LayersWindow"));	// the rooms have their own window
				Assert.True(ui.screens.LeftPanel.Instance.Minimized);	// the right panel opened, the left one closed

				// with the panel open (the mouse at their places): the main toolbar's map button opens the map; the layers'
				// close closes the panel
				System.Func<string, string, iGUI.iGUIElement> element = (screen, name) => (iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance(screen), name);
				// These clicks go straight to CloudStart, without the wait for animations.
				CloudStart.ClickAt(element("ui.screens.MainToolbar", "mapMode"));
				Assert.Equal("MAP_SCREEN", CloudStart.State);
				// The minimap's own minimize button leaves the map for the scene screen.
				CloudStart.ClickAt(element("iGUIMinimap", "minimizeButton"));
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				Menu("objects");
				Assert.False(ui.screens.RightPanel.Instance.Minimized);
				// The layers window's close button also minimizes the right panel.
				ClickAt(element("layers.LayersWindow", "closeWindowButton"));
				Assert.True(ui.screens.RightPanel.Instance.Minimized);
				Menu("objects");
				// the panel minimized by its button and opened again by it: it stays on screen
				var minimize = element("ui.screens.RightPanel", "minimizeButton");
				ClickAt(minimize);
				Assert.True(ui.screens.RightPanel.Instance.Minimized);
				// The panel must stop sliding before its button's place is read, or the centre
				// would be taken mid-move.
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => !ui.screens.RightPanel.Instance.IsInTheProcessOfAnimation, 3000));
				// The minimized panel's button keeps its centre on screen, so the same button can
				// open the panel again.
				Assert.True(new Rect(0, 0, Screen.width, Screen.height).Contains(minimize.getAbsoluteRect().center));
				ClickAt(minimize);
				Assert.False(ui.screens.RightPanel.Instance.Minimized);
				Assert.Same(CloudStart.Instance("layers.LayersWindow"), RightPanelChild());

				// through the upper north wall, from outside: the wall, then (the walls hidden) the room behind it
				var ray = new Ray(new Vector3(0, 4.4f, 10), Vector3.back);
				Assert.Equal("Wall North L2", HitName(ray));
				// Hides the walls, layer index 1.
				ClickAt(Layer("layer_Walls").visibilityButton);

				Assert.False(aux.Singleton<LayersTable>.Instance.layersStates[1].Visible);
				Assert.Equal(1, Layer("layer_Walls").visibilityButton.CurrentState);	// the eye shows the layer hidden
				// The disabled objects are exactly the three walls, in the scene's order; floors
				// and rooms stay enabled.
				Assert.Equal(new[] { "Wall North L1", "Wall South L1", "Wall North L2" },
					SceneBuilder2.Instance.GetAllObjects().Where(o => !o.enabled).Select(o => o.def.name).ToArray());
				// With the walls disabled, the same ray passes through to the room behind them.
				Assert.Equal("Meeting 201", HitName(ray));

				// the floors hidden too, both shown again by their eyes
				ClickAt(Layer("layer_Floors").visibilityButton);
				Assert.Equal(new[] { false, false }, Visible());
				// Each eye toggles its own layer, so a second click on each shows both again.
				ClickAt(Layer("layer_Walls").visibilityButton);
				ClickAt(Layer("layer_Floors").visibilityButton);
				Assert.Equal(new[] { true, true }, Visible());
				// The walls are shown again, so the ray is stopped by the wall once more.
				Assert.Equal("Wall North L2", HitName(ray));
				// both made transparent by their opacity buttons, the walls opaque again; opaque all makes the floors so
				var window = CloudStart.Instance("layers.LayersWindow");
				ClickAt(Layer("layer_Walls").opacityButton);
				ClickAt(Layer("layer_Floors").opacityButton);
				Assert.Equal(new[] { false, false }, Opaque());
				ClickAt(Layer("layer_Walls").opacityButton);
				// The second click on the walls' opacity returns them alone to opaque: floors
				// false, walls true.
				Assert.Equal(new[] { false, true }, Opaque());
				// with the floors transparent, hide all hides both and show all shows them, neither touching their opacity;
				// opaque all makes the floors opaque, transparent all both transparent
				ClickAt(Element(window, "hideAll"));
				Assert.Equal(new[] { false, false }, Visible());
				// Hide all changes visibility only; the floors stay transparent and the walls
				// opaque.
				Assert.Equal(new[] { false, true }, Opaque());
				ClickAt(Element(window, "makeVisibleAll"));
				Assert.Equal(new[] { true, true }, Visible());
				Assert.Equal(new[] { false, true }, Opaque());
				ClickAt(Element(window, "transparencyOffAll"));
				// Opaque all makes both layers opaque and leaves both visible.
				Assert.Equal(new[] { true, true }, Opaque());
				Assert.Equal(new[] { true, true }, Visible());
				ClickAt(Element(window, "transparencyOnAll"));
				Assert.Equal(new[] { false, false }, Opaque());
				ClickAt(Element(window, "transparencyOffAll"));
				Assert.Equal(new[] { true, true }, Opaque());

				// the filters shown by their button (the window widens to the left, on screen with its close), hidden by it again
				var filters = Element(window, "filters");
				var objectsFilters = ((Component)CloudStart.Get(window, "objectsFilters")).GetComponent<iGUI.iGUIElement>();
				ClickAt(filters);
				// The filters' click turns their element on, and the next click turns it off
				// again.
				Assert.True(objectsFilters.enabled);
				var screen = new Rect(0, 0, Screen.width, Screen.height);
				Assert.True(screen.Contains(Element(window, "closeWindowButton").getAbsoluteRect().center));
				Assert.True(screen.Contains(objectsFilters.getAbsoluteRect().center));
				ClickAt(filters);
				Assert.False(objectsFilters.enabled);
				// With the filters hidden, the window's container returns to its narrower width of
				// 256.
				Assert.Equal(256, ((iGUI.iGUIElement)((Component)window).GetComponent<iGUI.iGUIContainer>()).getAbsoluteRect().width);

				// the walls hidden again; the layer's title lists its objects in the layer items window, one picked there
				ClickAt(Layer("layer_Walls").visibilityButton);
				ClickAt(Layer("layer_Walls").titleButton);
				// A layer's title replaces the layers window in the right panel with its items
				// window.
				Assert.Same(CloudStart.Instance("layers.LayerItemsWindow"), RightPanelChild());
				// The rows list each wall of the layer by name, even though the layer is hidden.
				Assert.Equal(new[] { "item_Wall North L1", "item_Wall North L2", "item_Wall South L1" }, Rows("layers.LayerItemsWindow"));
				var items = (layers.LayerItemsWindow)CloudStart.Instance("layers.LayerItemsWindow");
				Assert.False(items.HasSelectedItem());
				ClickAt(Row("layers.LayerItemsWindow", "item_Wall North L2").GetComponent<ItemElement>().titleButton);
				Assert.True(items.HasSelectedItem());

				// back to the layers by the items window's button; with the walls hidden, the close closes the panel (the walls
				// stay hidden)
				var back = Element(items, "returnToLayerWindowButton");
				Input.mousePosition = Program.Tests.Galleries.ScreenshotsTests.At(back);
				// Two frames let the GUI update which element is under the mouse before it is
				// checked.
				PlayerLoopHost.Run(2);
				Assert.Same(back, iGUI.iGUIRoot.mouseOverElement);	// the mouse is over it (the rows' holder lay over the window's top)
				ClickAt(back);
				Assert.Same(window, RightPanelChild());
				ClickAt(Element(window, "closeWindowButton"));
				Assert.True(ui.screens.RightPanel.Instance.Minimized);
				// Closing the panel leaves the walls hidden and the floors shown.
				Assert.Equal(new[] { true, false }, Visible());
			}
		}

		[Fact]
		public void TheRoomsButtonListsTheProjectsRooms()
		{
			using (DemoStart.Open())
			{
				Menu("rooms");
				// The rooms open their own window in the right panel, listed by name.
				Assert.Same(CloudStart.Instance("layers.RoomsWindow"), RightPanelChild());
				Assert.Equal(new[] { "item_Meeting 201", "item_Office 101" }, Rows("layers.RoomsWindow"));
				// the order's box (the mouse at it), titled with its choice, folds out its items, each titled, over the search and
				// rows: by levels, by number, by name again
				var order = (ui.common.ExpandableComboBox)CloudStart.Get(CloudStart.Instance("layers.RoomsWindow"), "sortingComboBox");
				Assert.Equal("Name", order.ToggleButon.Title);
				ClickAt(order.ToggleButon);
				Assert.True(order.Expanded);
				// The items are found by index 0, 1 and 2, and their titles give the three orders
				// in that sequence.
				Assert.Equal(new[] { "Name", "Number", "Levels" }, new[] { 0, 1, 2 }.Select(i => order.Items.Find(i).Title));
				// Picks index 2 for levels; picking an item folds the box again.
				ClickAt(order.Items.Find(2).holder);
				Assert.False(order.Expanded);
				Assert.Equal("Levels", order.ToggleButon.Title);
				Assert.Equal(new[] { "layer_Current", "layer_Level 2", "layer_Level 1" }, Rows("layers.RoomsWindow"));	// the current level and each level
				ClickAt(order.ToggleButon);
				ClickAt(order.Items.Find(1).holder);
				Assert.Equal("Number", order.ToggleButon.Title);	// (the demo's rooms have no number: their order stays)
				ClickAt(order.ToggleButon);
				ClickAt(order.Items.Find(0).holder);
				Assert.Equal("Name", order.ToggleButon.Title);
				// Back to name order, the two rooms come back in their first order.
				Assert.Equal(new[] { "item_Meeting 201", "item_Office 101" }, Rows("layers.RoomsWindow"));
				// a room picked in it (its row's title)
				var rooms = (layers.RoomsWindow)CloudStart.Instance("layers.RoomsWindow");
				Assert.False(rooms.HasSelectedItem());
				ClickAt(Row("layers.RoomsWindow", "item_Office 101").GetComponent<ItemElement>().titleButton);
				Assert.True(rooms.HasSelectedItem());
				// the rooms' switch at the window's top (the mouse over it: the rows' holder lay over the top) hides them in the view
				var toggle = Element(rooms, "toggleRooms");
				ClickAt(toggle);
				// After the click the mouse is still over the toggle, so nothing above the
				// window's top took it.
				Assert.Same(toggle, iGUI.iGUIRoot.mouseOverElement);
				Assert.False(rooms.RoomsOnSceneShouldBeVisible());

				// the menu's galleries: the screenshots' (the others are as it: one under another under it); in the gallery the
				// menu is reached again (its toggle beside the gallery's close), the tracks' gallery picked there
				Menu("screenshots");
				Assert.Equal("SCREENSHOTS_GALLERY_SCREEN", CloudStart.State);
				// From the screenshots' gallery the same menu helper reaches the tracks' gallery,
				// so the gallery also leaves the left panel minimized.
				Menu("videotracks");
				Assert.Equal("TRACKS_GALLERY_SCREEN", CloudStart.State);
			}
		}
	}
}
