/*
 * Drives the screenshot gallery with real mouse clicks. One test takes four shots from the main
 * menu and sorts the gallery by name. It then deletes three shots in select mode and exports the
 * fourth, both from select mode and from the full view, before deleting it from the full view.
 * Elements reads the gallery's current rows. At turns an on-screen element's rect into a mouse
 * position, and DoubleClick and Export build on it; they are internal so VideoTracksTests reuses
 * them. Each helper looks the gallery screen up again through CloudStart.Instance, so it can only
 * run once that screen exists.
 */
using System.Collections.Generic;
using System.Linq;
using Program.Tests.Cloud;
using Program.Tests.Tools;
using ui.screens.gallery.mvc;
using UnityEngine;
using Xunit;

namespace Program.Tests.Galleries
{
	// Screenshots through the start with the demo project open in 3D: the main menu's screen shot button keeps a screenshot
	// in the project, the screenshots gallery lists it (ordered by name by its order's list), it opens in full view (its
	// picture read from the project) and the full view's delete (confirmed) takes it out of the gallery and the project.
	[Collection("PlayerLoop")]
	public class ScreenshotsTests
	{
		/// <summary>
		/// Builds a new list on every call by walking the controller with ForEach, so a later call
		/// no longer lists rows that a delete removed.
		/// </summary>
		static List<GalleryElementModel> Elements()
		{
			var list = new List<GalleryElementModel>();
			((ScreenShotsScreen)CloudStart.Instance("ui.screens.gallery.mvc.ScreenShotsScreen")).Controller.ForEach(list.Add);
			return list;
		}

		// A double click with the mouse at an item's row (its element view) in a gallery.
		internal static void DoubleClick(GalleryElementModel element)
		{
			Assert.True(element.View != null, element.Title + " has no row on screen");
			// Holder is a non-public property of GalleryElementView and is read by reflection.
			// Renaming it still compiles, but GetProperty then returns null and this line throws
			// when it runs.
			var row = (ui.common.Area)typeof(GalleryElementView).GetProperty("Holder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(element.View, null);
			ObjectInfoTests.Click(At(row), 2);
		}

		// The middle of an element's place on the screen (pixels, y up, as the mouse gives it).
		internal static Vector3 At(iGUI.iGUIElement element)
		{
			var place = element.getAbsoluteRect();
			// The rect's y grows downward, so it is flipped against Screen.height to get the
			// mouse's upward y. For example, a rect centred 100 px from the top of a 768 px screen
			// gives y 668.
			return new Vector3(place.center.x, Screen.height - place.center.y, 0);
		}

		// An export: the mouse at its button once the screens have stopped moving (a click on a moving button is no
		// click), the native file or folder dialog answering the path, the frames until the export's progress screen
		// has left; the files it wrote.
		internal static void Export(iGUI.iGUIElement button, string answer, params string[] files)
		{
			// The wait is asserted, so an animation that never stops fails here instead of as a
			// click that was silently lost.
			Assert.True(Program.Tests.Service.ServiceLinkTests.RunUntil(() => !Object.FindObjectsOfType<ui.common.Animatable>().Any(a => a.IsInTheProcessOfAnimation), 3000));
			var answers = System.IO.Path.GetTempFileName();
			System.IO.File.WriteAllText(answers, answer + "\n");
			// The native dialog reads its answer from the file that this variable names; the
			// answer line ends with a newline.
			System.Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
			try
			{
				ObjectInfoTests.Click(At(button), 1);
			}
			finally
			{
				// Runs even if the click throws, so a later dialog in the same process never reads
				// this answer.
				System.Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
				System.IO.File.Delete(answers);
			}
			// Waits up to 5000 for every expected file and for the progress screen to leave. The
			// wait's result is not asserted; the Assert.All below names any missing file instead.
			Program.Tests.Service.ServiceLinkTests.RunUntil(() => files.All(System.IO.File.Exists) && CloudStart.State != "PROGRESS_SCREEN", 5000);
			Assert.All(files, f => Assert.True(System.IO.File.Exists(f), f + " not written"));
		}

		// The picture a shot keeps in the project.
		static byte[] Picture(vib.Project.IContent body)
		{
			// Copies the full picture stream into memory, so tests can compare exported files byte
			// for byte against what the project keeps.
			using (var stream = body.GetStream(vib.Project.ContentSubtype.imgStilStream))
			using (var bytes = new System.IO.MemoryStream())
			{
				stream.CopyTo(bytes);
				return bytes.ToArray();
			}
		}

		// select mode (the gallery's select button): three shots' selection marks picked, the group export and delete are
		// open; the group delete (confirmed) takes the three out, select mode ends and the rows are back to normal. Clicked
		// with the mouse at their places.
		static void SelectModePicksTwoRowsAndDeletesThem(vib.Project project, string kept)
		{
			var screen = CloudStart.Instance("ui.screens.gallery.mvc.ScreenShotsScreen");
			// mark reads a row view's selectionElement field; press clicks a named element of the
			// gallery screen at its place.
			System.Func<GalleryElementModel, ui.common.MultistateButton> mark = e => (ui.common.MultistateButton)CloudStart.Get(e.View, "selectionElement");
			System.Action<string> press = name => ObjectInfoTests.Click(At((iGUI.iGUIElement)CloudStart.Get(screen, name)), 1);
			press("selectButton");
			Assert.All(Elements(), e => Assert.True(mark(e).enabled, e.Title + "'s selection mark is off"));
			Assert.False(((ui.common.Element)CloudStart.Get(screen, "deleteGroupButton")).Active);
			// Every row but the kept one. The count assert below holds only when the gallery has
			// exactly four rows, the four shots this test took.
			var picked = Elements().Where(e => e.Id != kept).ToList();
			Assert.Equal(3, picked.Count);
			foreach (var e in picked)
				ObjectInfoTests.Click(At(mark(e)), 1);
			// State 1 is the mark's picked state.
			Assert.All(picked, e => Assert.Equal(1, mark(e).CurrentState));
			Assert.True(((ui.common.Element)CloudStart.Get(screen, "exportGroupButton")).Active);
			Assert.True(((ui.common.Element)CloudStart.Get(screen, "deleteGroupButton")).Active);

			press("deleteGroupButton");
			CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("MessageBoxWindow"), "okButton"));
			Assert.Equal(new[] { kept }, Elements().Select(e => e.Id));
			Assert.Equal(new[] { kept }, project.Prj4_GetScreenshots().Select(x => x.UUID));
			var row = Elements().Single();
			Assert.False(row.VisualState.Has(GalleryElementModel.VisualStateEnum.InSelecionMode));
			Assert.False(mark(row).enabled);
		}

