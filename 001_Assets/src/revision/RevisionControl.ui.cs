using System.Collections.Generic;
using amazon.lib;

/// <summary>The signed-in user's account (the profile screen), passed on to the cloud library.</summary>
partial class RevisionControl
{
	public static Result UserData(out string email, out string firstname, out string lastname, out string avatar,
		out bool receiveemails, out bool is_employee, out bool pending)
	{
		return amazon.lib.RevisionControl.UserData(out email, out firstname, out lastname, out avatar, out receiveemails,
			out is_employee, out pending);
	}

	/// <summary>Changes what is not null (the password needs the old one); errors: the fields the server refused.</summary>
	public static ResultInfo UserEdit(string oldpassword, string newpassword, string firstName, string lastName,
		string email, bool? receiveemails, out Dictionary<string, string> errors)
	{
		return amazon.lib.RevisionControl.UserEdit(oldpassword, newpassword, firstName, lastName, email, receiveemails,
			out errors);
	}

	public static Result UserAvatarUpload(string filePath, BelbevikProgressArgs progress = null)
	{
		return amazon.lib.RevisionControl.UserAvatarUpload(filePath, progress);
	}
}
