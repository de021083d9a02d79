/*
 * Converts a project whose version string sorts before "v3.99" into a project folder that holds a
 * SQLite database and copied files. It also loads and saves the ProjectDef scene description of
 * such a folder project. OpenProject4 and tryConvertProject2to4 open a project inside
 * RevisionControl.Try, convert it when needed and build a ProjectDef through LoadProjectInfo;
 * SaveProjectInfo writes a ProjectDef back as document contents and can reload it.
 * convertProject2to4 runs its steps in a fixed order: revision row, editor files, misc files,
 * viewer scene, markers. Each step gets the new revision id, the chain stops at the first failure,
 * and the new folder is deleted unless the result is Ok. The static _docsTransforms dictionary is
 * cleared at the start of each conversion, filled from the sheet description and read when links
 * are built, so conversions share that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using vim;

namespace amazon.lib
{
    /// <summary>
    /// All members are static; the only mutable static state is the OnEditorSplitVimed event and
    /// the _docsTransforms dictionary, and both are shared by every caller of the conversion path.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Raised by convertEditorRev2to4 only during a permanent conversion, only when a handler
        /// is attached and only when a scene.vimed stream could be read. It receives the path of a
        /// temporary copy of that file and the ProjectDef under construction. Whatever the handler
        /// places in projectDef.scenes is what SaveProjectInfo then writes as CAD_SCENE documents;
        /// with no handler attached, the converter writes a CAD_SCENE document itself.
        /// </summary>
        public static event Action<string, ProjectDef> OnEditorSplitVimed;

        /// <summary>
        /// Opens the project when prj is null, selects its newest revision and builds projectDef2
        /// via LoadProjectInfo. The result is NoData when loading succeeds but yields no scenes.
        /// prj and projectDef2 are written back after RevisionControl.Try returns, whatever the
        /// result, so a caller can receive an opened project together with a failure.
        /// </summary>
        public static ResultInfo OpenProject4(vib.ProjectReference projectReference, out ProjectDef projectDef2, ref vib.Project prj, vib.ProgressAsyncInterface progress = null)
        {
            // Lambdas cannot capture ref or out parameters, so the body works on these locals and
            // they are copied into prj and projectDef2 after the call.
            ProjectDef projectDef = null;
            vib.Project prj2 = prj;

            var res = RevisionControl.Try(() =>
            {
             
                if (prj2 == null)
                {
                    string proj_path = projectReference.FilePath;
                    if (string.IsNullOrEmpty(proj_path))
                        proj_path = vib.ProjectReference.MakeFilePath(projectReference.BucketName);

                    prj2 = RevisionControl.OpenProject(projectReference, true);

                    if (prj2 == null)                        
                        return new ResultInfo(Result.Failed, "Failed to open project");


                    // LOCAL is queried before ACTUAL, so a local branch with a positive last
                    // revision id wins. ACTUAL is used only when the LOCAL query gives 0 or less;
                    // when both do, no revision is selected here.
                    var checkTypes = new vib.db.ProjectBranchType[] {
                        vib.db.ProjectBranchType.LOCAL,
                        vib.db.ProjectBranchType.ACTUAL
                    };

                    foreach (var checkType in checkTypes)
                    {
                        var check = prj2.Prj4_QueryLastRevision(checkType);
                        if (check > 0)
                        {
                            prj2.Prj4_SelectRevisonById(check);
                            break;
                        }
                    }
                }

                int revision;
                int.TryParse(prj2.Params.revision, out revision);

                // LoadProjectInfo reports to the caller's progress interface and blocks while CAD
                // content downloads for a non-local project.
                var info = LoadProjectInfo(prj2, out projectDef, progress);
                if (!info.IsSucceeded)
                    return info;

                // A successful load with no scenes is reported as NoData, but projectDef is still
                // handed back to the caller.
                if (projectDef == null || projectDef.scenes.Count == 0)
                    return new ResultInfo(Result.NoData);

                return ResultInfo.Ok;
            });

            projectDef2 = projectDef;
            prj = prj2;
            return res;       
        }


        /// <summary>
        /// Resolves the reference, opens or updates the project and, when its version string sorts
        /// before "v3.99", runs a non-permanent conversion with viewer conversion enabled. Returns
        /// the project, or null when the update or the conversion fails. No ProjectDef is produced.
        /// </summary>
        public static vib.Project test_convertProject2to4(vib.ProjectReference projectReference)
        {
            // An empty FilePath is replaced by building a new reference whose path comes from the
            // bucket name, so the cloud check and Open below receive a full path.
            if (string.IsNullOrEmpty(projectReference.FilePath))
                projectReference = new vib.ProjectReference(projectReference.BucketName, vib.ProjectReference.MakeFilePath(projectReference.BucketName));

            vib.Project prj = null;
            // Cloud projects are fetched through RevisionControl.Update; local ones are opened
            // directly from FilePath.
            if (projectReference.IsCloudProject())
            {
                ResultInfo resInfo; bool has_changes;               
                prj = RevisionControl.Update(projectReference, out resInfo, out has_changes);

                if (!resInfo.IsOk)
                {
                    return null;
                }
            }
            else
            {
                prj = vib.Project.Open(projectReference.FilePath, projectReference.BucketName, true, false);
            }

            // string.Compare orders the version strings as text. "v2.10" sorts before "v3.99" and
            // is converted, while "v3.99" and "v4.00" are left as they are.
            if (string.Compare(prj.Params.version, "v3.99") < 0)
            {
                var info = convertProject2to4(prj, false, true);
                if (!info.IsOk)
                {
                    return null;
                }
            }

            return prj;
        }

        /// <summary>
        /// Opens the project and, when needed, permanently converts it; for cloud projects the
        /// conversion is committed back. A conversion returns its own or the commit's result.
        /// Otherwise the result is Failed, NoData or a load failure, or TryAgain when the project
        /// loaded with at least one scene. A project passed in through prj skips opening and
        /// conversion and goes straight to loading.
        /// </summary>
        public static ResultInfo tryConvertProject2to4(vib.ProjectReference projectReference, bool converViewer, out ProjectDef projectDef2, ref vib.Project prj, vib.ProgressAsyncInterface progressAsync = null)
        {
            ProjectDef projectDef = null;
            vib.Project prj2 = prj;

            // One progress object is shared in thirds: 0.33 is added after opening, and a 0.33
            // child each goes to the conversion and the commit.
            var progress = new BelbevikProgressArgs("tryConvert", null, 0, 1.0f, 1.0f);
            float convert_step = 0.33f;
            float update_step = 0.33f;
            float commit_step = 0.33f;
            // Maps values from RevisionControl's progress callback into the 0.1 to 1.0 range of
            // progressAsync, e.g. a reported 0.5 becomes 0.1 + 0.5 * 0.9 = 0.55. Nothing is
            // reported when progressAsync is null.
            EventHandler<BelbevikProgressArgs> hndl = delegate(object obj, BelbevikProgressArgs args)
            {
                if (progressAsync != null)
                    progressAsync.set(0.1f + args.Value * 0.9f, args.Message);
            };

            // The handler is attached to the static callback only while the body runs and is
            // detached after Try returns, so every callback raised during that time reaches this
            // caller's progressAsync.
            RevisionControl.progressCallback += hndl;

            var res = RevisionControl.Try(() =>
            {                             
                if (prj2 == null)
                {
                    string proj_path = projectReference.FilePath;
                    if (string.IsNullOrEmpty(proj_path))
                        proj_path = vib.ProjectReference.MakeFilePath(projectReference.BucketName);

                    // Cloud projects are refreshed with RevisionControl.Update, and their result
                    // is returned on failure. Local projects are opened from proj_path, which
                    // falls back to a path built from the bucket name.
                    if (projectReference.IsCloudProject())
                    {
                        ResultInfo resInfo; bool has_changes;
                        prj2 = RevisionControl.Update(projectReference, out resInfo, out has_changes);

                        if (!resInfo.IsSucceeded)
                        {
                            return resInfo;
                        }
                    }
                    else
                    {
                        prj2 = vib.Project.Open(proj_path, projectReference.BucketName, true, false);
                    }

                    progress.Increment(update_step);

                    if (prj2 == null)
                        return new ResultInfo(Result.Failed, "Failed to open project");

                    int revision;
                    int.TryParse(prj2.Params.revision, out revision);

                    // Only projects opened here are converted. The lambda then returns the
                    // conversion or commit result directly, so no ProjectDef is loaded from the
                    // new database and projectDef is the one the editor step built.
                    if (string.Compare(prj2.Params.version, "v3.99") < 0)
                    {
                        var info = convertProject2to4(prj2, true, converViewer, out projectDef, progress.Child(convert_step));
                        if (projectDef != null)
                        {
                            // The parameters set during conversion are replaced by a fresh
                            // ProjectParams built from prj2, whose revision is parsed from the
                            // project's own revision string.
                            projectDef.prms = ToProjectDefPrms(prj2);
                        }

                        // After a successful conversion of a cloud project, the new folder is
                        // committed. The commit result replaces the conversion result, and
                        // Prj4_FixConvertCloudProject2to4 runs only when the commit returns Ok.
                        if (info.IsOk && projectReference.IsCloudProject())
                        {                            
                            var commit_res = RevisionControl.Commit(prj2.Prj4_FolderPath(), false, 
                                "Convert to V4", null, prj2 as BelbevikProject, null, progress.Child(commit_step), 
                                false);
                            if (commit_res.res == Result.Ok)
                                prj2.Prj4_FixConvertCloudProject2to4();
                            info = commit_res;
                        }

                        // On failure the project is disposed and set to null, so the caller's prj
                        // comes back null.
                        if (!info.IsOk)
                        {
                            prj2.Dispose();
                            prj2 = null;
                        }

                        return info;
                    }
                }

                int rev;
                int.TryParse(prj2.Params.revision, out rev);

                var loadInfo = LoadProjectInfo(prj2, out projectDef, null);
                if (!loadInfo.IsSucceeded)
                    return loadInfo;

                if (projectDef == null || projectDef.scenes.Count == 0)
                    return new ResultInfo(Result.NoData);

                // TryAgain marks a project that was passed in, or whose version did not call for
                // conversion, and that loaded with scenes; a conversion that ran reports Ok
                // instead.
                return new ResultInfo(Result.TryAgain);
            });


            RevisionControl.progressCallback -= hndl;

            projectDef2 = projectDef;
            prj = prj2;
            return res;
        }

        /// <summary>
        /// Public entry point that discards the produced ProjectDef and lets the conversion create
        /// its own progress object.
        /// </summary>
        public static ResultInfo convertProject2to4(vib.Project prj2, bool permanently, bool converViewer)
        {
            ProjectDef projectDef;
            return convertProject2to4(prj2, permanently, converViewer, out projectDef, null);
        }

        /// <summary>
        /// Builds the folder project next to prj2's file and runs the conversion steps against one
        /// FolderStorage connection, each step gated on the previous one returning Ok. On Ok, prj2
        /// is switched onto the new folder storage and its new revision is selected. On any other
        /// result, or on an exception, the folder is deleted. When permanently is false, the new
        /// revision is stored with branch type FAILED.
        /// </summary>
        static ResultInfo convertProject2to4(vib.Project prj2, bool permanently, bool converViewer, out ProjectDef projectDef, BelbevikProgressArgs progress)
        {
            vib.FolderStorage storage = null;
            projectDef = null;
            string project_folder = null;

            try
            {
                var info = new ResultInfo(Result.Failed);

                // The target folder is the project file's path without its extension, e.g. a
                // project at C:\p\house.vim is converted into C:\p\house. An existing folder there
                // is deleted first, so each run starts from an empty folder.
                project_folder = Path.Combine(Path.GetDirectoryName(prj2.ProjectPath), Path.GetFileNameWithoutExtension(prj2.ProjectPath));

                if (Directory.Exists(project_folder))
                    Directory.Delete(project_folder, true);
                Directory.CreateDirectory(project_folder);

                // traverseSheets only adds keys that are missing, so entries left from an earlier
                // conversion would otherwise carry into this project's links.
                _docsTransforms.Clear();

                // storage.dbc is the connection every step below writes into. It is closed before
                // prj2 reopens the folder as its own storage.
                storage = vib.FolderStorage.Create(project_folder);

                if (progress == null)
                    progress = new BelbevikProgressArgs("Convert", null, 0, 1.0f, 1.0f);

                vib.db.ProjectRev project_revision;

                var step = 0.25f;

                // Revision -1 marks a project without a bucket name. With a bucket name it is the
                // parsed revision, or 0 when the string does not parse. The later steps set
                // synched_flags to 2 for revisions of 0 or above and to 0 for -1.
                int revision = -1;
                if (!string.IsNullOrEmpty(prj2.Params.bucketName))
                {
                    revision = 0;
                    int.TryParse(prj2.Params.revision, out revision);
                }

                string p4_folder_cur_branch = null;

                // The revision row is created first because every later step stores its rows
                // against project_revision.id.
                info = convertProjectRev2to4(prj2, permanently, revision, project_folder, storage.dbc, out project_revision, progress.Child(step, "ProjectRev"));

                if (info.IsOk)
                {
                    // convertProjectRev2to4 always sets branch_folder to null, so the later steps
                    // use the project folder itself as the branch folder.
                    if (string.IsNullOrEmpty(project_revision.branch_folder))
                        p4_folder_cur_branch = project_folder;
                    else
                        p4_folder_cur_branch = Path.Combine(project_folder, project_revision.branch_folder);

                    int scene_size_in_bytes;
                    

                    // The sheet description is read and walked with an action that does nothing,
                    // only so that traverseSheets fills _docsTransforms before
                    // convertEditorRev2to4 builds its LINK content from it. Without the
                    // description file the dictionary stays empty.
                    string sheetDescFile = vib.Project.MakePath(vib.Project.FileType.SHEET, vim.SSheet.SHEETS_DESC_FILE);
                    DateTime date;

                    vim.SSheets sheetDesc = null;
                    using (Stream stream = prj2.GetItemStream2(sheetDescFile, out date))
                    {
                        if (stream != null)
                        {
                            sheetDesc = vim.SSheets.Deserialize(stream);
                            traverseSheets(sheetDesc, null, (sheet, path) =>
                            {
                                return ResultInfo.Ok;
                            });
                        }
                    }


                    // CadScene , Editor

                    info = convertEditorRev2to4(prj2, permanently, revision, p4_folder_cur_branch, project_revision.id, out scene_size_in_bytes, storage.dbc, out projectDef, progress.Child(step, "Editor"));
                    
                    // The editor step returns the id of the CAD document it produced through its
                    // document_id out parameter, received here in scene_size_in_bytes. The misc
                    // step attaches sheet parts to that document as cadscene_id.
                    if (info.IsOk)
                    {                      
                        info = convertMiscfilesRev2to4(prj2, revision, p4_folder_cur_branch, project_revision.id, scene_size_in_bytes, storage.dbc, progress.Child(step));
                        
                        if (info.IsOk)
                        {
                            // Viewer data is converted only when requested and when the project's
                            // zip can be opened as a storage. Otherwise the step is skipped and
                            // info stays Ok.
                            if (converViewer)
                            {
                                var zipStorage = vim.ZipStorage.Open(prj2.zipManager);
                                if (zipStorage != null)
                                {
                                    info = convertViewerScene2to4(prj2, zipStorage, true, permanently, revision, p4_folder_cur_branch, storage.dbc, project_revision.id, progress.Child(step, "Viewer"));
                                }
                            }

                            if (info.IsOk)
                            {
                                // The markers result replaces info, and the revision marking below
                                // runs whatever that result is.
                                info = convertMarkers2to4(prj2);

                                // A non-permanent conversion keeps its revision, but marks it
                                // FAILED and points the branch_id property at it in one
                                // transaction. An exception there rolls back, closes the storage,
                                // deletes the folder and returns Failed directly, bypassing the
                                // cleanup below.
                                if (!permanently)
                                {
                                    try
                                    {
                                        storage.dbc.BeginTransaction();
                                        project_revision.branch_type = vib.db.ProjectBranchType.FAILED;
                                        storage.dbc.Update(project_revision);
                                        storage.dbc.Update(new vib.db.ProjectProp { id = vib.db.ProjectPropType.branch_id, asInt = project_revision.id });
                                        storage.dbc.Commit();
                                    }
                                    catch (Exception ex)
                                    {
                                        storage.dbc.Rollback();

                                        if (storage != null)
                                            storage.Close();

                                        Log.Write(ex.ToString());
                                        try
                                        {
                                            if (Directory.Exists(project_folder))
                                                Directory.Delete(project_folder, true);
                                        }
                                        catch { }

                                        return new ResultInfo(Result.Failed, ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }

                storage.Close();

                // Only a fully Ok chain switches prj2 over: its old storage is closed and replaced
                // by the new folder, whose database the following calls read through prj2.
                if (info.res == Result.Ok)
                {
                    prj2.storage.Close();
                    prj2.storage = vib.FolderStorage.Open(project_folder);

                    // The stored home viewpoint id was copied from the old parameters. If the
                    // lookup resolves it to a viewpoint with a different UUID, the revision row is
                    // updated to that UUID.
                    if (!string.IsNullOrEmpty(project_revision.home_viewpoint_uuid))
                    {
                        var hvp = prj2.Prj4_GetViewPoint(project_revision.home_viewpoint_uuid, project_revision);
                        if (hvp != null)
                        {
                            if (!string.Equals(project_revision.home_viewpoint_uuid, hvp.UUID))
                            {
                                project_revision.home_viewpoint_uuid = hvp.UUID;
                                prj2.sqliteConnection.Update(project_revision);
                            }
                        }
                    }

                    // prj2 is moved onto the new revision before projectDef's path is taken from
                    // the branch folder that prj2 now reports.
                    prj2.Prj4_selectRevisonById(project_revision.id);
                    prj2.Prj4_getRevisionParamsLocal(prj2.Params.bucketName);

                    if (projectDef != null)
                    {
                        projectDef.project_path = prj2.Prj4_currentBranchFolderPath();                       
                    }
                }
                else
                {
                    // Any non-Ok result deletes the new folder, so nothing from a failed
                    // conversion stays on disk.
                    if (Directory.Exists(project_folder))
                        Directory.Delete(project_folder, true);
                }

                return info;
            }
            catch (Exception ex)
            {
                // An unexpected exception closes the storage, logs, removes the folder (a failed
                // delete is ignored) and returns Failed with the exception message.
                if (storage != null)
                    storage.Close();

                Log.Write(ex.ToString());
                try
                {
                    if (Directory.Exists(project_folder))
                        Directory.Delete(project_folder, true);
                }
                catch { }                

                return new ResultInfo(Result.Failed, ex.Message);
            }
        }

        /// <summary>
        /// Inserts one ACTUAL ProjectRev row with a new GUID in "N" form and writes the project
        /// properties, all in one transaction. Any exception rolls the transaction back and is
        /// reported as Error with the exception text. p2CloudRevision and p4Folder are not read.
        /// </summary>
        static ResultInfo convertProjectRev2to4(vib.Project prj2, bool permanently, int p2CloudRevision,
            string p4Folder, SQLite.SQLiteConnection dbc,
            out vib.db.ProjectRev project_revision, BelbevikProgressArgs progress)
        {
            project_revision = null;


            string prj_uuid;
            vib.db.ProjectRev prj_rev;

            try
            {
                dbc.BeginTransaction();


                prj_uuid = Guid.NewGuid().ToString("N");
                prj_rev = new vib.db.ProjectRev();
                prj_rev.uuid = prj_uuid;
                prj_rev.branch_type = vib.db.ProjectBranchType.ACTUAL;
                prj_rev.branch_folder = null;
                prj_rev.author = vim.UserInfo.CurrentUserEMail;
                prj_rev.created = DateTime.Now.ToUniversalTime();
                // The version string set here depends on the case. A permanent conversion of a
                // local project gets "v4.00". A permanent conversion of a non-local project and
                // every non-permanent conversion get "v3.99".
                prj_rev.project_version = permanently ? "v4.00" : "v3.99";
                prj_rev.home_viewpoint_uuid = prj2.Params.homeViewpointId;

                // number is set only when the old revision string parses as an integer.
                int number = 0;
                if (Int32.TryParse(prj2.Params.revision, out number))
                    prj_rev.number = number;

                if (!prj2.IsLocal)
                {
                    if (permanently)
                    {
                        prj_rev.project_version = "v3.99";
                    }
                }

                // The row object is inserted and then handed out as project_revision, whose id the
                // later steps use.
                dbc.Insert(prj_rev);

                project_revision = prj_rev;


                // Each property is written with Update, keyed by its ProjectPropType id.
                // server_region is written only when the current user has a region, and
                // storage_type is null when the project has no cloud storage.
                dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.show_thumbs_again, asBool = true });
                dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.server_org, asString = prj2.Params.bucketName });
                if (vim.UserInfo.CurrentUser.ServerRegion != null)
                    dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.server_region, asString = vim.UserInfo.CurrentUser.ServerRegion.id });
                dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.title, asString = prj2.Title });
                dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.storage_type, asString = prj2.Params.cloudStorage == null ? null : prj2.Params.cloudStorage.api });
                dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.storage_path, asString = prj2.Params.GetLocalStoragePath() });
                
                // update the DetachingRevision
                if (!string.IsNullOrEmpty(prj2.Params.revisionBeforeDetaching))
                    dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.revision_before_detaching, asString = prj2.Params.revisionBeforeDetaching });
                if (!string.IsNullOrEmpty(prj2.Params.bucketNameBeforeDetaching))
                    dbc.Update(new vib.db.ProjectProp() { id = vib.db.ProjectPropType.server_org_before_detaching, asString = prj2.Params.bucketNameBeforeDetaching });

                dbc.Commit();
            }
            catch (Exception ex)
            {
                dbc.Rollback();
                return new ResultInfo(Result.Error, ex.ToString());
            }
            
            return new ResultInfo(Result.Ok);
        }

        /// <summary>
        /// Stores one object's descriptions as property rows and returns the 64-bit id that groups
        /// them. The id is a hash of a fresh GUID, so every call yields a new group, even for
        /// identical descriptions. key0, group and value are stored in the strings dictionary under
        /// their 32-bit hashes. InsertOrReplace keeps a repeated string to one row. With a null
        /// connection, only the id and the key split are produced.
        /// </summary>
        static long insertObjectDescripData(SQLite.SQLiteConnection dbc, vim.ObjectDescripData data)
        {
            long PropsId = (long)vim.Hash.Long(Guid.NewGuid().ToString());
            foreach (var oneDescr in data.descriptions)
            {
                // separate group and key
                int delimPos = oneDescr.key.IndexOf(vib.Utils.GROUP_DELIMETER);
                // The key is split at the first delimiter, and the description is changed in
                // place. With delimiter D, the key "Size" + D + "Width" gives group "Size" and
                // key0 "Width". Without a delimiter, key0 is the whole key and group keeps its
                // previous value.
                if (delimPos >= 0)
                {
                    oneDescr.key0 = oneDescr.key.Substring(delimPos + vib.Utils.GROUP_DELIMETER.Length);
                    oneDescr.group = oneDescr.key.Substring(0, delimPos);
                }
                else
                    oneDescr.key0 = oneDescr.key;

                // string hashes
                uint KeyID = vim.Hash.Int(oneDescr.key0);
                uint GroupKeyID = vim.Hash.Int(oneDescr.group);
                uint ValueID = vim.Hash.Int(oneDescr.value);

                if (dbc != null)
                {
                    dbc.InsertOrReplace(new vib.db.StringsDictionary() { Id = KeyID, Value = oneDescr.key0 });
                    dbc.InsertOrReplace(new vib.db.StringsDictionary() { Id = GroupKeyID, Value = oneDescr.group });
                    dbc.InsertOrReplace(new vib.db.StringsDictionary() { Id = ValueID, Value = oneDescr.value });
                }

                // Property Key-Value view
                var PropertyKeyValue = new vib.db.PropertyKeysValues();
                // Every row of one object shares PropsId and points to its strings only by hash,
                // so reading them back goes through StringsDictionary.
                PropertyKeyValue.Id = PropsId;
                PropertyKeyValue.GroupKeyId = vim.Hash.Int(oneDescr.group);
                PropertyKeyValue.KeyId = vim.Hash.Int(oneDescr.key0);
                PropertyKeyValue.ValueId = vim.Hash.Int(oneDescr.value);
                if (dbc != null)
                    dbc.Insert(PropertyKeyValue);
            }

            return PropsId;
        }

        /// <summary>
        /// Records where a collider's properties live: a scene index and a property group id.
        /// </summary>
        static void setObjectColliderDef(vim.ObjectColliderDef obj, int DB_SceneIndex, long DB_PropsId)
        {
            obj.DB_SceneIndex = DB_SceneIndex;
            obj.DB_PropsId = DB_PropsId;
        }

        /// <summary>
        /// Writes a scene's object properties into a new SQLite file at
        /// .scene/viewer/&lt;guid&gt;.db under p4Folder and returns its location list. Each
        /// description is read from its slice of a blob and stored through insertObjectDescripData.
        /// PropsHierarchyIds[i] is the group id for def.objectsDescrip[i], and colliders then take
        /// their DB_PropsId from that list. locations stays null unless the whole write succeeds.
        /// </summary>
        public static ResultInfo convertViewerProperties2to4(vib.Project prj, vim.Storage p2Storage, ref vim.SceneDef def,
            string p4Folder, ref vim.ItemsLocation locations)
        {
            locations = null;

            // Building - props
            List<long> PropsHierarchyIds = new List<long>();

            // ViewerParamsDB
            string PropsDbFilename = Path.Combine(".scene/viewer/", Guid.NewGuid().ToString() + ".db");
            // The relative name is kept for the location entry, and the absolute path is used to
            // open the connection.
            string PropsDbPath = Path.Combine(p4Folder, PropsDbFilename);

            vib.Utils.EnsureDirectory(PropsDbPath);

            using (SQLite.SQLiteConnection PropsDbc = new SQLite.SQLiteConnection(PropsDbPath, true))
            {
                try
                {
                    PropsDbc.BeginTransaction();


                    PropsDbc.CreateTable<vib.db.ObjectPropertiesHierarchy>();
                    PropsDbc.CreateTable<vib.db.ObjectsInSceneHierarchy>();
                    PropsDbc.CreateTable<vib.db.PropertyKeysValues>();
                    PropsDbc.CreateTable<vib.db.StringsDictionary>();

                    // Fill Objects Descriptions
                    foreach (var oneObjectDescriptorDef in def.objectsDescrip)
                    {
                        // Each description names a blob index, an offset and a length. The blob's
                        // stream is positioned at the offset, and exactly that many bytes are
                        // deserialized.
                        var BlobDefinitionForStream = def.blobs[oneObjectDescriptorDef.storage.blob_index];
                        var stream = p2Storage.OpenEntry(BlobDefinitionForStream.path);

                        // fill db object properties tables with the collider object properties data
                        try
                        {
                            stream.Position = (long)oneObjectDescriptorDef.storage.offset;
                            var descrData = ObjectDescripData.DeserializeLength(stream, (int)oneObjectDescriptorDef.storage.lenght);

                            // hash names and save it into SQLite DB
                            PropsHierarchyIds.Add(insertObjectDescripData(PropsDbc, descrData));
                        }
                        finally
                        {
                            if (stream != null)
                                stream.Dispose();
                        }
                    }

                    // Fill the Collider part
                    foreach (var oneObjCollider in def.objectsCollider)
                    {
                        var objectsCollider_idx = oneObjCollider.obj_descriptor_index;
                        var parentsCollider_idx = oneObjCollider.descriptor_index;

                         // A collider without its own descriptor but with a parent descriptor
                         // takes the parent's as its own. Example: indexes -1 and 3 become own 3
                         // and parent -1, so no hierarchy row is written. Indexes 2 and 5 give
                         // DB_PropsId = ids[2] and a hierarchy row linking ids[2] to parent
                         // ids[5].
                         if (objectsCollider_idx < 0 && parentsCollider_idx >= 0)
                         {
                             objectsCollider_idx = parentsCollider_idx;
                             parentsCollider_idx = -1;
                         }

                        // With both indexes negative, the collider keeps its existing DB_PropsId
                        // and gets scene index 0. The id is set before the hierarchy row is built,
                        // which reads it back as the child id.
                        setObjectColliderDef(oneObjCollider, 0,
                            objectsCollider_idx >= 0 ? PropsHierarchyIds[objectsCollider_idx] : oneObjCollider.DB_PropsId);

                        if (parentsCollider_idx >= 0)
                        {
                            int localHierarchyIdx = parentsCollider_idx;
                            vib.db.ObjectPropertiesHierarchy idAssoc = new vib.db.ObjectPropertiesHierarchy()
                            {
                                Id = oneObjCollider.DB_PropsId,
                                ParentProperties = PropsHierarchyIds[localHierarchyIdx]
                            };
                            // Object->ParentObject link between Hashed ObjectId 
                            if (PropsDbc != null)
                                PropsDbc.Insert(idAssoc);
                        }
                    }

                    // Build or activate the DB indexes:
                    PropsDbc.ExecuteScalar<string>("CREATE INDEX StringsIndx on StringsDictionary (Id)");
                    PropsDbc.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues (Id)");
                    PropsDbc.ExecuteScalar<string>("CREATE INDEX ObjectPropertiesIndx on ObjectPropertiesHierarchy (Id)");
                    PropsDbc.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneIndx on ObjectsInSceneHierarchy (EvvirelId)");
                }
                catch (Exception e)
                {
                    Log.Write("ERROR at convertViewerProperties2to4: [{0}]", e.ToString());
                    return new ResultInfo(Result.Failed, null, e);
                }
                finally
                {
                    PropsDbc.Commit();
                    PropsDbc.Close();
                }
            }
            // end of propsDBFile

            locations = new vim.ItemsLocation();
            // convertViewerScene2to4 stores this list as VIEWER_PROPERTIES content. The two
            // entries match the pair that getViewerProperties_v4 builds for each property path.
            locations.items = new List<vim.ItemLocation>();
            locations.items.Add(vib.Utils.LocalItemLocation(PropsDbFilename, p4Folder)); // p4 db file first
            locations.items.Add(new vim.ItemLocation()); // p4 items.vimeds dummy second

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Collects the property files of a folder project. For each CAD and each property path
        /// index i, it appends the property location and then the user-property location at i. An
        /// empty ItemLocation fills in where either is missing, so the pairs stay aligned. Example:
        /// a CAD with two property paths and one user-property path yields [p0, u0, p1, empty].
        /// NoData is returned, with locations null, for non-folder projects or when there are no
        /// CADs.
        /// </summary>
        static ResultInfo getViewerProperties_v4(vib.Project prj, ref vim.ItemsLocation locations)
        {
            locations = null;

            if (!prj.IsFolderStorage)
                return new ResultInfo(Result.NoData, "Project is not a folder storag");

            var cads = prj.Prj4_GetCads(null);
            if (cads == null || cads.Count == 0)
                return new ResultInfo(Result.NoData);

            locations = new vim.ItemsLocation();
            locations.items = new List<vim.ItemLocation>();

            // use property and user_property files
            foreach (var c in cads)
            {
                for (int i = 0; i < c.property.Pathes(); i++)
                {
                    var loc = c.property.GetLocation(i);
                    if (loc == null)
                    {
                        loc = new vim.ItemLocation();
                    }
                    locations.items.Add(loc); // 0

                    vim.ItemLocation props = null;
                    if (c.user_property != null)
                        if (i < c.user_property.Pathes())
                            props = c.user_property.GetLocation(i);

                    if (props == null)
                    {
                        props = new vim.ItemLocation();
                    }
                    locations.items.Add(props); // 1
                }
            }

            return ResultInfo.Ok;
        }


        /// <summary>
        /// Places the viewer blobs and the scene definition of a cloud revision in .scene/viewer
        /// and renames the definition to its hash. Permanent, every blob hashed: each blob is
        /// copied to a file named by its hash. Permanent, any zero hash: the definition is
        /// downloaded instead and supplies the blob list, with collider ids carried over, and no
        /// blob file is copied. Not permanent: blobs are copied under their original names. On
        /// success, originBlobNames lists the blob paths before renaming, in def.blobs order, and
        /// the caller classifies each blob by it.
        /// </summary>
        private static ResultInfo convertViewerSceneCloud2to4(vib.Project prj2, vim.Storage p2Storage, bool permanently, ref vim.SceneDef def, string p4Folder, ref string definition_file_name, out ulong definition_hash, out List<string> originBlobNames, BelbevikProgressArgs progress)
        {
            ResultInfo resInfo = ResultInfo.Ok;
            definition_hash = 0;
            originBlobNames = null;
            try
            {
                string dir = Path.Combine(p4Folder, ".scene/viewer/");
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (permanently)
                {
                    // A zero hash on any blob sends the whole definition through the download
                    // path.
                    bool allHashesExists = true;
                    foreach (var bit in def.blobs)
                    {
                        if (bit.hash == 0)
                        {
                            allHashesExists = false;
                            break;
                        }
                    }

                    if (allHashesExists)
                    {
                        byte[] buff = new byte[16384];

                        originBlobNames = new List<string>(def.blobs.Count);

                        foreach (var bit in def.blobs)
                        {
                            using (Stream src = p2Storage.OpenEntry(bit.path))
                            {
                                if (src != null)
                                {
                                    // The file name is the hash in decimal, e.g. hash 1234 gives
                                    // the file "1234". A blob with no stream in the old storage is
                                    // not copied, but its path in def is still renamed.
                                    using (FileStream fs = File.Create(Path.Combine(dir, bit.hash.ToString())))
                                    {
                                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(src, fs, buff);
                                    }
                                }
                            }
                            originBlobNames.Add(bit.path);
                            bit.path = bit.hash.ToString();
                        }
                    }
                    else
                    {
                        var res = new vib.Project.RequestContentItem()
                        {
                            localPath = Path.Combine(dir, definition_file_name),
                            cloudPath = Path.Combine(".scene/viewer/", definition_file_name),
                            location = new vim.ItemLocation() { cloud_flags = 3 }
                        };

                        // The progress object serves only as a completion flag: the callback
                        // stores the result and sets TaskEnded, and this thread polls it every 100
                        // ms.
                        var local_progress = new vib.ProgressAsyncBase(_progress => { }, false);

                        (prj2 as BelbevikProject).RequestContent(res,
                            (_res, _local_path) =>
                            {
                                resInfo = _res;
                                local_progress.TaskEnded = true;
                            }, local_progress);
                        while (!local_progress.TaskEnded)
                            System.Threading.Thread.Sleep(100);
                        
                        if (!resInfo.IsOk)
                            return resInfo;

                        var storage = vim.FolderStorage.Open(p4Folder, definition_file_name);

                        // Collider ids from the property conversion are copied onto the downloaded
                        // definition by position. The downloaded definition therefore must hold at
                        // least as many colliders, in the same order.
                        for (int i = 0; i < def.objectsCollider.Count; i++)
                        {
                            var srcCollider = def.objectsCollider[i];
                            var dstCollider = storage.sceneDef.objectsCollider[i];                            
                            setObjectColliderDef(dstCollider, srcCollider.DB_SceneIndex, srcCollider.DB_PropsId);
                        }

                        // def is a ref parameter, so the caller continues with the downloaded
                        // definition.
                        def = storage.sceneDef;

                        originBlobNames = new List<string>(def.blobs.Count);
                        foreach (var bit in def.blobs)
                        {
                            originBlobNames.Add(bit.path);
                            bit.path = bit.hash.ToString();
                        }
                    }
                }
                else
                {
                    byte[] buff = new byte[16384];

                    originBlobNames = new List<string>(def.blobs.Count);
                    foreach (var bit in def.blobs)
                    {
                        using (Stream src = p2Storage.OpenEntry(bit.path))
                        {
                            if (src != null)
                            {
                                using (FileStream fs = File.Create(Path.Combine(dir, bit.path.ToString())))
                                {
                                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(src, fs, buff);
                                }
                            }
                        }
                        originBlobNames.Add(bit.path);
                    }
                }


                // save definition file
                string definition_file_name_tmp = Path.Combine(dir, definition_file_name);

                // The definition is first written under its incoming name, e.g. "scene12", then
                // hashed and moved to a file named by the hash. Existing files under either name
                // are deleted first, so Create and Move do not collide.
                if (File.Exists(definition_file_name_tmp))
                    File.Delete(definition_file_name_tmp);

                using (var fileStream = File.Create(definition_file_name_tmp))
                {
                    vim.SceneDef.Serialize(fileStream, def);
                }

                // definition_file_name is a ref parameter and ends up as the hash text, which the
                // caller records in the VIEWER_SCENE_DEF location.
                definition_hash = Hash.file(0, definition_file_name_tmp);

                definition_file_name = definition_hash.ToString();
                var p2 = Path.Combine(dir, definition_file_name);
                if (File.Exists(p2))
                    File.Delete(p2);
                File.Move(definition_file_name_tmp, p2);
            }
            catch (Exception ex)
            {
                return new ResultInfo(Result.Error, ex.ToString());
            }

            return resInfo;
        }


        /// <summary>
        /// Records the viewer scene of the current branch as contents of the current revision. If
        /// opening the branch's "scene" storage fails, the storage is null and only property
        /// locations from the CAD contents are recorded. A FileNotFoundException returns Ok. A
        /// DirectoryNotFoundException copies .scene/viewer from the main folder into the branch and
        /// runs the loop again. Any other exception returns Error.
        /// </summary>
        private static ResultInfo saveViewerScene4(vib.Project prj)
        {
            while (true)
            {            
                try
                {
                    var p4Folder = prj.Prj4_currentBranchFolderPath();
                    vim.FolderStorage p2Storage = null;

                    try
                    {
                         p2Storage = vim.FolderStorage.Open(p4Folder, "scene");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("INFO: saveViewerScene4 : '{0}'", ex.Message);
                        p2Storage = null;
                    }

                    // isConvert false makes convertViewerScene2to4 repack blobs through
                    // convertViewerSceneTo4 and take properties from the CAD contents; revision -1
                    // gives synched_flags 0.
                    return convertViewerScene2to4(prj, p2Storage, false, true, -1, p4Folder,
                         prj.sqliteConnection, prj.currentProjectRev.id, new BelbevikProgressArgs("saveViewerScene4"));
                }
                catch (FileNotFoundException ex)
                {
                    Log.Write("INFO: saveViewerScene4 : '{0}'", ex.Message);
                    return new ResultInfo(Result.Ok);
                }
                catch (DirectoryNotFoundException)
                {
                    // copy from main to branch:  .scene/viewer
                    var src = Path.Combine(prj.Prj4_FolderPath(), ".scene/viewer/");
                    var dst = Path.Combine(prj.Prj4_currentBranchFolderPath(), ".scene/viewer/");
                    if (Directory.Exists(src))
                    {
                        try
                        {
                            Log.Write("INFO: copy viewer scene from main to branch");
                            vib.Utils.DirectoryCopy(src, dst, true);
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());
                            return new ResultInfo(Result.Error, e.ToString());
                        }
                        continue;                        
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.Error, ex.ToString());
                }
            }
        }


        /// <summary>
        /// Turns a viewer scene into Content rows for one project revision, one row for each
        /// ContentType slot of loc that ends up non-null. With no storage, only the properties slot
        /// is filled. Otherwise blobs and the definition are placed in .scene/viewer. Each blob
        /// goes into a content-type slot chosen by its original name, and the definition gets its
        /// own slot. Sizes come from the files on disk. The rows are written in one transaction, or
        /// in the caller's transaction when one is open.
        /// </summary>
        private static ResultInfo convertViewerScene2to4(vib.Project prj2, vim.Storage p2Storage, bool isConvert, bool permanently, int p2CloudRevision,
            string p4Folder, SQLite.SQLiteConnection dbc, int project_revision_id,
            BelbevikProgressArgs progress)
        {
            ResultInfo resInfo = ResultInfo.Ok;

            vim.ItemsLocation locationProperties = null;
            // loc is indexed by ContentType cast to int and sized to reach VIEWER_TEXTURE_PVRTC,
            // so every content type stored below must have a value no greater than that one.
            vim.ItemsLocation[] loc = new vim.ItemsLocation[(int)vib.db.ContentType.VIEWER_TEXTURE_PVRTC + 1];

            // properties
            if (p2Storage == null)
            {
                resInfo = getViewerProperties_v4(prj2, ref locationProperties);
                if (!resInfo.IsSucceeded)
                    return resInfo;
                if (locationProperties != null)
                    loc[(int)vib.db.ContentType.VIEWER_PROPERTIES] = locationProperties;
            }
            else
            {
                var def = p2Storage.sceneDef;

                // p2 layout
                try
                {
                    string dir = Path.Combine(p4Folder, ".scene/viewer/");
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    return new ResultInfo(Result.Error, ex.ToString());
                }

                // project location
                if (!permanently)
                {
                    // Only a non-permanent conversion writes the project location. It is written
                    // as its own SCENE_DESCRIPTION row, inserted at once, outside the transaction
                    // used for the other rows.
                    if (def.project_location != null)
                    {
                        var pl = new vib.db.Content();
                        pl.uuid = Guid.NewGuid().ToString("N");
                        pl.project_revision_id = project_revision_id;
                        pl.content_type = vib.db.ContentType.SCENE_DESCRIPTION;

                        var p2ProjectLocation = def.project_location;
                        var sceneDesc = new SceneDescContent()
                        {
                            project_location = new vim.SProjectLocation()
                            {
                                Angle = p2ProjectLocation.Angle,
                                EastWest = p2ProjectLocation.EastWest,
                                Elevation = p2ProjectLocation.Elevation,
                                NorthSouth = p2ProjectLocation.NorthSouth,
                            }
                        };

                        pl.location = SceneDescContent.SerializeToBytes(sceneDesc);
                        dbc.Insert(pl);
                    }
                }

                // ViewerParamsDB
                string definition_file_name = isConvert ? "scene" + (p2CloudRevision >= 0 ? p2CloudRevision.ToString() : "0") : null;

                // definition_file_name, set just above, is "scene" plus the old revision for
                // conversions, e.g. 12 gives "scene12" and -1 gives "scene0". It is null
                // otherwise, so convertViewerSceneTo4 picks a GUID name. Cloud revisions of a
                // conversion keep their original blobs through convertViewerSceneCloud2to4;
                // everything else is repacked by convertViewerSceneTo4.
                ulong definition_hash = 0;
                List<string> originBlobNames = null;

                // In this branch locationProperties is still null, so properties are always
                // produced here: rebuilt into a new database when converting, or read from the CAD
                // contents when saving.
                if (locationProperties == null)
                {
                    resInfo = isConvert
                        ? convertViewerProperties2to4(prj2, p2Storage, ref def, p4Folder, ref locationProperties)
                        : getViewerProperties_v4(prj2, ref locationProperties);
                    if (!resInfo.IsSucceeded)
                        return resInfo;
                }

                // cloud revision - download scene file, otherwise move scene file
                if (isConvert && p2CloudRevision >= 0)
                    resInfo = convertViewerSceneCloud2to4(prj2, p2Storage, permanently, ref def, p4Folder, ref definition_file_name, out definition_hash, out originBlobNames, progress);
                else
                    resInfo = convertViewerSceneTo4(p2Storage, ref def, p4Folder, true, ref definition_file_name, out definition_hash, out originBlobNames, progress);


                if (!resInfo.IsSucceeded)
                    return resInfo;

                try
                {
                    string dir = Path.Combine(p4Folder, ".scene/viewer/");

                    // Blobs of a converted cloud revision carry synched_flags 2, and bundle-format
                    // blobs also get bit 1.
                    int synched_flags = 0;
                    if (isConvert)
                    {
                        if(p2CloudRevision >= 0)
                            synched_flags = 2;
                    }

                    // scene definition first
                    var locationDefinition = new vim.ItemsLocation();
                    locationDefinition.items = new List<vim.ItemLocation>();
                    // The definition's size is read from the file under whatever name the
                    // placement step returned: a hash name, or the given name when
                    // convertViewerSceneTo4 kept it.
                    var il1 = new vim.ItemLocation()
                    {
                        file_name = definition_file_name,
                        hash = definition_hash,
                        cloud_flags = 1,
                        size = (new FileInfo(Path.Combine(dir, definition_file_name))).Length,
                    };
                    locationDefinition.items.Add(il1);

                    loc[(int)vib.db.ContentType.VIEWER_SCENE_DEF] = locationDefinition;

                    if (locationProperties != null)
                        loc[(int)vib.db.ContentType.VIEWER_PROPERTIES] = locationProperties;


                    // blobs
                    for (int i = 0; i < def.blobs.Count; i++)
                    {
                        var vimedBlobDef = def.blobs[i];

                        vib.db.ContentType tp = vib.db.ContentType.VIEWER_SCENE;
                        string path = originBlobNames[i];

                        // The longer prefixes are tested first because "texs" is also a prefix of
                        // "texs_dxt" and "texs_pvrtc". "texs_dxt0" goes to VIEWER_TEXTURE_DXT,
                        // "texs3" to VIEWER_TEXTURE and "lights1" to VIEWER_LIHTMAP. Anything
                        // else, such as "items0", stays VIEWER_SCENE.
                        if (path.StartsWith("texs_dxt"))
                            tp = vib.db.ContentType.VIEWER_TEXTURE_DXT;
                        else if (path.StartsWith("texs_pvrtc"))
                            tp = vib.db.ContentType.VIEWER_TEXTURE_PVRTC;
                        else if (path.StartsWith("texs"))
                            tp = vib.db.ContentType.VIEWER_TEXTURE;
                        else if (path.StartsWith("lights"))
                            tp = vib.db.ContentType.VIEWER_LIHTMAP;

                        var ds = loc[(int)tp];
                        if (ds == null)
                        {
                            ds = new ItemsLocation();
                            ds.items = new List<vim.ItemLocation>();
                            loc[(int)tp] = ds;
                        }


                        // A blob whose file is not in the folder is recorded with size 0; this
                        // happens on the download path of convertViewerSceneCloud2to4, which
                        // copies no blob files.
                        long localFileSize = 0;
                        var file3 = new FileInfo(Path.Combine(dir, vimedBlobDef.path));
                        if (file3.Exists)
                            localFileSize = file3.Length;
                        ds.items.Add(new vim.ItemLocation()
                        {
                            file_name = vimedBlobDef.path,
                            hash = vimedBlobDef.hash,
                            cloud_flags = synched_flags | (vimedBlobDef.format == vim.BlobDef.Format.bundle ? 1 : 0),
                            size = localFileSize
                        });
                    }
                }
                catch (Exception ex)
                {
                    return new ResultInfo(Result.Error, ex.ToString());
                }

            }

            // save all this into database
            {
                // When the caller already holds a transaction, these rows join it and are neither
                // committed nor rolled back here.
                bool betweenTransactionAlready = dbc.IsInTransaction;
                try
                {
                    if (!betweenTransactionAlready)
                        dbc.BeginTransaction();

                    for (int i = 0; i < loc.Length; ++i)
                    {
                        var il = loc[i];
                        if (il != null)
                        {
                            var item = new vib.db.Content();
                            item.uuid = Guid.NewGuid().ToString("N");
                            item.content_type = (vib.db.ContentType)i;
                            item.location = vim.ItemsLocation.SerializeToBytes(il);
                            item.project_revision_id = project_revision_id;

                            dbc.Insert(item);
                        }
                    }

                    if (!betweenTransactionAlready)
                        dbc.Commit();
                }
                catch (Exception ex)
                {
                    if (!betweenTransactionAlready)
                        dbc.Rollback();

                    Log.Write("ERROR at convertViewerScene2to4 : {0}", ex);
                    return new ResultInfo(Result.Error, ex.ToString());
                }
            }

            return resInfo;
        }

        /// <summary>
        /// Repacks every entry of a scene definition into new blob files in .scene/viewer, grouped
        /// by kind. Meshes, tree objects, colliders, tree colliders and, when saveProperties is
        /// set, object descriptions go into "items" files. Textures, lightmaps, DXT and PVRTC
        /// textures each get their own series. Each entry's StorageDef is rewritten in place to its
        /// new blob and offset. Blob files are then renamed to their hashes, def.blobs is replaced
        /// and the definition is serialized and hashed. Any exception deletes the whole viewer
        /// folder and returns Error.
        /// </summary>
        private static ResultInfo convertViewerSceneTo4(vim.Storage storage, ref vim.SceneDef def, string p4Folder, bool saveProperties, ref string definition_file_name, out ulong definition_hash, out List<string> originBlobNames, BelbevikProgressArgs progress)
        {
            definition_hash = 0;
            originBlobNames = null;

            string initialBlobName_items = "items";
            string initialBlobName_texture = "texs";
            string initialBlobName_light = "lights";

            string initialBlobName_texture_dxt = "texs_dxt";
            string initialBlobName_texture_pvrtc = "texs_pvrtc";

            // 32 * 1024 * 1024 = 33,554,432 bytes. A new file starts only after an entry, or a
            // mesh's full set of LODs, pushes the position past this value, so a file can end
            // above the limit by that much.
            long splitSize = 32 * 1024 * 1024;

            List<vim.BlobDef> blobDefs = new List<BlobDef>();

            string dir = Path.Combine(p4Folder, ".scene/viewer/");

            byte[] buff = new byte[16384];

            FileStream fileStream = null;

            try
            {
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Progress values: 0.2 after meshes, 0.3 after colliders, 0.4 after the items
                // series, 0.5, 0.6 and 0.7 after textures, lightmaps and DXT, 0.9 after PVRTC, and
                // 1.0 once the definition is saved.
                progress.SetValue(0);

                int blobIndex = 0;
                string curBlobName;
                // The first items file is items0. blobDefs.Count - 1 is the index of the file
                // currently being written, and each copied entry records it as its new blob index.
                fileStream = convertViewerSceneTo4_nextFile(null, dir, initialBlobName_items, blobDefs, ref blobIndex, out curBlobName, buff);

                // meshes
                var meshes = def.meshes;
                foreach (var mesh in meshes)
                {
                    var lods = mesh.lods;
                    if (lods != null)
                    {
                        foreach (var lod in lods)
                            convertViewerSceneTo4_entryCopy(storage, lod.storage, fileStream, buff, blobDefs.Count - 1);
                    }

                    // keep 32Mb for each blob
                    if (fileStream.Position > splitSize)
                        fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_items, blobDefs, ref blobIndex, out curBlobName, buff);
                }

                progress.SetValue(0.2f);

                // tree_lods
                if (def.tree_objects != null)
                {
                    convertViewerSceneTo4_entryCopy(storage, def.tree_objects.storage, fileStream, buff, blobDefs.Count - 1);

                    // keep 32Mb for each blob
                    if (fileStream.Position > splitSize)
                        fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_items, blobDefs, ref blobIndex, out curBlobName, buff);
                }

                // colliders
                var colliders = def.colliders;
                foreach (var collider in colliders)
                {
                    convertViewerSceneTo4_entryCopy(storage, collider.storage, fileStream, buff, blobDefs.Count - 1);

                    // keep 32Mb for each blob
                    if (fileStream.Position > splitSize)
                        fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_items, blobDefs, ref blobIndex, out curBlobName, buff);
                }

                progress.SetValue(0.3f, null);

                // tree_collider
                if (def.tree_colliders != null)
                {
                    convertViewerSceneTo4_entryCopy(storage, def.tree_colliders.storage, fileStream, buff, blobDefs.Count - 1);

                    // keep 32Mb for each blob
                    if (fileStream.Position > splitSize)
                        fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_items, blobDefs, ref blobIndex, out curBlobName, buff);
                }

                // propertyValue, objectsDescrip DB
                if (saveProperties)
                {
                    var objectsDescrips = def.objectsDescrip;
                    foreach (var objectsDescrip in objectsDescrips)
                    {
                        convertViewerSceneTo4_entryCopy(storage, objectsDescrip.storage, fileStream, buff, blobDefs.Count - 1);

                        // keep 32Mb for each blob
                        if (fileStream.Position > splitSize)
                            fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_items, blobDefs, ref blobIndex, out curBlobName, buff);
                    }
                }

                // close previous file
                fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, null, blobDefs, ref blobIndex, out curBlobName, buff);

                progress.SetValue(0.4f, null);

                // textures
                blobIndex = 0;
                // The call just before, with a null blob name, finalizes the last items file
                // without opening another. blobIndex restarts at 0, so the first texture file is
                // texs0, while the blob indexes stored in entries keep counting across series
                // because they come from blobDefs.Count.
                fileStream = convertViewerSceneTo4_nextFile(null, dir, initialBlobName_texture, blobDefs, ref blobIndex, out curBlobName, buff);
                var textures = def.textures;
                foreach (var texture in textures)
                {
                    convertViewerSceneTo4_entryCopy(storage, texture.storage, fileStream, buff, blobDefs.Count - 1);

                    // keep 32Mb for each blob
                    if (fileStream.Position > splitSize)
                        fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_texture, blobDefs, ref blobIndex, out curBlobName, buff);

                }

                // close previous file
                fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, null, blobDefs, ref blobIndex, out curBlobName, buff);

                progress.SetValue(0.5f, null);

                // lightMaps
                blobIndex = 0;
                fileStream = convertViewerSceneTo4_nextFile(null, dir, initialBlobName_light, blobDefs, ref blobIndex, out curBlobName, buff);
                var lightmaps = def.lightMaps;
                foreach (var lightmap in lightmaps)
                {
                    convertViewerSceneTo4_entryCopy(storage, lightmap.storage, fileStream, buff, blobDefs.Count - 1);

                    // keep 32Mb for each blob
                    if (fileStream.Position > splitSize)
                        fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_light, blobDefs, ref blobIndex, out curBlobName, buff);
                }

                // close previous file
                fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, null, blobDefs, ref blobIndex, out curBlobName, buff);

                progress.SetValue(0.6f, null);

                // textures DXT
                if (def.textures_dxt != null)
                {
                    blobIndex = 0;
                    fileStream = convertViewerSceneTo4_nextFile(null, dir, initialBlobName_texture_dxt, blobDefs, ref blobIndex, out curBlobName, buff);
                    var textures_dxt = def.textures_dxt;
                    foreach (var texture in textures_dxt)
                    {
                        convertViewerSceneTo4_entryCopy(storage, texture.storage, fileStream, buff, blobDefs.Count - 1);

                        // keep 32Mb for each blob
                        if (fileStream.Position > splitSize)
                            fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_texture_dxt, blobDefs, ref blobIndex, out curBlobName, buff);

                    }

                    // close previous file
                    fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, null, blobDefs, ref blobIndex, out curBlobName, buff);
                }

                progress.SetValue(0.7f, null);

                // textures PVRTC
                if (def.textures_pvrtc != null)
                {
                    blobIndex = 0;
                    fileStream = convertViewerSceneTo4_nextFile(null, dir, initialBlobName_texture_pvrtc, blobDefs, ref blobIndex, out curBlobName, buff);
                    var textures_pvrtc = def.textures_pvrtc;
                    foreach (var texture in textures_pvrtc)
                    {
                        convertViewerSceneTo4_entryCopy(storage, texture.storage, fileStream, buff, blobDefs.Count - 1);

                        // keep 32Mb for each blob
                        if (fileStream.Position > splitSize)
                            fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, initialBlobName_texture_pvrtc, blobDefs, ref blobIndex, out curBlobName, buff);

                    }

                    // close previous file
                    fileStream = convertViewerSceneTo4_nextFile(fileStream, dir, null, blobDefs, ref blobIndex, out curBlobName, buff);
                }


                progress.SetValue(0.9f, null);


                // fix hashes of blobs
                originBlobNames = new List<string>(blobDefs.Count);
                // Renames each blob file to its hash. With hash 77, "items0" becomes the file "77"
                // and its path "77", while originBlobNames keeps "items0" at the same index for
                // the caller's prefix check. An existing file with the hash name is replaced.
                foreach (var bit in blobDefs)
                {
                    var hashedPath = Path.Combine(dir, bit.hash.ToString());
                    if (File.Exists(hashedPath))
                        File.Delete(hashedPath);
                    File.Move(Path.Combine(dir, bit.path), hashedPath);
                    originBlobNames.Add(bit.path);
                    bit.path = bit.hash.ToString();
                }


                // Until here every entry copied above was looked up through
                // storage.sceneDef.blobs. When def is the storage's own definition, assigning the
                // new list earlier would make entryCopy look in the new blobs.
                def.blobs = blobDefs;


                // save definition file
                bool newFileName = false;
                // Without a given name, the definition is written under a GUID name and then moved
                // to its hash name. If a file with that hash name already exists, the GUID file
                // stays in place and the returned name points to the existing hash file. A given
                // name is kept as it is.
                if (string.IsNullOrEmpty(definition_file_name))
                {
                    definition_file_name = Guid.NewGuid().ToString("N");
                    newFileName = true;
                }
                string definition_file_name_tmp = Path.Combine(dir, definition_file_name);

                using (var fileStream1 = File.Create(definition_file_name_tmp))
                {
                    vim.SceneDef.Serialize(fileStream1, def);
                }

                definition_hash = Hash.file(0, definition_file_name_tmp, -1, buff);

                if (newFileName)
                {
                    var hashName = definition_hash.ToString();
                    var p2 = Path.Combine(dir, hashName);
                    if (!File.Exists(p2))
                        File.Move(definition_file_name_tmp, p2);

                    definition_file_name = hashName;
                }

                progress.SetValue(1.0f, null);
            }
            catch (Exception ex)
            {
                // Something went wrong, remove the temp directory
                try
                {
                    fileStream.Close();

                }
                catch
                {

                }

                try
                {
                    Directory.Delete(dir, true);

                }
                catch
                {

                }


                return new ResultInfo(Result.Error, ex.ToString());
            }

            return new ResultInfo(Result.Ok);
        }


        static FileStream convertViewerSceneTo4_nextFile(FileStream currentFileStream, string fileNamePrefix, string blobName, List<vim.BlobDef> blobs, ref int blobIndex, out string blobNameN, byte[] buff)
        {
            return convertViewerSceneTo4_nextFile(currentFileStream, fileNamePrefix, blobName, "", blobs, ref blobIndex, out blobNameN, buff);
        }

        /// <summary>
        /// Closes the current blob file, finalizes its BlobDef and opens the next file in the
        /// series. An empty file (position 0) has its BlobDef removed and its file deleted; the
        /// delete path is a plain concatenation, which works because the callers' folder ends with
        /// a slash. A non-empty file gets its file hash and a ratio of 1.0. A null blobName only
        /// finalizes. Otherwise the name is blobName plus blobIndex, post-incremented: "texs" with
        /// index 2 opens texs2 and leaves index 3.
        /// </summary>
        static FileStream convertViewerSceneTo4_nextFile(FileStream currentFileStream,
            string fileNamePrefix, string blobName, string fileNameSuffix,
            List<vim.BlobDef> blobs, ref int blobIndex, out string blobNameN,
            byte[] buff)
        {
            // if case of first call currentFileStream should == null
            if (currentFileStream != null)
            {
                // The position is read before Close because a closed stream cannot report it.
                long currentFileStreamPositionBefore = currentFileStream.Position;
                currentFileStream.Close();

                var curblob = blobs[blobs.Count - 1];

                if (currentFileStreamPositionBefore == 0)
                {
                    blobs.RemoveAt(blobs.Count - 1);

                    try
                    {
                        File.Delete(fileNamePrefix + curblob.path);
                    }
                    catch 
                    {
                        // dont care we dont need this file.                    
                    }
                }
                else
                {
                    // hash, change path
                    curblob.hash = Hash.file(0, Path.Combine(fileNamePrefix, curblob.path + fileNameSuffix));
                    curblob.CompressedRatio = 1.0f;
                }
            }

            if (blobName == null)
            {
                blobNameN = null;
                return null;
            }

            blobNameN = blobName + blobIndex++;

            var blobN = new vim.BlobDef()
            {
                path = blobNameN // init path, change it later to hashValue
                ,
                format = vim.BlobDef.Format.separated_files
            };
            blobs.Add(blobN);

            var curBlobPath = Path.Combine(fileNamePrefix, blobNameN + fileNameSuffix);
            FileStream fileStream = File.Create(curBlobPath);
            return fileStream;
        }

        /// <summary>
        /// Copies one entry's bytes from its source blob into the output in chunks of buff.Length,
        /// then points the entry at the copy. With a 16384-byte buffer and length 40000, the chunks
        /// are 16384, 16384 and 7232. A short read throws IOException, which aborts the whole
        /// repack. The entry's offset becomes the output position before the copy, and its blob
        /// index becomes the one passed in.
        /// </summary>
        private static void convertViewerSceneTo4_entryCopy(vim.Storage storage, vim.StorageDef st, Stream to, byte[] buff, int blob_index)
        {
            long startingOffsetOutput = to.Position;
            // The source blob is looked up through the entry's blob index before that index is
            // overwritten below.
            string fromBlobPath = storage.sceneDef.blobs[(int)st.blob_index].path;
            long fromOffset = (long)st.offset;
            long fromLenght = (long)st.lenght;
            using (Stream fromStream = storage.OpenEntry(fromBlobPath))
            {
                fromStream.Position = fromOffset;
                while (fromLenght > 0)
                {
                    int toCopy = buff.Length;
                    if (toCopy > fromLenght)
                        toCopy = (int)fromLenght;

                    int readed = fromStream.Read(buff, 0, toCopy);
                    if (readed != toCopy)
                        throw new IOException("bytes readed != count required");

                    // write to output
                    to.Write(buff, 0, toCopy);

                    fromLenght -= toCopy;
                }

            }

            st.offset = startingOffsetOutput;
            st.blob_index = blob_index;
        }

        /// <summary>
        /// Non-local projects succeed at once. For local ones, the marker cache is loaded from the
        /// project's zip and copied into the project's folder before the cache is closed.
        /// </summary>
        static ResultInfo convertMarkers2to4(vib.Project prj2)
        {
            if (!prj2.IsLocal)
                return ResultInfo.Ok;

            var cache = new vim.MarkerAPI.Cache();

            cache.OpenProjectZIP(prj2.GetProjectReference(), prj2, true);
            cache.CopyToFolder(prj2.GetProjectReference().FolderName);
            cache.CloseProject();

            return ResultInfo.Ok;
        }

        #region convertMiscfilesRev2to4

        /// <summary>
        /// Returns true only for SCREENSHOT (LF_ITEM) and TRACK (LF_VIDEO). VIEW, SHEET and all
        /// other types return false with LF_PREVIEW. convertMiscfilesRev2to4 keeps the bool as
        /// isPreview to choose its screenshot and track handling.
        /// </summary>
        static bool ToLocationType(vib.Project.FileType t, out vib.Project.LocationType pt)
        {
            switch (t)
            {
                case vib.Project.FileType.SCREENSHOT:
                    pt = vib.Project.LocationType.LF_ITEM;
                    return true;
                case vib.Project.FileType.TRACK:
                    pt = vib.Project.LocationType.LF_VIDEO;
                    return true;
                case vib.Project.FileType.VIEW:
                case vib.Project.FileType.SHEET:
                default:
                    pt = vib.Project.LocationType.LF_PREVIEW;
                    return false;
            }
        }

        /// <summary>
        /// A null source writes nothing. The target path under p4Folder comes from MakeItemPath for
        /// the type, name and preview flag; missing folders are created, and an existing file is
        /// overwritten.
        /// </summary>
        static void copyItem(Stream src, string p4Folder, string name, vib.Project.FileType type, bool preview)
        {
            if (src == null)
                return;

            string path = Path.Combine(p4Folder, vib.Project.MakeItemPath(type, name, preview));
            vib.Utils.EnsureDirectory(path);
            using (var fs = File.Create(path))
            {
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(src, fs, new byte[64 * 1024]);
            }
        }

        /// <summary>
        /// Copies source to destination while folding every chunk read into a running hash that
        /// starts at 0, and flushes the destination at end of stream. Buffers under 128 bytes are
        /// rejected. convertEditorRev2to4 uses it so a copied scene file gets its hash without a
        /// second read.
        /// </summary>
        public static ulong CopyAndCalcHash(Stream source, Stream destination, byte[] buffer)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length < 128)
            {
                throw new ArgumentException("Buffer is too small", "buffer");
            }

            var running = true;
            ulong hash = 0;
            while (running)
            {
                var read = source.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    destination.Write(buffer, 0, read);
                    hash = Hash.incLong(hash, buffer, read);
                }
                else
                {
                    destination.Flush();
                    running = false;
                }
            }

            return hash;
        }      

        /// <summary>
        /// Appends the revision only when it is positive: ("scene", 5) gives "scene5", 0 or -1
        /// gives "scene0", and ("", -1) gives "0".
        /// </summary>
        public static string makeRevisionString(string name, int revision)
        {
            return name + (revision > 0 ? revision.ToString() : "0");
        }

        /// <summary>
        /// Transforms of sheet documents, keyed by document id. traverseSheets adds each id once
        /// and keeps the first transform seen. traverseVimeds replaces a node's transform when the
        /// file name of its source_id is a key here. convertEditorRev2to4 writes one link child per
        /// entry. convertProject2to4 clears the dictionary at the start of each conversion.
        /// </summary>
        private static Dictionary<string, vim.Transform_d> _docsTransforms = new Dictionary<string, vim.Transform_d>();

        /// <summary>
        /// Returns the name unchanged, so owningSourceId keeps its value below.
        /// </summary>
        static string findDocIdByName(string name)
        {
            return name;
        }

        /// <summary>
        /// Writes one sheet as a DocumentPart of the CAD document cadscene_id, with two part
        /// contents: a PATH holding the sheet's hierarchy path, and a LOCATION holding a
        /// SheetLocation with two empty item slots. The part is inserted first, so its id exists
        /// for the contents. The sheet file and its preview are copied into p4Folder under the
        /// sheet id; when the item path gives no stream, the plain path is tried. Both slots get
        /// cloud_flags 2 for a cloud revision and 0 otherwise.
        /// </summary>
        static ResultInfo convertSheet(vib.Project prj2, int p2CloudRevision, string p4Folder, int cadscene_id, int project_revision_id, SQLite.SQLiteConnection dbc, vim.SSheet sheetDesc, List<string> path)
        {
            int synched_flags = 0;
            if (p2CloudRevision >= 0)
                synched_flags = 2;

            // create document
            var doc = new vib.db.DocumentPart();
            doc.uuid = Guid.NewGuid().ToString("N");
            doc.external_uuid = sheetDesc.guid;
            doc.document_id = cadscene_id;
            doc.type = vib.db.DocumentPartType.Document;

            doc.created_project_revision_id = project_revision_id;

            dbc.Insert(doc);

            vib.Project.MiscFileItem item;
            prj2.getItemInfoByGuid(sheetDesc.id.ToString(), vib.Project.FileType.SHEET, out item);

            // create content
            var docc = new vib.db.DocumentPartContent();
            docc.uuid = Guid.NewGuid().ToString("N"); 
            docc.document_part_id = doc.id;
            docc.project_revision_id = project_revision_id;
            docc.type = vib.db.DocumentContentType.PATH;
            docc.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation()
            {
                items = path,
            });

            var docc2 = new vib.db.DocumentPartContent();
            docc2.uuid = Guid.NewGuid().ToString("N");
            docc2.document_part_id = doc.id;
            docc2.project_revision_id = project_revision_id;

            docc2.type = vib.db.DocumentContentType.LOCATION;
            docc2.sub_type = vib.db.DocumentContentSubType.SHEET; // sheets

            sheetDesc.owningSourceId = findDocIdByName(sheetDesc.owningSourceId);

            var loc = new vim.SheetLocation()
            {
                file_name = sheetDesc.id.ToString(),
                sheet = sheetDesc,
                items = vim.ItemLocation.CreateEmptyList(2)
            };


            DateTime date;
            vib.Project.FileType tp = vib.Project.FileType.SHEET;
            string itemPath = vib.Project.MakeItemPath(tp, sheetDesc.id.ToString());
            var stream = prj2.GetItemStream2(itemPath, out date);
            bool hasMeta = true;
            if (stream == null)
            {
                itemPath = vib.Project.MakePath(tp, sheetDesc.id.ToString());
                stream = prj2.GetItemStream2(itemPath, out date);
                hasMeta = false;
            }

            int preview_smaller_index = 0;
            int big_preview_index = 1;

            copyItem(stream, p4Folder, loc.file_name, tp, false);

            bool updatePathInfo = false;
            if (updatePathInfo)
            {
                if (hasMeta)
                    vib.Utils.UpdateItemLocation(loc.items[big_preview_index], itemPath, p4Folder);
                else
                    loc.items[big_preview_index].file_name = itemPath;
            }

            var preview_stream = prj2.GetPreviewStream(sheetDesc.id.ToString(), tp);

            // save preview as file
            copyItem(preview_stream, p4Folder, loc.file_name, tp, true);

            if (updatePathInfo)
            {
                var smaller_preview = vib.Project.MakeItemPath(tp, loc.file_name, true);
                vib.Utils.UpdateItemLocation(loc.items[preview_smaller_index], smaller_preview, p4Folder);
            }

            loc.items[0].cloud_flags = synched_flags;
            loc.items[1].cloud_flags = synched_flags;

            docc2.location = vim.SheetLocation.SerializeToBytes(loc);

            if (stream != null)
                stream.Dispose();
            if (preview_stream != null)
                preview_stream.Dispose();

            dbc.Insert(docc);
            dbc.Insert(docc2);

            return new ResultInfo(Result.Ok);
        }

        /// <summary>
        /// Walks a sheet tree depth first. Each call copies fullName, so a node's name never leaks
        /// into its siblings' paths. It registers the node's document transforms, appends the
        /// node's name when it has one, recurses into child nodes, and then calls action for each
        /// sheet with its own copy of the path. Child-node results are not checked; the first sheet
        /// action returning anything other than Ok stops this level and is returned. Example:
        /// prefix ["Converted sheets"] and node "Level 1" holding sheet A give A the path
        /// ["Converted sheets", "Level 1"].
        /// </summary>
        static ResultInfo traverseSheets(vim.SSheets sheets, List<string> fullName, Func<vim.SSheet, List<string>, ResultInfo> action)
        {
            fullName = fullName == null ? new List<string>() : new List<string>(fullName);

            if (sheets.documents != null)
            {
                foreach (var sd in sheets.documents)
                {
                    if (!_docsTransforms.ContainsKey(sd.id))
                        _docsTransforms.Add(sd.id, sd.transform);
                }
            }

            if (!string.IsNullOrEmpty(sheets.nodeName))
                fullName.Add(sheets.nodeName);


            foreach (var child in sheets.nodes)
            {
                traverseSheets(child, fullName, action);
            }

            foreach (var child in sheets.sheets)
            {
                var local_list = new List<string>(fullName);
                var res = action(child, local_list);
                if (res.res != Result.Ok)
                    return res;
            }

            return default(ResultInfo);
        }


        /// <summary>
        /// Converts screenshots, tracks, sheets and viewpoint files into documents and contents of
        /// the new revision, in one transaction; an exception rolls it back and is reported as
        /// Error. Each file type gets a quarter of the progress. Screenshots produce nothing except
        /// the project preview, which becomes a VIEWER_THUMB content. Tracks become TRACK
        /// documents, and sheets go through traverseSheets and convertSheet. Viewpoints changed by
        /// the user become VIEWPOINT_FROM_COMMENT documents; the others are left to
        /// convertEditorRev2to4.
        /// </summary>
        static ResultInfo convertMiscfilesRev2to4(vib.Project prj2, int p2CloudRevision, string p4Folder,
            int project_revision_id, int cadscene_id,
            SQLite.SQLiteConnection dbc,
            BelbevikProgressArgs progress)
        {
            vib.Project.FileType[] fileTypesToConvert = new vib.Project.FileType[]
            {
                vib.Project.FileType.SCREENSHOT,
                vib.Project.FileType.TRACK,
                vib.Project.FileType.SHEET,
                vib.Project.FileType.VIEW
            };

            // convert and save it as Document->Contents
            float step = 1.0f / fileTypesToConvert.Length;

            DateTime date;

            // synched_flags is 2 when the old revision is 0 or above and 0 for -1.
            int synched_flags = 0;
            if (p2CloudRevision >= 0)
                synched_flags = 2;



            // convert all files to 4
            try
            {
                dbc.BeginTransaction();

                foreach (var fileType in fileTypesToConvert)
                {
                    vib.Project.LocationType locationType;
                    // For SCREENSHOT and TRACK, isPreview is true. For SHEET and VIEW, it is false
                    // and locationType is LF_PREVIEW.
                    bool isPreview = ToLocationType(fileType, out locationType);

                    var filesProgress = progress.Child(step);


                    List<string> filesToConvert = prj2.GetFilesList(fileType);
                    // The JPEG named after the scene is appended last, and the loop below
                    // recognises it by its position. Example: screenshots [a.jpg, b.jpg] for scene
                    // "house" become [a.jpg, b.jpg, house.jpg], and only house.jpg produces any
                    // output.
                    if (fileType == vib.Project.FileType.SCREENSHOT)
                        filesToConvert.Add(prj2.GetSceneName() + ".jpg");

                    // convert SHEET
                    vim.SSheets sheetDesc = null;
                    // Sheets are read from the description file; the file list only decides
                    // whether to look. The loop then moves on to the next type.
                    if (fileType == vib.Project.FileType.SHEET)
                    {
                        // read
                        if (filesToConvert.Count > 0)
                        {
                            // load list of sheets                                                        
                            string sheetDesc_file = vib.Project.MakePath(vib.Project.FileType.SHEET, vim.SSheet.SHEETS_DESC_FILE);

                            sheetDesc = null;
                            using (var sheetDesc_stream = prj2.GetItemStream2(sheetDesc_file, out date))
                            {
                                if (sheetDesc_stream != null)
                                {
                                    sheetDesc = vim.SSheets.Deserialize(sheetDesc_stream);

                                    // hierarchical export
                                    var res = traverseSheets(sheetDesc, new List<string>() { "Converted sheets" }, (sheet, path) =>
                                    {
                                        // path is already a private copy made by traverseSheets,
                                        // so appending the sheet name here does not affect other
                                        // sheets.
                                        path.Add(sheet.GetName());
                                        return convertSheet(prj2, p2CloudRevision, p4Folder, cadscene_id, project_revision_id, dbc, sheet, path);
                                    });

                                    if (res.res != Result.Ok)
                                    {
                                        return default(ResultInfo);
                                    }
                                }
                            }
                        }

                        filesProgress.SetValue(1.0f);
                        continue;
                    }


                    foreach (var file in filesToConvert)
                    {
                        string fileGuid = file;
                        string fileName = Path.GetFileName(fileGuid);

                        vib.Project.FileType fileTypeCur = fileType;
                        // Example: four files advance this type's child progress by 0.25 each.
                        filesProgress.Increment(1.0f / (filesToConvert.Count));

                        // convert preview
                        if (fileTypeCur == vib.Project.FileType.SCREENSHOT &&
                            file == filesToConvert[filesToConvert.Count - 1])
                        {
                            // locationType is not reset after this change, and the preview entry
                            // is the last one in the list, so no later file sees the changed
                            // value.
                            locationType = vib.Project.LocationType.LF_PREVIEW;
                            fileTypeCur = vib.Project.FileType.ORIGINAL;
                        }


                        vib.Project.MiscFileItem item;
                        prj2.getItemInfoByGuid(fileName, fileTypeCur, out item);

                        vib.db.Document doc = new vib.db.Document();
                        doc.uuid = Guid.NewGuid().ToString("N");
                        doc.external_uuid = Guid.NewGuid().ToString("N");
                        doc.created_project_revision_id = project_revision_id;


                        // created/existed item is document name
                        vib.db.DocumentContent doccName = new vib.db.DocumentContent();
                        doccName.uuid = Guid.NewGuid().ToString("N");
                        doccName.project_revision_id = project_revision_id;
                        doccName.type = vib.db.DocumentContentType.PATH;
                        doccName.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation()
                        {
                            items = new List<string> { item.title }
                        });

                        // originals meta
                        vib.db.DocumentContent docc = new vib.db.DocumentContent();
                        docc.uuid = Guid.NewGuid().ToString("N");
                        docc.project_revision_id = project_revision_id;
                        docc.type = vib.db.DocumentContentType.LOCATION;

                        Stream stream;
                        Stream stream_small;

                        // Only the appended preview reaches this branch. Its streams are the
                        // project's local preview images rather than item files.
                        if (isPreview && locationType == vib.Project.LocationType.LF_PREVIEW)
                        {
                            stream = prj2.GetLocalPreviewStream();
                            stream_small = prj2.GetLocalPreviewSmallStream();
                        }
                        else
                        {
                            stream = prj2.GetItemStream2(fileGuid, out date, fileTypeCur);
                            stream_small = prj2.GetPreviewStream(fileGuid, fileTypeCur);

                        }

                        if (isPreview)
                        {

                            switch (locationType)
                            {
                                case vib.Project.LocationType.LF_PREVIEW:
                                    {
                                        // save preview as file                                                                            

                                        var ilItems = vim.ItemsLocation.CreateEmpty(1);

                                        // The small preview is saved as ".thumb/<guid>.jpg" under
                                        // the ORIGINAL item path. It is recorded with cloud_flags
                                        // 0, whatever the revision, and gets a Content row but no
                                        // document.
                                        ilItems.items[0].file_name = Guid.NewGuid().ToString("N") + ".jpg";
                                        ilItems.items[0].cloud_flags = 0;
                                        copyItem(stream_small, p4Folder, ".thumb/" + ilItems.items[0].file_name, fileTypeCur, false);


                                        doc = null;

                                        var content = new vib.db.Content();
                                        content.uuid = Guid.NewGuid().ToString("N");
                                        content.content_type = vib.db.ContentType.VIEWER_THUMB;
                                        content.location = vim.ItemsLocation.SerializeToBytes(ilItems);
                                        content.project_revision_id = project_revision_id;

                                        dbc.Insert(content);

                                        break;
                                    }
                                // Screenshots other than the preview are not copied and get no
                                // document.
                                case vib.Project.LocationType.LF_ITEM:
                                    // obsolete item support
                                    doc = null;

                                    break;
                                case vib.Project.LocationType.LF_VIDEO:
                                    {
                                        // A track's location holds three item slots, all with the
                                        // revision's synched_flags. The video, its preview and its
                                        // TRACK_JPG image are each copied under the track's file
                                        // name.
                                        doc.type = vib.db.DocumentType.TRACK;

                                        var tl = new vim.TrackLocation()
                                        {
                                            file_name = fileGuid,
                                            items = vim.ItemLocation.CreateEmptyList(3)
                                        };
                                        tl.items[0].cloud_flags = synched_flags;
                                        tl.items[1].cloud_flags = synched_flags;
                                        tl.items[2].cloud_flags = synched_flags;

                                        // copy files
                                        copyItem(stream, p4Folder, tl.file_name, fileTypeCur, false);
                                        // The copy reads the stream to its end, so a stream that
                                        // cannot seek is reopened before the duration and first
                                        // frame are read.
                                        if (!stream.CanSeek)
                                        {
                                            stream.Dispose();
                                            stream = prj2.GetItemStream2(fileGuid, out date, fileTypeCur);
                                        }

                                        string firstFrame = null;
                                        tl.durationMS = vib.Project.tryGetTrackDuration(stream, out firstFrame);
                                        tl.firstFrame = firstFrame;

                                        copyItem(stream_small, p4Folder, tl.file_name, fileTypeCur, true);
                                        if (stream != null)
                                            stream.Dispose();
                                        stream = prj2.GetItemStream2(fileGuid, out date, vib.Project.FileType.TRACK_JPG);
                                        copyItem(stream, p4Folder, tl.file_name, vib.Project.FileType.TRACK_JPG, false);

                                        docc.location = vim.TrackLocation.SerializeToBytes(tl);

                                        break;
                                    }
                            }
                        }
                        else
                        {
                            // attempt to check if it is viewpoint
                            if (fileTypeCur == vib.Project.FileType.VIEW)
                            {
                                vim.SViewPoint vp;
                                try
                                {
                                    // A view file that fails to deserialize is skipped after its
                                    // streams are disposed.
                                    vp = vim.SViewPoint.Deserialize(stream);
                                }
                                catch
                                {
                                    if (stream != null)
                                        stream.Dispose();
                                    if (stream_small != null)
                                        stream_small.Dispose(); continue;
                                }

                                // Viewpoints not changed by the user are skipped here, and
                                // convertEditorRev2to4 stores exactly those as ViewPoint parts, so
                                // the two methods split viewpoints on this flag.
                                if (!vp.changedByUser)
                                {
                                    if (stream != null)
                                        stream.Dispose();
                                    if (stream_small != null)
                                        stream_small.Dispose();
                                    continue;     // dont save original viewpoints that havent not been changed by user or created by tagger                                        
                                }

                                // The document takes the viewpoint's guid as its uuid, and the
                                // viewpoint's name and serialized form replace the generic path
                                // and location.
                                doc.uuid = vp.guid;
                                doc.type = vib.db.DocumentType.VIEWPOINT_FROM_COMMENT;

                                // Only meta for viewpoints
                                doccName.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation()
                                {
                                    items = new List<string> { vp.name }
                                });
                                docc.location = vim.SViewPoint.SerializeToBytes(vp);
                            }
                        }

                        if (stream != null)
                            stream.Dispose();
                        if (stream_small != null)
                            stream_small.Dispose();

                        // doc is null for the preview and for plain screenshots, so only tracks
                        // and changed viewpoints produce Document rows. The document is inserted
                        // first so its id can be set on both contents.
                        if (doc != null)
                        {
                            dbc.Insert(doc);

                            if (doccName != null)
                            {
                                doccName.document_id = doc.id;
                                dbc.Insert(doccName);
                            }

                            docc.document_id = doc.id;
                            dbc.Insert(docc);
                        }
                    }

                    filesProgress.SetValue(1.0f);
                }

                dbc.Commit();
            }
            catch (Exception ex)
            {
                dbc.Rollback();
                {
                    return new ResultInfo(Result.Error, ex.ToString());
                }
            }

            return new ResultInfo(Result.Ok);
        }

        #endregion convertMiscfilesRev2to4

        #region convertEditorRev2to4
        /// <summary>
        /// Copies a VimedSceneDesc tree into a VimedTreeNode tree, handling each node before its
        /// children. func is called once per node in that order, and its return value becomes
        /// node.index. SaveProjectInfo's callback returns the position in its location lists, so
        /// the root gets 0, its first child 1, that child's first child 2, and so on. A null desc
        /// leaves the node untouched.
        /// </summary>
        static void traverseVimeds(vim.VimedSceneDesc desc, vim.VimedTreeNode node, 
            Func<vim.VimedSceneDesc, int> func)
        {
            if (desc == null)
                return;

            node.source_id = desc.source_id;
            node.vimed_id = desc.scene_id;
            node.index = func(desc);
            node.transform = desc.transform;
            node.aabb = desc.aabb;

            // make transform of element from docs to be ancestor
            // of linked vimeds
            if (!string.IsNullOrEmpty(desc.source_id))
            {
                // Example: source_id "docs/plan" looks up "plan". When a sheet document with that
                // id was registered, its transform replaces the one from the description.
                var doc = Path.GetFileName(desc.source_id);
                vim.Transform_d velvet_trans;
                if (_docsTransforms.TryGetValue(doc, out velvet_trans))
                {
                    node.transform = velvet_trans;
                }
            }

            node.childs = new List<VimedTreeNode>();
            foreach (var child_desc in desc.linked_scenes)
            {
                var child_node = new vim.VimedTreeNode();
                node.childs.Add(child_node);
                traverseVimeds(child_desc, child_node, func);
            }
        }

        /// <summary>
        /// Copies the editor-side files into p4Folder and records them in one transaction; an
        /// exception rolls back, sets projectDef to null and returns Error. Settings, skybox and
        /// watermark keep their relative paths and are noted in projectDef.prms. The CAD document
        /// is then produced in one of three ways: split by the OnEditorSplitVimed handler, as a
        /// bare document, or with LINK content plus, when permanent, EDITOR_CAD content. Viewpoints
        /// not changed by the user become parts of it. document_id returns that document's id.
        /// </summary>
        static ResultInfo convertEditorRev2to4(vib.Project prj2, bool permanently, int p2CloudRevision,
            string p4Folder, int project4_revision_id,
            out int document_id,
            SQLite.SQLiteConnection dbc, out vim.ProjectDef projectDef,
            BelbevikProgressArgs progress)
        {
            document_id = 0;

            int synched_flags = 0;
            if (p2CloudRevision >= 0)
                synched_flags = 2;

            try
            {
                dbc.BeginTransaction();

                projectDef = new vim.ProjectDef();
                projectDef.project_path = p4Folder; // path to branch folder
                projectDef.prms = ToProjectDefPrms(prj2, p2CloudRevision);

                byte[] buff = new byte[64 * 1024];

                // sRev is the revision as text, "0" for -1 or 0, e.g. 12 gives "12". It is used
                // for the copied scene file's path.
                string sRev = makeRevisionString("", p2CloudRevision);
                DateTime dummy = default(DateTime);

                // single files
                // app_settings
                // skybox
                // watermark
                var contentsToConvert = new vib.db.ContentType[]
                {
                    vib.db.ContentType.APP_SETTINGS,
                    vib.db.ContentType.SKYBOX,
                    vib.db.ContentType.TEXT2D,
                };
                foreach (var contentType in contentsToConvert)
                {
                    // settings
                    string sourcePath = 
                        contentType == vib.db.ContentType.APP_SETTINGS ? ".jalrinex/settings" :
                        contentType == vib.db.ContentType.SKYBOX ? ".sky/panorama" :
                        contentType == vib.db.ContentType.TEXT2D ? "watermark" : null;

                    // A missing source file is skipped, and the matching prms fields stay unset.
                    using (var stream = prj2.GetFileStream(sourcePath, ref dummy))
                    {
                        if (stream != null)
                        {
                            string relMetaPath1 = sourcePath;
                            var metaPath1 = Path.Combine(p4Folder, relMetaPath1);

                            vib.Utils.EnsureDirectory(metaPath1);
                            using (var fs = File.Create(metaPath1))
                            {
                                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(stream, fs, new byte[64 * 1024]);
                            }

                            // The item location supplies the file name recorded in prms, and the
                            // full path is rebuilt under p4Folder.
                            var il = vib.Utils.LocalItemLocation(relMetaPath1, p4Folder);
                            switch (contentType)
                            {
                                case vib.db.ContentType.APP_SETTINGS:
                                    projectDef.prms.settings_file = il.file_name;
                                    projectDef.prms.settings_full_path = Path.Combine(p4Folder, il.file_name);
                                    break;
                                case vib.db.ContentType.SKYBOX:
                                    projectDef.prms.skybox_file = il.file_name;
                                    projectDef.prms.skybox_full_path = Path.Combine(p4Folder, il.file_name);
                                    break;
                                case vib.db.ContentType.TEXT2D:
                                    projectDef.prms.watermark_file = il.file_name;
                                    projectDef.prms.watermark_full_path = Path.Combine(p4Folder, il.file_name);
                                    break;
                            }
                        }
                    }
                }

                // The split path needs both a permanent conversion and a subscriber to
                // OnEditorSplitVimed; otherwise the converter writes the CAD document itself.
                if (permanently && OnEditorSplitVimed != null)
                {
                    // copy scene.vimed

                    string vimedPath = null;

                    bool canGetVimed = true;
                    if (p2CloudRevision >= 0)
                    {
                        // For a cloud revision, scene.vimed is used only when viewerRevision is
                        // not above vimedRevision. 5 and 5 use it; 7 and 5 do not, and a bare CAD
                        // document is written instead.
                        canGetVimed = prj2.Params.viewerRevision <= prj2.Params.vimedRevision;
                    }

                    if (canGetVimed)
                    {
                        using (var vimedStream = prj2.GetFileStream("scene.vimed", ref dummy))
                        {
                            canGetVimed = vimedStream != null;

                            if (canGetVimed)
                            {
                                // The copy at p4Folder/.vimed exists only while the handler runs.
                                // It is deleted afterwards, and a failed delete is ignored.
                                vimedPath = Path.Combine(p4Folder, ".vimed");
                                using (var fs = File.Create(vimedPath))
                                {
                                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(vimedStream, fs, new byte[64 * 1024]);
                                }
                            }
                        }
                    }

                    if (canGetVimed)
                    {
                        OnEditorSplitVimed(vimedPath, projectDef);

                        // remove tmp file. temp file .vimed is no more need
                        try
                        {
                            if (File.Exists(vimedPath))
                                File.Delete(vimedPath);
                        }
                        catch { }

                        // dbc is already inside this method's transaction, so SaveProjectInfo
                        // joins it and its rows commit or roll back with the rest. convert true
                        // makes it also write PROPERTIES contents.
                        SaveProjectInfo(dbc, p4Folder, projectDef, prj2, 
                            project4_revision_id, sRev, out document_id, true);
                    }
                    else
                    {
                        // Without a usable scene.vimed, the CAD document gets no contents, but its
                        // id still anchors sheets and viewpoints.
                        vib.db.Document cadDoc = new vib.db.Document();
                        cadDoc.uuid = Guid.NewGuid().ToString("N");
                        cadDoc.external_uuid = Guid.NewGuid().ToString("N");
                        cadDoc.type = vib.db.DocumentType.CAD_SCENE;
                        cadDoc.created_project_revision_id = project4_revision_id;
                        dbc.Insert(cadDoc);
                        document_id = cadDoc.id;
                    }
                }
                else
                {
                    vib.db.Document doc = new vib.db.Document();
                    doc.uuid = Guid.NewGuid().ToString("N");
                    doc.external_uuid = Guid.NewGuid().ToString("N");
                    doc.type = vib.db.DocumentType.CAD_SCENE;
                    doc.created_project_revision_id = project4_revision_id;
                    dbc.Insert(doc);
                    document_id = doc.id;

                    // Only LINK and, for a permanent conversion, EDITOR_CAD produce rows. PREVIEW
                    // and PROPERTIES get no source path and are skipped.
                    vib.db.DocumentContentType[] vimedContents = new vib.db.DocumentContentType[]
                    {
                        vib.db.DocumentContentType.LINK,
                        vib.db.DocumentContentType.PREVIEW,
                        vib.db.DocumentContentType.EDITOR_CAD,
                        vib.db.DocumentContentType.PROPERTIES
                    };

                    foreach (var contentType in vimedContents)
                    {
                        string path = null;
                        switch (contentType)
                        {
                            case vib.db.DocumentContentType.LINK:
                                {
                                    // save links
                                    vim.LinkLocation links = new vim.LinkLocation() { root = new vim.VimedTreeNode() { index = -1 } };
                                    links.root.childs = new List<vim.VimedTreeNode>();
                                    // Adds one link child per registered sheet document, carrying
                                    // its id and transform; the root has index -1.
                                    foreach (var pair in _docsTransforms)
                                    {
                                        links.root.childs.Add(new vim.VimedTreeNode() { source_id = pair.Key, transform = pair.Value });
                                    }
                                    dbc.Insert(new vib.db.DocumentContent()
                                    {
                                        uuid = Guid.NewGuid().ToString("N"),
                                        document_id = doc.id,
                                        type = vib.db.DocumentContentType.LINK,
                                        location = vim.LinkLocation.SerializeToBytes(links),
                                        project_revision_id = project4_revision_id
                                    });
                                }
                                break;
                            case vib.db.DocumentContentType.EDITOR_CAD:
                                if (permanently)
                                    path = "scene.vimed";
                                break;
                        }

                        if (path == null)
                            continue;

                        // save vimed
                        var vimedLocs = new vim.VimedsLocation();
                        string locId = Guid.NewGuid().ToString("N");
                        // The copied scene file's relative path comes from getCloudScenePath with
                        // the revision text. Its hash is filled in while copying, and its size
                        // after the copy.
                        string relMetaPath = vib.Project.getCloudScenePath(path, sRev, false);
                        var itemLocation = new vim.ItemLocation()
                        {
                            file_name = relMetaPath,
                            hash = 0,
                            cloud_flags = synched_flags | 1 // available at local cache
                        };
                        vimedLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() { itemLocation } };

                        string metaPath = Path.Combine(p4Folder, itemLocation.file_name);

                        vib.Utils.EnsureDirectory(metaPath);
                        using (var visStream = prj2.GetFileStream(path, ref dummy))
                        {
                            // A missing source leaves no content row, although its folder has
                            // already been created.
                            if (visStream == null)
                                continue;
                            using (var fs = File.Create(metaPath))
                            {
                                itemLocation.hash = CopyAndCalcHash(visStream, fs, buff);
                            }
                        }
                        itemLocation.size = (new FileInfo(metaPath)).Length;

                        byte[] location = vim.VimedsLocation.SerializeToBytes(vimedLocs);

                        var content = new vib.db.DocumentContent();
                        content.uuid = locId;
                        content.document_id = doc.id;
                        content.type = contentType;
                        content.location = location;
                        content.project_revision_id = project4_revision_id;

                        dbc.Insert(content);
                    }
                }

                // viewpoints
                var viewPathes = prj2.GetFilesList(vib.Project.FileType.VIEW);

                // Names from the file list are turned into item paths before they are opened.
                for (int i = 0; i < viewPathes.Count; ++i)
                    viewPathes[i] = vib.Project.MakeItemPath(vib.Project.FileType.VIEW, viewPathes[i]);

                foreach (string path in viewPathes)
                {
                    using (var stream = prj2.GetFileStream(path, ref dummy))
                    {
                        if (stream == null)
                            continue;

                        var vp = vim.SViewPoint.Deserialize(stream);
                        // Viewpoints changed by the user are left to convertMiscfilesRev2to4,
                        // which stores them as documents.
                        if (vp.changedByUser)
                            continue;

                        var doc_vp = new vib.db.DocumentPart();
                        doc_vp.uuid = Guid.NewGuid().ToString("N");
                        doc_vp.external_uuid = vp.guid;
                        doc_vp.type = vib.db.DocumentPartType.ViewPoint;
                        // Each viewpoint becomes a ViewPoint part of the CAD document, with its
                        // guid as external_uuid, a PATH content holding its name and a LOCATION
                        // content holding the serialized viewpoint. document_id is 0 when
                        // SaveProjectInfo wrote no document.
                        doc_vp.document_id = document_id;

                        doc_vp.created_project_revision_id = project4_revision_id;

                        dbc.Insert(doc_vp);

                        vib.db.DocumentPartContent doc_vp_path = new vib.db.DocumentPartContent();
                        doc_vp_path.uuid = Guid.NewGuid().ToString("N");
                        doc_vp_path.document_part_id = doc_vp.id;
                        doc_vp_path.project_revision_id = project4_revision_id;
                        doc_vp_path.type = vib.db.DocumentContentType.PATH;
                        doc_vp_path.location = vim.PathLocation.SerializeToBytes(new vim.PathLocation() { items = new List<string> { vp.name } });

                        dbc.Insert(doc_vp_path);

                        vib.db.DocumentPartContent doc_vp_c = new vib.db.DocumentPartContent();
                        doc_vp_c.uuid = Guid.NewGuid().ToString("N");
                        doc_vp_c.document_part_id = doc_vp.id;
                        doc_vp_c.project_revision_id = project4_revision_id;
                        doc_vp_c.type = vib.db.DocumentContentType.LOCATION;
                        doc_vp_c.location = vim.SViewPoint.SerializeToBytes(vp);

                        dbc.Insert(doc_vp_c);
                    }
                }

                dbc.Commit();
            }
            catch (Exception ex)
            {
                dbc.Rollback();

                projectDef = null;
                return new ResultInfo(Result.Error, ex.ToString());
            }

            return new ResultInfo(Result.Ok);
        }

        /// <summary>
        /// A rev of -1 is replaced by the project's revision string parsed as an integer, e.g. "12"
        /// gives 12 and an unparsable string gives 0. Any other rev is used as given. Bucket name,
        /// title and one file path are copied from the project parameters; the settings, skybox and
        /// watermark fields stay unset.
        /// </summary>
        private static vim.ProjectParams ToProjectDefPrms(vib.Project prj2, int rev = -1)
        {
            if (rev == -1)
                int.TryParse(prj2.Params.revision, out rev);

            return new vim.ProjectParams()
            {
                bucket_name = prj2.Params.bucketName,
                revision = rev,
                revit_file_path = prj2.Params.revitFilePath,
                title = prj2.Params.title
            };
        }

        /// <summary>
        /// Fills a VimedSceneDesc tree from a stored link tree, reading each node's body, property
        /// and user-property paths and file names at node.index. Returns the node count of the
        /// subtree, e.g. a root with two leaf children returns 3. node_index adds nodeIndexOffset
        /// to the stored index. After a three-node first CAD, a second CAD whose nodes have indexes
        /// 0 and 1 gets node_index 3 and 4.
        /// </summary>
        static int traverseVimeds(vim.VimedTreeNode node, vib.Project.CadContent body, vib.Project.CadContent props, vib.Project.CadContent user_props, vim.VimedSceneDesc vimedDesc, int nodeIndexOffset)
        {
            vimedDesc.full_path = body.FullLocalPathByIndex(node.index);

            vimedDesc.props_full_path = props.FullLocalPathByIndex(node.index);

            vimedDesc.user_props_full_path = user_props.FullLocalPathByIndex(node.index);

            var l1 = body.GetLocation(node.index);
            if (l1 != null)
                vimedDesc.file_name = l1.file_name;

            var l3 = user_props.GetLocation(node.index);
            if (l3 != null)
                vimedDesc.user_props_file_name = l3.file_name;

            var l2 = props.GetLocation(node.index);
            if (l2 != null)
                vimedDesc.props_file_name = l2.file_name;

            vimedDesc.transform = node.transform;
            vimedDesc.source_id = node.source_id;
            vimedDesc.scene_id = node.vimed_id;
            vimedDesc.node_index = node.index + nodeIndexOffset;
            vimedDesc.aabb = node.aabb;

            Log.Write("traverseVimeds : node:'{1}' : [{0}]", (LitJson.JsonMapper.ToJson(node)), node.index);

            if (node.childs == null)
                return 1;

            int vimeds_count = 1;

            foreach (var child in node.childs)
            {
                var vsd = new vim.VimedSceneDesc();
                if (vimedDesc.linked_scenes == null)
                    vimedDesc.linked_scenes = new List<vim.VimedSceneDesc>();
                vimedDesc.linked_scenes.Add(vsd);
                Log.PushIndent(2);
                vimeds_count += traverseVimeds(child, body, props, user_props, vsd, nodeIndexOffset);
                Log.PopIndent();
            }

            return vimeds_count;
        }

        /// <summary>
        /// Returns the project's content of the given type. For a non-local project with a
        /// non-empty entry at indx, it first requests that entry and blocks until the callback
        /// fires, logging every 2 seconds while waiting. The request's result is only logged, not
        /// returned.
        /// </summary>
        static vib.Project.IContent getContent(vib.Project prj, vib.db.ContentType type, int indx = 0)
        {
            var cnt = prj.GetContent(type);
            if (cnt != null && !cnt.IsEmpty(indx))
            {
                if (!prj.IsLocal)
                {
                    System.Threading.ManualResetEvent evnt = new System.Threading.ManualResetEvent(false);
                    RevisionControl.Prj4_RequestContentByIndex(cnt, indx, (ResultInfo res, string path) =>
                    {
                        evnt.Set();
                        Log.Write("getContent.Prj4_RequestContentByIndex finished, {0}, {2}:'{1}'", res, prj.toRelPath(path), type);
                    }, null);

                    while (!evnt.WaitOne(2000))
                        Log.Write("getContent [{0}]: wait for Prj4_RequestContentByIndex finished", type);
                }
            }
            return cnt;
        }

        /// <summary>
        /// Builds a ProjectDef from the current revision of a folder project. Empty CADs (no body
        /// and no property paths) and CADs without a link add no scene. Every other CAD adds one
        /// CadVimedScene whose description tree is rebuilt from its link tree. For a non-local
        /// project, each CAD's editor files are downloaded first, blocking until done. A failed
        /// download returns its result, and cancellation returns Canceled; both leave projectDef
        /// partly filled. Settings, skybox, watermark and the two scene descriptions are read last.
        /// </summary>
        private static ResultInfo LoadProjectInfo(vib.Project prj, out ProjectDef projectDef, vib.ProgressAsyncInterface progress = null)
        {
            projectDef = new ProjectDef();
            projectDef.project_path = prj.Prj4_currentBranchFolderPath();
            projectDef.project_root_path = prj.Prj4_FolderPath();

            projectDef.scenes = new List<vim.CadVimedScene>();

            projectDef.prms = ToProjectDefPrms(prj, -1);
                       
            projectDef.viewer_scene_def_name = prj.Prj4_ViewerScene_DefinitionLocalFileName();

            // get CadScenes
            List<vib.Project.Cad> cads = prj.Prj4_GetCads(null) ?? new List<vib.Project.Cad>();


            Log.Write("LoadProjectInfo : has {0} cad scenes", cads == null ? 0 : cads.Count);

            int nodeIndexOffset = 0;


            // Each CAD owns an equal share of the progress, e.g. four CADs get 0.25 each; with no
            // CADs the scale is 1.
            float progress_scale = cads.Count == 0 ? 1 : 1.0f / cads.Count;

            long transferred_bytes = 0;
            long total_bytes_downloaded = 0;

            // The byte total for the operation progress is summed over the non-empty CADs before
            // any download starts.
            if (!prj.IsLocal)
            {
                // prepare
                foreach (vib.Project.Cad cad in cads)
                {
                    if (cad.body.Pathes() != 0 || cad.property.Pathes() != 0)
                        total_bytes_downloaded += RevisionControl.Prj4_GetEditorCadSize(cad);
                }
            }

            // convert
            foreach (vib.Project.Cad cad in cads)
            {
                var cadScene = new CadVimedScene();
                // The scene's source is the CAD's first path, or null when the CAD has no paths.
                // SaveProjectInfo later matches CADs by this id.
                cadScene.source = cad.path.Count > 0 ? new SceneSrcLocation() { source_id = cad.path[0] } : null;

                // if empty
                if (cad.body.Pathes() == 0 && cad.property.Pathes() == 0)
                {
                    Log.Write("no cad locs for '{0}'", cadScene.source == null ? "" : cadScene.source.source_id);
                    if (progress != null)
                        progress.inc(progress_scale);
                    continue;
                }

                if (!prj.IsLocal)
                {
                    const int requiredTimeoutSeconds = 1;

                    var HACK_string = string.Format("downloading cad: '{0}'", (cad.path == null || cad.path.Count == 0) ? "" : cad.path[0]);

                    // Scales this download's fraction into the CAD's share. It reports the bytes
                    // of earlier CADs plus the bytes of the current download against the total
                    // summed above.
                    var progressItem = new vib.ProgressAsync(prs =>
                    {
                        if (progress != null)
                        {
                            int perc = (int)(100 * prs.Get());

                            var mes = string.Format("{1}% {0}", HACK_string, perc);

                            // local down + total_bytes_downloaded
                            prs.GetOperation(out long bytes_downloaded, out long bytes_downloading);
                            progress.setOperation(0, transferred_bytes + bytes_downloaded, total_bytes_downloaded);

                            progress.@set(prs.Get() * progress_scale, mes);
                        }
                    }, false);

                    using (var ls = new vib.Utils.LogStopwatch(HACK_string, () => { progressItem.set(1.0f); }))
                    {

                        const int size = 7500000;

                        var evnt = new System.Threading.ManualResetEvent(false);
                        ResultInfo resDownload = new ResultInfo(Result.TryAgain);
                        RevisionControl.Prj4_RequestEditorCad(cad, size, res =>
                        {
                            Log.Write("Prj4_RequestEditorCad finished with {0}", res);
                            resDownload = res;
                            evnt.Set();
                        }, progressItem);

                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        int timeoutMiliseconds = 1000;
                        int last_percent = -1;
                        // Waits in one-second steps until the download callback fires or the
                        // static cancel flag is set. The first progress change, or the first
                        // elapsed second, raises the threshold to 15 seconds. After that, a wait
                        // message is logged and the stopwatch restarted about every 15 seconds.
                        while (!evnt.WaitOne(1000) && !BelbevikProgressArgs.Canceled)
                        {
                            int perc = (int)(100 * progressItem.Get());
                            if (stopwatch.ElapsedMilliseconds >= timeoutMiliseconds || perc != last_percent)
                            {
                                last_percent = perc;
                                timeoutMiliseconds = (requiredTimeoutSeconds * 1000) * 15;

                                if (stopwatch.ElapsedMilliseconds >= timeoutMiliseconds)
                                {
                                    // reset stopwatcher every requiredTimeoutSeconds
                                    stopwatch.Reset();
                                    stopwatch.Start();
                                    Log.Write("LoadProjectInfo : wait for Prj4_RequestEditorCad finished [{0}]", progressItem.Get());
                                }
                            }
                        }

                        // transferred_bytes is read by the progress callback, so later CADs report
                        // on top of the bytes earlier ones transferred.
                        progressItem.GetOperation(out long local_transferred, out long local_progressSize);
                        transferred_bytes += local_transferred;

                        // A failed download is returned before cancellation is checked; a
                        // successful download is still abandoned when cancellation was requested.
                        if (!resDownload.IsSucceeded)
                        {
                            return resDownload;
                        }
                        else
                        if (BelbevikProgressArgs.Canceled)
                        {
                            Log.Write("download cad canceled");
                            return new ResultInfo(Result.Canceled);
                        }
                    }
                }
                else
                {
                    if (progress != null)
                        progress.inc(progress_scale);
                }

                if (cad.link == null)
                {
                    Log.Write("LoadProjectInfo : cad.link == null");
                }
                else
                {
                    var rootVimedTree = cad.link.root;
                    if (rootVimedTree == null)
                    {
                        // A link with no root still yields a scene, built from an empty node.
                        rootVimedTree = new vim.VimedTreeNode();
                    }

                    cadScene.scene = new vim.VimedSceneDesc();

                    // Adding this CAD's node count to the offset keeps the node_index values of
                    // later CADs after those of earlier ones.
                    nodeIndexOffset += traverseVimeds(rootVimedTree, cad.body, cad.property, cad.user_property, cadScene.scene, nodeIndexOffset);
                    projectDef.scenes.Add(cadScene);
                }
            }

            // getContent can block to download these for a non-local project. Each content found
            // fills the matching prms file name and full path from its first entry.
            var c0 = getContent(prj, vib.db.ContentType.APP_SETTINGS); 
            if (c0 != null)
            {                
                var loc = c0.GetLocation(0);
                projectDef.prms.settings_file = loc.file_name;
                projectDef.prms.settings_full_path = c0.FullLocalPathByIndex(0);
            }


            var c1 = getContent(prj, vib.db.ContentType.SKYBOX);
            if (c1 != null)
            {
                var loc = c1.GetLocation(0);
                projectDef.prms.skybox_file = loc.file_name;
                projectDef.prms.skybox_full_path = c1.FullLocalPathByIndex(0);
            }

            var c2 = getContent(prj, vib.db.ContentType.TEXT2D);
            if (c2 != null)
            {
                var loc = c2.GetLocation(0);
                projectDef.prms.watermark_file = loc.file_name;
                projectDef.prms.watermark_full_path = c2.FullLocalPathByIndex(0);
            }

            // Scene descriptions are read for both flag values and stored as scene_desc and
            // scene_desc_import.
            var d1 = prj.Prj4_GetSceneDesc(false);
            if (d1 != null)
                projectDef.scene_desc = d1.Data;

            var d2 = prj.Prj4_GetSceneDesc(true);
            if (d2 != null)
                projectDef.scene_desc_import = d2.Data;
            return new ResultInfo(Result.Ok);
        }

        /// <summary>
        /// Saves projectDef into the current revision, then records the viewer scene, then reloads
        /// projectDef from the database, each step only when the previous one is Ok. If the save or
        /// the viewer step fails, projectDef is left untouched. Once the reload runs, projectDef is
        /// replaced by whatever the reload produced.
        /// </summary>
        public static ResultInfo SaveProjectInfo(ref vim.ProjectDef projectDef, vib.Project prj)
        {
            int docId;
            var res = SaveProjectInfo(prj.sqliteConnection, prj.Prj4_currentBranchFolderPath(), projectDef, prj, -1, null, out docId, false);
            if (res.IsOk)
            {
                //save viewer scene
                var res2 = RevisionControl.Try(() => saveViewerScene4(prj), "saveViewerScene4");
                if (res2.IsOk)
                {
                    vim.ProjectDef projectDef_ = null;
                    res2 = RevisionControl.Try(() =>
                    {
                        return LoadProjectInfo(prj, out projectDef_, null);
                    }, "saveViewerScene4");
                    projectDef = projectDef_;
                }
                return res2;

            }
            return res;
        }


        /// <summary>
        /// Writes a location list for one document, type and revision. A new row is inserted when
        /// none exists for that combination, or when the CAD content is missing or empty. Otherwise
        /// entries whose file name changed are written through the content, index by index;
        /// existing [a, b] with new [a, c] updates index 1 only. Entries with no existing location
        /// at their index are not written.
        /// </summary>
        static void insertOrUpdateDocContent(vib.Project.CadContent content, SQLite.SQLiteConnection dbc,
            vib.db.DocumentContentType type, vim.VimedsLocation loc, int project4_revision_id, int document_id)
        {
            var existing_row = dbc.Table<vib.db.DocumentContent>().Where(row =>
                     row.project_revision_id == project4_revision_id
                  && row.type == type
                  && row.document_id == document_id).FirstOrDefault();

            bool is_new_row = true;
            if (existing_row != null)
                is_new_row = false;

            if (is_new_row || content == null || content.Pathes() == 0)
            {
                insertDocContent(dbc, type, loc, project4_revision_id, document_id);
            }
            else // update
            {
                for (int i = 0; i < loc.list.Count; ++i)
                {
                    var il = loc.list[i];

                    if (content.GetLocation(i) != null && content.GetLocation(i).file_name != il.file_name)
                        content.UpdateLocation(i, il);
                }
            }
        }

        /// <summary>
        /// Inserts nothing for an empty list, but logs the type, the count and every file name in
        /// all cases.
        /// </summary>
        static void insertDocContent(SQLite.SQLiteConnection dbc,
            vib.db.DocumentContentType type, vim.VimedsLocation loc, int project4_revision_id, int document_id)
        {
            if (loc.list.Count > 0)
                dbc.Insert(new vib.db.DocumentContent()
                {
                    uuid = System.Guid.NewGuid().ToString("N"),
                    document_id = document_id,
                    type = type,
                    location = vim.VimedsLocation.SerializeToBytes(loc),
                    project_revision_id = project4_revision_id
                });
            Log.Write("insertDocContent '{0}', count = {1}", type, loc.list.Count);
            foreach (var il in loc.list)
            {
                Log.Write("                 '{0}'", il.file_name);
            }
        }

        // out document_id - the ID of only first for multy scene project
        public static ResultInfo SaveProjectInfo(SQLite.SQLiteConnection dbc, string p4Folder,
            vim.ProjectDef projectDef, vib.Project prj,
            int project4_revision_id,
            string sRev, out int document_id_,
            bool convert)
        {
            // Writes a ProjectDef into a revision inside RevisionControl.Try. It saves the three
            // single files first. Then, for each scene, it writes a CAD document (reused when a
            // folder project's CAD matches the scene's source id), its body, user-property and,
            // when convert is set, property locations, and its link tree. Finally it saves the
            // scene description. It joins a transaction the caller holds, or opens its own that it
            // rolls back before rethrowing on failure. document_id_ receives first_doc_id after
            // Try returns.
            document_id_ = 0;
            int first_doc_id = 0;

            var res = RevisionControl.Try(() =>
            {
                // A revision id of -1 selects the project's current revision.
                if (project4_revision_id == -1)
                    project4_revision_id = prj.currentProjectRev.id;

                first_doc_id = 0;

                bool betweenTransactionAlready = dbc.IsInTransaction;
                try
                {
                    if (!betweenTransactionAlready)
                        dbc.BeginTransaction();


                    var singleItemConents = new vib.db.ContentType[]
                    {
                        vib.db.ContentType.APP_SETTINGS, // appsettings
                        vib.db.ContentType.SKYBOX, // skybox
                        vib.db.ContentType.TEXT2D // text2d                            
                    };
                    foreach (var singleItemContent in singleItemConents)
                    {
                        string localName = null;
                        string full_path = null;

                        switch (singleItemContent)
                        {
                            case vib.db.ContentType.APP_SETTINGS:
                                localName = projectDef.prms.settings_file;
                                full_path = projectDef.prms.settings_full_path;
                                break;
                            case vib.db.ContentType.SKYBOX:
                                localName = projectDef.prms.skybox_file;
                                full_path = projectDef.prms.skybox_full_path;
                                break;
                            case vib.db.ContentType.TEXT2D:
                                localName = projectDef.prms.watermark_file;
                                full_path = projectDef.prms.watermark_full_path;
                                break;

                        }

                        // Folder projects update their content through the project; database-only
                        // projects get a new content row in dbc.
                        if(prj.IsFolderStorage)
                        {
                            prj.Prj4_UpdateContent(localName, full_path, singleItemContent);
                        }
                        else
                        {   // dbstorage
                            vib.Project.saveContent(singleItemContent, dbc, project4_revision_id, 0, p4Folder, localName);
                        }
                    }
                    



                    List<vib.Project.Cad> cads = prj.IsFolderStorage ? prj.Prj4_GetCads(null) : null;

                    foreach (vim.CadVimedScene s in projectDef.scenes)
                    {
                        // Only folder projects are matched to existing CADs, by comparing a CAD's
                        // first path with the scene's source id. A scene without a source never
                        // matches.
                        vib.Project.Cad cad = cads != null 
                            ? cads.Find(c=>(s.source!=null) && c.path[0] == s.source.source_id)
                            : null;

                        vib.db.Document doc;
                        
                        int document_id = 0;
                        if (cad == null)
                        {
                            doc = new vib.db.Document();
                            doc.uuid = Guid.NewGuid().ToString("N");
                            doc.external_uuid = Guid.NewGuid().ToString("N");
                            doc.type = vib.db.DocumentType.CAD_SCENE;
                            doc.created_project_revision_id = project4_revision_id;

                            dbc.Insert(doc);

                            if (first_doc_id == 0)
                                first_doc_id = doc.id;

                            document_id = doc.id;

                            // Inside this branch cad is always null, so every new document also
                            // gets a PATH content holding the source id, or "Unknown" when the
                            // scene has none.
                            if ((cad == null) || cad.path == null || cad.path.Count == 0)
                            {
                                // save path info as content
                                byte[] path_loc = vim.PathLocation.SerializeToBytes(new vim.PathLocation() { items = new List<string> { s.source == null ? "Unknown" : s.source.source_id } });

                                dbc.Insert(new vib.db.DocumentContent()
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    document_id = doc.id,
                                    type = vib.db.DocumentContentType.PATH,
                                    location = path_loc,
                                    project_revision_id = project4_revision_id
                                });
                            }

                        }
                        else
                        {
                            // A matched CAD reuses its id and also overwrites first_doc_id. After
                            // the loop, first_doc_id holds the last matched CAD's id when any
                            // scene matched, and otherwise the first new document's id.
                            first_doc_id = document_id = cad.id;
                        }   

                        // save links
                        vim.LinkLocation links = new vim.LinkLocation() { root = new vim.VimedTreeNode() { index = -1, childs = new List<vim.VimedTreeNode>() } };
                        
                        var vimedLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() };
                        var propsLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() };
                        var userPropsLocs = new vim.VimedsLocation() { list = new List<vim.ItemLocation>() };

                        // The callback runs once per node in traversal order. The user-property
                        // location is added first, then the body location, whose list position
                        // becomes the node's index, so both lists stay parallel to the node
                        // indexes. The property list joins them only when convert is set. Example:
                        // a root with one child gives indexes 0 and 1 and two entries in each
                        // list.
                        traverseVimeds(s.scene, links.root, (vsd) =>
                        {
                            var p4_folder_path = p4Folder;

                            // user props file
                            var loc3 = vib.Utils.LocalItemLocation(vsd.user_props_file_name, p4_folder_path, vsd.user_props_full_path);
                            loc3.cloud_flags = 1;
                            userPropsLocs.list.Add(loc3);

                            // vimed file
                            int indx = vimedLocs.list.Count;

                            var loc1 = vib.Utils.LocalItemLocation(vsd.file_name, p4_folder_path, vsd.full_path);
                            loc1.cloud_flags = 1;
                            vimedLocs.list.Add(loc1);

                            if (convert)
                            {
                                // hash props
                                vim.ItemLocation loc2 = vib.Utils.LocalItemLocation(vsd.props_file_name, p4_folder_path, vsd.props_full_path);
                                loc2.cloud_flags = 1;
                                propsLocs.list.Add(loc2);
                            }

                            return indx;
                        });

                        // link vimed files to cads
                        insertOrUpdateDocContent(cad == null ? null : cad.body, dbc, vib.db.DocumentContentType.EDITOR_CAD, vimedLocs, project4_revision_id, document_id);
                        // Property locations are written only during conversion; a plain save
                        // leaves the stored property content as it is.
                        if (convert)
                        {
                            insertOrUpdateDocContent(cad == null ? null : cad.property, dbc, vib.db.DocumentContentType.PROPERTIES, propsLocs, project4_revision_id, document_id);
                        }
                        insertOrUpdateDocContent(cad == null ? null : cad.user_property, dbc, vib.db.DocumentContentType.PROPERTIES_USER, userPropsLocs, project4_revision_id, document_id);

                        // save links
                        bool saveLinks = false;
                        // New documents and CADs without a link get a new LINK row, but only when
                        // the root node carries a source id or a vimed id. A CAD that already has
                        // a link gets that row's location overwritten with the new tree.
                        if (saveLinks || cad == null || cad.link == null)
                        {
                            if (!string.IsNullOrEmpty(links.root.source_id) ||
                                !string.IsNullOrEmpty(links.root.vimed_id))
                            {
                                links.root.transform = s.transform;
                                dbc.Insert(new vib.db.DocumentContent()
                                {
                                    uuid = Guid.NewGuid().ToString("N"),
                                    document_id = document_id,
                                    type = vib.db.DocumentContentType.LINK,
                                    location = vim.LinkLocation.SerializeToBytes(links),
                                    project_revision_id = project4_revision_id
                                });
                            }
                        }
                        else
                        {
                            var doc_link = dbc.Table<vib.db.DocumentContent>().Where(row => row.id == cad.link_responce.content_id).First();
                            doc_link.location = vim.LinkLocation.SerializeToBytes(links);
                            dbc.Update(doc_link);
                        }
                    }

                    // Folder projects store the scene description through the project. For
                    // database-only projects, a SCENE_DESCRIPTION row is added only when a
                    // description exists.
                    if (prj.IsFolderStorage)
                    {
                        // settings
                        prj.Prj4_UpdateSceneDesc(projectDef.scene_desc, false);
                    }
                    else if(projectDef.scene_desc != null)
                    {
                        var s = new vib.db.Content();
                        s.uuid = Guid.NewGuid().ToString("N");
                        s.project_revision_id = project4_revision_id;
                        s.content_type = vib.db.ContentType.SCENE_DESCRIPTION;
                        s.location = projectDef.scene_desc == null ? null : vim.SceneDescContent.SerializeToBytes(projectDef.scene_desc);
                        dbc.Insert(s);
                    }

                    if (!betweenTransactionAlready)
                        dbc.Commit();
                }
                catch (Exception)
                {
                    if (!betweenTransactionAlready)
                        dbc.Rollback();
                    throw;
                }

                return ResultInfo.Ok;
            });


            document_id_ = first_doc_id;
            return res;
        }
        #endregion convertEditorRev2to4

        /// <summary>
        /// Deflate-compresses the bytes into a new MemoryStream rewound to 0; a length of 0 or less
        /// means the whole array. Finish completes the compressed data without closing the output,
        /// so the stream can be rewound and returned.
        /// </summary>
        internal static MemoryStream Compress(byte[] bytes, int length = -1)
        {
            var output = new MemoryStream();
            var compress_stream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(output);

            compress_stream.Write(bytes, 0, length > 0 ? length : bytes.Length);
            compress_stream.Finish();

            output.Seek(0, SeekOrigin.Begin);

            return output;
        }

        /// <summary>
        /// Same as the byte overload, but reads the source in 16 KiB chunks from its current
        /// position to its end.
        /// </summary>
        internal static MemoryStream Compress(Stream s)
        {
            var output = new MemoryStream();
            var compress_stream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(output);

            byte[] buff = new byte[16 * 1024];
            bool run = true;
            while (run)
            {
                int read = s.Read(buff, 0, buff.Length);
                if (read > 0)
                {
                    compress_stream.Write(buff, 0, read);
                }
                else
                {
                    run = false;
                }
            }

            compress_stream.Finish();

            if (output.CanSeek)
                output.Seek(0, SeekOrigin.Begin);

            return output;
        }

        /// <summary>
        /// Compresses into a chunked memory stream in 128 KiB reads, reporting each read as
        /// read/length of progress; a 1 MiB seekable source advances progress by 0.125 eight times.
        /// A non-seekable source reports nothing during the loop. The output is rewound when it can
        /// seek; otherwise progress is set to 1 instead.
        /// </summary>
        internal static Stream CompressToChunkedStream(this Stream s, BelbevikProgressArgs progress)
        {
            var output = new MindTouch.IO.ChunkedMemoryStream();
            var compress_stream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(output);

            long length = s.CanSeek ? s.Length : 0;

            byte[] buff = new byte[128 * 1024];
            bool run = true;
            while (run)
            {
                int read = s.Read(buff, 0, buff.Length);
                if (read > 0)
                {
                    compress_stream.Write(buff, 0, read);

                    // report progress
                    if (progress != null && length > 0)
                        progress.Increment(1.0f * read / length);
                }
                else
                {
                    run = false;
                }
            }

            compress_stream.Finish();

            if (output.CanSeek)
                output.Seek(0, SeekOrigin.Begin);
            else if (progress != null)
                progress.SetValue(1);

            return output;
        }

        /// <summary>
        /// Inflates input from position 0 (when it can seek) into tmpDecompStream and returns that
        /// stream rewound and trimmed to the inflated size. A new stream starts with capacity twice
        /// the input length, and a reused MemoryStream is reset to position 0 and length twice the
        /// input. Example: a 1000-byte input presets 2000, and 3500 inflated bytes leave length
        /// 3500. Empty input returns the prepared stream without inflating. Reading stops when the
        /// inflater reports nothing more available.
        /// </summary>
        internal static System.IO.Stream Decompress2Stream(Stream input, byte[] tmp_buffer = null, Stream tmpDecompStream = null)
        {
            if (input.CanSeek)
                input.Position = 0;

            if (tmpDecompStream == null)
                tmpDecompStream = new MemoryStream((int)input.Length * 2);
            else
            {
                if (tmpDecompStream is MemoryStream)
                {
                    tmpDecompStream.Position = 0;
                    tmpDecompStream.SetLength((int)input.Length * 2);
                }
            }

            if (input.Length > 0)
            {
                var gs = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(input);

                // zlib expect buffer here

                if (tmp_buffer == null)
                    tmp_buffer = new byte[64 * 1024];

                while (gs.Available != 0)
                {
                    var count = gs.Read(tmp_buffer, 0, tmp_buffer.Length);
                    tmpDecompStream.Write(tmp_buffer, 0, count);
                }

                if (tmpDecompStream.CanSeek)
                {
                    tmpDecompStream.SetLength(tmpDecompStream.Position);
                    tmpDecompStream.Seek(0, SeekOrigin.Begin);
                }
            }

            return tmpDecompStream;
        }

        /// <summary>
        /// Without a caller stream, a fresh stream is filled, copied out with ToArray and disposed.
        /// With one, the caller's stream is filled and kept, and a copy of its bytes is returned.
        /// </summary>
        internal static byte[] Decompress(Stream input, byte[] tmp_buffer = null, MemoryStream stream = null)
        {
            if (stream == null)
            {
                var out_bytes = new byte[0];

                using (stream = Decompress2Stream(input, tmp_buffer, stream) as MemoryStream)
                    out_bytes = stream.ToArray();

                return out_bytes;
            }
            else
            {
                Decompress2Stream(input, tmp_buffer, stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Chunked counterpart of Decompress2Stream: a reused stream is always reset, and after
        /// inflating the result is always trimmed and rewound.
        /// </summary>
        internal static MindTouch.IO.ChunkedMemoryStream Decompress2ChunkedStream(this Stream input, byte[] tmp_buffer = null, MindTouch.IO.ChunkedMemoryStream tmpDecompStream = null)
        {
            if (input.CanSeek)
                input.Position = 0;

            if (tmpDecompStream == null)
                tmpDecompStream = new MindTouch.IO.ChunkedMemoryStream((int)input.Length * 2);
            else
            {
                tmpDecompStream.Position = 0;
                tmpDecompStream.SetLength((int)input.Length * 2);
            }

            if (input.Length > 0)
            {
                var gs = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(input);

                // zlib expect buffer here

                if (tmp_buffer == null)
                    tmp_buffer = new byte[64 * 1024];

                while (gs.Available != 0)
                {
                    var count = gs.Read(tmp_buffer, 0, tmp_buffer.Length);
                    tmpDecompStream.Write(tmp_buffer, 0, count);
                }

                {
                    tmpDecompStream.SetLength(tmpDecompStream.Position);
                    tmpDecompStream.Seek(0, SeekOrigin.Begin);
                }
            }

            return tmpDecompStream;
        }


        /// <summary>
        /// Chunked counterpart of Decompress, with the same ownership rule for the stream argument.
        /// </summary>
        internal static byte[] DecompressChunked(Stream input, byte[] tmp_buffer = null, MindTouch.IO.ChunkedMemoryStream stream = null)
        {
            if (stream == null)
            {
                var out_bytes = new byte[0];

                using (stream = Decompress2ChunkedStream(input, tmp_buffer))
                    out_bytes = stream.ToArray();

                return out_bytes;
            }
            else
            {
                Decompress2ChunkedStream(input, tmp_buffer, stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Copies to the end of source through the caller's buffer and flushes the destination.
        /// Null arguments and buffers under 128 bytes are rejected before any read.
        /// </summary>
        public static void Copy(Stream source, Stream destination, byte[] buffer)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (buffer.Length < 128)
            {
                throw new ArgumentException("Buffer is too small", "buffer");
            }

            var running = true;
            while (running)
            {
                var read = source.Read(buffer, 0, buffer.Length);
                if (read > 0)
                {
                    destination.Write(buffer, 0, read);
                }
                else
                {
                    destination.Flush();
                    running = false;
                }
            }
        }

        /// <summary>
        /// Reads Length bytes of a seekable stream in one Read call. When Length throws
        /// NotSupportedException, the stream is copied through a MemoryStream in 16 KiB chunks
        /// instead.
        /// </summary>
        public static byte[] GetStreamBytes(Stream s1)
        {
            // need to use CopyTo for network stream
            try
            {
                var ba = new byte[s1.Length];
                s1.Read(ba, 0, (int)s1.Length);
                return ba;
            }
            catch (NotSupportedException)
            {
                byte[] buff = new byte[16 * 1024];
                using (var stream = new MemoryStream())
                {
                    Copy(s1, stream, buff);
                    return stream.ToArray();
                }
            }
        }
    }
}
