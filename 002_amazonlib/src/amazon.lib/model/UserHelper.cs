using vim;

namespace amazon.lib
{
	/// <summary>How the current user's account counts team members and access.</summary>
	public static class UserHelper
	{
		/// <summary>The access of someone who has none.</summary>
		public const ProjectAccess NoAccessValue = ProjectAccess.NONE;

		/// <summary>Teams are counted by licence (v4 accounts) rather than by user.</summary>
		public static bool useLic
		{
			get
			{
				var user = UserInfo.CurrentUser;
				return user != null && user.State == UserInfo.UserState.v4;
			}
		}
	}
}

namespace amazon.lib
{
	/// <summary>The access a project's header must give for an operation.</summary>
	public static class AccessLevel
	{
		/// <summary>Committing changes.</summary>
		public const ProjectAccess WRITE_ACCESS = ProjectAccess.COLLABORATE;
	}

	/// <summary>The access levels operations need.</summary>
	public static class ProjectAccessLevel
	{
		public const ProjectAccess View = ProjectAccess.VIEW_ONLY;
		public const ProjectAccess Collaborate = ProjectAccess.COLLABORATE;
		public const ProjectAccess Edit = ProjectAccess.EDIT;
		/// <summary>Inviting and removing members, changing their access.</summary>
		public const ProjectAccess ManageUsers = ProjectAccess.ADMIN;
		public const ProjectAccess Owner = ProjectAccess.OWNER;
	}
}
