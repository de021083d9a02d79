/*
 * Runs one interactive export, link, markers, clashes or night request from a connected CAD client
 * as a chain of callbacks inside requestExport. All the steps are local closures that share the
 * captured project, cadScene, dbProjectImportRec, lockDBProgress and answer variables. Each step
 * either moves to the next step through a markers-window dialog or an asynchronous service call,
 * or finishes through end/end_data. Results from background callbacks are queued with
 * MainThreadActions.Add before they touch the UI or the shared state. The chain starts on the WPF
 * dispatcher: it restores the login, then resolves the project either from an explicit reference
 * or from the stored CAD link.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using LocResources;
using DorviLin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using vib;
using vib.db;
using vim;


namespace BribeRo
{
  public partial class AppShareGUIMaster : AppMasterClient
  {
    /// <summary>
    /// Returns at once, because the whole flow is queued on the dispatcher. answer receives one
    /// serialized MsgArg holding the viewer peer id, or -1, and it is called at most once.
    /// exportType picks both the branch of the flow and the statistics it records.
    /// </summary>
    private void requestExport(
      AppCadMirrorClient appCad,
      IntPtr hwnd,
      AppShareGUIMaster.ExportType exportType,
      ProjectReference _projectReference,
      Action<byte[]> answer)
    {
      // Shared, mutable state for every closure below. doRenew, the selectScene back path and
      // end_data reset or dispose it, so any step may find it null after the user goes back.
      ProjectLink dbProjectImportRec = (ProjectLink) null;
      ProgressAsyncInterface lockDBProgress = (ProgressAsyncInterface) null;
      Project project = (Project) null;
      Project.Cad cadScene = (Project.Cad) null;
      // Plain CAD hosts get a zero hwnd, so the project picker opened later through
      // requestProject(hwnd) is not given the CAD window handle.
      if (appCad.config.type == AppType.cad2d || appCad.config.type == AppType.cad3d || appCad.config.type == AppType.skp)
        hwnd = IntPtr.Zero;
      // The single exit point. res is negative for failure, 0 for success or a user cancel, and
      // viewer_peerid is -1 when no viewer was launched.
      Action<int, int> end_data = (Action<int, int>) ((res, viewer_peerid) =>
      {
        SLog.Write("RequestExport.Stage: end_data");
        Action<byte[]> reply = answer;
        if (reply == null)
          return;
        // answer is cleared before any other work, so a repeated or nested call, for example a
        // late disconnect or a second dialog callback, returns at the null check above.
        answer = (Action<byte[]>) null;
        if (lockDBProgress != null)
        {
          // Cancels the pending database lock request taken by lockDB or tryConvert2to4AndSync, so
          // it does not outlive the request.
          lockDBProgress.CancelRequest();
          lockDBProgress = (ProgressAsyncInterface) null;
        }
        if (project != null)
        {
          // On failure or an aborted export, doDeleteBranch runs on the project before it is
          // disposed.
          if (res < 0)
            this.doDeleteBranch(project);
          project.Dispose();
        }
        switch (appCad.config.type)
        {
          case AppType.cadViewer2d:
          case AppType.cadViewer3d:
            // Viewer-type clients are told to exit once the request is over, but only while they
            // are still connected.
            if (appCad.IsConnected)
            {
              appCad.rpc.action("rpcActionExit", (byte[]) null, (AppCommon) appCad, false);
              break;
            }
            break;
        }
        // Example: a launched viewer with peer id 7 makes the reply carry asInt.val = 7, and every
        // failure path carries -1.
        reply(MsgArg.SerializeToBytes(new MsgArg()
        {
          asInt = new MsgArgInt()
          {
            val = viewer_peerid
          }
        }));
        if (App.THIS.markersWindow != null)
        {
          // While the markers window is showing an error, the method returns before closing it and
          // before App.OpAppExit, so the error stays on screen.
          if (App.THIS.markersWindow.error_show)
            return;
          App.THIS.markersWindow.close();
        }
        App.OpAppExit(res);
      });
      // Shorthand for finishing without a viewer, which is the same as end_data(res, -1) plus its
      // own log line.
      Action<int> end = (Action<int>) (res =>
      {
        SLog.Write("RequestExport.Stage: end");
        end_data(res, -1);
      });
      Action<vim.ExportParams> exportOk = (Action<vim.ExportParams>) (exportParams =>
      {
        SLog.Write("RequestExport.Stage: exportOk");
        // Runs after doExport succeeds. The moveImportToViewer result comes back off the UI
        // thread, so it is queued to the main thread before any window work.
        this.moveImportToViewer(project, (Action<amazon.lib.ResultInfo, AppViewerMirrorClient>) ((res, viewer) => MainThreadActions.Add((Action) (() =>
        {
          if (!res.IsOk)
          {
            SLog.Write("commit changes error: {0}", (object) res.ToString());
            this.showError(res);
            end(-1);
          }
          else
          {
            if (App.THIS.markersWindow != null)
              App.THIS.markersWindow.close();
            string afterLoading = (string) null;
            // model3d wins over sheets. When both are false, afterLoading stays null and
            // launchViewer gets no scene-mode hint.
            if (exportParams.model3d)
              afterLoading = "afterLoadingSceneMode=Mode3d";
            else if (exportParams.sheets)
              afterLoading = "afterLoadingSceneMode=Mode2d";
            launchViewer(project, afterLoading, (Action<amazon.lib.ResultInfo, AppViewerMirrorClient>) ((resInfo, _viewer) =>
            {
              if (_viewer != null)
              {
                // The new viewer gets the CAD client's peer id through rpcActivateMarkers, and its
                // own PeerID becomes the reply value.
                _viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg()
                {
                  asInt = new MsgArgInt()
                  {
                    val = appCad.PeerID
                  }
                }), (AppCommon) _viewer, false);
                end_data(0, _viewer.PeerID);
              }
              else
                end(-1);
            }));
          }
        }))));
      });
      // Markers path: no export happens. It only launches a viewer on the already selected project
      // and hands it the CAD peer id.
      Action markersOk = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: markersOk");
        if (App.THIS.markersWindow != null)
          App.THIS.markersWindow.close();
        // A null viewer ends with -1 in both fields, the same outcome as end(-1).
        launchViewer(project, (string) null, (Action<amazon.lib.ResultInfo, AppViewerMirrorClient>) ((resInfo, _viewer) =>
        {
          if (_viewer != null)
          {
            _viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg()
            {
              asInt = new MsgArgInt()
              {
                val = appCad.PeerID
              }
            }), (AppCommon) _viewer, false);
            end_data(0, _viewer.PeerID);
          }
          else
            end_data(-1, -1);
        }));
      });
      Action clashesOk = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: clashesOk");
        // doExportClashes reports its own result and viewer peer id, and those are passed straight
        // to end_data.
        this.doExportClashes(appCad, project, (Action<int, int>) ((res, viewer_peerid) => end_data(res, viewer_peerid)));
      });
      Action nightOk = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: nightOk");
        // The night export finishes with success and no viewer, because requestNightExport only
        // calls back on completion.
        end_data(0, -1);
      });
      // These delegates are declared as null first and assigned further down. C# requires a
      // captured local to be definitely assigned before the lambda that uses it, and these steps
      // call each other in cycles.
      Action selectNewOrExist = (Action) null;
      Action selectExist = (Action) null;
      Action<ProjectReference> link = (Action<ProjectReference>) null;
      // Starts the project choice over. It drops the link record, the scene and the lock, then
      // reopens the new-or-existing dialog. It does not call end, so the request stays open.
      Action doRenew = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: doRenew");
        dbProjectImportRec = (ProjectLink) null;
        project?.Dispose();
        cadScene = (Project.Cad) null;
        if (lockDBProgress != null)
        {
          lockDBProgress.CancelRequest();
          lockDBProgress = (ProgressAsyncInterface) null;
        }
        selectNewOrExist();
      });
      Action export = (Action) null;
      // Assigned after its declaration so that the back answer from the scene check can call
      // export again and reopen the options dialog.
      export = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: export");
        switch (exportType)
        {
          case AppShareGUIMaster.ExportType.Export:
            // Full export chain: options, then the only-selected check, then the existing-scenes
            // check, then branch creation, then doExport, then exportOk. A null exportParams means
            // the dialog was closed, and renew chooses between starting over and ending with -1.
            this.requestExportOptions(AppShareGUIMaster.ExportType.Export, appCad, project, cadScene, (Action<vim.ExportParams, bool>) ((exportParams, renew) =>
            {
              if (exportParams == null)
              {
                if (renew)
                {
                  doRenew();
                }
                else
                {
                  SLog.Write("RequestExport.Stage: export options cancel");
                  end(-1);
                }
              }
              else
                MainThreadActions.Add((Action) (() => this.checkExportOnlySelected(appCad, (Action<bool, bool>) ((next, only_selected) =>
                {
                  if (next)
                  {
                    Project project1 = project;
                    vib.Project.Cad cadScene1 = cadScene;
                    // cancel ends the request and back reopens the options. Only the case with
                    // both flags false goes on to the export.
                    Action<bool, bool> check = (Action<bool, bool>) ((cancel, back) =>
                    {
                      if (!cancel && !back)
                      {
                        // The export is written into a branch that doCreateBranch creates. When
                        // that fails, the export never starts and the request ends with -1.
                        if (!doCreateBranch(project))
                        {
                          amazon.lib.ResultInfo resInfo = new amazon.lib.ResultInfo(Result.ExportError, "Not create import branch");
                          SLog.Write(resInfo.ToString());
                          this.showError(resInfo);
                          end(-1);
                        }
                        else
                          this.doExport(appCad, project, cadScene, exportParams, only_selected, (Action<RPC.Result, amazon.lib.ResultInfo, string>) ((resRpc, resInfo, custom) =>
                          {
                            // Success needs all three parts: an Ok RPC result, an Ok ResultInfo
                            // and an empty custom message. Any of them failing shows the error and
                            // ends with -1.
                            if (resRpc == RPC.Result.Ok && resInfo.IsOk && string.IsNullOrEmpty(custom))
                              exportOk(exportParams);
                            else
                            {
                              this.showError(resRpc, resInfo, custom);
                              end(-1);
                            }
                          }));
                      }
                      else if (cancel)
                      {
                        SLog.Write("RequestExport.Stage: export check exist scenes cancel");
                        end(-1);
                      }
                      else
                      {
                        if (!back)
                          return;
                        // Back from the scene check re-enters export, which reopens
                        // requestExportOptions with the same project and cadScene.
                        export();
                      }
                    });
                    this.requestCheckExistScenes(project1, cadScene1, check);
                  }
                  else
                  {
                    SLog.Write("RequestExport.Stage: export only select cancel");
                    end(-1);
                  }
                }))));
            }));
            break;
          case AppShareGUIMaster.ExportType.Night:
            // Night path: the same options dialog and scene check, but no branch and no doExport.
            // Work is handed to requestNightExport.
            this.requestExportOptions(AppShareGUIMaster.ExportType.Night, appCad, project, cadScene, (Action<vim.ExportParams, bool>) ((exportParams, renew) =>
            {
              if (exportParams == null)
              {
                if (renew)
                {
                  doRenew();
                }
                else
                {
                  SLog.Write("RequestExport.Stage: export night options cancel");
                  end(-1);
                }
              }
              else
              {
                Project project2 = project;
                vib.Project.Cad cadScene2 = cadScene;
                Action<bool, bool> check = (Action<bool, bool>) ((cancel, back) =>
                {
                  if (!cancel && !back)
                  {
                    // The database lock from the earlier step is cancelled before the night export
                    // is queued. This is the only path that releases it before end_data.
                    ProgressAsyncInterface lockDBProgress2 = lockDBProgress;
                    if (lockDBProgress2 != null)
                    {
                      lockDBProgress2.CancelRequest();
                      lockDBProgress = (ProgressAsyncInterface) null;
                    }
                    this.requestNightExport(appCad, project, cadScene, (Action) (() => nightOk()));
                  }
                  else if (cancel)
                  {
                    SLog.Write("RequestExport.Stage: export night check exist scenes cancel");
                    end(-1);
                  }
                  else
                  {
                    if (!back)
                      return;
                    export();
                  }
                });
                this.requestCheckExistScenes(project2, cadScene2, check);
              }
            }));
            break;
        }
      });
      Action selectScene = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: selectScene");
        // Asks which CAD scene of the opened project to export into, using the cad_id and path
        // from the stored link. So dbProjectImportRec must be non-null here, as it is after
        // convertAndSync.
        this.requestSelectScene(project, appCad.config.type, dbProjectImportRec.cad_id, dbProjectImportRec.cad_file_path, (Action<amazon.lib.ResultInfo, Project.Cad, bool>) ((resInfo, cad, back) =>
        {
          if (back)
          {
            // Back discards the opened project and its lock, then returns to the project list.
            // Unlike doRenew, this sets project to null.
            dbProjectImportRec = (ProjectLink) null;
            project.Dispose();
            project = (Project) null;
            ProgressAsyncInterface lockDBProgress2 = lockDBProgress;
            if (lockDBProgress2 != null)
            {
              lockDBProgress2.CancelRequest();
              lockDBProgress = (ProgressAsyncInterface) null;
            }
            selectExist();
          }
          else if (cad == null)
          {
            // A null scene with an Ok result is a user cancel and ends with 0. With an error
            // result, the error is shown and the request ends with -1.
            if (resInfo.IsOk)
            {
              SLog.Write("RequestExport.Stage: selectScene cancel");
              end(0);
            }
            else
            {
              this.showError(resInfo);
              end(-1);
            }
          }
          else
          {
            cadScene = cad;
            export();
          }
        }));
      });
      Action createNew = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: createNew");
        // The default title stays only when the document name can't be parsed, because any
        // exception from GetFileNameWithoutExtension is swallowed. Example: "plan.dwg" gives
        // "plan".
        string title = "New Project";
        try
        {
          title = Path.GetFileNameWithoutExtension(appCad.documentActive);
        }
        catch
        {
        }
        this.requestCreateProject(title, (Action<amazon.lib.ResultInfo, Project, bool>) ((createResInfo, prj, back) =>
        {
          if (back)
          {
            selectNewOrExist();
          }
          else
          {
            if (prj == null)
            {
              if (createResInfo.IsOk)
              {
                SLog.Write("RequestExport.Stage: createNew cancel");
                end(0);
              }
              else
              {
                this.showError(createResInfo);
                end(-1);
              }
            }
            else
            {
              project = prj;
              // Every type except Link records the CAD link to the new project here. Link stores
              // it only later, when the user confirms in the link dialog.
              if (exportType != AppShareGUIMaster.ExportType.Link)
              {
                dbProjectImportRec = this.updateCadLink(project.GetProjectReference().BucketName, project.GetProjectReference().FolderName, appCad.config.custom_id, appCad.documentActive, out bool? newimport);
                if (exportType == AppShareGUIMaster.ExportType.Markers || exportType == AppShareGUIMaster.ExportType.Clashes)
                {
                  // newimport null records nothing. true records ViewerLastLink and ViewerLink,
                  // and false records only ViewerLink.
                  if (newimport.HasValue)
                  {
                    if (newimport.Value)
                      Statistic.Add(StatActionType.ViewerLastLink, 0.0f, (Dictionary<string, string>) null);
                    Statistic.Add(StatActionType.ViewerLink, 0.0f, (Dictionary<string, string>) null);
                  }
                }
              }
              switch (exportType)
              {
                case AppShareGUIMaster.ExportType.Link:
                  // The reference is taken before Dispose, and project is nulled so end_data will
                  // not dispose it a second time.
                  ProjectReference projectReference = project.GetProjectReference();
                  project.Dispose();
                  project = (Project) null;
                  link(projectReference);
                  break;
                case AppShareGUIMaster.ExportType.Markers:
                  markersOk();
                  break;
                case AppShareGUIMaster.ExportType.Clashes:
                  clashesOk();
                  break;
                default:
                  // Export and Night on a new project: lock the database, select the viewer
                  // revision, then create the CAD scene directly instead of showing selectScene.
                  ProjectReference projectReference1 = prj.GetProjectReference();
                  lockDB(projectReference1, (Action<RPC.Result, ProgressAsyncInterface>) ((lockRes, lockProgress) =>
                  {
                    // The lock progress is stored right away, on the callback thread, so a later
                    // end or doRenew can cancel it even before the queued action runs.
                    lockDBProgress = lockProgress;
                    MainThreadActions.Add((Action) (() =>
                    {
                      if (lockRes != RPC.Result.Ok)
                      {
                        this.showError(lockRes);
                        end(-1);
                      }
                      else
                      {
                        project.Prj4_selectViewerRevision();
                        cadScene = this.createCadScene(project, appCad.config.type, dbProjectImportRec.cad_id, dbProjectImportRec.cad_file_path);
                        if (cadScene == null)
                        {
                          this.showError(new amazon.lib.ResultInfo(Result.ExportError, "don't create cad scene"));
                          end(-1);
                        }
                        else
                        {
                          Statistic.Add(StatActionType.ViewerNewLink, 0.0f, (Dictionary<string, string>) null);
                          export();
                        }
                      }
                    }));
                  }));
                  break;
              }
            }
          }
        }));
      });
      // Turns a failed tryConvert2to4AndSync into a message and a dialog. A non-Ok RPC result sets
      // neither flag, so it falls through to the plain show_error.
      Action<ProjectReference, RPC.Result, amazon.lib.ResultInfo> doConvertAndSyncErrorRenew = (Action<ProjectReference, RPC.Result, amazon.lib.ResultInfo>) ((projectReference, rpcRes, resInfo) =>
      {
        string message = string.Empty;
        bool internalError = false;
        bool canRenew = false;
        if (rpcRes != RPC.Result.Ok)
        {
          message = string.Format(LocResources.Resources.Error_Internal + ". Rpc: {0}", (object) rpcRes.ToString());
        }
        else
        {
          switch (resInfo.res)
          {
            case Result.ProjectInactive:
              message = LocResources.Resources.Error_ProjectInactive;
              canRenew = true;
              break;
            case Result.NetworkPathUnavailable:
              // A network path that can't be reached only shows a warning naming LocalStoragePath,
              // then returns without calling end or doRenew.
              message = string.Format(LocResources.Resources.Error_NetworkPathUnavailable1, (object) projectReference.LocalStoragePath);
              App.THIS.markersWindow.show_warning(message, LocResources.Resources.Error_NetworkPathUnavailable2);
              return;
            case Result.AccessDenied:
              message = LocResources.Resources.Error_NotEnoughRights;
              canRenew = true;
              break;
            case Result.NotFound:
              message = LocResources.Resources.Error_LinkedProjectNotFound;
              canRenew = true;
              break;
            default:
              message = string.Format(LocResources.Resources.Error_Internal + ". {0}", (object) resInfo.ToString());
              internalError = true;
              break;
          }
        }
        SLog.Write("RequestExport.Stage: doConvertAndSyncErrorRenew: {0}", (object) message);
        // Inactive, access-denied and not-found projects offer renew. Unexpected results use the
        // error variant of the same choice. In both dialogs, renew goes back to the project choice
        // and anything else ends with -1.
        if (canRenew)
        {
          App.THIS.markersWindow.show_renew(message, (Action<bool>) (renew =>
          {
            if (renew)
              doRenew();
            else
              end(-1);
          }));
        }
        else if (internalError)
        {
          App.THIS.markersWindow.show_error_renew(message, (Action<bool>) (renew =>
          {
            if (renew)
              doRenew();
            else
              end(-1);
          }));
        }
        else
          App.THIS.markersWindow.show_error(message);
      });
      Action<string, string> otherRegion = (Action<string, string>) ((prjRegion, loginRegion) =>
      {
        SLog.Write("RequestExport.Stage: otherRegion");
        // Shown when the project's region differs from the signed-in user's region. The user can
        // pick another project or end with -1.
        App.THIS.markersWindow.show_region(prjRegion, loginRegion, (Action<bool>) (renew =>
        {
          if (renew)
          {
            doRenew();
          }
          else
          {
            SLog.Write("RequestExport.Stage: otherRegion cancel");
            end(-1);
          }
        }));
      });
      Action<ProjectReference> convertAndSync = (Action<ProjectReference>) (projectReference =>
      {
        SLog.Write("RequestExport.Stage: convertAndSync");
        bool trySync = true;
        // Opens the chosen project, running any conversion and sync it needs, and takes the
        // database lock. All four results arrive off the UI thread.
        this.tryConvert2to4AndSync(projectReference, trySync, exportType, (Action<RPC.Result, amazon.lib.ResultInfo, ProgressAsyncInterface, Project>) ((rpcRes, resInfo, lockProgress, prj) =>
        {
          lockDBProgress = lockProgress;
          MainThreadActions.Add((Action) (() =>
          {
            if (prj == null)
            {
              // A null project with no error means the user cancelled inside the conversion and
              // ends with 0. Errors go to the error dialog only while the markers window exists,
              // and otherwise end with -1.
              if (rpcRes != RPC.Result.Ok || !resInfo.IsOk)
              {
                string logError = string.Format("rpc: {0}, result: {1}", (object) rpcRes.ToString(), (object) resInfo);
                SLog.Write("RequestExport.tryConvert2to4AndSync: error: {0}", (object) logError);
                if (App.THIS.markersWindow != null)
                  doConvertAndSyncErrorRenew(projectReference, rpcRes, resInfo);
                else
                  end(-1);
              }
              else
              {
                SLog.Write("RequestExport.Stage: convertAndSync cancel");
                end(0);
              }
            }
            else
            {
              project = prj;
              // A last viewer revision id of 0 means there is no viewer revision yet, so one is
              // created. Otherwise the last revision is selected.
              int lastRevision = project.Prj4_QueryLastRevision(ProjectBranchType.Viewer);
              if (lastRevision != 0)
              {
                project.Prj4_SelectRevisonById(lastRevision);
              }
              else
              {
                project.Prj4_createRevisionBranch(ProjectBranchType.Viewer, true, true);
              }
              // The CAD link is refreshed to point at this project before branching. This gives
              // selectScene the cad_id and cad_file_path it reads.
              dbProjectImportRec = this.updateCadLink(projectReference.BucketName, projectReference.FolderName, appCad.config.custom_id, appCad.documentActive, out bool? newimport);
              if (exportType == AppShareGUIMaster.ExportType.Markers || exportType == AppShareGUIMaster.ExportType.Clashes)
              {
                if (newimport.HasValue)
                {
                  if (newimport.Value)
                    Statistic.Add(StatActionType.ViewerLastLink, 0.0f, (Dictionary<string, string>) null);
                  Statistic.Add(StatActionType.ViewerLink, 0.0f, (Dictionary<string, string>) null);
                }
              }
              switch (exportType)
              {
                case AppShareGUIMaster.ExportType.Markers:
                  markersOk();
                  break;
                case AppShareGUIMaster.ExportType.Clashes:
                  clashesOk();
                  break;
                default:
                  selectScene();
                  break;
              }
            }
          }));
        }));
      });
      Action<ProjectReference> checkLock = (Action<ProjectReference>) (projectReference =>
      {
        SLog.Write("RequestExport.Stage: checkLock");
        // If the project folder is held under the "LockHostDB" name, the user must confirm before
        // the sync goes ahead. Declining ends with -1.
        if (appShare.IsLockHost("LockHostDB", this.projectFolder(projectReference)))
        {
          App.THIS.markersWindow.show_lock(projectReference, "LockHostDB", (Action<bool>) (next =>
          {
            if (next)
            {
              convertAndSync(projectReference);
            }
            else
            {
              SLog.Write("RequestExport.Stage: checkLock cancel");
              end(-1);
            }
          }));
        }
        else
          convertAndSync(projectReference);
      });
      // Link mode ends the request with 0 in every case except renew. It never opens the project
      // or launches a viewer.
      link = (Action<ProjectReference>) (projectReference =>
      {
        SLog.Write("RequestExport.Stage: link {0}", projectReference != null ? (object) projectReference.ToString() : (object) "empty");
        if (projectReference == null)
        {
          App.THIS.markersWindow.show_emptylink((Action<bool>) (change =>
          {
            if (change)
            {
              doRenew();
            }
            else
            {
              SLog.Write("RequestExport.Stage: emptylink end");
              end(0);
            }
          }));
        }
        else
        {
          // projectTitleAndPreview delivers the title and the preview through separate callbacks.
          // The title opens the link dialog, and the preview fills it in when it arrives.
          this.projectTitleAndPreview(projectReference, (Action<string>) (title => App.THIS.markersWindow.show_link(title, (Action<bool>) (change =>
          {
            if (change)
            {
              doRenew();
            }
            else
            {
              // Confirming an existing link stores the CAD link and records the same statistics as
              // the other paths, then ends with 0.
              dbProjectImportRec = this.updateCadLink(projectReference.BucketName, projectReference.FolderName, appCad.config.custom_id, appCad.documentActive, out bool? newimport);
              if (newimport.HasValue)
              {
                if (newimport.Value)
                  Statistic.Add(StatActionType.ViewerLastLink, 0.0f, (Dictionary<string, string>) null);
                Statistic.Add(StatActionType.ViewerLink, 0.0f, (Dictionary<string, string>) null);
              }
              SLog.Write("RequestExport.Stage: link end");
              end(0);
            }
          }))), (Action<BitmapImage>) (bitmap =>
          {
            App thrActiveApp = App.THIS;
            // The preview can arrive after the window or the App instance has gone, so it is
            // dropped when either is null.
            if ((thrActiveApp != null ? thrActiveApp.markersWindow : (MarkersWindow) null) == null)
              return;
            App.THIS.markersWindow.link_set_preview(bitmap);
          }));
        }
      });
      Action<ProjectReference> selected = (Action<ProjectReference>) (projectReference =>
      {
        SLog.Write("RequestExport.Stage: selected");
        string _region = this.projectRegion(projectReference);
        // The region check is skipped when the project has no region or the user has none.
        // Example: a project in "eu" with a user in "us" goes to otherRegion, and matching ids
        // continue.
        if (!string.IsNullOrEmpty(_region) && App.ShareGUI.usr.region != null && string.Compare(_region, App.ShareGUI.usr.region.id) != 0)
          otherRegion(_region, App.ShareGUI.usr.region.id);
        else if (exportType == AppShareGUIMaster.ExportType.Link)
          link(projectReference);
        else
          checkLock(projectReference);
      });
      Action<ProjectReference> convert2to4 = (Action<ProjectReference>) (projectReference =>
      {
        SLog.Write("RequestExport.Stage: convert2to4");
        // The user confirms converting a project that checkNeddedConvert2to4 flagged. Back returns
        // to the project list, a decline ends with 0, and confirm continues through selected.
        App.THIS.markersWindow.show_convert((Action<bool, bool>) ((ok, back) =>
        {
          if (back)
          {
            selectExist();
          }
          else
          {
            if (!ok)
            {
              SLog.Write("RequestExport.Stage: convert2to4 cancel");
              end(0);
            }
            else
              selected(projectReference);
          }
        }));
      });
      Action<ProjectReference> checkLock399 = (Action<ProjectReference>) (projectReference =>
      {
        SLog.Write("RequestExport.Stage: checkLock399");
        // The same lock confirmation as checkLock, but under the "LockHostProject" name, and taken
        // before the conversion dialog.
        if (appShare.IsLockHost("LockHostProject", this.projectFolder(projectReference)))
        {
          App.THIS.markersWindow.show_lock(projectReference, "LockHostProject", (Action<bool>) (next =>
          {
            if (next)
            {
              convert2to4(projectReference);
            }
            else
            {
              SLog.Write("RequestExport.Stage: checkLock399 cancel");
              end(-1);
            }
          }));
        }
        else
          convert2to4(projectReference);
      });
      selectExist = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: selectExist");
        // hwnd is IntPtr.Zero for plain CAD hosts, because of the reset at the top of the method.
        this.requestProject(hwnd, (Action<amazon.lib.RevisionControl.ProjectItem, bool>) ((projectItem, back) =>
        {
          if (back)
          {
            selectNewOrExist();
          }
          else
          {
            if (projectItem == null)
            {
              SLog.Write("RequestExport.Stage: selectExist cancel");
              end(0);
            }
            else
            {
              // The wait screen stays up while the version check runs. Cancelling it ends with -1
              // even if the check later calls back.
              App.THIS.markersWindow.show_wait((Action) (() => end(-1)), MarkersWindow.WaitMessageId.CheckVersion, true);
              if (exportType == AppShareGUIMaster.ExportType.Link)
                link(projectItem.Reference);
              else
                this.checkNeddedConvert2to4(projectItem.Reference, (Action<Result, bool>) ((res, nedded) => MainThreadActions.Add((Action) (() =>
                {
                  // A failed check ends with -1. Otherwise the project goes either through the
                  // lock and conversion dialogs, or straight to selected.
                  if (res != Result.Ok)
                  {
                    this.showError(new amazon.lib.ResultInfo(res));
                    end(-1);
                  }
                  else if (nedded)
                    checkLock399(projectItem.Reference);
                  else
                    selected(projectItem.Reference);
                }))));
            }
          }
        }));
      });
      selectNewOrExist = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: selectNewOrExist");
        // The dialog's bool? is three-way: null cancels with 0, true creates a new project and
        // false picks an existing one.
        App.THIS.markersWindow.show_new_or_exist((Action<bool?>) (res =>
        {
          if (!res.HasValue)
          {
            SLog.Write("RequestExport.Stage: selectNewOrExist cancel");
            end(0);
          }
          else
          {
            if (res.Value)
              createNew();
            else
              selectExist();
          }
        }));
      });
      Action loginOn = (Action) (() =>
      {
        App.THIS.markersWindow.updateSignControl();
        SLog.Write("RequestExport.Stage: loginOn");
        // A reference passed in by the caller skips the stored-link lookup entirely.
        if (_projectReference != null)
        {
          selected(_projectReference);
        }
        else
        {
          dbProjectImportRec = this.findCadLink(appCad.config.custom_id, appCad.documentActive);
          if (dbProjectImportRec != null)
          {
            // A link found for this document but saved with a different cad_id is re-tagged with
            // the current custom_id.
            if (!string.Equals(dbProjectImportRec.cad_id, appCad.config.custom_id))
            {
              dbProjectImportRec.cad_id = appCad.config.custom_id;
              this.updateCadLink(dbProjectImportRec, out bool? _);
            }
            bool linkValid = true;
            try
            {
              string folderPath = (string) null;
              // A stored link is only reused when its project folder exists under the working
              // folder. When the link has no bucketName, it is read from the project's params, and
              // a project that won't open makes the link invalid.
              if (!string.IsNullOrEmpty(dbProjectImportRec.folderName))
                folderPath = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, dbProjectImportRec.folderName);
              if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
              {
                if (string.IsNullOrEmpty(dbProjectImportRec.bucketName))
                {
                  Project linkedProject = Project.Open(ProjectReference.MakeFilePath(dbProjectImportRec.folderName), (string) null, true, false);
                  if (linkedProject != null)
                  {
                    if (!string.IsNullOrEmpty(linkedProject.Params.bucketName))
                    {
                      dbProjectImportRec.bucketName = linkedProject.Params.bucketName;
                      this.updateCadLink(dbProjectImportRec, out bool? _);
                    }
                    linkedProject.Dispose();
                  }
                  else
                    linkValid = false;
                }
              }
              else if (!string.IsNullOrEmpty(dbProjectImportRec.bucketName))
              {
                // With no usable folderName, a folder named after the bucket is tried and adopted
                // as folderName. In Link mode a missing folder still leaves the link valid, so the
                // link dialog can show it.
                folderPath = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, dbProjectImportRec.bucketName);
                if (Directory.Exists(folderPath))
                {
                  dbProjectImportRec.folderName = dbProjectImportRec.bucketName;
                  this.updateCadLink(dbProjectImportRec, out bool? _);
                }
                else if (exportType != AppShareGUIMaster.ExportType.Link)
                  linkValid = false;
              }
              else
                linkValid = false;
            }
            catch (Exception ex)
            {
              SLog.Write(ex.ToString());
              // Any exception during validation counts the link as invalid, so the stale record is
              // deleted below instead of stopping the request.
              linkValid = false;
            }
            if (linkValid)
            {
              // The reference passes null as its third argument and rebuilds the file path from
              // folderName.
              selected(new ProjectReference(dbProjectImportRec.bucketName, ProjectReference.MakeFilePath(dbProjectImportRec.folderName), (string) null));
            }
            else
            {
              // An invalid link is deleted. Link mode then shows the empty-link dialog, and other
              // modes ask for a new or existing project.
              this.deleteCadLink(dbProjectImportRec);
              dbProjectImportRec = (ProjectLink) null;
              if (exportType == AppShareGUIMaster.ExportType.Link)
                link((ProjectReference) null);
              else
                selectNewOrExist();
            }
          }
          else if (exportType == AppShareGUIMaster.ExportType.Link)
            link((ProjectReference) null);
          else
            selectNewOrExist();
        }
      });
      Action login = (Action) (() =>
      {
        SLog.Write("RequestExport.Stage: login");
        // A failed or declined sign-in ends with -1. Success continues exactly as a restored login
        // does.
        App.THIS.markersWindow.show_login((Action<bool>) (res_login =>
        {
          if (!res_login)
          {
            end(-1);
          }
          else
          {
            loginOn();
          }
        }));
      });
      Action<AppClient> onAppDisconnected = (Action<AppClient>) (app =>
      {
        // Other clients disconnecting are ignored. Once the request has ended, a late disconnect
        // is harmless because end_data returns at its answer check.
        if ((object) app != (object) appCad)
          return;
        MainThreadActions.Add((Action) (() =>
        {
          SLog.Write("RequestExport: Cad App ended");
          end(-1);
        }));
      });
      // Everything below runs later on the WPF dispatcher thread, and the method has already
      // returned by then.
      System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Delegate) new Action(() =>
      {
        this.active = true;
        // The action string tells HostStartup which mode started the GUI. "gui" stays only for an
        // export type not listed here.
        string action = "gui";
        switch (exportType)
        {
          case AppShareGUIMaster.ExportType.Export:
            action = "gui_export";
            break;
          case AppShareGUIMaster.ExportType.Link:
            action = "gui_link";
            break;
          case AppShareGUIMaster.ExportType.Markers:
            action = "gui_markers";
            break;
          case AppShareGUIMaster.ExportType.Clashes:
            action = "gui_clashes";
            break;
          case AppShareGUIMaster.ExportType.Night:
            action = "gui_night";
            break;
        }
        ((App) System.Windows.Application.Current).HostStartup(action, true, true);
        try
        {
          // A CAD client with no active document, or one that is already disconnected, ends the
          // request with -1 before any window opens.
          if (string.IsNullOrEmpty(appCad.documentActive) || !appCad.IsConnected)
          {
            end(-1);
          }
          else
          {
            // Only non-viewer CAD clients are watched for disconnects. Viewer clients are handled
            // by the rpcActionExit in end_data instead.
            if (appCad.config.type != AppType.cadViewer2d && appCad.config.type != AppType.cadViewer3d)
              this.OnAppDisconnected += onAppDisconnected;
            SLog.Write("RequestExport from {0}, type {1}", (object) appCad.config.type, (object) exportType);
            this.showMarkersWindow(IntPtr.Zero, null);
            App.THIS.markersWindow.show_wait((Action) (() => end(-1)), MarkersWindow.WaitMessageId.RestoreLogin, true);
            App.ShareGUI.usr.RequestRestore((Action<bool>) (isLogin =>
            {
              // Once answer is null, the request already ended, for example through the wait
              // screen's cancel, so the restore result is ignored.
              if (answer == null)
                return;
              MainThreadActions.Add((Action) (() =>
              {
                if (isLogin)
                  loginOn();
                else
                  login();
              }));
            }));
          }
        }
        catch (Exception ex)
        {
          // Any exception while starting up ends the request with -1, so answer is still called.
          SLog.Write(ex.ToString());
          end(-1);
        }
      }));
    }
  }
}
