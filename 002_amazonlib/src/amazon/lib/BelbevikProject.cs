/*
 * Keeps a project's local SQLite copy and the server in step. commitV4 pushes a viewpoint branch:
 * it uploads the branch's files and thumbnail and sends a pending title. It then posts the
 * revision and its rows in a fixed order (contents, documents, document contents, document parts,
 * document part contents), commits, and makes the branch Active. updateV4 works the other way: it
 * first settles the highest local branch against the requested range, then _updateV4 reads the
 * same tables page by page through updateV4_RequestPage. Each page is committed in its own
 * transaction, and updateV4_rollback runs when a commit fails. The remaining members write project
 * props, lazily build the storage client used for presigned URLs, and check content before handing
 * it to the download path.
 */
using Amazon.S3;
using Amazon.S3.Model;
using ICSharpCode.SharpZipLib.Zip;
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using vib;
using vim;
using vib.db;
using amazon.lib.db;
using SQLite;

namespace amazon.lib
{
	partial class BelbevikProject : Project
	{
		/// <summary>
		/// Only ViewPoint branches can be committed; any other type returns InvalidState before
		/// anything is read or sent.
		/// </summary>
		public ResultInfo commitV4(ProjectRev branch, BelbevikProgressArgs progress)
		{
			if (branch.branch_type != ProjectBranchType.ViewPoint)
			{
				return new ResultInfo(Result.InvalidState, "try commit not viewer branch");
			}

			ResultInfo res;

			var all_contents = new List<IContent>();
			long files_size = 0;
			long files_edited_size = 0;

			// preprocess:
			IContent trumbContent = null;
			res = try_transaction_commit(delegate(SQLiteConnection dbc)
			{
				// The thumbnail comes from the last revision and is looked up before any upload
				// starts.
				trumbContent = queryLastRevisionThumbContent(dbc, branch);

				// Only this branch's rows with view_id 0 count. A branch with none is refused with
				// InvalidState, which res carries out below.
				var VRs = dbc.Table<ViewRow>().Where(row => row.project_rev_id == branch.id && row.view_id == 0).Select(row => row.id).ToList();
				if (VRs.Count == 0) return new ResultInfo(Result.InvalidState);

				foreach (var ct in _contents)
				{
					// GetItemType gets the branch, the connection and those row ids. Contents it
					// classes as Undefined are neither uploaded nor moved into the main tree
					// afterwards.
					if (ct.GetItemType(branch, dbc, VRs) != ContentType.Undefined)
					{
						all_contents.Add(ct);
					}
				}

				return ResultInfo.Ok;
			});

			if (res.res != Result.Ok)
			{
				return res;
			}

			// подсчитать размер контентов для прогресс-бара
			foreach (var content in all_contents)
			{
				// Every index of every selected content is visited; empty indices and ones with no
				// local file under branch_folder are skipped.
				for (int i = 0, ni = content.Pathes(); i < ni; i++)
				{
					var location = content.GetLocation(i);
					if (location != null)
					{
						if (!content.IsEmpty(i) && content.IsLocalExistByIndex(i, branch.branch_folder))
						{
							// A location without the cloud bit gets its size refreshed from the
							// file on disk. One with the bit keeps its stored size, which is also
							// added to files_edited_size. A 2 MB file with the bit clear plus a 1
							// MB location with it set gives files_size 3 MB and files_edited_size
							// 1 MB.
							if ((location.cloud_flags & (int)ContentLocationFlags.cloud) == 0)
							{
								location.size = new FileInfo(content.FullLocalPathByIndex(i, branch.branch_folder)).Length;
							}
							else
							{
								files_edited_size += location.size;
							}
							files_size += location.size;
						}
					}
				}
			}

			// The counter is reset for the upload phase here and reset again with UpdateDB before
			// the rows are sent.
			ScoreCounter.Init(0, SyncOperation.Commit);

			{
				// Uploads get 95% of the progress, the thumbnail 1% and the rows 4%, all as
				// children of the same progress.
				ResultInfo status_uploadContents = uploadContents(branch, all_contents, progress.Child(0.95f, "uploadContents", 1.0f));
				Log.Write("upload contents result: {0}", status_uploadContents.ToString());
				if (!status_uploadContents.IsSucceeded)
				{
					return status_uploadContents;
				}
				// BelbevikProgressArgs.Canceled is static, so a cancel anywhere stops the commit
				// between stages. Steps already sent to the server are not undone.
				if (BelbevikProgressArgs.Canceled)
				{
					return new ResultInfo(Result.Cancelled);
				}
                
				// Upload thumbnail
				if (trumbContent != null)
				{
					var progress_trumb = progress.Child(0.01f, "uploadThumb", 1.0f);

					try
					{
						MemoryStream ms = null;
						using (var stream = trumbContent.GetStream())
						{
							// The stream's length is cast to int and the thumbnail is read into a
							// single buffer, then wrapped in a MemoryStream for EditThumbnail.
							var length = (int)stream.Length;
							var buffer = new byte[length];
							stream.Read(buffer, 0, length);
							ms = new MemoryStream(buffer);
						}

						var path = trumbContent.LocalPath();
						// Only a path ending in ".jpg" goes as JPEG; anything else, ".jpeg"
						// included, goes as PNG.
						var mimeType = (path.EndsWith(".jpg") ? "image/jpeg" : "image/png");

						// A thumbnail that fails or throws is logged and the commit goes on;
						// progress_trumb reaches 1 either way.
						Result resultTrumb = RevisionControl.EditThumbnail(ms, mimeType, Params);
						if (resultTrumb != Result.Ok)
						{
							Log.Write("Commit Thumbnail error: {0}, ignore", resultTrumb.ToString());
						}
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
					}

					progress_trumb.SetValue(1.0f);
				}
				if (BelbevikProgressArgs.Canceled)
				{
					return new ResultInfo(Result.Cancelled);
				}
                
				// Commit title if need
				if (Prj4_PropAsBool(ProjectPropType.title_need_commit))
				{
					var title = Prj4_PropAsString(ProjectPropType.title);

					var resultTitle = RevisionControl.doProjectEditField(GetProjectReference(), "title", title);
					if (resultTitle != Result.Ok)
					{
						Log.Write("Commit Title error: {0}, ignore", resultTitle.ToString());
					}
					else
					{
						// The flag is cleared only after the server accepted the title, so a title
						// that failed is sent again by the next commit.
						Prj4_PropSet(ProjectPropType.title_need_commit, false);
					}
				}
				if (BelbevikProgressArgs.Canceled)
				{
					return new ResultInfo(Result.Cancelled);
				}
                
				// upload database rows
				ScoreCounter.Init(0, SyncOperation.UpdateDB);
                
				// Seven steps of 0.14 each advance the database child: revision, five row tables
				// and the commit.
				float progressStep = 0.14f;
				var progress_db = progress.Child(0.04f, "uploadDatabase", 1.0f);

				var projectVers = branch.project_version;
				// A branch tagged "v3.99" is reported to the server as "v4.00"; any other version
				// goes as it is.
				if ("v3.99".Equals(projectVers))
				{
					projectVers = "v4.00";
				}

				// Create Revision
				ResultInfo res1;
				// The revision is created under the project's bucketName with the branch's uuid,
				// and every later call in this commit refers to it by branch.uuid.
				Web.Request(Web.Methods.projectAddRevision, out res1,
					Web.PROJECT_ID_TAG, Params.bucketName, "uuid", branch.uuid,
					"notes", branch.notes ?? "", "description", branch.description ?? "", "project_version", projectVers);
				if (!res1.IsSucceeded) return res1;
				progress_db.Increment(progressStep);

				// 'contents' for viewpoint
				var contentsJson = new List<ContentJsonTo>();
				res1 = try_transaction_rollback(delegate(SQLiteConnection dbc)
				{
					// Each table's rows for the branch are gathered under its table name by
					// registerRowsForSync. An empty list skips the post but still advances
					// progress.
					registerRowsForSync<ContentJson, ContentJsonTo, Content>(dbc, branch.uuid, "content", contentsJson);
					return ResultInfo.Ok;
				});
				if (!res1.IsSucceeded) return res1;

				if (contentsJson.Count > 0)
				{
					res1 = commitV4_PostList(Web.Methods.projectAddContents, contentsJson, branch.uuid);
					if (!res1.IsSucceeded) return res1;
				}
				progress_db.Increment(progressStep);

				// 'documents' for viewpoint
				var docsJson = new List<DocumentJsonTo>();
				res1 = try_transaction_rollback(delegate(SQLiteConnection dbc)
				{
					registerRowsForSync<DocumentJson, DocumentJsonTo, Document>(dbc, branch.uuid, "document", docsJson);
					return ResultInfo.Ok;
				});
				if (!res1.IsSucceeded) return res1;

				if (docsJson.Count > 0)
				{
					res1 = commitV4_PostList(Web.Methods.projectAddDocuments, docsJson, branch.uuid);
					if (!res1.IsSucceeded) return res1;
				}
				progress_db.Increment(progressStep);

				// 'documentcontents' for viewpoint
				var documentContentsJson = new List<DocumentContentJsonTo>();
				res1 = try_transaction_rollback(delegate(SQLiteConnection dbc)
				{
					registerRowsForSync<DocumentContentJson, DocumentContentJsonTo, DocumentContent>(dbc, branch.uuid, "documentcontent", documentContentsJson);
					return ResultInfo.Ok;
				});
				if (!res1.IsSucceeded) return res1;

				if (documentContentsJson.Count > 0)
				{
					res1 = commitV4_PostList(Web.Methods.projectAddDocumentContents, documentContentsJson, branch.uuid);
					if (!res1.IsSucceeded) return res1;

				}
				progress_db.Increment(progressStep);

				// 'documentpart' for viewpoint
				var docPartsJson = new List<DocumentPartJsonTo>();
				res1 = try_transaction_rollback(delegate(SQLiteConnection dbc)
				{
					registerRowsForSync<DocumentPartJson, DocumentPartJsonTo, DocumentPart>(dbc, branch.uuid, "documentpart", docPartsJson);
					return ResultInfo.Ok;
				});
				if (!res1.IsSucceeded) return res1;

				if (docPartsJson.Count > 0)
				{
					res1 = commitV4_PostList(Web.Methods.projectAddDocumentParts, docPartsJson, branch.uuid);
					if (!res1.IsSucceeded) return res1;

				}
				progress_db.Increment(progressStep);

				// 'documentpartcontent' for viewpoint
				var documentPartContentsJson = new List<DocumentPartContentJsonTo>();
				res1 = try_transaction_rollback(delegate(SQLiteConnection dbc)
				{
					registerRowsForSync<DocumentPartContentJson, DocumentPartContentJsonTo, DocumentPartContent>(dbc, branch.uuid, "documentpartcontent", documentPartContentsJson);
					return ResultInfo.Ok;
				});
				if (!res1.IsSucceeded) return res1;

				if (documentPartContentsJson.Count > 0)
				{
					res1 = commitV4_PostList(Web.Methods.projectAddDocumentPartContents, documentPartContentsJson, branch.uuid);
					if (!res1.IsSucceeded) return res1;

				}
				progress_db.Increment(progressStep);

				// commit changes
				int commit_branch_number = 0;
				{
					// The revision is committed with the branch uuid as the project id and its
					// home viewpoint, sent empty when there is none.
					var json_commit = Web.Request(Web.Methods.projectCommitRevision,
						out res1, Web.PROJECT_ID_TAG, branch.uuid, "home_viewpoint_uuid", branch.home_viewpoint_uuid ?? "");
					if (!res1.IsSucceeded) return res1;

					try
					{
						// The answer must carry number, author.email and created. A missing field
						// or a bad date throws and returns ParseError after the server has already
						// taken the commit, and the local branch keeps its ViewPoint type.
						commit_branch_number = json_commit["number"].GetInt();
						var json_author = json_commit["author"];
						branch.author = json_author["email"].GetString();
						var str_created = json_commit["created"].ToString();
						branch.created = DateTime.Parse(str_created);
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
						return new ResultInfo(Result.ParseError, exception: e);
					}
				}

				progress_db.Increment(progressStep);

				// update cache
				if (!String.IsNullOrEmpty(branch.branch_folder))
				{
					// With no branch_folder, both the file moves and the folder removal are
					// skipped.
					foreach (IContent content in all_contents)
					{
						for (int i = 0, nl = content.Pathes(); i < nl; ++i)
						{
							if (!content.IsEmpty(i))
							{
								string path = content.FullLocalPathByIndex(i, branch.branch_folder);
								if (!string.IsNullOrEmpty(path) && File.Exists(path))
								{
									// An empty folder argument gives the same file's path outside
									// the branch folder.
									string path_main_root = content.FullLocalPathByIndex(i, string.Empty);
									try
									{
										// A file already at the main path is left alone, so the
										// branch's copy goes away with the folder removed below.
										if (!File.Exists(path_main_root))
										{
											try
											{
												vib.Utils.EnsureDirectory(path_main_root);
												// A move is tried first, and a copy that overwrites
												// if the move throws. A failing copy reaches the
												// outer handler and is only logged.
												File.Move(path, path_main_root);
											}
											catch (Exception e)
											{
												Log.Write(e.ToString());
												File.Copy(path, path_main_root, true);
											}
										}
									}
									catch (Exception e)
									{
										Log.Write(e.ToString());
									}
								}
							}
						}
					}

					// remove temp alternate revision folder
					try
					{
						var dir_alternate_rev = Path.Combine(Prj4_FolderPath(), branch.branch_folder);
						if (Directory.Exists(dir_alternate_rev))
						{
							// The whole Prj4_FolderPath()/branch_folder tree is deleted, taking
							// any file not moved above with it. A failure here is only logged.
							Directory.Delete(dir_alternate_rev, true);
						}
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
					}
				}

				// Set branch not temporary
				res1 = try_transaction_commit(delegate (SQLiteConnection dbc)
				{
					// If saving the Active type fails, that result is returned even though the
					// server side is already committed.
					branch.branch_type = ProjectBranchType.Active;
					dbc.Update(branch);
					return ResultInfo.Ok;
				});
				if (res1.res != Result.Ok)
				{
					return res1;
				}

				return ResultInfo.Ok;
			}
		}

