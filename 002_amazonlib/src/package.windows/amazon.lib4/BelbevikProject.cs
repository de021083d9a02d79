/*
 * Moves project data between local SQLite rows and JSON transfer objects. Query methods collect
 * the rows a branch revision created, each tagged with its parent's uuid. Save methods do the
 * reverse: they insert incoming JSON items and turn revision and document uuids back into local
 * integer ids, so revisions must be saved before contents, and documents before their contents and
 * parts. commitBranch makes the current branch the main branch and records the committed revision
 * number. UpdateContext holds the shared result and rolls the update back on cancellation.
 */
using System.Collections.Generic;
using SQLite;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

using vib;
using vib.db;

namespace amazon.lib
{
	partial class BelbevikProject : Project
	{
		private sealed partial class er
		{
			/// <summary>
			/// Adds every part whose created revision is the current branch to docPartsJson, paired
			/// with its document's uuid; First() throws if the part's document row is missing.
			/// </summary>
			public ResultInfo queryDocumentParts(SQLite.SQLiteConnection dbc)
			{
				var parts = dbc.Table<vib.db.DocumentPart>().Where(row => row.created_project_revision_id == branch.id);
				if (parts != null)
				{
					foreach (var item in parts)
					{
						var doc = dbc.Table<Document>().Where(row => row.id == item.document_id).First();
						var docPartJson = new db.DocumentPartJsonTo(item, doc.uuid);
						docPartsJson.Add(docPartJson);
					}
				}
				return ResultInfo.Ok;
			}
			/// <summary>
			/// Works like queryDocumentParts, but for part contents keyed by project_revision_id,
			/// tagging each with its part's uuid.
			/// </summary>
			public ResultInfo queryDocumentPartContents(SQLite.SQLiteConnection dbc)
			{
				var part_contents = dbc.Table<vib.db.DocumentPartContent>().Where(row => row.project_revision_id == branch.id);
				if (part_contents != null)
				{
					foreach (var item in part_contents)
					{
						var part = dbc.Table<DocumentPart>().Where(row => row.id == item.document_part_id).First();
						var documentPartContentJson = new db.DocumentPartContentJsonTo(item, part.uuid);
						documentPartContentsJson.Add(documentPartContentJson);
					}
				}
				return ResultInfo.Ok;
			}
			public ResultInfo commitBranch(SQLite.SQLiteConnection dbc)
			{
				// The old number is kept because the main-revision lookup below must use it after
				// branch.number is overwritten.
				var cur_branch_number = branch.number;

				branch.branch_folder = null;
				branch.number = commit_branch_number;
				branch.branch_type = ProjectBranchType.MAIN;

				var rev = dbc.Table<ProjectRev>().Where(row => row.number == cur_branch_number
														&& (int)row.branch_type == (int)ProjectBranchType.MAIN).FirstOrDefault();
				// With no main revision at the old number, the committed number becomes -1, or 0
				// when the new number is 0. With one, it only moves forward by exactly one: old
				// main 5 and new number 6 sets it to 6, while a new number of 8 leaves it
				// unchanged.
				if (rev == null)
				{
					if (branch.number != 0)
					{
						dbc.Update(new ProjectProp { id = ProjectPropType.CLD_SHARED_COMMITED_REV_NUM, asInt = -1 });
					}
					else
					{
						dbc.Update(new ProjectProp { id = ProjectPropType.CLD_SHARED_COMMITED_REV_NUM, asInt = branch.number });
					}
				}
				else
				{
					if (rev.number + 1 == branch.number)
					{
						dbc.Update(new ProjectProp { id = ProjectPropType.CLD_SHARED_COMMITED_REV_NUM, asInt = branch.number });
					}
				}

				// The branch row is written only after all three fields change, so it is stored as
				// a main branch with no folder.
				dbc.Update(branch);

                // HEAD номер ветви
				dbc.Update(new ProjectProp { id = ProjectPropType.CUR_REVISION_ID, asInt = branch.id });

				zx.Prj4_createRevisionBranch(ProjectBranchType.SHARED, true, true);

				zx.Prj4_PropSet(ProjectPropType.USED_REV_ID, false);

				return ResultInfo.Ok;
			}
		}
		private sealed class LastMainRevisionQuery
		{
			public ProjectRev last_main_rev;
			public BelbevikProject project;

			/// <summary>
			/// If the lookup returns 0, last_main_rev keeps its previous value. This must run
			/// before saveCommittedRevision, which reads last_main_rev.number.
			/// </summary>
			public ResultInfo queryLastMainRevision(SQLite.SQLiteConnection dbc)
			{
				var id = project.Prj4_QueryLastRevision(ProjectBranchType.MAIN);
				if (id != 0)
				{
					last_main_rev = dbc.Table<ProjectRev>()
							.Where(row => row.id == id).FirstOrDefault();

				}
				return ResultInfo.Ok;
			}
			public ResultInfo saveCommittedRevision(SQLite.SQLiteConnection dbc)
			{
				// The committed number is saved first, and the last-revision update runs only if
				// that save succeeds.
				var ri = project.Prj4_PropSet(ProjectPropType.CLD_SHARED_COMMITED_REV_NUM, last_main_rev.number);
				if (!ri.IsOk)
					return ri;

				return project.updateProjectPropLastRevisionV4();
			}
		}
		#region Prj4_PrepareCommitSharedStep3

