/*
 * Drives the object info panel on the scene screen. Double clicks at world points projected onto
 * the screen pick objects. The tests then read the description table's name, rows and groups, fold
 * the groups, and toggle the picked object's layer through the header's buttons. A click on empty
 * space deselects the object. Click reads Area's private click fields by reflection, so it can
 * tell when a double click fell apart into two first clicks and redo it. The second test checks
 * that later picks replace the rows and that a long info scrolls above the toolbar.
 */
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Tools
{
	// The object info through the start with the demo project open in 3D (navigation mode Revit: the mouse turns
	// the view only with a button held): a double click on an object in the view (Scene2) selects it, the object info
	// (ToolTip) loads its properties from the project's props.db and its panel shows them: the object's name, then each
	// group's rows; its header's eye and opacity buttons hide the object's layer and make it transparent. A click on empty
	// space deselects it: the panel hides, the 3D screen stays, and the next click on a button is the button's.
	[Collection("PlayerLoop")]
	public class ObjectInfoTests
	{
		// A click (clicks 1) or a double click (2) with the mouse at the place, a frame between each press and release.
		// A GUI area takes a second click for a double click only within its window (0.3 s of real time) of the first;
		// on a busy machine the frames between two clicks can take longer, and the area takes the second as a first
		// click. The user then double-clicks again, quicker than the busy player's frames: the four events reach the
		// GUI in one frame (the window since the last click passed first, so that the first of them is a first click).
		// (The 3D view counts frame time, which the tests' player loop steps by a fixed amount.)
		internal static void Click(Vector3 at, int clicks)
		{
			Input.mousePosition = at;
			// One frame lets the GUI take in the new mouse position before the press.
			PlayerLoopHost.Run(1);
			// an area keeps a first click's time, and 0 after a double click
			var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
			var last = typeof(ui.common.Area).GetField("lastClickTime", flags);
			// clickBetweenTime is static, so it is read with a null target.
			var window = (float)typeof(ui.common.Area).GetField("clickBetweenTime", flags).GetValue(null);
			ui.common.Area area = null;	// the area that took the first click
			float pressed = 0;
			for (int i = 0; i < clicks; i++)
			{
				// Real time is recorded before the press, so an area that took this click holds a
				// time at or after it.
				pressed = Time.realtimeSinceStartup;
				Input.HostPress(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
				Input.HostRelease(KeyCode.Mouse0);
				PlayerLoopHost.Run(1);
				if (i == 0)
					area = Object.FindObjectsOfType<ui.common.Area>().FirstOrDefault(a => (float)last.GetValue(a) >= pressed);
			}
			// A double click sets the area's time to 0, which is less than pressed; a time still
			// at or after pressed means the second click counted as a first. At most three retries
			// are made.
			for (int again = 0; clicks == 2 && area != null && (float)last.GetValue(area) >= pressed && again < 3; again++)
			{
				// Frames run until the window since the area's last click has passed, so the first
				// of the four events counts as a first click.
				while (Time.realtimeSinceStartup - (float)last.GetValue(area) < window)
					PlayerLoopHost.Run(1);
				pressed = Time.realtimeSinceStartup;
				for (int i = 0; i < 2; i++)
				{
					Input.HostPress(KeyCode.Mouse0);
					// Both press and release pairs are queued without a frame between them, so
					// they reach the GUI in one frame.
					Input.HostRelease(KeyCode.Mouse0);
				}
				PlayerLoopHost.Run(1);
			}
			// Two more frames let the pick and the panel update finish.
			PlayerLoopHost.Run(2);
		}

		[Fact]
		public void ADoubleClickOnAnObjectShowsItsPropertiesAndAClickOnEmptySpaceHidesThem()
		{
			using (DemoStart.Open(navigationMode: settings.NavigationModeEnum.Revit))
			{
				var camera = aux.UnityHelpers.Camera3d;
				var tip = aux.Singleton<ToolTip>.Instance;
				var table = Object.FindObjectOfType<Description>();
				// Before any pick, the description panel is off.
				Assert.False(tip.descriptionPanel.enabled);

				Click(camera.WorldToScreenPoint(new Vector3(-4.8f, 1.7f, 0)), 2);	// Office 101's west face, the view's centre
				Assert.True(tip.descriptionPanel.enabled);
				Assert.Equal("Office 101", table.nameLabel.Value);
				// Each row is read as key = value from its two text controls.
				var rows = table.scrollview.GetComponentsInChildren<DecriptionRow>().Select(r =>
					((ui.text.TextControl)CloudStart.Get(r, "key")).Value + " = " + ((ui.text.TextControl)CloudStart.Get(r, "value")).Value);
				Assert.Equal(new[] { "Object Name = Office 101", "Level = Level 1", "Area = 72.96 m2", "Name = Office 101",
					"Category = Rooms", "Building Name = Demo building", "Address = 1 Example Street" }, rows);

				// a group folds at its expand button, its rows hidden and the next group moved up into their place, and unfolds
				var buttons = table.scrollview.GetComponentsInChildren<DescriptionGroup>().ToDictionary(g =>
					((ui.common.ToggleButton)CloudStart.Get(g, "expandButton")).Title, g => (ui.common.ToggleButton)CloudStart.Get(g, "expandButton"));
				// The rows of the Identity Data group are found through their group parent.
				var identity = table.scrollview.GetComponentsInChildren<DecriptionRow>().Where(r => r.GetGroupParent() == buttons["Identity Data"].transform.parent.GetComponent<DescriptionGroup>()).ToArray();
				float projectAt = buttons["Project"].getAbsoluteRect().y;
				CloudStart.ClickAt(buttons["Identity Data"]);
				Assert.Equal(new[] { true, true }, identity.Select(r => r.IsHided()));
				// Folding Identity Data moves the Project header up by 96, and unfolding puts it
				// back exactly.
				Assert.Equal(projectAt - 96, buttons["Project"].getAbsoluteRect().y);
				CloudStart.ClickAt(buttons["Identity Data"]);
				Assert.Equal(new[] { false, false }, identity.Select(r => r.IsHided()));
				Assert.Equal(projectAt, buttons["Project"].getAbsoluteRect().y);

				// its header's opacity button makes its layer transparent, the info staying; hidden by the eye, the layer's
				// opacity is greyed and a click on it changes nothing (the list, below the header, folds no group)
				var header = tip.visibilitySettings;
				CloudStart.ClickAt(header.opacityButton);
				Assert.True(tip.descriptionPanel.enabled);
				// The info stays open while the layer turns transparent.
				Assert.False(header.Model.Opaque);
				CloudStart.ClickAt(header.visibilityButton);
				Assert.False(header.Model.Visible);
				CloudStart.ClickAt(header.opacityButton);
				// With the layer hidden, the opacity click leaves Opaque false.
				Assert.False(header.Model.Opaque);
				// No row is hidden, so the header's clicks folded no group.
				Assert.DoesNotContain(table.scrollview.GetComponentsInChildren<DecriptionRow>(), r => r.IsHided());
				CloudStart.ClickAt(header.visibilityButton);
				Assert.True(header.Model.Visible);

				Click(camera.WorldToScreenPoint(new Vector3(-4, 1.7f, -5.5f)), 1);	// past the building's south-west corner
				Assert.False(tip.descriptionPanel.enabled);
				// The deselection clears the picked object as well as hiding the panel.
				Assert.Null(tip.SceneObject);
				Assert.Equal("SCENE_SCREEN", CloudStart.State);

				// the next click reaches its target, the top toolbar's preferences, and the view takes it not as the second click
				// of a double click on the model behind the button (whose picked object's header, full screen, took the click)
				SceneBuilder2.Obj picked = null;
				// Keeps the first object handed to BacklightObjectChanged; picked stays null
				// unless the click reaches the view as a pick.
				tip.BacklightObjectChanged += o => picked = picked ?? o;
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "preferences"));
				Assert.Equal("SETTINGS_SCREEN", CloudStart.State);
				// No object was picked, so the view did not take the click on the button.
				Assert.Null(picked);
			}
		}

		// A second pick with the info open shows the new object's own rows (the first pick's rows and groups went back to
		// their pools, out of the list, which was then emptied), and so does a third, whose long info scrolls above the tools'
		// toolbar.
		[Fact]
		public void ASecondPickWithTheInfoOpenShowsItsOwnRowsAndALongInfoScrollsAboveTheToolbar()
		{
			using (DemoStart.Open(navigationMode: settings.NavigationModeEnum.Revit))
			{
				var camera = aux.UnityHelpers.Camera3d;
				var table = Object.FindObjectOfType<Description>();
				System.Func<string[]> listed = () => table.scrollview.GetComponentsInChildren<DecriptionRow>().Select(r =>
					((ui.text.TextControl)CloudStart.Get(r, "key")).Value + " = " + ((ui.text.TextControl)CloudStart.Get(r, "value")).Value).ToArray();
				// The group count shows whether groups from an earlier pick are still in the list.
				System.Func<int> groups = () => table.scrollview.GetComponentsInChildren<DescriptionGroup>().Length;

				Click(camera.WorldToScreenPoint(new Vector3(-5, 1.7f, 3.9f)), 2);	// Wall North L1's west end
				Assert.Equal("Wall North L1", table.nameLabel.Value);
				Assert.Equal(6, listed().Length);
				// The wall has three groups; Office 101 below has four.
				Assert.Equal(3, groups());
				Click(camera.WorldToScreenPoint(new Vector3(-4.8f, 1.7f, 0)), 2);	// Office 101, the info still open
				PlayerLoopHost.Run(5);
				Assert.Equal("Office 101", table.nameLabel.Value);
				// Office 101's seven rows replace the wall's six rather than adding to them.
				Assert.Equal(7, listed().Length);
				Assert.Equal(4, groups());
				System.Func<DescriptionGroup, ui.common.ToggleButton> button = g => (ui.common.ToggleButton)CloudStart.Get(g, "expandButton");
				CloudStart.ClickAt(button(table.scrollview.GetComponentsInChildren<DescriptionGroup>().First(g => button(g).Title == "Identity Data")));	// left folded
				Click(camera.WorldToScreenPoint(new Vector3(-4.8f, 4.4f, 0)), 2);	// Meeting 201, above it
				PlayerLoopHost.Run(5);
				Assert.Equal("Meeting 201", table.nameLabel.Value);
				Assert.Equal(new[] { "Object Name = Meeting 201", "Level = Level 2", "Area = 72.96 m2", "Name = Meeting 201",
					"Category = Rooms", "Building Name = Demo building", "Address = 1 Example Street" }, listed());
				// The folded group from the pick before does not change the next object's rows or
				// group count.
				Assert.Equal(4, groups());

				// Office 101 again: each group (its copy from the pool, folded or not before) folds and unfolds its own rows
				// only, and the object's name, of no group, stays
				Click(camera.WorldToScreenPoint(new Vector3(-4.8f, 1.7f, 0)), 2);
				PlayerLoopHost.Run(5);
				var rows = table.scrollview.GetComponentsInChildren<DecriptionRow>();
				Assert.Equal(new[] { null, "Constraints", "Dimensions", "Identity Data", "Identity Data", "Project", "Project" },
					rows.Select(r => r.GetGroupParent() == null ? null : button(r.GetGroupParent()).Title));
				foreach (var group in table.scrollview.GetComponentsInChildren<DescriptionGroup>())
				{
					CloudStart.ClickAt(button(group));
					// Folding a group hides exactly its own rows, in the same order, and no other
					// row.
					Assert.Equal(rows.Where(r => r.GetGroupParent() == group), rows.Where(r => r.IsHided()));
					CloudStart.ClickAt(button(group));
					Assert.DoesNotContain(rows, r => r.IsHided());
				}

				// its long info (11 entries, as Meeting 201's) ends above the tools' toolbar; the wheel over its list brings its last row into view,
				// and the toolbar's view points and ruler below it take their clicks
				var viewPoints = (iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "viewPoints");
				var list = table.scrollview.getAbsoluteRect();
				// The list's bottom is at or above the top of the toolbar's view points button.
				Assert.True(list.yMax <= viewPoints.getAbsoluteRect().y, list.ToString());
				var last = table.scrollview.GetComponentsInChildren<DecriptionRow>().Last().GetComponent<iGUI.iGUIElement>();
				// Before scrolling, the last row's centre lies outside the list's visible rect.
				Assert.False(list.Contains(last.getAbsoluteRect().center));
				// A wheel event with a y delta of 5 at the list's centre is queued for the GUI.
				PlayerLoopHost.QueueEvent(new Event { type = EventType.ScrollWheel, mousePosition = list.center, delta = new Vector2(0f, 5f) });
				PlayerLoopHost.Run(2);
				Assert.True(list.Contains(last.getAbsoluteRect().center), last.getAbsoluteRect().ToString());
				// LayersTests.ClickAt waits for panel animations to stop before clicking.
				LayersTests.ClickAt(viewPoints);
				Assert.Same(CloudStart.Instance("ui.panel.ViewPointsPanel"), CloudStart.Get(CloudStart.Instance("ui.screens.RightPanel"), "Child"));
				LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "rullerMode"));
				// The ruler button below the list switches to the ruler screen.
				Assert.Equal("RULER_SCREEN", CloudStart.State);
			}
		}
	}
}
