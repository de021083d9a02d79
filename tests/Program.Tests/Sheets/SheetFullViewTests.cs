/*
 * Drives the sheets gallery and its sheet full view end to end by mouse and keyboard. Every test
 * starts from SheetsImportTests.ImportFromTheStart, which imports a generated PDF and hands over
 * to the test's lambda while the import screen is still up. Each lambda first clicks the import's
 * Done and lets frames run, so the gallery lists the sheets. Screens and their non-public members
 * are then reached by type and member name through SheetsImportTests.Instance and Member or
 * CloudStart.Get. Rows are found by the text they show, so a step that renames or describes a
 * sheet changes the name later lookups must use.
 */
using System;
using System.Linq;
using Program.Tests.Cloud;
using UnityEngine;
using Xunit;

namespace Program.Tests.Sheets
{
	// Sheets past the import: a sheet of the imported PDF opens in full view from its preview and from its row in the
	// sheets gallery.
	[Collection("PlayerLoop")]
	public class SheetFullViewTests
	{
		// A sheet's row in the gallery's list.
		static DocumentFileItemView Row(string name)
		{
			// Only active rows are searched, since Unity's FindObjectsOfType skips inactive
			// objects, and First throws when no row shows the name, so a wrong name fails at the
			// lookup itself; a row whose text carries a description must be looked up by its whole
			// shown text.
			return UnityEngine.Object.FindObjectsOfType<DocumentFileItemView>().First(r => r.textName.text == name);
		}

