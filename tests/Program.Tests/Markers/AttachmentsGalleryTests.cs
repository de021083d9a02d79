/*
 * Makes two PNG pictures in memory, attaches them as comments to one issue, writes that issue to a
 * .vimmrk file with ExportFile and imports it through the tracker toolbar. The file dialog's
 * answer comes from a file named by the PCNATIVEDIALOGS_ANSWERS variable. The attachments gallery
 * is then opened, and its elements are gathered through its controller. Both pictures are exported
 * from select mode and one from the full view, and each written file is compared byte for byte
 * with the PNG it came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Program.Tests.Cloud;
using Program.Tests.Tools;
using ui.screens.gallery.mvc;
using UnityEngine;
using Xunit;
using static Program.Tests.Galleries.ScreenshotsTests;

namespace Program.Tests.Markers
{
	// The attachments gallery through the start with the demo project open in 3D: an issue with two pictures attached to its comments
	// (imported with the issue tracker's import button from a file of issues) is listed by the attachments gallery,
	// which the tracker toolbar's attachments button opens; select mode's group export writes both into a folder; a
	// picture's row, double-clicked, opens it in the full view, whose export writes it to the file chosen.
	[Collection("PlayerLoop")]
	public class AttachmentsGalleryTests
	{
		[Fact]
		public void TheGalleryListsAnIssuesAttachedPictureAndOpensIt()
		{
			using (var start = DemoStart.Open())
			{
				var picture = new Texture2D(40, 30);
				// Every pixel is the default Color32; of this picture only its 40x30 size is
				// checked later, in the full view.
				picture.SetPixels32(new Color32[40 * 30]);
				var png = picture.EncodeToPNG();
				// A second picture of another size and colour, so the two exported files differ in
				// their bytes.
				var crack = new Texture2D(20, 10);
				crack.SetPixels32(Enumerable.Repeat(new Color32(200, 90, 10, 255), 20 * 10).ToArray());
				var crackPng = crack.EncodeToPNG();
				var issue = new vim.Marker("ann@example.org", null, null, null, null, null, null, null) { Title = "Cracked tile" };
				issue.Comments.Add(new vim.Marker.AttachmentComment("ann@example.org", "image/png", png.Length, "tile.png", new MemoryStream(png), null));
				issue.Comments.Add(new vim.Marker.AttachmentComment("ann@example.org", "image/png", crackPng.Length, "quay-crack.png", new MemoryStream(crackPng), null));
				var file = Path.Combine(start.ViewerFolder, "issues.vimmrk");
				// With false the issue is written as a .vimmrk; ClashTests passes true for a
				// .bcfzip.
				new vim.MarkerAPI.ExportFile(new List<vim.Marker> { issue }, false, file, p => true, r => { });
				var answers = Path.Combine(start.ViewerFolder, "dialog-answers.txt");
				// The answers file names the file the import dialog returns; the variable is
				// cleared in finally, so no later dialog reads it even if the click throws.
				File.WriteAllText(answers, file + "\n");
				Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", answers);
				// The toolbar is fetched from the tracker's singleton before the tracker mode is
				// entered, and is used for both the import and the attachments button.
				var toolbar = CloudStart.Get(aux.Singleton<IssueTrackerScreen>.Instance, "toolbar");
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(CloudStart.Instance("SuperTopToolbar"), "modeIssueTracker"));	// the tracker
				try
				{
					CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(toolbar, "importButton"));
				}
				finally
				{
					Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_ANSWERS", null);
				}

				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(toolbar, "attachesButton"));	// the tracker toolbar's attachments button
				Assert.Equal("ATTACHMENTS_GALLERY_SCREEN", CloudStart.State);
				Assert.False(AttachmentsScreen.Instance.Minimized);
				var elements = new List<GalleryElementModel>();
				AttachmentsScreen.Instance.Controller.ForEach(elements.Add);
				// Sorted by title, because the gallery's own order is not what is checked here.
				Assert.Equal(new[] { "quay-crack.png", "tile.png" }, elements.Select(e => e.Title).OrderBy(t => t));

				// select mode: both rows' selection marks, the group export into a folder
				ObjectInfoTests.Click(At((iGUI.iGUIElement)CloudStart.Get(AttachmentsScreen.Instance, "selectButton")), 1);
				foreach (var e in elements)
					ObjectInfoTests.Click(At((iGUI.iGUIElement)CloudStart.Get(e.View, "selectionElement")), 1);
				var folder = Directory.CreateDirectory(Path.Combine(start.ViewerFolder, "exported")).FullName;
				Export((iGUI.iGUIElement)CloudStart.Get(AttachmentsScreen.Instance, "exportGroupButton"), folder,
					Path.Combine(folder, "tile.png"), Path.Combine(folder, "quay-crack.png"));
				Assert.Equal(png, File.ReadAllBytes(Path.Combine(folder, "tile.png")));
				Assert.Equal(crackPng, File.ReadAllBytes(Path.Combine(folder, "quay-crack.png")));
				// Exactly two files: the group export writes nothing else into the folder.
				Assert.Equal(2, Directory.GetFiles(folder).Length);

				Program.Tests.Galleries.ScreenshotsTests.DoubleClick(elements.Single(e => e.Title == "tile.png"));	// its row
				// the picture is read on a thread of its own, shown on the main thread
				var image = (iGUI.iGUIImage)CloudStart.Get(AttachmentFullViewScreen.Instance, "fullViewImage");
				// Pumps the player loop for up to 5000 ms until the full view's image is set,
				// since it arrives from another thread.
				Program.Tests.Service.ServiceLinkTests.RunUntil(() => image.image != null, 5000);
				Assert.Equal("ATTACHMENT_FULL_VIEW", CloudStart.State);
				var shown = (Texture2D)image.image;
				// The 40x30 size tells the tile picture apart from the 20x10 one.
				Assert.Equal(new Vector2(40, 30), new Vector2(shown.width, shown.height));
				var one = Path.Combine(start.ViewerFolder, "one.png");	// the full view's export, the picture shown
				Export((iGUI.iGUIElement)CloudStart.Get(AttachmentFullViewScreen.Instance, "export"), one, one);
				// The full view's export writes the attached PNG's own bytes, not a new encoding
				// of the texture shown.
				Assert.Equal(png, File.ReadAllBytes(one));
				// the left panel's toggle (beside the full view's back) opens the menu and closes it; back goes to the gallery
				LayersTests.OpenAndCloseTheMenu();
				CloudStart.ClickAt((iGUI.iGUIElement)CloudStart.Get(AttachmentFullViewScreen.Instance, "backToGallery"));
				Assert.Equal("ATTACHMENTS_GALLERY_SCREEN", CloudStart.State);
			}
		}
	}
}
