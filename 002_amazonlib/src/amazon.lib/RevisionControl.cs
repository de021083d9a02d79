/*
 * Sends project-team, report and invite calls to the web backend for cloud projects, and brings
 * local project databases up to the server's latest revision. Most operations come in pairs. A
 * static do... worker sends one Web.Request keyed by the project's BucketName and returns a
 * result. A public Request_... method runs that worker through an asynchronous delegate
 * BeginInvoke, turns EndInvoke exceptions into UnknownError and queues the caller's callback with
 * workersQueue.AddAnswer. Invite accept and reject use Web.RequestTry and deliver on
 * vim.MainThreadActions instead. UserHelper.useLic chooses between two backend method sets in
 * several places.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using vib;
using static vib.Utils;
using DorviLin;
using LitJson;

namespace amazon.lib
{
	/// <summary>
	/// Revision control API
	/// </summary>
	public static partial class RevisionControl
	{
		#region ----------- PROJECT TEAM -----------

		/// <summary>
		/// Sends a single invite with the access level as its integer value and wraps the outcome;
		/// messages are always null here, so callers on this path get no text to show.
		/// </summary>
		static ProjectTeamInviteResult doProjectTeamInvite(ProjectReference projectReference, string email, ProjectAccess access)
		{
			ResultInfo res = Try(() =>
			{
				ResultInfo ri;
				// The parsed response is not read; only the status in ri decides the result
				// returned from the Try lambda.
				var data = Web.Request(Web.Methods.projectTeamInvite, out ri,
									   "pid", projectReference.BucketName,
									   "email", email, "accessLevel", ((int)access).ToString()
									  );
				if (ri.res == Result.Ok)
				{
				}
				return ri;
			}, "doProjectTeamInvite");
			return new ProjectTeamInviteResult() { res = res, messages = null };
		}

		/// <summary>
		/// Builds one sentence from the array stored under key in the response, for example "'Ann',
		/// 'Bob' invited" when text1 follows the names, or "guest1 'Ann' guest2" when
		/// text1IsPrefix. It appends nothing if the key is missing or the array is empty.
		/// </summary>
		static void processList(string key, LitJson.JsonData data,
			string text1, string text2, bool text1IsPrefix, List<string> messages4)
		{
			LitJson.JsonData users;
			if (!data.TryGetValue(key, out users) || users.Count == 0)
				return;

			StringBuilder sb = new StringBuilder();
			if (text1IsPrefix && !string.IsNullOrEmpty(text1))
			{
				sb.Append(text1);
				sb.Append(' ');
			}
			bool firstTime = true;
			foreach (LitJson.JsonData user_data in users)
			{
				if (firstTime)
					firstTime = false;
				else
					sb.Append(", ");
				LitJson.JsonData user;
				// Entries without a "user" object add no name, but the separator before them has
				// already been written.
				if (user_data.TryGetValue("user", out user))
				{
					string userName = User.GetFullName(user);
					// Falls back to the user's email when GetFullName gives nothing; if there is
					// no email either, the name is logged and skipped.
					if (string.IsNullOrEmpty(userName) && !user.TryGetValue("email", out userName))
					{
						Log.Write("user without name & email");
					}
					else
					{
						sb.AppendFormat("'{0}'", userName);
					}
				}
			}
			// text1 goes either before the names (prefix) or after them, never both, so the same
			// helper serves the invited/added lists and the guest list.
			if (!text1IsPrefix && !string.IsNullOrEmpty(text1))
			{
				sb.Append(' ');
				sb.Append(text1);
			}
			if (!string.IsNullOrEmpty(text2))
			{
				sb.Append(' ');
				sb.Append(text2);
			}
			// Messages are kept in groups of four entries, matching the overflow branch of
			// doProjectTeamInvite2, which adds text, link, link label and closing text. A plain
			// sentence fills the last three slots with null.
			messages4.Add(sb.ToString());
			messages4.Add(null);
			messages4.Add(null);
			messages4.Add(null);
		}

		/// <summary>
		/// Default localizer: returns the enum member name, so messages still form when no
		/// getLocalizedText has been assigned.
		/// </summary>
		static string GetLocalizedText(LocalizedId id)
		{
			return id.ToString();
		}

		/// <summary>
		/// Licensed invite: jEmails is parsed as JSON only to count the invitations, while the raw
		/// string is sent unchanged as "invitations". Invalid JSON makes ToObject throw inside the
		/// Try lambda before any request is made.
		/// </summary>
		static ProjectTeamInviteResult doProjectTeamInvite2(ProjectReference projectReference, string jEmails, ProjectAccess access)
		{
			ProjectTeamInviteResult ret = new ProjectTeamInviteResult();
			ret.res = Try(() =>
			{
				ResultInfo ri;
				int count = 0;
				string jInvitationsStr = jEmails;
				var jInvitations = LitJson.JsonMapper.ToObject(jEmails);
				count = jInvitations.Count;
				var data = Web.Request(Web.Methods.projectTeamInvite2, out ri,
									   "pid", projectReference.BucketName,
									   "invitations", jEmails,
									   "access", ((int)access).ToString()
									  );
				LitJson.JsonData slots;
				if (data != null)
				{
					// busy and total stay 0 when the response has no "slots" object, so the
					// team-size text then reads with zeros.
					int busy = 0, total = 0;
					if (data.TryGetValue("slots", out slots))
					{
						slots.TryGetValue("busy", out busy);
						slots.TryGetValue("total", out total);
					}
					// Assigns the fallback once into the shared getLocalizedText, so later calls
					// reuse it unless another localizer is set.
					if (getLocalizedText == null)
						getLocalizedText = GetLocalizedText;
					// messages is created only when the response has data; with a null response
					// the caller receives null messages.
					ret.messages = new List<string>();
					if (ri.res == Result.Ok)
					{
						// On success, up to three groups are produced in this order: invited,
						// added (followed by the team-size text), and guests (prefixed).
						processList("invited", data, getLocalizedText(LocalizedId.TeamInviteInvited), "", false, ret.messages);
						// Ok
						string s3 = string.Format(getLocalizedText(LocalizedId.TeamInviteTeamSize), busy, total);
						processList("added", data, getLocalizedText(LocalizedId.TeamInviteAdded), s3, false, ret.messages);
						processList("guests", data, getLocalizedText(LocalizedId.TeamInviteGuest1), getLocalizedText(LocalizedId.TeamInviteGuest2), true, ret.messages);
					}
					else if (ri.res == Result.ProjectTeamMemberLimitReached)
					{
						// ERROR: overflow -> manage link
						StringBuilder sb = new StringBuilder();
						// Overflow text gets busy, total, the number of invitations counted from
						// the JSON and the raw invitation string as format arguments 0 to 3.
						sb.AppendFormat(getLocalizedText(LocalizedId.TeamInviteLicenseOverflow), busy, total, count, jInvitationsStr);
						string link = "";
						data.TryGetValue("link", out link);
						// The server's manage link is wrapped in a userAuthAndRedirect request
						// string; if "link" is absent, the empty value from the line above is
						// wrapped instead.
						link = Web.MakeRequestString(Web.Methods.userAuthAndRedirect, true, "url", link);
						ret.messages.Add(sb.ToString());
						ret.messages.Add(link);
						ret.messages.Add(getLocalizedText(LocalizedId.TeamInviteLinkToManage));
						ret.messages.Add(").");
					}
				}
				return ri;
			}, "doProjectTeamInvite2");
			return ret;
		}

		/// <summary>
		/// Entry point for team invites. For non-cloud projects the answer is called at once on the
		/// caller's thread with UnknownError and null messages, not through the queue.
		/// </summary>
		public static void Request_ProjectTeamInvite(ProjectReference projectReference, string email, ProjectAccess access,
													 System.Action<ResultInfo, List<string>> answer)
		{
			if (!projectReference.IsCloudProject())
			{
				if (answer != null)
					answer(new ResultInfo(Result.UnknownError), null);
			}
			else
			{
				// Both workers share the delegate type, so on the licensed path the email argument
				// is what doProjectTeamInvite2 parses as its JSON invitation list.
				var func = UserHelper.useLic ? new Delegate_ProjectTeamInvite(doProjectTeamInvite2)
											 : new Delegate_ProjectTeamInvite(doProjectTeamInvite);
				func.BeginInvoke(projectReference, email, access, ar =>
				{
					ProjectTeamInviteResult res;
					try
					{
						res = func.EndInvoke(ar);
					}
					catch (System.Exception ex)
					{
						// An exception from the worker is reported with its message and null
						// messages.
						res = new ProjectTeamInviteResult()
						{
							res = new ResultInfo(Result.UnknownError, ex.Message)
						};
					}
					if (answer != null)
					{
						// The callback is queued instead of called on the async completion thread;
						// res is captured, so its messages reach the caller unchanged.
						workersQueue.AddAnswer(() => answer(res.res, res.messages));
					}
				}, null);
			}
		}

		#endregion ------- PROJECT TEAM -----------

		#region ----------- PROJECT Share TEAM ------

		/// <summary>
		/// Shares the project with a member by id and returns only the request status; the response
		/// body is not used.
		/// </summary>
		static ResultInfo doProjectTeamShare(ProjectReference projectReference, string member_id)
		{
			ResultInfo res = Try(() =>
			{
				ResultInfo ri;
				var data = Web.Request(Web.Methods.projectShare, out ri,
									   "pid", projectReference.BucketName, "member_id", member_id
									  );
				return ri;
			}, "doProjectTeamShare");
			return res;
		}

		public static void Request_ProjectTeamShare(ProjectReference projectReference, string member_id,
													System.Action<ResultInfo> answer)
		{
			if (!projectReference.IsCloudProject())
			{
				if (answer != null)
					answer(new ResultInfo(Result.UnknownError));
			}
			else
			{
				var func = new Delegate_ProjectTeamShare(doProjectTeamShare);
				func.BeginInvoke(projectReference, member_id, ar =>
				{
					// Starts as a default ResultInfo and is always replaced either by EndInvoke or
					// by the UnknownError from the catch.
					ResultInfo res = new ResultInfo();
					try
					{
						res = func.EndInvoke(ar);
					}
					catch (System.Exception ex)
					{
						res = new ResultInfo(Result.UnknownError, ex.Message);
					}
					if (answer != null)
					{
						workersQueue.AddAnswer(() => answer(res));
					}
				}, null);
			}
		}

		#endregion ------- PROJECT Share TEAM ------

		#region ------- PROJECT TEAM for web site ------

		/// <summary>
		/// With a license the member id and integer access go as separate fields. Otherwise a
		/// one-element "rights" array is built, e.g. uid "42" and access 2 give
		/// [{"id":42,"accesslevel":2}], with uid inserted unquoted as a number.
		/// </summary>
		static Result doProjectTeamEditAccess(ProjectReference projectReference, string uid, ProjectAccess access)
		{
			return Try(() =>
			{
				Result res;
				JsonData data = null;
				if (UserHelper.useLic)
				{
					data = Web.Request(Web.Methods.projectTeamEditAccess2, out res,
							Web.PROJECT_ID_TAG, projectReference.BucketName,
							"member_id", uid, "access", ((int)access).ToString());
				}
				else
				{
					data = Web.Request(Web.Methods.projectTeamEditAccess, out res,
							Web.PROJECT_ID_TAG, projectReference.BucketName,
							"rights", "[{\"id\":" + uid + ",\"accesslevel\":" + ((int)access) + "}]");
				}
				if (res == Result.Ok)
				{
				}
				return res;
			}, "doProjectTeamEditAccess");
		}

		/// <summary>
		/// Same pattern as the other requests: non-cloud projects answer UnknownError
		/// synchronously, and worker results and exceptions are queued through workersQueue.
		/// </summary>
		public static void Request_ProjectTeamEditAccess(ProjectReference projectReference, string uid, ProjectAccess access,
														 System.Action<Result> answer)
		{
			if (!projectReference.IsCloudProject())
			{
				if (answer != null)
					answer(Result.UnknownError);
			}
			else
			{
				var func = new Delegate_ProjectTeamEditAccess(doProjectTeamEditAccess);
				func.BeginInvoke(projectReference, uid, access, delegate (IAsyncResult ar)
				{
					try
					{
						var res = func.EndInvoke(ar);
						if (answer != null)
						{
							workersQueue.AddAnswer(() => answer(res));
						}
					}
					catch (Exception ex)
					{
						ex.ToString();
						if (answer != null)
							workersQueue.AddAnswer(() => answer(Result.UnknownError));
					}
				}, null);
			}
		}

		#endregion ----- PROJECT TEAM for web site ------

		#region ------- PROJECT PENDING TEAM for web site ------

		/// <summary>
		/// On the licensed backend a pending member is cancelled by setting its access to NONE
		/// through doProjectTeamEditAccess rather than by a separate remove call.
		/// </summary>
		static Result doProjectTeamPendingRemove(ProjectReference projectReference, string uid)
		{
			if (UserHelper.useLic)
			{
				// Cancel
				return doProjectTeamEditAccess(projectReference, uid, ProjectAccess.NONE);
			}
			return Try(() =>
			{
				Result res;
				var data = Web.Request(Web.Methods.projectTeamPendingRemove, out res,
					Web.PROJECT_ID_TAG, projectReference.BucketName,
					Web.USER_ID_TAG, uid);
				if (res == Result.Ok)
				{
				}
				return res;
			}, "doProjectTeamPendingRemove");
		}

		public static void Request_ProjectTeamPendingRemove(ProjectReference projectReference, string uid,
															System.Action<Result> answer)
		{
			if (!projectReference.IsCloudProject())
			{
				if (answer != null)
					answer(Result.UnknownError);
			}
			else
			{
				var func = new Delegate_ProjectTeamPendingRemove(doProjectTeamPendingRemove);
				func.BeginInvoke(projectReference, uid, delegate (IAsyncResult ar)
				{
					try
					{
						var res = func.EndInvoke(ar);
						if (answer != null)
						{
							workersQueue.AddAnswer(() => answer(res));
						}
					}
					catch (Exception ex)
					{
						ex.ToString();
						if (answer != null)
							workersQueue.AddAnswer(() => answer(Result.UnknownError));
					}
				}, null);
			}
		}

		#endregion ----- PROJECT PENDING TEAM for web site ------

		#region ------- PROJECT REPORTS for web site ------

		/// <summary>
		/// Fills the caller-supplied list with one ProjectReportMember per element, but only when
		/// the call succeeds and the response is a JSON array; otherwise the list stays as it was
		/// and the status is returned.
		/// </summary>
		static Result doProjectReportMembersGet(ProjectReference projectReference, List<ProjectReportMember> list)
		{
			return Try(() =>
			{
				Result res;
				var data = Web.Request(Web.Methods.projectReportMembersGet, out res,
					Web.PROJECT_ID_TAG, projectReference.BucketName);
				if (res == Result.Ok && data != null && data.IsArray)
				{
					int cnt = data.Count;
					for (int ni = 0; ni < cnt; ++ni)
					{
						list.Add(new ProjectReportMember(data[ni]));
					}
				}
				return res;
			}, "doProjectReportMembersGet");
		}

		/// <summary>
		/// Unlike the team requests, the report requests make no cloud-project check. The list is
		/// created here, filled on the worker thread and passed to the answer; after an exception
		/// the answer gets null instead.
		/// </summary>
		public static void Request_ProjectReportMembersGet(ProjectReference projectReference,
														   System.Action<Result, List<ProjectReportMember>> answer)
		{
			var func = new Delegate_ProjectReportMembersGet(doProjectReportMembersGet);
			List<ProjectReportMember> list = new List<ProjectReportMember>();
			func.BeginInvoke(projectReference, list, delegate(IAsyncResult ar)
			{
				try
				{
					var res = func.EndInvoke(ar);
					if (answer != null)
					{
						workersQueue.AddAnswer(() => answer(res, list));
					}
				}
				catch (Exception ex)
				{
					ex.ToString();
					if (answer != null)
						workersQueue.AddAnswer(() => answer(Result.UnknownError, null));
				}
			}, null);
		}

		/// <summary>
		/// Sends one change entry. For period 7 and active false the array reads
		/// [{"email":"&lt;email&gt;","period":7,"active":false}]; the email is placed between
		/// quotes without escaping.
		/// </summary>
		static Result doProjectReportMembersEdit(ProjectReference projectReference, string email, int period, bool active)
		{
			return Try(() =>
			{
				Result res;
				var data = Web.Request(Web.Methods.projectReportMembersEdit, out res,
					Web.PROJECT_ID_TAG, projectReference.BucketName,
					"changes", "[{\"email\":\"" + email + "\",\"period\":" + period +
								",\"active\":" + (active ? "true" : "false") + "}]");
				if (res == Result.Ok)
				{
					}
				return res;
			}, null);
		}

		public static void Request_ProjectReportMembersEdit(ProjectReference projectReference, string email,
															int period, bool active, System.Action<Result> answer)
		{
			var func = new Delegate_ProjectReportMembersEdit(doProjectReportMembersEdit);
			func.BeginInvoke(projectReference, email, period, active, delegate(IAsyncResult ar)
			{
				try
				{
					var res = func.EndInvoke(ar);
					if (answer != null)
					{
						workersQueue.AddAnswer(() => answer(res));
					}
				}
				catch (Exception ex)
				{
					ex.ToString();
					if (answer != null)
						workersQueue.AddAnswer(() => answer(Result.UnknownError));
				}
			}, null);
		}

		/// <summary>
		/// The email is sent as a single-element JSON string array under "members".
		/// </summary>
		static Result doProjectReportMembersDelete(ProjectReference projectReference, string email)
		{
			return Try(() =>
			{
				Result res;
				var data = Web.Request(Web.Methods.projectReportMembersDelete, out res,
					Web.PROJECT_ID_TAG, projectReference.BucketName,
					"members", "[\"" + email + "\"]");
				if (res == Result.Ok)
				{
				}
				return res;
			}, null);
		}

		public static void Request_ProjectReportMembersDelete(ProjectReference projectReference, string email,
															  System.Action<Result> answer)
		{
			var func = new Delegate_ProjectReportMembersDelete(doProjectReportMembersDelete);
			func.BeginInvoke(projectReference, email, delegate(IAsyncResult ar)
			{
				try
				{
					var res = func.EndInvoke(ar);
					if (answer != null)
					{
						workersQueue.AddAnswer(() => answer(res));
					}
				}
				catch (Exception ex)
				{
					ex.ToString();
					if (answer != null)
						workersQueue.AddAnswer(() => answer(Result.UnknownError));
				}
			}, null);
		}

		/// <summary>
		/// Asks the backend to send the project report; only the status is returned.
		/// </summary>
		static Result doProjectReportSend(ProjectReference projectReference)
		{
			return Try(() =>
			{
				Result res;
				var data = Web.Request(Web.Methods.projectReportSend, out res,
					Web.PROJECT_ID_TAG, projectReference.BucketName);
				if (res == Result.Ok)
				{
				}
				return res;
			}, null);
		}

		public static void Request_ProjectReportSend(ProjectReference projectReference,
													 System.Action<Result> answer)
		{
			var func = new Delegate_ProjectReportSend(doProjectReportSend);
			func.BeginInvoke(projectReference, delegate(IAsyncResult ar)
			{
				try
				{
					var res = func.EndInvoke(ar);
					if (answer != null)
					{
						workersQueue.AddAnswer(() => answer(res));
					}
				}
				catch (Exception ex)
				{
					ex.ToString();
					if (answer != null)
						workersQueue.AddAnswer(() => answer(Result.UnknownError));
				}
			}, null);
		}

		/// <summary>
		/// from, till and sorting are passed through as given; no format is checked here.
		/// </summary>
		static Result doProjectReportHistorySend(ProjectReference projectReference,
												 string from, string till, string sorting)
		{
			return Try(() =>
			{
				Result res;
				var data = Web.Request(Web.Methods.projectReportHistorySend, out res,
					Web.PROJECT_ID_TAG, projectReference.BucketName,
					"from", from, "sorting", sorting, "till", till);
				if (res == Result.Ok)
				{
				}
				return res;
			}, null);
		}

		public static void Request_ProjectReportHistorySend(ProjectReference projectReference,
															string from, string till, string sorting,
															System.Action<Result> answer)
		{
			var func = new Delegate_ProjectReportHistorySend(doProjectReportHistorySend);
			func.BeginInvoke(projectReference, from, till, sorting, delegate(IAsyncResult ar)
			{
				try
				{
					var res = func.EndInvoke(ar);
					if (answer != null)
					{
						workersQueue.AddAnswer(() => answer(res));
					}
				}
				catch (Exception ex)
				{
					ex.ToString();
					if (answer != null)
						workersQueue.AddAnswer(() => answer(Result.UnknownError));
				}
			}, null);
		}

		#endregion ----- PROJECT REPORTS for web site ------

		#region ----------- USER INVITES --------------

		/// <summary>
		/// Results are handed to the main thread through vim.MainThreadActions, not through
		/// workersQueue like the team requests.
		/// </summary>
		static void Request_UserInvites(Action<ResultInfo, JsonData> answer)
		{
			Web.RequestTry(Web.Methods.userInvites, (resInfo, jData, CompletedSynchronously) =>
			{
				if (answer != null)
					vim.MainThreadActions.Add(() => answer(resInfo, jData));
			}
			);
		}

		/// <summary>
		/// Returns a new list each time, so callers can iterate or keep it while the shared
		/// userInvites list is cleared or changed.
		/// </summary>
		public static List<RevisionControl.UserInvite> UserInvites 
		{
			get 
			{
				return new List<UserInvite>(userInvites);
			}
		}

		/// <summary>
		/// Linear search by Token using string.Equals, which treats two null tokens as equal;
		/// returns the first matching index or -1.
		/// </summary>
		static int UserInviteFind(List<UserInvite> lst, UserInvite invite)
		{
			int cnt = lst.Count;
			for (int ni = 0; ni < cnt; ++ni)
			{
				if (string.Equals(lst[ni].Token, invite.Token))
					return ni;
			}
			return -1;
		}

		public static void Request_UserInvitesUpdate()
		{
		}

		/// <summary>
		/// Does nothing when there are no invites, so OnUserInviteDeleted fires only when something
		/// was removed.
		/// </summary>
		public static void Request_UserInvitesReset()
		{
			if (userInvites.Count > 0)
			{
				// The snapshot has to be taken before Clear so the handler receives the invites
				// that were just dropped.
				var oldInvites = UserInvites;
				userInvites.Clear();
				if (OnUserInviteDeleted != null)
				{
					try
					{
						OnUserInviteDeleted(oldInvites);
					}
					catch (Exception ex)
					{
						// A throwing handler is logged and does not stop the reset; the list is
						// already empty by then.
						Log.Write("{0}", ex.ToString());
					}
				}
			}
		}

		/// <summary>
		/// The invite token is sent under the project-id tag. The answer and the follow-up update
		/// both run inside one main-thread action, so the answer always comes first.
		/// </summary>
		public static void Request_UserInviteAccept(string token, Action<ResultInfo> answer)
		{
			Web.RequestTry(Web.Methods.userInviteAccept, (resInfo, jData, CompletedSynchronously) =>
			{
				vim.MainThreadActions.Add(() =>
				{
					if (answer != null)
					{
						answer(resInfo);
					}
					// Update invitations in background if it's cached before
					Request_UserInvitesUpdate();
				});
			},
			Web.PROJECT_ID_TAG, token);
		}

		/// <summary>
		/// Mirrors the accept path with the reject method.
		/// </summary>
		public static void Request_UserInviteReject(string token, Action<ResultInfo> answer)
		{
			Web.RequestTry(Web.Methods.userInviteReject, (resInfo, jData, CompletedSynchronously) =>
			{
				vim.MainThreadActions.Add(() =>
				{
					if (answer != null)
					{
						answer(resInfo);
					}
					// Update invitations in background if it's cached before
					Request_UserInvitesUpdate();
				});
			},
			Web.PROJECT_ID_TAG, token);
		}

		#endregion ------------ End of USER INVITES -------------- 

		/// <summary>
		/// Opens the project if none is given, checks its params and cloud storage, resolves the
		/// user and the server header, and then applies missing revisions. wasClosed records that
		/// this method opened the project itself, so every failure path disposes it and returns
		/// null, while the caller's own project is returned still open.
		/// </summary>
		static BelbevikProject UpdateProject4(vib.ProjectReference reference, out Result result, BelbevikProject project, 
											 bool updateParamsLocal, vib.ProgressAsyncInterface progress)
		{
			User user = null;
			bool wasClosed = false;

			// Console and Mono runtimes first wait for the service connection and return
			// Disconneted without touching the project if it fails.
			if (vim.HostApp.runtime == vim.HostApp.Runtime.Console
				|| vim.HostApp.runtime == vim.HostApp.Runtime.Mono)
			{
				bool wait = ServiceClient.Singleton.WaitConnect();
				if (!wait)
				{
					result = Result.Disconneted;
					return null;
				}
			}

			try
			{
				if (reference == null)
					throw new ArgumentNullException("UpdateProject4 : Reference cannot be null");
				using (var stopWatch = new vib.Utils.LogStopwatch(string.Format("Update, reference: '{0}'", reference)))
				using (var scope = new ResetScoreCounter())
				{
					ScoreCounter.Init(0, SyncOperation.PrepareUpdate);
					Log.StartCounting();
					// When FilePath is empty the bucket name doubles as the storage path.
					if (project == null)
					{
						wasClosed = true;
						if (string.IsNullOrEmpty(reference.FilePath))
							project = BelbevikProject.OpenOrCreateFolderStorage(reference.BucketName, reference.BucketName);
						else
							project = BelbevikProject.OpenOrCreateFolderStorage(reference.FilePath, reference.BucketName);
					}
					if (project.Params.Empty)
					{
						// Not correct file
						bool wasOpened = project.IsOpened;
						if (wasClosed)
							project.Dispose();
						// Message properties of opened scene differs
						if (wasOpened)
							result = Result.DifferInCloudDatabase;
						else
						{
							result = Result.FileLoadError;
							ErrorMessage = $"File '{(reference != null ? reference.FilePath : "n/a")}' not found";
						}
						return null;
					}
					// Allow update empty projects despite on cloud_storage value
					if (!project.Prj4_IsEmpty() && !Web.CheckSameCloudStorage(project.Params.cloudStorage))
					{
						result = Result.DifferInCloudStorageDatabase;
						if (wasClosed)
							project.Dispose();
						return null;
					}

					result = User.GetUser(null, out user, true, project.Params.bucketName);
					// Result values below Ok count as failures here.
					if (result < Result.Ok)
					{
						if (wasClosed)
						{
							project.Dispose();
							project = null;
						}
						return project;
					}
					BelbevikProject.ClearProjectInfoCache();
					BelbevikProjectInfo cpi;
					ResultInfo rs = BelbevikProject.GetHeader(reference, out cpi);
					if (rs.res != Result.Ok)
					{
						if (wasClosed)
						{
							project.Dispose();
							project = null;
						}
						result = rs.res;
						return project;
					}
					Start(user, "update.", project.Name);
					Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);
					if (string.IsNullOrEmpty(project.Params.cloudStorage.localDir))
						project.Params.cloudStorage.localDir = cpi.localStorage;
					// For a local-storage reference the reference's path wins and is written into
					// the params; otherwise the reference takes the server's localStorage value.
					if (reference.IsLocalStorage)
					{
						project.Params.cloudStorage.localDir = reference.LocalStoragePath;
						if (!project.Prj4_IsEmpty())
			                project.tryUpdateLocalStoragePath(reference.LocalStoragePath);
					}
					else
					{
						reference.LocalStoragePath = cpi.localStorage;
					}

					// Checking Local Storage in Backend and in current system
					string prmLocalDir = project.Params.GetLocalStoragePath();
					if (!string.IsNullOrEmpty(prmLocalDir))
					{
						try
						{
							// The sync folder is expected at <local storage path>/<bucketName>. A
							// missing folder, or an exception while checking it, returns
							// FileSyncFolderIsMissing with the project left open.
							string checkPath1 = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
							if (!Directory.Exists(checkPath1))
							{
								result = Result.FileSyncFolderIsMissing;
								return project;
							}
						}
						catch (Exception ex)
						{
							Log.Write(ex.ToString());
							result = Result.FileSyncFolderIsMissing;
							return project;
						}
					}
					// An empty project downloads everything from revision 0 up to the server
					// revision, then writes the header properties; if that write fails, the update
					// is rolled back.
					if (project.Prj4_IsEmpty())
					{
						rs = project.updateV4(0, cpi.revision.number, progress);
						if (rs.res != Result.Ok)
						{
							if (wasClosed)
							{
								project.Dispose();
								project = null;
							}
							result = rs.res;
							return project;
						}
						// Write project properties to database (name, description etc)
						rs = project.fillProjectPropsV4(cpi);
						if (rs.res != Result.Ok)
						{
							project.updateV4_rollback();
							if (wasClosed)
							{
								project.Dispose();
								project = null;
							}
							result = rs.res;
							return project;
						}
					}
					else
					{
						int lastRevNextInProject = project.Prj4_PropAsInt(vib.db.ProjectPropType.LastRevisionNumber);
						int lastRevServerTrunk = project.Prj4_QueryLastRevisionNumber(vib.db.ProjectBranchType.Trunk);
						// take lastRevisionProject as the minimum value
						int lastRev = lastRevNextInProject < lastRevServerTrunk
										? lastRevNextInProject : lastRevServerTrunk;
						if (lastRev < cpi.revision.number)
						{
							rs = project.updateV4(lastRev + 1, cpi.revision.number, progress);
							if (rs.res != Result.Ok)
							{
								if (wasClosed)
								{
									project.Dispose();
									project = null;
								}
								result = rs.res;
								return project;
							}
							// After the revisions are applied the stored last-revision property is
							// written; if that fails the update is rolled back so the two do not
							// diverge.
							rs = project.updateProjectPropLastRevisionV4();
							if (rs.res != Result.Ok)
							{
								project.updateV4_rollback();
								if (wasClosed)
								{
									project.Dispose();
									project = null;
								}
								result = rs.res;
								return project;
							}
						}
						else
						{
							// project is up to date
						}
					}
					if (updateParamsLocal)
                       project.Prj4_getRevisionParamsLocal(cpi.bucketName);
					// On the up-to-date path rs still holds the GetHeader status, which is Ok at
					// this point.
					result = rs.res;
					return project;
				}
			}
			catch (UserCancelException)
			{
				// A user cancel reverts or disposes the project according to wasClosed and always
				// returns null.
				if (project != null)
					project.RevertOrDispose(wasClosed);
				result = Result.Canceled;
				return null;
			}
			catch (IOException ex)
			{
				// IO and access errors both map to FileLoadError through ProcessException, which
				// also receives the project and wasClosed.
				result = ProcessException(ex, project, wasClosed, Result.FileLoadError, null);
				return null;
			}
			catch (Scene2.NeedCommitException ex)
			{
				result = ProcessException(ex, project, wasClosed, Result.Unsorted_FromOldMethod, null);
				return null;
			}
			catch (UnauthorizedAccessException ex)
			{
				result = ProcessException(ex, project, wasClosed, Result.FileLoadError, null);
				return null;
			}
			catch (Exception ex)
			{
				Log.Write("UpdateProject4 Error : {0}", ex.Message);
				if (user == null)
				{
					// When the failure came before a user was resolved, the operation is still
					// started under "Not logged in" before the project is reverted.
					Start("Not logged in", "update", (project != null) ? project.Name : (string)null);
				}
				if (project != null)
				{
					project.RevertOrDispose(wasClosed);
				}
				result = processUnknownException(ex);
				return null;
			}
			finally
			{
				// Runs on every exit path, including early returns, so loadAllItems is always
				// false after an update.
				loadAllItems = false;
			}
		}

		/// <summary>
		/// Background variant for an already opened project: checks the project, the login and the
		/// last known connection, then applies missing revisions the same way as UpdateProject4.
		/// Errors come back as ResultInfo and nothing is disposed.
		/// </summary>
		static ResultInfo BackgroungUpdateProject(vib.Project _project, vib.ProgressAsyncInterface progress)
		{
			if (_project == null)
				return new ResultInfo(Result.BadArgument, "project == null");
			if (_project.IsLocal)
				return new ResultInfo(Result.BadArgument, "not cloud project");
			if (!vim.UserInfo.IsLogin)
				return new ResultInfo(Result.NotLoggedIn, "not login");

			if (!Web.LastConnected)
				return new ResultInfo(Result.NotConnected);

			try
			{
				BelbevikProject project = _project as BelbevikProject;

				BelbevikProject.ClearProjectInfoCache();
				BelbevikProjectInfo cpi;
				ResultInfo rs = BelbevikProject.GetHeader(project.GetProjectReference(), out cpi);

				if (!rs.IsOk)
					return rs;

				int lastRevNextInProject = project.Prj4_PropAsInt(vib.db.ProjectPropType.LastRevisionNumber);
				int lastRevServerTrunk = project.Prj4_QueryLastRevisionNumber(vib.db.ProjectBranchType.Trunk);
				// take lastRevisionProject as the minimum value
				int lastRev = lastRevNextInProject < lastRevServerTrunk 
								? lastRevNextInProject : lastRevServerTrunk;
				if (lastRev < cpi.revision.number)
				{
					rs = project.updateV4(lastRev + 1, cpi.revision.number, progress);
					if (!rs.IsOk)
					{
						return rs;
					}
					rs = project.updateProjectPropLastRevisionV4();
					if (!rs.IsOk)
					{
						project.updateV4_rollback();
						return rs;
					}
				}
				else
				{
					// project is up to date
				}
				return rs;

			}
			catch (System.Exception ex)
			{
				// Any exception, including ones raised by the update itself, becomes UnknownError
				// carrying the exception.
				return new ResultInfo(Result.UnknownError, ex.Message, ex);
			}
		}
	} // Class RevisionControl
} // Namespace amazon.lib
