using System;
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Sheets
{
	// Job 25 past the import: a sheet of the imported PDF opens in full view from its row in the sheets gallery.
	[Collection("PlayerLoop")]
	public class SheetFullViewTests
	{
		[Fact]
		public void AnImportedSheetOpensInFullViewFromItsRow()
		{
			SheetsImportTests.ImportFromTheStart(true, SheetsImportTests.MakePdf, data =>
			{
				((UnityEngine.UI.Button)SheetsImportTests.Member(SheetsImportTests.Instance("SheetsImport"), "Done")).onClick.Invoke();
				PlayerLoopHost.Run(10);
				var rows = UnityEngine.Object.FindObjectsOfType<DocumentFileItemView>();
				var row = rows.First(r => r.textName.text == "Sheet A-102");
				row.doubleClickBtn.onDoubleClick.Invoke();
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(CloudStart.Instance("SheetFullViewScreen"), "isLoadingSheet"), 5000);
				Assert.Equal("SHEET_FULLVIEW_SCREEN", CloudStart.State);
				var fullView = CloudStart.Instance("SheetFullViewScreen");
				Assert.Equal("Sheet A-102", ((vib.Project.Sheet)CloudStart.Get(fullView, "sheetDocument")).Name);
				// the page drawn into the view's picture (its frame and title dark on white)
				PlayerLoopHost.Run(5);
				var view = CloudStart.Get(fullView, "pdvfView");
				var picture = (Texture2D)((ui.common.Element)CloudStart.Get(view, "img")).Image;
				var pixels = picture.GetPixels32();
				Assert.Contains(pixels, p => p.r < 100 && p.g < 100 && p.b < 100);
				Assert.Contains(pixels, p => p.r == 255 && p.g == 255 && p.b == 255);
			});
		}
	}
}