		/// <summary>
		/// An empty path is ignored, and the prop is written only when it differs from the stored
		/// one (ordinal comparison).
		/// </summary>
		public void tryUpdateLocalStoragePath(string path)
		{
			if (!string.IsNullOrEmpty(path))
			{
				string oldpath = Prj4_PropAsString(ProjectPropType.local_storage_path);
				if (!string.Equals(oldpath, path))
				{
					Prj4_PropSet(ProjectPropType.local_storage_path, path);
				}
			}
		}

		public bool updateV4_rollback()
		{
			return try_transaction_commit(delegate(SQLiteConnection dbc)
			{
				// pv_ mean previous version
				var branches_removed = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.Removed);
				foreach (var row in branches_removed)
				{
					// Every branch marked Removed is restored to Active.
					row.branch_type = ProjectBranchType.Active;
					dbc.Update(row);
				}

				// The larger counter wins: latest_number_revision 12 and latest_number_revision2
				// 15 leave latest_number_revision at 15.
				var pv_latest_update_number = Math.Max(Prj4_PropAsInt(ProjectPropType.latest_number_revision), Prj4_PropAsInt(ProjectPropType.latest_number_revision2));
				Prj4_PropSet(ProjectPropType.latest_number_revision, pv_latest_update_number);

				return ResultInfo.Ok;
			}).res == Result.Ok;
		}

