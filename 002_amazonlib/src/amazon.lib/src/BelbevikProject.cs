/*
 * Holds nested helpers of a partial project class that write project data into an open SQLite
 * connection and return a ResultInfo. One helper turns a list of JSON content items into stored
 * document-part content rows, mapping each item's part and revision UUIDs to local row ids and
 * registering cloud content for rows that have a location. The other marks the project as
 * cloud-accessible by writing a set of project properties, then replaces the existing "Changed"
 * revision row with a fresh one copied from the last revision. Small scope classes carry the
 * references each step needs.
 */
using System;
using System.Linq;
using vim;
using vib.db;
using System.Collections.Generic;
using System.IO;
using SQLite;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using ICSharpCode.SharpZipLib.Zip;
using amazon.lib.db;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace amazon.lib {
	internal partial class BelbevikProject : vib.Project {
		private struct ContentPath {
			public IContent content;
			public int index;
		}

		private enum LockState {
			Unknown,
			Locked,
			Unlocked
		}

		/// <summary>
		/// Values are distinct powers of two so they can be combined with bitwise OR, for example
		/// Viewer | Sky gives 10.
		/// </summary>
		[Flags]
		internal enum SceneChangedFlags {
			None = 0,
			Vimed = 1,
			Viewer = 2,
			Campos = 4,
			Sky = 8,
			Watermark = 16,
			Settings = 32,
			Header = 64,
			Scene = 128,
			New = 256,
			SyncVimed = 512,
		}
		
		private struct ScreenshotInfo {
			public MemoryStream stream;
			public string suffix;
		}

		private delegate void UpdateProjItemDelegate(string itemName, bool isProject, string progressName, int revision, float progressScale, SuccCallback successCallback);

		private delegate ScreenshotInfo[] GetScreenshotFunc(string vimName, BelbevikProgressArgs progress = null);
		private delegate void SuccCallback();
		private delegate ResultInfo delegateCompress(UploadItem it);

		/// <summary>
		/// The result and the list of temporary file names are passed by ref, so an implementation
		/// can update them.
		/// </summary>
		private delegate bool BeginPutSingleItem2Delegate(string filename, Stream stream, string sRevision, BelbevikProgressArgs progress,
										 ref Result res, ref List<string> tmpFileNames);
		private delegate IDictionary<ulong, string> LoadChunksDelegate(ref IEnumerator<ulong> chunksIter, out bool hasMoreItems);

		private sealed partial class fo
		{
			/// <summary>
			/// Each item's part and revision are looked up by UUID with First(), which throws when
			/// no row matches, so the referenced parts and revisions must already be stored before
			/// this runs.
			/// </summary>
			public ResultInfo insertContents(SQLiteConnection dbc)
			{
				BelbevikProject.fo.JsonScope holder;
				foreach (DocumentPartContentJson current in this.list)
				{
					holder = new BelbevikProject.fo.JsonScope();
					holder.owner = this;
					holder.outer = this.abl;
					holder.documentPartContentJson = current;
					DocumentPartContent documentPartContent = holder.documentPartContentJson.get();
					DocumentPart documentPart = (from row in dbc.Table<DocumentPart>()
												 where row.uuid == holder.documentPartContentJson.document_part_uuid
												 select row).First();
					ProjectRev projectRev = (from row in dbc.Table<ProjectRev>()
											 where row.uuid == holder.documentPartContentJson.revision_uuid
											 select row).First();
					documentPartContent.document_part_id = documentPart.id;
					documentPartContent.project_revision_id = projectRev.id;
					// The content is registered only after this insert, and the registration is
					// passed documentPartContent.id as it stands after the insert.
					dbc.Insert(documentPartContent);
					// Rows without a location are still stored, but no cloud content is registered
					// for them.
					if (documentPartContent.location != null)
					{
						this.abl.aar.registerCloudContent(dbc, this.abl.aar.createDocumentPartContent(documentPartContent.id, documentPart.type, documentPartContent.type, documentPartContent.sub_type, documentPartContent.location, null));
					}
				}
				// Always returns Ok; failures show up as exceptions from the lookups or inserts.
				return ResultInfo.Ok;
			}

			internal sealed class JsonScope
			{
				public BelbevikProject.fo owner;
				public BelbevikProject.fd outer;
				public DocumentPartContentJson documentPartContentJson;
			}
		}
		private sealed class CloudAccessScope
		{
			public BelbevikProject project;

			public BelbevikProjectInfo belbevikProjectInfo;

			/// <summary>
			/// When there is no last revision, it returns Error_MissingData before writing
			/// anything.
			/// </summary>
			public ResultInfo applyCloudAccess(SQLiteConnection dbc)
			{
				BelbevikProject.CloudAccessScope.RevisionScope scope = new BelbevikProject.CloudAccessScope.RevisionScope();
				scope.owner = this;
				scope.last = this.project.queryLastRevision();
				if (scope.last == null)
				{
					return new ResultInfo(Result.Error_MissingData, null, null);
				}
				// Update changes the existing row with the matching id and adds no row, so each
				// property row must already exist.
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Server_Access,
					asBool = true
				});
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Project_Bucket,
					asString = this.belbevikProjectInfo.bucketName
				});
				// When the user has no region, the stored region value is left as it was.
				if (UserInfo.CurrentUser.ServerRegion != null)
				{
					dbc.Update(new ProjectProp
					{
						id = ProjectPropType.Server_Region,
						asString = UserInfo.CurrentUser.ServerRegion.id
					});
				}
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Project_Name,
					asString = this.belbevikProjectInfo.Name
				});
				// Stored as null when no cloud storage is configured.
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Storage_Type,
					asString = (this.project.Params.cloudStorage == null) ? null : this.project.Params.cloudStorage.api
				});
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Storage_Location,
					asString = this.project.Params.GetLocalStoragePath()
				});
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Current_Revision_UUID,
					asInt = scope.last.id
				});
				dbc.Update(new ProjectProp
				{
					id = ProjectPropType.Current_Revision_Number,
					asInt = scope.last.number
				});
				// At most one "Changed" revision is removed here, and a new one is inserted below.
				ProjectRev projectRev = (from row in dbc.Table<ProjectRev>()
										 where row.branch_type == ProjectBranchType.Changed
										 select row).FirstOrDefault<ProjectRev>();
				if (projectRev != null)
				{
					dbc.Delete<ProjectRev>(projectRev.id);
				}
				// Rereads the last revision from this connection and throws if its id is not in
				// the table.
				ProjectRev projectRev2 = (from row in dbc.Table<ProjectRev>()
										  where row.id == scope.last.id
										  select row).First();
				// The new row gets a fresh UUID, the current user as author and a UTC creation
				// time. It copies the last revision's version, home viewpoint and number, so it
				// starts at the same number as that revision.
				projectRev = new ProjectRev
				{
					uuid = Guid.NewGuid().ToString("N"),
					branch_type = ProjectBranchType.Changed,
					branch_folder = null,
					author = UserInfo.CurrentUserEMail,
					created = DateTime.Now.ToUniversalTime(),
					project_version = projectRev2.project_version,
					home_viewpoint_uuid = projectRev2.home_viewpoint_uuid,
					number = projectRev2.number
				};
				dbc.Insert(projectRev);
				return new ResultInfo(Result.Ok, null, null);
			}

			internal sealed class RevisionScope
			{
				public BelbevikProject.CloudAccessScope owner;
				public Responce last;
			}
		}
	}
}
