/*
 * Maps marker operations onto HTTP calls made through Web.RequestTry and Web.DownloadFileTry.
 * MarkerOperationExec chooses the request from op.code, and one shared response lambda parses the
 * returned JSON into the operation's out_ fields. The two fast-get codes use doGetChanges and
 * doGetComments instead; these page through results by sending the same request again with the
 * next page index. Results that come back from the network are queued on vim.MainThreadActions, so
 * callers get them on the main thread. The gate checks at the start of each public method answer
 * at once on the caller's own thread.
 */
using Notifier;
using System;
using System.Collections.Generic;

namespace amazon.lib {
    public class MarkerWebAPI :vim.MarkerAPI.Web {

        /// <summary>
        /// Local switch read only by MarkerOperationEnabled. It has no effect on MarkerGet, the two
        /// fast-get codes, or the team, permission and download requests, which check
        /// MarkerWebOperationEnabled instead.
        /// </summary>
        bool markerOperationEnable=true;
        public override void MarkerOperationEnable(bool enable) {
            markerOperationEnable=enable;
        }
        /// <summary>
        /// True only when three things hold: the local switch is on, Web.LastConnected is true, and
        /// a notifier client instance exists and reports IsReady. The null test runs before
        /// IsReady, so a missing instance gives false instead of throwing.
        /// </summary>
        public override bool MarkerOperationEnabled() {
            return markerOperationEnable
                && (Web.LastConnected
                && Notifier.NetworkBaseClient.Instance!=null
                && Notifier.NetworkBaseClient.Instance.IsReady);
        }
        /// <summary>
        /// Weaker gate that looks only at the last connection state; the notifier client and the
        /// local switch do not count here.
        /// </summary>
        public override bool MarkerWebOperationEnabled() {
            return Web.LastConnected;
        }
        /// <summary>
        /// Gathers all markers changed since op.synchronized, one page per request, and appends
        /// them to op.out_markers. The request and response lambdas call each other. Each good page
        /// raises page, then either sends the next request or, after the last page, queues
        /// answer(Ok). A failed page ends the chain with that page's result, keeps markers from
        /// earlier pages in op.out_markers and leaves op.synchronized unchanged.
        /// </summary>
        private void doGetChanges(vim.SMarkerOperation op, Action<vim.MarkerAPI.Result, vim.SMarkerOperation> answer) {
            //! only entries that have been modified after the "synchronized" timestamp are returned
            string synchronized=op.synchronized;
            // An absent or unparsable timestamp falls back to a fixed early date, so the query
            // covers entries modified after it. For example "abc" makes DateTime.Parse throw and
            // lands in the catch below.
            if (string.IsNullOrEmpty(synchronized)) synchronized="2000-01-01 00:00:00";
            else {
                try {
                    DateTime.Parse(synchronized);
                } catch {
                    synchronized="2000-01-01 00:00:00"; //broken or request invalid
                }
            }
        
            // Holds the server's new timestamp from the first page. It is copied into
            // op.synchronized only inside the final success action, so a failed chain leaves the
            // old timestamp in place.
            string new_synchronized =synchronized;
            // Stays 0 when the first response has no pages field. Page then becomes 1 after that
            // response, 1 >= 0 ends the chain, and only one page is read.
            int pages =0;
            int page  =0;
            // Never reassigned here, so every fetched marker gets last_changes set to
            // vim.SMarker.dateZero.
            DateTime serverDateTime = vim.SMarker.dateZero;
            // Declared as null first so that the request lambda can capture the variable. It must
            // be assigned before the first request() call, otherwise RequestTry would receive
            // null.
            Action<ResultInfo, LitJson.JsonData, bool> response =null;
            Action request =() => {
                // Every page sends the original synchronized value and only the page index
                // changes, so all pages belong to the same query.
                Web.RequestTry(Web.Methods.markerList,response
                    , Web.PROJECT_ID_TAG, op.projectReference.BucketName
                    , "synchronized", synchronized
                    , "page", page.ToString()
                    );
            };
            
            response=((resInfo, jdata, CompletedSynchronously)=>{
                if(resInfo.res != Result.Ok) {
                    if(answer != null) {
                        vim.MainThreadActions.Add(() => { answer(resInfo.res, op); });
                    }
                }else{
                    // The page count and the new timestamp are read from the first response only;
                    // later pages keep these values.
                    if(page == 0) {
                        if(jdata.TryGetValue("pages", out pages)) { } //page count

                        string retVal;
                        if(jdata.TryGetValue("synchronized", out retVal)) { new_synchronized = retVal; }
                    }

                    LitJson.JsonData jlist;
                    if(jdata.TryGetValue("data", out jlist) && jlist.IsArray && jlist.Count > 0) {
                        try {
                            List<vim.SMarker> list = vim.SMarker.ListFromJson(jlist);
                            foreach(vim.SMarker it in list) it.last_changes = serverDateTime;
                            // The first non-empty page replaces a null list and later pages append
                            // to it. An op that is used again therefore keeps markers from an
                            // earlier run unless out_markers is cleared first.
                            if(op.out_markers == null) op.out_markers = list;
                            else foreach(var it in list) op.out_markers.Add(it);
                        } catch(Exception ex) {
                            // A parse failure stops paging and reports Result.Exception; the
                            // answer is queued to the main thread like the others.
                            Log.Write(ex.ToString());
                            if(answer != null) {
                                vim.MainThreadActions.Add(() => { answer(Result.Exception, op); });
                            }
                            return;
                        }
                    }
                    // Worked example: with pages = 3, the requests ask for pages 0, 1 and 2. After
                    // the third response page is 3, 3 >= 3, and answer(Ok) is queued.
                    page++;
                    if(page >= pages) {
                        if(answer != null) {
                            vim.MainThreadActions.Add(() => {
                                // Setting synchronized inside the queued action changes the
                                // timestamp on the main thread, together with the answer.
                                op.synchronized=new_synchronized;
                                answer(Result.Ok, op);
                            });
                        }
                    } else {
                        request();
                    }
                }
            });
            request();
        }
        /// <summary>
        /// Uses the same paging pattern as doGetChanges for one marker's comments, appending them
        /// to op.out_comments. Every page sends the same offset from op.from_last_order_comments
        /// and differs only in page. There is no timestamp to carry forward, and on success op is
        /// handed back with only the collected comments added.
        /// </summary>
        private void doGetComments(vim.SMarkerOperation op, Action< vim.MarkerAPI.Result, vim.SMarkerOperation> answer) {
            int pages =0;
            int page  =0;
            Action<ResultInfo, LitJson.JsonData, bool> response =null;
            Action request =() => {
                Web.RequestTry(Web.Methods.markerCommentList, response
                    , Web.MARKER_ID_TAG, op.in_marker.guid
                    , "project_id", op.projectReference.BucketName
                    ,"offset", op.from_last_order_comments.ToString()
                    , "page", page.ToString() );
            };

            response =((resInfo, jdata, CompletedSynchronously) => {
                if(resInfo.res != Result.Ok) {
                    if(answer != null) {
                        vim.MainThreadActions.Add(() => { answer(resInfo.res, op); });
                    }
                }else{
                    if(page == 0) {
                        if(jdata.TryGetValue("pages", out pages)) { } //page count
                    }
                    LitJson.JsonData jlist;
                    if(jdata.TryGetValue("data", out jlist) && jlist.IsArray && jlist.Count > 0) {
                        try {
                            List<vim.SMarker.Comment> list = vim.SMarker.CommentsFromJson(jlist);
                            if(op.out_comments == null) op.out_comments = list;
                            else foreach(var it in list) op.out_comments.Add(it);
                        } catch(Exception ex) {
                            Log.Write(ex.ToString());
                            if(answer != null) {
                                vim.MainThreadActions.Add(() => { answer(Result.Exception, op); });
                            }
                            return;
                        }
                    }
                    page++;
                    if(page >= pages) {
                        if(answer != null) {
                            vim.MainThreadActions.Add(() => { answer(Result.Ok, op); });
                        }
                    } else {
                        request();
                    }
                }
            });
            request();
        }
        /// <summary>
        /// Checks the gate for op.code, sends the matching request, and through the shared response
        /// lambda fills op's out fields before queuing answer. A code with no case in the request
        /// switch sends nothing and never calls answer.
        /// </summary>
        public override void MarkerOperationExec(vim.SMarkerOperation op, Action<vim.MarkerAPI.Result, vim.SMarkerOperation> answer) {
            bool notEnabled = false;
            // These three codes are gated by MarkerWebOperationEnabled alone. All other codes use
            // MarkerOperationEnabled, which also needs the notifier client and the local switch.
            if(op.code == vim.SMarkerOperation.Code.CommentFastGet || op.code == vim.SMarkerOperation.Code.ChangesFastGet || op.code == vim.SMarkerOperation.Code.MarkerGet) {
                notEnabled = !MarkerWebOperationEnabled();
            } else notEnabled = !MarkerOperationEnabled();
            if(notEnabled) {
                if(answer != null) {
                    // A closed gate answers Failed at once on the calling thread, not through
                    // MainThreadActions.
                    answer(vim.MarkerAPI.Result.Failed, op);
                }
                return;
            }
            Action<ResultInfo, LitJson.JsonData, bool> response = (resInfo, data, CompletedSynchronously) => {
                // Only a zero result that has a body is parsed; any other outcome goes to answer
                // unchanged. A parse exception is turned into a new resInfo by
                // RevisionControl.ProcessAsyncExceptonInfo, and that result is what answer
                // receives.
                if(resInfo.res == 0 && data != null) {
                    try {
                        switch(op.code) {
                            case vim.SMarkerOperation.Code.MarkerAdd:
                            case vim.SMarkerOperation.Code.MarkerGet:
                            case vim.SMarkerOperation.Code.MarkerSync:
                                // All three responses are parsed as a single marker into
                                // op.out_marker.
                                op.out_marker = vim.SMarker.FromJson(data);
                                break;
                            case vim.SMarkerOperation.Code.CommentAdds: {
                                    // For an array body, each element carries its own result.
                                    // Elements that convert to anything other than Ok, or that
                                    // lack data, are skipped, so out_comments can be shorter than
                                    // in_comments while answer still gets the overall result. For
                                    // example, three elements with the second failing give two
                                    // comments. A body that is not an array leaves out_comments as
                                    // it was.
                                    if(data.IsArray) {
                                        int n = data.Count;
                                        op.out_comments = new List<vim.SMarker.Comment>(n);
                                        for(int i = 0; i < n; i++) {
                                            var jres = data[i];
                                            int jres_result;
                                            if(jres.TryGetValue("result", out jres_result)) {
                                                var r = Web.convertResult(jres_result);
                                                LitJson.JsonData jdata_comment;
                                                if(r == Result.Ok && jres.TryGetValue("data", out jdata_comment)) {
                                                    var comment = vim.SMarker.CommentFromJson(jdata_comment);
                                                    op.out_comments.Add(comment);
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            // These codes, and MarkerDelete, which has no case here, report only
                            // the status; the body is not parsed and op is handed back untouched.
                            case vim.SMarkerOperation.Code.MarkerRead: {
                                }break;
                            case vim.SMarkerOperation.Code.CommentGets: {
                                }break;
                            case vim.SMarkerOperation.Code.ChangesFastGet: {
                                }break;
                            case vim.SMarkerOperation.Code.CommentFastGet: {
                                }break;
                            case vim.SMarkerOperation.Code.AssignTags: {
                                }break;
                        }
                    } catch(Exception ex) { resInfo = RevisionControl.ProcessAsyncExceptonInfo(ex); }
                }
                if(answer != null) {
                    vim.MainThreadActions.Add(() => { answer(resInfo.res, op); });
                }
            };
            switch(op.code) {
                case vim.SMarkerOperation.Code.MarkerAdd: {
                        List<Web.MultipartFormDataItem> files=null;
                        // The snapshot becomes a multipart part named preview, typed image/png,
                        // only when its original bytes exist. Otherwise files stays null and the
                        // add is sent without attachments.
                        if(op.in_marker.snapshot!=null && op.in_marker.snapshot.data_original != null) { //screenshot file add file to request
                            files = new List<Web.MultipartFormDataItem>();
                            var mfd = new Web.MultipartFormDataItem {
                                name = "preview",
                                filename = op.in_marker.snapshot.filename,
                                content_type = "image/png",
                                content = op.in_marker.snapshot.data_original,
                            };
                            files.Add(mfd);
                        }
                        // MarkerAdd sends uuid and version along with the fields. MarkerSync
                        // instead addresses the marker by MARKER_ID_TAG and passes false as the
                        // second ToJson argument.
                        Web.RequestTry(Web.Methods.markerAdd,files,response
                            , "project_id", op.projectReference.BucketName
                            , "uuid", op.in_marker.guid
                            , "version", op.in_marker.version.ToString()
                            , "fields", vim.SMarker.ToJson(op.in_marker, true,op.isOnline));
                    }break;
                case vim.SMarkerOperation.Code.MarkerSync: {
                        Web.RequestTry(Web.Methods.markerSync, response
                            , Web.MARKER_ID_TAG, op.in_marker.guid
                            ,"project_id", op.projectReference.BucketName
                            , "fields", vim.SMarker.ToJson(op.in_marker, false, op.isOnline));
                    }
                    break;
                case vim.SMarkerOperation.Code.MarkerGet: {
                        Web.RequestTry(Web.Methods.markerGet,response
                            , Web.MARKER_ID_TAG, op.in_marker.guid
                            , "project_id", op.projectReference.BucketName);
                    }break;
                case vim.SMarkerOperation.Code.MarkerDelete: {
                        Web.RequestTry(Web.Methods.markerDelete, response
                            , Web.MARKER_ID_TAG, op.in_marker.guid
                            , "project_id",op.projectReference.BucketName);
                    }break;
                case vim.SMarkerOperation.Code.CommentAdds: {
                        // A first pass decides whether any comment is File or Image, so files
                        // stays null when none is. The second pass then builds one part for each
                        // such comment.
                        bool hasFiles_=false;
                        foreach(vim.SMarker.Comment comment in op.in_comments) {
                            if(comment.type==vim.SMarker.Comment.CommentType.File
                                ||comment.type==vim.SMarker.Comment.CommentType.Image) {
                                hasFiles_=true;
                                break;
                            }
                        }
                        List<Web.MultipartFormDataItem> files=null;
                        if(hasFiles_) {
                            files = new List<Web.MultipartFormDataItem>();
                            foreach(vim.SMarker.Comment comment in op.in_comments) {
                                if(comment.type==vim.SMarker.Comment.CommentType.File
                                    ||comment.type==vim.SMarker.Comment.CommentType.Image) {
                                    // Each part name is file_ followed by the comment guid. An
                                    // Image comment with guid g1 uploads as file_g1, and other
                                    // comment types add no part.
                                    var mfd = new Web.MultipartFormDataItem {
                                        name = "file_"+comment.guid,
                                        filename = comment.filename,
                                        content_type = comment.mime_type,
                                        content = comment.data_original,
                                    };
                                    files.Add(mfd);
                                }
                            }
                        }
                        Web.RequestTry(Web.Methods.markerCommentAdd, files, response
                            , "project_id",op.projectReference.BucketName
                            , "issue_uuid", op.in_marker.guid
                            , "comments", vim.SMarker.ToJson(op.in_comments,op.isOnline));
                    }break;
                case vim.SMarkerOperation.Code.MarkerRead: {
                        Web.RequestTry(Web.Methods.markerRead, response
                            ,Web.MARKER_ID_TAG, op.in_marker.guid
                            , "project_id",op.projectReference.BucketName);
                    }break;
                case vim.SMarkerOperation.Code.CommentGets: {
                        Web.RequestTry(Web.Methods.markerReadComments, response
                            , Web.MARKER_ID_TAG, op.in_marker.guid
                            , "project_id",op.projectReference.BucketName
                            , "count", op.comments_readed.ToString());
                    }break;
                case vim.SMarkerOperation.Code.ChangesFastGet: {
                        // The fast-get codes run their own paged request chains and never use the
                        // response lambda above, though they report through the same answer
                        // callback.
                        doGetChanges(op, answer);
                    }break;
                case vim.SMarkerOperation.Code.CommentFastGet: {
                        doGetComments(op, answer);
                    }break;
                case vim.SMarkerOperation.Code.AssignTags:{
                        // Tags are serialised with LitJson and sent against the project; only the
                        // status comes back.
                        Web.RequestTry(Web.Methods.projectAddMarkerTags, response
                            , Web.PROJECT_ID_TAG,op.projectReference.BucketName
                            , "tags", LitJson.JsonMapper.ToJson(op.tags));
                    }break;
            }
        }
        /// <summary>
        /// Fetches the project's team list. Every answer gets a list, never null: it is empty when
        /// the gate is closed or the request fails, and users that fail IsValid are dropped. If
        /// parsing throws part way, the users added before the exception are still passed on
        /// together with the converted error.
        /// </summary>
        public override void Request_ProjectTeam(vib.ProjectReference projectReference, Action<vim.MarkerAPI.Result, vib.ProjectReference, List<vib.Project.TeamUser>> answer) {
            if(!MarkerWebOperationEnabled()) {
                if(answer != null) {
                    answer(vim.MarkerAPI.Result.Failed, projectReference, new List<vib.Project.TeamUser>());
                }
                return;
            }
            Web.RequestTry(Web.Methods.projectTeam, (resInfo, data, CompletedSynchronously) => {
                List<vib.Project.TeamUser> team = new List<vib.Project.TeamUser>();
                if(resInfo.res == 0 && data != null) {
                    try {
                        LitJson.JsonData jteam;
                        if(data.TryGetValue("entities", out jteam)) {
                            if(jteam.IsArray) {
                                for(int i = 0, iLen = jteam.Count; i < iLen; i++) {
                                    vib.Project.TeamUser user = new vib.Project.TeamUser(jteam[i]);
                                    if(user.IsValid()) team.Add(user);
                                }
                            }
                        }
                    } catch(Exception ex) { resInfo = RevisionControl.ProcessAsyncExceptonInfo(ex); }
                }
                if(answer != null) {
                    vim.MainThreadActions.Add(() => { answer(resInfo.res, projectReference, team); });
                }
            }, Web.PROJECT_ID_TAG, projectReference.BucketName);
        }


        /// <summary>
        /// Starts from 14 default entries (author and assigned true, user false) and lets
        /// PermissionsFromJson overwrite them from the response. On a failed request or a parse
        /// exception, answer still gets these defaults, possibly partly updated. A closed gate
        /// gives null instead.
        /// </summary>
        public override void Request_ProjectPermissions(vib.ProjectReference projectReference, Action<vim.MarkerAPI.Result, vib.ProjectReference, vim.SPermissions> answer) {
            if(!MarkerWebOperationEnabled()) {
                if(answer != null) {
                    answer(vim.MarkerAPI.Result.Failed, projectReference, null);
                }
                return;
            }
            vim.SPermissions permissions = new vim.SPermissions();
            permissions.ops = new List<vim.SPermission>(14);
            for(int i = 0; i < 14; i++)
                permissions.ops.Add(new vim.SPermission() { author=true, assigned=true, user=false });

            Web.RequestTry(Web.Methods.projectPermissions, (resInfo, data, CompletedSynchronously) => {
                if(resInfo.res == 0 && data != null) {
                    try {
                        vim.SMarker.PermissionsFromJson(data, permissions);
                    } catch(Exception ex) { resInfo = RevisionControl.ProcessAsyncExceptonInfo(ex); }
                }
                if(answer != null) {
                    vim.MainThreadActions.Add(() => { answer(resInfo.res, projectReference, permissions); });
                }
            }, Web.PROJECT_ID_TAG, projectReference.BucketName);
        }

        /// <summary>
        /// Downloads url to outputFileName. A closed gate gives Failed and a null or empty url
        /// gives Invalid, both answered at once on the calling thread. The download's own result is
        /// queued to the main thread, and only its status is passed on.
        /// </summary>
        public override void Request_DownloadFile(string url, string outputFileName, Action<vim.MarkerAPI.Result> answer) {
            if(!MarkerWebOperationEnabled()) {
                if(answer != null) {
                    answer(vim.MarkerAPI.Result.Failed);
                }
                return;
            }
            if(string.IsNullOrEmpty(url)) {
                if(answer != null) {
                   answer(vim.MarkerAPI.Result.Invalid);
                }
                return;
            }
            Web.DownloadFileTry(url, outputFileName, (resInfo, metadata, CompletedSynchronously) => {
                Action Actn = null;
                if(answer != null) {
                    if(Actn == null) Actn = () => { answer(resInfo.res); };
                    vim.MainThreadActions.Add(Actn);
                }
            }, (vib.ProgressAsyncInterface)null, -1, 1);
        }
        /// <summary>
        /// Both members only forward to Web, so listener handling and the upload limit are whatever
        /// Web defines.
        /// </summary>
        public override void AddWebBackgroundListener(Func<bool> listener) { Web.AddBackgroundListener(listener); }
        public override int MAX_UPLOAD_SIZE() { return Web.MAX_UPLOAD_SIZE; }
    }
}
