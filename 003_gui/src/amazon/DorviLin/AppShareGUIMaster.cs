/*
 * Runs scheduled CAD imports for the project folders under RevisionControl.cloudProjectsPath, one
 * at a time. ImportSheduler reads a single login-type row from WorkingFolderDB whose date marks
 * how far the schedule has been handled, scans every project for CADs whose weekday and
 * time-of-day schedule falls in the window from that date up to now, and starts an ImportTask for
 * the earliest one. Each ImportTask logs its outcome, records statistics and a report row, then
 * calls its ended callback, which the scheduler sets to loop() so the next step runs. When nothing
 * is due, the marker is advanced and either a short in-process wait or a Windows scheduled task is
 * set up for the next due time. Begin must be called first because it opens the database that
 * every later step uses; after doEnd the ended callback is null and all further calls return at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DorviLin;
using amazon.lib;
using vim;
using vib;

namespace BribeRo {
    public partial class AppShareGUIMaster : AppMasterClient {

        public partial class ImportTask {
            /// <summary>
            /// Stages of an import task; doEnd writes the current one into its log line only when
            /// the task ended with an error.
            /// </summary>
            public enum State {
                update,
                launch_cad,
                loading_cad,
                export,
                launch_editor,
                import,
                move_to_viewer,
                commit
            }

            float progress_interval = 0.33f;

            /// <summary>
            /// The ended callback doubles as the running flag: it stays non-null until doEnd clears
            /// it, which is what isEnded tests.
            /// </summary>
            public ImportTask(AppShareGUIMaster _THIS, Action ended) {
                THIS = _THIS;
                this.ended = ended;
            }

            /// <summary>
            /// taskDefine is stored before doUpdate runs because doEnd later copies its bucket,
            /// folder, CAD and title fields into the report row.
            /// </summary>
            public void Begin(ImportTaskDefine taskDefine) {
                SLog.Write("TaskImport: Begin: {0}", DateTime.Now);
                amazon.lib.Statistic.Add(StatActionType.ImportTask, 0);
                this.taskDefine = taskDefine;
                doUpdate();
            }

            public bool isEnded() {
                return ended == null;
            }

            public State CurrentState {
                get {
                    return state;
                }
            }

            /// <summary>
            /// Ends the task exactly once: the callback is taken into a local and the field nulled
            /// first, so isEnded turns true right away and the saved callback runs only after
            /// logging, CAD and project cleanup, statistics and the database report are done.
            /// </summary>
            void doEnd(RPC.Result rpcRes, ResultInfo resInfo, string user_info = null) {
                var saved_ended = ended;
                ended = null;

                stopNightWindow();

                // Either channel can mark failure: a non-OK RPC result, or an OK RPC result
                // carrying a ResultInfo that is not ok.
                var isError = rpcRes != RPC.Result.OK || !resInfo.IsOk;

                // Log end
                var strb = new StringBuilder();
                // Builds the text that goes both into the log line and into the report row's
                // user_info column; for example, a failed task with both a project and a scene
                // gives "Project: T Scene: P State: export".
                if (project != null) {
                    strb.Append("Project: ");
                    strb.Append(project.Title);
                }
                if (cadScene != null && cadScene.import_local != null) {
                    strb.Append(" Scene: ");
                    strb.Append(cadScene.import_local.cad_file_path);
                }
                if (isError) {
                    strb.Append(" State: ");
                    strb.Append(state.ToString());
                }
                if (user_info != null) {
                    strb.Append(" ");
                    strb.Append(user_info);
                }
                string info = strb.ToString();
                SLog.Write("TaskImport: {0} rpcRes: {1}, resInfo: {2}, {3}", DateTime.Now, rpcRes.ToString(), resInfo.ToString(), info);

                // The CAD is closed before the project is disposed; on error the project is handed
                // to doDeleteBranch while it is still undisposed.
                closeCad();

                if (project != null) {
                    if (isError) {
                        THIS.doDeleteBranch(project);
                    }
                    project.Dispose();
                }

                if (lockDBProgress != null) {
                    lockDBProgress.CancelRequest();
                }

                // An RPC failure paired with an ok ResultInfo is rewritten as ResultException with
                // text like "RPC error: X", so statistics and the report row record the task as
                // failed rather than ok.
                if (rpcRes != RPC.Result.OK && resInfo.IsOk) {
                    resInfo = new ResultInfo(Result.ResultException, string.Format("RPC error: {0}", rpcRes.ToString()));
                }


                // Statistics payload: stat_cad_id falls back to "Unknown", and export parameters
                // are added only when they were captured.
                var d = new Dictionary<string, string>();
                d.Add("cad", string.IsNullOrEmpty(stat_cad_id) ? "Unknown" : stat_cad_id);
                if (stat_export_params != null) {
                    d.Add("model3d", stat_export_params.model3d.ToString());
                    d.Add("render_appearance", stat_export_params.render_appearance.ToString());
                    d.Add("sheets", stat_export_params.sheets.ToString());
                    d.Add("views", stat_export_params.views.ToString());
                }
                // Each duration is sent as whole seconds; Convert.ToUInt64 rounds, so 12.6 s
                // becomes "13".
                d.Add("update_time", Convert.ToUInt64(update_time.TotalSeconds).ToString());
                d.Add("export_time", Convert.ToUInt64(export_time.TotalSeconds).ToString());
                d.Add("convert_time", Convert.ToUInt64(convert_time.TotalSeconds).ToString());
                d.Add("commit_time", Convert.ToUInt64(commit_time.TotalSeconds).ToString());
                // The statistic value is the sum of the four phase durations as a float, for
                // example 10 + 40 + 25 + 5 = 80 seconds.
                var seconds = (float)(update_time.TotalSeconds + export_time.TotalSeconds + convert_time.TotalSeconds + commit_time.TotalSeconds);
                if (resInfo.IsOk) {
                    amazon.lib.Statistic.Add(StatActionType.ImportTaskOk, seconds, d);
                }
                else {
                    // The result code, result text and caller-supplied user_info are attached only
                    // on the error path.
                    d.Add("result", resInfo.res.ToString());
                    d.Add("result_info", resInfo.info);
                    d.Add("user_info", user_info);
                    amazon.lib.Statistic.Add(StatActionType.ImportTaskError, seconds, d);
                }

                // The report row is written in its own connection; any database exception is
                // logged and swallowed, so the ended callback below still runs.
                try {
                    using (var wfDB = new WorkingFolderDB()) {
                        wfDB.try_transaction_commit(
                            dbc => {
                                var task = new vib.db.Import {
                                    type = vib.db.ImportRecordType.report,
                                    date = DateTime.Now,
                                    bucketName = taskDefine.bucketName,
                                    folderName = taskDefine.folderName,
                                    cad_uuid = taskDefine.cad_uuid,
                                    cad_file_path = taskDefine.cad_file_path,
                                    project_title = taskDefine.project_title,
                                    result = (int)resInfo.res,
                                    result_info = resInfo.info,
                                    user_info = info,
                                    update_time = update_time.Ticks,
                                    export_time = export_time.Ticks,
                                    convert_time = convert_time.Ticks,
                                    commit_time = commit_time.Ticks,
                                };
                                dbc.Insert(task);
                                return ResultInfo.Ok;
                            }
                        );
                    }
                } catch (Exception e) {
                    SLog.Write("TaskImport: updatefolder db error: {0}", e.ToString());
                }


                // For scheduler-owned tasks this is loop(), which moves the scheduler out of its
                // task state.
                saved_ended();
            }
        }

        /// <summary>
        /// Snapshot of one CAD's identity and import settings, copied out of Project.Cad so the
        /// task can run after findNextTasks has disposed the project it scanned.
        /// </summary>
        public class ImportTaskDefine {
            public DateTime date;
            public string bucketName;
            public string folderName;
            public string cad_uuid;
            public bool commit;
            public string cad_file_path;
            public string project_title;
            public bool isShowCadUI; // launch the CAD with its window (ImportTask's doLaunchCad asks); hidden by default

            /// <summary>
            /// Joins folder name and CAD UUID with no separator; findNextTasks builds the same
            /// string when it checks startedTaskSet.
            /// </summary>
            public string key {
                get { return folderName + cad_uuid; }
            }

            /// <summary>
            /// Overwrites every field, which lets findNextTasks reuse one instance when it finds a
            /// CAD with an earlier due time.
            /// </summary>
            public void set(DateTime date, Project.Cad cad) {
                this.date = date;
                var pr = cad.project.GetProjectReference();
                bucketName = pr.BucketName;
                folderName = pr.FolderName;
                cad_uuid = cad.UUID;
                commit = cad.import_local.commit;
                cad_file_path = cad.import_local.cad_file_path;
                project_title = cad.project.Title;
            }

            public ImportTaskDefine(DateTime date, Project.Cad cad) {
                set(date, cad);
            }
        };





        /// <summary>
        /// State machine for one import run: start scans for due work, task waits for an ImportTask
        /// to finish, timeout waits for a short delayed recheck, and ended means the run is over.
        /// </summary>
        public class ImportSheduler {
            public enum State {
                start,
                task,
                timeout,
                ended
            }

            AppShareGUIMaster THIS;
            WorkingFolderDB wfDB;
            Action ended;
            State state = State.ended;

            /// <summary>
            /// The single login-type row; its date is the lower bound of the current window, and
            /// importEnd is the upper bound.
            /// </summary>
            vib.db.Import importMarker;
            bool isExistDBMarker;
            /// <summary>
            /// Set by Begin and cleared by the first loadMarker, so the long-offline clamp is
            /// applied at most once per Begin.
            /// </summary>
            bool checkLongMarker;
            /// <summary>
            /// The "now" captured at each doStart; due times at or before it count as in-period.
            /// </summary>
            DateTime importEnd;

            /// <summary>
            /// Keys of CADs started during this run; within the shown code entries are only added.
            /// It makes nextImportDateTime ignore their in-window times so the same CAD is not
            /// picked twice in one window.
            /// </summary>
            HashSet<string> startedTaskSet = new HashSet<string>();

            public State CurrentState {
                get {
                    return state;
                }
            }

            /// <summary>
            /// Read under the same lock that loop and Activate hold, so callers never see a task
            /// while the state is changing.
            /// </summary>
            public ImportTask CurrentTask {
                get {
                    lock (this) {
                        if (state == State.task) {
                            return importTask;
                        }
                        return null;
                    }
                }
            }

            ImportTask importTask;

            // Windows scheduler
            private const string NameTaskImportShediler = "Evvirel Import Sheduler";
            /// <summary>
            /// Bit 7 enables a CAD's schedule; the low seven bits select weekdays by 1 &lt;&lt;
            /// (int)DayOfWeek, Sunday being bit 0, so 0x83 means active on Sunday and Monday.
            /// </summary>
            public const int ActiveBit = 0x0080;
            public const int DaysMask = 0x007f;

            public ImportSheduler(AppShareGUIMaster _THIS, Action ended) {
                THIS = _THIS;
                this.ended = ended;
            }

            /// <summary>
            /// Keeps exactly one pending wakeup: an existing task has all its triggers removed
            /// before the new one-hour trigger window is added, and a missing task is created to
            /// run RouterClient.getServiceLocation().
            /// </summary>
            void setNextWakeup(DateTime dateTime) {
                SLog.Write("ImportSheduler.setNextWakeup {0}", dateTime);
                using (Microsoft.Win32.TaskScheduler.TaskService ts = new Microsoft.Win32.TaskScheduler.TaskService()) {
                    var trigger = new Microsoft.Win32.TaskScheduler.TimeTrigger();
                    trigger.StartBoundary = dateTime;
                    trigger.EndBoundary = dateTime + TimeSpan.FromHours(1.0);

                    Microsoft.Win32.TaskScheduler.Task t = ts.GetTask(NameTaskImportShediler);
                    if (t == null) {
                        Microsoft.Win32.TaskScheduler.TaskDefinition td = ts.NewTask();
                        td.RegistrationInfo.Description = NameTaskImportShediler;
                        td.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(RouterClient.getServiceLocation(), null, null));
                        td.Triggers.Add(trigger);
                        ts.RootFolder.RegisterTaskDefinition(NameTaskImportShediler, td);
                    }
                    else {
                        while (t.Definition.Triggers.Count > 0) {
                            t.Definition.Triggers.RemoveAt(0);
                        }
                        t.Definition.Triggers.Add(trigger);
                        t.RegisterChanges();
                    }
                }
            }

            // singelton, common for all folders
            bool checkLogin() {
                bool silentLogin = THIS.usr.Restore();
                if(!silentLogin) {
                    wfDB.try_transaction_commit(dbc => {
                        var record = dbc.Table<vib.db.Import>().Where(row => row.type == vib.db.ImportRecordType.login).FirstOrDefault();
                        if (record == null) {
                            return new ResultInfo(Result.OperationCanceled);
                        }
                        var task = new vib.db.Import {
                            type = vib.db.ImportRecordType.error,
                            date = DateTime.Now,
                            result = -6,
                            result_info = "Not login",
                        };
                        dbc.Insert(task);
                        return ResultInfo.Ok;
                    });
                }
                return silentLogin;
            }



            /// <summary>
            /// Reads the marker inside a rollback transaction because it only reads. With no stored
            /// row, an in-memory marker dated importEnd is created, which leaves the first window
            /// empty; it is saved only by a later saveMarker.
            /// </summary>
            void loadMarker() {
                wfDB.try_transaction_rollback(dbc => {
                    importMarker = dbc.Table<vib.db.Import>().Where(row => row.type == vib.db.ImportRecordType.login).FirstOrDefault();
                    return ResultInfo.Ok;
                });
                isExistDBMarker = importMarker != null;
                if (importMarker == null) {
                    importMarker = new vib.db.Import() {
                        type = vib.db.ImportRecordType.login,
                        date = importEnd,
                    };
                } else {
                    // A stored marker more than 30 minutes old is pulled forward: with marker
                    // 08:00 and importEnd 12:00, minDate is 11:30, an error row is added, and the
                    // marker is saved at 11:30, so times between 08:00 and 11:30 are never run.
                    if (checkLongMarker) {
                        checkLongMarker = false;
                        DateTime minDate = importEnd - TimeSpan.FromMinutes(30);
                        if (importMarker.date < minDate) {
                            SLog.Write("ImportSheduler: skip long offline period {0} -> {1}", importMarker.date, minDate);
                            wfDB.try_transaction_commit(dbc => {
                                var task = new vib.db.Import {
                                    type = vib.db.ImportRecordType.error,
                                    date = importEnd,
                                    result = -21, // skip long offline
                                    result_info = string.Format("Skip long offline to {0}", minDate),
                                };
                                dbc.Insert(task);
                                return ResultInfo.Ok;
                            });
                            importMarker.date = minDate;
                            _saveMarker();
                        }
                    }
                }
            }

            /// <summary>
            /// Closes the window: everything due up to importEnd counts as handled from now on.
            /// </summary>
            void saveMarker() {
                importMarker.date = importEnd; // можно было и не записать
                _saveMarker();
            }

            /// <summary>
            /// Deletes any existing login row before inserting importMarker, so the table keeps at
            /// most one marker row.
            /// </summary>
            void _saveMarker() {
                SLog.Write("ImportSheduler.saveMarker: {0}", importMarker.date);
                wfDB.try_transaction_commit(
                    dbc => {
                        {
                            var record = dbc.Table<vib.db.Import>().Where(row => row.type == vib.db.ImportRecordType.login).FirstOrDefault();
                            if (record != null) {
                                dbc.Delete<vib.db.Import>(record.id);
                            }
                        }

                        dbc.Insert(importMarker);
                        return ResultInfo.Ok;
                    }
                );
            }

            /// <summary>
            /// Returns the first scheduled time at or after the marker date, or DateTime.MinValue
            /// when the CAD has no import settings, no weekday bits, no active bit, or no match
            /// within the seven days checked.
            /// </summary>
            DateTime nextImportDateTime(Project.Cad cad, bool skipInPeriod) {
                if (cad.import_local == null) {
                    return DateTime.MinValue;
                }

                if ((cad.import_local.days_of_week & AppShareGUIMaster.ImportSheduler.DaysMask) == 0) {
                    return DateTime.MinValue;
                }
                if ((cad.import_local.days_of_week & AppShareGUIMaster.ImportSheduler.ActiveBit) == 0) {
                    return DateTime.MinValue;
                }
                // shedule: marker - end
                var from = importMarker.date;
                var ts = new TimeSpan(cad.import_local.time_of_day);
                // Midnight of the marker's day plus time_of_day, which is read as ticks; each pass
                // of the loop then moves to the next weekday by 24 hours.
                DateTime cand = from - from.TimeOfDay + ts;
                int dayofweek = (int)from.DayOfWeek;
                for (int i = 0; i < 7; i++) {
                    if ((cad.import_local.days_of_week & (1 << dayofweek)) != 0) {
                        // Example: marker Wednesday 10:00, time 09:00, days Wednesday and Friday.
                        // Wednesday 09:00 is before the marker, Thursday is not selected, so
                        // Friday 09:00 is returned. With skipInPeriod the candidate must also be
                        // later than importEnd.
                        if (from <= cand) {
                            if (!skipInPeriod || importEnd < cand) {
                                return cand;
                            }
                        }
                    }

                    dayofweek = (dayofweek + 1) % 7;
                    cand += TimeSpan.FromHours(24);
                }
                return DateTime.MinValue;
            }





            /// <summary>
            /// Scans every project folder and returns two candidates: the earliest due time at or
            /// before importEnd (inPeriod) and the earliest due time after it (outPeriod). Either
            /// can be null. A failure in one folder is logged and the scan continues with the next.
            /// </summary>
            void findNextTasks(out ImportTaskDefine inPeriod, out ImportTaskDefine outPeriod) {
                inPeriod = null;
                outPeriod = null;

                try {
                    var cloudDir = new DirectoryInfo(RevisionControl.cloudProjectsPath);
                    if (Directory.Exists(RevisionControl.cloudProjectsPath)) {
                        DirectoryInfo[] dirs = cloudDir.GetDirectories();
                        if (dirs != null) {
                            for (int i = 0; i < dirs.Length; i++) { // для одного проекта
                                try {
                                    var di = dirs[i];
                                    string dir = di.FullName;
                                    if (dir.EndsWith(System.IO.Path.PathSeparator.ToString())) {
                                        dir = dir.Substring(0, dir.Length - 1);
                                    }
                                    // The project file sits next to its folder, named as the
                                    // folder path plus ".vimproj".
                                    Project project = Project.OpenFolderStorage(dir + ".vimproj", null);
                                    if (project != null) {
                                        if (project.storage != null) {
                                            // The project is disposed when the block ends, which
                                            // is why candidates are copied into ImportTaskDefine
                                            // rather than keeping the Cad.
                                            using (project) {
                                                if (project.Params != null &&
                                                    string.Compare(project.Params.version, "v4.00") >= 0) {
                                                    project.Prj4_selectViewerRevision();
                                                    List<Project.Cad> cads = project.Prj4_GetCads(null);
                                                    foreach (var cad in cads) {
                                                        // Passes true for CADs already started in this run,
                                                        // so they can only yield a time after importEnd.
                                                        var next = nextImportDateTime(cad, startedTaskSet.Contains(cad.project.GetProjectReference().FolderName + cad.UUID));
                                                        if (next != DateTime.MinValue) {
                                                            if (next <= importEnd) {
                                                                // in period 
                                                                if (inPeriod != null) {
                                                                    if (next < inPeriod.date) {
                                                                        inPeriod.set(next, cad);
                                                                    }
                                                                }
                                                                else {
                                                                    inPeriod = new ImportTaskDefine(next, cad);
                                                                }
                                                            }
                                                            else {
                                                                // out period 
                                                                if (outPeriod != null) {
                                                                    if (next < outPeriod.date) {
                                                                        outPeriod.set(next, cad);
                                                                    }
                                                                }
                                                                else {
                                                                    outPeriod = new ImportTaskDefine(next, cad);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                } catch (Exception e) {
                                    SLog.Write("ImportSheduler.updateDirs exception: {0}", e.ToString());
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    SLog.Write("ImportSheduler.findNextTasks exception: {0}", e.ToString());
                }

                SLog.Write("ImportSheduler.findNextTasks marker:{0} end:{1}", importMarker.date, importEnd);
                SLog.Write("ImportSheduler.findNextTasks in:{0}  out:{1}", inPeriod != null ? inPeriod.folderName + " " + inPeriod.date : null, outPeriod != null ? outPeriod.folderName + " " + outPeriod.date : null);

            }

            /// <summary>
            /// Writes a task row, then records the key so rescans skip this CAD. The state is set
            /// to task before Begin so that, whenever the task's ended callback calls loop, loop
            /// dispatches to doEndTask.
            /// </summary>
            void doBeginTask(ImportTaskDefine taskDefine) {
                SLog.Write("ImportSheduler.doBeginTask {0} -> {1} {2}:{3}", DateTime.Now, taskDefine.date, taskDefine.folderName, taskDefine.cad_uuid);

                wfDB.try_transaction_commit(dbc => {
                    var task = new vib.db.Import {
                        type = vib.db.ImportRecordType.task,
                        date = DateTime.Now,
                        folderName = taskDefine.folderName,
                        cad_uuid = taskDefine.cad_uuid,
                        cad_file_path = taskDefine.cad_file_path,
                        project_title = taskDefine.project_title,
                    };
                    dbc.Insert(task);
                    return ResultInfo.Ok;
                });
                startedTaskSet.Add(taskDefine.key);
                state = State.task;
                importTask = new ImportTask(THIS, () => loop());
                importTask.Begin(taskDefine);
            }

            /// <summary>
            /// Called after a task ends. Another in-period task is started without touching the
            /// marker, so if the run stops midway the next run still sees the rest of the window.
            /// Once nothing is left in period, the marker is advanced, and any future task triggers
            /// a fresh doStart with a new importEnd.
            /// </summary>
            void doEndTask() {
                SLog.Write("ImportSheduler.doEndTask {0}", DateTime.Now);
                findNextTasks(out var inPeriod, out var outPeriod);
                if (inPeriod != null) {
                    doBeginTask(inPeriod); // No save/cancel marker
                    return;
                }
                // All inPeriod tasks was done
                saveMarker();
                if (outPeriod != null) { // note: preperty outPeriod.date > importEnd
                    state = State.start;
                    doStart();
                    return;
                }
                // All works Done
                doEnd();
            }

            /// <summary>
            /// Begins a pass: it fixes importEnd, loads or creates the marker, and either starts
            /// due work, waits, registers a wakeup, or ends the run.
            /// </summary>
            void doStart() {
                importEnd = DateTime.Now;
                loadMarker();
                if (importMarker.result == 4) { // login fail in last update - skip now
                    // All works Done
                    doEnd();
                    return;
                }
                findNextTasks(out var inPeriod, out var outPeriod);
                if (inPeriod != null) {
                    doBeginTask(inPeriod); // No save/cancel marker
                    return;
                }
                // No in period tasks
                if (outPeriod != null) {
                    // A task due within 15 minutes is waited for in-process without saving the
                    // marker; for example, 330 s ahead gives a value of 331 passed to
                    // MainThreadActions.Add, and loop then runs in timeout state. Anything later
                    // gets a Windows wakeup, and the marker is saved.
                    TimeSpan diff = outPeriod.date - importEnd; // ВАЖНО! Учесть что время до задач ВКЛЮЧАЕТ задержки между экспортом проектов
                    if (diff.TotalMinutes < 15) {
                        var milisec = diff.TotalSeconds + 1;
                        state = State.timeout;
                        SLog.Write("ImportSheduler.doSleep {0}sec {1}:{2}", milisec, outPeriod.folderName, outPeriod.cad_uuid);
                        MainThreadActions.Add(milisec, loop);
                    }
                    else {
                        setNextWakeup(outPeriod.date); //  выполнить проверку в системе
                        saveMarker();

                        // Work Done
                        doEnd();
                    }
                    return;
                }
                // No tasks any time
                saveMarker();

                // All works Done
                doEnd();
            }

            /// <summary>
            /// Single entry point for every step, run under lock(this). It returns at once after
            /// doEnd and checks login before each step; a failed login ends the run.
            /// </summary>
            void loop() {
                lock (this) {
                    if (isEnded()) {
                        return;
                    }
                    if (!checkLogin()) {
                        doEnd();
                    }
                    else {
                        switch (state) {
                            case State.start:
                                doStart();
                                return;
                            case State.task:
                                doEndTask();
                                break;
                            case State.timeout:
                                state = State.start;
                                doStart();
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Lets an outside trigger cut short a pending short wait: while in timeout, loop runs
            /// immediately only when MainThreadActions.Rem returns true for the delayed loop call.
            /// </summary>
            public void Activate() {
                SLog.Write("ImportSheduler.Activate {0}", DateTime.Now);
                lock (this) {
                    if (isEnded()) {
                        return;
                    }
                    if (state == State.timeout) {
                        if (MainThreadActions.Rem(loop)) {
                            loop();
                        }
                    }
                }
            }

            /// <summary>
            /// The database must be opened before loop, because checkLogin and loadMarker use wfDB
            /// straight away.
            /// </summary>
            public void Begin() {
                wfDB = new vib.WorkingFolderDB();
                state = State.start;
                checkLongMarker = true;
                loop();
            }

            bool isEnded() {
                return ended == null;
            }

            /// <summary>
            /// Like ImportTask.doEnd, it clears ended before calling it so the callback runs once;
            /// it also disposes the database, so Begin is needed again before any further work.
            /// </summary>
            void doEnd() {
                var saved_ended = ended;
                ended = null;
                if (wfDB != null) {
                    wfDB.Dispose();
                    wfDB = null;
                }
                state = State.ended;
                saved_ended();
            }


        }

    }
}
