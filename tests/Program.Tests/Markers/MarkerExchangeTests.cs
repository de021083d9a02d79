/*
 * Sends one issue out through an export and back in: roundTrip writes a single issue with
 * ExportFile, requires the export callback to report OK, opens a different project, imports the
 * file in the format asked for, and returns the loaded issues once it has checked there is exactly
 * one with the same GUID. The constructor points the marker cache folder into a temp directory of
 * this instance. Dispose closes the project before deleting that directory, so each test starts
 * and ends with no project open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using vim;
using Xunit;

namespace Program.Tests.Markers
{
	// Issues written to a file (ExportFile: .vimmrk JSON or a BCF zip) come back through Import/ImportFromBCF into
	// the open project's loaded issues.
	[Collection("Markers api")]
	public class MarkerExchangeTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "mrk-" + Guid.NewGuid().ToString("N"));

		public MarkerExchangeTests()
		{
			Directory.CreateDirectory(dir);
			MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine(dir, "cache");
		}

		public void Dispose()
		{
			Marker.api.CloseProject();
			Directory.Delete(dir, true);
		}

		List<Marker> roundTrip(string file, bool bcf)
		{
			// The angle brackets in the title check that characters with a meaning in XML survive
			// both formats, BCF among them.
			var issue = new Marker("ann@example.org", null, null, null, null, null, null, null) { Title = "Crack in <wall>", Assigned = "bob@example.org" };
			// Starts as Failed, so the assertion below passes only if the export callback ran and
			// reported OK.
			amazon.lib.Result exported = amazon.lib.Result.Failed;
			new MarkerAPI.ExportFile(new List<Marker> { issue }, bcf, Path.Combine(dir, file), p => true, r => exported = r);
			Assert.Equal(amazon.lib.Result.OK, exported);

			Marker.api.OpenProject(new vib.ProjectReference(Path.Combine(dir, "other.vimprj")));
			if (bcf) Marker.api.ImportFromBCF(Path.Combine(dir, file), false);
			else Marker.api.Import(Path.Combine(dir, file));
			List<Marker> loaded;
			Marker.api.GetAllLoaded(out loaded);
			Assert.Single(loaded);
			Assert.Equal(issue.GUID, loaded[0].GUID);
			return loaded;
		}

		[Fact]
		public void VimmrkFileKeepsTheIssue()
		{
			var m = roundTrip("issues.vimmrk", false)[0];
			Assert.Equal("Crack in <wall>", m.Title);
			Assert.Equal("bob@example.org", m.Assigned);
		}

		[Fact]
		public void BcfTopicKeepsTitleAndPeople()
		{
			var m = roundTrip("issues.bcfzip", true)[0];
			Assert.Equal("Crack in <wall>", m.Title);
			Assert.Equal("ann@example.org", m.Reporter);
			Assert.Equal("bob@example.org", m.Assigned);
		}
	}
}
