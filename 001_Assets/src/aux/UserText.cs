/*
 * Holds the interface's English texts in dict and hands each one out translated. Each static
 * property calls Text with no argument, so CallerMemberName fills in the property's own name. That
 * name is looked up as a dict key, and the English text found is passed to the localization
 * component that Singleton finds or creates. A property therefore returns the translation of its
 * text on every read, and many texts are composite format strings that the caller fills in with
 * string.Format.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace aux
{
	/// <summary>
	/// The texts the viewer shows its user, written in English (dict, by name) and given in the current language.
	/// </summary>
	public static class UserText
	{
		/// <summary>
		/// Keys must match the property names exactly, case included, because Text looks them up by
		/// the name the compiler supplies. A key with no property can still be reached through
		/// GetLocalizedString(dict[key]).
		/// </summary>
		public static readonly Dictionary<string, string> dict = new Dictionary<string, string>
		{
			{ "AddedTag", "added a tag: " },
			{ "AddedTags", "added tags: " },
			{ "AddedWatcher", "added a watcher: " },
			{ "AddedWatchers", "added watchers: " },
			{ "All", "All" },
			{ "AlreadyInvitedMany", "These people are already invited: {0}" },
			{ "AlreadyInvitedOne", "{0} is already invited" },
			{ "ApplicationQuit", "Do you really want to quit?" },
			{ "ApplyQualitySettings", "Keep these quality settings? They will be reverted in {0} s" },
			{ "Archived", "Archived" },
			{ "attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject", "Attachments cannot be opened while you are not logged in or in the demo project" },
			{ "AttachmentTextSizeIsLimited", "An attachment may not be larger than {0:0.#} MB" },
			{ "Cancel", "Cancel" },
			{ "CanEdit", "Can edit" },
			{ "cantClearCache", "Cannot clear the cache of '{0}'" },
			{ "CantConnectUpdateServer", "Cannot connect to the update server" },
			{ "CantCreateNewProject", "Cannot create the new project" },
			{ "CantDeleteItem", "Cannot delete '{0}'" },
			{ "cantDownloadProjectContent", "Cannot download the project's content" },
			{ "CantDownloadVideo", "Cannot download the video" },
			{ "CantExportItem", "Cannot export '{0}'" },
			{ "CantOpenProject", "Cannot open the project {0}" },
			{ "cantUnsubscribe", "Cannot unsubscribe from '{0}'" },
			{ "CanView", "Can view" },
			{ "ChangedAssigneeTo", "changed the assignee to {0}" },
			{ "ChangedDeadlineFromTo", "changed the deadline from {0} to {1}" },
			{ "ChangedReporterTo", "changed the reporter to {0}" },
			{ "ChangedStatusFromTo", "changed the status from {0} to {1}" },
			{ "ChangedTitle", "changed the title" },
			{ "ChangedVisibilityTo", "changed the visibility to {0}" },
			{ "ChangesApplied", ": changes applied" },
			{ "ChangesFailedWithError", ": changes failed with error " },
			{ "ChangeWorkingFolder", "Changing the working folder" },
			{ "Cloud", "Cloud" },
			{ "CollaborationRequestTojoin", "{0} {1} asks you to join the session" },
			{ "CollaborationSwitchToAnotherSession", "Leave this session and switch to another one?" },
			{ "CompatibilityOnly", "This project can be opened in compatibility mode only. Continue?" },
			{ "ConfirmationTitle", "Confirmation" },
			{ "ConnectionRights", "Connection rights" },
			{ "Continue", "Continue" },
			{ "ConvertYourProjet", "This project has an older format. Convert it to the new one?" },
			{ "copySuffix", "copy" },
			{ "createFirstIssue", "Create the first issue" },
			{ "CreateProjectWindowTitle", "Create a project" },
			{ "CreateTitle", "Create" },
			{ "currentRevision", "current" },
			{ "dateFormating", "{0:yyyy-MM-dd HH.mm.ss}" },
			{ "DefaultViewpointTitle", "Viewpoint" },
			{ "DeleteDocuments", "Delete {0} documents?" },
			{ "DeleteIssues", "Delete {0} issues?" },
			{ "deleteLocalCopy", "Delete the local copy" },
			{ "DirectoryIsNotANetworkPath", "The folder '{0}' is not a network path" },
			{ "DocumentRevisionX", "Revision {0}" },
			{ "DontSync", "Don't sync" },
			{ "DorviLinNotActive", "The Evvirel service is not running" },
			{ "Error", "Error: {0}" },
			{ "ErrorProjectIsLocked", "The project is locked by another user" },
			{ "ErrorTitle", "Error" },
			{ "ErrorWhileAddingViepoint", "Error while adding the viewpoint '{0}'" },
			{ "ErrorWhileBatchDeleting", "Error while deleting {0} items: {1}" },
			{ "ErrorWhileChangingViepoint", "Error while changing the viewpoint '{0}'" },
			{ "ErrorWhileDeletingViepoints", "Error while deleting {0} viewpoints" },
			{ "ErrorWhileSettingHomeViepoint", "Error while setting '{0}' as the home viewpoint" },
			{ "everyoneOfflineMessage", "Everyone is offline" },
			{ "EvvirelComponetsActive", "Close the Evvirel components first" },
			{ "Exporting", "Exporting '{0}'" },
			{ "FailedToGetUserLicenseTeam", "Failed to get the license team: {0}" },
			{ "Followers", "{0}" },
			{ "helpVersion", "4.0" },
			{ "importSheetAlreadyConnected", "The sheet '{0}' is already connected to '{1}'" },
			{ "InfinityChar", "∞" },
			{ "InfomationTitle", "Information" },
			{ "InstallUpdate", "Install" },
			{ "InternalError", "Internal error" },
			{ "InvalidShareEmails", "Some e-mail addresses are not valid" },
			{ "Invite", "Invite" },
			{ "IsOnline", "is online" },
			{ "Issues", "Issues ({0})" },
			{ "issuesAreLockedByAnotherProgram", "The issues are locked by another program" },
			{ "issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject", "The issue tracker cannot be opened while you are not logged in or in the demo project" },
			{ "latestRevision", "latest" },
			{ "Loading", "Loading..." },
			{ "LoadingCache", "Loading the cache" },
			{ "LoadingViewPoints", "Loading viewpoints..." },
			{ "Local", "Local" },
			{ "loginInformationHasExpired", "Your login information has expired, please log in again" },
			{ "LogInTitle", "Log in" },
			{ "LogOut", "Log out" },
			{ "LogoutConfirmation", "You are logged in as {0} ({1}). Log out?" },
			{ "logoutError", "Logout failed: {0}" },
			{ "MakeCurrent", "Making current" },
			{ "makeLocalAndOpen", "Make local and open" },
			{ "MarkupChanged", "changed the markup" },
			{ "MarkupCreated", "created a markup" },
			{ "Members", "Members ({0})" },
			{ "MembersOf", "Members ({0} of {1})" },
			{ "MessageNoScreenshot", "No screenshot" },
			{ "multiChangesApplied", "{0} changes applied" },
			{ "multiChangesAppliedPartially", "{1} of {0} changes applied" },
			{ "NavigationTutorialForTabletsTitle", "How to navigate with touches" },
			{ "NavigationTutorialTitle", "How to navigate" },
			{ "newPasswordAndPasswordConfirmationDontMatch", "The new password and its confirmation don't match" },
			{ "No", "No" },
			{ "No_VR_Rights", "Your license does not allow VR" },
			{ "nobodyInvitedMessage", "Nobody is invited yet" },
			{ "noConnectionToServiceMessage", "No connection to the service" },
			{ "NoConvertMyProjet", "No, keep it" },
			{ "noIssuesInProject", "There are no issues in this project" },
			{ "NoMatchesFound", "No matches found" },
			{ "NoMatchesFoundForSheets", "No sheets match" },
			{ "noMatchesMessage", "No matches" },
			{ "None", "None" },
			{ "NumberOf", "{0} of {1}" },
			{ "NumberOfFilteredItems", "{0} of {1} (filtered)" },
			{ "Offline", "Offline" },
			{ "OK", "OK" },
			{ "oldSheetFormatWarning", "This sheet has an old format" },
			{ "OnlineUserCount", "{0} online" },
			{ "Opening", "Opening" },
			{ "OpeningScene", "Opening the scene" },
			{ "openLocalCopy", "Open the local copy" },
			{ "OpenProjectFromCloudFirst", "Open the project from the cloud first" },
			{ "OperationCloudSaveProjetChanges", "Saving the project's changes to the cloud" },
			{ "OperationTitleConverting", "Converting" },
			{ "OperationUploading", "Uploading" },
			{ "Owner", "Owner" },
			{ "PathIncludePreviousPath", "The path includes the previous one" },
			{ "PathIsNetworkPath", "The path is a network path" },
			{ "PathIsRoot", "The path is a drive's root" },
			{ "PathNotEmpty", "The folder is not empty" },
			{ "PathNotValid", "The path is not valid" },
			{ "PathVeryLong", "The path is too long" },
			{ "pleaseEnterYourNewPassword", "Please enter your new password" },
			{ "pleaseEnterYourOldPassword", "Please enter your old password" },
			{ "Private", "private" },
			{ "progressBarMarkersDownloading", "Downloading issues" },
			{ "progressBarProjectCommit", "Committing the project" },
			{ "progressBarProjectDownloading", "Downloading the project" },
			{ "progressBarProjectLoading", "Loading the project" },
			{ "progressBarProjectPrepareCommit", "Preparing to commit" },
			{ "progressBarProjectPrepareUpdate", "Preparing the update" },
			{ "progressBarProjectUpdate", "Updating the project" },
			{ "progressBarProjectUpdateItems", "Updating the project's items" },
			{ "ProjectExportToEXE", "Exporting the project to an application" },
			{ "ProjectSaveAs", "Saving the project as" },
			{ "ProjectTitleAndRevision", "{0} (revision {1})" },
			{ "Public", "public" },
			{ "QuestionSaveProjetChanges", "Sync the changes of '{0}' before quitting?" },
			{ "QuitTheSession", "quit the session" },
			{ "QuitWatchingThisIssue", "quit watching this issue" },
			{ "reallyClearCache", "Really clear the cache?" },
			{ "reallyDelete", "Really delete?" },
			{ "reallyDeleteGroup", "Really delete {0} items?" },
			{ "reallyUnsubscribe", "Really unsubscribe?" },
			{ "RemovedFromWatchers", "removed from the watchers: " },
			{ "RemovedTag", "removed a tag: " },
			{ "RemovedTags", "removed tags: " },
			{ "RequestingControl", "is requesting control" },
			{ "resetSettingsConfirmation", "Reset the {0} settings to their defaults?" },
			{ "RestartToActivateVR", "Restart the application to activate VR" },
			{ "Retry", "Retry" },
			{ "revisionsHistoryTitle", "Revisions of '{0}'" },
			{ "selectDropDownListItem", "Select..." },
			{ "SelectedOf", "{0} of {1} selected" },
			{ "SharedLocation", "Shared location" },
			{ "shortDateFormating", "{0:dd.MM.yyyy}" },
			{ "shortTimeFormating", "{0:HH:mm}" },
			{ "Skip", "Skip" },
			{ "SkipUpdate", "Skip this version" },
			{ "specifyDifferentPath", "Specify a different path" },
			{ "StartedNewSession", "started a new session" },
			{ "StartWatchingThisIssue", "started watching this issue" },
			{ "Suspended", "Suspended" },
			{ "Sync", "Sync" },
			{ "Synchronization", "Synchronization" },
			{ "theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance", "The collisions for this project were turned off in the editor for optimization purposes, so it is not possible to measure any distance" },
			{ "thePasswordMustBeAtLeast6CharactersLong", "The password must be at least 6 characters long" },
			{ "ThePersonCanEditProjectAndPlaceMarkers", "The person can edit the project and place issues" },
			{ "ThePersonCanViewProjectAndPlaceMarkers", "The person can view the project and place issues" },
			{ "ThereAreNoIssues", "There are no issues" },
			{ "Thumbnail", "Thumbnail" },
			{ "Title", "Title" },
			{ "TryAgain", "Try again" },
			{ "UnloadWhileLogoutConfirmation", "You are logged in as {0} ({1}). Log out and close '{2}'?" },
			{ "updater_UpdateAvailableShort", "Update available" },
			{ "UpdateYourProjet", "Updating your project" },
			{ "UploadOnTheCloudTitle", "Upload" },
			{ "UploadProjectOnTheCloud", "Uploading '{0}' to the cloud" },
			{ "UploadToCloudWindowTitle", "Upload the project to the cloud" },
			{ "versionInfo", "{0} (build {1})" },
			{ "versionShort", "4.0" },
			{ "ViewPointSaved", "Viewpoint '{0}' saved" },
			{ "VR_DisabledOffline", "VR is not available offline" },
			{ "WasUpdated", "Updated" },
			{ "WrongCloudServer", "'{0}' is not a cloud server" },
			{ "WrongImageType", "The image type '{0}' is not supported" },
			{ "XDocuments", "{0} documents" },
			{ "XFolders", "{0} folders" },
			{ "Yes", "Yes" },
			{ "YesConvertMyProjet", "Yes, convert it" },
			{ "YouAreOnTheLastestVersion", "You have the latest version" },
			{ "YouDontHaveAnyAttachments", "'{0}' has no attachments" },
			{ "YouDontHaveAnyProjects", "You don't have any projects" },
			{ "YouDontHaveAnyRevisions", "'{0}' has no revisions" },
			{ "YouDontHaveAnyScreenshots", "'{0}' has no screenshots" },
			{ "YouDontHaveAnySheets", "'{0}' has no sheets" },
			{ "YouDontHaveAnyVideotracks", "'{0}' has no video tracks" },
			{ "YouDontHaveAnyViewPoints", "'{0}' has no viewpoints" },
			{ "YouDontSelectAnyAttachment", "No attachment selected" },
			{ "YouDontSelectAnyScreenshot", "No screenshot selected" },
		};

		/// <summary>
		/// The argument is the English text itself, not a key.
		/// </summary>
		public static string GetLocalizedString(string text)
		{
			// Singleton caches the component after the first lookup, so later calls do not search
			// the scene again.
			return Singleton<Daltalia.Localization.LocalizationImpl>.Instance.Localize(text);
		}

		/// <summary>
		/// CallerMemberName fills in the right name only when Text is called directly from a
		/// property getter; any other caller that passes nothing looks up its own member name.
		/// </summary>
		private static string Text([CallerMemberName] string name = null)
		{
			// The indexer throws KeyNotFoundException for a name missing from dict, so a property
			// without an entry fails on every read instead of returning null.
			return GetLocalizedString(dict[name]);
		}

		/// <summary>
		/// The text ends in a colon and a space so a tag's name can be appended, as in "added a
		/// tag: urgent". AddedTags, AddedWatcher and AddedWatchers follow the same pattern.
		/// </summary>
		public static string AddedTag { get { return Text(); } }
		public static string AddedTags { get { return Text(); } }
		public static string AddedWatcher { get { return Text(); } }
		public static string AddedWatchers { get { return Text(); } }
		public static string All { get { return Text(); } }
		/// <summary>
		/// {0} takes all the names as one text: with "a, b" it reads "These people are already
		/// invited: a, b". AlreadyInvitedOne takes a single name.
		/// </summary>
		public static string AlreadyInvitedMany { get { return Text(); } }
		public static string AlreadyInvitedOne { get { return Text(); } }
		public static string ApplicationQuit { get { return Text(); } }
		/// <summary>
		/// {0} is a number of seconds: 15 gives "Keep these quality settings? They will be reverted
		/// in 15 s".
		/// </summary>
		public static string ApplyQualitySettings { get { return Text(); } }
		public static string Archived { get { return Text(); } }
		public static string attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject { get { return Text(); } }
		/// <summary>
		/// {0:0.#} shows at most one decimal and drops a trailing zero: 2.5 gives "2.5 MB", 2 gives
		/// "2 MB" and 2.46 rounds to "2.5 MB".
		/// </summary>
		public static string AttachmentTextSizeIsLimited { get { return Text(); } }
		public static string Cancel { get { return Text(); } }
		public static string CanEdit { get { return Text(); } }
		/// <summary>
		/// {0} appears in single quotes, giving "Cannot clear the cache of 'a'". CantDeleteItem,
		/// CantExportItem and cantUnsubscribe quote their argument the same way.
		/// </summary>
		public static string cantClearCache { get { return Text(); } }
		public static string CantConnectUpdateServer { get { return Text(); } }
		public static string CantCreateNewProject { get { return Text(); } }
		public static string CantDeleteItem { get { return Text(); } }
		public static string cantDownloadProjectContent { get { return Text(); } }
		public static string CantDownloadVideo { get { return Text(); } }
		public static string CantExportItem { get { return Text(); } }
		/// <summary>
		/// {0} is appended without quotes: "Cannot open the project a".
		/// </summary>
		public static string CantOpenProject { get { return Text(); } }
		public static string cantUnsubscribe { get { return Text(); } }
		public static string CanView { get { return Text(); } }
		/// <summary>
		/// One argument goes at the end: Format(text, "a") gives "changed the assignee to a".
		/// ChangedReporterTo and ChangedVisibilityTo work the same way.
		/// </summary>
		public static string ChangedAssigneeTo { get { return Text(); } }
		/// <summary>
		/// Two arguments, the first for "from" and the second for "to": Format(text, "a", "b")
		/// gives "changed the deadline from a to b". ChangedStatusFromTo has the same shape.
		/// </summary>
		public static string ChangedDeadlineFromTo { get { return Text(); } }
		public static string ChangedReporterTo { get { return Text(); } }
		public static string ChangedStatusFromTo { get { return Text(); } }
		public static string ChangedTitle { get { return Text(); } }
		public static string ChangedVisibilityTo { get { return Text(); } }
		/// <summary>
		/// The text begins with a colon and a space, so it is appended straight after another text,
		/// as in "a: changes applied". ChangesFailedWithError ends in a space so the error can
		/// follow.
		/// </summary>
		public static string ChangesApplied { get { return Text(); } }
		public static string ChangesFailedWithError { get { return Text(); } }
		public static string ChangeWorkingFolder { get { return Text(); } }
		public static string Cloud { get { return Text(); } }
		/// <summary>
		/// The two arguments are joined by a space: Format(text, "a", "b") gives "a b asks you to
		/// join the session".
		/// </summary>
		public static string CollaborationRequestTojoin { get { return Text(); } }
		public static string CollaborationSwitchToAnotherSession { get { return Text(); } }
		public static string CompatibilityOnly { get { return Text(); } }
		public static string ConfirmationTitle { get { return Text(); } }
		public static string ConnectionRights { get { return Text(); } }
		public static string Continue { get { return Text(); } }
		/// <summary>
		/// The property name is the key in exactly this spelling, so renaming the property means
		/// renaming its dict key too; the same holds for every name below.
		/// </summary>
		public static string ConvertYourProjet { get { return Text(); } }
		/// <summary>
		/// The text is only the word "copy", with no spaces or brackets around it.
		/// </summary>
		public static string copySuffix { get { return Text(); } }
		public static string createFirstIssue { get { return Text(); } }
		public static string CreateProjectWindowTitle { get { return Text(); } }
		public static string CreateTitle { get { return Text(); } }
		public static string currentRevision { get { return Text(); } }
		/// <summary>
		/// The text is a format string in its own right: the date comes out as year-month-day, then
		/// the time as hours.minutes.seconds with dots, every field zero-padded.
		/// </summary>
		public static string dateFormating { get { return Text(); } }
		public static string DefaultViewpointTitle { get { return Text(); } }
		/// <summary>
		/// {0} is a count: 3 gives "Delete 3 documents?". DeleteIssues is built the same way.
		/// </summary>
		public static string DeleteDocuments { get { return Text(); } }
		public static string DeleteIssues { get { return Text(); } }
		public static string deleteLocalCopy { get { return Text(); } }
		public static string DirectoryIsNotANetworkPath { get { return Text(); } }
		/// <summary>
		/// Format(text, 3) gives "Revision 3".
		/// </summary>
		public static string DocumentRevisionX { get { return Text(); } }
		public static string DontSync { get { return Text(); } }
		public static string DorviLinNotActive { get { return Text(); } }
		/// <summary>
		/// {0} receives the message, which follows "Error: ".
		/// </summary>
		public static string Error { get { return Text(); } }
		public static string ErrorProjectIsLocked { get { return Text(); } }
		public static string ErrorTitle { get { return Text(); } }
		/// <summary>
		/// {0} is a viewpoint's title in quotes. ErrorWhileDeletingViepoints instead takes an
		/// unquoted count.
		/// </summary>
		public static string ErrorWhileAddingViepoint { get { return Text(); } }
		/// <summary>
		/// {0} is a count and {1} the error text: 4 and "timeout" give "Error while deleting 4
		/// items: timeout".
		/// </summary>
		public static string ErrorWhileBatchDeleting { get { return Text(); } }
		public static string ErrorWhileChangingViepoint { get { return Text(); } }
		public static string ErrorWhileDeletingViepoints { get { return Text(); } }
		public static string ErrorWhileSettingHomeViepoint { get { return Text(); } }
		public static string everyoneOfflineMessage { get { return Text(); } }
		public static string EvvirelComponetsActive { get { return Text(); } }
		public static string Exporting { get { return Text(); } }
		public static string FailedToGetUserLicenseTeam { get { return Text(); } }
		/// <summary>
		/// The English text is only {0}, so the result is the argument itself unless a translation
		/// adds words around it.
		/// </summary>
		public static string Followers { get { return Text(); } }
		/// <summary>
		/// A fixed text that still goes through localization like the rest; versionShort holds the
		/// same text.
		/// </summary>
		public static string helpVersion { get { return Text(); } }
		/// <summary>
		/// Both arguments are quoted: Format(text, "a", "b") gives "The sheet 'a' is already
		/// connected to 'b'".
		/// </summary>
		public static string importSheetAlreadyConnected { get { return Text(); } }
		/// <summary>
		/// A single character, which is passed through localization as well.
		/// </summary>
		public static string InfinityChar { get { return Text(); } }
		public static string InfomationTitle { get { return Text(); } }
		public static string InstallUpdate { get { return Text(); } }
		public static string InternalError { get { return Text(); } }
		public static string InvalidShareEmails { get { return Text(); } }
		public static string Invite { get { return Text(); } }
		public static string IsOnline { get { return Text(); } }
		/// <summary>
		/// {0} goes in brackets: 12 gives "Issues (12)". Members has the same form.
		/// </summary>
		public static string Issues { get { return Text(); } }
		public static string issuesAreLockedByAnotherProgram { get { return Text(); } }
		public static string issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject { get { return Text(); } }
		public static string latestRevision { get { return Text(); } }
		/// <summary>
		/// The trailing three dots are part of the text, so callers do not add any.
		/// </summary>
		public static string Loading { get { return Text(); } }
		public static string LoadingCache { get { return Text(); } }
		public static string LoadingViewPoints { get { return Text(); } }
		public static string Local { get { return Text(); } }
		public static string loginInformationHasExpired { get { return Text(); } }
		public static string LogInTitle { get { return Text(); } }
		public static string LogOut { get { return Text(); } }
		/// <summary>
		/// Two arguments, the second in brackets: "a" and "b" give "You are logged in as a (b). Log
		/// out?". UnloadWhileLogoutConfirmation adds a third in quotes.
		/// </summary>
		public static string LogoutConfirmation { get { return Text(); } }
		public static string logoutError { get { return Text(); } }
		public static string MakeCurrent { get { return Text(); } }
		public static string makeLocalAndOpen { get { return Text(); } }
		public static string MarkupChanged { get { return Text(); } }
		public static string MarkupCreated { get { return Text(); } }
		public static string Members { get { return Text(); } }
		/// <summary>
		/// Two counts: 3 and 10 give "Members (3 of 10)".
		/// </summary>
		public static string MembersOf { get { return Text(); } }
		public static string MessageNoScreenshot { get { return Text(); } }
		/// <summary>
		/// {0} is a count: 5 gives "5 changes applied".
		/// </summary>
		public static string multiChangesApplied { get { return Text(); } }
		/// <summary>
		/// The arguments appear in reverse order in the text: Format(text, 5, 3) gives "3 of 5
		/// changes applied".
		/// </summary>
		public static string multiChangesAppliedPartially { get { return Text(); } }
		public static string NavigationTutorialForTabletsTitle { get { return Text(); } }
		public static string NavigationTutorialTitle { get { return Text(); } }
		public static string newPasswordAndPasswordConfirmationDontMatch { get { return Text(); } }
		public static string No { get { return Text(); } }
		public static string No_VR_Rights { get { return Text(); } }
		public static string nobodyInvitedMessage { get { return Text(); } }
		public static string noConnectionToServiceMessage { get { return Text(); } }
		public static string NoConvertMyProjet { get { return Text(); } }
		public static string noIssuesInProject { get { return Text(); } }
		public static string NoMatchesFound { get { return Text(); } }
		public static string NoMatchesFoundForSheets { get { return Text(); } }
		public static string noMatchesMessage { get { return Text(); } }
		public static string None { get { return Text(); } }
		/// <summary>
		/// Format(text, 2, 7) gives "2 of 7". NumberOfFilteredItems appends " (filtered)" and
		/// SelectedOf appends " selected" in the same shape.
		/// </summary>
		public static string NumberOf { get { return Text(); } }
		public static string NumberOfFilteredItems { get { return Text(); } }
		public static string Offline { get { return Text(); } }
		/// <summary>
		/// Trace uses this as the default button title for errors and warnings.
		/// </summary>
		public static string OK { get { return Text(); } }
		public static string oldSheetFormatWarning { get { return Text(); } }
		/// <summary>
		/// 4 gives "4 online".
		/// </summary>
		public static string OnlineUserCount { get { return Text(); } }
		public static string Opening { get { return Text(); } }
		public static string OpeningScene { get { return Text(); } }
		public static string openLocalCopy { get { return Text(); } }
		public static string OpenProjectFromCloudFirst { get { return Text(); } }
		public static string OperationCloudSaveProjetChanges { get { return Text(); } }
		public static string OperationTitleConverting { get { return Text(); } }
		public static string OperationUploading { get { return Text(); } }
		public static string Owner { get { return Text(); } }
		public static string PathIncludePreviousPath { get { return Text(); } }
		public static string PathIsNetworkPath { get { return Text(); } }
		public static string PathIsRoot { get { return Text(); } }
		public static string PathNotEmpty { get { return Text(); } }
		public static string PathNotValid { get { return Text(); } }
		public static string PathVeryLong { get { return Text(); } }
		public static string pleaseEnterYourNewPassword { get { return Text(); } }
		public static string pleaseEnterYourOldPassword { get { return Text(); } }
		/// <summary>
		/// Lower case, like Public, unlike most of the single-word texts here.
		/// </summary>
		public static string Private { get { return Text(); } }
		public static string progressBarMarkersDownloading { get { return Text(); } }
		public static string progressBarProjectCommit { get { return Text(); } }
		public static string progressBarProjectDownloading { get { return Text(); } }
		public static string progressBarProjectLoading { get { return Text(); } }
		public static string progressBarProjectPrepareCommit { get { return Text(); } }
		public static string progressBarProjectPrepareUpdate { get { return Text(); } }
		public static string progressBarProjectUpdate { get { return Text(); } }
		public static string progressBarProjectUpdateItems { get { return Text(); } }
		public static string ProjectExportToEXE { get { return Text(); } }
		public static string ProjectSaveAs { get { return Text(); } }
		/// <summary>
		/// Format(text, "a", 7) gives "a (revision 7)".
		/// </summary>
		public static string ProjectTitleAndRevision { get { return Text(); } }
		public static string Public { get { return Text(); } }
		/// <summary>
		/// {0} is put in single quotes inside the question.
		/// </summary>
		public static string QuestionSaveProjetChanges { get { return Text(); } }
		public static string QuitTheSession { get { return Text(); } }
		public static string QuitWatchingThisIssue { get { return Text(); } }
		public static string reallyClearCache { get { return Text(); } }
		public static string reallyDelete { get { return Text(); } }
		/// <summary>
		/// {0} is a count: 3 gives "Really delete 3 items?".
		/// </summary>
		public static string reallyDeleteGroup { get { return Text(); } }
		public static string reallyUnsubscribe { get { return Text(); } }
		/// <summary>
		/// Ends with a colon and a space so names can be appended, like RemovedTag and RemovedTags.
		/// </summary>
		public static string RemovedFromWatchers { get { return Text(); } }
		public static string RemovedTag { get { return Text(); } }
		public static string RemovedTags { get { return Text(); } }
		public static string RequestingControl { get { return Text(); } }
		/// <summary>
		/// {0} goes in the middle of the sentence: "a" gives "Reset the a settings to their
		/// defaults?".
		/// </summary>
		public static string resetSettingsConfirmation { get { return Text(); } }
		public static string RestartToActivateVR { get { return Text(); } }
		public static string Retry { get { return Text(); } }
		/// <summary>
		/// {0} is quoted: "Revisions of 'a'".
		/// </summary>
		public static string revisionsHistoryTitle { get { return Text(); } }
		public static string selectDropDownListItem { get { return Text(); } }
		public static string SelectedOf { get { return Text(); } }
		public static string SharedLocation { get { return Text(); } }
		/// <summary>
		/// A format string in its own right: day.month.year with zero-padded day and month and a
		/// four-digit year. shortTimeFormating gives 24-hour hours and minutes.
		/// </summary>
		public static string shortDateFormating { get { return Text(); } }
		public static string shortTimeFormating { get { return Text(); } }
		public static string Skip { get { return Text(); } }
		public static string SkipUpdate { get { return Text(); } }
		public static string specifyDifferentPath { get { return Text(); } }
		public static string StartedNewSession { get { return Text(); } }
		public static string StartWatchingThisIssue { get { return Text(); } }
		public static string Suspended { get { return Text(); } }
		public static string Sync { get { return Text(); } }
		public static string Synchronization { get { return Text(); } }
		/// <summary>
		/// The key is this whole name, so shortening the property means changing its dict key as
		/// well.
		/// </summary>
		public static string theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance { get { return Text(); } }
		public static string thePasswordMustBeAtLeast6CharactersLong { get { return Text(); } }
		public static string ThePersonCanEditProjectAndPlaceMarkers { get { return Text(); } }
		public static string ThePersonCanViewProjectAndPlaceMarkers { get { return Text(); } }
		public static string ThereAreNoIssues { get { return Text(); } }
		public static string Thumbnail { get { return Text(); } }
		public static string Title { get { return Text(); } }
		public static string TryAgain { get { return Text(); } }
		public static string UnloadWhileLogoutConfirmation { get { return Text(); } }
		public static string updater_UpdateAvailableShort { get { return Text(); } }
		public static string UpdateYourProjet { get { return Text(); } }
		public static string UploadOnTheCloudTitle { get { return Text(); } }
		/// <summary>
		/// {0} is quoted: "Uploading 'a' to the cloud".
		/// </summary>
		public static string UploadProjectOnTheCloud { get { return Text(); } }
		public static string UploadToCloudWindowTitle { get { return Text(); } }
		/// <summary>
		/// Format(text, "a", "b") gives "a (build b)".
		/// </summary>
		public static string versionInfo { get { return Text(); } }
		public static string versionShort { get { return Text(); } }
		/// <summary>
		/// {0} is quoted: "Viewpoint 'a' saved".
		/// </summary>
		public static string ViewPointSaved { get { return Text(); } }
		public static string VR_DisabledOffline { get { return Text(); } }
		public static string WasUpdated { get { return Text(); } }
		/// <summary>
		/// {0} is quoted: "'a' is not a cloud server".
		/// </summary>
		public static string WrongCloudServer { get { return Text(); } }
		/// <summary>
		/// {0} is quoted: "The image type 'a' is not supported".
		/// </summary>
		public static string WrongImageType { get { return Text(); } }
		/// <summary>
		/// Format(text, 3) gives "3 documents", and XFolders gives "3 folders"; neither has a
		/// singular form.
		/// </summary>
		public static string XDocuments { get { return Text(); } }
		public static string XFolders { get { return Text(); } }
		public static string Yes { get { return Text(); } }
		public static string YesConvertMyProjet { get { return Text(); } }
		public static string YouAreOnTheLastestVersion { get { return Text(); } }
		/// <summary>
		/// {0} is quoted first: Format(text, "a") gives "'a' has no attachments". The other texts
		/// that follow, down to YouDontHaveAnyViewPoints, have the same shape.
		/// </summary>
		public static string YouDontHaveAnyAttachments { get { return Text(); } }
		public static string YouDontHaveAnyProjects { get { return Text(); } }
		public static string YouDontHaveAnyRevisions { get { return Text(); } }
		public static string YouDontHaveAnyScreenshots { get { return Text(); } }
		public static string YouDontHaveAnySheets { get { return Text(); } }
		public static string YouDontHaveAnyVideotracks { get { return Text(); } }
		public static string YouDontHaveAnyViewPoints { get { return Text(); } }
		public static string YouDontSelectAnyAttachment { get { return Text(); } }
		/// <summary>
		/// No arguments, unlike the texts above it.
		/// </summary>
		public static string YouDontSelectAnyScreenshot { get { return Text(); } }
	}
}
