using System;
using System.IO;
using System.Linq;
using vib.db;
using Xunit;

namespace Program.Tests.Project
{
	// A v4 project (its folder and database): a revision and its contents are kept and read back on reopening.
	public class V4ProjectTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "vib-tests-" + Guid.NewGuid().ToString("N"));

		public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

		[Fact]
		public void RevisionAndContentAreReadBack()
		{
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, "tower.vimproj");
			var settings = Path.Combine(dir, "settings.json");
			File.WriteAllText(settings, "{\"units\":\"m\"}");
			int revId;
			using (var p = vib.Project.OpenOrCreateFolderStorage(path))
			{
				revId = p.initProjectV4("Tower", true).id;
				p.Prj4_UpdateContent("settings.json", settings, ContentType.APP_SETTINGS);
			}
			using (var p = vib.Project.Open(path, null, false, true))
			{
				Assert.True(p.IsFolderStorage);
				Assert.Equal("Tower", p.Title);
				Assert.Equal(revId, p.currentProjectRev.id);
				var content = p.GetContent(ContentType.APP_SETTINGS);
				Assert.True(content.IsLocalExistByIndex(0));
				Assert.Equal("{\"units\":\"m\"}", File.ReadAllText(content.FullLocalPathByIndex(0)));
				Assert.True(p.Prj4_IsEmpty());
			}
		}
		// The sheets gallery filters by the sheets' descriptions ("key: value" lines) and shows a sheet's PDF page,
		// which a new import replaces.
		[Fact]
		public void SheetDescriptionsGroupByKeyAndAnUpdatedPdfReplacesTheDrawing()
		{
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, "tower.vimproj");
			var first = Path.Combine(dir, "a.pdf");
			var second = Path.Combine(dir, "b.pdf");
			File.WriteAllText(first, "first");
			File.WriteAllText(second, "second");
			using (var p = vib.Project.OpenOrCreateFolderStorage(path))
			{
				p.initProjectV4("Tower", true);
				var ground = p.Prj4_AddSheetPDF(new System.Collections.Generic.List<string> { "Plans", "Ground" }, null, first, 0, "", 0);
				ground.SetDescription("Level: 0\nDiscipline: Architecture");
				ground.SaveChanges();
				var roof = p.Prj4_AddSheetPDF(new System.Collections.Generic.List<string> { "Plans", "Roof" }, null, first, 1, "", 0);
				roof.SetDescription("Level: 5\nDiscipline: Architecture");
				roof.SaveChanges();

				var groups = p.Prj4_GetSheetGroups();
				Assert.Equal(new[] { "0", "5" }, groups["Level"].OrderBy(v => v).ToArray());
				Assert.Equal(new[] { "Architecture" }, groups["Discipline"].ToArray());

				roof.UpdatePDF(null, second, 2, "", 1);
				var stored = p.Prj4_GetListSheets().Single(s => s.uuid == roof.uuid);
				Assert.Equal("second", File.ReadAllText(stored.Body.FullLocalPathByIndex(0)));
				Assert.Equal(new[] { p.currentProjectRev.id }, stored.Revisions().Select(r => r.id).ToArray());
			}
		}
		// The project's contents (what an offline open downloads: RequestAllContent) list the files of its documents
		// as the current revision has them, also those a document kept from an earlier revision.
		[Fact]
		public void AllContentListsTheSheetOfAnEarlierRevision()
		{
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, "tower.vimproj");
			var pdf = Path.Combine(dir, "a.pdf");
			File.WriteAllText(pdf, "first");
			using (var p = vib.Project.OpenOrCreateFolderStorage(path))
			{
				p.initProjectV4("Tower", true);
				var ground = p.Prj4_AddSheetPDF(new System.Collections.Generic.List<string> { "Plans", "Ground" }, null, pdf, 0, "", 0);
				p.Prj4_CreateViewerRevision();

				var sheet = p.Prj4_GetListSheets().Single(s => s.uuid == ground.uuid);
				Assert.Contains(p.Prj4_AllContent(), c => c.Pathes() > 0 && c.FullLocalPathByIndex(0) == sheet.Body.FullLocalPathByIndex(0));
			}
		}

		// A branch made with a copy of a main revision's files (the GUI's import branch) gets the files the revision keeps
		// in the project folder, not the project's database nor an earlier branch's folder.
		[Fact]
		public void ABranchWithCopyOfAMainRevisionGetsItsFiles()
		{
			Directory.CreateDirectory(dir);
			var path = Path.Combine(dir, "tower.vimproj");
			var settings = Path.Combine(dir, "settings.json");
			File.WriteAllText(settings, "{\"units\":\"m\"}");
			using (var p = vib.Project.OpenOrCreateFolderStorage(path))
			{
				p.initProjectV4("Tower", true);
				p.Prj4_createRevisionBranch(ProjectBranchType.main, false, true);
				p.Prj4_UpdateContent("settings.json", settings, ContentType.APP_SETTINGS);
				p.Prj4_createRevisionBranch(ProjectBranchType.vt_sync_folder, true, false);
				p.Prj4_createRevisionBranch(ProjectBranchType.vt_sync_folder, true, true);

				var branch = p.Prj4_currentBranchFolderPath();
				Assert.Equal("{\"units\":\"m\"}", File.ReadAllText(Path.Combine(branch, "settings.json")));
				Assert.False(File.Exists(Path.Combine(branch, vib.FolderStorage.DbFileName)));
				Assert.Empty(Directory.GetDirectories(branch, "branch_*"));
			}
		}
	}
}
