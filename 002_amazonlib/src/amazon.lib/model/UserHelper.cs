/*
 * Gathers account and access rules for the current user: whether teams count by licence, the
 * access level each kind of operation requires, and a check of cloud project ids. The access
 * constants only rename ProjectAccess values, so changing one changes what every operation using
 * it demands.
 */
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
				// With no user logged in, useLic is false.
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

namespace amazon.lib
{
	public static class BucketExtensions
	{
		/// <summary>A cloud project id (bucket name): 3-63 lower-case letters, digits, dots and dashes, starting and ending with a letter or digit.</summary>
		public static bool isValidBucket(this string bucketName)
		{
			// The length and every character are checked first. The end check then only has to
			// reject a dot or dash at either end, as in ".abc" or "abc-".
			if (string.IsNullOrEmpty(bucketName) || bucketName.Length < 3 || bucketName.Length > 63)
				return false;
			foreach (char c in bucketName)
				if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '-'))
					return false;
			// Example: "my-project.1" passes, "My-Project" fails on upper case, and "ab" fails on
			// length.
			return char.IsLetterOrDigit(bucketName[0]) && char.IsLetterOrDigit(bucketName[bucketName.Length - 1]);
		}
	}
}
