using System.Collections;
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Sheets
{
	// Job 25's issues on sheets: an issue made on a sheet in full view (its new issue button, the markup screen's title)
	// is shown on that sheet, at its place, by the issue modes' 2D view; not on the project's other sheet.
	[Collection("PlayerLoop")]
	public class SheetIssuesTests
	{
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
				Object.FindObjectsOfType<DocumentFileItemView>().First(r => r.textName.text == "Sheet A-102").doubleClickBtn.onDoubleClick.Invoke();
				var fullView = CloudStart.Instance("SheetFullViewScreen");
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(fullView, "isLoadingSheet"), 5000);

				CloudStart.Click(CloudStart.Get(CloudStart.Get(fullView, "addMarker"), "addMarker"));
				PlayerLoopHost.Run(5);
				var titleView = CloudStart.Get(CloudStart.Instance("GUICreateIssueMarkup"), "enterTitleContainer");
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(titleView, "titleInput"), "Door swing");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(titleView, "doneButton"));
				PlayerLoopHost.Run(2);
				CloudStart.Click(CloudStart.Get(ToggleIssueModes.Instance, "toggle2D"));
				PlayerLoopHost.Run(5);

				System.Collections.Generic.List<vim.Marker> issues;
				vim.Marker.api.GetAllLoaded(out issues);
				var issue = issues.Single();
				Assert.Equal(ProjectOpener.Instance.LoadedProject.Prj4_GetListSheets().Single(s => s.Name == "Sheet A-102").UUID, issue.sheet.UUID);
				Assert.Equal("Issues (1)", ((ui.common.ToggleButton)CloudStart.Get(fullView, "toggleIssues")).Title);
				// its marker over the page, where the issue was placed on the sheet
				var shields = CloudStart.Get(fullView, "issuesSheilds");
				Assert.True((bool)CloudStart.Get(shields, "Visible"));
				var marker = (Marker2D)SheetsImportTests.Member(Shown(fullView)[issue.GUID], "sheetMarker");
				Assert.True(marker.container.enabled);
				Assert.Equal(new Vector2(issue.sheet.ViewMarker.x, 1 - issue.sheet.ViewMarker.y), marker.container.positionAndSize.position);
				Assert.Same(CloudStart.Get(shields, "markers2dContainer"), marker.container.container);
				Assert.Equal(((ISheetView)CloudStart.Get(fullView, "pdvfView")).GetDocumentRect(), marker.container.container.rect);

				// the project's other sheet shows none
				CloudStart.Click(CloudStart.Get(fullView, "prev"));
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(fullView, "isLoadingSheet"), 5000);
				Assert.Equal("Sheet A-101", ((vib.Project.Sheet)CloudStart.Get(fullView, "sheetDocument")).Name);
				Assert.Empty(Shown(fullView));
				Assert.Equal("Issues (0)", ((ui.common.ToggleButton)CloudStart.Get(fullView, "toggleIssues")).Title);
			});
		}
	}
}
