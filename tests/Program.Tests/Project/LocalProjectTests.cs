/*
 * Creates a project file in a temp directory of this instance and opens it again, checking that
 * the title, an item's bytes and the needCommit flag survive closing. The path property creates
 * the directory each time it is read, so the directory exists before Create, and Dispose removes
 * it. The second test opens the project as a writer and then as a reader while the creating
 * instance still holds it.
 */
using System;
using System.IO;
using Xunit;

namespace Program.Tests.Project
{
	// A local project: its project file is made, written, closed and opened again (BelbevikProject.Create/Open).
	public class LocalProjectTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "vib-tests-" + Guid.NewGuid().ToString("N"));

		public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

		string path { get { Directory.CreateDirectory(dir); return Path.Combine(dir, "house.vimproj"); } }

		[Fact]
		public void ItemsAndParamsAreReadBackAfterReopening()
		{
			using (var p = vib.Project.Create(path))
			{
				p.Params.title = "House";
				p.SaveItem("front", new MemoryStream(new byte[] { 1, 2, 3 }), vib.Project.FileType.SCREENSHOT);
				// Writes the revision parameters, so needCommit is read back as true after
				// reopening.
				p.writeRevisionParamsLocal(DateTime.Now, true, true);
			}
			using (var p = vib.Project.Open(path, null, true, true))
			{
				Assert.Equal("House", p.Title);
				Assert.True(p.Params.needCommit);
				DateTime date;
				// The item is read under the same name and file type it was saved with.
				Assert.Equal(new byte[] { 1, 2, 3 }, p.GetItemStreamCopy("front", out date, vib.Project.FileType.SCREENSHOT).ToArray());
			}
		}

		[Fact]
		public void AnOpenProjectIsOpenedAgainByAWriterAndAReader()
		{
			using (vib.Project.Create(path))
			{
				using (var writer = vib.Project.Open(path, null, false, false))
					Assert.NotNull(writer);
				using (var reader = vib.Project.Open(path, null, true, false))
					Assert.NotNull(reader);
			}
		}
	}
}
