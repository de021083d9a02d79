using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using WinWF = System.Windows.Forms;
// using LocResources = DorviLin.Properties.LocResources; (unused here; the texts are LocResources.Resources, in 003)

using amazon.lib;
using DorviLin;
using vim;

using vib;

namespace BribeRo {
	public partial class AppShareGUIMaster : AppMasterClient {

		public void loadMarkers(Project project, ProgressAsyncInterface lockProgress, Action<bool> onLoaded, Action requestLock, Action onLock, Action<AppViewerMirrorClient> getFromViewer, Action<RPC.Result, ResultInfo, ProgressAsyncInterface> answer) {
			onLock = () => {
				Result res_open = Marker.api.OpenProject(project.GetProjectReference(), project, false, true, false);
				if (res_open != Result.OK) {
					lockProgress.CancelRequest();
					ResultInfo resInfo_open = new ResultInfo(res_open, "Can't open markers project");
					SLog.Write(resInfo_open.ToString());
					answer(RPC.Result.OK, resInfo_open, null);
					return;
				}
				if(project.IsLocal) {
					onLoaded(true);
					return;
				}
				Marker.api.SyncList((sync_res, percent) => {
					if(percent == 100) {
						onLoaded(true);
					}
				}, true);								
			};
			requestLock = () => {
				lockProgress = appShare.rpc.requestLock(
					"rpcLockHostProject",                                                                                         //operationName
					MsgArg.SerializeToBytes(new MsgArg() {
						asString = project.GetProjectReference().FolderName
					}),                     //data
					(prs, peerId) => MainThreadActions.Add(() => {                                                              //onSuccess
						if (!prs.isCancelRequest()) {                                                                           // if no => no need to run (may be already canceled by timeout)
							AppViewerMirrorClient viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
							prs.CancelRequest();
							if (viewer != null) {
								getFromViewer(viewer);
								return;
							}
							ResultInfo resInfo = new ResultInfo(Result.PROJECT_LOCKED, "project locked not viewer process");
							SLog.Write("loadMarkers.requestLock: {0}", resInfo);
							answer(RPC.Result.OK, resInfo, null);
						}
					}),
					prs => MainThreadActions.Add(() => {                                                                        //onLock
						if (!prs.isCancelRequest()) {
							onLock();
						}
					}),
					(prs, peerId) => MainThreadActions.Add(() => {                                                              //onComplite
						if (!prs.isCancelRequest()) {
							AppViewerMirrorClient viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
							if (viewer != null) {
								if (Marker.api.IsOpen()) {
									if (Marker.api.getCache().Changed) {
										Marker.api.FlushCache(project, true);
									}
									if (Marker.api.IsSyncingList()) {
										Marker.api.CloseProject();
									} else {
										prs.CancelRequest();
										return;
									}
								}
								prs.CancelRequest();
								ResultInfo resInfo = new ResultInfo(Result.CANCELED, "cancel sync for viewer loading");
								SLog.Write("loadMarkers.requestLock: {0}", resInfo);
								answer(RPC.Result.OK, resInfo, null);
							}
						}
					}),
					(res) => {                                                                                                  //onResult
						if (res != RPC.Result.OK && !lockProgress.isCancelRequest()) {
							MainThreadActions.Add(() => {
								SLog.Write("loadMarkers.requestLock: rpc.error: {0}", res);
								if (Marker.api.IsOpen()) {
									Marker.api.CloseProject();
								}
								answer(res, ResultInfo.Ok, null);
							});
						}
					},
					null
				);
			};
			requestLock();
		}

