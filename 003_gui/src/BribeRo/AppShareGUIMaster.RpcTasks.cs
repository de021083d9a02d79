/*
 * Serves the RPC requests and tasks that the service and peer apps send to this GUI process. Each
 * handler deserializes its byte payload, usually queues the work onto the main thread through
 * MainThreadActions or the WPF dispatcher, and ends by calling the answer delegate with a
 * serialized result, sometimes followed by App.OpAppExit. The export requests all pass to
 * requestExport with a chosen ExportType. The upload, sync and download tasks wrap
 * revision-control or web calls and report through UpdaterArgs, ResultInfo or DownloaderArgs. The
 * nested ImportTask runs a scheduled import as a chain of callbacks: update the project, launch a
 * CAD, wait for its scene, export, import through a hidden editor, move the result to a viewer,
 * optionally commit, then end.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using vib;
using vib.db;
using vim;
// using vim.Desktop; (no 002 file declares vim.Desktop; nothing here needs it)

namespace BribeRo
{
	public partial class AppShareGUIMaster : AppMasterClient
	{
		/// <summary>
		/// Payload order matters: the int is the CAD peer id, the UInt64 is a window handle passed
		/// on as an IntPtr, and the bool selects a Link export (true) or a User export (false). A
		/// strings list, when present, must hold at least [bucket, project file path].
		/// </summary>
		public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			try
			{
				MsgArg pars = MsgArg.Deserialize(data);
				int cad_id = pars.asInt.val;
				ulong module_handle = pars.asUInt64.val;
				ExportType exportType = pars.asBool.val ? ExportType.Link : ExportType.User;

				// The cast yields null when the peer is not a CAD mirror client, and requestExport
				// receives that null as is.
				AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(cad_id) as AppCadMirrorClient;
				ProjectReference projectReference = null;

				if (pars.asStrings != null)
				{
					projectReference = new ProjectReference(pars.asStrings.list[0], pars.asStrings.list[1], null);
				}

				requestExport(appCad, (IntPtr)module_handle, exportType, projectReference, answer);
			}
			catch (Exception ex)
			{
				// Any failure while decoding or starting the export still answers the caller with
				// null before the process exits with -1, so the requester is not left waiting.
				SLog.Write(ex.ToString());
				answer(null);
				App.OpAppExit(-1);
			}
		}

		/// <summary>
		/// Takes the same [cad peer id, window handle] payload as rpcRequestExport, but always runs
		/// a Link export with no project reference.
		/// </summary>
		public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			try
			{
				MsgArg pars = MsgArg.Deserialize(data);
				int cad_id = pars.asInt.val;
				ulong module_handle = pars.asUInt64.val;

				AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(cad_id) as AppCadMirrorClient;
				requestExport(appCad, (IntPtr)module_handle, ExportType.Link, null, answer);
			}
			catch (Exception ex)
			{
				SLog.Write(ex.ToString());
				answer(null);
				App.OpAppExit(-1);
			}
		}

		/// <summary>
		/// Works like rpcRequestProjectLink except that the export type is Clashes.
		/// </summary>
		public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			try
			{
				MsgArg pars = MsgArg.Deserialize(data);
				int cad_id = pars.asInt.val;
				ulong module_handle = pars.asUInt64.val;

				AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(cad_id) as AppCadMirrorClient;
				requestExport(appCad, (IntPtr)module_handle, ExportType.Clashes, null, answer);
			}
			catch (Exception ex)
			{
				SLog.Write(ex.ToString());
				answer(null);
				App.OpAppExit(-1);
			}
		}

		/// <summary>
		/// Asks requestExport for a Markers export; the payload and the failure path match the
		/// other export requests.
		/// </summary>
		public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			try
			{
				MsgArg pars = MsgArg.Deserialize(data);
				int cad_id = pars.asInt.val;
				ulong module_handle = pars.asUInt64.val;

				AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(cad_id) as AppCadMirrorClient;
				requestExport(appCad, (IntPtr)module_handle, ExportType.Markers, null, answer);
			}
			catch (Exception ex)
			{
				SLog.Write(ex.ToString());
				answer(null);
				App.OpAppExit(-1);
			}
		}

		// a scheduled export (the CAD's "export at night"): [cad peer id, window handle] as rpcRequestExportClashes
		public void rpcRequestExportNight(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			try
			{
				MsgArg pars = MsgArg.Deserialize(data);
				AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(pars.asInt.val) as AppCadMirrorClient;
				requestExport(appCad, (IntPtr)pars.asUInt64.val, ExportType.Night, null, answer);
			}
			catch (Exception ex)
			{
				SLog.Write(ex.ToString());
				answer(null);
				App.OpAppExit(-1);
			}
		}

		// the tasks the service runs in this GUI (RPC finds them by name and task form): the viewer's edit (gui_edit),
		// an import of a model file (ExportArgs), a viewer's update and a project's conversion to local; each answers
		// [result, info] (resInfoToMsgArg)
		public void rpcTaskEdit(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			RequestEdit(data, answer, progress);
		}

		/// <summary>
		/// The reply is [result, info] from resInfoToMsgArg. An RPC-level failure replaces the
		/// task's own info with an Error whose text is "rpc error " followed by the RPC result.
		/// </summary>
		public void rpcTaskExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			RequestExport(data, (rpcRes, resInfo, custom) => answer(resInfoToMsgArg(rpcRes != RPC.Result.Ok ? new ResultInfo(amazon.lib.Result.Error, "rpc error " + rpcRes) : resInfo)), (RPC.ProgressAsync)progress);
		}

		/// <summary>
		/// Both project tasks run on the main thread and take projectAnswer as their completion, so
		/// the opened project and its lock are released before the reply goes out.
		/// </summary>
		public void rpcTaskUpdateViewer(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			MainThreadActions.Add(() => updateViewer(projectReferenceOf(data), projectAnswer(answer)));
		}

		public void rpcTaskConvertToLocal(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			MainThreadActions.Add(() => convertProjectDB2Local(projectReferenceOf(data), null, projectAnswer(answer)));
		}

		// [bucket, project file path], as the viewer's project is told (MsgStrings)
		static ProjectReference projectReferenceOf(byte[] data)
		{
			List<string> list = MsgStrings.Deserialize(data).list;
			return new ProjectReference(list[0], list[1], null);
		}

		// the job's end: the project and its lock are let go, [result, info] answered
		Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> projectAnswer(Action<byte[]> answer)
		{
			// The project and the lock progress may each be null, for example when no project was
			// opened; only the non-null ones are released, and both are released before the answer
			// is sent.
			return (rpcRes, resInfo, lockProgress, project) =>
			{
				if (project != null)
					project.Dispose();
				if (lockProgress != null)
					lockProgress.CancelRequest();
				answer(resInfoToMsgArg(rpcRes != RPC.Result.Ok ? new ResultInfo(amazon.lib.Result.Error, "rpc error " + rpcRes) : resInfo));
			};
		}

		/// <summary>
		/// Packs a ResultInfo into a MsgArg, with the result enum as the integer in asInt and the
		/// info text in asString. This is the [result, info] reply that the task handlers send.
		/// </summary>
		byte[] resInfoToMsgArg(ResultInfo resInfo)
		{
			MsgArg ma = new MsgArg();
			ma.asInt = new MsgArgInt();
			ma.asInt.val = (int)resInfo.res;
			ma.asString = resInfo.info;
			return MsgArg.SerializeToBytes(ma);
		}

		public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
		{
			MainThreadActions.Add(delegate ()
			{
				// Does nothing when no scheduler is running, for example before
				// rpcRequestImportShedule has created one or after it has exited.
				ImportSheduler sheduler = importSheduler;
				if (sheduler != null)
					sheduler.Activate();
			});
		}

		public void rpcRequestImportShedule(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// doExit is the only way out of scheduling. It clears the scheduler, sends the pending
			// answer and exits with 0, always on the main thread, so this request is answered only
			// when scheduling ends, not when it starts.
			Action doExit = delegate ()
			{
				MainThreadActions.Add(delegate ()
				{
					importSheduler = null;
					answer(null);
					App.OpAppExit(0);
				});
			};

			// Only appShare may start scheduling, and only once. A second request, or a request
			// from another peer, makes this process answer and exit straight away.
			if (from != appShare || importSheduler != null)
			{
				doExit();
				return;
			}

			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				try
				{
					active = true;

					(Application.Current as App).HostStartup("gui_shedule", true, true);

					SLog.Write("Start ImportSheduler");
					// The scheduler gets doExit as its end callback, so finishing the schedule
					// answers this request and exits. A throw while starting takes the same path.
					importSheduler = new ImportSheduler(this, () => doExit());
					importSheduler.Begin();
				}
				catch (Exception ex)
				{
					SLog.Write(ex.ToString());
					doExit();
				}
			}));
		}

		/// <summary>
		/// Runs one import task at once instead of going through the scheduler. It needs a restored
		/// user and a service connection, and exits with 0 if either is missing. It uses the first
		/// CAD scene of the local project, so that project must hold at least one.
		/// </summary>
		public void ImportSheduleDebug()
		{
			active = true;
			(Application.Current as App).HostStartup("gui_shedule_debug", true, true);

			if (!usr.Restore())
			{
				App.OpAppExit(0);
				return;
			}

			if (!ServiceClient.Singleton.WaitConnect())
			{
				App.OpAppExit(0);
				return;
			}

			Project project = Project.Open(ProjectReference.MakeFilePath("local"), null, false, false);
			List<Project.Cad> cads = project.Prj4_GetCads(null);
			Project.Cad cad = cads[0];

			// The task is defined as due now for that scene, and its end callback exits the
			// process with 0.
			ImportTaskDefine taskDefine = new ImportTaskDefine(DateTime.Now, cad);
			ImportTask task = new ImportTask(this, () => App.OpAppExit(0));
			task.Begin(taskDefine);
		}

		public void rpcTaskUploaderUpload(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			// Runs on the main thread, and every path answers with a serialized ResultInfo:
			// NotRestoredTicket when the ticket is missing, ExceptionError on a throw, and
			// otherwise the upload's own result.
			MainThreadActions.Add(delegate ()
			{
				UpdaterArgs updaterArgs;
				RevisionControl.CreateProjectParams prms;
				try
				{
					// rfUser the CURRENT REFRESH token,current uuser must be signed
					if (!App.ShareGUI.usr.Restore())
					{
						SLog.Write("UploaderUpload. Not Restored ticket");
						answer(ResultInfo.SerializeToBytes(new ResultInfo(amazon.lib.Result.NotRestoredTicket, "Not Restored ticket", (Exception)null)));
						return;
					}

					updaterArgs = UpdaterArgs.Deserialize(data);
									
					// The cr_ fields of UpdaterArgs describe the project that the upload creates:
					// its name, its license (role is cast from an int), cloud or shared-location
					// storage, and whether the full scene is included.
					prms = new RevisionControl.CreateProjectParams
					{
						name = updaterArgs.cr_name,
						license = new UserInfo.License
						{
							id = updaterArgs.cr_lic_id,
							name = updaterArgs.cr_lic_name,
							role = (UserInfo.UserRole)updaterArgs.cr_lic_role,
							region = updaterArgs.cr_lic_region,
							frozen = updaterArgs.cr_lic_frozen
						},
						is_cloud = updaterArgs.cr_is_cloud,
						shared_location_path = updaterArgs.cr_shared_location_path,
						is_full_scene = updaterArgs.cr_is_full_scene,
					};

					Project project = RevisionControl.OpenProject(new ProjectReference(null, ProjectReference.MakeFilePath(updaterArgs.folder), null), false);

					project.Prj4_selectViewerRevision();

					RevisionControl.Prj4_RequestUploadProject(prms, project,
					 delegate (ResultInfo resInfo, Project prj)
					 {
						 // Exactly one project is disposed here: the one the upload hands back, or
						 // else the one opened above.
						 if (prj != null)
							 prj.Dispose();
						 else
							 project.Dispose();
						 answer(ResultInfo.SerializeToBytes(resInfo));
					 },
					 progress, false/*today*/);
				}
				catch (Exception ex)
				{
					SLog.Write(ex.ToString());
					answer(ResultInfo.SerializeToBytes(new ResultInfo(amazon.lib.Result.ExceptionError, null, ex)));
				}				
			});
		}

		public void rpcTaskUploaderSync(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			// Replies are always UpdaterArgs carrying result and result_info, unlike the upload
			// task, which answers a bare ResultInfo, so the peer must decode each task's reply
			// with the matching type.
			MainThreadActions.Add(delegate ()
			{
				try
				{
					// rfUser the CURRENT REFRESH token,current uuser must be signed
					if (!App.ShareGUI.usr.Restore())
					{
						SLog.Write("UploaderSync. Not Restored ticket");
						answer(UpdaterArgs.SerializeToBytes(
							new UpdaterArgs 
							{ 
								result = (int)amazon.lib.Result.NotRestoredTicket, 
								result_info = "Not Restored ticket" 
							}));
						return;
					}

					UpdaterArgs arg = UpdaterArgs.Deserialize(data);

					ProjectReference projectReference = new ProjectReference(arg.bucket, ProjectReference.MakeFilePath(arg.folder), arg.shared_location_path);

					Project project = null;
					// A project is opened here only when a folder is named and update_only is
					// false; otherwise SyncV4 gets null and works from projectReference alone.
					if (!String.IsNullOrEmpty(arg.folder) && !arg.update_only)
					{
						project = RevisionControl.OpenProject(projectReference, false);
						if (project != null && project.IsFolderStorage)
						{
							project.Prj4_selectViewerRevision();
						}
					}

					// SyncV4 targets arg.revision. The reply echoes the bucket, takes folder and
					// shared location from the project opened here when there is one and otherwise
					// from the project the sync returns, and disposes the one it reported from.
					RevisionControl.SyncV4(project, projectReference, arg.revision, false,
						delegate (Project prj, ResultInfo resInfo, bool updated)
						{
							UpdaterArgs resArg = new UpdaterArgs() { result = (int)resInfo.res, result_info = resInfo.info };
							resArg.bucket = arg.bucket;
							if (project != null)
							{
								resArg.folder = project.GetProjectReference().FolderName;
								resArg.shared_location_path = project.GetProjectReference().LocalStoragePath;
								project.Dispose();
							}
							else if (prj != null)
							{
								resArg.folder = prj.GetProjectReference().FolderName;
								resArg.shared_location_path = prj.GetProjectReference().LocalStoragePath;
								prj.Dispose();
							}
							answer(UpdaterArgs.SerializeToBytes(resArg));
						},
						progress, true);
				}
				catch (Exception ex)
				{
					SLog.Write(ex.ToString());
					answer(UpdaterArgs.SerializeToBytes(
						new UpdaterArgs { result = (int)amazon.lib.Result.ExceptionError, result_info = ex.ToString() }));
				}
			});
		}

		public void rpcTaskDownload(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			// Runs on the main thread and needs a restored user ticket. Without one it answers a
			// ResultInfo with NotRestoredTicket before any download starts.
			MainThreadActions.Add(delegate ()
			{
				try
				{
					if (!App.ShareGUI.usr.Restore())
					{
						SLog.Write("UploaderSync. Not Restored ticket");
						answer(ResultInfo.SerializeToBytes(new ResultInfo(amazon.lib.Result.NotRestoredTicket, "Not Restored ticket", (Exception)null)));
						return;
					}

					DownloaderArgs downloaderArgs = DownloaderArgs.Deserialize(data);

					string url = downloaderArgs.url;
					string filename = downloaderArgs.filename;
					int timeout = downloaderArgs.timeout;

					// doAnswer turns the download's result and name/value collection into
					// DownloaderArgs. Entry i of the collection becomes names[i] and values[i], so
					// a collection with two entries gives two-item lists in the same order. A null
					// collection leaves both lists null.
					Action<ResultInfo, System.Collections.Specialized.NameValueCollection, bool> doAnswer = new Action<ResultInfo, System.Collections.Specialized.NameValueCollection, bool>((ResultInfo resInfo, System.Collections.Specialized.NameValueCollection coll, bool sync) =>
					{
						DownloaderArgs ar = new DownloaderArgs { result = (int)resInfo.res, result_info = resInfo.info };

						if (coll != null)
						{
							ar.names = new List<string>();
							ar.values = new List<string>();

							int cnt = coll.Count;
							for (int i = 0; i < cnt; i++)
							{
								ar.names.Add(coll.GetKey(i));
								ar.values.Add(coll.Get(i));
							}
						}
						answer(DownloaderArgs.SerializeToBytes(ar));
					}
					);

					// Timeout, attempt count and priority all come from the request, and reporting
					// is left to doAnswer.
					Web.DownloadFileTry(url, filename, timeout, doAnswer, progress, downloaderArgs.numAttemps, downloaderArgs.priority);
				}
				catch (Exception ex)
				{
					SLog.Write(ex.ToString());
					answer(DownloaderArgs.SerializeToBytes(new DownloaderArgs { result = (int)amazon.lib.Result.ExceptionError, result_info = ex.ToString() }));
				}
			});
		}

		public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// The requesting peer becomes the host viewer, and this process lives only as long as
			// that viewer: its disconnect exits the process with -1.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				try
				{
					active = true;

					// start splash window
					//
					(Application.Current as App).HostStartup("gui_uploader");

					uploader_viewer_app = from;

					SLog.Write("Start Uploader");
					OnAppDisconnected += delegate (AppClient app)
					{
						if (app == uploader_viewer_app)
						{
							MainThreadActions.Add(delegate () {
								SLog.Write("Uploader: Host Viewer ended");
								App.OpAppExit(-1);
							});
						}
					};


					answer(null);

					// Covers a viewer that is already gone at this point, since the handler above
					// only reacts to disconnects that come later.
					if (!uploader_viewer_app.IsConnected)
					{
						App.OpAppExit(-1);
					}
				}
				catch(Exception ex)
				{
					SLog.Write(ex.ToString());
					answer(null);
					App.OpAppExit(-1);
				}
			}));
		}

		public void rpcRequestUploaderStop(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// The answer goes out before the exit is queued, so the caller gets its reply before
			// the process ends.
			answer(null);
			MainThreadActions.Add(delegate ()
			{
				App.OpAppExit(-1);
			});
		}


		// Import IMPORT import
		public partial class ImportTask
		{
			/// <summary>
			/// THIS is the owning master, whose rpc and appShare the steps use to reach the
			/// service. ended is the callback handed in by the creator; in ImportSheduleDebug it
			/// exits the process.
			/// </summary>
			AppShareGUIMaster THIS;
			Action ended;

			public ImportTaskDefine taskDefine;

			/// <summary>
			/// Each stage time is measured from timeStartSubTask, which only the update, CAD
			/// launch, editor launch and viewer move steps reset. So export_time runs from the CAD
			/// launch and includes scene loading, convert_time runs from the editor launch, and
			/// commit_time runs from the move to the viewer.
			/// </summary>
			DateTime timeStartSubTask;
			TimeSpan update_time;
			TimeSpan export_time;
			TimeSpan convert_time;
			TimeSpan commit_time;

			/// <summary>
			/// lockDBProgress is the lock progress handed back by the update step. project and
			/// cadScene are set once the update finds the scheduled scene, and appCad is set once
			/// the CAD launches.
			/// </summary>
			vib.ProgressAsyncInterface lockDBProgress = null;
			vib.Project project = null;
			vib.Project.Cad cadScene = null;

			AppCadMirrorClient appCad = null;

			ProgressAsyncBase exportProgress = null;
			ProgressAsyncBase commitProgress = null;

			/// <summary>
			/// Copies of the export parameters and CAD id used by this run, set in doExport and
			/// doLaunchCad.
			/// </summary>
			vim.ExportParams stat_export_params;
			string stat_cad_id;

			/// <summary>
			/// Names the step in progress; each do-step sets it on entry.
			/// </summary>
			State state;

			/// <summary>
			/// progress_interval is the share of the bar each stage takes. With commit the bar is
			/// split in thirds (export from 0, import from 0.33, commit from 0.66); without commit
			/// it is split in halves (export from 0, import from 0.5).
			/// </summary>
			void startNightWindow(vib.ProgressAsyncBase progressa)
			{
				// run 
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
					NightWindow nightWindow = new NightWindow();
					nightWindow.Init(this);
					nightWindow.show_progress(progressa);
					progress_interval = taskDefine.commit ? 0.33f : 0.5f;
					nightWindow.set_progress(0.0f, progress_interval);
					nightWindow.Show();
				}
				));
			}

			void stopNightWindow()
			{
				// The window is checked again inside the dispatcher call because it may already be
				// gone by the time that call runs.
				if (App.THIS.nightWindow != null)
				{
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
						if (App.THIS.nightWindow != null)
							App.THIS.nightWindow.Close();
					}
					));
				}
			}


			// закрыть cad
			void closeCad()
			{
				// Closing goes through appShare with the CAD's PeerID rather than to the CAD
				// itself, and appCad is cleared so later calls do nothing.
				if (appCad != null && appCad.IsConnected)
				{
					// попросить его закрыть c.WasExited==true  && c.IsConnected==true
					THIS.rpc.action("rpcActionCloseCad", MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = appCad.PeerID } }), THIS.appShare);

					appCad = null;
				}

			}

			// commit
			void doCommit(AppViewerMirrorClient viewer)
			{
				SLog.Write("TaskImport: Commit: {0}", DateTime.Now);
				state = State.commit;

				// Commits only when no viewer came back, the project is not local and the task
				// asks for a commit; otherwise the task ends Ok at once. The commit is a SyncV4
				// with revision -1 that shares commitProgress with the night window's bar.
				if (viewer == null && !project.IsLocal && taskDefine.commit == true)
				{
					project.Prj4_selectViewerRevision();

					commitProgress = new vib.ProgressAsync(delegate (vib.ProgressAsyncInterface progress)
					{
					}, false);

					if (App.THIS.nightWindow != null)
					{
						App.THIS.nightWindow.show_progress(commitProgress);
						App.THIS.nightWindow.set_progress(2.0f * progress_interval, progress_interval);
					}

					amazon.lib.RevisionControl.SyncV4(project,
						project.GetProjectReference(), -1 /*rev*/, false,
						delegate (vib.Project resProject, amazon.lib.ResultInfo resultInfo, bool updated)
						{
							MainThreadActions.Add(delegate ()
							{

								if (isEnded())
									return;

								commit_time = DateTime.Now - timeStartSubTask;

								commitProgress = null;

								if (!resultInfo.IsOk)
								{
									doEnd(DorviLin.RPC.Result.ErrorIgnored, resultInfo);
									return;
								}

								// After a successful sync the viewer revision branch is updated
								// before the task ends Ok. A failed sync ends the task with that
								// sync's result instead.
								project.Prj4_updateViewerRevizionBranch(false);

								doEnd(DorviLin.RPC.Result.ErrorIgnored, amazon.lib.ResultInfo.Ok);
							});
						},
						commitProgress, true);
				}
				else
				{
					commit_time = DateTime.Now - timeStartSubTask;
					doEnd(DorviLin.RPC.Result.ErrorIgnored, amazon.lib.ResultInfo.Ok);
				}

			}

			// move to viewer
			void doMoveToViewer()
			{
				SLog.Write("TaskImport: MoveToViewer: {0}", DateTime.Now);

				// The export and import progress is dropped here because those stages are done.
				// The viewer move is timed from now, and the viewer it returns, if any, decides in
				// doCommit whether to commit.
				exportProgress = null;

				timeStartSubTask = DateTime.Now;
				state = State.move_to_viewer;

				// запускаем viewer
				//
				THIS.moveImportToViewer(project, delegate (amazon.lib.ResultInfo res, AppViewerMirrorClient viewer)
				{
					vim.MainThreadActions.Add(delegate ()
					{
						if (isEnded())
							return;

						if (!res.IsOk)
						{
							doEnd(DorviLin.RPC.Result.ErrorIgnored, res);
							return;
						}

						doCommit(viewer);
					});
				});
			}


			// do export
			void doImport(DorviLin.AppCommon appEditor, vim.ExportArgs exportArgs)
			{
				SLog.Write("TaskImport: Import: {0}", DateTime.Now);

				// The editor's rpcImport task gets the same ExportArgs the CAD exported with and
				// shares exportProgress, so cancelling that progress covers both the export and
				// the import.
				state = State.import;

				if (App.THIS.nightWindow != null)
					App.THIS.nightWindow.set_progress(progress_interval, progress_interval);

				// SHOW PROGRESS
				// 
				appEditor.rpc.task("rpcImport", vim.ExportArgs.SerializeToBytes(exportArgs), new Action<DorviLin.RPC.Result, byte[]>(
					(DorviLin.RPC.Result res_import, byte[] data_import) =>
					{
						vim.MainThreadActions.Add(delegate ()
						{
							if (isEnded())
								return;

							convert_time = DateTime.Now - timeStartSubTask;

							// Here only ErrorIgnored is treated as an answer to decode. Any other
							// RPC result ends the task with that result.
							if (res_import != DorviLin.RPC.Result.ErrorIgnored)
							{
								// editor die!
								doEnd(res_import, amazon.lib.ResultInfo.Ok);
								return;
							}

							vim.ExportArgs r = vim.ExportArgs.Deserialize(data_import);
							// A nonzero res ends the task: as Cancel when exportProgress was
							// cancelled, and otherwise with an Ok info carrying the editor's error
							// message. Only a res of 0 moves on to the viewer.
							if (r.res != 0)
							{
								if (exportProgress.isCancelRequest())
								{
									doEnd(DorviLin.RPC.Result.ErrorIgnored, new amazon.lib.ResultInfo(amazon.lib.Result.Cancel), r.error_message);
									return;
								}

								doEnd(DorviLin.RPC.Result.ErrorIgnored, amazon.lib.ResultInfo.Ok, r.error_message);
								return;
							}

							doMoveToViewer();
						});
					}), exportProgress);
			}

			/// <summary>
			/// The editor is requested through appShare with "-hide". The pid in the reply is used
			/// as the editor's peer id for doImport, and 0 ends the task after closing the CAD.
			/// </summary>
			void doLaunchEditor(vim.ExportArgs exportArgs)
			{
				SLog.Write("TaskImport: LaunchEditor: {0}", DateTime.Now);
				timeStartSubTask = DateTime.Now;
				state = State.launch_editor;

				// run editor
				THIS.rpc.request(THIS.appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg
				{
					asString = "-hide"
				}), new Action<DorviLin.RPC.Result, byte[]>(
					(DorviLin.RPC.Result res, byte[] data) =>
					{
						MainThreadActions.Add(delegate ()
						{
							if (isEnded())
								return;

							if (res != DorviLin.RPC.Result.ErrorIgnored)
							{
								// editor die!
								closeCad();

								doEnd(DorviLin.RPC.Result.ErrorIgnored, amazon.lib.ResultInfo.Ok);
								return;
							}

							MsgArg editorRes = MsgArg.Deserialize(data);
							int pid = editorRes.asInt.val;

							if (pid == 0)
							{
								// editor die!
								closeCad();

								doEnd(DorviLin.RPC.Result.ErrorIgnored, amazon.lib.ResultInfo.Ok);
								return;
							}


							doImport(DorviLin.AppCommon.ByPeerID(pid), exportArgs);
						});
					}));
			}

			// do exporting
			void doExport()
			{
				SLog.Write("TaskImport: Export: {0}", DateTime.Now);
				state = State.export;

				// A new progress is made for each run and shared with the night window and later
				// with the editor import; doMoveToViewer drops it again.
				exportProgress = new DorviLin.RPC.ProgressAsync(null, true);

				// The args name the project folder, the current revision, the scene's CAD id and
				// its stored export parameters, and mark the run as night. doLaunchEditor passes
				// the same object on.
				vim.ExportArgs exportArgs = new vim.ExportArgs
				{
					project_folder_name = project.GetProjectReference().FolderName,
					project_revision_id = project.currentProjectRev.id,
					document_cad_id = cadScene.id,
					export_params = cadScene.import_local.export_params,
					is_night = true,
				};

				stat_export_params = cadScene.import_local.export_params;


				// show progress exporter
				//
				startNightWindow(exportProgress);



				appCad.rpc.task("rpcExport",
					vim.ExportArgs.SerializeToBytes(exportArgs), new Action<DorviLin.RPC.Result, byte[]>(
					delegate (DorviLin.RPC.Result res, byte[] data)
					{
						vim.MainThreadActions.Add(delegate ()
						{
							if (isEnded())
								return;

							export_time = DateTime.Now - timeStartSubTask;
							// The CAD is closed on every outcome of the export, before the results
							// are checked.
							closeCad();

							if (res != DorviLin.RPC.Result.ErrorIgnored)
							{
								doEnd(res, amazon.lib.ResultInfo.Ok);
								return;
							}

							if (data == null)
							{
								doEnd(DorviLin.RPC.Result.ErrorIgnored,
									new amazon.lib.ResultInfo(amazon.lib.Result.NullResults),
									"exporter return data == null");
								return;
							}

							vim.ExportArgs v = vim.ExportArgs.Deserialize(data);
							// A nonzero res ends the task: as Cancel if the progress was
							// cancelled, and otherwise with the exporter's own code cast to the
							// result enum, together with its message.
							if (v.res != 0)
							{
								if (exportProgress.isCancelRequest())
								{
									doEnd(DorviLin.RPC.Result.ErrorIgnored, new amazon.lib.ResultInfo(amazon.lib.Result.Cancel), v.error_message);
									return;
								}
								doEnd(DorviLin.RPC.Result.ErrorIgnored, new amazon.lib.ResultInfo((amazon.lib.Result)v.res, v.error_message), v.error_message);
								return;
							}

							doLaunchEditor(exportArgs);
						});
					}), exportProgress);
			}

			/// <summary>
			/// Polls once a second until the CAD's active document equals the scene's file path,
			/// ignoring case, and then creates the import branch and exports. It gives up after 60
			/// minutes or when the CAD disconnects, and stops at once if the task has ended.
			/// </summary>
			void doLoadingCad()
			{
				SLog.Write("TaskImport: LoadingCad: {0}", DateTime.Now);
				DateTime timeStart = DateTime.Now;
				while (true)
				{
					// The lock serializes each check against doUpdate's callback, which takes the
					// same lock.
					lock (this)
					{
						//EVVIREL-1003 Endless loading scene screen on crash cad
						//
						if (isEnded())
							break;

						if (String.Equals(appCad.documentActive, cadScene.import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase))
						{
							if (!doCreateBranch(project))
							{
								amazon.lib.ResultInfo resInfo_ =
									new amazon.lib.ResultInfo(amazon.lib.Result.BeginBranchError, "Not create import branch", null);
								doEnd(DorviLin.RPC.Result.ErrorIgnored, resInfo_);
								break;
							}

							doExport();
							break;
						}

						if (DateTime.Now - timeStart > TimeSpan.FromMinutes(60))
						{
							amazon.lib.ResultInfo resInfo =
								new amazon.lib.ResultInfo(amazon.lib.Result.ExceptionError, "Timeout Cad loading scene");
							doEnd(DorviLin.RPC.Result.ErrorIgnored, resInfo);
							break;
						}

						// rev.4.1.10081 Task import: may be cad crash after last command, need process it
						if (!appCad.IsConnected)
						{
							amazon.lib.ResultInfo resInfo =
								new amazon.lib.ResultInfo(amazon.lib.Result.ExceptionError, "Cad ended on open scene");
							doEnd(DorviLin.RPC.Result.ErrorIgnored, resInfo);
							break;
						}
					}

					// The sleep is outside the lock, so other holders of the lock can run between
					// checks.
					Thread.Sleep(1000);
				}
			}

			void doLaunchCad()
			{
				SLog.Write("TaskImport: LaunchCad: {0}", DateTime.Now);
				timeStartSubTask = DateTime.Now;
				state = State.launch_cad;

				stat_cad_id = cadScene.import_local.cad_id;
				// The CAD's install location is read from the "Location" value under a per-CAD
				// registry key in HKEY_LOCAL_MACHINE, keyed by the scene's cad_id. A missing value
				// ends the task before anything is launched.
				string name = @"Software\Daltalia LLC\Evvirel4\CADs\" + cadScene.import_local.cad_id;
				string cadPath = DorviLin.Utils.RegGetString(DorviLin.Utils.HKEY_LOCAL_MACHINE, name, "Location");
				if (String.IsNullOrEmpty(cadPath))
				{
					doEnd(DorviLin.RPC.Result.ErrorIgnored,
						new amazon.lib.ResultInfo(
							amazon.lib.Result.ExceptionError, String.Format("Location {0} not found", cadScene.import_local.cad_id), null));
					return;
				}

				// The launch request is [cad executable path, scene file path] plus a bool for
				// showing the CAD's UI. The pid in the reply, if nonzero, identifies the launched
				// CAD peer.
				MsgArg ma = new MsgArg();
				ma.asStrings = new MsgStrings();
				ma.asStrings.list = new List<string>(2);
				ma.asStrings.list.Add(cadPath);
				ma.asStrings.list.Add(cadScene.import_local.cad_file_path);

				ma.asBool = (taskDefine.isShowCadUI) == true ? new MsgArgBool(true) : new MsgArgBool(false);

				THIS.rpc.request(THIS.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(ma),
					delegate (DorviLin.RPC.Result res, byte[] data)
					{
						MainThreadActions.Add(delegate ()
						{
							if (isEnded())
								return;

							// A failed request or a pid of 0 ends the task with an Ok info, the
							// same as for the editor launch.
							if (res != DorviLin.RPC.Result.ErrorIgnored)
							{
								doEnd(DorviLin.RPC.Result.ErrorIgnored, amazon.lib.ResultInfo.Ok);
								return;
							}

							MsgArg r = MsgArg.Deserialize(data);
							int pid = r.asInt.val;

							if (pid == 0)
							{
								doEnd(DorviLin.RPC.Result.ErrorIgnored, amazon.lib.ResultInfo.Ok);
								return;
							}

							appCad = ServiceClient.Singleton.GetApp(pid) as AppCadMirrorClient;
							doLoadingCad();
						});
					});
			}

			// doUpdate
			void doUpdate()
			{
				SLog.Write("TaskImport: Update: {0}", DateTime.Now);

				// The project reference is built from the task's bucket and folder.
				// tryConvert2to4AndSync runs with the Night export type and hands back the RPC
				// result, the result info, the lock progress and the project.
				ProjectReference projectReference = new ProjectReference(taskDefine.bucketName, ProjectReference.MakeFilePath(taskDefine.folderName), null);

				timeStartSubTask = DateTime.Now;
				state = State.update;

				THIS.tryConvert2to4AndSync(projectReference, true,
					ExportType.Night,
					(DorviLin.RPC.Result rpcRes, amazon.lib.ResultInfo resInfo, ProgressAsyncInterface lockProgress, Project prj)
					=>
					{
						vim.MainThreadActions.Add(delegate ()
						{
							lock (this)
							{

								//EVVIREL-1003 Endless loading scene screen on crash cad
								//
								if (isEnded())
									return;

								update_time = DateTime.Now - timeStartSubTask;

								// The lock progress is stored before the null check, so the task
								// keeps it even when no project comes back.
								lockDBProgress = lockProgress;

								// закрыли проект
								if (prj == null)
								{
									// Without a project the task ends with whatever the update
									// reported.
									doEnd(rpcRes, resInfo);
									return;
								}
								project = prj;
								project.Prj4_selectViewerRevision();

								// проверим наличие scene до запуска cad

								List<Project.Cad> cads = project.Prj4_GetCads(null);
								// The scheduled scene is looked up by UUID in the updated project.
								// If no CAD matches, cadScene stays null and the task ends with
								// NotFound.
								foreach (Project.Cad c in cads)
									if (String.Equals(c.UUID, taskDefine.cad_uuid))
									{
										cadScene = c;
										break;
									}

								if (cadScene == null)
								{
									doEnd(DorviLin.RPC.Result.ErrorIgnored, new amazon.lib.ResultInfo(amazon.lib.Result.NotFound, "Imported scene removed after update"));
									return;
								}

								if (cadScene.import_local == null)
								{
									// The error names the scene by the last element of its path.
									doEnd(DorviLin.RPC.Result.ErrorIgnored, new amazon.lib.ResultInfo(amazon.lib.Result.ExceptionError, string.Format("Export parameters not found for scene {0}", cadScene.path[cadScene.path.Count - 1])));
									return;
								}

								doLaunchCad();
							}
						});
					});
			}
		}


	}
}
