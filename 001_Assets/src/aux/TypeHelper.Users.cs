/*
 * Picks the name shown for a team member: the full name unless it is null, empty or whitespace,
 * otherwise the e-mail, and an empty string for a null user or a null e-mail.
 */
using vib;

namespace aux
{
	/// <summary>How a team member is named in lists: by full name, or by e-mail while the full name is empty.</summary>
	public static partial class TypeHelper
	{
		public static bool IsFullNameEmpty(Project.TeamUser user)
		{
			return user == null || string.IsNullOrWhiteSpace(user.FullName);
		}

		public static string FullNameOrEmail(Project.TeamUser user)
		{
			if (user == null)
				return string.Empty;
			return IsFullNameEmpty(user) ? (user.EMail ?? string.Empty) : user.FullName;
		}
	}
}
