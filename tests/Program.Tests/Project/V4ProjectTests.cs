using System;
using System.IO;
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
	}
}
