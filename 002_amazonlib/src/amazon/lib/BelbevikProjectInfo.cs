/*
 * Carries one project's header: creator, bucket, access level, revision list and the suspended and
 * archived flags, plus preview links and a user token captured at construction. The static
 * GetAccessLevel overloads ask BelbevikProject.GetHeader for the header and copy out its access
 * level and flags. When the lookup does not return Success, they return UserHelper.NoAccessValue
 * with both flags left false.
 */
using System;
using System.Collections.Generic;
using vib;

namespace amazon.lib
{
	public class BelbevikProjectInfo
	{
		public string creator;
		public string bucketName;
		public string Name;
		public ProjectAccess accessLevel;
		public string localStorage;
		public List<ProjectRevision> revisions;
		public ProjectRevision revision = new ProjectRevision();
		/// <summary>
		/// Minutes from construction until Expired; for example, an object built at 10:00 local
		/// time expires at 12:00.
		/// </summary>
		internal const int lifeTimeMinutes = 120;
		public BelbevikProjectInfo(string preview, string smallPreview)
		{
			PreviewLink = preview;
			SmallPreviewLink = smallPreview;
			Expired = DateTime.Now.AddMinutes(lifeTimeMinutes);
			// Takes the token of whoever is the current user at construction time; it stays null
			// when no user is set and is never refreshed afterwards.
			UserToken = vim.UserInfo.CurrentUser == null ? null : vim.UserInfo.CurrentUser.Token;
		}
		public string PreviewLink {get; private set; }
		public string SmallPreviewLink {get; private set; }
		public DateTime Expired {get; private set; }
		public string UserToken {get; private set; }
		/// <summary>
		/// -1 marks the viewpoint and the member license id as unset.
		/// </summary>
		public int viewpoint = -1;
		public int memberLicenseId = -1;
		public bool suspended;
		public bool archived;
		public static ProjectAccess GetAccessLevel(ProjectReference reference)
		{
			BelbevikProjectInfo info;
			if(BelbevikProject.GetHeader(reference, out info).res == Result.Success)
				return info.accessLevel;
			return UserHelper.NoAccessValue;
		}
		public static ProjectAccess GetAccessLevel(ProjectReference reference, out bool suspended, out bool archived)
		{
			// The out flags are set first so that they hold false on the failure path.
			suspended = false;
			archived = false;
			BelbevikProjectInfo info;
			if(BelbevikProject.GetHeader(reference, out info).res == Result.Success)
			{
				suspended = info.suspended;
				archived = info.archived;
				return info.accessLevel;
			}
			return UserHelper.NoAccessValue;
		}
		[Obsolete("GetAccessLevel by projectId has been deprecated in favor of the GetAccessLevel by reference")]
		public static ProjectAccess GetAccessLevel(string bucketName, out bool suspended, out bool archived)
		{
			suspended = false;
			archived = false;
			BelbevikProjectInfo info;
			if(BelbevikProject.GetHeader(bucketName, out info).res == Result.Success)
			{
				suspended = info.suspended;
				archived = info.archived;
				return info.accessLevel;
			}
			return UserHelper.NoAccessValue;
		}
	}
}
