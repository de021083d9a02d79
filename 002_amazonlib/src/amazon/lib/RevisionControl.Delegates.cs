/*
 * Declares the value types, localisation ids and delegate signatures used inside RevisionControl.
 * Project, team, report, file and listing operations share the shapes defined here, most returning
 * a Result and passing data through out or list parameters. The private ProjectTeamInviteResult
 * pairs an invite's ResultInfo with the messages to show. GetLocalizedTextFunc maps a LocalizedId
 * to display text, and the message-box delegates let the host decide how questions are asked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vib;
using vib.scene;
using System.Collections.Concurrent;
using amazon.lib.db;
using vim;
namespace amazon.lib
{
    public static partial class RevisionControl
    {
		//Prj4 API Helpers
		public struct Prj4_Revision
		{		
			/// <summary>
			/// Revision number as returned by the server's revision list.
			/// </summary>
			public int		number;
			public string	author;
			/// <summary>
			/// DateTime.MinValue when the server date could not be parsed.
			/// </summary>
			public DateTime created;		
			public string	notes;
			public string	project_version;
		};

		private struct ProjectTeamInviteResult
		{
			/// <summary>
			/// Outcome of the invite request as a whole.
			/// </summary>
			internal ResultInfo res;
			/// <summary>
			/// Texts collected for the user about the invite, built from the localized strings.
			/// </summary>
			internal List<string> messages;
		};

		/// <summary>
		/// The explicit values keep ids stable for lookup by a GetLocalizedTextFunc.
		/// </summary>
		public enum LocalizedId
		{
			TeamInviteInvited = 0,
			TeamInviteTeamSize = 1,
			TeamInviteAdded = 2,
			TeamInviteGuest1 = 3,
			TeamInviteGuest2 = 4,
			TeamInviteLicenseOverflow = 5,
			TeamInviteLinkToManage = 6,
		};

		public delegate string GetLocalizedTextFunc(LocalizedId id);
		public delegate bool MessageBoxRequest(string message, string title);
		public delegate int MessageBoxRequest3(string message);
		/// <summary>
		/// Fills data from the server and returns the request status.
		/// </summary>
		public delegate Result UserDataFunc(out LitJson.JsonData data);

		//Project API helpers
		private delegate Result Delegate_ProjectGet(ProjectReference projectReference, out LitJson.JsonData data);
		private delegate Result Delegate_ProjectTeam(ProjectReference projectReference, bool all, bool byLicense, List<Project.TeamUser> team);
		private delegate ProjectTeamInviteResult Delegate_ProjectTeamInvite(ProjectReference projectReference, string email, ProjectAccess access);
		private delegate Result Delegate_ProjectTeamPendingRemove(ProjectReference projectReference, string uid);
		private delegate Result Delegate_ProjectTeamEditAccess(ProjectReference projectReference, string uid, ProjectAccess access);
		private delegate Result Delegate_ProjectEditField(ProjectReference projectReference, string key, string value);
		private delegate Result Delegate_ProjectReportHistorySend(ProjectReference projectReference, string from, string till, string sorting);
		private delegate Result Delegate_ProjectReportSend(ProjectReference projectReference);
		private delegate Result Delegate_ProjectReportMembersGet(ProjectReference projectReference, List<ProjectReportMember> list);
		private delegate Result Delegate_ProjectReportMembersEdit(ProjectReference projectReference, string email, int period, bool active);
		private delegate Result Delegate_ProjectReportMembersDelete(ProjectReference projectReference, string email);

		//File API helpers
		private delegate List<Project.MiscFileItem> Delegate_SyncMiscFiles(Project p, Project.FileType t, out Result res);

		//S3 API helpers
		private delegate ResultInfo Delegate_ProjectTeamShare(ProjectReference projectReference, string member_id);
		/// <summary>
		/// page and commentsAtPage select one page of results; total receives the overall count.
		/// Bad projects are hidden unless the caller says otherwise.
		/// </summary>
		private delegate ICollection<S3Sample.ProjectInfo> Delegate_ListProjects(ITicket ticket, int page, int commentsAtPage, out Result res, out int total, bool hideBadProjects = true, BelbevikProgressArgs progress = null);
		private delegate Result Delegate_EditThumbnail(MemoryStream screenshotStream, string contentType, vib.ProjectParams Params);

		internal delegate void NameMakerDelegate(List<string> list, string sAnnot);

	}
}
