/*
 * Implements the project-level operations of the static RevisionControl class: comparing two
 * scenes, listing server projects, unlocking, switching revisions, updating and committing,
 * curing, computing project size, and logging a user in by creating a ticket. Most entry points
 * wrap their work in RevisionControl.Try, which returns the lambda's result, and record failures
 * in the shared ErrorMessage and StackTrace fields. Update paths branch on the project version
 * string: "v4.00" or later goes through UpdateProject4, and older projects go through
 * UpdateProject2. Progress is bridged between BelbevikProgressArgs events on the static
 * progressCallback and a vib.ProgressAsyncInterface, with cancel listeners added before each stage
 * and removed after it. Login state lives in UserInfo.CurrentUser, which CreateTicket sets,
 * refreshes with capabilities and announces through the qa login handlers.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using vib.scene;
using vim;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using ICSharpCode.SharpZipLib;
using LitJson;
using System.Globalization;


namespace amazon.lib
{
	public static partial class RevisionControl
	{
		//-------------------------------------------------------------------------
		//
		//                   PROJECT DIFFERENCES
		//
		//-------------------------------------------------------------------------

		public static IDictionary<string, vib.difference.Changes> ShowSceneDiff2(vib.scene.Scene sceneA, vib.scene.Scene sceneB, string vimName, out Result res, string[] chunks = null)
		{
			// diff stays null when the whole-scene comparison throws or a chunk kind is not
			// compared, while an unchanged chunk pair yields an empty dictionary, so callers can
			// tell the two cases apart.
			IDictionary<string, vib.difference.Changes> diff = null;
			res = Result.Ok;
			var scA = sceneA as Scene2;
			var scB = sceneB as Scene2;
			// With chunks given, only the chunk whose id is in chunks[0] (scene A) and the one
			// whose id is in chunks[1] (scene B) are compared; without it, both whole scenes are
			// serialized and compared.
			if (chunks != null)
			{
				ulong randomIdA, randomIdB;
				chunks[0].tryParse(out randomIdA);
				chunks[1].tryParse(out randomIdB);
				var cA = scA.chunksHashMap[randomIdA];
				var cB = scB.chunksHashMap[randomIdB];
				var s1 = difference.Utils.chunk2string(cA);
				string s2 = null, t = " ";
				try
				{
					// The kind of chunk A decides the cast applied to chunk B and the label t;
					// meshes, lightmap textures and any other kind return null, so only materials,
					// objects and lights produce a chunk diff.
					if (cA is Material)
					{
						Material m = cB as Material;
						t = " Material";
						s2 = difference.Utils.chunk2string(m);
					}
					else if (cA is vib.scene.Object)
					{
						vib.scene.Object o = cB as vib.scene.Object;
						t = " Object";
						s2 = difference.Utils.chunk2string(o);
					}
					else if (cA is Light)
					{
						Light l = cB as Light;
						t = " Light";
						s2 = difference.Utils.chunk2string(l);
					}
					else if (cA is Mesh)
						return null;
					else if (cA is vib.scene.LightMapTexture)
						return null;
					else return null;
				}
				catch (WebException e)
				{
					Log.Write("Show diff : Error : [{0}]", e.Message);
					ErrorMessage = e.Message;
					StackTrace = e.StackTrace;
					return null;
				}
				if (res != Result.Ok)
				{
					Log.Write("Show diff : Error : [{0}]", res);
					ErrorMessage = res.ToString();
					return null;
				}

				// Builds the single result key: a Material chunk with id 42 gives " Material [42,
				// 0]".
				t += string.Format(" [{0}, {1}]", randomIdA.ToString(System.Globalization.CultureInfo.InvariantCulture), '0');

				// GetChanges compares the two serialized texts; both deleted and inserted being
				// null means no difference.
				var changes = Belbevik.GetChanges(s1, s2);
				if (changes.deleted == null &&
					changes.inserted == null)
					return new Dictionary<string, vib.difference.Changes>();
				diff = new Dictionary<string, vib.difference.Changes>();
				diff.Add(t, changes);
			}
			else
			{
				var s1 = Belbevik.Serialize(scA);
				var s2 = Belbevik.Serialize(scB);
				try
				{
					// Whole-scene path: both scenes are serialized first, and GetChangedChunks
					// fills diff from the two texts; an exception is recorded and diff is returned
					// as it stands.
					Belbevik.GetChangedChunks(s1, s2, false, out diff);
				}
				catch (Exception e)
				{
					ErrorMessage = e.Message;
					StackTrace = e.StackTrace;
					Log.Write(e.Message);
				}
			}
			return diff;
		}

		/// <summary>
		/// Turns a JSON timestamp into local time: numeric text is taken as seconds since
		/// 1970-01-01, so "86400" becomes 1970-01-02 00:00 UTC shown in local time; other text is
		/// parsed as a date with the invariant culture; null or unparseable input returns
		/// default(DateTime).
		/// </summary>
		internal static DateTime getDate(JsonData jDate)
		{
			DateTime date = new DateTime();
			if (jDate != null)
			{
				string sDate = jDate.ToString();
				double sec;
				if (double.TryParse(sDate, out sec))
				{
					// This DateTime has Unspecified kind, which ToLocalTime treats as UTC, so
					// epoch seconds are converted from UTC.
					DateTime utc0 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
					date = utc0.AddSeconds(sec).ToLocalTime();
				}
				else if (DateTime.TryParse(sDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
					date = date.ToLocalTime();
			}
			return date;
		}
		//------------------------------------------------------
		// List projects
		//------------------------------------------------------
		public static ICollection<S3Sample.ProjectInfo> ListProjects(ITicket ticket, out Result res, bool hideBadProjects = true)
		{
			// Convenience overload: asks for page 0 with limit 0 and discards the total count.
			int total;
			return ListProjects(ticket, 0, 0, out res, out total, hideBadProjects, null);
		}

		public static ICollection<S3Sample.ProjectInfo> ListProjects(ITicket ticket, int page, int commentsAtPage, out Result res, out int total, bool hideBadProjects = true)
		{
			return ListProjects(ticket, page, commentsAtPage, out res, out total, hideBadProjects, null);
		}

		/// <summary>
		/// Rejects a null or anonymous ticket up front; otherwise fetches one page of
		/// projectGetList inside Try and maps each JSON entry to a ProjectInfo. lst is returned
		/// whatever Try reports, so on failure it can be null or partly filled and res tells the
		/// caller which.
		/// </summary>
		public static ICollection<S3Sample.ProjectInfo> ListProjects(ITicket ticket, int page, int commentsAtPage, out Result res, out int total, bool hideBadProjects = true, BelbevikProgressArgs progress = null)
		{
			ICollection<S3Sample.ProjectInfo> lst = null;
			ErrorMessage = string.Empty;
			if (ticket == null ||
				RevisionControl.IsAnonimousTicketValue(ticket.Value))
			{
				res = Result.ERROR_NO_CREDENTIALS;
				total = 0;
				return null;
			}
			// total1 exists because out parameters cannot be captured by a lambda; it is copied to
			// total after Try returns.
			int total1 = 0;
			res = RevisionControl.Try(() =>
			{
				lst = new List<S3Sample.ProjectInfo>();
				// A caller's progress is used through a child scope; otherwise a standalone root
				// is created.
				if (progress == null)
					progress = new BelbevikProgressArgs("ListProjects", null, 0.0f, 1.0f, 1.0f);
				else
					progress = progress.Child(1.0f);
				// Progress gets 0.2 at start and 0.5 once the response arrives, and the remainder
				// is split among the entries: if Value is 0.7 and 10 projects arrive, each adds
				// 0.03.
				progress.Increment(0.2f);

				User currentUser;
				// Only a negative result from GetUser aborts; non-negative warnings continue, and
				// the log entry below falls back to "anonimous" when no user is returned.
				Result res1 = User.GetUser(null, out currentUser);
				if (res1 < 0)
					return res1;
				S3Sample.AccountDB.AddLogEntry(currentUser != null ? currentUser.Name : "anonimous", "listprojects");

				var jd = Web.Request(Web.Methods.projectGetList, out res1, 
					"page", page.ToString(),
					"limit", commentsAtPage.ToString());
				if (res1 < 0)
					return res1;
				// total comes from the response's count field, read before jd is narrowed to its
				// data array.
				total1 = jd["count"].GetInt();
				progress.Increment(0.5f);
				jd = jd["data"];
				Log.Write("Found projects: {0}, result = {1}", jd == null ? -1 : jd.Count, res1);

				if (!jd.IsArray)
				{
					ErrorMessage = "listProject returns non-array";
					return Result.FAIL;
				}
				// An empty array gives an infinite step, but it is never applied because the loop
				// body does not run.
				float stepSize = (1.0f - progress.Value) / jd.Count;
				foreach (JsonData pr in jd)
				{
					var revisionInfo = pr["revision"];
					var idInfo = pr["id"];
					var titleInfo = pr["title"];
					// With hideBadProjects, entries lacking revision or id are skipped; otherwise
					// they are kept with defaults such as revision -1.
					if ((hideBadProjects && (revisionInfo == null || idInfo == null)))
						continue;

					S3Sample.ProjectInfo prI = new S3Sample.ProjectInfo(null);
					prI.name = (string)titleInfo;
					prI.revision = -1;
					// archived and frozen are optional fields read straight into the ProjectInfo
					// flags.
					pr.TryGetValue("archived", out prI.archived);
					pr.TryGetValue("frozen", out prI.suspended);
					JsonData jsz = null;
					prI.bucketName = idInfo.ToString();
					var accessInfo = pr["accessLevel"];
					if (accessInfo != null)
						prI.access = (int)accessInfo;

					if (revisionInfo != null)
					{
						try
						{
							jsz = revisionInfo["size"];
							prI.revision = (int)revisionInfo["number"];
						}
						catch (KeyNotFoundException) { }
						string desc;
						RevisionDesc detail;
						// viewerOnly is set when the description parses and its viewerRevision is
						// newer than its vimedRevision.
						if (revisionInfo.TryGetValue("description", out desc) &&
							BelbevikProject.readParamsFromDesc(desc, out detail))
						{
							prI.viewerOnly = detail.viewerRevision > detail.vimedRevision;
						}
					}
					var ownerInfo = pr["owner"];
					if (ownerInfo != null)
						prI.author = (string)ownerInfo["fullname"];

					// Size falls back to "0" when absent, and long.TryParse leaves 0 on
					// unparseable text.
					var szS = jsz != null ? jsz.ToString() : "0";
					long.TryParse(szS, out prI.size);
					prI.date = getDate(pr["updated"]);
					try
					{
						JsonData jpl = pr["preview"];
						// Preview links are rewritten from https to http; any failure while
						// reading them is ignored and leaves the links as set so far.
						prI.previewLink = jpl != null ? ((string)jpl).Replace("https:", "http:") : null;
						prI.smallPreviewLink = null;
						jpl = pr["smallPreview"];
						if (jpl != null)
						{
							prI.smallPreviewLink = ((string)jpl).Replace("https:", "http:");
						}
					}
					catch { }
					try
					{
						// If reading the created date throws, the updated date stands in for it.
						prI.created = getDate(pr["created"]);
					}
					catch
					{
						prI.created = prI.date;
					}

					bool isLocal;
					pr.TryGetValue("isLocal", out isLocal);
					// localStorage is filled only for entries flagged isLocal.
					if (isLocal)
						pr.TryGetValue("localPath", out prI.localStorage);

					lst.Add(prI);
					progress.Increment(stepSize);
				}
				progress.SetValue(1.0f);
				return res1;
			}, "ListProjects : page " + page, -1);
			total = total1;
			return lst;
		}

		//------------------------------------------------------
		// Unlock
		//------------------------------------------------------

		public static ResultInfo UnlockProject(ITicket ticket, string projectPath)
		{
			// Opens the local project read-write and disposes it on exit. The unlock is issued
			// only when the header reports ERROR_WRONG_LOCK, and Ok is returned whatever GetHeader
			// or Unlock report, once the user lookup has succeeded.
			using (var pr = BelbevikProject.Create(projectPath, null, FileAccess.ReadWrite))
			{
				User currentUser;
				var resInfo = User.GetUser(out currentUser, true, pr.Params.bucketName);
				if (!resInfo.IsSucceeded)
					return resInfo;

				Start(currentUser, "unlock project", projectPath);

				// The project info cache is cleared before GetHeader so the lock check reads fresh
				// header data rather than a cached copy.
				BelbevikProject.ClearProjectInfoCache();
				BelbevikProjectInfo projectInfo;
				var res = BelbevikProject.GetHeader(pr.GetProjectReference(), out projectInfo);
				if (res.res == Result.ERROR_WRONG_LOCK)
					BelbevikProject.Unlock(pr.Params.bucketName);
				return ResultInfo.Ok;
			}
		}
		// Unlock
		public static Result UnlockProject(string bucketName)
		{
			// Bucket-based unlock: ERROR_WRONG_LOCK from GetUser is tolerated because that lock is
			// what is being cleared, while any other negative result aborts before Unlock.
			return RevisionControl.Try(() =>
			{
				using (var pr = CreateProject(bucketName))
				{
					User currentUser;
					var res = User.GetUser(null, out currentUser, true, pr.Params.bucketName);
					if (res < 0 && res != Result.ERROR_WRONG_LOCK)
						return res;
					return BelbevikProject.Unlock(bucketName);
				}
			}, null);
		}

		public static Result SwitchToRevision(string bucketName, int revision)
		{
			return RevisionControl.Try(() =>
			{
				using (var pr = CreateProject(bucketName))
				{
					// The project from CreateProject is cast to BelbevikProject to reach
					// SwitchToRevision and is disposed once the switch returns.
					return (pr as BelbevikProject).SwitchToRevision(revision);
				}
			}, null);
		}

		//------------------------------------------------------
		// unlock && sync && commit
		//------------------------------------------------------
		public static void ClearProjectInfoCache()
		{
			BelbevikProject.ClearProjectInfoCache();
		}

		/// <summary>
		/// Sets the global SendStatistics flag, then fails for anything that is not a
		/// BelbevikProject. Versions comparing at or above "v4.00" go through UpdateAndCommit4, and
		/// older versions report OK without doing any work.
		/// </summary>
		private static bool UpdateAndCommit(vib.Project project, out ResultInfo res, bool sendStats, vib.ProgressAsyncInterface progress)
		{
			RevisionControl.SendStatistics = sendStats;
			var belbevikProject = project as BelbevikProject;
			if (belbevikProject == null)
			{
				res = new ResultInfo(Result.FAIL, "Can't synchronize local project!");
				ErrorMessage = "Can't synchronize local project!";
				return false;
			}
			if (string.Compare(project.Params.version, "v4.00") >= 0)
				return UpdateAndCommit4(belbevikProject, out res, progress);
			res = new ResultInfo(Result.OK);
			return true;
		}

		private static bool UpdateAndCommit4(BelbevikProject belbevikProject, out ResultInfo res, vib.ProgressAsyncInterface progressAsync)
		{
			// Decides before the update whether a commit follows. With a commit, the first update
			// fills 0–10% of the caller's progress, the commit 10–100% (0.1 + v*0.9, so commit
			// progress 0.5 shows 0.55) and the follow-up update is drawn as 0.9 + v*0.1; without
			// one, the update uses the whole range.
			bool commit = belbevikProject.prj4_is_viewer_branch_changed();
			BelbevikProgressArgs belbevikProgress = null;
			
			vib.ProgressAsyncInterface progressUpdate = progressAsync;
			// Until the commit stage creates belbevikProgress, cancel is forwarded to the current
			// progressUpdate wrapper, which the lambda reads when it runs, not when it is created;
			// afterwards it sets the static Canceled flag that Commit and UpdateProject4 observe.
			System.Action cancelHandler = () =>
				{
					if (belbevikProgress != null)
						BelbevikProgressArgs.Canceled = true;
					else
						progressUpdate.CancelRequest();
				};
			progressUpdate = new vib.ProgressAsync(
				(vib.ProgressAsyncInterface prs) => {
					var scoreInfo = ScoreCounter.GetScoreInfo();
					if (scoreInfo != null)
						progressAsync.setOperation((int)scoreInfo.operation, scoreInfo.transferredBytes, scoreInfo.totalBytes);
					string name;
					var v = prs.Get(out name);
					progressAsync.set(commit ? v * 0.1f : v, name);
				});
			progressAsync.AddCancelRequestListener(cancelHandler);

			Result result;
			// Canceled is static and shared, so it is reset before each run; a flag raised during
			// the update overrides the returned result with CANCELED.
			BelbevikProgressArgs.Canceled = false;
			UpdateProject4(belbevikProject.GetProjectReference(), out result, belbevikProject, false, progressUpdate);
			if (BelbevikProgressArgs.Canceled)
				result = Result.CANCELED;

			var ok = result == Result.Ok;
			res = new ResultInfo(result);
			// A failed or cancelled update stops here, before any commit, and detaches the cancel
			// listener first so it does not outlive the call.
			if (res.res < 0 ||
				res.res == Result.CANCELED)
			{
				progressAsync.RemCancelRequestListener(cancelHandler);
				return false;
			}

			if (commit)
			{
				belbevikProgress = new BelbevikProgressArgs("Sync", null, 0.0f, 1.0f, 1.0f);
				System.EventHandler<BelbevikProgressArgs> onComitProgress = 
					(object obj, BelbevikProgressArgs args) => 
					{
						var scoreInfo = ScoreCounter.GetScoreInfo();
						if (scoreInfo != null)
							progressAsync.setOperation((int)scoreInfo.operation, scoreInfo.transferredBytes, scoreInfo.totalBytes);
						progressAsync.set(0.1f + args.Value * 0.9f); 
					};
				// The commit progress handler is attached to the static progressCallback only for
				// the duration of Commit.
				progressCallback += onComitProgress;
				var resInfo = Commit(null, false, "", null, belbevikProject, null, belbevikProgress, false);
				res = resInfo;
				progressCallback -= onComitProgress;
				progressAsync.RemCancelRequestListener(cancelHandler);

				if (resInfo.IsOk)
				{
					progressUpdate = new vib.ProgressAsync((vib.ProgressAsyncInterface prs) => {
							var scoreInfo = ScoreCounter.GetScoreInfo();
							if (scoreInfo != null)
								progressAsync.setOperation((int)scoreInfo.operation, scoreInfo.transferredBytes, scoreInfo.totalBytes);
							string name;
							var v = prs.Get(out name);
							progressAsync.set(0.9f + v * 0.1f, name);
						});
					progressAsync.AddCancelRequestListener(cancelHandler);
					UpdateProject4(belbevikProject.GetProjectReference(), out result, belbevikProject, false, progressUpdate);
					if (BelbevikProgressArgs.Canceled)
						result = Result.CANCELED;
					progressAsync.RemCancelRequestListener(cancelHandler);

					// ok stays true when the first update succeeded even if the follow-up update
					// fails, while res always reflects the follow-up result.
					ok = ok || result == Result.Ok;
					res = new ResultInfo(result);
				}
			}

			return ok;
		}

		//------------------------------------------------------
		// Sync
		//------------------------------------------------------

		public static bool Sync(vib.ProjectReference reference, out ResultInfo res, bool sendStats = true, int revision = -1)
		{
			// Always throws; synchronization goes through Update and UpdateAndCommit instead.
			throw new NotSupportedException();
		}

		public static void RevertToRevision(vib.ProjectReference reference, int revision, out ResultInfo res)
		{
			// Always throws NotSupportedException.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Reads the header first and returns null if that fails. For v4 projects it runs Update4;
		/// revision -1 or a failed update returns that project as is, and otherwise the revision is
		/// looked up in the project's revision list. A v4 revision returns the v4 project
		/// unchanged, while an older one disposes it and checks the revision out with Update2 into
		/// a sibling file: bucket "abc" at revision 3 gives "abc.revision.3.vimproj" beside the
		/// original.
		/// </summary>
		public static vib.Project Update(vib.ProjectReference reference, out ResultInfo res, out bool projectUpdated, bool sendStats = true, int revision = -1, vib.ProgressAsyncInterface progress = null)
		{
			BelbevikProjectInfo info;
			res = BelbevikProject.GetHeader(reference, out info);
			if (res.res != Result.Ok)
			{
				projectUpdated = false;
				return null;
			}

			RevisionControl.SendStatistics = sendStats;

			if (progress == null)
			{
				// A no-op progress lets the code below call setOperation and set without null
				// checks.
				progress = new vib.ProgressAsync((vib.ProgressAsyncInterface _progress) => { });
			}

			if (string.Compare(info.revision.desc.projectVersion, "v4.00") >= 0)
			{
				progress.setOperation((int)ScoreCounter.Counter.eOperation.vimProjEdit, 0, 0);
				var project4 = Update4(reference, out res, out projectUpdated, progress);
				if (!res.IsOk || revision == -1)
					return project4;
				var listR = project4.Prj4_GetListRevisions();
				if (listR == null)
				{
					project4.Dispose();
					res = new ResultInfo(Result.ERROR_BAD_RESULT);
					return null;
				}
				vib.db.ProjectRev prjR = null;
				foreach (var r in listR)
				{
					if (r.number == revision)
					{
						prjR = r;
						break;
					}
				}
				if (prjR == null)
				{
					project4.Dispose();
					res = new ResultInfo(Result.ERROR_BELBEVIK_REVISION_NOT_FOUND, string.Format("Revision {0} not found", revision));
					return null;
				}
				if (string.Compare(prjR.project_version, "v4.00") >= 0)
					return project4;
				project4.Dispose();
				var path = Path.Combine(Path.GetDirectoryName(reference.FilePath), reference.BucketName + ".revision." + revision.ToString() + ".vimproj");
				var refRev = new vib.ProjectReference(reference.BucketName, path, null);
				return Update2(refRev, out res, out projectUpdated, revision, UpdateMode.Checkout, progress);
			}
			return Update2(reference, out res, out projectUpdated, revision, UpdateMode.Default, progress);
		}

		/// <summary>
		/// Forwards BelbevikProgressArgs events from the static progressCallback to progressAsync,
		/// along with the ScoreCounter transfer figures. Cancel requests set the static Canceled
		/// flag only under the Bundle or Unity runtimes. Both handlers are removed once
		/// UpdateProject2 returns. projectUpdated is true only for an exact Ok, so positive
		/// warnings report false, and the project returned by the update is passed back even on
		/// failure.
		/// </summary>
		private static vib.Project Update2(vib.ProjectReference reference, out ResultInfo res, out bool projectUpdated, int revision, UpdateMode updateMode, vib.ProgressAsyncInterface progressAsync)
		{
			res = new ResultInfo(Result.FAIL);
			Result result;
			var progress = new BelbevikProgressArgs("Sync", null, 0.0f, 1.0f, 1.0f);
			System.EventHandler<BelbevikProgressArgs> progressHandler =
				(object obj, BelbevikProgressArgs args) =>
				{
					var scoreInfo = ScoreCounter.GetScoreInfo();
					if (scoreInfo != null)
						progressAsync.setOperation((int)scoreInfo.operation, scoreInfo.transferredBytes, scoreInfo.totalBytes);

					progressAsync.set(args.Value);
				};
			progressCallback += progressHandler;
			System.Action cancelHandler =
				() =>
				{
					if (vim.HostApp.runtime == vim.HostApp.Runtime.Bundle || vim.HostApp.runtime == vim.HostApp.Runtime.Unity)
						BelbevikProgressArgs.Canceled = true;
				};
			progressAsync.AddCancelRequestListener(cancelHandler);
			var ret2 = UpdateProject2(reference, out result, null, null, updateMode, revision, progress.Child(1.0f, "update"));
			res.res = result;
			progressCallback -= progressHandler;
			progressAsync.RemCancelRequestListener(cancelHandler);
			if (res.res < 0)
			{
				projectUpdated = false;
				return ret2;
			}
			if (res.res == Result.CANCELED)
			{
				projectUpdated = false;
				return ret2;
			}

			projectUpdated = result == Result.Ok;

			return ret2;
		}

		/// <summary>
		/// Same result mapping as Update2, but the caller's progress goes straight to
		/// UpdateProject4 with no event bridging or cancel listener.
		/// </summary>
		private static vib.Project Update4(vib.ProjectReference reference, out ResultInfo res, out bool projectUpdated, vib.ProgressAsyncInterface progress)
		{
			res = new ResultInfo(Result.FAIL);
			Result result;
			var ret2 = UpdateProject4(reference, out result, null, true, progress);
			res.res = result;
			if (res.res < 0)
			{
				projectUpdated = false;
				return ret2;
			}
			if (res.res == Result.CANCELED)
			{
				projectUpdated = false;
				return ret2;
			}

			projectUpdated = result == Result.Ok;

			return ret2;
		}

		//------------------------------------------------------
		// Cure project
		//------------------------------------------------------

		public static Result Cure(vib.Project project, ITicket ticket)
		{
			// Commits with cureMode switched on for that one call; the finally block switches it
			// off even if Commit throws. A non-negative GetUser result is returned unless the
			// commit result differs from Ok, in which case the commit result wins.
			var belbevikProject = project as BelbevikProject;
			User currentUser;
			var res = User.GetUser(ticket, out currentUser, true, project.Params.bucketName);
			if (res < 0)
				return res;
			try
			{
				belbevikProject.cureMode = true;
				var res1 = Commit(null, false, "", ticket, belbevikProject, null, null, false).res;
				if (res1 != Result.Ok)
					res = res1;
			}
			finally
			{
				belbevikProject.cureMode = false;
			}
			return res;
		}

		//------------------------------------------------------
		// Size of the project
		//------------------------------------------------------

		public static long ComputeProjectSize(string bucketName, ITicket ticket, out ResultInfo result, string localStoragePath)
		{
			// Any failure, either resolving the user or inside the S3-connected process, returns
			// 0, so a 0 size alone does not show success. The inner lambda hands the size out
			// through the captured local.
			User currentUser;
			result = User.GetUser(out currentUser, true, bucketName);
			if (!result.IsSucceeded)
				return 0;

			long size = 0;
			result = S3Sample.Process(currentUser, () => {
				ResultInfo sizeResult;
				size = S3Sample.ComputeProjectSize(bucketName, out sizeResult);
				return sizeResult; }, localStoragePath, S3Sample.ProcessFlags.ConnectS3, "ComputeProjectSize");
			if (!result.IsSucceeded)
				return 0;
			return size;
		}
		//---------------------------------------------------------
		// Actions on user login/logout
		//---------------------------------------------------------

		public static event Action OnCurrentUserLogin
		{
			// The login and logout events are stored in the qa and qb delegates, which the invoke
			// helpers below call.
			add { qa += value; }
			remove { qa -= value; }
		}

		public static event Action OnCurrentUserLogout
		{
			add { qb += value; }
			remove { qb -= value; }
		}

		/// <summary>
		/// Invites are refreshed before the login handlers run. Exceptions from handlers are
		/// swallowed so login is not aborted, but a throwing handler stops later handlers in the
		/// same multicast chain.
		/// </summary>
		private static void InvokeOnCurrentUserLogin()
		{
			Request_UserInvitesUpdate();
			if (qa != null)
			{
				try
				{
					qa();
				}
				catch
				{
				}
			}
		}

		private static void InvokeOnCurrentUserLogout()
		{
			// The logout counterpart: invites are reset, then the qb handlers run under the same
			// swallowing rule.
			Request_UserInvitesReset();
			if (qb != null)
			{
				try
				{
					qb();
				}
				catch
				{
				}
			}
		}

		//---------------------------------------------------------
		// Login/Logout/Register
		//---------------------------------------------------------
		private static bool IsAnonimousTicketValue(string ticketValue)
		{
			// Compares against the fixed ticket value used for the anonymous session; ListProjects
			// refuses such tickets.
			return ticketValue == "anonymous&22222";
		}

		/// <summary>
		/// Blocking licence refresh: without a current user it returns ERROR_NO_CREDENTIALS;
		/// otherwise the response is applied to the user only on success.
		/// </summary>
		public static ResultInfo UpdateUserLicenses()
		{
			if (UserInfo.CurrentUser == null)
				return new ResultInfo(Result.ERROR_NO_CREDENTIALS);
			var info = Try(() =>
			{
				ResultInfo res;
				var jd = Web.Request(Web.Methods.userLicenses, out res);
				if (res.IsSucceeded)
				{
					UserInfo.CurrentUser.SetLicenses(jd);
				}
				return res;
			}, "UpdateUserLicenses");
			return info;
		}

		/// <summary>
		/// The callback is always queued to the main thread, even when SetLicenses throws, in which
		/// case ProcessAsyncExceptonInfo turns the exception into the reported result.
		/// </summary>
		public static void UpdateUserLicensesAsync(Action<Result> callback)
		{
			if (UserInfo.CurrentUser == null)
			{
				if (callback != null)
					callback(Result.ERROR_NO_CREDENTIALS);
				return;
			}
			var RequestCallback = new Action<ResultInfo, JsonData, bool>((ResultInfo resInfo, JsonData data, bool isFinal) => 
			{
				try
				{
					if (resInfo.IsOk)
					{
						UserInfo.CurrentUser.SetLicenses(data);
					}
				}
				catch (Exception ex)
				{
					resInfo = ProcessAsyncExceptonInfo(ex);
				}
				finally
				{
					if (callback != null)
					{
						Action onResult = () =>
						{
							callback(resInfo.res);
						};
						MainThreadActions.Add(onResult);
					}
				}
			});
			Web.RequestTry(Web.Methods.userLicenses, RequestCallback);
		}

		/// <summary>
		/// The callback receives an empty team on failure and only entries whose TeamUser reports
		/// IsValid; parse errors become the result through ProcessAsyncExceptonInfo, and the
		/// callback runs on the main thread.
		/// </summary>
		public static void GetLicenseTeam(int id, Action<Result, List<vib.Project.TeamUser>> callback)
		{
			var RequestCallback = new Action<ResultInfo, JsonData, bool>((ResultInfo resInfo, JsonData data, bool isFinal) =>
			{
				List<vib.Project.TeamUser> team = new List<vib.Project.TeamUser>();
				if (resInfo.res == Result.Ok && data != null)
				{
					try
					{
						JsonData entities;
						if (data.TryGetValue("entities", out entities) && entities.IsArray)
						{
							int c = entities.Count;
							for (int i = 0; i < c; i++)
							{
								var user = new vib.Project.TeamUser(entities[i]);
								if (user.IsValid())
								{
									team.Add(user);
								}
							}
						}
					}
					catch (Exception ex)
					{
						resInfo = ProcessAsyncExceptonInfo(ex);
					}
				}
				if (callback != null)
				{
					Action onResult = () =>
					{
						callback(resInfo.res, team);
					};
					MainThreadActions.Add(onResult);
				}
			});
			Web.RequestAsync(Web.Methods.licenseGetTeam, RequestCallback,
				"lid", id.ToString());
		}

		/// <summary>
		/// Storage info is loaded first if not ready. When the user's region differs from the
		/// project's, the storage endpoint must come from data["storage"], and an
		/// ApplicationException is thrown if data or that key is missing; with no user region, the
		/// user's own storage is used.
		/// </summary>
		internal static void ApplyEndpoint_v4(string region, JsonData data = null)
		{
			var user = UserInfo.CurrentUser;
			if (!user.ServerStorage.Ready)
				updateUserCapsInfo(0);

			var serverInfo = user.ServerStorage;
			if (user.ServerRegion != null && user.ServerRegion.id != region)
			{
				Log.Write("ApplyEndpoint_v4: User region [{0}] differs form project region [{1}]", user.ServerRegion.id, region);
				ApplicationException e = null;
				if (data != null)
				{
					JsonData jsonStorage;
					if (data.TryGetValue("storage", out jsonStorage))
						serverInfo = JsonMapper.ToObject<UserInfo.ServerInfo>(jsonStorage.ToJson());
					else
						e = new ApplicationException("No storage data in credential data");
				}
				else
					e = new ApplicationException("No credential data");
				if (e != null)
					throw e;
			}
			// The URL gets a ":port" suffix unless the port is 80 or 443 (host "h" with port 8080
			// gives "h:8080"), and a scheme is added through UriBuilder when the text does not
			// already start with the protocol.
			var url = serverInfo.host;
			if (serverInfo.port != 80 && serverInfo.port != 443)
				url = serverInfo.host + ":" + serverInfo.port;
			if (!url.StartsWith(serverInfo.protocol))
			{
				var uri = new UriBuilder(serverInfo.protocol, url);
				url = uri.ToString();
			}
			S3Sample.settings.set(url, serverInfo.GetBucketName("projects"), true);
		}

		/// <summary>
		/// Serialized by updateUserCapsInfoLock and skipped once the user is in the v4 state. On
		/// success the capabilities are updated, logged and persisted, where a persistence error is
		/// only logged, and SNTP is told a connection exists. On failure, a retry with a 20000
		/// timeout is queued on the main thread, and it runs only if the same user is still
		/// current, still anonymous and Web.LastConnected is true.
		/// </summary>
		internal static ResultInfo updateUserCapsInfo(int timeout = 20000)
		{
			if (UserInfo.CurrentUser == null)
				return new ResultInfo(Result.ERROR_NO_CREDENTIALS);

			lock (updateUserCapsInfoLock)
			{
				if (UserInfo.CurrentUser.State == UserInfo.UserState.v4)
					return ResultInfo.Ok;
				Func<ResultInfo> reqFunc = () =>
				{
					var usr = UserInfo.CurrentUser;
					ResultInfo resInfo;
					var jd = Web.Request(Web.Methods.regionServices, timeout, out resInfo);
					if (resInfo.IsOk)
					{
						usr.UpdateCaps_v4(jd);
						Log.Write("Services : {0}", LitJson.JsonMapper.ToJson(jd));
						try
						{
							vib.Utils.WriteUserCapsFunc(usr.Caps);
						}
						catch (Exception ex)
						{
							Log.Write("ERROR at WriteUserCapsFunc : {0}", ex.Message);
						}
						SNTP.SNTPClient.OnConnectionEstablished();
					}
					return resInfo;
				};
				var ret = Try(reqFunc, "UpdateUserCaps", 1);
				if (!ret.IsOk)
				{
					var user = UserInfo.CurrentUser;
					MainThreadActions.Add(20.0, () =>
					{
						if (user == UserInfo.CurrentUser &&
							user.State == UserInfo.UserState.anonymous &&
							Web.LastConnected)
						{
							updateUserCapsInfo(20000);
						}
					});
				}
				return ret;
			}
		}

		public static ITicket CreateTicket(string ticketValue, string email, ServerNode region, out Result res, string secret = null)
		{
			Result resOrigin;
			return CreateTicket(ticketValue, email, region, out res, out resOrigin, secret);
		}

		/// <summary>
		/// Returns null with FAIL for a null region or an empty email or ticket. The email is
		/// lowercased so the stored user is case-insensitive, and an identical current ticket is
		/// returned immediately as OK without contacting the server.
		/// </summary>
		public static ITicket CreateTicket(string ticketValue, string email, ServerNode region, out Result res, out Result resOrigin, string secret)
		{
			res = Result.FAIL;
			resOrigin = Result.FAIL;
			if (region == null)
			{
				Log.Write("CreateTicket : region == null");
				return null;
			}
			if (string.IsNullOrEmpty(email))
			{
				Log.Write("CreateTicket : email is empty");
				return null;
			}
			email = email.ToLowerInvariant();
			if (string.IsNullOrEmpty(ticketValue))
			{
				Log.Write("CreateTicket : ticket is empty");
				return null;
			}

			lock (createTicketLock)
			{
				ITicket ticket = null;
				if (UserInfo.CurrentTicket != null && UserInfo.CurrentTicket.Value == ticketValue)
				{
					res = Result.OK;
					return UserInfo.CurrentTicket;
				}
				// Builds the ticket, switches the web client to the region and sets CurrentUser
				// before fetching the avatar, since that request runs as the new user;
				// ERROR_NOT_LOGED_ON is reported as ERROR_LOGIN_FAIL.
				Func<ResultInfo> reqFunc = () =>
				{
					ticket = S3Sample.AccountDB.CreateTicket(ticketValue);
					if (ticket != null)
						ticket.Secret = secret;

					var resInfo = Web.ChangeRegion(region);
					if (!resInfo.IsOk)
						return resInfo;

					UserInfo.CurrentUser = new UserInfo(ticket, email, region);
					String avatar;
					var resLocal = Web.GetAvatar(out avatar);
					if (resLocal == Result.ERROR_NOT_LOGED_ON)
						return new ResultInfo(Result.ERROR_LOGIN_FAIL);
					if (resLocal == Result.ERROR_LOGIN_FAIL)
						return new ResultInfo(resLocal);
					if (resLocal == Result.ERROR_BELBEVIK_REVISION_NOT_FOUND)
						return new ResultInfo(resLocal);
					UserInfo.CurrentUser.UpdateAvatar(avatar);
					return new ResultInfo(resLocal);
				};
				var resInfo2 = Try(reqFunc, "CreateTicket");
				if (!resInfo2.IsSucceeded)
					ErrorMessage = resInfo2.info;
				res = resInfo2.res;

				// Capabilities are refreshed whatever the login result, and resOrigin receives the
				// result before the login branch.
				updateUserCapsInfo();
				resOrigin = res;

				// Only an exact OK fires the login event and returns the ticket; any other result
				// clears CurrentUser and returns null.
				if (res == Result.OK)
				{
					res = Result.OK;
					InvokeOnCurrentUserLogin();
					return ticket;
				}

				UserInfo.CurrentUser = null;
			}
			return null;
		}

		public static ITicket CreateTicket(string ticketValue, string email, ServerNode region, string secret = null)
		{
			Result res;
			return CreateTicket(ticketValue, email, region, out res, secret);
		}

		/// <summary>
		/// Overload that reduces the ResultInfo from the full Login to its Result code.
		/// </summary>
		public static ITicket Login(string userName, char[] password, ref ServerNode region, out Result res, out String avatar, string secret = null)
		{
			ResultInfo resInfo;
			var ticket = Login(userName, password, ref region, out resInfo, out avatar, secret);
			res = resInfo.res;
			return ticket;
		}
	}
}