		// select mode: the kept shot's selection mark picked, the group export (its folder chosen) writes the shot as
		// <title>.jpg holding its picture; select mode ends.
		static void SelectModeExportsARow(vib.Project.Screenshot shot, string folder)
		{
			var screen = CloudStart.Instance("ui.screens.gallery.mvc.ScreenShotsScreen");
			ObjectInfoTests.Click(At((iGUI.iGUIElement)CloudStart.Get(screen, "selectButton")), 1);
			var row = Elements().Single(e => e.Id == shot.UUID);
			ObjectInfoTests.Click(At((iGUI.iGUIElement)CloudStart.Get(row.View, "selectionElement")), 1);
			// Any ':' in the title becomes '.', so a title such as "Screen Shot 10:15" is expected
			// as "Screen Shot 10.15.jpg". The dialog is answered with the folder, not a file.
			var file = System.IO.Path.Combine(folder, shot.Name.Replace(':', '.') + ".jpg");
			Export((iGUI.iGUIElement)CloudStart.Get(screen, "exportGroupButton"), folder, file);
			Assert.Equal(Picture(shot.Body), System.IO.File.ReadAllBytes(file));
			Assert.False(row.VisualState.Has(GalleryElementModel.VisualStateEnum.InSelecionMode));
		}

		[Fact]
		public void AScreenshotTakenIsListedOpensInFullViewAndIsDeleted()
		{
			using (var start = DemoStart.Open())
			{
				Assert.Equal("SCENE_SCREEN", CloudStart.State);
				var project = ProjectOpener.Instance.LoadedProject;
				// Counting first lets each wait below look for one more shot than before, whatever
				// the project already held.
				int before = project.Prj4_GetScreenshots().Count;

				for (int i = 1; i <= 4; i++)	// the last one's way is followed; select mode takes the other three
				{
					DemoStart.Click("ui.screens.MainMenu", "screenShot");
					// The wait's result is not asserted; the asserts on the last shot catch a shot
					// that never arrived.
					Program.Tests.Service.ServiceLinkTests.RunUntil(() => project.Prj4_GetScreenshots().Count >= before + i, 3000);
				}
				var taken = project.Prj4_GetScreenshots().Last();
				Assert.StartsWith("Screen Shot ", taken.Name);
				Assert.True(taken.Body.IsLocalExist(vib.Project.ContentSubtype.imgStilStream));
				Assert.True(taken.Body.IsLocalExist(vib.Project.ContentSubtype.imgThumb));

				LayersTests.Menu("screenshots");	// the left panel opened, its gallery button
				Assert.Equal("SCREENSHOTS_GALLERY_SCREEN", CloudStart.State);
				Assert.False(((ui.common.Screen)CloudStart.Instance("ui.screens.gallery.mvc.ScreenShotsScreen")).Minimized);
				var element = Elements().Single(e => e.Id == taken.UUID);
				Assert.Equal(taken.Name, element.Title);
				// the order's button folds out its items over the tiles (the 4th lies under them), by name picked (by date at start)
				var screen = (ScreenShotsScreen)CloudStart.Instance("ui.screens.gallery.mvc.ScreenShotsScreen");
				var order = (ui.common.ExpandableComboBox)CloudStart.Get(screen, "orderBy");
				CloudStart.ClickAt(order.ToggleButon);
				// The order's item is found by the enum's int value.
				CloudStart.ClickAt(order.Items.Find((int)GalleryScrollView.SortingTypeEnum.ByName).holder);
				Assert.Equal(GalleryScrollView.SortingTypeEnum.ByName, screen.Controller.SortingType);
				Assert.False(order.Expanded);
				// The order matters. After the delete only the taken shot is left, and the export
				// then looks up its row by UUID.
				SelectModePicksTwoRowsAndDeletesThem(project, taken.UUID);
				SelectModeExportsARow(taken, start.ViewerFolder);

				DoubleClick(element);
				PlayerLoopHost.Run(30);
				Assert.Equal("SCREENSHOT_FULLVIEW_SCREEN", CloudStart.State);
				var fullView = CloudStart.Instance("ui.screens.gallery.mvc.ScreenShotFullViewScreen");
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => ((iGUI.iGUIImage)CloudStart.Get(fullView, "fullViewImage")).image != null, 3000);
				var picture = (Texture2D)((iGUI.iGUIImage)CloudStart.Get(fullView, "fullViewImage")).image;
				// The full view's picture is as wide as the screen.
				Assert.Equal(Screen.width, picture.width);
				var one = System.IO.Path.Combine(start.ViewerFolder, "one.jpg");	// the full view's export, the picture shown
				// Here the dialog is answered with the whole file path, unlike the group export,
				// which takes a folder.
				Export((iGUI.iGUIElement)CloudStart.Get(fullView, "export"), one, one);
				Assert.Equal(Picture(taken.Body), System.IO.File.ReadAllBytes(one));
				Assert.Equal(taken.Name, ((ui.common.Element)CloudStart.Get(fullView, "titleElement")).Title);
				// the left panel's toggle (beside the full view's back) opens the menu and closes it; back goes to the gallery
				LayersTests.OpenAndCloseTheMenu();
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(fullView, "backToGallery"));
				Assert.Equal("SCREENSHOTS_GALLERY_SCREEN", CloudStart.State);
				// there the menu opened over the tiles: its section cut (over the first tile); there its objects (over the
				// strip's plane / box toggle) list the layers; its screenshots back to the gallery
				LayersTests.Menu("sectionCut");
				Assert.Equal("SECTION_CUT", CloudStart.State);
				LayersTests.Menu("objects");
				Assert.Same(CloudStart.Instance("layers.LayersWindow"), CloudStart.Get(CloudStart.Instance("ui.screens.RightPanel"), "Child"));
				LayersTests.Menu("screenshots");
				DoubleClick(element);
				PlayerLoopHost.Run(30);

				// the delete's message box (the mouse at its buttons): Cancel keeps the shot, OK deletes it
				var box = CloudStart.Instance("MessageBoxWindow");
				ObjectInfoTests.Click(At((iGUI.iGUIElement)CloudStart.Get(fullView, "delete")), 1);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(box, "cancelButton"));
				Assert.Contains(project.Prj4_GetScreenshots(), s => s.UUID == taken.UUID);
				Assert.Equal("SCREENSHOT_FULLVIEW_SCREEN", CloudStart.State);
				ObjectInfoTests.Click(At((iGUI.iGUIElement)CloudStart.Get(fullView, "delete")), 1);
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(box, "okButton"));
				// Elements is rebuilt, so it reflects the delete.
				Assert.DoesNotContain(Elements(), e => e.Id == taken.UUID);
				Assert.DoesNotContain(project.Prj4_GetScreenshots(), s => s.UUID == taken.UUID);
			}
		}
	}
}
