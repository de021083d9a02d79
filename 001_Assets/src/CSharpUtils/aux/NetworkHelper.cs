/*
 * Extension method that turns a Result code into a user-facing message. Most codes map to a fixed
 * English text passed through UserText.GetLocalizedString. Two codes format the caller's
 * parameters into a localized template, and two return untranslated texts. Unlisted codes fall
 * through: negative ones become UserText.Error formatted with the code name, and all others give
 * an empty string.
 */
using amazon.lib;
using UnityEngine;

namespace aux
{


    public static class NetworkHelper
    {
        /// <summary>
        /// paramerters is used only by ERROR_PROJECT_NOT_ACCESSIBLE and ERROR_SYSTEM; every other
        /// case ignores it.
        /// </summary>
        public static string ToMessage(this amazon.lib.Result code, params object[] paramerters)
        {
            switch (code)
            {
                case Result.ERROR_ACTIVATION:
                    return UserText.GetLocalizedString("Error: You have not confirmed your registration!\nPlease check your mailbox for the activation letter.");
                case Result.ERROR_BADMODEL_NEW2:
                    return UserText.GetLocalizedString("Warning: The project was created in a newer version of Evvirel and can't be opened here.\nPlease update to the latest version in order to open it");
                case Result.ERROR_BUCKET_EXPIRED:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. Your team's license is expired.");
                case Result.ERROR_COMPANY_INACTIVE:
                    return UserText.GetLocalizedString("Error: Failed to upload new project to the cloud. Your license is suspended because the limit of collaborators or projects is exceeded.");
                case Result.ERROR_PROJECT_NOT_ACCESSIBLE:
                    // The template has placeholders {0}, {1} and {2}: the project name, its
                    // location and a detail line. string.Format throws FormatException when fewer
                    // than three parameters are passed.
                    string format = UserText.GetLocalizedString("The project '{0} cannot be opened because its location is unreachable at the moment: '{1}'\n{2}");
                    return string.Format(format, paramerters);
                case Result.ERROR_PROJECT_ON_ANOTHER_CLOUD:
                    return UserText.GetLocalizedString("Warning: The project you are trying to open is located on another cloud storage!");
                case Result.ERROR_REQUEST_TOO_BIG:
                    // Returned as-is, without GetLocalizedString, so it is not translated.
                    return "Error: <Request Entity Too Large>";
                case Result.ERROR_UPLOAD_PROHIBITED:
                    return UserText.GetLocalizedString("Warning: The project that you are trying to open doesn't allow opening in Editor.\nYou can open it only in Evvirel Viewer.\n\nIf you need to open the model in the Editor, you should ask its owner to go to \"Optimizations\", uncheck the option \"Upload scene only for the Viewer\" and sync the project.");
                case Result.ERROR_NETWORK:
                    return UserText.GetLocalizedString("Warning: Unable to connect to the Internet.\nCheck the network connection and try again.");
                case Result.ERROR_LOCALDB:
                    return UserText.GetLocalizedString("Error: Out of memory. The project is too big.");
                case Result.ERROR_NEW_EDITOR_SYNCNEEDED:
                    return UserText.GetLocalizedString("Warning: Your have changed project in Evvirel Editor. Synchronize it in Editor before open in Evvirel Viewer.");
                case Result.ERROR_SECTIONMARKER_NOTFOUND:
                    // Also returned without localization.
                    return "Warning: <Marker not found>";
                case Result.ERROR_SERVER_OBJECT_NOT_FOUND:
                    return UserText.GetLocalizedString("Error: Required object not found on server");
                case Result.ERROR_STORAGE:
                    return UserText.GetLocalizedString("Error: There is not enough free space on your workspace!\nPlease delete some of your old projects from the cloud prior to uploading new ones.");
                case Result.ERROR_SYSTEMDOWN:
                    return UserText.GetLocalizedString("Server is down!");
                case Result.ERROR_VERSION:
                    return UserText.GetLocalizedString("Warning: Wrong version. You must install the new version.");
                case Result.ERROR_WRONGDB:
                    return UserText.GetLocalizedString("Error: Internal database error. Please try again later.");
                case Result.ERROR_WRONGPARAMETERS:
                    return UserText.GetLocalizedString("Error: Unexpected error. Wrong parameters.");
                case Result.ERROR_WRONG_STATUS:
                    return UserText.GetLocalizedString("Error: Project locked. Try again later");
                case Result.ERROR_AUTHENTIFICATION:
                    return UserText.GetLocalizedString("Error: Identification Failure. Relogin needed.");
                case Result.ERROR_AUTHORISATION:
                    return UserText.GetLocalizedString("Error: Authentification Failure. Login or password incorrect");
                case Result.ERROR_CONNECTION:
                    return UserText.GetLocalizedString("Error: Internet connection failure");
                case Result.ERROR_NO_RIGHTS:
                    return UserText.GetLocalizedString("Warning: You have no permissions to access this project");
                case Result.ERROR_SERVER:
                    return UserText.GetLocalizedString("Error: ServerError. Try again later.");
                case Result.ERROR_SYSTEM:
                    // Needs one parameter for {0}; extra parameters are ignored by string.Format.
                    string messageTemplate = UserText.GetLocalizedString("Error: {0}\nPlease contact your system administrator.");
                    return string.Format(messageTemplate, paramerters);
                case Result.ERROR_UPLOADED_PROJECT_DELETED:
                    return UserText.GetLocalizedString("Warning: The project you are trying to open was deleted from the cloud!");
                case Result.ERROR_WRONG_TAG:
                    return UserText.GetLocalizedString("Warning: Remote project already exist");
            }
            // Relies on the enum's underlying values: an unlisted negative code is formatted with
            // ToString, which gives the member name, or the number if no member has that value.
            if (code < 0)
            {
                return string.Format(UserText.Error, code.ToString());
            }
            // Success codes and unlisted non-negative values return empty, which callers can treat
            // as no message.
            return string.Empty;
		}
	}
}
