/*
 * Drives the GUI side of the clash and export workflow with a CAD plugin over RPC. It requests
 * clash lists, finds or creates the project scene for the open CAD file, and removes other scenes
 * whose files are missing on this machine. It also collects export, sheet, night and selection
 * options through the markers window and finally runs the export task, with progress and
 * statistics. Most RPC replies are queued onto MainThreadActions before touching the UI or the
 * project. Chosen options are kept on cad.import_local.export_params and saved with
 * ImportLocalUpdate, so a later run starts from the previous choices. answerClashesParts and
 * clashesParts are shared between the clash request and the end of an export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DorviLin;
using vim;
using vib;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        // answer params: Ok, list clash_tests, list markers
        public void OpClashesGet(AppCadMirrorClient appCad, List<SMarker> clashes, bool import_xml, Action<bool, List<ClashTest>, List<SMarker>> opEnded)
        {
            // Reset before every clash request; doExport's completion resets it again, so no value
            // set by an earlier request is present when this answer is handled.
            answerClashesParts = null;
            // Sends the given markers with code ClashListRqs, and import_xml travels in the small
            // field. The reply arrives in an RPC callback, so all handling is queued onto
            // MainThreadActions.
            appCad.rpc.request("rpcRequestClashes", SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.ClashListRqs, markers = clashes, small = import_xml }),
                (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        // On any RPC failure the markers window is closed if one exists, and
                        // opEnded gets false with both lists null, so callers must handle null
                        // lists.
                        if (rpcRes != DorviLin.RPC.Result.Ok)
                        {
                            SLog.Write("OpClashesGet rpc error: " + rpcRes);
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }

                        SMarkerApi api = SMarkerApi.Deserialize(data);
                        // Success is reported only when the result code of the api returned by
                        // addClashesParts is 0; its clash tests and markers are passed through as
                        // they are.
                        SMarkerApi newApi = addClashesParts(api);
                        opEnded(newApi.result == 0, newApi.clash_tests, newApi.markers);
                    });
                });
        }

        public Usr usr = new Usr();
        public List<string> sessionLogFiles = new List<string>();


        /// <summary>
        /// Registers this instance as App.ShareGUI, so constructing another instance replaces that
        /// reference.
        /// </summary>
        public AppShareGUIMaster(AppConfig config) : base(config)
        {
            // for singleton
            App.ShareGUI = this;
        }

        /// <summary>
        /// Any AppType without a case here, including values added to the enum later, maps to
        /// HostApp.Id.Unknown. That value is then stored in cad_host_app_id and passed to the
        /// options dialog.
        /// </summary>
        HostApp.Id HostAppId(AppType appType)
        {
            switch (appType)
            {
                case AppType.SketchUp:
                    return HostApp.Id.SketchUp;

                case AppType.ArchiCad:
                    return HostApp.Id.ArchiCad;

                case AppType.ObjectDxf:
                    return HostApp.Id.DxfFile;

                case AppType.Stp:
                    return HostApp.Id.StpFile;

                case AppType.Revit:
                    return HostApp.Id.Revit;

                case AppType.Ifc:
                    return HostApp.Id.Ifc;

                case AppType.Navis:
                    return HostApp.Id.Navis;

                case AppType.Rhino:
                    return HostApp.Id.Rhino;

                case AppType.AutoCad:
                    return HostApp.Id.AutoCad;

                case AppType.Iges:
                    return HostApp.Id.Iges;

                case AppType.Civil3D:
                    return HostApp.Id.Civil3D;

                case AppType.Inventor:
                    return HostApp.Id.Inventor;

                default:
                    return HostApp.Id.Unknown;
            }
        }

        /// <summary>
        /// Which sheet list counts depends on the host type. One type stores sheets as int_sheets,
        /// three types store them as string_sheets, and every other type returns false, meaning
        /// "not empty". requestExportSheetOptions uses the negation as the sheets flag, so for
        /// other types that flag always ends up true.
        /// </summary>
        bool IsNullOrEmptySheetArray(ExportParams exportParams, AppCadMirrorClient appCad)
        {
            switch (appCad.config.type)
            {
                case AppType.Revit:
                    return exportParams.int_sheets == null || exportParams.int_sheets.Count == 0;

                case AppType.Navis:
                case AppType.Rhino:
                case AppType.AutoCad:
                    return exportParams.string_sheets == null || exportParams.string_sheets.Count == 0;

                case AppType.Ifc:
                default:
                    return false;
            }
        }

        /// <summary>
        /// The new scene is named by the file name only; for example "C:\work\plan.dat" gives
        /// "plan.dat". The local import location is then written with the mapped host id. A failed
        /// write returns null, which requestSelectScene reports as ErrorCreateScene.
        /// </summary>
        Project.Cad createCadScene(Project project, AppType cad_app_type, string cad_id, string cad_file_path)
        {
            var cadScenes = project.Prj4_AddCad(new List<string> { Path.GetFileName(cad_file_path) });
            var importLocalLocation = new ImportLocalLocation
            {
                cad_host_app_id = (int)HostAppId(cad_app_type),
                cad_id = cad_id,
                cad_file_path = cad_file_path
            };

            if (!cadScenes.ImportLocalUpdate(importLocalLocation, true))
            {
                SLog.Write("BribeRo: ImportUpdate: db error");
                return null;
            }

            return cadScenes;
        }

        // answer(..., back)
        void requestSelectScene(Project project, AppType cad_app_type, string cad_id, string cad_file_path, Action<amazon.lib.ResultInfo, Project.Cad, bool> answer)
        {
            // Finds or creates the scene for this CAD file and calls answer(result, scene, back),
            // where back is true only when the user went back in the scene dialog. cadResult is
            // captured by step2 and is set either by the path search below or by the dialog.
            Project.Cad cadResult = null;

            // When no scene was chosen, step2 creates one and forces update_import to false,
            // because createCadScene has already written the import location. When a scene was
            // picked in the dialog (update_import true), its import location is rewritten so the
            // scene points at this file.
            Action<bool> step2 = (update_import) =>
            {
                if (cadResult == null)
                {
                    update_import = false;

                    cadResult = createCadScene(project, cad_app_type, cad_id, cad_file_path);
                    if (cadResult == null)
                    {
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorCreateScene, "can't create cad scene"), null, false);
                        return;
                    }
                }

                if (update_import)
                {
                    // A missing import location is built fresh; an existing one is changed in
                    // place before it is saved.
                    var cadImport = cadResult.import_local;
                    if (cadImport == null)
                    {
                        cadImport = new ImportLocalLocation
                        {
                            cad_host_app_id = (int)HostAppId(cad_app_type),
                            cad_id = cad_id,
                            cad_file_path = cad_file_path
                        };
                    }
                    else
                    {
                        cadImport.cad_host_app_id = (int)HostAppId(cad_app_type);
                        cadImport.cad_id = cad_id;
                        cadImport.cad_file_path = cad_file_path;
                    }

                    if (!cadResult.ImportLocalUpdate(cadImport, true))
                    {
                        answer(new amazon.lib.ResultInfo(amazon.lib.Result.ErrorCreateScene, "can't import update"), null, false);
                        return;
                    }
                }

                answer(amazon.lib.ResultInfo.Ok, cadResult, false);
            };


            // Order of the search: a scene already imported from this exact path is reused without
            // any dialog through step2(false), with no import update. Otherwise the user picks in
            // show_scene. A project with no scenes goes straight to creating one.
            var cads = project.Prj4_GetCads(null);
            if (cads.Count > 0)
            {
                foreach (var cad in cads)
                {
                    if (cad.IsLocalImported(cad_file_path))
                    {
                        cadResult = cad;
                        break;
                    }
                }

                if (cadResult == null)
                {
                    // A null cad from the dialog means "new scene": it is counted as
                    // InsertNewScene, and step2 sees cadResult still null and creates the scene.
                    App.THIS.markersWindow.show_scene(cads, cad_file_path, (next_step, cad, back) =>
                    {
                        if (back)
                        {
                            answer(amazon.lib.ResultInfo.Ok, null, true);
                        }
                        else if (next_step)
                        {
                            cadResult = cad;
                            amazon.lib.Statistic.Add(cad == null ? StatActionType.InsertNewScene : StatActionType.OpenLastScene);
                            step2(true);
                        }
                        else
                            answer(amazon.lib.ResultInfo.Ok, null, false);
                    });
                    // Returning here keeps step2 from running before the user answers; the dialog
                    // callback calls step2 later.
                    return;
                }
            }
            else
            {
                amazon.lib.Statistic.Add(StatActionType.InsertNewScene);
            }

            // Reached when a scene matched the path, with no import update, or when the project
            // had no scenes, in which case one is created.
            step2(false);
        }

        /// <summary>
        /// Calls answer(cancel, back). Every scene except the selected one is checked for a
        /// non-empty path whose file does not exist locally and whose location has bit value 2
        /// clear in cloud_flags. If no scene has such a path, it answers (false, false) at once and
        /// shows nothing.
        /// </summary>
        void requestCheckExistScenes(Project project, Project.Cad selected_cad, Action<bool, bool> answer)
        {
            var cads = project.Prj4_GetCads(null);
            // With exactly one scene there are no other scenes to check. With zero scenes the loop
            // below finds nothing, and the call also answers (false, false).
            if (cads.Count == 1)
            {
                answer(false, false);
                return;
            }

            bool all_ok = true;
            foreach (var cad in cads)
            {
                if (cad.UUID != selected_cad.UUID)
                {
                    var body = cad.body;
                    if (body != null)
                    {
                        int range = body.Pathes();
                        for (int index = 0; index < range; index++)
                        {
                            if (body.IsEmpty(index) == false && body.IsLocalExistByIndex(index) == false)
                            {
                                var loc = body.GetLocation(index);
                                // A missing path with bit value 2 set does not count against the
                                // scene.
                                if ((loc.cloud_flags & 2) == 0)
                                {
                                    all_ok = false;
                                    // A single offending path is enough. This break leaves the
                                    // path loop, and the check below leaves the scene loop,
                                    // because only the existence of one such scene matters here.
                                    break;
                                }
                            }
                        }
                    }

                    if (!all_ok)
                        break;
                }
            }

            if (all_ok)
            {
                answer(false, false);
                return;
            }

            // Only when the user neither cancels nor goes back are the scenes scanned again with
            // the same test to list every offending scene. The first scan stopped at the first
            // hit, so it cannot be reused for this list.
            App.THIS.markersWindow.show_empty_scenes("Some of the project scenes weren't found on this computer (project is set to have view-only models on the cloud). They will be removed from the project if you proceed.", (cancel, back) =>
            {
                if (cancel == false && back == false)
                {
                    var remove_list = new List<Project.Cad>();

                    foreach (var cad in cads)
                    {
                        if (cad.UUID != selected_cad.UUID)
                        {
                            var body = cad.body;
                            if (body != null)
                            {
                                int range = body.Pathes();
                                for (int index = 0; index < range; index++)
                                {
                                    if (body.IsEmpty(index) == false && body.IsLocalExistByIndex(index) == false)
                                    {
                                        var loc = body.GetLocation(index);
                                        if ((loc.cloud_flags & 2) == 0)
                                        {
                                            remove_list.Add(cad);
                                            // One offending path marks the whole scene, so the
                                            // path loop stops here.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Removal runs after the list is complete, which keeps cad.Remove() out of the
                    // loop over cads.
                    foreach (var cad in remove_list)
                    {
                        cad.Remove();
                    }
                    // After the removal the caller is told to proceed, as if nothing had been
                    // found.
                    answer(false, false);
                }
                else
                    answer(cancel, back);
            });
        }

        void requestExportSheetOptions(ExportType exportType, AppCadMirrorClient appCad, Project project, Project.Cad cad, bool back_enable, Action<ExportParams, bool /*cancel*/, bool /*back*/> answer)
        {
            // Starts from the saved params, or from defaults with all four flags true. The markers
            // window and its taskbar entry are hidden while the plugin shows its sheet dialog.
            var export_params = cad.import_local.export_params;
            if (export_params == null)
            {
                export_params = new ExportParams
                {
                    model3d = true,
                    render_appearance = true,
                    sheets = true,
                    views = true
                };
            }
            App.THIS.markersWindow.Hide();
            App.THIS.markersWindow.ShowInTaskbar = false;
            ExportSheetsDialog dialog = new ExportSheetsDialog
            {
                export_params = export_params,
                avatarUrl = amazon.lib.Web.CacheDowloadedUrl(UserInfo.CurrentUser.AvatarUrl, false),
                is_online = amazon.lib.Web.LastConnected
            };

            SLog.Write($"RequestExport.Stage: requestExportSheetOptions");
            // The dialog state goes out with params, a cached avatar URL and the online flag. An
            // RPC error or an empty reply is treated as cancel, answer(null, true, false).
            appCad.rpc.request("rpcRequestSheets", ExportSheetsDialog.SerializeToBytes(dialog), (res, data) =>
            {
                MainThreadActions.Add(() =>
                {
                    if (res != DorviLin.RPC.Result.Ok)
                    {
                        SLog.Write($"RequestExport.Stage: requestExportSheetOptions rpc error cancel");
                        answer(null, true, false);
                        return;
                    }

                    if (data != null)
                    {
                        ExportSheetsDialog sheets = ExportSheetsDialog.Deserialize(data);

                        var export_p = sheets.export_params;
                        if (export_p != null)
                        {
                            // The sheets flag is recomputed from the lists actually returned. For
                            // example, sheets=true with an empty int_sheets list for the
                            // integer-sheet host type becomes false. The result is then saved on
                            // the scene.
                            export_p.sheets = !IsNullOrEmptySheetArray(export_p, appCad);
                            cad.import_local.export_params = export_p;
                            cad.ImportLocalUpdate(cad.import_local, true);
                        }

                        // When the reply holds no params, answer still gets the dialog's cancel
                        // and previous flags but null params; the caller then keeps its earlier
                        // params.
                        answer(export_p, sheets.is_cancel, sheets.is_prev);
                    }
                    else
                    {
                        SLog.Write($"RequestExport.Stage: requestExportSheetOptions data == null cancel");
                        answer(null, true, false);
                    }
                });
            });
        }

        /// <summary>
        /// Asks the plugin whether the current view can be exported. An RPC error, an empty reply
        /// or a failed deserialize all answer true, so only an explicit false from the plugin
        /// blocks the export. The callback is not queued here; the caller queues its own handling
        /// onto MainThreadActions.
        /// </summary>
        void checkExportCurrentView(AppCommon appCad, Project project, Project.Cad cad, ExportParams exportParams, Action<bool> answer)
        {
            var exportArgs = new ExportArgs
            {
                project_folder_name = project.GetProjectReference().FolderName,
                project_revision_id = project.currentProjectRev.id,
                document_cad_id = cad.id,
                export_params = exportParams,
                bucket_name = project.GetProjectReference().BucketName
            };

            appCad.rpc.request("rpcRequestCheckCurrentView", ExportArgs.SerializeToBytes(exportArgs), (res, data) =>
            {
                if (res != DorviLin.RPC.Result.Ok)
                {
                    answer(true);
                }
                else if (data != null)
                {
                    try
                    {
                        var arg = MsgArg.Deserialize(data);
                        answer(arg.asBool.val);
                    }
                    catch (Exception ex)
                    {
                        SLog.Write(ex.ToString());
                        answer(true);
                    }
                }
                else answer(true);
            });
        }

        /// <summary>
        /// Calls answer(params, reopen). Night exports show no dialog: defaults are saved only when
        /// nothing was stored, and the stored or new params are answered.
        /// </summary>
        void requestExportOptions(ExportType exportType, AppCadMirrorClient appCad, Project project, Project.Cad cad, Action<ExportParams, bool /*reopen*/> answer)
        {
            var exportParams = cad.import_local.export_params;
            var found = exportParams != null;

            SLog.Write($"RequestExport.Stage: requestExportOptions");
            if (exportType == ExportType.Night)
            {
                if (!found)
                {
                    exportParams = new ExportParams
                    {
                        model3d = true,
                        render_appearance = true,
                        sheets = true,
                        views = true
                    };
                    cad.import_local.export_params = exportParams;
                    cad.ImportLocalUpdate(cad.import_local, true);
                }

                answer(exportParams, false);
            }
            else
            {
                // Defaults here are not saved until the options dialog returns, unlike the night
                // branch above.
                if (!found)
                {
                    exportParams = new ExportParams
                    {
                        model3d = true,
                        render_appearance = true,
                        sheets = true,
                        views = true
                    };
                }

                // show_options is declared as null first so the lambda can call itself, which lets
                // "back" in the sheet dialog reopen the options.
                Action show_options = null;
                show_options = () =>
                {
                    App.THIS.markersWindow.show_options(HostAppId(appCad.config.type), project.Title, exportParams, (next_step, prms, renew) =>
                    {
                        // renew answers (null, true) and skips saving, asking the caller to reopen
                        // the flow.
                        if (renew)
                        {
                            answer(null, true);
                            return;
                        }

                        // The dialog's params are saved before next_step is checked, so they
                        // persist even when the user then cancels.
                        exportParams = prms;
                        cad.import_local.export_params = exportParams;
                        cad.ImportLocalUpdate(cad.import_local, true);
                        if (next_step)
                        {
                            checkExportCurrentView(appCad, project, cad, exportParams, (viewOk) =>
                            {
                                MainThreadActions.Add(() =>
                                {
                                    if (viewOk)
                                    {
                                        // The sheet dialog is shown only when the host supports
                                        // sheets and the sheets flag is set; otherwise the export
                                        // continues with the current params.
                                        if (HostApp.IsPluginSupportSheets(HostAppId(appCad.config.type)) && exportParams.sheets)
                                        {
                                            requestExportSheetOptions(exportType, appCad, project, cad, true, (sprms, cancel, back) =>
                                            {
                                                // The sheet step may return null params, on an RPC
                                                // error or missing data, and then the params from
                                                // the options dialog are kept.
                                                if (sprms != null)
                                                    exportParams = sprms;
                                                if (back)
                                                    show_options();
                                                else if (cancel)
                                                {
                                                    SLog.Write($"RequestExport.Stage: requestExportOptions sheets cancel");
                                                    answer(null, false);
                                                }
                                                else
                                                    answer(exportParams, false);
                                            });
                                        }
                                        else answer(exportParams, false);
                                    }
                                    else
                                    {
                                        SLog.Write("RequestExport.Stage: bad current view");
                                        // This path shows only the warning and gives no answer, so
                                        // the flow stops here.
                                        App.THIS.markersWindow.show_warning("Unable to export current view to Evvirel.", "Please open 3D view first.");
                                    }
                                });
                            });
                        }
                        else
                        {
                            SLog.Write($"RequestExport.Stage: requestExportOptions cancel");
                            answer(null, false);
                        }
                    });
                };

                // Two host types skip the options dialog. When nothing is stored they get params
                // with only model3d set, which are saved before answering.
                switch (appCad.config.type)
                {
                    case AppType.Civil3D:
                    case AppType.Inventor:
                        if (!found)
                        {
                            exportParams = new ExportParams
                            {
                                model3d = true
                            };
                            cad.import_local.export_params = exportParams;
                            cad.ImportLocalUpdate(cad.import_local, true);
                        }
                        answer(exportParams, false);
                        break;

                    default:
                        show_options();
                        break;
                }
            }
        }


        void requestNightExport(AppCadMirrorClient appCad, Project project, Project.Cad cad, Action answer)
        {
            // Asks the plugin for view names. An RPC error, an empty reply or a failed deserialize
            // leaves an empty list, and the night dialog is still shown.
            appCad.rpc.request("rpcRequestGetViews", null, (res, data) =>
            {
                MainThreadActions.Add(() =>
                {
                    List<string> views = new List<string>();
                    if (res == DorviLin.RPC.Result.Ok && data != null)
                    {
                        try
                        {
                            var arg = MsgArg.Deserialize(data);
                            views = arg.asStrings.list;
                        }
                        catch (Exception ex)
                        {
                            SLog.Write(ex.ToString());
                        }
                    }

                    var ex_params = cad.import_local;
                    // answer runs only from the dialog's confirm callback, after the night params
                    // are saved and, when appShare exists, the import scheduler action has been
                    // sent.
                    App.THIS.markersWindow.show_night(HostAppId(appCad.config.type), ex_params, project.IsLocal, views, (night_params) =>
                    {
                        cad.ImportLocalUpdate(night_params, true);
                        if (appShare != null)
                        {
                            appShare.rpc.action("rpcActionActivateImportSheduler", null, appShare);
                        }
                        answer();
                    });
                });
            });
        }

        void doExport(AppCommon appCad, Project project, Project.Cad cad, ExportParams exportParams, bool only_selected, Action<DorviLin.RPC.Result, amazon.lib.ResultInfo, string /*export_file_path*/> answer)
        {
            // Progress is shown only when the markers window exists. The export start is counted
            // with the scene's custom id and the four export flags as properties, which are reused
            // for the final outcome.
            var progress = new RPC.ProgressAsync(null);
            if (App.THIS.markersWindow != null)
            {
                App.THIS.markersWindow.show_progress(progress);
                App.THIS.markersWindow.set_progress(0, 0.5f);
            }
            var startExportTime = DateTime.UtcNow;

            var statProps = new Dictionary<string, string>();
            statProps.Add("cad", appCad.config.custom_id);
            statProps.Add("model3d", exportParams.model3d.ToString());
            statProps.Add("render_appearance", exportParams.render_appearance.ToString());
            statProps.Add("sheets", exportParams.sheets.ToString());
            statProps.Add("views", exportParams.views.ToString());

            amazon.lib.Statistic.Add(StatActionType.ExportToEvvirel, 0, statProps);


            // Clears answerClashesParts, then gives every clash part the export result, which may
            // be null. It records one outcome statistic and calls answer exactly once. A null
            // result on RPC Ok falls to the default branch and counts as a failure. Canceled and
            // Timeout also close the markers window.
            Action<RPC.Result, amazon.lib.ResultInfo, string> doAnswer = (res, result, export_file_path) =>
            {
                answerClashesParts = null;
                if (clashesParts != null)
                {
                    foreach (var part in clashesParts)
                    {
                        part.warehouse_object.Value.res = result;
                    }
                }

                switch (res)
                {
                    case RPC.Result.Ok:
                        switch (result?.res)
                        {
                            case amazon.lib.Result.Ok:
                                if (App.THIS.markersWindow != null)
                                    App.THIS.markersWindow.set_progress(1, 0.5f);
                                // The duration is recorded in seconds; for example, a start at
                                // 12:00:00 and an end at 12:00:42.5 records 42.5.
                                TimeSpan span = (DateTime.UtcNow - startExportTime);
                                amazon.lib.Statistic.Add(StatActionType.ExportOk, (float)span.TotalSeconds, statProps);
                                break;

                            default:
                                amazon.lib.Statistic.Add(StatActionType.ExportFailed, 0, statProps);
                                break;
                        }

                        answer(res, result, export_file_path);
                        break;

                    case RPC.Result.Canceled:
                    case RPC.Result.Timeout:
                        if (App.THIS.markersWindow != null)
                            App.THIS.markersWindow.close();
                        amazon.lib.Statistic.Add(StatActionType.ExportFailed, 0, statProps);

                        answer(res, result, export_file_path);
                        break;

                    default:
                        amazon.lib.Statistic.Add(StatActionType.ExportFailed, 0, statProps);
                        answer(res, result, export_file_path);
                        break;
                }
            };

            // Keeps the first path entry equal to the file name of the import location and saves
            // only when they differ. For example, "old.dat" becomes "new.dat" for ".../new.dat".
            // cad.path must have at least one entry.
            var file_inside_path = cad.path[0];
            var fn = Path.GetFileName(cad.import_local.cad_file_path);
            if (file_inside_path != fn)
            {
                cad.path[0] = fn;
                cad.SaveChanges();
            }

            var exportArgs = new ExportArgs
            {
                project_folder_name = project.GetProjectReference().FolderName,
                project_revision_id = project.currentProjectRev.id,
                document_cad_id = cad.id,
                export_params = exportParams,
                bucket_name = project.GetProjectReference().BucketName,
                only_selected = only_selected
            };

            SLog.Write($"RequestExport.Stage: doExport");
            // The export runs as an RPC task with the progress object. Unlike the request
            // callbacks in this class, this callback is not queued through MainThreadActions.
            // Every branch passes null as export_file_path.
            appCad.rpc.task("rpcExport", ExportArgs.SerializeToBytes(exportArgs), (res, data) =>
            {
                switch (res)
                {
                    case DorviLin.RPC.Result.Ok:
                        amazon.lib.ResultInfo exportRes = null;
                        if (data != null)
                        {
                            // The deserialized ExportResult is handed on as the ResultInfo that
                            // doAnswer examines.
                            ExportResult result = ExportResult.Deserialize(data);
                            exportRes = result;

                            doAnswer(res, exportRes, null);
                        }
                        else
                        {
                            doAnswer(res, null, null);
                        }
                        break;

                    case DorviLin.RPC.Result.Canceled:
                    case DorviLin.RPC.Result.Timeout:
                        doAnswer(res, null, null);
                        break;

                    default:
                        doAnswer(res, null, null);
                        break;
                }
            }, progress);
        }

        void checkExportOnlySelected(AppCommon appCad, Action<bool, bool> answer)
        {
            // Calls answer(next_step, back). An RPC error, an empty reply, a failed deserialize,
            // or a reply saying nothing is selected all answer (true, false) and continue. Only
            // when the plugin reports a selection does the user choose in show_selection.
            appCad.rpc.request("rpcRequestIsSelected", null, (res, data) =>
            {
                MainThreadActions.Add(() =>
                {
                    if (res != DorviLin.RPC.Result.Ok)
                    {
                        answer(true, false);
                    }
                    else if (data != null)
                    {
                        try
                        {
                            var arg = MsgArg.Deserialize(data);
                            if (arg.asBool.val)
                            {
                                App.THIS.markersWindow.show_selection((next_step, back) =>
                                {
                                    answer(next_step, back);
                                });
                            }
                            else
                                answer(true, false);
                        }
                        catch (Exception ex)
                        {
                            SLog.Write(ex.ToString());
                            answer(true, false);
                        }
                    }
                    else answer(true, false);
                });
            });
        }
    }
}
