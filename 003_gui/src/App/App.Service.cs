using System;
using System.Linq;
using System.Windows.Threading;
using amazon.lib;
using DorviLin;
using static vib.Utils;

namespace BribeRo
{
	// The App's link to the local service: the ShareGUI master (AppShareGUIMaster) connected through ServiceClient,
	// the windows its jobs open, and the start of each job (HostStartup).
	public partial class App
	{
		public static AppShareGUIMaster ShareGUI;

		public MarkersWindow markersWindow;
		public ProjectsWindow projectsWindow;
		public NightWindow nightWindow;
		public ClashesWindow clashesWindow;

		const int serviceConnectTimeoutSec = 30;
		const long maxLogBytes = 10 * 1024 * 1024;
		const string keyLastLogCleanup = "gui.last.log.cleanup";

		// amazon.lib's main thread is the dispatcher's: RevisionControl's WorkersQueue (its MainThreadActionsQueue is
		// MainThreadActions.cur) is drained on it each frame, as the viewer's NetworkClient.Update drains it;
		// "-shedule_debug" runs the scheduled import once, at hand.
		partial void StartService(string[] args)
		{
			RevisionControl.cloudProjectsPath = vib.Utils.GlobalConfig.WorkingFolder; // where the project list and the schedule look, as the viewer's Platform sets it
			vim.MarkerAPI.Cache.FolderStorage.folder_path = System.IO.Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, ".markers_cache"); // the viewer's issues cache, which the GUI writes for it
			if (Web.ServerUrl == null)
				Web.ServerUrl = vib.Utils.GlobalConfig.Get("server_url"); // the cloud the viewer's server settings keep (EVVIREL_SERVER_URL first)
			var queue = (RevisionControl.WorkersQueue)RevisionControl.workersQueue;
			new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (s, e) => queue.update(), Dispatcher).Start();
			var master = new AppShareGUIMaster(new AppConfig { type = AppType.ShareGUI, major_version = 1, minor_version = 0, custom_id = "BribeRo" });
			ServiceClient.Singleton.Init(master);
			ServiceClient.Singleton.Begin(serviceConnectTimeoutSec, "", connected =>
			{
				if (!connected)
					OpAppExit(-1);
			});
			if (args.Contains("-shedule_debug"))
				Dispatcher.BeginInvoke(new Action(master.ImportSheduleDebug));
		}

		partial void EndService()
		{
			ServiceClient.Singleton.End();
		}

		// The service gave this GUI its job (`action`: gui_export, gui_edit, gui_shedule, gui_uploader, ...): start the
		// log named after it (and drop old logs past maxLogBytes), then let the master answer log requests that waited.
		public void HostStartup(string action, bool log = false, bool cleanupLogs = false)
		{
			if (log)
			{
				LogHelper.InitializeLog(action);
				if (cleanupLogs)
					LogHelper.Cleanup(maxLogBytes,
						() => Usr.getRegistryValue(keyLastLogCleanup) is byte[] b ? Usr.getUtf8String(b) : string.Empty,
						s => Usr.setRegistryValue(keyLastLogCleanup, s));
			}
			ShareGUI?.OnHostInited();
		}
	}
}
