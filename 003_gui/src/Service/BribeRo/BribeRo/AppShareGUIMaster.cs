using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Xml.Linq;
using amazon.lib;
using DorviLin;
using vib;
using vib.db;
using static vib.Utils;
using vim;
using LocResources;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        public bool active;
        private Action<List<string>> answerLogFiles;
        public Action<AppClient> OnAppDisconnected;
        SMarkerApi answerClashesParts;

        private ImportSheduler importSheduler;
        private AppCommon uploader_viewer_app;

        void loadMarkers(AppCadMirrorClient appCad, Project project, Action<RPC.Result, ResultInfo, ProgressAsyncInterface> answer)
        {
            ProgressAsyncInterface lockProgress = null;
            int try_counter = 0;

            Action<bool> onLoaded = null;
            Action<AppViewerMirrorClient> getFromViewer = null;
            Action onLock = null;
            Action requestLock = null;
            requestLock = delegate ()
            {
                lockProgress = doLock(lockViewer: false, lockProject: true, project: project,
                                    doLockForFirst: onLock, doLockForSecond: null,
                                    doFailedLock: delegate (RPC.Result failedResult)
                                    {
                                        if (failedResult != RPC.Result.Ok &&
                                            failedResult != RPC.Result.ConnectionError &&
                                            failedResult != RPC.Result.ProtocolError &&
                                            failedResult != RPC.Result.ServerTimedOut)
                                        {
                                            if (failedResult == RPC.Result.NotAllowed)
                                            {
                                                answer.Invoke(failedResult,
                                                    new ResultInfo(amazon.lib.Result.ErrorProjectLocked1, null), null);
                                                return;
                                            }
                                            if (failedResult == RPC.Result.OpCancel)
                                            {
                                                answer.Invoke(failedResult, ResultInfo.Ok, null);
                                                return;
                                            }

                                            answer.Invoke(failedResult,
                                                new ResultInfo(amazon.lib.Result.ErrorLockProject, null), null);

                                        }
                                        else
                                        {
                                            appShare.rpc.request("rpcRequestCheckProjectModified",
                                                bytes: MsgArgAppRev.SerializeToBytes(
                                                        new MsgArgAppRev(ViewerMirror.PeerIdFolderName(project.GetProjectReference().FolderName),
                                                                            ViewerMirror.ProjectRevName(project.Params),
                                                                            project.GetProjectReference().FolderName,
                                                                            project.currentProjectRev != null ? project.currentProjectRev.Name : null)),
                                                timeout: null, priority: 5,
                                                answer: delegate (RPC.Result res, byte[] data)
                                                {
                                                    MainThreadActions.Add(delegate ()
                                                    {
                                                        bool needRequest = failedResult == RPC.Result.ConnectionError ||
                                                                             failedResult == RPC.Result.ProtocolError ||
                                                                             failedResult == RPC.Result.ServerTimedOut;

                                                        if (!needRequest)
                                                            needRequest = res != RPC.Result.Ok;

                                                        if (!needRequest)
                                                        {
                                                            MsgArg arg = MsgArg.Deserialize(data);
                                                            if (res == RPC.Result.Ok && arg != null)
                                                                needRequest = arg.asInt.val != 1;
                                                        }

                                                        if (needRequest)
                                                        {
                                                            if (lockProgress != null)
                                                                lockProgress.CancelRequest();

                                                            ++try_counter;
                                                            if (try_counter > 2)
                                                            {
                                                                answer.Invoke(failedResult,
                                                                    new ResultInfo(amazon.lib.Result.ErrorLockProject, null), null);
                                                                return;
                                                            }
                                                            vib.Utils.stopWatch(100, requestLock);

                                                        }
                                                        else
                                                        {
                                                            answer.Invoke(failedResult, ResultInfo.Ok, null);
                                                        }

                                                    });
                                                });
                                        }
                                    }
                                );
            };

            onLock = delegate ()
            {
                Marker.api.OpenProject(project.GetProjectReference(), project, false, true, false);
                requestFindViewer(project, getFromViewer);
            };

            getFromViewer = delegate (AppViewerMirrorClient viewer)
            {
                if (!Param.IsPathSyncProject())
                {
                    onLoaded.Invoke(true);
                    return;
                }
                Markers.FadeMarkersGet fg;
                Markers.FillFadeMarkersGet(project, out fg);

                appShare.rpc.request(name: "rpcRequestLoadFadeMarkers", bytes: FadeMarkers.SerializeToBytes(fg), timeout: null, priority: 1,
                    answer: delegate (RPC.Result rpcRes, byte[] data)
                    {
                        string filePath = null;
                        Project.RequestImportModelResult requestImportResult = Project.RequestImportModelResult.Error;
                        MainThreadActions.Add(
                            delegate ()
                            {

                                if (rpcRes != RPC.Result.Ok)
                                {
                                    SLog.Write("rpcRequestLoadFadeMarkers rpcRes.error: " + rpcRes);
                                }
                                else if (data != null)
                                {
                                    MsgArg arg = MsgArg.Deserialize(data);
                                    if (arg.asInt.val == 1)
                                    {
                                        filePath = arg.asBelbevikProjectRev.filePath;
                                        string oldThumbnailPath = null;
                                        if (arg.asBelbevikProjectRev.rev.previewSmall != null)
                                        {
                                            oldThumbnailPath = arg.asBelbevikProjectRev.rev.previewSmall.Clone() as string;
                                            int i = oldThumbnailPath.IndexOf('?');
                                            if (i >= 0)
                                                oldThumbnailPath = oldThumbnailPath.Substring(0, i); //отрезаем ключи ибо создадутся локально
                                        }

                                        DateTime dt = DateTime.Now;
                                        try
                                        {
                                            requestImportResult = project.Prj4_requestImportModel(
                                                    filePath, oldThumbnailPath,
                                                    arg.asBelbevikProjectRev.rev.stream_id, arg.asBelbevikProjectRev.rev.result_bytes,
                                                    arg.asBelbevikProjectRev.rev.shared_size, arg.asBelbevikProjectRev.rev.original_bytes);
                                        }
                                        catch (Exception e)
                                        {
                                            ServiceClient.showError(e.ToString());
                                        }
                                        DateTime et = DateTime.Now;

                                        if ((et - dt).TotalSeconds > 10)
                                        {
                                            Thread.Sleep(5000);
                                        }
                                    }
                                }
                                else
                                {
                                    SLog.Write("Viewer rpcRequestLoadFadeMarkers. no revisions");
                                    requestImportResult = Project.RequestImportModelResult.NoChanges;
                                }

                                if (Param.IsPathSyncProject())
                                {
                                    //Вьювер может подвиснуть. Поэтому сделаем одну попытку отправить закрытие и выдадим ему Warning. Если лок останется значит сидит богатый пользователь - выключит. Не надо больше попыток закрыть.
                                    bool closeViewerAfter = requestImportResult == Project.RequestImportModelResult.Ok || requestImportResult == Project.RequestImportModelResult.Error;

                                    MsgArgClose closedata = new MsgArgClose();
                                    closedata.project = project.GetProjectReference().FolderName;
                                    closedata.checkDoClose = closeViewerAfter;

                                    appShare.rpc.request("rpcRequestCloseAfterOpenForRevCheck",
                                        bytes: MsgArgClose.SerializeToBytes(closedata),
                                        timeout: null, priority: 1,
                                        answer: delegate (RPC.Result res2, byte[] data2)
                                        {
                                            MainThreadActions.Add(delegate ()
                                            {
                                                if (requestImportResult == Project.RequestImportModelResult.Ok)
                                                {
                                                    answer.Invoke(RPC.Result.Ok, ResultInfo.Ok, lockProgress);
                                                }
                                                else if (requestImportResult == Project.RequestImportModelResult.Later)
                                                {
                                                    answer.Invoke(RPC.Result.RequestLater, ResultInfo.Ok, lockProgress);
                                                }
                                                else if (requestImportResult == Project.RequestImportModelResult.NoViewerOpened)
                                                {
                                                    //viewer сам откроется когда захочет синхронизировать нужно сдвигаться
                                                    answer.Invoke(RPC.Result.RequestReOpen, ResultInfo.Ok, lockProgress);
                                                }
                                                else if (requestImportResult == Project.RequestImportModelResult.NoChanges)
                                                {
                                                    answer.Invoke(RPC.Result.RequestReOpen, new ResultInfo(amazon.lib.Result.NotChanged), lockProgress);
                                                }
                                                else
                                                {
                                                    answer.Invoke(RPC.Result.ProtocolError, new ResultInfo(amazon.lib.Result.ErrorRpcProtocol),
                                                        lockProgress);
                                                }

                                            });
                                        }
                                    );
                                }
                                else
                                {
                                    answer.Invoke(RPC.Result.Ok, ResultInfo.Ok, lockProgress);
                                }
                            });
                    });
            };

            onLoaded = delegate (bool res)
            {
                MainThreadActions.Add(delegate ()
                {
                    if (!res)
                    {
                        if (lockProgress != null)
                            lockProgress.CancelRequest();
                        answer.Invoke(RPC.Result.ProtocolError, new ResultInfo(amazon.lib.Result.ErrorLoadImportModel), lockProgress);
                        return;
                    }
                    MarkersRevAndVersion.XIds apiIds;
                    project.GetProjectApiIds(out apiIds);
                    if (!HasApiIds(apiIds))
                    {
                        //сначала ждем очередной экспорт потом выдаем маркеры
                        project.reqImport.PushRequest(
                                    delegate (ProgressAsyncInterface prs)
                                    {
                                        return true;
                                    },
                                    delegate (amazon.lib.Result importRes)
                                    {
                                        MainThreadActions.Add(delegate ()
                                        {
                                            answer.Invoke(RPC.Result.Ok, ResultInfo.Ok, lockProgress);//eсли не Ok все равно продолжаем и отдаем маркеры чтобы показать проект 
                                        });
                                    }
                           );
                    }
                    else
                    {
                        answer.Invoke(RPC.Result.Ok, ResultInfo.Ok, lockProgress);//eсли не Ok все равно продолжаем и отдаем маркеры чтобы показать проект 
                    }

                });
            };

            requestLock.Invoke();
        }

        void saveMarkers(AppCadMirrorClient appCad, Project project, LinkedList<SMarkerOperation> saved_log, ProgressAsyncInterface lockProgress, Action<RPC.Result, ResultInfo, int> answer)
        {
            ProgressAsyncInterface lockViewerProgress = null;
            ProgressAsyncInterface lockTrancferProgress = null;
            AppViewerMirrorClient viewer = null;
            int try_counter = 0;

            Action saveToProject = null;
            Action saveToViewer = null;
            Action requestTransfer = null;
            Action requestLock = null;
            Action findViewer = () => requestFindViewer(project, v => MainThreadActions.Add(() => { viewer = v; if (v != null) saveToViewer(); else saveToProject(); }));
            appMasterAppendMarkers.cadId = appCad.PeerID;

            saveToProject = delegate ()
            {
                XDocument xdoc = vim.Execute.saveRawSession(SMarker.marker_session_schema_version, this.api.api, saved_log);
                MemoryStream mstr = new MemoryStream();
                xdoc.Save(mstr);
                mstr.Position = 0;
                ResultInfo resInfo = internal_appCommand(appMasterAppendMarkers.getCADid(), project.xprj,
                    null, mstr, (prs, str) => ServiceClient.log(str),
                    delegate (ResultInfo res, MemoryStream str)
                    {
                        mstr.Close();
                        if (!res.IsOk)
                        {
                            answer.Invoke(RPC.Result.Ok, res, AppViewerMirrorClient.PeerId.NoPeer);
                            project.Prj4_unlockMarkersWrite(resultOk: false);
                        }
                        else
                        {
                            // посылаем в сторону переноса обработанное измерение 
                            SMarkerApi apiRes = new SMarkerApi();
                            apiRes.code = SMarkerApi.Code.execute_messurements;
                            apiRes.arg_string = SMarker.marker_session_schema_version;//только так эта версия идет в с библиотекой в процесс COMServer_cs
                            apiRes.revision_id = project.currentProjectRev.id;

                            appCad.transfer.request(name: "rpcAppendMarkers", bytes: SMarkerApi.SerializeToBytes(apiRes), timeout: null, priority: RPC.PriorityNormal, answer:
                                delegate (RPC.Result rpcRes, byte[] data)
                                {
                                    MainThreadActions.Add(
                                            delegate ()
                                            {
                                                if (rpcRes != RPC.Result.Ok)
                                                {
                                                    row_answerAppendMarkersTransfer(appCad.transfer, rpcRes, data);
                                                    answer.Invoke(RPC.Result.Ok, res, AppViewerMirrorClient.PeerId.NoPeer);
                                                    project.Prj4_unlockMarkersWrite(resultOk: false);
                                                }
                                                else
                                                {
                                                    //после транспорта исполняется в  --> rpcAnswerTransferToAppend             
                                                    answer.Invoke(RPC.Result.Ok, res, AppViewerMirrorClient.PeerId.NoPeer);
                                                    project.Prj4_unlockMarkersWrite(resultOk: true);
                                                }
                                            });
                                }
                            );
                        }
                    }
                    );

                //это синхронный вызов. но внутри вкладывается другой поток с синхронным внешним вызовом.(?)                             

                if (!resInfo.IsOk)
                {
                    answer.Invoke(RPC.Result.Ok, resInfo, AppViewerMirrorClient.PeerId.NoPeer);
                    project.Prj4_unlockMarkersWrite(resultOk: false);
                    return;
                }

            };

            saveToViewer = delegate ()
            {
                //обновление кэша
                var apiCache = new SMarkerApi();
                apiCache.code = SMarkerApi.Code.cache_write;
                apiCache.arg_string = SMarker.marker_session_schema_version;//только так эта версия идет в с библиотекой в процесс COMServer_cs
                apiCache.arg_file_size = saved_log.Count;
                Marker.api.FlushCache(project, true);

                viewer.rpc.request("rpcRequestApplyMarkerOperations4", SMarkerApi.SerializeToBytes(apiCache), null, RPC.PriorityNormal,
                     delegate (RPC.Result rpcRes, byte[] data)
                     {
                         project.Prj4_unlockMarkersWrite(resultOk: rpcRes == RPC.Result.Ok);

                         MainThreadActions.Add(delegate ()
                         {
                             if (rpcRes != RPC.Result.Ok)
                             {
                                 SLog.Write("saveMarkers error: viewer.rpcRequestApplyMarkerOperations4 {0}", rpcRes);
                                 answer.Invoke(rpcRes, ResultInfo.Ok, viewer.peerId);
                             }
                             else
                             {
                                 answer.Invoke(RPC.Result.Ok, ResultInfo.Ok, viewer.peerId);
                             }
                         });
                     }
                    );
            };


            requestTransfer = delegate ()
            {
                lockTrancferProgress = doLock(lockViewer: false, lockProject: false, project: project,
                                    doLockForFirst: findViewer, doLockForSecond: null,
                                    doFailedLock: delegate (RPC.Result failedResult)
                                    {
                                        if (failedResult != RPC.Result.Ok &&
                                          failedResult != RPC.Result.ServerTimedOut &&
                                          failedResult != RPC.Result.ConnectionError &&
                                          failedResult != RPC.Result.ProtocolError)
                                        {
                                            answer.Invoke(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.ErrorLockProject), AppViewerMirrorClient.PeerId.NoPeer);
                                            return;
                                        }
                                        else
                                        {
                                            appShare.rpc.request("rpcRequestCheckTransferModified",
                                                bytes: MsgArgAppRev.SerializeToBytes(
                                                        new MsgArgAppRev(ViewerMirror.PeerIdFolderName(project.GetProjectReference().FolderName),
                                                                            ViewerMirror.ProjectRevName(project.Params),
                                                                            project.GetProjectReference().FolderName,
                                                                            project.currentProjectRev != null ? project.currentProjectRev.Name : null)),
                                                timeout: null, priority: 5,
                                                answer: delegate (RPC.Result res, byte[] data)
                                                {
                                                    MainThreadActions.Add(delegate ()
                                                    {
                                                        bool needRequest = failedResult == RPC.Result.ConnectionError ||
                                                                             failedResult == RPC.Result.ProtocolError ||
                                                                             failedResult == RPC.Result.ServerTimedOut;

                                                        if (!needRequest)
                                                            needRequest = res != RPC.Result.Ok;

                                                        if (!needRequest)
                                                        {
                                                            MsgArg arg = MsgArg.Deserialize(data);
                                                            if (res == RPC.Result.Ok && arg != null)
                                                                needRequest = arg.asInt.val != 1;
                                                        }

                                                        if (needRequest)
                                                        {
                                                            ++try_counter;
                                                            if (try_counter > 2)
                                                            {
                                                                project.Prj4_unlockMarkersWrite(resultOk: false);
                                                                answer.Invoke(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.ErrorLockProject), AppViewerMirrorClient.PeerId.NoPeer);
                                                                return;
                                                            }
                                                            vib.Utils.stopWatch(100, requestTransfer);

                                                        }
                                                        else
                                                        {
                                                            findViewer.Invoke();
                                                        }
                                                    });
                                                });
                                        }
                                    }
                                );


            };

            requestLock = delegate ()
            {
                lockViewerProgress = doLock(lockViewer: true, lockProject: false, project: project,
                                    doLockForFirst: requestTransfer, doLockForSecond: null,
                                    doFailedLock: delegate (RPC.Result failedResult)
                                    {
                                        if (failedResult != RPC.Result.Ok &&
                                            failedResult != RPC.Result.ConnectionError &&
                                            failedResult != RPC.Result.ProtocolError &&
                                            failedResult != RPC.Result.ServerTimedOut)
                                        {
                                            if (lockProgress != null)
                                                lockProgress.CancelRequest();

                                            if (failedResult == RPC.Result.NotAllowed)
                                            {
                                                answer.Invoke(failedResult,
                                                    new ResultInfo(amazon.lib.Result.ErrorProjectLocked1, null), AppViewerMirrorClient.PeerId.NoPeer);
                                                return;
                                            }

                                            answer.Invoke(failedResult,
                                                new ResultInfo(amazon.lib.Result.ErrorLockProject, null), AppViewerMirrorClient.PeerId.NoPeer);
                                            return;
                                        }
                                        else
                                        {
                                            appShare.rpc.request("rpcRequestCheckProjectModified",
                                                bytes: MsgArgAppRev.SerializeToBytes(
                                                        new MsgArgAppRev(ViewerMirror.PeerIdFolderName(project.GetProjectReference().FolderName),
                                                                            ViewerMirror.ProjectRevName(project.Params),
                                                                            project.GetProjectReference().FolderName,
                                                                            project.currentProjectRev != null ? project.currentProjectRev.Name : null)),
                                                timeout: null, priority: 5,
                                                answer: delegate (RPC.Result res, byte[] data)
                                                {
                                                    MainThreadActions.Add(delegate ()
                                                    {
                                                        bool needRequest = failedResult == RPC.Result.ConnectionError ||
                                                                             failedResult == RPC.Result.ProtocolError ||
                                                                             failedResult == RPC.Result.ServerTimedOut;

                                                        if (!needRequest)
                                                            needRequest = res != RPC.Result.Ok;

                                                        if (!needRequest)
                                                        {
                                                            MsgArg arg = MsgArg.Deserialize(data);
                                                            if (res == RPC.Result.Ok && arg != null)
                                                                needRequest = arg.asInt.val != 1;
                                                        }

                                                        if (needRequest)
                                                        {
                                                            if (lockViewerProgress != null)
                                                                lockViewerProgress.CancelRequest();

                                                            ++try_counter;
                                                            if (try_counter > 2)
                                                            {
                                                                project.Prj4_unlockMarkersWrite(resultOk: false);
                                                                answer.Invoke(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.ErrorLockProject), lockPeerId(lockTrancferProgress));
                                                                return;
                                                            }
                                                            vib.Utils.stopWatch(100, requestLock);

                                                        }
                                                        else
                                                        {
                                                            saveToProject.Invoke();
                                                        }
                                                    });
                                                });


                                        }
                                    }
                                );
            };


            if (lockProgress != null && !lockProgress.isCancelRequest() && !lockProgress.TaskEnded)
                saveToProject();
            else
                requestLock();
        }

        void dialogClashes(AppCadMirrorClient appCad, Project project, Action<bool> answer)
        {
            ClashesWindow dlg = new ClashesWindow();
            dlg.Init(appCad, project, (bool res) =>
            {
                dlg.close();
                answer.Invoke(res);
            });

            App.THIS.clashesWindow = dlg;
            //чтобы была маленькая
            App.THIS.markersWindow.Hide();
            App.THIS.markersWindow.ShowInTaskbar = false;
            dlg.Show();
        }

        void doExportClashes(AppCadMirrorClient appCad, Project project, Action<int, int> answer)
        {
            object lock_answer = new object();
            Action<int, int> doAnswer = delegate (int res, int viewer_peer_id)
            {
                Action<int, int> toAnswer = null;
                lock (lock_answer)
                {
                    toAnswer = answer;
                    answer = null;
                }
                if (toAnswer != null)
                    toAnswer.Invoke(res, viewer_peer_id);
            };


            App.THIS.markersWindow.show_wait(() => doAnswer.Invoke(-1, -1), MarkersWindow.WaitMessageId.LoadMarkers, true);

            ThreadPool.QueueUserWorkItem((_state) =>
            {
                loadMarkers(appCad, project: project, answer: delegate (RPC.Result rpcRes, ResultInfo resInfo, ProgressAsyncInterface lockProgress)
                {
                    MainThreadActions.Add(delegate ()
                    {
                        if (answer == null)
                            return;

                        if (rpcRes != RPC.Result.Ok || !resInfo.IsOk)
                        {
                            showError(rpcRes, resInfo, null);
                            doAnswer.Invoke(-1, -1);
                            return;
                        }

                        LinkedList<SMarkerOperation> log = Marker.api.getCache().getLogChanges();
                        LinkedList<SMarkerOperation> saved_log = new LinkedList<SMarkerOperation>();
                        foreach (SMarkerOperation op in log)
                            saved_log.AddLast(op);
                        log.Clear();

                        dialogClashes(appCad, project, delegate (bool res)
                        {
                            if (res)
                            {
                                App.THIS.markersWindow.show_wait(() => doAnswer.Invoke(-1, -1), MarkersWindow.WaitMessageId.SaveMarkers, true);
                                ThreadPool.QueueUserWorkItem((_state2) =>
                                {
                                    this.saveMarkers(appCad, project: project, saved_log: saved_log, lockProgress: lockProgress, 
                                        answer: delegate (RPC.Result srpcRes, ResultInfo sresInfo, int viewer_peerid)
                                        {
                                            MainThreadActions.Add(delegate ()
                                            {
                                                if (answer == null)
                                                    return;

                                                if (srpcRes != RPC.Result.Ok || !sresInfo.IsOk)
                                                {
                                                    showError(srpcRes, sresInfo, null);
                                                    doAnswer.Invoke(-1, -1);
                                                    return;
                                                }
                                                doAnswer.Invoke(0, viewer_peerid);
                                            });
                                        });
                                });
                            }
                            else
                            {
                                doAnswer.Invoke(-1, -1);
                            }
                        });
                    });
                });
            });
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            ((AppCommon)app).rpc.request(name: "rpcRequestLogFiles", bytes: null,
                    answer: delegate (RPC.Result rpcRes, byte[] data)
                    {
                        if (data == null)
                            return;
                        var ms = MsgStrings.Deserialize(data).list;
                        lock (sessionLogFiles)
                            sessionLogFiles.AddRange(ms);
                    }
            );
        }

        public override void RequestLogFiles(Action<List<string>> answer)
        {
            if (string.IsNullOrEmpty(LogHelper.LogFilePath))
            {
                answerLogFiles = answer;
            }
            else
            {
                LogHelper.RequestLogFiles(answer);
            }
        }

        public void OnHostInited()
        {
            if (answerLogFiles != null)
                LogHelper.RequestLogFiles(answerLogFiles);
        }

        private string copySessionLogFilesToTmp()
        {
            try
            {
                List<string> all_log_files = new List<string>();
                lock (sessionLogFiles)
                    all_log_files.AddRange(sessionLogFiles);
                if (!string.IsNullOrEmpty(LogHelper.LogFilePath))
                    all_log_files.Add(LogHelper.LogFilePath);

                string tmp_folder = Path.GetTempPath();
                tmp_folder = Path.Combine(tmp_folder, "EvvirelLogs");
                if (Directory.Exists(tmp_folder))
                    Directory.Delete(tmp_folder, true);
                Directory.CreateDirectory(tmp_folder);
                foreach (var file in all_log_files)
                {
                    string dest_file = Path.Combine(tmp_folder, Path.GetFileName(file));
                    File.Copy(file, dest_file, true);
                }
                return tmp_folder;
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
            }
            return null;
        }

        public void ShowFolderLogFiles()
        {
            string show_folder = copySessionLogFilesToTmp();
            if (string.IsNullOrEmpty(show_folder))
                show_folder = Path.Combine(GlobalConfig.WorkingFolder, ".logs");
            System.Diagnostics.Process.Start("explorer.exe", "\"" + show_folder + "\""); 
        }

        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);
            if (OnAppDisconnected != null)
                OnAppDisconnected.Invoke(app);
        }

        void requestProject(IntPtr parent, Action<RevisionControl.ProjectItem, bool> answer)
        {
            ProjectsWindow dlg = new ProjectsWindow();
            dlg.Init((RevisionControl.ProjectItem item, bool back) =>
            {
                dlg.close();
                answer.Invoke(item, back);
            });
            if (parent != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(dlg);
                helper.Owner = parent;
            }
            App.THIS.projectsWindow = dlg;
            //чтобы была маленькая
            App.THIS.markersWindow.Hide();
            App.THIS.markersWindow.ShowInTaskbar = false;

            dlg.Show();
        }

        public void showMarkersWindow(IntPtr parent, string title = null)
        {
            MarkersWindow dlg = new MarkersWindow();
            if (parent != IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(dlg);
                helper.Owner = parent;
            }
            if (title != null)
            {
                dlg.Title = title;
            }
            App.THIS.markersWindow = dlg;
            dlg.Show();
        }

        public void showError(string custom)
        {
            showError(RPC.Result.Ok, ResultInfo.Ok, custom);
        }

        public void showError(RPC.Result rpcRes)
        {
            showError(rpcRes, ResultInfo.Ok, null);
        }

        public void showError(ResultInfo resInfo)
        {
            showError(RPC.Result.Ok, resInfo, null);
        }

        public void showError(RPC.Result rpcRes, ResultInfo resInfo, string custom)
        {
            string resError = string.Format("rpc: {0}, result: {1}, custom: {2}", rpcRes.ToString(), resInfo.ToString(), custom);
            SLog.Write("Error: {0}", resError);

            if (resInfo.res == amazon.lib.Result.Canceled)
                return;

            if (App.THIS.markersWindow != null)
            {
                if ((int)resInfo.res == -((int)amazon.lib.Result.ServerRespo_NoInternet))
                {
                    App.THIS.markersWindow.show_warning(Resources.Error_NoInternet1, Resources.Error_NoInternet2);
                }
                else
                {
                    App.THIS.markersWindow.show_error(resError);
                }
            }
        }

        void requestCreateProject(string project_name, Action<ResultInfo, Project, bool> answer)
        {
            App.THIS.markersWindow.show_new(project_name, delegate (RevisionControl.CreateProjectParams prm, bool back)
            {
                if (back)
                {
                    answer.Invoke(ResultInfo.Ok, null, true);
                    return;
                }
                if (prm == null)
                {
                    answer.Invoke(ResultInfo.Ok, null, false);
                    return;
                }

                RevisionControl.CreateProjectParams prmCopy = prm;
                RevisionControl.Prj4_RequestCreateProject(prmCopy,
                  delegate (ResultInfo res, Project prj)
                  {
                      vim.MainThreadActions.Add(delegate ()
                      {
                          if (!res.IsOk)
                          {
                              SLog.Write("BribeRo: Create Project error {0}", res.ToString());
                          }
                          else
                          {
                              // statistic
                              Statistic.Add(StatActionType.CreateNewProject);
                          }
                          answer.Invoke(res, prj, false);
                      });
                  }, false);
            });
        }

        private void checkNeddedConvert2to4(ProjectReference projectReference, Action<amazon.lib.Result, bool> answer)
        {
            try
            {
                if (string.IsNullOrEmpty(projectReference.BucketName))
                {
                    bool neededConvert2to4 = false;
                    using (Project prj = Project.Open(projectReference.FilePath, null, doLoad: false, autoClose: false))
                    {
                        neededConvert2to4 = String.Compare(prj.Params.version, "v4.00") < 0;
                    }

                    answer.Invoke(amazon.lib.Result.Ok, neededConvert2to4);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(_state =>
                    {
                        try
                        {
                            BelbevikProjectInfo proj;
                            amazon.lib.Result getStat1Res = RevisionControl.GetProjectInfo(projectReference, out proj);
                            if (getStat1Res != amazon.lib.Result.Ok)
                            {
                                answer.Invoke(getStat1Res, false);
                            }
                            else
                            {
                                answer.Invoke(amazon.lib.Result.Ok, String.Compare(proj.revision.desc.projectVersion, "v4.00") < 0);
                            }
                        }
                        catch (Exception e)
                        {
                            SLog.Write(e.ToString());
                            answer.Invoke(amazon.lib.Result.ErrorRpcProtocol, false);
                        }

                    });
                }

            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                answer.Invoke(amazon.lib.Result.ErrorRpcProtocol, false);
            }
        }

        void requestFindViewer(Project project, Action<AppViewerMirrorClient> answer)
        {
            string folderName = project.GetProjectReference().FolderName;

            appShare.rpc.requestLock(name: "rpcLockHostProject", bytes: MsgArg.SerializeToBytes(new MsgArg() { asString = folderName }),
                     progress: delegate (ProgressAsyncInterface prs, int peerId)
                     {
                         prs.CancelRequest();

                         Action<AppViewerMirrorClient> ans = answer;
                         answer = null;
                         ans.Invoke(ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient);
                     },
                     beginParallelRequestLock: delegate (ProgressAsyncInterface prs)
                     {
                         prs.CancelRequest();

                         Action<AppViewerMirrorClient> ans = answer;
                         answer = null;
                         ans.Invoke(null);
                     },
                     msg_progress: delegate (ProgressAsyncInterface prs, int peer_id)
                     {

                     },
                     msg_cancel: delegate (RPC.Result res)
                     {
                         if (answer != null)
                             answer.Invoke(null);
                     }
            );
        }

        void lockDB(ProjectReference projectReference, Action<RPC.Result, ProgressAsyncInterface> answer)
        {
            ProgressAsyncInterface lockProgress = null;

            string folderName = projectFolder(projectReference);
            lockProgress = appShare.rpc.requestLock(name: "rpcLockHostDB", bytes: MsgArg.SerializeToBytes(new MsgArg() { asString = folderName }),
                 answer: delegate (RPC.Result res)
                 {
                     if (res != RPC.Result.Ok)
                     {
                         SLog.Write("BribeRo: Lock DB rpc.error {0}", res);
                         answer.Invoke(res, null);
                         return;
                     }
                     answer.Invoke(res, lockProgress);
                 });
        }

        private void moveImportToViewer(Project project, Action<ResultInfo, AppViewerMirrorClient> answer)
        {
            Action<ResultInfo, AppViewerMirrorClient> doAnswer = delegate (ResultInfo res, AppViewerMirrorClient viewer)
            {
                answer.Invoke(res, viewer);
            };



            requestFindViewer(project, delegate (AppViewerMirrorClient viewer)
            {
                if (viewer != null)
                {
                    MsgArgInt arg = new MsgArgInt() { val = project.currentProjectRev.id };
                    viewer.rpc.request(name: "rpcRequestMoveImportToViewer", bytes: MsgArgInt.SerializeToBytes(arg),
                           answer: delegate (RPC.Result res, byte[] data)
                           {
                               MainThreadActions.Add(delegate ()
                               {
                                   if (res != RPC.Result.Ok)
                                   {
                                       SLog.Write("MoveImportToViewer rpc.error {0} - try move local", res);
                                   }
                                   else
                                   {
                                       MsgArg arg2 = MsgArg.Deserialize(data);
                                       ResultInfo info = new ResultInfo((amazon.lib.Result)arg2.asInt.val, arg2.asString);
                                       if (info.IsOk)
                                       {
                                           doAnswer.Invoke(info, viewer);
                                           return;
                                       }
                                       else
                                       {
                                           SLog.Write("MoveImportToViewer error {0} - try move local", info);
                                       }
                                   }


                                   doAnswer.Invoke(project.Prj4_moveImportToViewer(project.currentProjectRev), viewer);

                               });
                           });
                }
                else
                {
                    doAnswer.Invoke(project.Prj4_moveImportToViewer(project.currentProjectRev), null);
                }
            });
        }

        void launchViewer(Project project, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> answer)
        {
            Action<ResultInfo, AppViewerMirrorClient> doAnswer = delegate (ResultInfo res, AppViewerMirrorClient viewer)
            {
                using (WorkingFolderDB db = new WorkingFolderDB())
                {
                    db.AddPreviouslyConnectedViewer(project.GetProjectReference().FolderName, project.currentProjectRev.Name);
                }
                answer.Invoke(res, viewer);
            };

            requestFindViewer(project, delegate (AppViewerMirrorClient viewer)
            {
                //вьюер бежит но то ли от другого проекта то ли не запущен (!?)
                if (viewer != null)
                {
                    doAnswer.Invoke(new ResultInfo(amazon.lib.Result.ViewerAlreadyWork), viewer);
                    return;
                }
                // статистика
                Statistic.Add(StatActionType.ClickOpenInEvvirel);

                vim.Execute.CommandArgs args = new vim.Execute.CommandArgs();
                args.from_app = (int)SocketService.Hosting.master.SocketID;
                args.Read(viewer_arg);
                args.to_app = args.my_script_server_id;
                args.to_path = amazon.lib.RevisionControl.CreateAppOpenProjectPath(project.title);

                if (project.IsFolderStorage && !project.IsSyncWorkingFolderMode())
                {
                    string file_path = MoveOriginalSkp.GetSkpFilePath(project.GetProjectReference());
                    if (!string.IsNullOrEmpty(file_path))
                    {
                        args.opt_active_skp_path = Path.Combine(project.Params.workingFolderPath, Path.GetFileName(file_path));
                    }
                }

                project.currentProjectRev.viewerData.viewerLaunchCmd = args.Write();

                Launcher.LaunchBelbevikRevision(new BelbevikRevision(project.GetProjectReference(), project.currentProjectRev), project.Params.workingFolderPath,
                                               cmd: project.currentProjectRev.viewerData.viewerLaunchCmd,
                                               answer_message: delegate (RPC.Result res, string msg)
                                               {
                                                   if (msg == "vt_AppViewer")
                                                   {
                                                       vim.SendCommand.LoadSession(peer_id: res, new vim.arg_SendCommand_LoadSession() { path = args.to_path, marker_log_path = "", camera_fov = 0f }, delegate(string resSentPath)
                                                        {
                                                        });

                                                       Thread.Sleep(1000);
                                                       doAnswer.Invoke(ResultInfo.Ok, ServiceClient.Singleton.GetApp((int)res) as AppViewerMirrorClient);
                                                   }
                                                   else
                                                   {
                                                       ResultInfo info = new ResultInfo((amazon.lib.Result)Convert.ToInt32(msg));
                                                       doAnswer.Invoke(info, null);
                                                   }
                                               }
                );

            });


        }

        private void projectTitleAndPreview(ProjectReference projectReference, Action<string> answer, Action<System.Windows.Media.Imaging.BitmapImage> preview)
        {
            if (projectReference == null)
            {
                answer.Invoke(null);
                return;
            }
            if (!string.IsNullOrEmpty(projectReference.FilePath))
            {
                try
                {
                    string title = null;
                    System.Windows.Media.Imaging.BitmapImage image = null;
                    using (var prj = Project.Open(projectReference.FilePath, null, doLoad: true, autoClose: false))
                    {
                        title = prj.Title;
                        using (var stream = prj.Prj4_GetLocalPreviewSmallStream())
                        {
                            if (stream != null)
                            {
                                var ibuf = new byte[stream.Length];
                                stream.Read(ibuf, 0, ibuf.Length);
                                image = App.BitmapImageFromByteArray(ibuf); ;
                            }
                        }
                    }
                    answer.Invoke(title);
                    if (image != null)
                    {
                        preview.Invoke(image);
                    }
                }
                catch (Exception e)
                {
                    SLog.Write(e.ToString());
                    answer.Invoke(null);
                }
            }
            else if (projectReference.IsCloudProject())
            {
                BelbevikProjectInfo proj = null;
                amazon.lib.RevisionControl.GetProjectInfo(projectReference, out proj);

                if (proj != null)
                {
                    answer.Invoke(proj.Name);
                    if (!string.IsNullOrEmpty(proj.SmallPreviewLink))
                    {
                        Web.RequestCachedDowloadUrl(proj.SmallPreviewLink, (res, path) =>
                        {
                            if (res == amazon.lib.Result.Ok && !string.IsNullOrEmpty(path))
                            {
                                System.Windows.Media.Imaging.BitmapImage image = App.BitmapImageFromFile(path);
                                preview.Invoke(image);
                            }
                        });
                    }
                }
                else
                {
                    answer.Invoke(null);
                }

            }
            else
            {
                answer.Invoke(null);
            }
        }

        private string projectRegion(ProjectReference projectReference)
        {
            if (!projectReference.IsCloudProject())
                return null;

            if (string.IsNullOrEmpty(projectReference.FilePath))
                return null;

            try
            {
                using (var prj = Project.Open(projectReference.FilePath, null, doLoad: true, autoClose: false))
                {
                    if (prj.IsFolderStorage)
                        return prj.Prj4_PropAsString(ProjectPropType.folderProvider);
                    else
                        return "us-east-1";
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                return null;
            }
        }

#if false // ExportType is one enum, in AppShareGUIMaster.cs.cs; COM and UPDATE_SKP are used nowhere
        enum ExportType
        {
            COM = 0,
            UPDATE_SKP = 1
        }
#endif

        public string projectFolder(ProjectReference projectReference)
        {
            String paramsFolderName = null;
            if (String.IsNullOrEmpty(projectReference.BucketName))
            {
                paramsFolderName = ProjectReference.GetFolderName(projectReference.FilePath);
            }
            else if (String.IsNullOrEmpty(projectReference.FilePath))
            {
                paramsFolderName = projectReference.BucketName;
            }
            else
            {
                paramsFolderName = ProjectReference.GetFolderName(projectReference.FilePath);
            }
            return paramsFolderName;
        }

        static bool doCreateBranch(Project project)
        {
            project.Prj4_deleteBranches(ProjectBranchType.vt_sync_folder);
            return project.Prj4_createRevisionBranch(ProjectBranchType.vt_sync_folder, copyRevisionFiles: true, syncProjectToBranch: true);
        }
        void doDeleteBranch(Project project)
        {
            ProjectRev rev = project.currentProjectRev;
            if (rev != null && rev.branch_type == ProjectBranchType.vt_sync_folder)
                project.Prj4_deleteBranch(rev, syncProject: true);
        }

        ProjectLink findCadLink(string cad_id, string cad_file_path)
        {
            ProjectLink res = null;
            try
            {
                using (WorkingFolderDB db = new WorkingFolderDB())
                {
                    res = db.FindCadLink(cad_id, cad_file_path);
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
            return res;
        }
        ProjectLink updateCadLink(string bucketName, string folderName, string cad_id, string cad_file_path, out bool? relink)
        {
            ProjectLink res = new ProjectLink() { bucketName = bucketName, folderName = folderName, cad_id = cad_id, cad_file_path = cad_file_path };
            res.Normalise();

            updateCadLink(res, out relink);
            return res;
        }
        void updateCadLink(ProjectLink import, out bool? relink)
        {
            relink = null;

            try
            {
                using (WorkingFolderDB db = new WorkingFolderDB())
                {
                    db.UpdateCadLink(import, out relink);
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
        }
        void deleteCadLink(ProjectLink import)
        {
            try
            {
                using (WorkingFolderDB db = new WorkingFolderDB())
                {
                    db.DeleteCadLink(import);
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
        }

        // Обработчик idArgAnswerClashes
        public void rpcAnswerClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            MainThreadActions.Add(delegate ()
            {
                SMarkerApi api = SMarkerApi.Deserialize(data);
                if (answerClashesParts == null)
                {
                    answerClashesParts = api;
                }
                else
                {
                    if (api.clash_tests != null)
                    {
                        if (answerClashesParts.clash_tests == null)
                            answerClashesParts.clash_tests = api.clash_tests;
                        else
                            answerClashesParts.clash_tests.AddRange(api.clash_tests);
                    }
                    if (api.markers != null)
                    {
                        if (answerClashesParts.markers == null)
                            answerClashesParts.markers = api.markers;
                        else
                            answerClashesParts.markers.AddRange(api.markers);
                    }
                }
                answer.Invoke(null);
            });
        }

        private SMarkerApi addClashesParts(SMarkerApi In)
        {
            SMarkerApi res = answerClashesParts;
            answerClashesParts = null;
            if (res == null)
            {
                res = In;
            }
            else
            {
                if (In.clash_tests != null)
                {
                    if (res.clash_tests == null)
                        res.clash_tests = In.clash_tests;
                    else
                        res.clash_tests.AddRange(In.clash_tests);
                }
                if (In.markers != null)
                {
                    if (res.markers == null)
                        res.markers = In.markers;
                    else
                        res.markers.AddRange(In.markers);
                }
            }
            return res;
        }
        public void OpClashesGetPreview(AppCadMirrorClient appCad, Action<bool, List<ClashTest>, List<SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request(name: "rpcRequestClashes", bytes: SMarkerApi.SerializeToBytes(new SMarkerApi() { code = SMarkerApi.Code.get_clashes_preview }),
                        answer: delegate (RPC.Result rpcRes, byte[] data)
                        {
                            MainThreadActions.Add(delegate ()
                            {
                                if (rpcRes != RPC.Result.Ok)
                                {
                                    SLog.Write("OpClashesGetPreview rpc error: " + rpcRes);
                                    if (App.THIS.markersWindow != null)
                                        App.THIS.markersWindow.close();
                                    opEnded.Invoke(false, null, null);
                                    return;
                                }
                                SMarkerApi api = SMarkerApi.Deserialize(data);
                                SMarkerApi api2 = addClashesParts(api);
                                opEnded.Invoke(api2.result == 0, api2.clash_tests, api2.markers);
                            });
                        });
        }

    }
}