		[Fact]
		public void AnImportedSheetOpensInFullViewFromItsRow()
		{
			// MakePdf gives two sheets, A-101 and A-102; data is the viewer's folder that
			// ImportFromTheStart passes on.
			SheetsImportTests.ImportFromTheStart(SheetsImportTests.MakePdf, data =>
			{
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(SheetsImportTests.Instance("SheetsImport"), "Done"));
				PlayerLoopHost.Run(10);
				// a sheet picked, its preview hidden and shown again by the preview's toggle, its preview's double click opens it
				var gallery = SheetsImportTests.Instance("DocumentsGallery");
				var preview = SheetsImportTests.Member(SheetsImportTests.Member(gallery, "rightPanel"), "documentPanel");
				var previewToggle = (ui5.ButtonToggle5)SheetsImportTests.Member(gallery, "togglePreviewBtn");
				// A single click only picks the row, which fills the preview that the toggle then
				// hides and shows.
				SheetsImportTests.ClickAt(Row("Sheet A-101").clickAreaBtn);
				PlayerLoopHost.Run(5);
				SheetsImportTests.ClickAt(previewToggle);
				// The hide is checked at once after the click, while the show is checked only
				// after frames have run.
				Assert.False(((Component)preview).gameObject.activeInHierarchy);
				SheetsImportTests.ClickAt(previewToggle);
				PlayerLoopHost.Run(2);
				Assert.True(((Component)preview).gameObject.activeInHierarchy);
				// Two clicks at the preview's picture area make the double click that opens the
				// picked sheet in full view.
				SheetsImportTests.ClickAt((Component)SheetsImportTests.Member(preview, "previewArea"), 2);
				// The full view loads its sheet over several frames, so its state and sheet are
				// read only once isLoadingSheet is false; RunUntil stops at its limit, so a load
				// that never ends fails the assertions below instead of hanging.
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(CloudStart.Instance("SheetFullViewScreen"), "isLoadingSheet"), 5000);
				Assert.Equal("SHEET_FULLVIEW_SCREEN", CloudStart.State);
				Assert.Equal("Sheet A-101", ((vib.Project.Sheet)CloudStart.Get(CloudStart.Instance("SheetFullViewScreen"), "sheetDocument")).Name);
				// The full view's buttons are iGUI elements rather than Unity UI, so they are
				// clicked through LayersTests.ClickAt.
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SheetFullViewScreen"), "backToGallery"));

				// Back in the gallery, a double click on the other sheet's row opens it directly,
				// with no preview step.
				SheetsImportTests.ClickAt(Row("Sheet A-102").clickAreaBtn, 2);
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(CloudStart.Instance("SheetFullViewScreen"), "isLoadingSheet"), 5000);
				Assert.Equal("SHEET_FULLVIEW_SCREEN", CloudStart.State);
				var fullView = CloudStart.Instance("SheetFullViewScreen");
				Assert.Equal("Sheet A-102", ((vib.Project.Sheet)CloudStart.Get(fullView, "sheetDocument")).Name);
				// the page drawn into the view's picture (its frame and title dark on white)
				PlayerLoopHost.Run(5);
				var view = CloudStart.Get(fullView, "pdvfView");
				var picture = (Texture2D)((ui.common.Element)CloudStart.Get(view, "img")).Image;
				SheetsImportTests.AssertPageDrawn(picture);
			});
		}

		// The sheet's full view by the mouse, each button at its place: next and previous, zoom in, zoom out, fit, the sheet's
		// issues shown and hidden, a new issue made on the sheet (its markup's set-position switched; it counts on that
		// sheet), its markup edit (shown once an issue is picked) entered and left, back to the gallery.
		[Fact]
		public void TheFullViewsButtonsAreReachedByTheMouse()
		{
			SheetsImportTests.ImportFromTheStart(SheetsImportTests.MakePdf, data =>
			{
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(SheetsImportTests.Instance("SheetsImport"), "Done"));
				PlayerLoopHost.Run(10);
				// A double click on A-101's row opens it in full view; fullView stays the same
				// screen object for the whole test.
				SheetsImportTests.ClickAt(Row("Sheet A-101").clickAreaBtn, 2);
				var fullView = CloudStart.Instance("SheetFullViewScreen");
				// shown waits for any load started by the last click to finish before naming the
				// sheet, so next must end on A-102 and prev back on A-101.
				Func<string> shown = () =>
				{
					Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(fullView, "isLoadingSheet"), 5000);
					return ((vib.Project.Sheet)CloudStart.Get(fullView, "sheetDocument")).Name;
				};
				// Each button is fetched by its member name at the moment of its click.
				Func<string, iGUI.iGUIElement> button = name => (iGUI.iGUIElement)CloudStart.Get(fullView, name);
				Assert.Equal("Sheet A-101", shown());
				Tools.LayersTests.ClickAt(button("next"));
				Assert.Equal("Sheet A-102", shown());
				Tools.LayersTests.ClickAt(button("prev"));
				Assert.Equal("Sheet A-101", shown());

				// the page's zoom: fit, in, out, and fit again
				Func<float> zoom = () => (float)SheetsImportTests.Member(SheetsImportTests.Member(CloudStart.Get(fullView, "pdvfView"), "docView"), "Zoom");
				Tools.LayersTests.ClickAt(button("fitToScreen"));
				// fitted is the baseline: one zoom in must go above it, and the two zoom outs that
				// follow must leave the zoom below it.
				float fitted = zoom();
				Tools.LayersTests.ClickAt(button("zoomIn"));
				Assert.True(zoom() > fitted, zoom() + " after zoom in, " + fitted + " fitted");
				Tools.LayersTests.ClickAt(button("zoomOut"));
				Tools.LayersTests.ClickAt(button("zoomOut"));
				Assert.True(zoom() < fitted, zoom() + " after zoom out, " + fitted + " fitted");
				Tools.LayersTests.ClickAt(button("fitToScreen"));
				// Fit must bring the zoom back to the baseline; the third argument compares the
				// two after rounding to three decimal places, so tiny float differences do not
				// fail it.
				Assert.Equal(fitted, zoom(), 3);

				// the sheet's issues shown (the tracker opens on them; none picked: no markup edit) and hidden
				Tools.LayersTests.ClickAt(button("toggleIssues"));
				Assert.True(IssueTrackerScreen.Instance.Visible, "the tracker is not open");
				// With no issue picked, the markup edit stays disabled; it is used further down
				// only after a new issue exists.
				Assert.False(button("editMarkup").enabled, "a markup edit with no issue picked");
				Tools.LayersTests.ClickAt(button("toggleIssues"));
				Assert.False(IssueTrackerScreen.Instance.Visible);

				// a new issue on the sheet: its markup screen's title and done
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Get(fullView, "addMarker"), "addMarker"));
				var markup = CloudStart.Instance("GUICreateIssueMarkup");
				Assert.True((bool)CloudStart.Get(markup, "Visible"), "no new issue's markup");
				// its markup toolbar's set-position (on as it opens) switched off by the default mode and on again
				var toolbar = CloudStart.Get(CloudStart.Get(markup, "markups"), "toolbar");
				var setPosition = (ui.common.ToggleButton2)CloudStart.Get(toolbar, "setPositionMode");
				Tools.LayersTests.ClickAt(((UnityEngine.Component)CloudStart.Get(toolbar, "deafultMode")).GetComponent<iGUI.iGUIElement>());
				Assert.False(setPosition.IsOn);
				Tools.LayersTests.ClickAt(setPosition.GetComponent<iGUI.iGUIElement>());
				Assert.True(setPosition.IsOn);
				var titleView = CloudStart.Get(markup, "enterTitleContainer");
				// The title is typed straight into the iGUI text control, and Done saves the issue
				// on A-101, the sheet shown.
				CloudStart.Type((ui.text.TextControl)CloudStart.Get(titleView, "titleInput"), "Door swing");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(titleView, "doneButton"));
				PlayerLoopHost.Run(5);
				System.Collections.Generic.List<vim.Marker> issues;
				// GetAllLoaded fills issues with every loaded issue; Single demands exactly one,
				// the issue just made, and its sheet's UUID is mapped back to a name through the
				// loaded project.
				vim.Marker.api.GetAllLoaded(out issues);
				Assert.Equal("Sheet A-101", ProjectOpener.Instance.LoadedProject.Prj4_GetSheet(issues.Single().sheet.UUID).Name);
				// The issues button's title counts the issues on this sheet, so it must read one
				// after the save.
				Assert.Equal("Issues (1)", ((ui.common.ToggleButton)button("toggleIssues")).Title);

				// its markup edited: the edit entered (the markup screen in its edit mode) and left by its cancel
				Tools.LayersTests.ClickAt(button("editMarkup"));
				Assert.True((bool)CloudStart.Get(markup, "Visible"), "no markup edit");
				// Cancel leaves the edit mode, and with it the markup screen hides again.
				Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(markup, "cancelEditMode"));
				Assert.False((bool)CloudStart.Get(markup, "Visible"));

				// the tracker stays open on the new issue: the issues button narrows it to the sheet's issues, then closes it
				Tools.LayersTests.ClickAt(button("toggleIssues"));
				Assert.Equal("Sheet A-101", MarkerFilers.Instance.SelectedSheets.Single().Name);
				Tools.LayersTests.ClickAt(button("toggleIssues"));
				Assert.False(IssueTrackerScreen.Instance.Visible);
				Tools.LayersTests.ClickAt(button("backToGallery"));
				// Back leaves the full view for the gallery's state.
				Assert.Equal("SHEETS_GALLERY_SCREEN", CloudStart.State);
			});
		}

		// The sheets' export: in the gallery's select mode a sheet's row is picked, the export button asks for a folder (the
		// dialog's stand-in answers) and the sheet's page is written there as a PNG named after the sheet.
		[Fact]
		public void ASelectedSheetIsExportedToAPictureInTheFolderChosen()
		{
			SheetsImportTests.ImportFromTheStart(SheetsImportTests.MakePdf, data =>
			{
				// The gallery is looked up while the import screen is still shown, and the same
				// object is used after Done.
				var gallery = SheetsImportTests.Instance("DocumentsGallery");
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(SheetsImportTests.Instance("SheetsImport"), "Done"));
				PlayerLoopHost.Run(10);
				var import = (UnityEngine.UI.Button)SheetsImportTests.Member(gallery, "importSheets");
				var selectMode = (UnityEngine.UI.Button)SheetsImportTests.Member(gallery, "selectModeBtn");
				var cancel = (UnityEngine.UI.Button)SheetsImportTests.Member(gallery, "cancelSelectModeBtn");
				// the select mode (clicked with the mouse) shows its toolbar in place of the default one and greys the
				// import; its cancel leaves it
				SheetsImportTests.ClickAt(selectMode);
				// Entering the select mode swaps its button for cancel and disables the import
				// until the mode is left.
				Assert.True(cancel.gameObject.activeInHierarchy);
				Assert.False(selectMode.gameObject.activeInHierarchy);
				Assert.False(import.interactable);
				SheetsImportTests.ClickAt(cancel);
				Assert.True(selectMode.gameObject.activeInHierarchy);
				Assert.False(cancel.gameObject.activeInHierarchy);
				// Leaving the select mode also clears the tree's multi-select flag, not just its
				// toolbar.
				Assert.False(((DocumentNode)SheetsImportTests.Member(gallery, "tree")).isMultiSelectMode);
				Assert.True(import.interactable);

				// The select mode is entered again, so the single click on the row picks it for
				// the export.
				SheetsImportTests.ClickAt(selectMode);
				PlayerLoopHost.Run(2);
				SheetsImportTests.ClickAt(Row("Sheet A-101").clickAreaBtn);
				PlayerLoopHost.Run(2);

				// The folder is created empty, so the exported PNG is the only file that can
				// appear in it.
				var folder = System.IO.Path.Combine(data, "exported");
				System.IO.Directory.CreateDirectory(folder);
				// the folder dialog cancelled first (an empty answer): nothing is exported
				System.IO.File.AppendAllText(Environment.GetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS"), "\n" + folder + "\n");
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(gallery, "exportBtn"));
				PlayerLoopHost.Run(10);
				Assert.Equal("SHEETS_GALLERY_SCREEN", CloudStart.State);
				// No file written and the gallery still shown: the empty answer cancelled the
				// export.
				Assert.Empty(System.IO.Directory.GetFiles(folder));

				// The second export reads the folder line from the answers.
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(gallery, "exportBtn"));
				var file = System.IO.Path.Combine(folder, "Sheet A-101.png");
				// Both the file and the return to the gallery are waited on together, since the
				// file alone does not show that the export has finished.
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => System.IO.File.Exists(file) && CloudStart.State == "SHEETS_GALLERY_SCREEN", 10000);

				// Exactly one file, named after the sheet plus .png.
				Assert.Equal(new[] { file }, System.IO.Directory.GetFiles(folder));
				// LoadImage replaces the 2 by 2 size with the PNG's own, so the checks below
				// measure the exported picture, which must be landscape like the PDF's pages.
				var picture = new Texture2D(2, 2);
				Assert.True(picture.LoadImage(System.IO.File.ReadAllBytes(file)));
				Assert.True(picture.width > picture.height);
				Assert.Contains(picture.GetPixels32(), p => p.r < 100 && p.g < 100 && p.b < 100);
			});
		}

		// The sheets gallery's fields (Unity UI): the filter typed at its place lists the sheets that match, Backspace clears it;
		// a sheet's row clicked, its rename (the button at its place) takes the name typed into the row's name field, clicked,
		// and Return ends it (an empty name keeps the old one).
		[Fact]
		public void TheFilterTypedListsTheSheetsThatMatchAndAReturnEndsARename()
		{
			SheetsImportTests.ImportFromTheStart(SheetsImportTests.MakePdf, data =>
			{
				var gallery = SheetsImportTests.Instance("DocumentsGallery");
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(SheetsImportTests.Instance("SheetsImport"), "Done"));
				PlayerLoopHost.Run(10);
				// listed reads the gallery's tree rather than the screen: every file node not
				// filtered out, sorted by name so the tree's order does not matter.
				Func<string[]> listed = () =>
				{
					// Names are gathered by walking the tree with RunAction, skipping folders and
					// filtered nodes.
					var names = new System.Collections.Generic.List<string>();
					((DocumentNode)SheetsImportTests.Member(gallery, "tree")).RunAction(n => { if (n.isFile && !n.isFiltered) names.Add(n.name); });
					return names.OrderBy(n => n).ToArray();
				};
				// The filter's text field is clicked first, so the typed keys go to it.
				var filter = ((SimpleFilterViewImpl5)SheetsImportTests.Member(gallery, "filterInput")).TextField;
				SheetsImportTests.ClickAt(filter);
				PlayerLoopHost.Run(2);
				// The filter ignores case: a-102 must list Sheet A-102 alone.
				Input.HostType("a-102");
				PlayerLoopHost.Run(2);
				Assert.Equal(new[] { "Sheet A-102" }, listed());
				// Five Backspaces erase the five characters of a-102, leaving the filter empty and
				// both sheets listed again.
				for (int i = 0; i < 5; i++)
					CloudStart.Press(KeyCode.Backspace);
				Assert.Equal(new[] { "Sheet A-101", "Sheet A-102" }, listed());

				// rename always acts on Sheet A-102: it picks the row, opens the rename, clears
				// the field and types the name, then Return ends the rename. After the empty
				// rename the row still reads Sheet A-102, so both calls find it.
				Action<string> rename = name =>
				{
					// shows gives, for a row, whether its name text is shown and whether its name
					// field is shown.
					Func<string, bool[]> shows = row => new[] { Row(row).textName.gameObject.activeSelf, Row(row).inputNameField.gameObject.activeSelf };
					SheetsImportTests.ClickAt(Row("Sheet A-102").clickAreaBtn);
					PlayerLoopHost.Run(2);
					Assert.Equal(new[] { true, false }, shows("Sheet A-102"));	// a row shows its name, not its field
					SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(gallery, "renameBtn"));
					PlayerLoopHost.Run(3);
					Assert.Equal(new[] { false, true }, shows("Sheet A-102"));	// the renamed one its field in its name's stead
					Assert.Equal(new[] { true, false }, shows("Sheet A-101"));
					var field = Row("Sheet A-102").inputNameField;
					SheetsImportTests.ClickAt(field);
					// One Backspace for each character already in the field, so the name is typed
					// into an empty field.
					for (int i = field.text.Length; i > 0; i--)
						CloudStart.Press(KeyCode.Backspace);
					Input.HostType(name);
					CloudStart.Press(KeyCode.Return);
					PlayerLoopHost.Run(5);
				};
				// An empty name is refused: the sheet keeps its old name and the list is
				// unchanged.
				rename("");
				Assert.Equal(new[] { "Sheet A-101", "Sheet A-102" }, listed());
				rename("Ground floor");
				// Sorted by name, Ground floor comes before Sheet A-101; the project's own sheets
				// must carry the new name too, not only the gallery.
				Assert.Equal(new[] { "Ground floor", "Sheet A-101" }, listed());
				Assert.Contains(ProjectOpener.Instance.LoadedProject.Prj4_GetListSheets(), s => s.Name == "Ground floor");
			});
		}

		// A sheet's revisions: a sheet picked in the gallery, its preview's revisions button lists the project revisions
		// that brought its drawing (the import's), view draws the picked one's page; back returns to the gallery (by the mouse).
		[Fact]
		public void APickedSheetsRevisionsAreListed()
		{
			SheetsImportTests.ImportFromTheStart(SheetsImportTests.MakePdf, data =>
			{
				var gallery = SheetsImportTests.Instance("DocumentsGallery");
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(SheetsImportTests.Instance("SheetsImport"), "Done"));
				PlayerLoopHost.Run(10);
				SheetsImportTests.ClickAt(Row("Sheet A-101").clickAreaBtn);
				PlayerLoopHost.Run(5);
				var preview = SheetsImportTests.Member(SheetsImportTests.Member(gallery, "rightPanel"), "documentPanel");
				// A single click picked the row so the preview shows A-101, whose revisions button
				// opens the revisions screen.
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(preview, "revisionsButton"));
				PlayerLoopHost.Run(5);

				Assert.Equal("DOCUMENT_REVISIONS_SCREEN", CloudStart.State);
				var revisions = SheetsImportTests.Instance("DocumentRevisions");
				var sheet = ProjectOpener.Instance.LoadedProject.Prj4_GetListSheets().Single(s => s.Name == "Sheet A-101");
				// items holds the screen's models, one per listed revision.
				var items = ((System.Collections.IEnumerable)SheetsImportTests.Member(revisions, "items")).Cast<DocumentRevisionModel>().ToList();
				// The screen must list the sheet's revisions in the order Revisions returns them,
				// compared by id; NotEmpty then ensures the comparison was not between two empty
				// lists.
				Assert.Equal(sheet.Revisions().Select(r => r.id), items.Select(i => i.revision.id));
				Assert.NotEmpty(items);
				Assert.Contains("Sheet A-101", ((UnityEngine.UI.Text)SheetsImportTests.Member(revisions, "docRevisionText")).text);
				// the filter typed at its place: the revision's number keeps its row, a text no revision has empties the list;
				// cleared with Backspace, the rows are back
				Func<string[]> rows = () =>
				{
					// Each read first runs three frames so the latest filter text has applied,
					// then keeps the models neither filtered out nor without a shown view, by
					// their revision strings.
					PlayerLoopHost.Run(3);
					return items.Where(i => !i.isFiltered && i.View != null && i.View.gameObject.activeInHierarchy).Select(i => i.revisionString).ToArray();
				};
				var all = rows();
				var filter = ((SimpleFilterViewImpl5)SheetsImportTests.Member(revisions, "filterInput")).TextField;
				SheetsImportTests.ClickAt(filter);
				// The first revision's own string is typed as the filter, and only its row must
				// stay.
				Input.HostType(items[0].revisionString);
				Assert.Equal(new[] { items[0].revisionString }, rows());
				// zz is typed after that text, so the filter matches no revision.
				Input.HostType("zz");
				Assert.Empty(rows());
				// One Backspace for each character of the whole filter text, revision string and
				// zz together, empties it.
				for (int i = filter.text.Length; i > 0; i--)
					CloudStart.Press(KeyCode.Backspace);
				Assert.Equal(all, rows());
				// view shows the picked revision's page drawn (dark on white); the preview's back, then the revisions' back
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(revisions, "view"));
				var revisionPreview = SheetsImportTests.Member(revisions, "previewScreen");
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => !(bool)CloudStart.Get(revisionPreview, "isLoadingSheet"), 5000));
				PlayerLoopHost.Run(5);
				SheetsImportTests.AssertPageDrawn((Texture2D)((ui.common.Element)CloudStart.Get(CloudStart.Get(revisionPreview, "pdvfView"), "img")).Image);
				// The preview's back is an iGUI element and the revisions' back a Unity UI button,
				// so each takes its own click helper; both are needed to reach the gallery.
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(revisionPreview, "back"));
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(revisions, "back"));
				PlayerLoopHost.Run(5);
				Assert.Equal("SHEETS_GALLERY_SCREEN", CloudStart.State);
			});
		}

		// The sheets gallery by the mouse, with five sheets: at the import (each of its rows shown) three described as on levels
		// 1, 2, 1 and the last one with no level (a PDF's sheets have no description: the filters' categories are the
		// descriptions' keys); straight after done the rows read with their descriptions and a sheet's preview shows its
		// own; the filters shown, the level's category expanded and its 2 picked (the rows follow it: the one sheet and those
		// with no level), picked again (all back); a new folder named by typing, two sheets picked in one select pass and
		// moved into it by the move toolbar (the folder's row picked): the project keeps their descriptions.
		[Fact]
		public void TheFiltersPickASheetAndASheetMovesIntoANewFolder()
		{
			// Five numbers give five pages, so five sheets to import.
			SheetsImportTests.ImportFromTheStart(data => SheetsImportTests.MakePdf(data, "A-101", "A-102", "A-103", "A-104", "A-105"), data =>
			{
				var gallery = SheetsImportTests.Instance("DocumentsGallery");
				Func<string, UnityEngine.UI.Button> button = name => (UnityEngine.UI.Button)SheetsImportTests.Member(gallery, name);
				var import = SheetsImportTests.Instance("SheetsImport");
				var items = ((System.Collections.IEnumerable)SheetsImportTests.Member(import, "items")).Cast<SheetImportElementModel>().ToList();
				// Every row must already have its view, since the edits below click inside them.
				Assert.All(items, item => Assert.NotNull(item.View));	// every row shown
				// Descriptions go by index to the rows in page order: the null leaves A-104 with
				// none, and the asserts below require Level to be the only category, with the
				// values 1 and 2.
				var descriptions = new[] { "Level: 1", "Level: 2", "Level: 1", null, "North gate" };
				for (int i = 0; i < items.Count; i++)
					if (descriptions[i] != null)
					{
						// the row's edit, its description field typed into, its confirm
						SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(items[i].View, "startEditBtn"));
						// The description field is clicked so the typed text goes into it before
						// confirm.
						SheetsImportTests.ClickAt((UnityEngine.UI.InputField)SheetsImportTests.Member(items[i].View, "descInputField"));
						Input.HostType(descriptions[i]);
						SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(items[i].View, "confirmEditBtn"));
					}
				SheetsImportTests.ClickAt((UnityEngine.UI.Button)SheetsImportTests.Member(import, "Done"));
				PlayerLoopHost.Run(10);
				// rows reads the rows on screen by the text they show, the sheet's name and its
				// description joined by " - ".
				Func<string[]> rows = () => UnityEngine.Object.FindObjectsOfType<DocumentFileItemView>().Where(r => r.gameObject.activeInHierarchy).Select(r => r.textName.text).OrderBy(n => n).ToArray();
				Assert.Equal(new[] { "Sheet A-101 - Level: 1", "Sheet A-102 - Level: 2", "Sheet A-103 - Level: 1", "Sheet A-104", "Sheet A-105 - North gate" }, rows());
				// Rows with a description must be looked up by their whole shown text.
				SheetsImportTests.ClickAt(Row("Sheet A-102 - Level: 2").clickAreaBtn);
				PlayerLoopHost.Run(5);
				var preview = SheetsImportTests.Member(SheetsImportTests.Member(gallery, "rightPanel"), "documentPanel");
				Assert.Equal("Level: 2", ((UnityEngine.UI.Text)SheetsImportTests.Member(preview, "descriptionText")).text);
				Func<string[]> listed = () =>
				{
					// Three frames first, so a toggle just clicked has filtered the tree before it
					// is read.
					PlayerLoopHost.Run(3);
					var names = new System.Collections.Generic.List<string>();
					((DocumentNode)SheetsImportTests.Member(gallery, "tree")).RunAction(n => { if (n.isFile && !n.isFiltered) names.Add(n.name); });
					return names.ToArray();
				};

				SheetsImportTests.ClickAt((Component)SheetsImportTests.Member(gallery, "toggleFiltersBtn"));
				// Single requires exactly one category shown, so a category made from North gate
				// would fail here.
				var category = UnityEngine.Object.FindObjectsOfType<SheetFilterCategoryView>().Single(c => c.gameObject.activeInHierarchy);
				Assert.Equal("Level", category.name);
				SheetsImportTests.ClickAt((Component)SheetsImportTests.Member(category, "expandCollapseButton"));
				var values = UnityEngine.Object.FindObjectsOfType<SheetFilterItemView>().Where(v => v.gameObject.activeInHierarchy).ToList();
				// The values are compared trimmed and sorted.
				Assert.Equal(new[] { "1", "2" }, values.Select(v => v.name.Trim()).OrderBy(n => n).ToArray());
				var two = values.Single(v => v.name.Trim() == "2");
				// Picking 2 keeps A-102, the one sheet at level 2, together with A-104 and A-105,
				// which have no level; the tree and the screen must agree.
				SheetsImportTests.ClickAt(two.toggle);
				Assert.Equal(new[] { "Sheet A-102", "Sheet A-104", "Sheet A-105" }, listed().OrderBy(n => n).ToArray());
				Assert.Equal(new[] { "Sheet A-102 - Level: 2", "Sheet A-104", "Sheet A-105 - North gate" }, rows());
				// Clicking 2 again unpicks it, and all five sheets are listed.
				SheetsImportTests.ClickAt(two.toggle);
				Assert.Equal(5, listed().Length);

				SheetsImportTests.ClickAt(button("createNewFolderBtn"));
				PlayerLoopHost.Run(3);
				// The new folder is the only folder row with its name field shown, since it opens
				// ready for its name.
				var folder = UnityEngine.Object.FindObjectsOfType<DocumentFolderItemView>().Single(r => r.inputField.gameObject.activeInHierarchy);
				SheetsImportTests.ClickAt(folder.inputField);
				// The name it opens with is erased key by key before typing.
				for (int i = folder.inputField.text.Length; i > 0; i--)
					CloudStart.Press(KeyCode.Backspace);
				Input.HostType("Plans");
				CloudStart.Press(KeyCode.Return);
				PlayerLoopHost.Run(5);
				// Return ends the naming, and the folder row must now show Plans.
				Assert.Equal("Plans", folder.textName.text);

				SheetsImportTests.ClickAt(button("selectModeBtn"));
				PlayerLoopHost.Run(2);
				// Both rows are picked within one select pass, each click adding to the picked
				// rows.
				foreach (var picked in new[] { "Sheet A-101 - Level: 1", "Sheet A-105 - North gate" })
				{
					SheetsImportTests.ClickAt(Row(picked).clickAreaBtn);
					PlayerLoopHost.Run(2);
				}
				// The move toolbar asks for a target: the folder's row is picked, then apply moves
				// the two sheets.
				SheetsImportTests.ClickAt(button("moveToBtn"));
				PlayerLoopHost.Run(3);
				SheetsImportTests.ClickAt(UnityEngine.Object.FindObjectsOfType<DocumentFolderItemView>().Single(r => r.textName.text == "Plans").clickAreaBtn);
				PlayerLoopHost.Run(2);
				SheetsImportTests.ClickAt(button("moveToApplyBtn"));
				PlayerLoopHost.Run(5);
				// the project's database: the two in the folder, with their descriptions
				var kept = new System.Collections.Generic.List<string>();
				// The project's documents table is read through try_transaction_rollback, with the
				// lambda returning ResultInfo.Ok.
				ProjectOpener.Instance.LoadedProject.try_transaction_rollback(dbc =>
				{
					// A moved sheet's name carries the folder as a Plans/ prefix; joining each
					// name with its description checks that both survived the move.
					kept.AddRange(dbc.Table<vib.db.Document>().ToList().Where(d => d.name.StartsWith("Plans/")).Select(d => d.name + " - " + d.description).OrderBy(n => n));
					return amazon.lib.ResultInfo.Ok;
				});
				// Exactly the two picked sheets are in the folder, in name order.
				Assert.Equal(new[] { "Plans/Sheet A-101 - Level: 1", "Plans/Sheet A-105 - North gate" }, kept);
			});
		}
	}
}