		public void saveMarkers(Project project, Action requestLock, Action saveToProject, Action saveToViewer, Action requestTransfer, Action<RPC.Result, ResultInfo, int> answer) {

			string projectKey = project.GetProjectReference().FolderName;
			ProgressAsyncInterface lockProgress = rpc.requestLock(
				"rpcLockHostProject",                                                                                         //operationName
				MsgArg.SerializeToBytes(new MsgArg() {
					asString = projectKey
				}),                     //data
				(prs, peerId) => MainThreadActions.Add(() => {                                                              //onSuccess
					if (!prs.isCancelRequest()) {                                                                           // if no => no need to run (may be already canceled by timeout)
						AppViewerMirrorClient viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
						prs.CancelRequest();
						if (viewer != null) {
							requestTransfer();
						} else {
							ResultInfo resInfo = new ResultInfo(Result.PROJECT_LOCKED, "project locked not viewer process");
							SLog.Write("saveMarkers.requestLock: {0}", resInfo);
							answer(RPC.Result.OK, resInfo, -1);
						};
					};
				}),
				prs => MainThreadActions.Add(() => {                                                                        //onLock
					if (!prs.isCancelRequest()) { // ignore if no canceled...
						saveToProject();
					}
				}),
				(prs, peerId) => { },                                                                                       //onComplite
				(res) => MainThreadActions.Add(() => {                                                                              //onResult
					if (res != RPC.Result.OK) {
						SLog.Write("saveMarkers.requestLock: rpc.error: {0}", res);
						answer(res, ResultInfo.Ok, -1);
					}
				}),
				null
			);
		}

		public void exportMarkersToViewer(Project project, AppCadMirrorClient appCad, LinkedList<SMarkerOperation> saved_log, Action<RPC.Result, ResultInfo, int> answer) {
			ProgressAsyncInterface lockViewerProgress = null, lockTrancferProgress = null, lockProgress = null;
			int try_counter = 0;
			DorviLin.AppViewerMirrorClient viewer = null;
			Action saveToProject = () => {
				var log_changes = Marker.api.getCache().getLogChanges();
				if(log_changes.Count > 0) {
					var param = new Dictionary<string, string>();
					param.Add("count", log_changes.Count.ToString());
					Statistic.Add(StatActionType.ClashCommand, 0, param);

					if(saved_log.Count > 0) {
						LinkedListNode<SMarkerOperation> op_node = saved_log.Last;
						while(op_node != null) {
							log_changes.AddFirst(op_node.Value);
							op_node = op_node.Previous;
						}
					}
					Marker.api.FlushCache(project, true);
				}
				Marker.api.CloseProject();
				if(lockProgress != null) {
					lockProgress.CancelRequest();
				}
				if(lockViewerProgress != null) {//обычно не заблокированно на запись каждый раз (работаем толко с clashses)
					lockViewerProgress.CancelRequest();
				}

				launchViewer(project, null, (resInfo, _viewer) => {
					if (_viewer != null) {
						_viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = appCad.PeerID } }), _viewer);
						answer(RPC.Result.OK, ResultInfo.Ok, _viewer.PeerID);
					} else {
						answer(RPC.Result.OK, ResultInfo.Ok, -1);
					}
				});
			};
			Action saveToViewer = () => {
				if (viewer != null) {
					LinkedList<SMarkerOperation> log_changes = Marker.api.getCache().getLogChanges();
					int count = log_changes.Count, startIndex = 0;
					LinkedListNode<SMarkerOperation> op_node = log_changes.First;
					if(count > 0) {
						var param = new Dictionary<string, string>();
						param.Add("count", count.ToString());
						Statistic.Add(StatActionType.ClashCommand, 0, param);
					}
					while(startIndex < count) {
						SMarkerOperations ops = new SMarkerOperations() { operations = new List<SMarkerOperation>() };
						for(int i = 0; i < 32 && startIndex < count; ++i, startIndex++) {
							ops.operations.Add(op_node.Value);
							op_node = op_node.Next;
						}
						viewer.rpc.action("rpcImportClashes", SMarkerOperations.SerializeToBytes(ops), viewer);
					}
					viewer.rpc.action("rpcImportClashes", null, viewer);
					Marker.api.CloseProject();
				}
			};
			Action requestTransfer = () => {
				lockTrancferProgress = viewer.rpc.requestLock(
					"rpcImportClashes",                                                                                         //operationName
					null,     //data
					(prs, peerId) => { },                                                              //onSuccess
					prs => { },                                                                        //onLock
					(prs, peerId) => { },                                                              //onComplite
					res => MainThreadActions.Add(() => {                                                                              //onResult
						if (res != RPC.Result.OK) {
							if (lockTrancferProgress == null || !lockTrancferProgress.isCancelRequest()) {
								SLog.Write("saveToViewer: rpc.error: {0}", res.ToString());
								answer(res, ResultInfo.Ok, -1);
							}
						}
					}),
					(prs, message) => MainThreadActions.Add(() => {
						if ("closed".Equals(message)) {
							saveToProject();
						} else if ("start".Equals(message)) {
							saveToViewer();
						} else if ("end".Equals(message)) {
							prs.CancelRequest();
							answer(RPC.Result.OK, ResultInfo.Ok, -1);
						}
					})
				);
			};
			Action requestLock = null;
			requestLock = () => {
				lockViewerProgress = appShare.rpc.requestLock(
					"rpcLockHostProject",                                                                                         //operationName
					MsgArg.SerializeToBytes(new MsgArg() {
						asString = project.GetProjectReference().FolderName
					}),                     //data
					(prs, peerId) => MainThreadActions.Add(() => {                                                              //onSuccess
						if (!prs.isCancelRequest()) {                                                                           // if no => no need to run (may be already canceled by timeout)
							viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
							prs.CancelRequest();
							if (viewer != null) {
								requestTransfer();
							} else {
								if(try_counter < 100) {
									++try_counter;
									MainThreadActions.Add(0.5, requestLock);
								} else { 
									ResultInfo resInfo = new ResultInfo(Result.PROJECT_LOCKED, "project locked not viewer process");
									SLog.Write("saveMarkers.requestLock: {0}", resInfo);
									answer(RPC.Result.OK, resInfo, -1);
								}
							};
						};
					}),
					prs => MainThreadActions.Add(() => {                                                                        //onLock																				   
						if (!prs.isCancelRequest()) // ignore if no canceled...
							saveToProject();
					}),
					(prs, peerId) => { },                                                                                       //onComplite
					(res) => {                                                                                                  //onResult
						if (lockViewerProgress != null && !lockViewerProgress.isCancelRequest()) {
							MainThreadActions.Add(() => {
								if (res != RPC.Result.OK) {
									SLog.Write("saveMarkers.requestLock: rpc.error: {0}", res);
									viewer = null;
									answer(res, ResultInfo.Ok, -1);
								}
							});
						}
					},
					null
				);
			};
			requestLock();
		}