        internal static ResultInfo updateV4_RequestPage<T>(string bucketName, Web.Methods method, int from, int to, int page, ref int pages, out List<T> list)
        {
            list = null;
            ResultInfo res;
            // from, to and page are sent as decimal strings, with bucketName as the project id.
            var res_json = Web.Request(method, out res, Web.PROJECT_ID_TAG, bucketName, "from", from.ToString(), "to", to.ToString(), "page", page.ToString());
            if (!res.IsOk)
            {
                return res;
            }
            // The page count is taken only from page 0's answer; later pages keep that value
            // through ref.
            if (page == 0)
            {
                res_json.TryGetValue("pages", out pages);
            }

            JsonData jsonData;
            // A missing, non-array or empty "data" leaves list null with Ok, which callers read as
            // nothing to store.
            if (res_json.TryGetValue("data", out jsonData) && jsonData.IsArray && jsonData.Count > 0)
            {
                try
                {
                    // The array is serialized again and mapped by LitJson into List<T>. A mapping
                    // failure is logged and returned as ParseError.
                    list = JsonMapper.ToObject<List<T>>(jsonData.ToJson());
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    return new ResultInfo(Result.ParseError, exception: e);
                }
            }

            return ResultInfo.Ok;
        }

        public ResultInfo updateV4(int fromRevisionNum, int toRevisionNum, ProgressAsyncInterface progress)
        {
			BelbevikProjectInfo header;
			ResultInfo resInfo;
			// The server title is fetched only for a non-empty project with no local title edit
			// pending, so an uncommitted rename is not overwritten. A failed fetch is ignored.
			if (!Prj4_IsEmpty() && !Prj4_PropAsBool(ProjectPropType.title_need_commit))
            {
				resInfo = GetHeader(GetProjectReference(), out header);
				if (resInfo.IsOk && header != null)
                {
					string new_title = header.Name;
					string old_title = Prj4_PropAsString(ProjectPropType.title);
					if (!String.Equals(old_title, new_title))
                    {
						Prj4_UpdateTitle(new_title, false);
                    }
                }
            }

            ResultInfo res;

            // Part 0: Delete last branch if it has invalid number

            while (true)
            {
                ProjectRev last_main_rev = null;
                try_transaction_rollback(delegate (SQLiteConnection dbc)
                {
                    // Picks the highest-numbered branch whose type is Main or lower by enum value.
                    last_main_rev = dbc.Table<ProjectRev>().Where(row => row.branch_type <= ProjectBranchType.Main).OrderByDescending(row => row.number).FirstOrDefault<ProjectRev>();

                    return ResultInfo.Ok;
                });
                if (last_main_rev == null)
                {
                    break;
                }
                // Take from 10 and to 20 with a last branch numbered 12. First, _updateV4 fetches
                // 10–11 without progress and from becomes 12. On the next pass, 12 equals from, so
                // it is marked Active and from becomes 13. On the pass after, 12 is below 13 and
                // the loop ends, so 13–20 are fetched with progress.
                if (last_main_rev.number >= fromRevisionNum)
                {
                    if (fromRevisionNum == last_main_rev.number)
                    {
                        res = try_transaction_commit(delegate (SQLiteConnection dbc)
                        {
                            last_main_rev.branch_type = ProjectBranchType.Active;
                            dbc.Update(last_main_rev);
                            return ResultInfo.Ok;
                        });
                        if (res.IsOk == false)
                        {
                            // If the branch cannot be marked Active it is deleted, from stays as
                            // it was, and the loop looks at the new highest branch.
                            Prj4_deleteBranch(last_main_rev, true);
                        }
                        else
                        {
                            // never repeats
                            fromRevisionNum++;
                        }
                    }
                    else if (last_main_rev.number > toRevisionNum)
                    {
                        // request data with invalid numbers after
                        break;
                    }
                    else
                    {
                        var over_last_revision_number = last_main_rev.number - 1;
                        // Only the revisions below the local branch are fetched here, without
                        // touching progress; the branch's own number is dealt with on the next
                        // pass.
                        res = _updateV4(fromRevisionNum, over_last_revision_number, progress, false);
                        if (!res.IsOk)
                        {
                            return res;
                        }
                        // never repeats
                        fromRevisionNum = over_last_revision_number + 1;
                    }
                }
                else
                {
                    break;
                }
            }

            // This call alone reports progress.
            return _updateV4(fromRevisionNum, toRevisionNum, progress, true);
		}

