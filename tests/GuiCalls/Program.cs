// Test helper (tests/Program.Tests/Gui/ViewerCallsTests): an app connected to the local service as the export GUI
// connects (003 App.StartService: AppType.ShareGUI through ServiceClient, the issues cache in the working folder, its
// WorkersQueue drained on its main thread), making the GUI's calls of the running viewer as 003's AppShareGUIMaster
// writes them, one a command-line argument, in order, printing each answer: "<call> <rpc result> [<result> <info>]"
// (results as numbers: RPC.Result and amazon.lib.Result name some values twice).
//   activate | move:<revision id> | branch | exit
//   apply:<project file>:<guid>:<title>    (an issue added to the GUI's cache of the project, written, then applied)
//   clashes:<project file>:<guid>:<title>  (the clashes transfer: a lock on the viewer, the batch, the end)
//   markers:<project file>:<guid>:<title>  (the clash chain's locks as loadMarkers/saveMarkers take them (doLock), the
//                                           issue added between, then applied: rpcRequestApplyMarkerOperations4)
//   update:<project file>                  (updateViewer's chain (exportMarkers): the DB's lock, again inside it, the
//                                           viewer found and launched for the project, its branch updated)
//   launchcad:<CAD program>:<file>         (the scheduled import's CAD start, as ImportTask.doLaunchCad asks: the peer id)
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
		/// <summary>
		/// Set by print: Main waits on it after queueing each call, so the next call starts only
		/// once the current one prints, and a call that never prints keeps Main waiting for good.
		/// </summary>
		static readonly AutoResetEvent done = new AutoResetEvent(false);

		static void print(string line)
		{
			Console.WriteLine(line);
			done.Set();
		}

		/// <summary>
		/// Gives only the result number unless the result is Ok and data came back; then the data
		/// is read as a MsgArg and its int and string follow the number.
		/// </summary>
		static string resultInfo(RPC.Result res, byte[] data)
		{
			if (res != RPC.Result.Ok || data == null)
				return ((int)res).ToString();
			var arg = MsgArg.Deserialize(data);
			return (int)res + " " + arg.asInt.val + " " + arg.asString;
		}

		public static int Main(string[] args)
		{
			// Set before any project is opened, because apply and markers write their added issue
			// through this cache folder.
			MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, ".markers_cache");
			var queue = (RevisionControl.WorkersQueue)RevisionControl.workersQueue;
			var master = new AppMasterClient(new AppConfig { type = AppType.ShareGUI, major_version = 1, minor_version = 0, custom_id = "BribeRo" });
			ServiceClient.Singleton.Init(master);
			// Begin's callback only reports a failed connection; WaitConnect decides whether the
			// run goes on, and Main returns 1 when it fails.
			ServiceClient.Singleton.Begin(30, "", connected => { if (!connected) Console.WriteLine("not connected"); });
			if (!ServiceClient.Singleton.WaitConnect())
				return 1;
			AppViewerMirrorClient viewer = null;
			// Polls up to 500 times, 10 ms apart (about five seconds), for a viewer among the
			// service's apps, and reads the app list under a lock on the client.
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
				// Splits at the first colon only: "apply:p.vimproj:g1:Title" gives "apply" and
				// "p.vimproj:g1:Title", which run splits again.
				var parts = call.Split(new[] { ':' }, 2);
				// run is queued rather than called, so it executes inside queue.update on this
				// thread; the loop then keeps updating every 10 ms until print sets done.
				queue.AddAnswer(() => run(master, viewer, parts[0], parts.Length > 1 ? parts[1] : null));
				while (!done.WaitOne(10))
					queue.update();
			}
			// Twenty more updates, 10 ms apart, let work queued by the last answer run before End.
			for (int i = 0; i < 20; i++, Thread.Sleep(10))
				queue.update();
			ServiceClient.Singleton.End();
			return 0;
		}

		/// <summary>
		/// The locks the GUI-style chains keep until their call's answer arrives; freeLocks cancels
		/// all of them at once.
		/// </summary>
		static readonly List<vib.ProgressAsyncInterface> held = new List<vib.ProgressAsyncInterface>();

		// a lock taken as the GUI's doLock takes it: go once it is held, or once a viewer is found holding it (the
		// job then goes on through that viewer)
		static void guiLock(AppMasterClient master, string name, string folder, Action go)
		{
			// The request's progress is added to held even when go runs through a viewer, so
			// freeLocks ends it together with the rest.
			held.Add(master.appShare.rpc.requestLock(name, MsgArg.SerializeToBytes(new MsgArg { asString = folder }),
				(prs, peer) => { if (ServiceClient.Singleton.GetApp(peer) is AppViewerMirrorClient) { prs.CancelRequest(); MainThreadActions.Add(go); } },
				prs => MainThreadActions.Add(go), (prs, peer) => { }, res => { }, null));
		}

		// the viewer that holds the project's lock (requestFindViewer), null when none does
		static void findViewer(AppMasterClient master, string folder, Action<AppViewerMirrorClient> answer)
		{
			// The project lock is asked for only to learn who holds it: either answer cancels the
			// request at once, and the request is never added to held.
			master.appShare.rpc.requestLock("rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg { asString = folder }),
				(prs, peer) => { prs.CancelRequest(); MainThreadActions.Add(() => answer(ServiceClient.Singleton.GetApp(peer) as AppViewerMirrorClient)); },
				prs => { prs.CancelRequest(); MainThreadActions.Add(() => answer(null)); }, (prs, peer) => { }, res => { }, null);
		}

		static void freeLocks()
		{
			foreach (var l in held)
				l.CancelRequest();
			held.Clear();
		}

		static void run(AppMasterClient master, AppViewerMirrorClient viewer, string call, string arg)
		{
			// The project's folder comes from the text before the first colon; move and launchcad
			// carry no project, and calls without an argument get null.
			string folder = arg != null && call != "move" && call != "launchcad" ? new vib.ProjectReference(arg.Split(':')[0]).FolderName : null;
			switch (call)
			{
				case "markers":
				{
					var a = arg.Split(':');
					// The locks nest as the GUI takes them: project, then viewer, then transfer.
					// Each is asked for only once the one before is held or passed to a viewer,
					// and the issue is added after the project lock and before the viewer lock.
					guiLock(master, "rpcLockHostProject", folder, () =>
					{
						Marker.api.OpenProject(new vib.ProjectReference(a[0]), null, false, true, false);
						Marker.api.getCache().Apply(new SMarkerOperation { code = SMarkerOperation.Code.MarkerAdd, in_marker = new SMarker { guid = a[1], title = a[2] } }, true);
						guiLock(master, "rpcLockHostViewer", folder, () => guiLock(master, "rpcLockHostTransfer", folder, () => findViewer(master, folder, found =>
						{
							// The cache is flushed only now, with the whole chain held, and the
							// locks are freed only after the viewer answers.
							Marker.api.FlushCache(null, true);
							var apiCache = new SMarkerApi { code = SMarkerApi.Code.cache_write, arg_string = SMarker.marker_session_schema_version, arg_file_size = 1 };
							found.rpc.request("rpcRequestApplyMarkerOperations4", SMarkerApi.SerializeToBytes(apiCache), null, RPC.PriorityNormal,
								(res, data) => MainThreadActions.Add(() => { freeLocks(); print("markers " + (int)res + " " + SMarkerApi.Deserialize(data).result); }));
						})));
					});
					break;
				}
				case "launchcad":
				{
					var a = arg.Split(':');
					// The CAD program and the file travel as a two-string list with a false flag.
					// The request goes to the service's share app, not to the viewer, and the int
					// in its answer is printed.
					var ma = new MsgArg { asStrings = new MsgStrings { list = new List<string> { a[0], a[1] } }, asBool = new MsgArgBool(false) };
					master.rpc.request(master.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(ma),
						(res, data) => print("launchcad " + (int)res + " " + (data != null ? MsgArg.Deserialize(data).asInt.val.ToString() : "")));
					break;
				}
				case "update":
				{
					var folderArg = MsgArg.SerializeToBytes(new MsgArg { asString = folder });
					var locks = new List<RPC.Result>();
					// Launches the viewer for the project, then asks the found viewer, or the one
					// seen at start when none is found, to update its branch. The print lists the
					// two DB lock results in arrival order, then the launch answer's int, then the
					// branch answer.
					Action<AppViewerMirrorClient> update = found => master.rpc.request(master.appShare, "rpcRequestLaunchViewer",
						MsgStrings.SerializeToBytes(new MsgStrings { list = new List<string> { "", arg } }), (resLaunch, dataLaunch) =>
						(found ?? viewer).rpc.request("rpcRequestUpdateViewerRevizionBranch", null, (res, data) => MainThreadActions.Add(() =>
						{
							freeLocks();
							print("update " + string.Join(" ", locks.Select(l => (int)l)) + " " + MsgArgInt.Deserialize(dataLaunch).val + " " + resultInfo(res, data));
						})));
					// the DB's lock, then (on a worker) the same lock again inside it; the viewer found, launched, updated
					held.Add(master.appShare.rpc.requestLock("rpcLockHostDB", folderArg, res =>
					{
						locks.Add(res);
						ThreadPool.QueueUserWorkItem(_ => held.Add(master.appShare.rpc.requestLock("rpcLockHostDB", folderArg, resDB =>
						{
							locks.Add(resDB);
							MainThreadActions.Add(() => findViewer(master, folder, update));
						})));
					}));
					break;
				}
				case "activate":
					// activate and exit are one-way actions with no answer, so they print as soon
					// as they are sent.
					viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = master.PeerID } }), viewer, false);
					print("activate sent");
					break;
				case "exit":
					viewer.rpc.action("rpcActionExit", null, viewer, false);
					print("exit sent");
					break;
				case "move":
					// The argument must be a whole number, because int.Parse throws on anything
					// else.
					viewer.rpc.request(name: "rpcRequestMoveImportToViewer", bytes: MsgArgInt.SerializeToBytes(new MsgArgInt { val = int.Parse(arg) }),
						answer: (res, data) => print("move " + resultInfo(res, data)));
					break;
				case "branch":
					viewer.rpc.request("rpcRequestUpdateViewerRevizionBranch", null, (res, data) => print("branch " + resultInfo(res, data)));
					break;
				case "apply":
				{
					var a = arg.Split(':');
					// The same issue as in markers but without locks: the project is opened, the
					// issue added, the cache flushed and the project closed, all before the viewer
					// is asked to apply.
					Marker.api.OpenProject(new vib.ProjectReference(a[0]), null, false, true, false);
					Marker.api.getCache().Apply(new SMarkerOperation { code = SMarkerOperation.Code.MarkerAdd, in_marker = new SMarker { guid = a[1], title = a[2] } }, true);
					Marker.api.FlushCache(null, true);
					Marker.api.CloseProject();	// the job's GUI process ends with it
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
					// Only the last two callbacks act. A refused lock prints its result, and the
					// progress messages drive the transfer.
					viewer.rpc.requestLock("rpcImportClashes", null, (prs, peerId) => { }, prs => { }, (prs, peerId) => { },
						res => { if (res != RPC.Result.Ok) print("clashes " + (int)res); },
						(prs, message) =>
						{
							Console.WriteLine("clashes " + message);
							// On start the batch goes out as one action, followed by an empty
							// action. Every message is written out, but only start keeps Main
							// waiting: end cancels the request and prints, and any other message
							// also prints and ends the call.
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