		private sealed class UpdateContext
		{
			public ResultInfo res;
			public BelbevikProject project;
			public vib.ProgressAsyncInterface progress;

			/// <summary>
			/// On cancellation it stores UserCanceled in res and calls updateV4_rollback before
			/// returning true, so a caller only has to stop and return res.
			/// </summary>
			public bool is_cancel_requested()
			{
				if(progress.isCancelRequest())
				{
					res = new ResultInfo(Result.UserCanceled);

					project.updateV4_rollback();
					return true;
				}
				return false;
			}
		}

		#region Prj4_updateV4_saveProjectRevisions

		private sealed class SaveProjectRevisionsContext
		{
			public BelbevikProject.UpdateContext context;
			public List<amazon.lib.db.ProjectRevJson> list;
			public ResultInfo save(SQLite.SQLiteConnection dbc)
			{
				foreach (var item in list)
				{
					vib.db.ProjectRev rev = item.get();
					// Every incoming revision is stored as OTHER, whatever type it arrived with.
					rev.branch_type = ProjectBranchType.OTHER;
					dbc.Insert(rev);
				}
				return ResultInfo.Ok;
			}
		}

		#endregion

		#region Prj4_updateV4_saveContents

		private sealed class SaveContentsContext
		{
			public BelbevikProject.UpdateContext context;
			public List<amazon.lib.db.ContentJson> list;
			public ResultInfo save(SQLite.SQLiteConnection dbc)
			{
				foreach (var contentJson in list)
				{
					vib.db.Content c = contentJson.get();

					// The revision must already be inserted by SaveProjectRevisionsContext;
					// First() throws if its uuid is not found.
					var revision = dbc.Table<ProjectRev>().Where(row => row.uuid == contentJson.revision_uuid).First();
					c.project_revision_id = revision.id;

					dbc.Insert(c);

					// c.id is read only after the insert, and only contents that have a location
					// are registered as cloud content.
					if (c.location != null)
					{
						context.project.registerCloudContent(dbc, context.project.createContent(c.id, c.content_type, c.location));
					}
				}

				return ResultInfo.Ok;
			}
		}

		#endregion

		#region Prj4_updateV4_saveDocuments

		private sealed class SaveDocumentsContext
		{
			public BelbevikProject.UpdateContext context;
			public List<amazon.lib.db.DocumentJson> list;
			public ResultInfo save(SQLite.SQLiteConnection dbc)
			{
				foreach (var documentJson in list)
				{
					vib.db.Document d = documentJson.get();

					// The document is linked to the local id of the revision named by its
					// revision_uuid.
					var revision = dbc.Table<ProjectRev>().Where(row => row.uuid == documentJson.revision_uuid).First();
					d.created_project_revision_id = revision.id;

					dbc.Insert(d);
				}

				return ResultInfo.Ok;
			}

		}

		#endregion

		#region Prj4_updateV4_saveDocumentContents

		private sealed class SaveDocumentContentsContext
		{
			public BelbevikProject.UpdateContext context;
			public List<amazon.lib.db.DocumentContentJson> list;
			public ResultInfo save(SQLite.SQLiteConnection dbc)
			{
				foreach (var documentContentJson in list)
				{
					vib.db.DocumentContent dc = documentContentJson.get();

					// Both parents are resolved by uuid, so documents and revisions must be saved
					// before document contents.
					var doc = dbc.Table<Document>().Where(row => row.uuid == documentContentJson.document_uuid).First();
					var revision = dbc.Table<ProjectRev>().Where(row => row.uuid == documentContentJson.revision_uuid).First();

					dc.document_id = doc.id;
					dc.project_revision_id = revision.id;

					dbc.Insert(dc);
					if (dc.location != null)
					{
						// The document's own type comes from the looked-up row, while the
						// content's type and sub_type come from the JSON item.
						context.project.registerCloudContent(dbc, context.project.createDocumentContent(dc.id, doc.type, dc.type, dc.sub_type, dc.location));
					}
				}
				return ResultInfo.Ok;
			}
		}

		#endregion

		#region Prj4_updateV4_saveDocumentParts

		private sealed class SaveDocumentPartsContext
		{
			public BelbevikProject.UpdateContext context;
			public List<amazon.lib.db.DocumentPartJson> list;
			public ResultInfo save(SQLite.SQLiteConnection dbc)
			{
				foreach (var documentPartJson in list)
				{
					vib.db.DocumentPart dp = documentPartJson.get();

					// Resolves parents like SaveDocumentContentsContext, setting the part's
					// created revision from revision_uuid.
					var doc = dbc.Table<Document>().Where(row => row.uuid == documentPartJson.document_uuid).First();
					var revision = dbc.Table<ProjectRev>().Where(row => row.uuid == documentPartJson.revision_uuid).First();

					dp.document_id = doc.id;
					dp.created_project_revision_id = revision.id;

					dbc.Insert(dp);
				}
				return ResultInfo.Ok;
			}
		}

		#endregion

		#region Prj4_updateV4_saveDocumentPartContents

		private sealed partial class fo
		{
			public BelbevikProject.UpdateContext context;
			public List<amazon.lib.db.DocumentPartContentJson> list;
		}

		#endregion

		#endregion

	}
}
