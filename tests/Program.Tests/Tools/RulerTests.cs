/*
 * Drives the ruler through real clicks and frames of the host's player loop, then reads the
 * ruler's private state by name through CloudStart.Get to check where its end points went and what
 * its label says. Each test opens the demo inside a using block, so whatever DemoStart.Open
 * returns is disposed when the test ends, even after a failed assert. The DoubleClick and End
 * helpers serve the second test: the first feeds mouse input one frame at a time, and the second
 * reads an end point's world position.
 */
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The ruler through the start with the demo project open in 3D: the toolbar's ruler button opens the ruler window
	// (RULER_SCREEN) and switches the ruler on in its normals mode: two end points placed in the view, its label
	// showing the distance between them; its units are the settings' (picked in either's box).
	[Collection("PlayerLoop")]
	public class RulerTests
	{
		[Fact]
		public void TheRulerButtonPutsARulerInTheViewThatShowsItsLength()
		{
			using (DemoStart.Open())
			{
				// The click goes to the button's place on screen rather than calling the button
				// directly, so the test covers finding the element under the mouse as well as the
				// button's handler.
				ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "rullerMode")), 1);
				Assert.Equal("RULER_SCREEN", CloudStart.State);
				var ruler = aux.Singleton<Ruler>.Instance;
				Assert.Equal(Ruler.Mode.NORMALS, ruler.currentMode);

				// Two frames run before the end points are read, which gives the ruler's per-frame
				// update a chance to place them and write the label.
				PlayerLoopHost.Run(2);
				var data = CloudStart.Get(ruler, "data");
				var p1 = ((RulerEndpoint)CloudStart.Get(data, "point1")).transform.position;
				var p2 = ((RulerEndpoint)CloudStart.Get(data, "point2")).transform.position;
				var label = (iGUI.iGUILabel)CloudStart.Get(ruler, "sceneLabel");
				// The expected text comes from the ruler's own formatter given the same distance,
				// so the label is tied to the points without hard-coding the units' format here.
				Assert.Equal(Ruler.GetDistanceText((p1 - p2).magnitude, Ruler.LabelMode.RULER), label.label.text);
				// This rules out two coinciding points, for which the label check above would
				// still pass at zero length.
				Assert.True((p1 - p2).magnitude > 0.01f);

				// the units' box (the mouse at it) folds out its list; a unit picked there is the settings' unit, and one the
				// settings take shows in the box
				var units = (ui.common.ExpandableComboBox)CloudStart.Get(CloudStart.Instance("ui.screens.RulerWindow"), "units");
				var current = aux.Singleton<SettingsService>.Instance.CurrentSettings;
				// The demo starts in feet, so picking meters below is a real change that the
				// assert after it can see.
				Assert.Equal(settings.UnitsEnum.Feets, current.Units);
				CloudStart.ClickAt(units.ToggleButon);
				Assert.True(units.Expanded);
				// Items are found by the enum's int value, and the click goes to the item's holder
				// element.
				CloudStart.ClickAt(units.Items.Find((int)settings.UnitsEnum.Meters).holder);
				Assert.Equal(settings.UnitsEnum.Meters, current.Units);
				Assert.False(units.Expanded);
				// the left panel's toggle (beside the units' box) opens the menu and closes it
				LayersTests.OpenAndCloseTheMenu();
				// millimeters picked in the settings window's units box (opened by the top toolbar's preferences), the window
				// closed: the ruler's box shows them
				var window = CloudStart.Instance("ui.screens.SettingsWindow");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "preferences"));
				PlayerLoopHost.Run(30);	// the window's opening animation
				// The settings window's own units box belongs to a GeneralSettingsControler child
				// of the window, not to the window itself.
				var box = (ui.common.ExpandableComboBox)CloudStart.Get(((Component)window).GetComponentInChildren<ui.screens.GeneralSettingsControler>(), "measureUnitsComboBox");
				CloudStart.ClickAt(box.ToggleButon);
				CloudStart.ClickAt(box.Items.Find((int)settings.UnitsEnum.Millimeters).holder);
				Assert.Equal(settings.UnitsEnum.Millimeters, current.Units);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(window, "close"));
				Assert.Equal("RULER_SCREEN", CloudStart.State);
				// The ruler window's box was not touched in this step, yet its selection follows
				// the change made in the other window.
				Assert.Equal((int)settings.UnitsEnum.Millimeters, units.Items.SelectedItemId);
			}
		}

		/// <summary>
		/// A frame runs after the move so it is seen before the first press, and every press and
		/// release gets its own frame so the button state changes between updates.
		/// </summary>
		static void DoubleClick(Vector3 at)
		{
			Input.mousePosition = at;
			PlayerLoopHost.Run(1);
			for (int i = 0; i < 2; i++)
			{
				Input.HostPress(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
				Input.HostRelease(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
			}
			// One last frame lets the double click's handling finish before the caller reads the
			// end points.
			PlayerLoopHost.Run(1);
		}

		static Vector3 End(object data, string point)
		{
			return ((RulerEndpoint)CloudStart.Get(data, point)).transform.position;
		}

		// A double click on the model puts an end point there and the other where the face's normal meets the model:
		// the north wall's inner face (z 3.8; the sliver west of Office 101 that the view shows) across to the south
		// wall's (z -3.8), 7.6 long in the view's label. From Office 101's west face (the view's centre) the normal's
		// ray passes the viewer's own rig and meets nothing: no length. A double click on empty space moves neither.
		[Fact]
		public void ADoubleClickOnAWallMeasuresAcrossToTheOppositeWall()
		{
			using (DemoStart.Open(navigationMode: settings.NavigationModeEnum.Revit))	// the mouse turns the view only with a button held
			{
				ObjectInfoTests.Click(Program.Tests.Galleries.ScreenshotsTests.At((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "rullerMode")), 1);
				var ruler = aux.Singleton<Ruler>.Instance;
				var data = CloudStart.Get(ruler, "data");
				var label = ((iGUI.iGUILabel)CloudStart.Get(ruler, "sceneLabel")).label;
				DoubleClick(aux.UnityHelpers.Camera3d.WorldToScreenPoint(new Vector3(-4.9f, 1.7f, 3.8f)));
				// The end point's position is the failure message, so a miss shows where the point
				// actually went.
				Assert.True((End(data, "point1") - new Vector3(-4.9f, 1.7f, 3.8f)).magnitude < 1e-3f, End(data, "point1").ToString());
				Assert.True((End(data, "point2") - new Vector3(-4.9f, 1.7f, -3.8f)).magnitude < 1e-3f, End(data, "point2").ToString());
				Assert.Equal(Ruler.GetDistanceText(7.6f, Ruler.LabelMode.RULER), label.text);

				DoubleClick(new Vector3(640, 360, 0));
				// A click at 640, 360 (the view's centre in the description above) clears the
				// label.
				Assert.Equal(string.Empty, label.text);
				// The ends are captured after that click, so the click on empty space can be
				// compared against them.
				var p1 = End(data, "point1");
				var p2 = End(data, "point2");
				DoubleClick(new Vector3(50, 360, 0));	// the sky left of the building
				Assert.Equal(p1, End(data, "point1"));
				Assert.Equal(p2, End(data, "point2"));
			}
		}
	}
}