		/// <summary>
		/// Stores a fingerprint for each cloud path of a content.
		/// </summary>
		private void registerCloudContent(SQLiteConnection dbc, IContent content)
		{
			// A null content is a no-op.
			if (content == null) return;

			var ni = content.Pathes();
			for (int i = 0; i < ni; i++)
			{
				var cloudFilePath = content.CloudPathByIndex(i);
				if (!string.IsNullOrEmpty(cloudFilePath))
				{
					var cloudFilePath_LowerInvariant = cloudFilePath.ToLowerInvariant();
					// Case is folded before hashing, so "A/B.png" and "a/b.png" share one
					// fingerprint row. A row is inserted only when no row with that hash exists
					// yet.
					var cloud_fingerprint = (long)Hash.Long(cloudFilePath_LowerInvariant);
					var fingerprint = dbc.Table<CloudFileFingerprint>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
					if (fingerprint == null)
					{
						fingerprint = new CloudFileFingerprint() { hash = cloud_fingerprint };
						dbc.Insert(fingerprint);
					}
				}
			}
		}

        private ResultInfo _updateV4(int fromRevisionNum, int toRevisionNum, ProgressAsyncInterface progress, bool updateProgress)
        {
            ResultInfo res = ResultInfo.Ok;

            // An empty range returns Ok without any request. updateV4 reaches this when its loop
            // has moved from past to.
            if (fromRevisionNum > toRevisionNum)
            {
                return res;
            }

            // Both the static flag and this progress's own cancel stop the pull. A cancel returns
            // the result of the last completed step.
            Func<bool> isCancelled = () => BelbevikProgressArgs.Canceled || progress.isCanceled;
            if (updateProgress)
            {
                // Progress goes 0.1, 0.25, 0.4, 0.55, 0.7, 0.85 and 1.0 across the stages, and
                // only when updateProgress is true.
                progress.set(0.1f);
            }

            int pages;
            int current_page;

            // pull files
            pages = 0;
            current_page = 0;
            // Page 0 is always requested, since the do-while runs before pages is known. With
            // pages 3 the loop fetches pages 0, 1 and 2; with pages 0 it stops after page 0.
            do
            {
                List<ProjectRevJson> jsons;

                // Check Cancelled
                if (isCancelled.Invoke())
                {
                    return res;
                }

                res = updateV4_RequestPage<ProjectRevJson>(Params.bucketName, Web.Methods.projectGetRevisions, 
                    fromRevisionNum, toRevisionNum, current_page, ref pages, out jsons);

                // A failed request returns without updateV4_rollback; pages already committed stay
                // in the database.
                if (res.res != Result.Ok)
                {
                    return res;
                }
                if (jsons != null)
                {
                    // Each page is committed on its own, so earlier pages survive a later failure.
                    // A failed commit brings back removed branches and the counter through
                    // updateV4_rollback.
                    res = try_transaction_commit(delegate(SQLiteConnection dbc)
                    {
                        registerRowsForSync<ProjectRevJson, ProjectRevJson, ProjectRev>(dbc, Params.bucketName, "revision", jsons);
                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }
                ++current_page;
            } while (current_page < pages);

            if (updateProgress)
            {
                progress.set(0.25f);
            }

            // contents
            pages = 0;
            current_page = 0;
            do
            {
                List<ContentJson> jsons;

                // Check Cancelled
                if (isCancelled.Invoke())
                {
                    return res;
                }

                res = updateV4_RequestPage<ContentJson>(Params.bucketName, Web.Methods.projectGetContents, fromRevisionNum, toRevisionNum, current_page, ref pages, out jsons);
                
                if (res.res != Result.Ok)
                {
                    return res;
                }
                if (jsons != null)
                {
                    res = try_transaction_commit(delegate(SQLiteConnection dbc)
                    {
                        // Image fingerprints are registered before the rows and attached-file
                        // fingerprints (pdf, json, panorama) after them. jsons goes by ref, so
                        // these calls may replace the list the rows are built from.
                        registerFingerprintProjectFiles(dbc, ref jsons, FileType.Image, body => body.image);
                        // Each json becomes its table row through toBody().toRow().
                        registerRowsForSync<ContentJson, ContentJson, Content>(dbc, Params.bucketName, "content", jsons, json => json.toBody().toRow());
                        registerFingerprintProjectFiles(dbc, ref jsons, FileType.Attached, body => body.pdf, body => body.json, body => body.panorama);
                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }
                ++current_page;
            } while (current_page < pages);

            if (updateProgress)
            {
                progress.set(0.4f);
            }

            // documents
            pages = 0;
            current_page = 0;
            do
            {
                List<DocumentJson> jsons;

                // Check Cancelled
                if (isCancelled.Invoke())
                {
                    return res;
                }

                res = updateV4_RequestPage<DocumentJson>(Params.bucketName, Web.Methods.projectGetDocuments, fromRevisionNum, toRevisionNum, current_page, ref pages, out jsons);
                if (res.res != Result.Ok)
                {
                    return res;
                }
                if (jsons != null)
                {
                    res = try_transaction_commit(delegate(SQLiteConnection dbc)
                    {
                        registerRowsForSync<DocumentJson, DocumentJson, Document>(dbc, Params.bucketName, "document", jsons, json => json.toBody().toRow());
                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }
                ++current_page;
            } while (current_page < pages);

            if (updateProgress)
            {
                progress.set(0.55f);
            }

            // documentcontents
            pages = 0;
            current_page = 0;
            do
            {
                List<DocumentContentJson> jsons;

                // Check Cancelled
                if (isCancelled.Invoke())
                {
                    return res;
                }

                res = updateV4_RequestPage<DocumentContentJson>(Params.bucketName, Web.Methods.projectGetDocumentContents, fromRevisionNum, toRevisionNum, current_page, ref pages, out jsons);
                if (res.res != Result.Ok)
                {
                    return res;
                }
                if (jsons != null)
                {
                    res = try_transaction_commit(delegate(SQLiteConnection dbc)
                    {
                        // Document content images are fingerprinted as DocContentImage before
                        // their rows are stored.
                        registerFingerprintProjectFiles(dbc, ref jsons, FileType.DocContentImage, body => body.image_uri);
                        registerRowsForSync<DocumentContentJson, DocumentContentJson, DocumentContent>(dbc, Params.bucketName, "documentcontent", jsons, json => json.toBody().toRow());
                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }
                ++current_page;
            } while (current_page < pages);

            if (updateProgress)
            {
                progress.set(0.7f);
            }

            // documentparts
            pages = 0;
            current_page = 0;
            do
            {
                List<DocumentPartJson> jsons;

                // Check Cancelled
                if (isCancelled.Invoke())
                {
                    return res;
                }

                res = updateV4_RequestPage<DocumentPartJson>(Params.bucketName, Web.Methods.projectGetDocumentParts, fromRevisionNum, toRevisionNum, current_page, ref pages, out jsons);
                if (res.res != Result.Ok)
                {
                    return res;
                }
                if (jsons != null)
                {
                    res = try_transaction_commit(delegate(SQLiteConnection dbc)
                    {
                        registerRowsForSync<DocumentPartJson, DocumentPartJson, DocumentPart>(dbc, Params.bucketName, "documentpart", jsons, json => json.toBody().toRow());
                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }
                ++current_page;
            } while (current_page < pages);

            if (updateProgress)
            {
                progress.set(0.85f);
            }

            // documentpartcontents
            pages = 0;
            current_page = 0;
            do
            {
                List<DocumentPartContentJson> jsons;

                // Check Cancelled
                if (isCancelled.Invoke())
                {
                    return res;
                }

                res = updateV4_RequestPage<DocumentPartContentJson>(Params.bucketName, Web.Methods.projectGetDocumentPartContents, 
                    fromRevisionNum, toRevisionNum, current_page, ref pages, out jsons);
                if (res.res != Result.Ok)
                {
                    return res;
                }
                if (jsons != null)
                {
                    res = try_transaction_commit(delegate(SQLiteConnection dbc)
                    {
                        registerRowsForSync<DocumentPartContentJson, DocumentPartContentJson, DocumentPartContent>(dbc, Params.bucketName, "documentpartcontent", jsons, json => json.toBody().toRow());
                        return ResultInfo.Ok;
                    });
                    if (res.res != Result.Ok)
                    {
                        updateV4_rollback();
                        return res;
                    }
                }
                ++current_page;
            } while (current_page < pages);

            // update props
            res = try_transaction_commit(delegate(SQLiteConnection dbc)
            {
                // Starts from the stored counter, so the counter never goes down.
                int res_props_number = Prj4_PropAsInt(ProjectPropType.latest_number_revision);

                {
                    // Every branch still typed Main after this pull is set to type 0. The highest
                    // number above the stored counter becomes the new counter, and its branch is
                    // remembered for the home viewpoint.
                    var items = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.Main);
                    ProjectRev last_main = null;
                    foreach (var item in items)
                    {
                        item.branch_type = 0;
                        dbc.Update(item);
                        if (res_props_number < item.number)
                        {
                            res_props_number = item.number;
                            last_main = item;
                        }
                    }
                    // The home viewpoint moves only when a newer branch arrived, no temp update is
                    // pending and the project is not empty.
                    if (last_main != null && !Prj4_PropAsBool(ProjectPropType.is_temp_need_update))
                    {
                        if (!Prj4_IsEmpty())
                        {
                            prj4_HomeViewPointSet(last_main.home_viewpoint_uuid);
                        }
                    }
                }

                // The prop write's own result is what the transaction returns.
                return Prj4_PropSet(ProjectPropType.latest_number_revision, res_props_number);
            });
            if (res.res != Result.Ok)
            {
                updateV4_rollback();
                return res;
            }

            if (updateProgress)
            {
                progress.set(1.0f);
            }

            return ResultInfo.Ok;
		}

        public ResultInfo fillProjectPropsV4(BelbevikProjectInfo belbevikProjectInfo)
        {
            // Writes bucketName, the user's region id when known, and the cloud api and local dir
            // when Params has cloud storage, all in one transaction.
            return try_transaction_commit(delegate(SQLiteConnection dbc)
            {
                // s3_id
                dbc.Update(new ProjectProp() { id = ProjectPropType.s3_id, asString = Params.bucketName });

                if (UserInfo.CurrentUser.ServerRegion != null)
                {
                    dbc.Update(new ProjectProp() { id = ProjectPropType.server_region, asString = UserInfo.CurrentUser.ServerRegion.id });
                }

                if (Params.cloudStorage != null)
                {
                    dbc.Update(new ProjectProp() { id = ProjectPropType.cloud_api, asString = Params.cloudStorage.api });
                    dbc.Update(new ProjectProp() { id = ProjectPropType.local_storage_path, asString = Params.cloudStorage.localDir });
                }

                return ResultInfo.Ok;
            });
        }

		public ResultInfo updateProjectPropLastRevisionV4()
		{
			ResultInfo resInfo = try_transaction_commit(delegate (SQLiteConnection dbc)
			{
				// queryLastRevision runs without dbc. The prop stores the revision row's id, not
				// its number, and a project with no revision gives ProjectIsEmpty.
				var projectRev = queryLastRevision();
				if (projectRev == null)
				{
					return new ResultInfo(Result.ProjectIsEmpty);
				}
				dbc.Update(new ProjectProp() { id = ProjectPropType.last_sync_revision_id, asInt = projectRev.id });
				return ResultInfo.Ok;
			});
			return resInfo;
		}

		public ResultInfo updateNewProjectPropsV4()
		{
			// Clears the cached projectReference first, then writes the same props as
			// fillProjectPropsV4.
			projectReference = null;
			ResultInfo resInfo = try_transaction_commit(delegate (SQLiteConnection dbc)
			{
				// s3_id
				dbc.Update(new ProjectProp() { id = ProjectPropType.s3_id, asString = Params.bucketName });

				if (UserInfo.CurrentUser.ServerRegion != null)
				{
					dbc.Update(new ProjectProp() { id = ProjectPropType.server_region, asString = UserInfo.CurrentUser.ServerRegion.id });
				}

				if (Params.cloudStorage != null)
				{
					dbc.Update(new ProjectProp() { id = ProjectPropType.cloud_api, asString = Params.cloudStorage.api });
					dbc.Update(new ProjectProp() { id = ProjectPropType.local_storage_path, asString = Params.cloudStorage.localDir });
				}

				return ResultInfo.Ok;
			});
			return resInfo;
		}

		/// <summary>
		/// Built on first use and cached in _s3client. When User.GetUser returns a negative rc
		/// nothing is cached, null is returned, and the next access tries again.
		/// </summary>
		private IAmazonS3 s3client
        {
            get
            {
                if (_s3client == null)
                {
                    User user;
                    var rc = User.GetUser(null, out user, false, this.Params.bucketName);
                    if (rc >= 0)
                    {
                        var path = Params.GetLocalStoragePath();
                        // With no local storage path, the client talks to Amazon S3 with the
                        // user's credentials and S3Sample.GetS3Config(). Otherwise
                        // S3Sample.LocalClient serves that path.
                        if (String.IsNullOrEmpty(path))
                        {
                            _s3client = new AmazonS3Client(user.Credentials, S3Sample.GetS3Config());
                        }
                        else
                        {
                            _s3client = new S3Sample.LocalClient(path);
                        }
                    }
                }
                return _s3client;
            }

            set
            {
                // Assigning disposes the previous client first, so setting null both frees and
                // clears it.
                if (_s3client != null)
                {
                    _s3client.Dispose();
                }
                _s3client = value;
            }
        }

        

        private string getS3PresignedUrl(string cloud_path, int lifeTimeMinutes = 120)
        {
            ThrowIfDisposed();
            var s3client = this.s3client;
            if (s3client == null)
            {
                return null;
            }
            var request = new GetPreSignedUrlRequest();
            request.BucketName = S3Sample.ProjectsBucket;
            request.Key = cloud_path;
            // Expiry is local now plus the lifetime, 120 minutes by default. The key is cloud_path
            // inside S3Sample.ProjectsBucket, and the URL uses HTTPS.
            request.Expires = DateTime.Now.AddMinutes(lifeTimeMinutes);
            request.Protocol = Protocol.HTTPS;
            string url = s3client.GetPreSignedURL(request);
            return url;
        }

        protected override void Dispose(bool disposing)
        {
            // Runs once; the storage client is released only when disposing is true.
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                s3client = null;
            }
            base.Dispose(disposing);
        }

        public void RequestContent(IContent content, ContentSubtype subtype, 
            Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            // With a null answer nothing is checked and nothing is downloaded.
            if (answer != null)
            {
                // Early failures call answer at once on the calling thread; only the download's
                // result is posted through MainThreadActions.
                if (content.project != this)
                {
                    answer(new ResultInfo(Result.InvalidArgument, "content does not belong to this project"), null);
                    return;
                }
                // A subtype the content has no index for comes back negative and is reported as
                // ParseError.
                int i = content.GetIndexBySubtype(subtype);
                if (i < 0)
                {
                    answer(new ResultInfo(Result.ParseError), null);
                    return;
                }
                // The cloud path, the full local path and the location all come from the same
                // index.
                var item = new RequestContentItem()
                {
                    cloudPath = content.CloudPathByIndex(i),
                    localPath = content.FullLocalPathByIndex(i),
                    location = content.GetLocation(i),

                };
                if (item.location == null)
                {
                    answer(new ResultInfo(Result.ParseError), null);
                    return;
                }
                RequestContent(item, (resInfo, filename) =>
                MainThreadActions.Add(() => answer(resInfo, filename)), progress, numAttemps, priority);
            }
        }
        public void RequestContent(IContent content, int indx, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer != null)
            {
                if (content.project != this)
                {
                    answer(new ResultInfo(Result.InvalidArgument, "content does not belong to this project"), null);
                    return;
                }
                // Only IsEmpty guards the index; an empty index is reported as ParseError, like a
                // missing location below.
                if (content.IsEmpty(indx))
                {
                    answer(new ResultInfo(Result.ParseError), null);
                    return;
                }
                var item = new RequestContentItem()
                {
                    cloudPath = content.CloudPathByIndex(indx),
                    localPath = content.FullLocalPathByIndex(indx),
                    location = content.GetLocation(indx),

                };
                if (item.location == null)
                {
                    answer(new ResultInfo(Result.ParseError), null);
                    return;
                }
                RequestContent(item, (resInfo, filename) =>
                MainThreadActions.Add(() => answer(resInfo, filename)), progress, numAttemps, priority);
            }
        }
	}
}
