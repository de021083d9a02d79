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
