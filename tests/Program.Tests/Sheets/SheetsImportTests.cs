/*
 * Holds the steps every sheets test builds on, and tests the PDF import itself. ImportFromTheStart
 * runs the viewer from login to the sheets gallery and queues the file from makeFile for the next
 * open-file dialog through the PCNATIVEDIALOGS_ANSWERS variable. It then clicks import and hands
 * the viewer's folder to check while the whole start is still running. Instance and Member reach
 * screens and their non-public members by name through reflection; ClickAt turns a Unity UI
 * element's place into a mouse click at that screen point. The two tests cover a good PDF, with
 * its previews and a rename, and a file that is no PDF.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using UnityEngine;
using Xunit;
using Program.Tests.Cloud;

namespace Program.Tests.Sheets
{
	// The sheets gallery's import from the viewer's start: the gallery's import button, the open file dialog (its
	// stand-in answers with the file queued here), the PDF described in the progress screen, the import screen.
	[Collection("PlayerLoop")]
	public class SheetsImportTests
	{
		/// <summary>
		/// Instance looks types up by full name in the assembly that defines aux.Singleton.
		/// </summary>
		static readonly Assembly Viewer001 = typeof(aux.Singleton<>).Assembly;

		internal static object Instance(string typeName)
		{
			// typeName must be a full type name in Viewer001; the first active object of that type
			// found in the scene is returned.
			return UnityEngine.Object.FindObjectOfType(Viewer001.GetType(typeName));
		}

		internal static object Member(object target, string name)
		{
			var type = target.GetType();
			// Properties are tried first, public or not.
			var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (property != null)
				return property.GetValue(target, null);
			// Fields are searched up the base types, because GetField with these flags does not
			// return a base class's private fields; a name found as neither property nor field
			// throws MissingMemberException naming the type and member.
			for (; type != null; type = type.BaseType)
			{
				var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (field != null)
					return field.GetValue(target);
			}
			throw new MissingMemberException(target.GetType().Name, name);
		}

		// A page drawn into a picture: its frame and title dark on white.
		internal static void AssertPageDrawn(Texture2D picture)
		{
			// Dark means all three channels under 100, and white means exactly 255 in each: an
			// all-white picture fails the first check, and one with no pure white fails the
			// second.
			var pixels = picture.GetPixels32();
			Assert.Contains(pixels, p => p.r < 100 && p.g < 100 && p.b < 100);
			Assert.Contains(pixels, p => p.r == 255 && p.g == 255 && p.b == 255);
		}

		// A click (clicks 2: a double click) with the mouse at a Unity UI element's place (its middle, where its screen canvas shows it).
		internal static void ClickAt(UnityEngine.Component element, int clicks = 1)
		{
			// GetWorldCorners fills bottom left, top left, top right, bottom right, so corners 0
			// and 2 are opposite and their midpoint is the element's middle.
			var corners = new Vector3[4];
			((RectTransform)element.transform).GetWorldCorners(corners);
			var canvas = element.GetComponentInParent<Canvas>().rootCanvas.transform;
			// The middle, in the root canvas's local space, is measured from the canvas's middle;
			// adding half the screen turns it into screen pixels, so on a 1920 by 1080 screen a
			// local (0, 0) is clicked at (960, 540).
			Program.Tests.Tools.ObjectInfoTests.Click(canvas.InverseTransformPoint((corners[0] + corners[2]) / 2) + new Vector3(Screen.width / 2f, Screen.height / 2f), clicks);
		}

		// A PDF of two sheets (or of the sheets numbered), each titled in large letters over smaller notes and a frame.
		internal static string MakePdf(string folder)
		{
			// The default pair, A-101 and A-102, that most tests expect.
			return MakePdf(folder, "A-101", "A-102");
		}

		internal static string MakePdf(string folder, params string[] numbers)
		{
			var builder = new PdfDocumentBuilder();
			var font = builder.AddStandard14Font(Standard14Font.Helvetica);
			foreach (var number in numbers)
			{
				// false makes an A4 page in landscape, about 842 by 595 points, so the 800 by 550
				// frame from (20, 20) ends at (820, 570), inside the page; previews and exports
				// are checked for width greater than height.
				var page = builder.AddPage(PageSize.A4, false);
				page.DrawRectangle(new PdfPoint(20, 20), 800, 550, 4);
				// The 28 point title is the large dark text, and the imported sheet names match
				// it, as "Sheet " plus the number.
				page.AddText("Sheet " + number, 28, new PdfPoint(60, 500), font);
				page.AddText("notes", 10, new PdfPoint(60, 60), font);
			}
			// The file is always plans.pdf in the folder given.
			var path = Path.Combine(folder, "plans.pdf");
			File.WriteAllBytes(path, builder.Build());
			return path;
		}

		// The README's start (the cloud and service stand-ins, then the viewer): logs in, opens a local project from the
		// projects gallery, goes to the sheets (the toolbar's 2D button), answers the next file dialog with the file,
		// clicks at the gallery's import button and runs the frames the import takes.
		internal static void ImportFromTheStart(Func<string, string> makeFile, Action<string> check)
		{
			// The CloudStart is disposed when the using ends, after check has run.
			using (var start = new CloudStart())
			{
				// a name of its own: the gallery may still list the projects of an earlier start's working folder
				string name = "Harbour office " + Guid.NewGuid().ToString("N").Substring(0, 6);
				Program.Tests.Service.GalleryTests.MakeLocalProject(start, name);
				start.StartViewer();
				CloudStart.LogIn("bo@example.org", "secret");
				// opening waits on the local service's link: fail here, not hang, if an earlier start in this
				// process ended it (ServiceClient.End at quit: a new process would start a new one)
				Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => DorviLin.ServiceClient.Singleton.IsConnected, 5000),
					"the viewer is not linked to the local service");
				// The project is waited for in the gallery by its unique name, and its element's
				// Action opens it.
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => Program.Tests.Service.GalleryTests.Elements().Any(e => e.Title == name), 5000);
				Program.Tests.Service.GalleryTests.Elements().First(e => e.Title == name).Action();
				// Up to 300 frames, each followed by a 10 ms sleep, wait for the project's 3D
				// scene; the loop ends early at SCENE_SCREEN but does not fail on its own, leaving
				// the gallery assertion below to fail.
				for (int frame = 0; frame < 300 && CloudStart.State != "SCENE_SCREEN"; frame++)
				{
					PlayerLoopHost.Step();
					System.Threading.Thread.Sleep(10);
				}
				// the mouse at the toolbar's 2D button once the screens have stopped moving (no input is taken before)
				Program.Tests.Tools.LayersTests.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "mode2d"));
				Assert.Equal("SHEETS_GALLERY_SCREEN", CloudStart.State);

				// The answers file holds one answer per line, the made file first; the export test
				// appends further answers to it.
				var answers = Path.Combine(start.ViewerFolder, "dialog-answers.txt");
				File.WriteAllText(answers, makeFile(start.ViewerFolder) + "\n");
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
				try
				{
					ClickAt((UnityEngine.UI.Button)Member(Instance("DocumentsGallery"), "importSheets"));
					// the frames until the progress screen leaves
					PlayerLoopHost.Step();
					// The step above lets the progress screen appear; up to 30 more steps run
					// while it stays.
					for (int frame = 0; frame < 30 && CloudStart.State == "PROGRESS_SCREEN"; frame++)
						PlayerLoopHost.Step();
					// check runs inside both the using and the try, so the viewer and the queued
					// answers stay in place for everything it does.
					check(start.ViewerFolder);
				}
				finally
				{
					// The variable is cleared even when check fails, so no later start reads these
					// answers.
					Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
				}
			}
		}

		// A row's name edited (its edit, its name field typed into, its confirm) and done, all at their places: no exception.
		[Fact]
		public void APdfOfTwoPagesGivesTwoSheetsToImportWithPreviewsRenderedFromIt()
		{
			// Exceptions logged anywhere in the viewer during the import are collected and must
			// stay empty at the end.
			var exceptions = new System.Collections.Generic.List<string>();
			Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
			Application.logMessageReceived += onLog;
			ImportFromTheStart(MakePdf, data =>
			{
				Assert.Equal("SHEETS_IMPORT_SCREEN", CloudStart.State);
				var items = ((IEnumerable)Member(Instance("SheetsImport"), "items")).Cast<object>().ToList();
				// Two pages give two rows, named from their titles.
				Assert.Equal(2, items.Count);
				Assert.Equal(new[] { "Sheet A-101", "Sheet A-102" }, items.Select(i => (string)Member(i, "sheetName")).ToArray());
				foreach (var item in items)
				{
					// the preview: the landscape page drawn (its frame and title dark on white)
					var preview = new Texture2D(2, 2);
					// thumbPath names a picture file for each row; LoadImage sizes the texture to
					// that picture.
					Assert.True(preview.LoadImage(File.ReadAllBytes((string)Member(item, "thumbPath"))));
					Assert.True(preview.width > preview.height);
					AssertPageDrawn(preview);
				}

				// the second row renamed: its edit shows its name field in its name's stead, the name typed, its confirm
				var row = ((SheetImportElementModel)items[1]).View;
				ClickAt((UnityEngine.UI.Button)Member(row, "startEditBtn"));
				var field = (UnityEngine.UI.InputField)Member(row, "nameInputField");
				// The edit hides the name text in favour of the name field.
				Assert.False(((UnityEngine.UI.Text)Member(row, "nameText")).gameObject.activeSelf);
				ClickAt(field);
				// The field is emptied key by key before the new name is typed.
				for (int i = field.text.Length; i > 0; i--)
					CloudStart.Press(KeyCode.Backspace);
				Input.HostType("Ground floor");
				ClickAt((UnityEngine.UI.Button)Member(row, "confirmEditBtn"));
				// Confirm puts the typed name into the row's name text.
				Assert.Equal("Ground floor", ((UnityEngine.UI.Text)Member(row, "nameText")).text);

				// Done: the project holds two sheets, each a page of the PDF, and the gallery lists them
				ClickAt((UnityEngine.UI.Button)Member(Instance("SheetsImport"), "Done"));
				PlayerLoopHost.Run(10);
				Assert.Equal("SHEETS_GALLERY_SCREEN", CloudStart.State);
				// Page numbers start at 0: A-101 is page 0 and the renamed A-102 page 1, so the
				// rename reached the project.
				var sheets = ProjectOpener.Instance.LoadedProject.Prj4_GetListSheets().OrderBy(sheet => sheet.PageNumber).ToList();
				Assert.Equal(new[] { "Sheet A-101", "Ground floor" }, sheets.Select(sheet => sheet.Name).ToArray());
				Assert.Equal(new[] { 0, 1 }, sheets.Select(sheet => sheet.PageNumber).ToArray());
				// The renamed sheet keeps its raster file on disk.
				Assert.True(File.Exists(sheets[1].Body.FullLocalPath(vib.Project.ContentSubtype.RASTER)));
				var listed = new System.Collections.Generic.List<string>();
				((DocumentNode)Member(Instance("DocumentsGallery"), "tree")).RunAction(node => { if (node.isFile) listed.Add(node.name); });
				// The gallery's tree lists both sheets by their new names, in name order.
				Assert.Equal(new[] { "Ground floor", "Sheet A-101" }, listed.OrderBy(n => n).ToArray());
			});
			// The handler is removed before the check so later logs are not collected.
			Application.logMessageReceived -= onLog;
			Assert.Empty(exceptions);
		}

		/// <summary>
		/// An unreadable file must leave the viewer in the gallery with an error logged, not an
		/// import screen.
		/// </summary>
		[Fact]
		public void AFileThatIsNoPdfIsToldAndLeavesTheImportInTheGallery()
		{
			string error = null;
			// Only an Error log naming notes.pdf is kept; if none comes, error stays null and the
			// Contains check fails.
			Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Error && message.Contains("notes.pdf")) error = message; };
			Application.logMessageReceived += onLog;
			try
			{
				// The file is plain text under a .pdf name, so only its content can show it is no
				// PDF.
				ImportFromTheStart(data =>
				{
					var path = Path.Combine(data, "notes.pdf");
					File.WriteAllText(path, "not a PDF");
					return path;
				}, data =>
				{
					// The import ends back in the gallery with no rows to import.
					Assert.Equal("SHEETS_GALLERY_SCREEN", CloudStart.State);
					Assert.Empty((IEnumerable)Member(Instance("SheetsImport"), "items"));
					Assert.Contains("not in PDF format", error);
				});
			}
			finally
			{
				// The handler is removed in finally, so it never outlives this test.
				Application.logMessageReceived -= onLog;
			}
		}
	}
}
