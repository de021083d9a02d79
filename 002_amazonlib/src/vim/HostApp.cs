/*
 * Keeps one process-wide record of the host runtime, the host application and the enterprise flag,
 * all three written together by set. AppName reads the stored id, while the IsPluginSupport checks
 * depend only on the Id passed to them.
 */
namespace vim
{
	/// <summary>Which application, on which runtime, hosts the library (set once at start).</summary>
	public static class HostApp
	{
		public enum Runtime
		{
			Unknown,
			Windows,
			OSX,
			Android,
			iOS,
			Unity,
			Bundle,
			WebGL,
			Mono,
			Console,
			gui,
			Play,
			RUNTIME_VIMAR,
			RUNTIME_VIMARP,
		}

		public enum Id
		{
			Unknown,
			CurrentApp,
			SketchUp,
			ArchiCad,
			Revit,
			Navis,
			Rhino,
			AutoCad,
			Civil,
			Civil3D,
			Inventor,
			Ifc,
			Iges,
			DxfFile,
			StpFile,
			rebuild,
		}

		/// <summary>
		/// Both fields stay Unknown until set runs.
		/// </summary>
		public static Runtime runtime = Runtime.Unknown;
		public static Id id = Id.Unknown;
		/// <summary>Runs against the customer's own (enterprise) server.</summary>
		public static bool IsEnterprise;

		public static void set(Runtime rt, Id appId, bool enterprise)
		{
			runtime = rt;
			id = appId;
			IsEnterprise = enterprise;
		}

		public static string AppName
		{
			// Unknown and CurrentApp give the bare base name; any other id appends its enum name,
			// so Id.Ifc gives the base name followed by "Ifc".
			get { return id == Id.Unknown || id == Id.CurrentApp ? "Evvirel" : "Evvirel" + id; }
		}

		/// <summary>The CAD plugins that can export sheets, viewpoints, appearance.</summary>
		public static bool IsPluginSupportSheets(Id app)
		{
			return app == Id.Revit || app == Id.AutoCad || app == Id.ArchiCad || app == Id.Civil || app == Id.Civil3D;
		}

		public static bool IsPluginSupportViewpoints(Id app)
		{
			// Like the other two checks, this ignores the stored id; an Id not listed, Unknown
			// included, gives false.
			return app == Id.Revit || app == Id.Navis || app == Id.ArchiCad || app == Id.SketchUp || app == Id.Rhino;
		}

		public static bool IsPluginSupportRenderAppearence(Id app)
		{
			return app == Id.Revit || app == Id.SketchUp || app == Id.Rhino || app == Id.ArchiCad;
		}
	}
}
