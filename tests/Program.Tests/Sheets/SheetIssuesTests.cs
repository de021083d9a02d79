/*
 * Checks how issues tie to sheets, and how ToggleIssueModes switches between an issue's picture,
 * its sheet and its 3D view. The first test imports two sheets, makes an issue on A-102 in full
 * view and follows it through the modes: its markups in picture mode, a Marker2D over the page in
 * 2D mode, and no 3D to go to. The second makes an issue in the 3D demo, where 3D and picture work
 * but 2D does not. A greyed toggle is one whose Area is Passive; clicking it must leave the
 * current mode unchanged.
 */
using System.Collections;
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Sheets
{
	// Issues on sheets: an issue made on a sheet in full view (its new issue button, the markup screen's title)
	// is shown on that sheet, at its place, by the issue modes' 2D view; not on the project's other sheet. The issue modes'
	// toggles (an issue's sheet, 3D view, picture) are clicked at their places beside the tracker.
	[Collection("PlayerLoop")]
	public class SheetIssuesTests
	{
		/// <summary>
		/// The full view's issuesSheilds keeps the markers it shows in guid2marker2d, keyed by
		/// issue GUID; an empty dictionary means no issue is drawn on the sheet.
		/// </summary>
		static IDictionary Shown(object fullView)
		{
			return (IDictionary)SheetsImportTests.Member(CloudStart.Get(fullView, "issuesSheilds"), "guid2marker2d");
		}

		[Fact]
		public void AnIssueMadeOnASheetIsShownOnItInFullView()
		{
			SheetsImportTests.ImportFromTheStart(SheetsImportTests.MakePdf, data =>
			{
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(SheetsImportTests.Instance("SheetsImport"), "Done"));
				PlayerLoopHost.Run(10);
				// The row's double click is invoked directly rather than by mouse clicks, opening
				// A-102 in full view.
				Object.FindObjectsOfType<DocumentFileItemView>().First(r => r.textName.text == "Sheet A-102").doubleClickBtn.onDoubleClick.Invoke();
				var fullView = CloudStart.Instance("SheetFullViewScreen");
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(fullView, "isLoadingSheet"), 5000);

				// The nested addMarker element starts a new issue on the sheet shown.
				CloudStart.Click(CloudStart.Get(CloudStart.Get(fullView, "addMarker"), "addMarker"));
				PlayerLoopHost.Run(5);
				var titleView = CloudStart.Get(CloudStart.Instance("GUICreateIssueMarkup"), "enterTitleContainer");
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(titleView, "titleInput"), "Door swing");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(titleView, "doneButton"));
				PlayerLoopHost.Run(2);
				// the issue modes shown for it, its picture's on (its markups over the sheet: made on a sheet, it has no snapshot);
				// its 3D greyed (a PDF sheet maps to no place in 3D: no camera)
				var modes = ToggleIssueModes.Instance;
				// markups is the full view's markup layer, which the modes show and hide.
				var markups = CloudStart.Get(fullView, "markups");
				Assert.True(modes.Visible);
				Assert.Equal(ToggleIssueModes.Mode.ModeMarkup, modes.current);
				// toggle3D is greyed, and a click on it must not change the mode.
				Assert.True(((ui.common.Area)CloudStart.Get(modes, "toggle3D")).Passive);
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(modes, "toggle3D"));
				Assert.Equal(ToggleIssueModes.Mode.ModeMarkup, modes.current);
				// 2D mode hides the markups and leaves the issue's marker on the page.
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(modes, "toggle2D"));
				Assert.Equal(ToggleIssueModes.Mode.Mode2D, modes.current);
				Assert.False((bool)CloudStart.Get(markups, "Visible"));

				// Single demands that the new issue is the only one loaded.
				System.Collections.Generic.List<vim.Marker> issues;
				vim.Marker.api.GetAllLoaded(out issues);
				var issue = issues.Single();
				// The issue belongs to A-102, matched by UUID against the project's sheets.
				Assert.Equal(ProjectOpener.Instance.LoadedProject.Prj4_GetListSheets().Single(s => s.Name == "Sheet A-102").UUID, issue.sheet.UUID);
				Assert.Equal("Issues (1)", ((ui.common.ToggleButton)CloudStart.Get(fullView, "toggleIssues")).Title);
				// its marker over the page, where the issue was placed on the sheet
				var shields = CloudStart.Get(fullView, "issuesSheilds");
				Assert.True((bool)CloudStart.Get(shields, "Visible"));
				// The issue's GUID keys its entry among the shown markers, and the entry's
				// sheetMarker is the Marker2D on the page.
				var marker = (Marker2D)SheetsImportTests.Member(Shown(fullView)[issue.GUID], "sheetMarker");
				Assert.True(marker.container.enabled);
				// The marker sits at the issue's ViewMarker with y mirrored: a ViewMarker of (0.3,
				// 0.2) places it at (0.3, 0.8).
				Assert.Equal(new Vector2(issue.sheet.ViewMarker.x, 1 - issue.sheet.ViewMarker.y), marker.container.positionAndSize.position);
				Assert.Same(CloudStart.Get(shields, "markers2dContainer"), marker.container.container);
				// The marker's container is markers2dContainer, whose rect is the page's rect in
				// the view, so the marker's position is relative to the page as drawn.
				Assert.Equal(((ISheetView)CloudStart.Get(fullView, "pdvfView")).GetDocumentRect(), marker.container.container.rect);
				// its picture again, and back to its sheet
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(modes, "toggleImg"));
				Assert.Equal(ToggleIssueModes.Mode.ModeMarkup, modes.current);
				Assert.True((bool)CloudStart.Get(markups, "Visible"));
				Assert.False((bool)CloudStart.Get(shields, "Visible"));
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(modes, "toggle2D"));
				Assert.True((bool)CloudStart.Get(shields, "Visible"));

				// the project's other sheet shows none
				CloudStart.Click(CloudStart.Get(fullView, "prev"));
				// prev loads A-101, which is waited on before its markers are read.
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(fullView, "isLoadingSheet"), 5000);
				Assert.Equal("Sheet A-101", ((vib.Project.Sheet)CloudStart.Get(fullView, "sheetDocument")).Name);
				// The other sheet draws no marker and counts no issue, so an issue shows only on
				// its own sheet.
				Assert.Empty(Shown(fullView));
				Assert.Equal("Issues (0)", ((ui.common.ToggleButton)CloudStart.Get(fullView, "toggleIssues")).Title);
			});
		}

		// An issue made in 3D (the tools' toolbar's new issue) shows the issue modes, its picture on: the mouse at the 3D
		// toggle flies to its view (the picture hidden), at the picture's shows it again; its 2D is greyed (it has no sheet).
		[Fact]
		public void AnIssueMadeIn3DIsSwitchedBetweenItsViewAndItsPicture()
		{
			// Everything runs inside the demo opened by DemoStart.Open, which is disposed when the
			// block ends.
			using (Tools.DemoStart.Open())
			{
				// The main toolbar's addMarker makes the issue in the 3D scene, with no sheet.
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(CloudStart.Instance("ui.screens.MainToolbar"), "addMarker"), "addMarker"));
				var titleView = CloudStart.Get(CloudStart.Instance("GUICreateIssueMarkup"), "enterTitleContainer");
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(titleView, "titleInput"), "Crack over the door");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(titleView, "doneButton"));
				var modes = ToggleIssueModes.Instance;
				var picture = CloudStart.Get(CloudStart.Instance("ui.screens.SceneScreen"), "markerLargePreview");
				Assert.True(modes.Visible);
				// The issue opens in picture mode, with the scene screen's large preview shown.
				Assert.True((bool)CloudStart.Get(picture, "Visible"));

				// 3D mode hides the picture.
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(modes, "toggle3D"));
				Assert.Equal(ToggleIssueModes.Mode.Mode3D, modes.current);
				Assert.False((bool)CloudStart.Get(picture, "Visible"));
				// 2D is greyed for an issue with no sheet, and its click keeps 3D mode.
				Assert.True(((ui.common.Area)CloudStart.Get(modes, "toggle2D")).Passive);
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(modes, "toggle2D"));
				Assert.Equal(ToggleIssueModes.Mode.Mode3D, modes.current);
				// The picture toggle returns to picture mode and shows the preview again.
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(modes, "toggleImg"));
				Assert.Equal(ToggleIssueModes.Mode.ModeMarkup, modes.current);
				Assert.True((bool)CloudStart.Get(picture, "Visible"));
			}
		}
	}
}