#if false // launchViewer repeat: the fuller one is in Service/BribeRo/BribeRo/AppShareGUIMaster.cs
		protected void launchViewer(Project project, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> answer) {
			Action<ResultInfo, AppViewerMirrorClient> doAnswer = (res, viewer) => answer(res, viewer);
			requestFindViewer(project, (viewer) => {
				if (viewer == null) { // you need create viewer for project...
					ProjectReference pref = project.GetProjectReference();
					List<string> list = new List<string>() { string.IsNullOrEmpty(pref.BucketName) ? "" : pref.BucketName, pref.FilePath };
					if (!string.IsNullOrEmpty(viewer_arg)) {
						list.Add(viewer_arg);
					}
					MsgStrings mstrs = new MsgStrings() {
						list = list
					};
					rpc.request(
						appShare,
						"rpcRequestLaunchViewer",
						MsgStrings.SerializeToBytes(mstrs),
						(res_launch, data_launch) => MainThreadActions.Add(() => {
							if (res_launch != RPC.Result.OK) {
								ResultInfo resInfo = new ResultInfo(Result.BAD_REQUEST, res_launch.ToString());
								SLog.Write("launchViewer: rpc.error: {0}", res_launch);
								doAnswer(resInfo, null);
							} else {
								int viewerPeerID = MsgArgInt.Deserialize(data_launch).val;
								if (viewerPeerID < 0) {
									ResultInfo resInfo = new ResultInfo(Result.BAD_REQUEST, "Error launch viewer");
									SLog.Write("launchViewer: error: {0}", resInfo);
									doAnswer(resInfo, null);
								} else {
									doAnswer(ResultInfo.Ok, ServiceClient.Singleton.GetApp(viewerPeerID) as AppViewerMirrorClient);
								}
							}
						})
					);
				} else {
					MainThreadActions.Add(() => { // double answer, but I need for right place in call tree
						doAnswer(ResultInfo.Ok, viewer);
					});					
				}
			});
		}
