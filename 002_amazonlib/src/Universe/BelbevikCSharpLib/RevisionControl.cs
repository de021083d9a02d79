/*
 * Provides the static entry points for accounts, projects and synchronisation. Login, logout and
 * profile calls go through Web requests. Projects are opened, created or detached from cloud
 * storage, and scenes, revision history and viewpoints are pulled from remote storage into a local
 * project. Nearly every public call passes its work to Try as a lambda and returns what Try
 * yields, so ref and out parameters are copied through locals, because C# lambdas cannot capture
 * them. Static state shared across calls includes ErrorMessage, StackTrace, UserInfo.CurrentUser,
 * the project list and the workersQueue that delivers asynchronous answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;
using amazon.lib.db;
using Amazon.S3.Util;
using LitJson;
using vib;
using vim;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Authenticates through Web.GetAuthTicket and returns the ticket, or null on failure. The
        /// result is reported through resInfo and the avatar through avatar. The region may be
        /// rewritten by the server call and is handed back through the ref parameter.
        /// </summary>
        public static ITicket Login(string userName, char[] password, ref vim.ServerNode region, 
            out ResultInfo resInfo, out string avatar, string secret=null)
        {
            // The out parameter must be assigned before any return. This Ok value is replaced by
            // the validation result or by whatever Try yields.
            resInfo = new ResultInfo(Result.Ok);

            // An empty name fails before the name is lowercased, before Start runs and before any
            // request is made. The outputs are then InvalidParameters, a null avatar and a null
            // ticket.
            if (string.IsNullOrEmpty(userName))
            {
                Log.Write("ERROR at Login : userName is null");
                resInfo = new ResultInfo(Result.InvalidParameters);
                avatar = null;
                return null;
            }

            // lowercase
            userName = userName.ToLowerInvariant();

            Start(userName, "login");
            ITicket ticket = null;
            string avatar0 = null;
            // The ref parameter cannot be used inside the lambda, so the server call works on this
            // copy, and the copy is written back after Try returns.
            var reg = region;
            resInfo = Try(() =>
            {
                ResultInfo ri;
                // The ticket and avatar are stored in captured locals, so they are still visible
                // after Try returns even when the result is an error.
                ticket = Web.GetAuthTicket(userName, password, ref reg, out ri, out avatar0, secret);
                if (ri.res != Result.Ok)
                {
                    return ri;
                }

                // An Ok answer without a ticket is still treated as a failure, so callers never
                // get Ok together with a null ticket.
                if (ticket == null)
                {
                    return new ResultInfo(Result.UserUnknown);
                }
                return ri;
            }, "Login", 1);
            // The region is copied back on every path, including failures, so the caller sees any
            // change the server call made.
            region = reg;
            // если в течение таймаута не будет ответа сервера, то 
            // надо игнорировать и не дёргать зря.
            updateUserCapsInfo(20*1000); 

            // Login listeners are notified only after a successful login. The capability refresh
            // above runs for failed logins too.
            if (resInfo.res == Result.Ok)
                InvokeOnCurrentUserLogin();
            
            // The avatar is assigned last, after listeners run, and comes from the captured local
            // filled inside the lambda.
            avatar = avatar0;
            return ticket;
        }

        /// <summary>
        /// Ends the session of the user found for the ticket. Any error from the server request is
        /// only logged, and Ok is returned whenever the user was found.
        /// </summary>
        public static Result Logout(ITicket ticket)
        {
            User user;
            var res = User.GetUser(ticket, out user);
            // A negative result from User.GetUser means no user for this ticket. Nothing is
            // cleared and no event is raised in that case.
            if (res < 0)
                return res;

            // Logout listeners run before the server request, so they fire even if the request
            // later fails.
            InvokeOnCurrentUserLogout();
            Start(user, "logout");
            res = Try(() =>
            {
                Result resLocal = Result.Ok;
                Web.Request(Web.Methods.userLogout, out resLocal);
                return resLocal;
            }, "Logout");

            // Cookies and the current user are cleared whatever the server answered, so local
            // state always ends up logged out.
            Web.clearCookies();
            // release
            UserInfo.CurrentUser = null;
            // log in the case of errors. Always return success;
            if (res != Result.Ok)
            {
                Log.Write("Error while Logout. res={0}, msg={1}", res, ErrorMessage);
            }
            return Result.Ok;
        }

        /// <summary>
        /// Takes a flat list of name/value pairs and drops every pair whose value is null or empty.
        /// For ("email", null, "firstname", "Ann") it returns ["firstname", "Ann"]. The input must
        /// have an even length, or reading strs[i + 1] throws on the last name.
        /// </summary>
        private static string[] skipNullFields(params string[] strs)
        {
            var res = new List<string>();
            for (int i = 0; i < strs.Length; i += 2)
            {
                // Only the value is checked. A pair with an empty name but a non-empty value is
                // kept.
                if (string.IsNullOrEmpty(strs[i + 1]))
                    continue;
                res.Add(strs[i]);
                res.Add(strs[i + 1]);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Sends all four fields as name/value pairs with no filtering. The Result comes from the
        /// request's out value as returned through Try.
        /// </summary>
        public static Result UserRegister(string email, string password, string firstName, string lastName)
        {
            return Try(() =>
                           {
                               Result resLocal;
                               Web.Request(Web.Methods.userRegister, out resLocal, "email", email,
                                           "password", password,
                                           "firstname", firstName,
                                           "lastname", lastName);
                               return resLocal;
                           }, "UserRegister");
        }

        /// <summary>
        /// Shared fetch of the raw user-data JSON, used by both the synchronous and the
        /// asynchronous variant. The data is captured in a local because out parameters cannot be
        /// used inside the lambda.
        /// </summary>
        private static Result doUserData(out JsonData data)
        {
            JsonData dataLocal = null;

            var res = Try(() =>
                               {
                                   Result resLocal;
                                   dataLocal = Web.Request(Web.Methods.userData, out resLocal);
                                   return resLocal;
                               }, "doUserData");

            data = dataLocal;
            return res;
        }

        /// <summary>
        /// Synchronous profile read. Each field comes from the JSON by key.
        /// </summary>
        public static Result UserData(out string email, out string firstname, out string lastname,
                                      out string avatar, out bool receiveemails, out bool is_employee, out bool pending)
        {
            // All outputs are preset so that a failed request or a missing response leaves null
            // strings and false flags rather than leftovers.
            email = null;
            firstname = null;
            lastname = null;
            avatar = null;
            receiveemails = false;
            is_employee = false;
            pending = false;

            JsonData data;
            var res = doUserData(out data);
            if (res == Result.Ok && data != null)
            {
                // Keys missing from the JSON are handled by TryGetValue, so a partial response
                // fills only the fields it has.
                data.TryGetValue("email", out email);
                data.TryGetValue("firstname", out firstname);
                data.TryGetValue("lastname", out lastname);

                data.TryGetValue("avatar", out avatar);
                data.TryGetValue("receiveemails", out receiveemails);
                data.TryGetValue("is_employee", out is_employee);

                string role;
                data.TryGetValue("role", out role);
                // The literal-first Equals is an ordinal, case-sensitive comparison that also
                // handles a missing role. A null role, or "Pending", leaves pending false.
                if ("pending".Equals(role))
                    pending = true;
            }

            return res;
        }

        /// <summary>
        /// UserData in asynchronously
        /// </summary>
        public static void RequestUserData(Action<Result, UserDataInfo> answer)
        {
            // This variable only satisfies the out parameter of BeginInvoke. The value actually
            // used is the one EndInvoke writes back in the callback.
            JsonData data;
            var doUserDataFunc = new UserDataFunc(doUserData);
            // BeginInvoke runs doUserData asynchronously on the thread pool, and the completion
            // delegate runs when it finishes. This delegate pattern is supported only on .NET
            // Framework.
            doUserDataFunc.BeginInvoke(out data,
                                       delegate(IAsyncResult ar)
                                           {
                                               try
                                               {
                                                   // EndInvoke returns the Result and fills data. If
                                                   // doUserData threw, the exception surfaces here and
                                                   // is handled by the catch below.
                                                   Result res = doUserDataFunc.EndInvoke(out data, ar);
                                                   if (answer != null)
                                                   {
                                                       // The field mapping matches UserData, including the
                                                       // role test for pending, but writes into a
                                                       // UserDataInfo object.
                                                       if (res == Result.Ok && data != null)
                                                       {
                                                           var ud = new UserDataInfo();

                                                           data.TryGetValue("email", out ud.email);
                                                           data.TryGetValue("firstname", out ud.firstname);
                                                           data.TryGetValue("lastname", out ud.lastname);

                                                           data.TryGetValue("avatar", out ud.avatar);

                                                           data.TryGetValue("receiveemails", out ud.receiveemails);
                                                           data.TryGetValue("is_employee", out ud.is_employee);

                                                           string role;
                                                           data.TryGetValue("role", out role);
                                                           if ("pending".Equals(role))
                                                           {
                                                               ud.pending = true;
                                                           }

                                                           // The answer is not called on the completion thread.
                                                           // It is queued on workersQueue with the captured
                                                           // result and object.
                                                           workersQueue.AddAnswer(() => answer(res, ud));
                                                       }
                                                       else
                                                           workersQueue.AddAnswer(() => answer(res, null));
                                                   }
                                               }
                                               catch (Exception ex)
                                               {
                                                   ex.ToString();
                                                   // Any failure in the completion path reaches the
                                                   // caller as OtherError with a null info object,
                                                   // provided an answer delegate was supplied.
                                                   if (answer != null)
                                                       workersQueue.AddAnswer(() => answer(Result.OtherError,
                                                                                           null));
                                               }
                                           }, null);
        }

        //return errors list
        public static ResultInfo UserEdit(string oldpassword, string newpassword,
                                    string firstName, string lastName, string email,
                                    bool? receiveemails,
                                    out Dictionary<string, string> errors)
        {
            // errors stays null unless the request failed and the server returned a structured
            // error object.
            errors = null;
            JsonData data=null;

            ResultInfo resInfo = Try(() =>
                               {
                                   Result resLocal;
                                   // Empty or null arguments are dropped by skipNullFields, so
                                   // only the fields the caller supplied are sent. A null
                                   // receiveemails becomes null and so is left out, while true and
                                   // false become the strings "true" and "false".
                                   data = Web.Request(Web.Methods.userEdit, out resLocal, skipNullFields("email", email,
                                                                        "oldpassword", oldpassword,
                                                                        "newpassword", newpassword,
                                                                        "firstname", firstName,
                                                                        "lastname", lastName,
                                                                        "receiveemails",
                                                                        receiveemails.HasValue
                                                                            ? receiveemails.Value
                                                                              ? "true"
                                                                              : "false"
                                                                            : null
                                                        ));
                                   return resLocal;
                               }, "UserEdit");

            JsonData d;

            // Per-field errors are extracted only when the result is not Ok, the response exists
            // and its "errors" member is a JSON object.
            if (resInfo.res != Result.Ok && data != null && data.TryGetValue("errors", out d) && d != null && d.IsObject)
            {
                errors = new Dictionary<string, string>();
                // Only the keys listed in userEditFields are copied. Any other error keys in the
                // response are ignored.
                foreach (var item in userEditFields)
                {
                    string item2;
                    if (d.TryGetValue(item, out item2))
                        errors.Add(item, item2);
                }
            }
            return resInfo;
        }

        /// <summary>
        /// Uploads one file as a multipart form item named "file". The content type is derived from
        /// the file extension by the AWS S3 utility, and progress goes to the optional progress
        /// object.
        /// </summary>
        public static Result UserAvatarUpload(string filePath, BelbevikProgressArgs progress = null)
        {
            return Try(() =>
            {
                // The stream stays open for the whole upload and is disposed when the lambda
                // leaves the using block, whether it returns normally or throws.
                using (var content = File.OpenRead(filePath))
                {
                    Result resLocal;
                    var item = new Web.MultipartFormDataItem
                    {
                        content = content,
                        content_type = AmazonS3Util.MimeTypeFromExtension(Path.GetExtension(filePath)),
                        name = "file",
                        filename = Path.GetFileName(filePath)
                    };
                    Web.Upload(Web.Methods.avatarUpload, new List<Web.MultipartFormDataItem> { item }, out resLocal, progress);
                    return resLocal;
                }
            }, "UserAvatarUpload");
        }

        /// <summary>
        /// Records one key/value statistic through the stats request. The Result is wrapped in a
        /// ResultInfo.
        /// </summary>
        public static ResultInfo SendStats(string key, string value)
        {
            return Try(() =>
            {
                Result resLocal;
                Web.Request(Web.Methods.stats, out resLocal,
                                                "key", key,
                                                "value", value );
                return new ResultInfo(resLocal);
            }, "SendStats", 1);
        }

        #region string BuildNumber
        /// <summary>
        /// Reads and writes the process-wide revisionN value directly, so a set here changes it for
        /// every reader.
        /// </summary>
        public static string BuildNumber
        {
            get { return global::Revision.revisionN; }
            set { global::Revision.revisionN = value; }
        }
        #endregion

        #region Terminate

        public static void Terminate()
        {
            Log.Write("Revision control terminating...");
            // Sets a static cancellation flag on BelbevikProgressArgs, so it affects every
            // operation that checks that flag.
            BelbevikProgressArgs.Canceled = true;
        }
        #endregion

        #region Misc

        /// <summary>
        /// Whole seconds since 1970-01-01 00:00:00. For 1970-01-01 00:01:30.7 the difference is
        /// 90.7 seconds and the result is 90.
        /// </summary>
        public static double ConvertToUnixTimestamp(DateTime date)
        {
            // The origin has an unspecified DateTimeKind, so the subtraction ignores the kind of
            // date, and local and UTC values are treated alike.
            var origin = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            var diff = date - origin;
            // Floor rounds toward negative infinity, so a time half a second before the origin
            // gives -1, not 0.
            return Math.Floor(diff.TotalSeconds);
        }

        #endregion Misc

        #region Project Management

        /// <summary>
        /// The bucket name is passed both as the path and as the bucket, and the project is opened
        /// read-write.
        /// </summary>
        public static vib.Project CreateProject(string bucketName)
        {
            return BelbevikProject.Create(bucketName, bucketName, System.IO.FileAccess.ReadWrite);
        }

        public static vib.Project OpenProject(vib.ProjectReference projectRef, bool readOnly = false)
        {
            // Cloud references open through the cloud-aware type and others through the plain
            // project type. Both read the file path and bucket from the reference.
            return projectRef.IsCloudProject()
                         ? (vib.Project)BelbevikProject.Open(projectRef.FilePath, projectRef.BucketName, readOnly)
                         : Project.Open(projectRef.FilePath, projectRef.BucketName, readOnly);
        }

        /// <summary>
        /// Returns a plain project when the created file has no bucket name. Otherwise the plain
        /// instance is disposed and the path is created again as a cloud-aware project. On an
        /// exception it returns null and stores the message in ErrorMessage.
        /// </summary>
        public static vib.Project CreateProjectByPath(string pathName)
        {
            vib.Project project = null;
            try
            {
                project = vib.Project.Create(pathName);
                if (string.IsNullOrEmpty(project.Params.bucketName))
                {
                    return project;
                }
                // The plain instance is disposed before the cloud-aware one is created on the same
                // path.
                project.Dispose();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Log.Write("FAILED CreateProjectByPath '{1}': {0}", ex.Message, pathName);
                // Only a project that was actually created is disposed here. A failure inside
                // Create leaves project null.
                if (project != null)
                    project.Dispose();
                return null;
            }

            return BelbevikProject.Create(pathName);
        }

        /// <summary>
        /// returns vib.Project if the project has no bucket,
        /// otherwise a BelbevikProject
        /// </summary>
        public static vib.Project OpenProjectByPath(string pathName, bool readOnly = false)
        {
            // Same two-step pattern as CreateProjectByPath: open as a plain project, keep it if it
            // has no bucket, otherwise reopen it as a cloud-aware project.
            vib.Project project=null;
            try
            {
                project = vib.Project.Open(pathName, null, readOnly);
                if (string.IsNullOrEmpty(project.Params.bucketName))
                {
                    return project;
                }
                project.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write("FAILED OpenProjectByPath '{1}': {0}", ex.Message, pathName);
                ErrorMessage = ex.Message;
                if (project != null)
                    project.Dispose();
                return null;
            }

            // The readOnly flag maps to FileAccess.Read, and false maps to ReadWrite.
            return BelbevikProject.Create(pathName, null, readOnly ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite);
        }

        public static Result MakeWebProject(string pathName, string folder)
        {
            return Try(() =>
            {
                // The using block disposes the created project after the export, on both success
                // and exception.
                using (var project = CreateProjectByPath(pathName))
                {
                    return WebProject.ExportProjectToWebFolder(project, folder);
                }
            });
        }

        /// <summary>
        /// returns error, if any. Header may be obtained and returned even if error is not null!!!
        /// </summary>
        public static Result GetProjectInfo(vib.ProjectReference reference, out BelbevikProjectInfo header)
        {
            // The header local is written inside the lambda and copied out afterwards, so a header
            // obtained before an error still reaches the caller.
            BelbevikProjectInfo headerLocal = null;
            ResultInfo res = Try(() => BelbevikProject.GetHeader(reference, out headerLocal), "GetProjectInfo");
            header = headerLocal;
            return res.res;
        }

        /// <summary>
        /// returns error, if any. Header may be obtained and returned even if error is not null!!!
        /// </summary>
        /// <param name="projectId"></param>
        [Obsolete("GetProjectInfo by projectId has been deprecated in favor of the GetHeader by reference")]
        public static Result GetProjectInfo(string projectId, out BelbevikProjectInfo header)
        {
            // Same pattern as the reference-based overload, keyed by project id.
            BelbevikProjectInfo headerLocal = null;
            ResultInfo res = Try(() => BelbevikProject.GetHeader(projectId, out headerLocal), "GetProjectInfo");
            header = headerLocal;
            return res.res;
        }

        public static Result UnsubscribeProject(string projectId)
        {
            var res = Try(() =>
                               {
                                   Result resLocal;
                                   // The project id is sent under Web.PROJECT_ID_TAG.
                                   Web.Request(Web.Methods.projectUnsubscribe, out resLocal, Web.PROJECT_ID_TAG,
                                               projectId);
                                   return resLocal;
                               }, "UnsubscribeProject");
            // The local project list is updated only after the server accepts the unsubscribe, so
            // a failed request leaves the list as it was.
            if (res == Result.Ok)
                projectsListDoUnsubscribeProject(projectId);
            return res;
        }

        /// <summary>
        /// Clears the marker and misc-file caches for the reference and deletes its local zip. A
        /// failure to delete is only logged, and unlike ClearCaches this neither touches the
        /// working folder nor reports success.
        /// </summary>
        static void clearCaches2(ProjectReference item)
        {
            // VIM

            vim.MarkerAPI.Cache.ClearCache(item);
            vim.MiscFilesAPI.Cache.ClearCache(item);

            // Local zip
            if (!string.IsNullOrEmpty(item.FilePath))
            {
                try
                {
                    // Если zip есть, то надо его удалять, чтобы не осталось от старой ревизии
                    if (File.Exists(item.FilePath))
                    {
                        File.Delete(item.FilePath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when every step succeeded: the marker and misc-file caches are
        /// cleared, then the local zip and the project's working folder are deleted, then the
        /// project list is told to clear its cache.
        /// </summary>
        public static bool ClearCaches(ProjectReference item)
        {
            // VIM

            vim.MarkerAPI.Cache.ClearCache(item);
            vim.MiscFilesAPI.Cache.ClearCache(item);

            // Local zip
            if (!string.IsNullOrEmpty(item.FilePath))
            {
                try
                {
                    // Если zip есть, то надо его удалять, чтобы не осталось от старой ревизии
                    if (File.Exists(item.FilePath))
                    {
                        File.Delete(item.FilePath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex);
                    // Returning here skips the working folder deletion and the project-list
                    // update.
                    return false;
                }

                // additional chunks
                try
                {
                    // The working folder is GlobalConfig.WorkingFolder combined with the
                    // reference's FolderName. It is deleted recursively, and it is only considered
                    // when the reference has a file path.
                    var workingFolder = Path.Combine(vib.Utils.GlobalConfig.WorkingFolder, item.FolderName);
                    if (Directory.Exists(workingFolder))
                    {
                        Directory.Delete(workingFolder, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("{0}", ex);
                    return false;
                }
            }

            // Reached only when no deletion failed, including when FilePath is empty and nothing
            // was deleted.
            projectsListDoClearCache(item);
            return true;
        }

        public static bool IsViewerProjectHasChanged(Project project)
        {
            var changed = false;
            Try(() =>
                    {
                        // The local stays false if the check does not complete, so any error reads
                        // as "no changes".
                        changed = project.HasViewerChanges(Belbevik.GetChanges);
                        return Result.Ok;
                    }, "IsViewerProjectHasChanged");
            return changed;
        }

        public static ResultInfo DetachFromCloud(ProjectReference item)
        {
            // Renames the detached project after its file: for a path ending in House.zip the
            // title becomes "House", because an empty title falls back to the file name without
            // extension.
            return DetachFromCloud(item, true, string.Empty);
        }

        /// <summary>
        /// Turns a cloud project into a purely local one and then updates the caches, the project
        /// list and the reference. Folder-storage projects are converted in place. Other projects
        /// have their cloud parameters cleared and saved. Any failure is returned before the
        /// reference is changed.
        /// </summary>
        public static ResultInfo DetachFromCloud(ProjectReference item, bool doesChangeTitle, string title = null,
            bool clear_cloud_cache = true,
            bool preserveItemsFromCache = false)
        {
            return Try<ResultInfo>(() =>
                                       {
                                           // The project is opened through the plain type with a
                                           // null bucket, and the using block disposes it before
                                           // the caches and reference are touched below.
                                           using (var proj = Project.Open(item.FilePath, null, false, true))
                                           {
                                               if (proj.IsFolderStorage)
                                               {
                                                   // The folder-storage path never clears the cloud
                                                   // caches, whatever the caller passed.
                                                   clear_cloud_cache = false;
                                                   // A failed conversion is returned as is and skips
                                                   // garbage collection and every later step.
                                                   var result = proj.prj4_cloud_to_local();
                                                   if (result.IsOk)
                                                   {
                                                       proj.Prj4_GC();
                                                   }
                                                   else
                                                       return result;
                                               }
                                               else
                                               {
                                                   #region just_deleting

                                                   // When preservation is requested and a project is
                                                   // currently open in MiscFilesAPI, a copy of its item
                                                   // cache is taken before OpenProject and restored
                                                   // right after it.
                                                   MiscFilesAPI.Cache cache = null;
                                                   if (preserveItemsFromCache
                                                       && (MiscFilesAPI.Instance.CurrentProjectReference() != null))
                                                   {
                                                       cache = MiscFilesAPI.Instance.GetItemsCacheCopy();
                                                   }
                                                   MiscFilesAPI.Instance.OpenProject(proj, true);
                                                   if (cache != null)
                                                       MiscFilesAPI.Instance.SetItemsCache(cache);
                                                   // Оставить как есть ПЕРЕД ТЕМ как это будет сделано ниже
                                                   MiscFilesAPI.Instance.DetachFromCloud();

                                                   // Misc files are detached after MiscFilesAPI has
                                                   // been detached and before any cloud parameters are
                                                   // cleared.
                                                   proj.DetachMiscFiles();

                                                   // The bucket is remembered in
                                                   // bucketNameBeforeDetaching before being blanked,
                                                   // and the cloud storage and noSyncVimed settings are
                                                   // dropped.
                                                   proj.Params.bucketNameBeforeDetaching = proj.Params.bucketName;
                                                   proj.Params.bucketName = "";
                                                   proj.Params.cloudStorage = null;
                                                   proj.Params.noSyncVimed = null;

                                                   // The revision is kept in revisionBeforeDetaching
                                                   // and reset to "0". Every per-kind revision counter
                                                   // is set to -1 below.
                                                   proj.Params.revisionBeforeDetaching = proj.Params.revision;
                                                   proj.Params.revision = "0";

                                                   proj.Params.skyRevision = -1;
                                                   proj.Params.viewerRevision = -1;
                                                   proj.Params.vimedRevision = -1;
                                                   proj.Params.watermarkRevision = -1;
                                                   proj.Params.settingsRevision = -1;

                                                   // Without doesChangeTitle the existing title is
                                                   // kept. With it, an empty or null title falls back
                                                   // to the file name without extension.
                                                   if (doesChangeTitle)
                                                   {
                                                       proj.Params.title = string.IsNullOrEmpty(title)
                                                                               ? Path.GetFileNameWithoutExtension(
                                                                                   item.FilePath)
                                                                               : title;
                                                   }

                                                   //update file
                                                   proj.writeRevisionParamsLocal(DateTime.Now, false, false);

                                                   // A failed cache flush returns OtherError before
                                                   // FlushAndSave, before the caches are cleared and
                                                   // before the reference is changed.
                                                   bool res = MiscFilesAPI.Instance.FlushCache(proj, false);
                                                   if (!res)
                                                   {
                                                       return
                                                           new ResultInfo(Result.OtherError, "Error while FlushCache");
                                                   }

                                                   proj.FlushAndSave();
                                                   #endregion just_deleting
                                               }
                                           }

                                           // Cloud caches are cleared only when requested and the
                                           // project was not folder storage.
                                           if (clear_cloud_cache)
                                           {
                                               vim.MarkerAPI.Cache.ClearCache(item);
                                               vim.MiscFilesAPI.Cache.ClearCache(item);
                                           }
                                           // The project list is notified before the reference
                                           // itself is detached, and both happen only after the
                                           // project file was saved and closed.
                                           projectsListDoDetachFromCloud(item);
                                           item.DetachFromCloud();
                                           return new ResultInfo(Result.Ok);
                                       }, "DetachFromCloud");
        }

        #endregion Project Management

        #region From Project

        public static ResultInfo ViewpointsExport(string file_name)
        {
            return Try(()=>
            {
                // Returns the ResultInfo that MiscFilesAPI.Export produces for the file.
                return vim.MiscFilesAPI.Instance.Export(file_name);
            }, "Export viewpoints");
        }

        public static ResultInfo ViewpointsImport(string file_name)
        {
            return Try(() =>
            {
                // Import has no result of its own here, so Ok is returned whenever it completes.
                MiscFilesAPI.Instance.Import(file_name);
                return new ResultInfo(Result.Ok);
            }, "Import viewpoints");
        }

        #endregion From Project

        #region Utility

        /// <summary>
        /// Thin wrapper that keeps only the Result code of ProcessExceptionInfo.
        /// </summary>
        private static Result ProcessException(Exception e, BelbevikProject project, bool disposeEnabled, Result res,
                                                string format = null, params object[] prms)
        {
            return ProcessExceptionInfo(e, project, disposeEnabled, res, format, prms).res;
        }

        /// <summary>
        /// Converts a caught exception into a ResultInfo. It also appends to ErrorMessage, stores
        /// StackTrace and reverts or disposes the project.
        /// </summary>
        private static ResultInfo ProcessExceptionInfo(Exception e, BelbevikProject project, bool disposeEnabled,
                                                       Result res, string format = null, params object[] prms)
        {
            // The ResultInfo carries the requested code and the exception itself.
            var result = new ResultInfo(res,null,e);

            // NoInternet becomes NoInternetAndNoLocalFiles when the project has a local storage
            // path but no folder for its bucket. With storage path D:\cache and bucket b1, it
            // checks D:\cache\b1.
            if (result.res == Result.NoInternet)
            {
                if (project != null && !string.IsNullOrEmpty(project.Params.GetLocalStoragePath()))
                {
                    string localFolderPath = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
                    if (!Directory.Exists(localFolderPath))
                    {
                        result.res = Result.NoInternetAndNoLocalFiles;
                    }
                }
            }

            // NotSubscribed results do not add the exception message to the info or to
            // ErrorMessage.
            if (result.res != Result.NotSubscribed)
            {
                result.info += e.Message;

                // ErrorMessage is appended to, not replaced, so messages accumulate until
                // something resets it.
                ErrorMessage += e.Message;
            }

            // The optional format text is appended after ". " both to the result info and to
            // ErrorMessage.
            if (!string.IsNullOrEmpty(format))
            {
                result.info += ". ";
                result.info += string.Format(format, prms);
                ErrorMessage += ". ";
                ErrorMessage += string.Format(format, prms);
            }
            
            StackTrace = e.StackTrace;
            // disposeEnabled is passed on to RevertOrDispose, which decides between reverting and
            // disposing the project.
            if (project != null)
                project.RevertOrDispose(disposeEnabled);

            processUnknownExceptionInfo(e);
            return result;
        }

        #endregion Utility

        #region Viewer sync

        /// <summary>
        /// Only the first dot-separated part is compared, as an ordinal string comparison. A local
        /// version "2.4" against a remote "3.0" compares "2" with "3" and returns
        /// OldVersionRequired. A remote part that is lower or equal gives Ok.
        /// </summary>
        private static Result CheckProjectVersion(string version)
        {
            // A version string without dots yields a single-element array, and index 0 always
            // exists.
            string[] localVersion = vib.ProjectParams.ClassVersion.Split('.');
            string[] remoteVersion = version.Split('.');
            if (string.CompareOrdinal(localVersion[0], remoteVersion[0]) < 0)
            {
                return Result.OldVersionRequired;
            }

            return Result.Ok;
        }

        /// <summary>
        /// Brings the local scenes to the given remote revision. It reads the remote file table,
        /// checks the project version, then either makes one call for format 1.5 projects or
        /// downloads scene files one by one. It returns the result of the last scene operation, or
        /// MissingScene when none ran.
        /// </summary>
        private static Result UpdateScenes(UpdateMode updateMode, BelbevikProject project, int revision, int localRevision, ref string author, ref DateTime date, BelbevikProgressArgs progress)
        {
            //в случае метода UpdateMode v2.0 - Replace  возвращают MissingScene вместо Ok
            Result res = Result.MissingScene;
            string fileName;
            DateTime date2 = default(DateTime);

            RevisionDesc revNew;
            // Reads the remote table for the target revision. It fills author, the revision
            // description, the scene file name and date2, and returns the list of scene files.
            var newVimsList = readRemoteProjectTable(revision.ToString(System.Globalization.CultureInfo.InvariantCulture), out author, out revNew, out fileName, ref date2, false);

            // The version is stored on the project before it is checked, so it changes even if the
            // check then fails.
            project.Params.version = revNew.projectVersion; // v2.0
            res = CheckProjectVersion(project.Params.version);
            if (res != Result.Ok)
            {
                return res;
            }
            Log.Write("project version : {0}", project.Params.version);

            // The scene file name and date come from the target revision's table.
            project.Params.SetLastScene(fileName, date2.ToLocalTime());

            // ver1.5 loading
            if (project.IsFormat_1_5())
            {
                // Progress starts at 0.1. A non-negative result from GetScene_1_5 adds 0.7, and a
                // failure leaves the bar at 0.1 until it is set to 1.0 at the end.
                float prgr = 0.1f;
                const int downloadChunkIndex = 0; // Hardcoded!!!

                // The format 1.5 path always fetches download chunk 0.
                res = project.GetScene_1_5(revNew, progress.Child(0.7f, "getscene", 1), updateMode, downloadChunkIndex);

                if (res >= 0) prgr += 0.7f;
                progress.SetValue(prgr);
            }
            else
            {
                Log.Write("UpdateScenes for old ({0}) project", project.Params.version);

                var rev = revNew;

                // When the target revision equals the local one, the new list serves as the old
                // list. Otherwise the table for project.Params.revision is read, which overwrites
                // author, rev, fileName and date2 with the local revision's values.
                var oldVimsList = revision == localRevision
                                      ? newVimsList
                                      : readRemoteProjectTable(project.Params.revision, out author, out rev,
                                                               out fileName, ref date2, false);

                // An empty remote table ends the update with a warning before any progress is
                // reported.
                if (newVimsList == null)
                {
                    Log.Write("UpdateScenes : no remoted scene(s)");
                    return Result.WarningEmptyScenesRemoted;
                }
                // total divides the progress range among files. In full-replace modes it is the
                // remote file count. In incremental mode it is 1 plus the number of unchanged
                // items.
                int total = 1;
                progress.SetValue(0.1f);
                List<ProjectFile> changedVimFiles;
                List<ProjectFile> changedVimFilesOld;
                switch (updateMode)
                {
                    case UpdateMode.Replace:
                    case UpdateMode.Checkout:
                    case UpdateMode.ReplaceLocalCopy:
                        {
                            // Full-replace modes process every remote scene file, and the old list
                            // supplies the paired old revisions.
                            changedVimFiles = newVimsList;
                            changedVimFilesOld = oldVimsList;
                            total = changedVimFiles.Count;
                        }

                        break;

                    default:
                        {
                            // Загрузка только тех файлов которые изменились
                            var newVimedFiles = new List<ProjectFile>();
                            // Lists the scene entries stored in the project under ".vims/". Each
                            // is paired with its revision from the old remote table, or "0" if
                            // that table does not list it.
                            foreach (var entry in project)
                            {
                                if (!entry.IsFile || !entry.Name.StartsWith(".vims/")) continue;

                                string name = Path.GetFileName(entry.Name);
                                var state = oldVimsList.Find(pf => pf.name == name);
                                newVimedFiles.Add(new ProjectFile { name = name, revision = state != null ? state.revision : "0" });
                            }

                            {
                                List<string> newItems, deletedItems, modifiedItems, unchangedItems;

                                // Diffs the local state against the remote list. A failure to
                                // split the differences into lists ends the update with
                                // MissingScene.
                                var t = Belbevik.GetChanges(newVimedFiles, newVimsList);

                                if (!t.GetLists(out newItems, out modifiedItems, out deletedItems, out unchangedItems, new VimItemCompare()))
                                {
                                    return Result.MissingScene;
                                }

                                changedVimFiles = new List<ProjectFile>();
                                changedVimFilesOld = new List<ProjectFile>();
                                modifiedItems.ForEach(vimItem =>
                                                          {
                                                              var pf = new ProjectFile(vimItem);
                                                              changedVimFiles.Add(pf);
                                                              // Each modified item is paired by name with its
                                                              // local entry, or with revision "0" if none exists.
                                                              // This keeps the two lists index-aligned for the
                                                              // download loop.
                                                              var oldPf = newVimedFiles.Find(f => f.name == pf.name);
                                                              changedVimFilesOld.Add(oldPf ?? new ProjectFile { name = pf.name, revision = "0" });
                                                          });
                                // For a deleted item, the .vim and .jpg files are removed from the
                                // zip, and then the scene item and its preview are deleted.
                                deletedItems.ForEach(vimItem =>
                                                         {
                                                             string name = ProjectFile.ExtractName(vimItem);
                                                             project.DeleteFileFromZIP(name + ".vim");
                                                             project.DeleteFileFromZIP(name + ".jpg");
                                                             project.DeleteItemAndPreview(name, Project.FileType.Scene, false);
                                                         });

                                // Unchanged items each get 0.9/total of the progress. With three
                                // unchanged items total becomes 4 and each gets 0.225.
                                total += unchangedItems.Count;

                                foreach (string vimItem in unchangedItems)
                                {
                                    var scene = new Scene2(project);
                                    var projFile = new ProjectFile(vimItem);
                                    int fileRevision;
                                    if (int.TryParse(projFile.revision, out fileRevision))
                                    {
                                        vib.HierStream.Init(total == 1);
                                        // Unchanged items are fetched again in Checkout mode at
                                        // their own revision. A revision that does not parse sets
                                        // ErrorMessage and OtherError, and the loop continues.
                                        res = project.GetScene(scene, projFile.name, date,
                                                               progress.Child(0.9f / total, "getscene [" + projFile.name + "]", 1),
                                                               UpdateMode.Checkout, fileRevision);
                                    }
                                    else
                                    {
                                        ErrorMessage = "Error parsing 'projectFile.revision' = " + projFile.revision;
                                        res = Result.OtherError;
                                    }
                                }
                            }
                        }
                        break;
                }

                // Загрузка тех файлов которые изменились
                float prgr = 0.1f;
                float scale = 0.2f; //увеличивает progressBar
                // Each file advances progress by scale/total for loading and 0.7/total for
                // fetching. With two files, progress goes 0.1, 0.2, 0.55, 0.65, 1.0.
                for (int i = 0; i < changedVimFiles.Count; i++)
                {
                    var projFile = changedVimFiles[i];

                    int projFileRevision, oldRev = 0;

                    // An entry is skipped when its revision is not an integer or, in incremental
                    // mode, when its paired old revision is not an integer. In full-replace modes
                    // oldRev stays 0.
                    if (
                        !int.TryParse(changedVimFiles[i].revision, out projFileRevision)
                        || (
                            !(updateMode == UpdateMode.Checkout
                              || updateMode == UpdateMode.Replace
                              || updateMode == UpdateMode.ReplaceLocalCopy
                              )
                            && !int.TryParse(changedVimFilesOld[i].revision, out oldRev)
                            )
                        )
                        continue;

                    // ReplaceLocalCopy starts from an empty scene instead of loading the local
                    // one. A load that returns null aborts the whole update with OtherError.
                    var scene = updateMode == UpdateMode.ReplaceLocalCopy ? new Scene2(project) : project.LoadScene(projFile.name, ref date, progress.Child(scale / total, "loadscene [" + projFile.name + "]", 1));
                    if (scene == null)
                        return Result.OtherError;
                    prgr += scale / total;
                    progress.SetValue(prgr);

                    // The flag passed to HierStream.Init is true only when total is 1.
                    vib.HierStream.Init(total == 1);
                    res = project.GetScene(scene, projFile.name, date, progress.Child(0.7f / total, "getscene [" + projFile.name + "]", 1),
                                           updateMode, projFileRevision, oldRev);
                    prgr += 0.7f / total;
                    progress.SetValue(prgr);
                }
            }

            // Every path that does not return early ends here. It completes the progress, then
            // re-reads the remote chunk list and the settings.
            progress.SetValue(1.0f);
            project.ReadRemoteChunksList();
            project.ReadSettings();

            return res;
        }

        /// <summary>
        /// Builds a ProjectRevision from one JSON revision entry. The parameters are parsed out of
        /// the description, and the number, size, author and creation date are copied.
        /// </summary>
        private static ProjectRevision ParseProjectRevision(ProjectRevJson revData)
        {
            ProjectRevision revInfo = new ProjectRevision();

            string description = revData.description;
            BelbevikProject.readParamsFromDesc(description, out revInfo.desc);

            revInfo.number = revData.number;
            revInfo.size = revData.size;

            revInfo.author.fullName = revData.author.fullname;
            revInfo.author.id = revData.author.id;

            // The date is parsed with the invariant culture. Unparseable text leaves revInfo.date
            // at DateTime.MinValue.
            DateTime.TryParse(revData.created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                                    out revInfo.date);

            revInfo.description = description;

            return revInfo;
        }

        /// <summary>
        /// Appends every remote revision to header.revisions and collects revisions after start up
        /// to end into log. It returns the summed descriptor size of revisions from start to end,
        /// capped at projectSize.
        /// </summary>
        private static long computeRevisionsSize(string bucketName, int start, int end,long projectSize, List<ProjectRevision> log, BelbevikProjectInfo header)
        {
            int count = 0;
            List<ProjectRevJson> res;
            // A single page request of up to 99999 revisions starting at offset 0 is treated as
            // the whole history.
            var resInfo = BelbevikProject.updateV4_RequestPage<ProjectRevJson>(bucketName, Web.Methods.projectGetRevisions, 0,
                                                                          99999, 0, ref count, out res);
            // On a failed request the full project size is returned, and neither header nor log is
            // touched.
            if (!resInfo.IsOk || res == null)
            {
                return projectSize;
            }

            long size=0;
            foreach (var revData in res)
            {
                var revInfo = ParseProjectRevision(revData);


                // The list is created on first use and appended to without clearing, so calling
                // this twice with the same header adds every revision twice.
                if (header.revisions == null)
                    header.revisions = new List<ProjectRevision>();

                header.revisions.Add(revInfo); // добавляем и старые, пусть об них знает клиент

                int revNumber = revData.number;
                // Revisions outside start..end are still recorded in the header but are neither
                // logged nor counted.
                if (revNumber >= start && revNumber <= end) // после этого можно не следить за start & end - они минус-бесконечность и плюс-бесконечность
                {
                    if (log != null && revNumber > start) // если strat - старая  ревизия - в логе её не показываем
                        log.Add(revInfo);

                    // Sizes accumulate until the cap is reached. With projectSize 100 and sizes
                    // 40, 50 and 30, the sum goes 40, 90, then 120, which is clamped to 100.
                    if (size < projectSize)
                    {
                        size += (long)revInfo.desc.size;
                        if (size > projectSize)
                        {
                            size = projectSize;
                        }
                    }
                }
            }

            // A zero sum, for example when no revision fell in range, falls back to the full
            // project size.
            if (size == 0L)
            {
                size = projectSize;
            }

            return size;
        }

        #endregion Viewer sync

        #region Viewpoints Sync

        /// <summary>
        /// Synchronises misc-file lists and their files type by type, then applies the remote home
        /// viewpoint. It returns Ok once any type finished syncing with Ok or a home viewpoint was
        /// applied, and MissingScene otherwise. Exceptions are logged and reported as Ok.
        /// </summary>
        private static Result UpdateViewpoints(vib.Project project, bool allTypes, BelbevikProgressArgs progress)
        {
            Result res = Result.MissingScene;
            int numTypes;
            // Viewpoint items are included only when allTypes is true. Marker, Watermark and
            // Simple are always synced, in that order.
            var types = allTypes ? new vib.Project.FileType[] { vib.Project.FileType.Viewpoint, vib.Project.FileType.Marker, vib.Project.FileType.Watermark, vib.Project.FileType.Simple } : new vib.Project.FileType[] { vib.Project.FileType.Marker, vib.Project.FileType.Watermark, vib.Project.FileType.Simple };
            try
            {
                // The project is opened in the shared MiscFilesAPI instance before syncing, so
                // later calls on that instance act on it.
                MiscFilesAPI.Instance.OpenProject(project, true);
                foreach (var type in types)
                {
                    ManualResetEvent eventVP = new ManualResetEvent(false);
                    // Each type gets an equal share of the progress. With four types each child
                    // covers 0.25, and with three, a third.
                    var prgr = progress != null ? progress.Child(1.0f / types.Length, type.ToString(), 1) : null;
                    // The callback runs at each progress step, but only completion at 100 matters.
                    // The first successful completion turns res from MissingScene into Ok, and the
                    // event releases the wait below.
                    MiscFilesAPI.Instance.SyncList(type, delegate(Result vp_res, int p)
                                                     {
                                                         if (p == 100)
                                                         {
                                                             if (res == Result.MissingScene && vp_res == Result.Ok)
                                                                 res = Result.Ok;
                                                             eventVP.Set();
                                                         }
                                                     },
                                                true);
                    if (eventVP != null)
                    {
                        // Waits at most 20 seconds for the list to finish and continues either
                        // way. A late callback can still set res afterwards.
                        eventVP.WaitOne(20000);
                        eventVP = null;
                    }
                    // Simple items are only listed. Files are downloaded for the other types.
                    if (type != vib.Project.FileType.Simple)
                    {
                        var items = MiscFilesAPI.Instance.GetAllLoaded(type);

                        // Грузим файлы
                        var subtype = MiscFilesAPI.ItemSubtype.Full;
                        // The second download per item uses the subtype matching its type: View
                        // for viewpoints, Marker for markers and Watermark for watermarks.
                        switch (type)
                        {
                            case vib.Project.FileType.Viewpoint:
                                subtype = MiscFilesAPI.ItemSubtype.View;
                                break;

                            case vib.Project.FileType.Marker:
                                subtype = MiscFilesAPI.ItemSubtype.Marker;
                                break;

                            case vib.Project.FileType.Watermark:
                                subtype = MiscFilesAPI.ItemSubtype.Watermark;
                                break;
                        }

                        foreach (var item in items)
                        {
                            ManualResetEvent event1 = new ManualResetEvent(false);
                            ManualResetEvent event2 = new ManualResetEvent(false);
                            // v2.2.007  even if there's no picture, still need to download it for the file is GET-ed, not HEAD-ed and thus it's history gets updated
                            RequestMiscFileItem(item, MiscFilesAPI.ItemSubtype.Full, delegate(Result res2, string path)
                            {
                                event1.Set();
                            });
                            RequestMiscFileItem(item, subtype, delegate(Result res2, string path)
                            {
                                event2.Set();
                            });

                            // Both requests for an item are waited on with no timeout before the
                            // next item starts, so items are downloaded one at a time.
                            if (event1 != null)
                            {
                                event1.WaitOne();
                                event1 = null;
                            }
                            if (event2 != null)
                            {
                                event2.WaitOne();
                                event2 = null;
                            }
                        }
                    }
                    if (prgr != null) prgr.SetValue(1.0f);
                }

                // The home viewpoint is looked up among Simple items by matching item.id against
                // the viewpoint id in the remote header.
                var itemsVp = MiscFilesAPI.Instance.GetAllLoaded(vib.Project.FileType.Simple);

                var cpi = S3Sample.RemoteHeader;
                var homeUID = cpi.viewpoint;

                foreach (vib.Project.MiscFileItem item in itemsVp)
                {
                    if (item.id == homeUID)
                    {
                        // If the project already uses this item's guid as its home viewpoint,
                        // nothing changes and res keeps its value.
                        if (project.Params.homeViewpointId == item.guid)
                            break;

                        // The view is read from the item, set as home and used to refresh the
                        // project's camera parameters.
                        SViewPoint viewPoint = MiscFilesAPI.Instance.GetView(item);
                        MiscFilesAPI.Instance.SetHomeViewpoint(viewPoint, null, true);
                        project.refreshParamsCamposByViewpoint(viewPoint);

                        // Изменения нужно писать в прозрачной ревизии
                        // и только начална запись в прозрачной ревизии
                        if (res != Result.MissingScene)
                            break;

                        // Applying a home viewpoint counts as success only when no type sync had
                        // already produced Ok.
                        res = Result.Ok;
                        break;
                    }
                }


                return res;
            }
            catch (Exception ex)
            {
                // Any exception during viewpoint sync is logged and then reported to the caller as
                // Ok.
                Log.Write("UpdateProject : exc at viewpoints : {0}", ex.ToString());
                return Result.Ok;
            }
        }

        #endregion
    }
}
