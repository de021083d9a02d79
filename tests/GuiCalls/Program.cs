// Test helper (tests/Program.Tests/Gui/ViewerCallsTests): an app connected to the local service as the export GUI
// connects (003 App.StartService: AppType.ShareGUI through ServiceClient, the issues cache in the working folder, its
// WorkersQueue drained on its main thread), making the GUI's calls of the running viewer as 003's AppShareGUIMaster
// writes them, one a command-line argument, in order, printing each answer: "<call> <rpc result> [<result> <info>]"
// (results as numbers: RPC.Result and amazon.lib.Result name some values twice).
//   activate | move:<revision id> | branch | exit
//   apply:<project file>:<guid>:<title>    (an issue added to the GUI's cache of the project, written, then applied)
//   clashes:<project file>:<guid>:<title>  (the clashes transfer: a lock on the viewer, the batch, the end)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using amazon.lib;
using DorviLin;
using vim;

namespace GuiCalls
{
	public static class Program
	{
		static readonly AutoResetEvent done = new AutoResetEvent(false);

		static void print(string line)
		{
			Console.WriteLine(line);
			done.Set();
		}

		static string resultInfo(RPC.Result res, byte[] data)
		{
			if (res != RPC.Result.Ok || data == null)
				return ((int)res).ToString();
			var arg = MsgArg.Deserialize(data);
			return (int)res + " " + arg.asInt.val + " " + arg.asString;
		}

		public static int Main(string[] args)
		{
			MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, ".markers_cache");
			var queue = (RevisionControl.WorkersQueue)RevisionControl.workersQueue;
			var master = new AppMasterClient(new AppConfig { type = AppType.ShareGUI, major_version = 1, minor_version = 0, custom_id = "BribeRo" });
			ServiceClient.Singleton.Init(master);
			ServiceClient.Singleton.Begin(30, "", connected => { if (!connected) Console.WriteLine("not connected"); });
			if (!ServiceClient.Singleton.WaitConnect())
				return 1;
			AppViewerMirrorClient viewer = null;
			for (int i = 0; i < 500 && viewer == null; i++, Thread.Sleep(10))
				lock (ServiceClient.Singleton)
					viewer = ServiceClient.Singleton.apps.OfType<AppViewerMirrorClient>().FirstOrDefault();
			if (viewer == null)
			{
				Console.WriteLine("no viewer");
				return 1;
			}
			foreach (var call in args)
			{
				var parts = call.Split(new[] { ':' }, 2);
				queue.AddAnswer(() => run(master, viewer, parts[0], parts.Length > 1 ? parts[1] : null));
				while (!done.WaitOne(10))
					queue.update();
			}
			for (int i = 0; i < 20; i++, Thread.Sleep(10))
				queue.update();
			ServiceClient.Singleton.End();
			return 0;
		}

		static void run(AppMasterClient master, AppViewerMirrorClient viewer, string call, string arg)
		{
			switch (call)
			{
				case "activate":
					viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = master.PeerID } }), viewer, false);
					print("activate sent");
					break;
				case "exit":
					viewer.rpc.action("rpcActionExit", null, viewer, false);
					print("exit sent");
					break;
				case "move":
					viewer.rpc.request(name: "rpcRequestMoveImportToViewer", bytes: MsgArgInt.SerializeToBytes(new MsgArgInt { val = int.Parse(arg) }),
						answer: (res, data) => print("move " + resultInfo(res, data)));
					break;
				case "branch":
					viewer.rpc.request("rpcRequestUpdateViewerRevizionBranch", null, (res, data) => print("branch " + resultInfo(res, data)));
					break;
				case "apply":
				{
					var a = arg.Split(':');
					Marker.api.OpenProject(new vib.ProjectReference(a[0]), null, false, true, false);
					Marker.api.getCache().Apply(new SMarkerOperation { code = SMarkerOperation.Code.MarkerAdd, in_marker = new SMarker { guid = a[1], title = a[2] } }, true);
					Marker.api.FlushCache(null, true);
					var apiCache = new SMarkerApi { code = SMarkerApi.Code.cache_write, arg_string = SMarker.marker_session_schema_version, arg_file_size = 1 };
					viewer.rpc.request("rpcRequestApplyMarkerOperations4", SMarkerApi.SerializeToBytes(apiCache), null, RPC.PriorityNormal,
						(res, data) => print("apply " + (int)res + (data != null ? " " + SMarkerApi.Deserialize(data).result : "")));
					break;
				}
				case "clashes":
				{
					var a = arg.Split(':');
					var ops = new SMarkerOperations();
					ops.operations.Add(new SMarkerOperation { code = SMarkerOperation.Code.MarkerAdd, in_marker = new SMarker { guid = a[1], title = a[2] } });
					viewer.rpc.requestLock("rpcImportClashes", null, (prs, peerId) => { }, prs => { }, (prs, peerId) => { },
						res => { if (res != RPC.Result.Ok) print("clashes " + (int)res); },
						(prs, message) =>
						{
							Console.WriteLine("clashes " + message);
							if (message == "start")
							{
								viewer.rpc.action("rpcImportClashes", SMarkerOperations.SerializeToBytes(ops), viewer);
								viewer.rpc.action("rpcImportClashes", null, viewer);
							}
							else if (message == "end")
							{
								prs.CancelRequest();
								print("clashes done");
							}
							else
								print("clashes done");
						});
					break;
				}
			}
		}
	}
}
