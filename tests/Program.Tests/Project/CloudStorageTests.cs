/*
 * Puts a random 5000-byte scene into one project and downloads it into a second project of the
 * same bucket, both through S3Sample.Process against a local store folder. The upload runs
 * PutSingleItem for revision "1" inside the process callback and returns its Result. The download
 * asks for that item's cloud scene path at the same revision and writes it to a file. The file is
 * decompressed before it is compared with the original bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using Xunit;

namespace Program.Tests.Project
{
	// A revision's item goes to the project's storage and comes back into another copy of the project: the storage
	// is a shared location (S3Sample.LocalClient on a folder).
	[Collection("Transfer score")] // the item put is counted into the process-wide ScoreCounter: the tests that count take turns
	public class CloudStorageTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "vib-tests-" + Guid.NewGuid().ToString("N"));

		public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

		[Fact]
		public void CommittedItemIsReadBackByAnotherCopy()
		{
			var store = Path.Combine(dir, "store");
			Directory.CreateDirectory(store);
			var scene = new byte[5000];
			// Seed 7 gives the same bytes on every run.
			new Random(7).NextBytes(scene);
			using (var p = (BelbevikProject)vib.Project.Create(Path.Combine(dir, "a.vimproj"), "bucket1"))
			{
				p.ReplaceFileInZIP("scene.vimed", new MemoryStream(scene));
				var res = S3Sample.Process(null, () => {
					long crc;
					IAsyncResult ar;
					var r = Result.OK;
					var tmp = new List<string>();
					// The item must be accepted, and its Result then becomes the outcome of the
					// process.
					Assert.True(p.PutSingleItem("scene.vimed", out crc, "1", new BelbevikProgressArgs("put"), out ar, ref r, ref tmp));
					return new ResultInfo(r);
				}, store, S3Sample.ProcessFlags.ConnectS3);
				Assert.True(res.IsOk, res.ToString());
			}
			var got = Path.Combine(dir, "got");
			using (var q = (BelbevikProject)vib.Project.Create(Path.Combine(dir, "b.vimproj"), "bucket1"))
			{
				var res = S3Sample.Process(null, () => new ResultInfo(q.EndDownloadFile(
					q.BeginDownloadFile(vib.Project.getCloudScenePath("scene.vimed", "1", false), got, null, null))), store, S3Sample.ProcessFlags.ConnectS3);
				Assert.True(res.IsOk, res.ToString());
			}
			using (var fs = File.OpenRead(got))
				Assert.Equal(scene, Utils.Decompress(fs));
		}
	}
}
