/*
 * Gives typed, read-only access to localised strings through one lazily created ResourceManager.
 * Each property looks its key up on every read instead of caching the text, so a change to Culture
 * applies to the next read. When Culture is null the lookup follows the current thread's UI
 * culture. Keys missing from a specific culture fall back to the neutral resources.
 */
using System.Globalization;
using System.Resources;

namespace LocResources
{
	// Strongly typed access to the GUI's texts in Resources.resx (the localisable strings the windows and the master read).
	public static class Resources
	{
		/// <summary>
		/// Created on the first read of ResourceManager rather than at type load, and reused for
		/// every lookup after that.
		/// </summary>
		static ResourceManager resourceManager;

		public static ResourceManager ResourceManager
		{
			get
			{
				// The check is not synchronised, so two threads reading at once may each build a
				// manager; both load the same resources, so the texts they return are the same.
				if (resourceManager == null)
					resourceManager = new ResourceManager("LocResources.Resources", typeof(Resources).Assembly);
				return resourceManager;
			}
		}

		/// <summary>
		/// Null by default. Setting it forces one language for every property below, whatever the
		/// thread's UI culture is.
		/// </summary>
		public static CultureInfo Culture { get; set; }

		/// <summary>
		/// Every property follows this pattern. A key that no culture defines makes the property
		/// return null rather than throw, so callers that format or concatenate the text should
		/// allow for null.
		/// </summary>
		public static string Active => ResourceManager.GetString("Active", Culture);
		public static string AutoDetect => ResourceManager.GetString("AutoDetect", Culture);
		public static string ElapsedTimeHoursMinutes => ResourceManager.GetString("ElapsedTimeHoursMinutes", Culture);
		public static string ElapsedTimeMinutesOnly => ResourceManager.GetString("ElapsedTimeMinutesOnly", Culture);
		public static string Error => ResourceManager.GetString("Error", Culture);
		public static string Error_IncorrectLogin => ResourceManager.GetString("Error_IncorrectLogin", Culture);
		public static string Error_Internal => ResourceManager.GetString("Error_Internal", Culture);
		public static string Error_LinkedProjectNotFound => ResourceManager.GetString("Error_LinkedProjectNotFound", Culture);
		/// <summary>
		/// The 1 and 2 entries are separate keys fetched independently; nothing in this class joins
		/// them.
		/// </summary>
		public static string Error_NetworkPathUnavailable1 => ResourceManager.GetString("Error_NetworkPathUnavailable1", Culture);
		public static string Error_NetworkPathUnavailable2 => ResourceManager.GetString("Error_NetworkPathUnavailable2", Culture);
		public static string Error_NoInternet1 => ResourceManager.GetString("Error_NoInternet1", Culture);
		public static string Error_NoInternet2 => ResourceManager.GetString("Error_NoInternet2", Culture);
		public static string Error_NotEnoughRights => ResourceManager.GetString("Error_NotEnoughRights", Culture);
		public static string Error_ProjectInactive => ResourceManager.GetString("Error_ProjectInactive", Culture);
		public static string Error_RegistrationNotConfirmed => ResourceManager.GetString("Error_RegistrationNotConfirmed", Culture);
		public static string ExportRegionMismatch1 => ResourceManager.GetString("ExportRegionMismatch1", Culture);
		public static string ExportRegionMismatch2 => ResourceManager.GetString("ExportRegionMismatch2", Culture);
		public static string Export_Progress => ResourceManager.GetString("Export_Progress", Culture);
		public static string ExportingFile => ResourceManager.GetString("ExportingFile", Culture);
		public static string InstallNewVersion => ResourceManager.GetString("InstallNewVersion", Culture);
		public static string Login => ResourceManager.GetString("Login", Culture);
		public static string PleaseCheckProxy => ResourceManager.GetString("PleaseCheckProxy", Culture);
		public static string ProjectFilter_Archived => ResourceManager.GetString("ProjectFilter_Archived", Culture);
		public static string ProjectFilter_Cloud => ResourceManager.GetString("ProjectFilter_Cloud", Culture);
		public static string ProjectFilter_Inactive => ResourceManager.GetString("ProjectFilter_Inactive", Culture);
		public static string ProjectFilter_Local => ResourceManager.GetString("ProjectFilter_Local", Culture);
		public static string ProjectFilter_Offline => ResourceManager.GetString("ProjectFilter_Offline", Culture);
		public static string ProjectFilter_SharedLocation => ResourceManager.GetString("ProjectFilter_SharedLocation", Culture);
		public static string ProjectFilter_Suspended => ResourceManager.GetString("ProjectFilter_Suspended", Culture);
		public static string Status_CheckingVersion => ResourceManager.GetString("Status_CheckingVersion", Culture);
		public static string Status_ConvertingProject => ResourceManager.GetString("Status_ConvertingProject", Culture);
		public static string Status_GettingChanges => ResourceManager.GetString("Status_GettingChanges", Culture);
		public static string Status_GettingIssues => ResourceManager.GetString("Status_GettingIssues", Culture);
		public static string Status_LoggingIn => ResourceManager.GetString("Status_LoggingIn", Culture);
		public static string Status_ProjectLocked => ResourceManager.GetString("Status_ProjectLocked", Culture);
		public static string Status_PushingViewer => ResourceManager.GetString("Status_PushingViewer", Culture);
		public static string Status_SavingClashes => ResourceManager.GetString("Status_SavingClashes", Culture);
		public static string Status_SecondStage => ResourceManager.GetString("Status_SecondStage", Culture);
		public static string Warning => ResourceManager.GetString("Warning", Culture);
		public static string Warning_FailedToConnectToCloud => ResourceManager.GetString("Warning_FailedToConnectToCloud", Culture);
		public static string Warning_ServerUnreachable => ResourceManager.GetString("Warning_ServerUnreachable", Culture);
	}
}