#endif

#if false // ExportType is one enum, in AppShareGUIMaster.cs.cs, with the members used here
		enum ExportType {
			ViewerUpdate,
			ConvertViewerUpdate,
			ConvertToLocal,
			ConvertToDB,
		}
#endif

		void exportMarkers(Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer, Action<ProgressAsyncInterface, Project> viewerUpdate, Action<Project, ProgressAsyncInterface> convert, ExportType exportType, ProjectReference projectReference, bool convertViewer) {
			lockDB(projectReference, (rpcRes, lockProgress) => MainThreadActions.Add(() => {
				if (rpcRes != RPC.Result.OK) {
					answer(rpcRes, ResultInfo.Ok, lockProgress, null);
					return;
				};

				Project project = null;

				try {
					if (string.IsNullOrEmpty(projectReference.BucketName)) {
						project = Project.Open(projectReference.FilePath, null, false, false);
						if(project == null) {
							answer(RPC.Result.OK, new ResultInfo(Result.NO_PROJECT_FILE, "Local evvirel project not found"), lockProgress, null);
							return;
						}
						if(string.Compare(project.Params.version, "v4.00") >= 0) { //can't se under v3
							answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
						} else {
							convert(project, lockProgress);
						}
					} else {
						if (App.THIS.markersWindow != null) {
							App.THIS.markersWindow.show_wait(() => { 
								answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, null);
							}, MarkersWindow.WaitMessageId.UpdateProject, true);
						}

						ThreadPool.QueueUserWorkItem((_state) => lockDB(projectReference, (rpcResDB, lockProgressDB) => MainThreadActions.Add(() => {
							if (rpcResDB != RPC.Result.OK) {
								answer(rpcResDB, ResultInfo.Ok, lockProgressDB, null);
								return;
							}
							try
							{
								if (!Project.IsExistProjectReference(projectReference)) { //way to work with older evvirel-projects (before intergation by DB)
									resave(projectReference, (retryResult) => {
										if (retryResult) {
											convert(Project.Open(projectReference, null), lockProgressDB);
										} else {
											answer(RPC.Result.OK, new ResultInfo(Result.NO_PROJECT_FILE, "bad reference to project"), lockProgressDB, null);
										}

									});
								} else {
									project = Project.Open(projectReference, null, false, false);
									requestFindViewer(project, (viewer) => {
										if (viewer != null) {
											MsgStrings strings = new MsgStrings() {
												list = new List<string>() {
													string.IsNullOrEmpty(projectReference.BucketName) ? "" : projectReference.BucketName,
													projectReference.FilePath
												}
											};
											rpc.request(
												appShare,
												"rpcRequestLaunchViewer",
												MsgStrings.SerializeToBytes(strings),
												(res_launch, data_launch) => MainThreadActions.Add(() => {
													if (res_launch != RPC.Result.OK) {
														ResultInfo res = new ResultInfo(Result.BAD_REQUEST, res_launch.ToString());
														SLog.Write("launchViewer: rpc.error: {0}", res_launch);
														answer(RPC.Result.OK, res, lockProgressDB, null);
													} else {
														int viewerPeerID = MsgArgInt.Deserialize(data_launch).val;
														if (viewerPeerID < 0) {
															ResultInfo res = new ResultInfo(Result.BAD_REQUEST, "Error launch viewer");
															SLog.Write("launchViewer: error: {0}", res);
															answer(RPC.Result.OK, res, lockProgressDB, null);
														} else {
															viewerUpdate(lockProgressDB, project); //IN VIEWER
														}
													}
												})
											);
										} else if (!Project.IsExistProjectReference(projectReference) || string.Compare(project.Params.version, "v4.00") >= 0) {
											answer(RPC.Result.OK, ResultInfo.Ok, lockProgressDB, project);
										} else {//Convert to v4
											convert(project, lockProgressDB);
										}
									});
								}
							}
							catch (Exception e) {

								SLog.Write(e.ToString());
								answer(RPC.Result.OK, new ResultInfo(Result.BAD_REQUEST, e.Message), lockProgressDB, null);
								return;
							}

						})));
					}
				} catch(Exception e) {
					SLog.Write(e.ToString());
					answer(RPC.Result.OK, new ResultInfo(Result.BAD_REQUEST, e.Message), lockProgress, null);
				}
			}));
		}

		public void updateViewer(ProjectReference projectReference, Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer) {
			exportMarkers(
				answer,
				(lockProgress, project) => {
					if (App.THIS.markersWindow != null) {
						App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.UpdateViewer, false);
					}
					requestFindViewer(project, (viewer) => {
						if (viewer != null) {
							viewer.rpc.request("rpcRequestUpdateViewerRevizionBranch", null, (res, data) => {
								vim.MainThreadActions.Add(() => {
									if (res != RPC.Result.OK) {
										SLog.Write("rpcRequestUpdateViewerRevizionBranch rpc.error {0} -  ignore", res.ToString());
									} else {
										MsgArg ma = MsgArg.Deserialize(data);
										ResultInfo resInfo = new ResultInfo((Result)ma.asInt.val, ma.asString);
										if (resInfo.IsOk) {
											answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
											return;
										} else {
											SLog.Write("rpcRequestUpdateViewerRevizionBranch error {0} -  ignore", resInfo.ToString());
										}
									}
									if (!project.Prj4_updateViewerRevizionBranch(false)) {
										ResultInfo resInfo = new ResultInfo(Result.BAD_PROJECT_FILE, "can't update viewer revision");
										SLog.Write("UpdateViewerRevizionBranch error {0}", resInfo.ToString());
										answer(RPC.Result.OK, resInfo, lockProgress, null);
									} else {
										answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
									}
								});
							});
						} else {
							if (!project.Prj4_updateViewerRevizionBranch(false)) {
								answer(RPC.Result.OK, new ResultInfo(Result.BAD_PROJECT_FILE, "can't update viewer revision"), lockProgress, null);
							} else {
								answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
							}
						}
					});
				},
				(project, lockProgress) => {
					RPC.ProgressAsync progress = new RPC.ProgressAsync(null, true);
					if (App.THIS.markersWindow != null) {
						App.THIS.markersWindow.show_wait(() => { 
							progress.CancelRequest();
							answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, null);
						}, MarkersWindow.WaitMessageId.ConvertProject, true);
					}
					amazon.lib.RevisionControl.RequestConvertProject2to4(project, true, false, (resInfoConvert) => MainThreadActions.Add(() => {
						if (resInfoConvert.res == Result.OK) {
							answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
						} else {
							SLog.Write("BribeRo: Convert error {0}", resInfoConvert.ToString());
							answer(RPC.Result.OK, resInfoConvert, lockProgress, null);
						}
					}), progress, false);
				},
				ExportType.ConvertToDB,
				projectReference,
				false
			);
		}

		public void convertProjectDB2Local(ProjectReference projectReference, ProgressAsyncInterface viewerLockProgress, Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer) {
			lockDB(projectReference, (rpcRes, lockProgress) => MainThreadActions.Add(() => {
				if(rpcRes != RPC.Result.OK) {
					answer(rpcRes, ResultInfo.Ok, lockProgress, null);
					return;
				};
				Project project = null;
				try {
					if (string.IsNullOrEmpty(projectReference.BucketName) || File.Exists(projectReference.FilePath)) { //item is already local file (normal convert procedure or item already synced) - nothing to do...
						project = Project.Open(projectReference.FilePath, null, false, false);
						if (project == null) {
							answer(RPC.Result.OK, new ResultInfo(Result.NO_PROJECT_FILE, "Local evvirel project not found"), lockProgress, null);
							return;
						}
						answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
					} else {
						if (App.THIS.markersWindow != null) {
							App.THIS.markersWindow.show_wait(() => {
							}, MarkersWindow.WaitMessageId.UpdateProject, false);
						}
						ThreadPool.QueueUserWorkItem((_state) => lockDB(projectReference, (rpcResDB, lockProgressDB) => MainThreadActions.Add(() => {
							if (rpcResDB != RPC.Result.OK) {
								answer(rpcResDB, ResultInfo.Ok, lockProgressDB, null);
								return;
							}
							try {
								if (!Project.IsExistProjectReference(projectReference)) { //way to work with older evvirel-projects (before intergation by DB)
									resave(projectReference, (retryResult) => {
										if (!retryResult) {
											answer(RPC.Result.OK, new ResultInfo(Result.NO_PROJECT_FILE, "bad reference to project"), lockProgressDB, null);
											return;
										}
										convertProjectDB2Local(projectReference, viewerLockProgress, (_rpcRes, resInfo, _lockToLocalProgress, convertedProject) => {
											if (resInfo.IsOk) {
												answer(RPC.Result.OK, resInfo, null, convertedProject);
											} else {
												answer(_rpcRes, resInfo, null, null);
											}
										});
									});
								} else {
									amazon.lib.RevisionControl.RequestConvertToLocal(projectReference, (resInfo) => MainThreadActions.Add(() => {
										if (resInfo.IsOk) {
											project = Project.Open(projectReference, null, false, false);
											if (project == null) {
												answer(RPC.Result.OK, new ResultInfo(Result.NO_PROJECT_FILE, "Local evvirel project not found"), lockProgressDB, null);
												return;
											}
											answer(RPC.Result.OK, resInfo, lockProgressDB, project);
											if (viewerLockProgress != null) {
												viewerLockProgress.CancelRequest();
											}
										} else {
											SLog.Write("DorviLin: convertProjectDB2Local error {0}", resInfo.ToString());
											answer(RPC.Result.OK, resInfo, null, null);
										}
									}));
								}
							} catch (Exception e) {
								SLog.Write(e.ToString());
								answer(RPC.Result.OK, new ResultInfo(Result.BAD_REQUEST, e.Message), null, null);
							}

						})));
					}
				}
				catch(Exception e) {
					SLog.Write(e.ToString());
					answer(RPC.Result.OK, new ResultInfo(Result.BAD_REQUEST, e.Message), null, null);
				}
			}));
		}

		public void exportMarkersNotRunViewer(ProjectReference projectReference, bool convertViewer, Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer) {
			exportMarkers(
				answer,
				(lockProgress, project) => {
					answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
				},
				(project, lockProgress) => MainThreadActions.Add(() => {
					RPC.ProgressAsync progress = new RPC.ProgressAsync(null, true);
					if (App.THIS.markersWindow != null) {
						App.THIS.markersWindow.show_wait(() => {
							progress.CancelRequest();
							answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, null);
						}, MarkersWindow.WaitMessageId.ConvertProject, false);
					}
					amazon.lib.RevisionControl.RequestConvertProject2to4(project, true, convertViewer, (resInfoConvert) => MainThreadActions.Add(() => {
						if (resInfoConvert.res == Result.OK) {
							answer(RPC.Result.OK, ResultInfo.Ok, lockProgress, project);
							return;
						}
						SLog.Write("BribeRo: Convert error {0}", resInfoConvert.ToString());
						answer(RPC.Result.OK, resInfoConvert, lockProgress, null);
					}), progress);
				}),
				convertViewer ? ExportType.ConvertViewerUpdate : ExportType.ViewerUpdate,
				projectReference,
				convertViewer
			);
		}
	}
}
