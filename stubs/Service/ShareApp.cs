// Stand-in for the DorviLin service (see README): the share app, the service's own app on its router (AppType.Share).
// It connects like any app (002 ServiceClient) and answers the rpc calls the viewer and the GUI make of it: the lock
// hosts (a lock table: one queue a lock id and folder, RPC.LockHost; its holder asking again is granted), the launches
// of the viewer, the editor, the uploader (the GUI) and a CAD app (none is installed here), ValidateUNC, the viewer's
// connect switch, and the viewer's issue views for the CAD app.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using vib;

namespace DorviLin.Service
{
	public class ShareApp : AppMasterClient
	{
		/// <summary>How long a launched app has to connect.</summary>
		public static int LaunchTimeoutSec = 60;

		/// <summary>The programs the share app starts (null: none here).</summary>
		public string ViewerPath, EditorPath, UploaderPath;

		/// <summary>Asked to stop (rpcOnExitServiceAndStartViewer).</summary>
		public event Action OnExit;

		class Lock : RPC.LockHost
		{
			readonly ShareApp share;
			readonly string lockId, folder;

			public Lock(ShareApp share, string lockId, string folder)
			{
				this.share = share;
				this.lockId = lockId;
				this.folder = folder;
			}

			public override string id
			{
				get { return lockId; }
			}

			protected override void locked(AppCommon app)
			{
				share.tellLockHost(lockId, folder, app.PeerID);
			}

			protected override void unlocked(AppCommon app)
			{
				share.tellLockHost(lockId, folder, 0);
			}
		}

		readonly Dictionary<string, Lock> locks = new Dictionary<string, Lock>();
		readonly HashSet<int> connectDisabled = new HashSet<int>();

		public ShareApp()
			: base(new AppConfig { type = AppType.Share, major_version = 1, minor_version = 0, custom_id = "Service" })
		{
		}

		/// <summary>Who holds the lock of that id on the folder (peer id), 0 if none.</summary>
		public int LockHolder(string lockId, string folder)
		{
			lock (locks)
			{
				int peer;
				return holders.TryGetValue(lockId + "|" + (folder ?? "").ToLowerInvariant(), out peer) ? peer : 0;
			}
		}

		readonly Dictionary<string, int> holders = new Dictionary<string, int>();

		void tellLockHost(string lockId, string folder, int peer)
		{
			lock (locks)
			{
				if (peer == 0)
					holders.Remove(lockId + "|" + folder.ToLowerInvariant());
				else
					holders[lockId + "|" + folder.ToLowerInvariant()] = peer;
			}
			SLog.Write("Service: {0} {1}: {2}", lockId, folder, peer == 0 ? "free" : "held by " + peer);
			rpc.actionBroadcast("rpcActionLockHost", MsgStrings.SerializeToBytes(new MsgStrings
			{
				list = new List<string> { lockId, folder, peer.ToString() }
			}));
		}

		void requestLock(string lockId, AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			string folder = MsgArg.Deserialize(data).asString ?? "";
			string key = lockId + "|" + folder.ToLowerInvariant();
			Lock l;
			lock (locks)
			{
				if (!locks.TryGetValue(key, out l))
					locks.Add(key, l = new Lock(this, lockId, folder));
			}
			if (LockHolder(lockId, folder) == from.PeerID)
			{
				// its holder asks again (a job that locks the folder inside its own lock): granted while it asks
				progress.AddCancelRequestListener(() => answer(null));
				((RPC.ProgressAsync)progress).post("lock");
				return;
			}
			l.requestLock(from, () => answer(null), progress);
		}

		// the lock hosts: the task lasts as long as the lock is asked for; "lock" when held, "busy <peer>" while
		// another holds it (who is told "request_free <peer>")
		public void rpcLockHostDB(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			requestLock("LockHostDB", from, data, answer, progress);
		}

		public void rpcLockHostProject(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			requestLock("LockHostProject", from, data, answer, progress);
		}

		public void rpcLockHostViewer(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			requestLock("LockHostViewer", from, data, answer, progress);
		}

		public void rpcLockHostTransfer(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			requestLock("LockHostTransfer", from, data, answer, progress);
		}

		/// <summary>A viewer lets other apps be connected to it (or not).</summary>
		public void rpcOnEnableConnect(AppCommon from, byte[] data)
		{
			var arg = MsgArg.Deserialize(data);
			bool enable = arg.asBool == null || arg.asBool.val;
			lock (connectDisabled)
			{
				if (enable)
					connectDisabled.Remove(from.PeerID);
				else
					connectDisabled.Add(from.PeerID);
			}
		}

		/// <summary>The path in its UNC form: a local path is its full form (no mapped drives here), a UNC path itself.</summary>
		public void rpcRequestValidateUNC(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			string path = MsgArg.Deserialize(data).asString;
			string unc = path;
			try
			{
				if (!string.IsNullOrEmpty(path) && !path.StartsWith(@"\\"))
					unc = Path.GetFullPath(path);
			}
			catch (Exception ex)
			{
				SLog.Write("ValidateUNC {0}: {1}", path, ex.Message);
			}
			answer(MsgArg.SerializeToBytes(new MsgArg { asString = unc }));
		}

