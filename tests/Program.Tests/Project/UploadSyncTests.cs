/*
 * Drives the upload and the sync through RevisionControl directly. A local project gets a viewer
 * revision, a screenshot and a track; it is then opened again by reference and uploaded as a cloud
 * project, and its documents and stored objects are checked. Next, the working folder is switched
 * to an empty one and the same bucket is synced with SyncV4. The copy must list the same document
 * uuids with bodies, and both bodies are fetched back from storage and compared with the bytes and
 * text first written. Each asynchronous call sets captured variables in its callback, and
 * ServiceLinkTests.RunUntil steps until they are set or the timeout ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using Program.Tests.Cloud;
using Program.Tests.Service;
using Xunit;

namespace Program.Tests.Project
{
	// The uploader's task bodies (003 AppShareGUIMaster, gui_uploader mode: WPF, not run here) as they call 002, on
	// the session of the viewer that hands them the project: rpcTaskUploaderUpload's body puts a local project of the
	// working folder, with a screenshot and a track, on the cloud; rpcTaskUploaderSync's body brings it into another
	// working folder with the same documents.
	[Collection("PlayerLoop")]
	public class UploadSyncTests
	{
		/// <summary>
		/// Joins each document's uuid with whether it has a body, screenshots before tracks, so one
		/// entry reads as the uuid followed by True or False. Two projects compare equal only with
		/// the same documents, in the same order, with the same body state.
		/// </summary>
		static string[] Documents(vib.Project project)
		{
			// each with its files' content in the project's revision
			return project.Prj4_GetScreenshots().Select(d => d.uuid + (d.Body != null)).Concat(project.Prj4_GetTracks().Select(d => d.uuid + (d.Body != null))).ToArray();
		}

		[Fact]
		public void AnUploadedLocalProjectIsSyncedIntoAnotherFolderWithItsDocuments()
		{
			using (var start = new CloudStart())
			using (CloudStart.StartStorage(start))
			{
				NewProjectTests.StartWithLicence(start);
				var path = GalleryTests.MakeLocalProject(start, "Depot");
				using (var local = vib.Project.Open(path))
				{
					local.Prj4_CreateViewerRevision();	// as the viewer's open does (ProjectOpener.selectRevison)
					local.Prj4_AddScreenshot("North", new byte[] { 1, 2, 3 }, new byte[] { 4 });
					local.Prj4_AddTrack("Walk", "{\"frames\": []}", null, new byte[] { 5, 6 });
				}

				// rpcTaskUploaderUpload: the project of the folder the viewer names, its viewer branch, uploaded
				var project = amazon.lib.RevisionControl.OpenProject(new vib.ProjectReference(null, vib.ProjectReference.MakeFilePath("P_Depot"), null), false);
				project.Prj4_selectViewerRevision();
				var prms = new amazon.lib.RevisionControl.CreateProjectParams { name = "Depot", license = new vim.UserInfo.License { id = 7 }, is_cloud = true, is_full_scene = true, shared_location_path = string.Empty };
				ResultInfo uploaded = null;
				vib.Project result = null;
				amazon.lib.RevisionControl.Prj4_RequestUploadProject(prms, project, (res, prj) => { result = prj; uploaded = res; }, new vib.ProgressAsync(null, false), false);
				// Waits up to 30000 ms for the callback. Only after that are uploaded and result
				// read, since both are set inside it.
				Assert.True(ServiceLinkTests.RunUntil(() => uploaded != null, 30000));
				Assert.True(uploaded.IsOk, uploaded.ToString());
				string bucket = result.Params.bucketName;
				// Read from the uploaded project before it is disposed: these uuids, not the local
				// ones, are what the synced copy must match.
				var documents = Documents(result);	// the cloud project's own uuids (an upload renames them)
				result.Dispose();
				// Lists every stored object file under the bucket's folder in the local storage
				// data.
				var stored = Directory.GetFiles(Path.Combine(start.Cloud.Settings.DataFolder, "storage", "projects", bucket), "*._S3rver_object", SearchOption.AllDirectories);
				// The Where keeps each of screenshots and tracks only if some stored path holds it
				// as a folder, so a failed Equal shows which kind is absent.
				Assert.Equal(new[] { "screenshots", "tracks" }, new[] { "screenshots", "tracks" }.Where(f => stored.Any(x => x.Contains("/" + f + "/"))).ToArray());	// their files in the storage

				// rpcTaskUploaderSync: the cloud project into another working folder (none there yet), its latest revision
				vib.Utils.GlobalConfig.WorkingFolder = Path.Combine(start.Cloud.Settings.DataFolder, "other");
				Directory.CreateDirectory(vib.Utils.GlobalConfig.WorkingFolder);
				var reference = new vib.ProjectReference(bucket, vib.ProjectReference.MakeFilePath(bucket), null);
				ResultInfo synced = null;
				vib.Project copy = null;
				amazon.lib.RevisionControl.SyncV4(null, reference, -1, false, (prj, res, updated) => { copy = prj; synced = res; }, new vib.ProgressAsync(null, false), true);
				Assert.True(ServiceLinkTests.RunUntil(() => synced != null, 30000));
				Assert.True(synced.IsOk, synced.ToString());
				using (copy)
				{
					// Two entries: the one screenshot and the one track added before the upload.
					Assert.Equal(2, documents.Length);
					Assert.Equal(documents, Documents(copy));
					// their files, asked of the storage as the galleries ask (ProjectHelper, TrackingModel): by https presigned addresses
					var files = new List<string>();
					// Each callback adds exactly one string, the file's bytes joined by commas or
					// the error's text. A failed request therefore shows up in the comparison
					// rather than as a timeout.
					amazon.lib.RevisionControl.Prj4_RequestContent(copy.Prj4_GetScreenshots()[0].Body, vib.Project.ContentSubtype.imgStilStream, (res, file) => files.Add(res.IsOk ? string.Join(",", File.ReadAllBytes(file)) : res.ToString()));
					amazon.lib.RevisionControl.Prj4_RequestContent(copy.Prj4_GetTracks()[0].Body, vib.Project.ContentSubtype.TrackingInfo, (res, file) => files.Add(res.IsOk ? File.ReadAllText(file) : res.ToString()));
					Assert.True(ServiceLinkTests.RunUntil(() => files.Count == 2, 30000));
					// Both sides are sorted, because the two requests may answer in either order.
					Assert.Equal(new[] { "1,2,3", "{\"frames\": []}" }.OrderBy(f => f), files.OrderBy(f => f));
				}
			}
		}
	}
}
