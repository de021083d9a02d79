/*
 * Holds the viewer's startup settings as static auto-properties, so any code can read or set them
 * without an instance. ToString2 finds every public static property by reflection, so a new
 * property shows up in its dump without any other change. IsExternalCameraPositionExist is derived
 * from CameraPosition rather than stored, and it is listed in the dump too.
 */
using System;
using System.Linq;
using System.Reflection;

namespace config
{
	/// <summary>
	/// The settings the viewer starts with: StartupSettingsManager gives the defaults and reads viewer.config
	/// (each entry names a property here), Platform reads the command line into them.
	/// </summary>
	public static class StartupSettings
	{
		public enum StartUpActionEnum
		{
			ShowProjectsWindow
		}

		public enum AfterLoadingSceneModeEnum
		{
			None,
			Mode3d,
			Mode2d
		}

		/// <summary>
		/// Unset enum properties hold their zero value, such as ShowProjectsWindow for
		/// StartUpAction and None for AfterLoadingSceneMode, and strings start as null.
		/// </summary>
		public static StartUpActionEnum StartUpAction { get; set; }
		public static settings.ServerModeEnum ServerMode { get; set; }
		public static string Revision { get; set; }
		public static bool IsBinaryConsolidated { get; set; }
		public static settings.SupportedLanguageEnum Language { get; set; }
		public static bool RunDorviLin { get; set; }
		public static bool HaveBeenInitialized { get; set; }
		public static string DefaultProject { get; set; }
		public static string ProjectToOpen { get; set; }
		public static string BucketName { get; set; }
		public static string CameraPosition { get; set; }
		public static settings.NavigationModeEnum NavigationMode { get; set; }
		public static AfterLoadingSceneModeEnum AfterLoadingSceneMode { get; set; }
		/// <summary>The cloud's address the viewer starts with (settings.Paramerters.ServerUrl, until the user sets another).</summary>
		public static string ServerUrl { get; set; }
		/// <summary>The update server's address (Updater asks it for the latest version and its changelog).</summary>
		public static string UpdateServerUrl { get; set; } = "https://update.example/v4";

		public static bool IsExternalCameraPositionExist
		{
			// Both null and "" count as no external camera position.
			get { return !String.IsNullOrEmpty(CameraPosition); }
		}

		/// <summary>
		/// Every setting as "name = value", one a line.
		/// </summary>
		public static string ToString2()
		{
			var properties = typeof(StartupSettings).GetProperties(BindingFlags.Static | BindingFlags.Public);
			// Only lines after the first are indented, and a null value prints as nothing after "=
			// ". The order of the entries is whatever reflection returns.
			return String.Join("\n    ", properties.Select(p => p.Name + " = " + p.GetValue(null, null)).ToArray());
		}
	}
}