		/// <summary>A viewer for [bucket, file path, viewer argument]: one that has it open and lets others connect,
		/// else a new one; answers its peer id (-1: none).</summary>
		public void rpcRequestLaunchViewer(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var list = MsgStrings.Deserialize(data).list ?? new List<string>();
			string bucket = list.Count > 0 ? list[0] : "";
			string file = list.Count > 1 ? list[1] : "";
			foreach (var app in mirrors<AppViewerMirrorClient>())
			{
				bool enabled;
				lock (connectDisabled)
					enabled = !connectDisabled.Contains(app.PeerID);
				if (enabled && app.projectRef != null && string.Equals(app.projectRef.filePath, file, StringComparison.OrdinalIgnoreCase))
				{
					answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = app.PeerID }));
					return;
				}
			}
			var args = new List<string>();
			if (!string.IsNullOrEmpty(file))
				args.Add("fileToOpenUrl=" + file);
			if (!string.IsNullOrEmpty(bucket))
				args.Add("bucketName=" + bucket);
			for (int i = 2; i < list.Count; i++)
				args.Add(list[i]);
			launch(ViewerPath, args, AppType.Viewer, peer => answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = peer })));
		}

		/// <summary>The project editor (the one connected, else a new one with the argument); answers its peer id (-1: none).</summary>
		public void rpcRequestLaunchEditor(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			foreach (var app in mirrors<AppEditorMirrorClient>())
			{
				answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = app.PeerID }));
				return;
			}
			string arg = data != null ? MsgArg.Deserialize(data).asString : null;
			launch(EditorPath, string.IsNullOrEmpty(arg) ? new List<string>() : new List<string> { arg }, AppType.Editor,
				peer => answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = peer })));
		}

		/// <summary>Starts the uploader (the GUI, which the caller then asks to start uploading) and answers its peer id
		/// (-1: none started, the caller has no uploader).</summary>
		public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			launch(UploaderPath, new List<string>(), AppType.ShareGUI, peer =>
			{
				if (peer < 0)
					SLog.Write("Service: no uploader ({0})", string.IsNullOrEmpty(UploaderPath) ? "none set" : UploaderPath);
				answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = peer } }));
			});
		}

		/// <summary>Starts a CAD app ([its program, the file to open], asBool: with its window) and answers its peer id
		/// (asInt, 0: none started). No CAD app is installed here: none is started.</summary>
		public void rpcRequestLaunchCad(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			SLog.Write("Service: cannot start CAD '{0}': not installed", MsgArg.Deserialize(data).asStrings.list[0]);
			answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = 0 } }));
		}

		/// <summary>The viewer asks the CAD app to show an issue's view (vim.SMarkerApi: the issue, the clash view's flags):
		/// passed on to the CAD app connected, whose answer goes back; with none, the answer's result is -1 (no app).</summary>
		public void rpcRequestMarkerView(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			foreach (var cad in mirrors<AppCadMirrorClient>())
			{
				cad.rpc.request("rpcRequestMarkerView", data, null, RPC.PriorityNormal, (res, reply) =>
					answer(res == RPC.Result.Ok ? reply : vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { result = -1 })));
				return;
			}
			SLog.Write("Service: marker view: no CAD app connected");
			answer(vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { result = -1 }));
		}

		/// <summary>The working folder moved: the service stops and the viewer is started again.</summary>
		public void rpcOnExitServiceAndStartViewer(AppCommon from, byte[] data)
		{
			launch(ViewerPath, new List<string>(), AppType.Viewer, peer => { }, false);
			var ev = OnExit;
			if (ev != null)
				ev();
		}

		List<T> mirrors<T>() where T : AppMirrorClient
		{
			var list = new List<T>();
			lock (ServiceClient.Singleton)
				foreach (var app in ServiceClient.Singleton.apps)
					if (app is T && ((T)app).IsConnected)
						list.Add((T)app);
			return list;
		}

		/// <summary>Starts the program (Mono runs a .exe) and, if asked, waits for a new app of that type to connect:
		/// then answer(its peer id), else answer(-1). Runs on a thread of its own (the caller is the link's reader).</summary>
		void launch(string path, List<string> args, AppType type, Action<int> answer, bool wait = true)
		{
			var before = new HashSet<int>();
			foreach (var app in mirrors<AppMirrorClient>())
				before.Add(app.PeerID);
			new Thread(() =>
			{
				int peer = -1;
				try
				{
					if (string.IsNullOrEmpty(path) || !File.Exists(path))
					{
						SLog.Write("Service: cannot start {0}: '{1}' not found", type, path);
					}
					else
					{
						var argLine = string.Join(" ", args.ConvertAll(a => "\"" + a.Replace("\"", "\\\"") + "\""));
						var mono = Path.DirectorySeparatorChar == '/' && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
						var psi = new ProcessStartInfo(mono ? "mono" : path, mono ? "\"" + path + "\" " + argLine : argLine)
						{
							UseShellExecute = false,
							WorkingDirectory = Path.GetDirectoryName(path)
						};
						Process.Start(psi);
						SLog.Write("Service: started {0}: {1} {2}", type, path, argLine);
						for (int i = 0; wait && peer < 0 && i < LaunchTimeoutSec * 10; i++)
						{
							Thread.Sleep(100);
							foreach (var app in mirrors<AppMirrorClient>())
								if (app.config != null && app.config.type == type && !before.Contains(app.PeerID))
									peer = app.PeerID;
						}
					}
				}
				catch (Exception ex)
				{
					SLog.Error("{0}", ex.ToString());
				}
				answer(peer);
			}) { IsBackground = true }.Start();
		}
	}
}
