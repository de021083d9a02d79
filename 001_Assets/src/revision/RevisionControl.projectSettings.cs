using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using vib;

/// <summary>The project settings screens' requests (properties, owner and licence, team and sharing), passed on to the cloud library.</summary>
partial class RevisionControl
{
	public static amazon.lib.RevisionControl.GetLocalizedTextFunc getLocalizedText
	{
		get { return amazon.lib.RevisionControl.getLocalizedText; }
		set { amazon.lib.RevisionControl.getLocalizedText = value; }
	}

	public static void Request_ProjectEditField(ProjectReference projectReference, string key, string value, Action<Result> answer)
	{
		amazon.lib.RevisionControl.Request_ProjectEditField(projectReference, key, value, answer);
	}

	public static void Request_ProjectEditTitle(Project project, string newTitle, Action<Result> answer)
	{
		amazon.lib.RevisionControl.Request_ProjectEditTitle(project, newTitle, answer);
	}

	public static void Request_EditThumbnail(MemoryStream stream, string contentType, Project project, Action<Result> answer)
	{
		amazon.lib.RevisionControl.Request_EditThumbnail(stream, contentType, project, answer);
	}

	public static void UpdateUserLicensesAsync(Action<Result> callback)
	{
		amazon.lib.RevisionControl.UpdateUserLicensesAsync(callback);
	}

	public static void GetLicenseTeam(int id, Action<Result, List<Project.TeamUser>> callback)
	{
		amazon.lib.RevisionControl.GetLicenseTeam(id, callback);
	}

	public static void Request_ProjectTeamInvite(ProjectReference projectReference, string email, ProjectAccess access, Action<ResultInfo, List<string>> answer)
	{
		amazon.lib.RevisionControl.Request_ProjectTeamInvite(projectReference, email, access, answer);
	}

	public static void Request_ProjectTeamShare(ProjectReference projectReference, string memberId, Action<ResultInfo> answer)
	{
		amazon.lib.RevisionControl.Request_ProjectTeamShare(projectReference, memberId, answer);
	}

	public static void Request_ProjectTeamEditAccess(ProjectReference projectReference, string uid, ProjectAccess access, Action<Result> answer)
	{
		amazon.lib.RevisionControl.Request_ProjectTeamEditAccess(projectReference, uid, access, answer);
	}

	public static void Request_ProjectTeamPendingRemove(ProjectReference projectReference, string uid, Action<Result> answer)
	{
		amazon.lib.RevisionControl.Request_ProjectTeamPendingRemove(projectReference, uid, answer);
	}

	public static void Prj4_RequestContentByIndex(Project.IContent content, int index, Action<ResultInfo, string> answer)
	{
		amazon.lib.RevisionControl.Prj4_RequestContentByIndex(content, index, answer);
	}
}
