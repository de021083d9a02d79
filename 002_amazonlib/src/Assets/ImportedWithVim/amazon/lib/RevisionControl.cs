/*
 * Part of the static RevisionControl class: a cooperative work queue that runs one job at a time,
 * plus the jobs and data holders that use it. Work_GetProjectsList is such a job: each update call
 * runs one step of a state machine that scans local project folders, then project files, then
 * pages through the cloud project list, and merges everything into the shared projectsList.
 * WorkersQueue.update has to be called repeatedly; each call advances or starts the current
 * Worker, polls canceled jobs that still have async calls running, and runs queued and due
 * callbacks. MainThreadActionsQueue sends MainThreadActions requests into that same queue.
 * UpdateProjectTask runs a project revert, checkout or update and retries after a scene conflict.
 */
using static amazon.lib.S3Sample;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Amazon;
using Amazon.Runtime;
using Amazon.S3.Util;
using Amazon.S3;
using Amazon.S3.Model;
using LitJson;
using vib;

using vim;

using ResponseHeaderDictionary = System.Collections.Generic.Dictionary<System.String, System.String>;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        private partial class Work_GetProjectsList : Work
        {
            /// <summary>
            /// Steps of the listing job, in the order they run; each update method sets the next
            /// state once its step is done.
            /// </summary>
            enum State
            {
                Init,
                Dirs,
                Files,
                BeginCloud,
                Cloud,
                Ended,
            }

            /// <summary>
            /// Number of projects asked for in each cloud page request; also used with total to
            /// decide when paging stops.
            /// </summary>
            int pageSize = 24;

            /// <summary>
            /// Scans the local project folders from index iDir for about 100 ticks per call, so a
            /// long folder list is spread over many update calls instead of stalling one.
            /// </summary>
            void updateDirs()
            {
                if (dirs != null && iDir < dirs.Length)
                {
                    int ticks = System.Environment.TickCount;
                    List<ProjectItem> added = new List<ProjectItem>();
                    List<ProjectItem> changed = new List<ProjectItem>();

                    while (iDir < dirs.Length)
                    {
                        DirectoryInfo di = dirs[iDir];
                        try
                        {
                            ProjectItem projectItem = null;

                            // di.FullName is kept in full only for the trailing-character test;
                            // filename is the value that gets trimmed and then has ".vimproj"
                            // appended.
                            string filename = di.FullName;
                            string full = filename;
                            // If the name ends with Path.PathSeparator, that last character is
                            // removed before ".vimproj" is appended.
                            if (full.EndsWith(System.IO.Path.PathSeparator.ToString()))
                                filename = filename.Substring(0, filename.Length - 1);

                            // The folder only counts as a project when its ".vimproj" storage
                            // opens and has a storage object; anything else is skipped without
                            // adding an entry.
                            vib.Project project = vib.Project.OpenFolderStorage(filename + ".vimproj", null);
                            if (project != null && project.storage != null)
                            {
                                // The project is disposed at the end of this block, but the later
                                // code still reads project.Params, which stays reachable through
                                // the local variable.
                                using (project)
                                {
                                    // string.Compare orders versions as text, so "v4.00" and
                                    // "v4.10" pass and "v3.90" is skipped; projects with no Params
                                    // are skipped as well.
                                    if (project.Params != null && string.Compare(project.Params.version, "v4.00") >= 0)
                                    {
                                        bool filtered = false;
                                        // A project linked to a bucket is listed only if the
                                        // current user has a server region and the project's
                                        // SERVER property equals that region's id. Projects with
                                        // no bucket name always pass this test.
                                        if (!string.IsNullOrEmpty(project.Params.bucketName))
                                        {
                                            if (UserInfo.CurrentUser.ServerRegion == null)
                                                filtered = true;
                                            else
                                            {
                                                string server_id = project.Prj4_PropAsString(vib.db.ProjectPropType.SERVER);
                                                if (!string.Equals(UserInfo.CurrentUser.ServerRegion.id, server_id))
                                                    filtered = true;
                                            }
                                        }

                                        if (!filtered)
                                            projectItem = new ProjectItem(di, project);
                                    }
                                }

                                if (projectItem != null)
                                {
                                    bool needAdd = false;
                                    // Looks for an existing entry by full reference first, then by
                                    // bucket name alone. A bucket match whose entry already has a
                                    // cache sets needAdd, which skips this local item entirely, so
                                    // the cached entry is left as it is.
                                    int index = projectsListIndexOf(projectItem.Reference);
                                    if (index < 0 && !string.IsNullOrEmpty(projectItem.Reference.BucketName))
                                    {
                                        index = projectsListIndexOf(projectItem.Reference.BucketName);
                                        if (index >= 0 && projectsList[index].HasCache)
                                            needAdd = true;
                                    }

                                    if (!needAdd)
                                    {
                                        bool filtered = false;
                                        // Here filtered == true means the item is kept. A bucket
                                        // project is dropped only when its team list loads and the
                                        // current user's e-mail is not in it; projects with no
                                        // bucket, or whose team cannot be loaded, are kept.
                                        if (string.IsNullOrEmpty(project.Params.bucketName))
                                            filtered = true;
                                        else
                                        {
                                            var users = vim.MarkerAPI.Cache.TeamLoad(projectItem.Reference);
                                            if (users != null)
                                            {
                                                foreach (Project.TeamUser tu in users)
                                                    if (string.Equals(UserInfo.CurrentUserEMail, tu.EMail))
                                                    {
                                                        filtered = true;
                                                        break;
                                                    }
                                            }
                                            else
                                                filtered = true;
                                        }

                                        if (filtered)
                                        {
                                            // A matching entry is updated in place and reported as
                                            // changed only when changeFromCache says it differs;
                                            // an item with no match is appended and reported as
                                            // added.
                                            if (index >= 0)
                                            {
                                                ProjectItem existed = projectsList[index];
                                                if (existed.changeFromCache(projectItem))
                                                    changed.Add(existed);
                                                // Entries still stamped with this job when
                                                // updateEnded runs are deleted, so clearing the
                                                // stamp marks the entry as confirmed by this pass.
                                                if (existed.stamp == this)
                                                    existed.stamp = null;
                                            }
                                            else
                                            {
                                                projectsList.Add(projectItem);
                                                added.Add(projectItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception is logged for the single folder that caused it; the
                            // index still moves forward, so one broken project cannot stall the
                            // scan.
                            Log.Write("Work_GetProjectsList.updateDirs exception: {0}", ex.ToString());
                        }

                        ++iDir;
                        // Checked after each folder, so at least one folder is handled per call
                        // even when a single folder takes longer than the budget.
                        if (DeltaTicks(System.Environment.TickCount, ticks) > 100)
                            break;
                    }

                    // Added and changed batches are posted after every slice, so listeners see
                    // results grow in steps instead of all at once.
                    postAdded(added);
                    postChanged(changed);

                    // The state moves on only after every folder is handled; otherwise the next
                    // call resumes from the stored iDir.
                    if (iDir >= dirs.Length)
                        state = State.Files;
                }
                else
                    state = State.Files;
            }

            /// <summary>
            /// Same time-sliced scan as updateDirs but over single project files opened with
            /// Project.Open, and with no version check.
            /// </summary>
            void updateFiles()
            {
                if (files != null && iFile < files.Length)
                {
                    int ticks = System.Environment.TickCount;
                    List<ProjectItem> added = new List<ProjectItem>();
                    List<ProjectItem> changed = new List<ProjectItem>();

                    while (iFile < files.Length)
                    {
                        System.IO.FileInfo fi = files[iFile];

                        try
                        {
                            ProjectItem projectItem = null;

                            vib.Project project = vib.Project.Open(fi.FullName, null, true, false);
                            if (project != null)
                            {
                                using (project)
                                {
                                    if (project.Params != null)
                                    {
                                        bool filtered = false;
                                        if (!string.IsNullOrEmpty(project.Params.bucketName))
                                        {
                                            // File projects that use a bucket are listed only when
                                            // the user's region id equals ServerNodes.IdV3; the
                                            // project's own server property is not read.
                                            if (UserInfo.CurrentUser.ServerRegion == null)
                                                filtered = true;
                                            else
                                                filtered = !string.Equals(UserInfo.CurrentUser.ServerRegion.id, ServerNodes.IdV3);
                                        }

                                        if (!filtered)
                                            projectItem = new ProjectItem(fi, project);
                                    }
                                }

                                if (projectItem != null)
                                {
                                    // Matching and keep/drop rules are the same as in updateDirs:
                                    // reference match first, then bucket match; a bucket match
                                    // with a cache skips the item; team membership decides whether
                                    // bucket projects are kept.
                                    bool needAdd = false;
                                    int index = projectsListIndexOf(projectItem.Reference);
                                    if (index < 0 && !string.IsNullOrEmpty(projectItem.Reference.BucketName))
                                    {
                                        index = projectsListIndexOf(projectItem.Reference.BucketName);
                                        if (index >= 0 && projectsList[index].HasCache)
                                            needAdd = true;
                                    }

                                    if (!needAdd)
                                    {
                                        bool filtered = false;
                                        if (string.IsNullOrEmpty(project.Params.bucketName))
                                            filtered = true;
                                        else
                                        {
                                            var users = vim.MarkerAPI.Cache.TeamLoad(projectItem.Reference);
                                            if (users != null)
                                            {
                                                foreach (Project.TeamUser tu in users)
                                                    if (string.Equals(UserInfo.CurrentUserEMail, tu.EMail))
                                                    {
                                                        filtered = true;
                                                        break;
                                                    }
                                            }
                                            else
                                                filtered = true;
                                        }

                                        if (filtered)
                                        {
                                            if (index >= 0)
                                            {
                                                ProjectItem existed = projectsList[index];
                                                if (existed.changeFromCache(projectItem))
                                                    changed.Add(existed);
                                                if (existed.stamp == this)
                                                    existed.stamp = null;
                                            }
                                            else
                                            {
                                                projectsList.Add(projectItem);
                                                added.Add(projectItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Work_GetProjectsList.updateFiles exception: {0}", ex.ToString());
                        }

                        ++iFile;
                        if (DeltaTicks(System.Environment.TickCount, ticks) > 100)
                            break;
                    }

                    postAdded(added);
                    postChanged(changed);

                    // When every file is handled the job moves on to the cloud step, or straight
                    // to it when there are no files.
                    if (iFile >= files.Length)
                        state = State.BeginCloud;
                }
                else
                    state = State.BeginCloud;
            }

            /// <summary>
            /// Runs once between the local scans and the cloud paging. It drops the files array and
            /// starts the first async page request, or jumps to Ended when offline, with no ticket,
            /// or with no user or region id.
            /// </summary>
            void updateBeginCloud()
            {
                files = null;

                if (!Web.LastConnected || ticket == null || UserInfo.CurrentUser == null || UserInfo.CurrentUser.ServerRegion == null || string.IsNullOrEmpty(UserInfo.CurrentUser.ServerRegion.id))
                    state = State.Ended;
                else
                {
                    func = new Delegate_ListProjects(ListProjects);
                    // The delegate runs in the background; the values of res and total that this
                    // job uses are the ones that EndInvoke later writes back.
                    iar = func.BeginInvoke(ticket, page, pageSize, out res, out total, true, null, null, null);
                    state = State.Cloud;
                }
            }

            /// <summary>
            /// Returns at once while the page request is still pending, so the update loop is never
            /// blocked on the network.
            /// </summary>
            void updateCloud()
            {
                if (!iar.IsCompleted)
                    return;

                ICollection<ProjectInfo> pl = func.EndInvoke(out res, out total, iar);
                // A failed page is passed to OnProjectsListBelbeVikror if anyone subscribed, and
                // the job goes to Ended, where the stamp-based deletion pass still runs.
                if (res != Result.Success)
                {
                    if (OnProjectsListBelbeVikror != null)
                        OnProjectsListBelbeVikror(res);

                    state = State.Ended;
                    iar = null;
                    return;
                }

                List<ProjectItem> added = new List<ProjectItem>();
                List<ProjectItem> changed = new List<ProjectItem>();

                foreach (ProjectInfo pi in pl)
                {
                    ProjectItem projectItem = new ProjectItem(pi);

                    // Cloud items fall back to a bucket-name match with no cache check, and
                    // existing entries are updated through changeFromCloud rather than
                    // changeFromCache.
                    int index = projectsListIndexOf(projectItem.Reference);
                    if (index < 0)
                        index = projectsListIndexOf(projectItem.Reference.BucketName);
                    if (index >= 0)
                    {
                        ProjectItem existed = projectsList[index];
                        if (existed.changeFromCloud(projectItem))
                            changed.Add(existed);
                        if (existed.stamp == this)
                            existed.stamp = null;
                    }
                    else
                    {
                        projectsList.Add(projectItem);
                        added.Add(projectItem);
                    }
                }

                postAdded(added);
                postChanged(changed);

                // Paging continues while page * pageSize <= total. With total 48: after the fetch
                // that leaves page at 2, the check 48 > 48 fails, so page 2 is requested; once
                // page reaches 3, 72 > 48 and the job ends.
                page++;
                if (page * pageSize > total)
                {
                    state = State.Ended;
                    iar = null;
                }
                else
                    iar = func.BeginInvoke(ticket, page, pageSize, out res, out total, true, null, null, null);
            }

            /// <summary>
            /// Called only once, because update returns false right after it. Entries whose stamp
            /// was never cleared by any scan are removed from projectsList and reported through
            /// OnProjectsListDeleted.
            /// </summary>
            void updateEnded()
            {
                List<ProjectItem> deleted = new List<ProjectItem>();
                foreach (ProjectItem pi in projectsList)
                    if (pi.stamp == this)
                        deleted.Add(pi);
                if (deleted.Count > 0)
                {
                    foreach (ProjectItem pi in deleted)
                        projectsList.Remove(pi);
                    if (OnProjectsListDeleted != null)
                        OnProjectsListDeleted(deleted);
                }

                // When online with a ticket, every entry not yet marked CloudUpdated is flagged
                // and reported in one changed batch, so each entry is reported this way at most
                // once.
                if (Web.LastConnected && ticket != null)
                {
                    List<ProjectItem> changed = new List<ProjectItem>();
                    foreach (ProjectItem pi in projectsList)
                        if (!pi.CloudUpdated)
                        {
                            pi.CloudUpdated = true;
                            changed.Add(pi);
                        }
                    if (changed.Count > 0 && OnProjectsListChanged != null)
                        OnProjectsListChanged(changed);
                }
            }

            /// <summary>
            /// Dispatches to the current state's step. It returns true while more calls are needed
            /// and false after the Ended step, which tells WorkersQueue the job is done; progress
            /// is always reported as 0.
            /// </summary>
            public override bool update(out float progress)
            {
                progress = 0.0f;

                switch (state)
                {
                    case State.Init:
                        updateInit();
                        break;
                    case State.Dirs:
                        updateDirs();
                        break;
                    case State.Files:
                        updateFiles();
                        break;
                    case State.BeginCloud:
                        updateBeginCloud();
                        break;
                    case State.Cloud:
                        updateCloud();
                        break;
                    case State.Ended:
                        updateEnded();
                        return false;
                }

                return true;
            }

            /// <summary>
            /// If the job is canceled while a page request is still running, it is handed to the
            /// queue's wait-cancel list so the async call is later completed through endWaitCancel.
            /// </summary>
            public override void end(bool canceled)
            {
                if (canceled && iar != null)
                    workersQueue.AddWaitCancel(this);
            }

            /// <summary>
            /// Polled by WorkersQueue: true keeps the job waiting, false drops it. Once the pending
            /// call completes, EndInvoke collects its results and iar is cleared.
            /// </summary>
            public override bool endWaitCancel()
            {
                if (iar == null)
                    return false;

                if (!iar.IsCompleted)
                    return true;

                func.EndInvoke(out res, out total, iar);
                iar = null;
                return false;
            }
        }

        public class ProjectReportMember
        {
            public string email;
            public int period;
            public bool active;

            /// <summary>
            /// Fields keep their default values when json is null or not a JSON object; otherwise
            /// each one is read from the key of the same name.
            /// </summary>
            public ProjectReportMember(JsonData json)
            {
                if (json != null && json.IsObject)
                {
                    json.TryGetValue("email", out email);
                    json.TryGetValue("period", out period);
                    json.TryGetValue("active", out active);
                }
            }
        }

        /// <summary>
        /// Values are set once by the constructor; only Tag and the internal updated flag can
        /// change afterwards.
        /// </summary>
        public class UserInvite
        {
            public string Token { get; private set; }
            public string Owner { get; private set; }
            public string Project { get; private set; }
            public string Preview { get; private set; }
            public object Tag { get; set; }
            protected internal bool updated = false;

            public UserInvite(string tocken, string owner, string project, string preview)
            {
                Token = tocken;
                Owner = owner;
                Project = project;
                Preview = preview;
            }
        }

        public class CreateProjectParams
        {
            public string name;
            public UserInfo.License license;
            public bool is_cloud;
            public string shared_location_path;
            public bool is_full_scene;
        }

        /// <summary>
        /// Wraps one Work for a WorkersManager, tracking its queue state and progress and guarding
        /// every call into the Work with exception logging.
        /// </summary>
        public class Worker
        {
            public enum State
            {
                None,
                Queue,
                Busy,
                Ready,
                Canceled
            }

            /// <summary>
            /// Backing delegate for OnEnded; Worker.end invokes it after the work has ended.
            /// </summary>
            private Action<Worker> qy;
            public event Action<Worker> OnEnded
            {
                // Adds the handler without a lock: the combined delegate is stored only if qy
                // still holds the value read, and the loop retries when another thread changed it
                // first.
                add
                {
                    Action<Worker> old = qy;
                    Action<Worker> assumed;
                    do
                    {
                        assumed = old;
                        Action<Worker> nuw = (Action<Worker>)Delegate.Combine(assumed, value);
                        old = System.Threading.Interlocked.CompareExchange(ref qy, nuw, assumed);
                    } while ((Object)old != (Object)assumed);
                }
                // Same compare-and-swap retry loop as add, using Delegate.Remove.
                remove
                {
                    Action<Worker> old = qy;
                    Action<Worker> assumed;
                    do
                    {
                        assumed = old;
                        Action<Worker> nuw = (Action<Worker>)Delegate.Remove(assumed, value);
                        old = System.Threading.Interlocked.CompareExchange(ref qy, nuw, assumed);
                    } while ((Object)old != (Object)assumed);
                }
            }

            public State state
            {
                get;
                protected internal set;
            }

            public float progress
            {
                get;
                protected internal set;
            }

            protected internal bool requestCancel;
            /// <summary>
            /// Asks the manager only once; requestCancel stays set and is later passed to Work.end.
            /// </summary>
            public void cancel()
            {
                if (!requestCancel)
                {
                    requestCancel = true;
                    manager.Cancel(this);
                }
            }

            public object data
            {
                get;
                private set;
            }

            private WorkersManager manager;
            protected internal Work work;

            /// <summary>
            /// An exception thrown by the work's start counts as a failed start, which WorkersQueue
            /// treats as ended.
            /// </summary>
            protected internal bool start()
            {
                try
                {
                    return work.start();
                }
                catch (Exception ex)
                {
                    Log.Write("Work.start exception: {0}", ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Stores the progress reported by the work; an exception returns false, so the queue
            /// treats the work as finished.
            /// </summary>
            protected internal bool update()
            {
                try
                {
                    float f;
                    bool res = work.update(out f);
                    progress = f;
                    return res;
                }
                catch (Exception ex)
                {
                    Log.Write("Work.update exception: {0}", ex.ToString());
                    return false;
                }
            }
            protected internal void doCancel()
            {
                try
                {
                    work.cancel();
                }
                catch (Exception ex)
                {
                    Log.Write("Work.cancel exception: {0}", ex.ToString());
                }
            }
            /// <summary>
            /// Calls work.end with the cancel flag, then the OnEnded handlers; if work.end throws,
            /// the handlers are skipped and only a log entry remains.
            /// </summary>
            protected internal void end()
            {
                try
                {
                    work.end(requestCancel);
                    if (qy != null)
                        qy(this);
                }
                catch (Exception ex)
                {
                    Log.Write("Work.end exception: {0}", ex.ToString());
                }
            }

            protected internal Worker(WorkersManager manager, Work work, object data)
            {
                state = State.None;
                progress = 0.0f;
                this.manager = manager;
                this.work = work;
                this.data = data;
            }
        }

        /// <summary>
        /// Base manager whose methods do nothing; BeginWork returns null, so a plain subclass that
        /// does not override it never runs work.
        /// </summary>
        public abstract class WorkersManager
        {
            public virtual Worker BeginWork(Work work, object data = null)
            {
                return null;
            }

            public virtual void Cancel(Worker worker)
            {}

            public virtual void CancelAll()
            {}

            public virtual void AddWaitCancel(Work work)
            {}

            public virtual void AddAnswer(Action answer)
            {
            }

            public virtual void AddTimeout(double sec, Action timeout)
            {
            }

            public virtual bool RemAction(Action action)
            {
                return false;
            }

            public virtual void AddExceptionListener(Action<Exception> listener)
            {
            }
        }

        /// <summary>
        /// Registers itself as MainThreadActions.cur when constructed and forwards every request to
        /// RevisionControl.workersQueue, so that static field must be set before any action is
        /// queued.
        /// </summary>
        public class MainThreadActionsQueue : MainThreadActions
        {
            public MainThreadActionsQueue()
            {
                MainThreadActions.cur = this;
            }

            protected override void add(Action action)
            {
                RevisionControl.workersQueue.AddAnswer(action);
            }

            protected override void add(double timeout_sec, Action action)
            {
                RevisionControl.workersQueue.AddTimeout(timeout_sec, action);
            }

            protected override bool rem(Action action)
            {
                return RevisionControl.workersQueue.RemAction(action);
            }

            protected override void addExceptionListener(Action<Exception> listener)
            {
                RevisionControl.workersQueue.AddExceptionListener(listener);
            }
        }

        /// <summary>
        /// Runs one Worker at a time in FIFO order. Only answers and timeouts are locked, since
        /// they may be filled from other threads; queue, current and listWaitCanceled are used
        /// without a lock.
        /// </summary>
        public class WorkersQueue : WorkersManager
        {
            private Worker current = null;
            private LinkedList<Worker> queue = new LinkedList<Worker>();
            private List<Work> listWaitCanceled = new List<Work>();
            private List<Action> answers = new List<Action>();
            private List<Action> timeouts = new List<Action>();
            /// <summary>
            /// Parallel to timeouts: the due time of timeouts[i] is timeouts_time[i], so both lists
            /// are always added to and removed from at the same index.
            /// </summary>
            private List<DateTime> timeouts_time = new List<DateTime>();
            private List<Action> exec = new List<Action>();
            private Action<Exception> exception_listeners;

            public WorkersQueue()
            {
                // Creating the forwarder makes it the current MainThreadActions, which routes
                // actions to the static workersQueue rather than to this instance directly.
                new MainThreadActionsQueue();
            }

            /// <summary>
            /// Only queues the worker; it starts on a later update call, once no other worker is
            /// current.
            /// </summary>
            override public Worker BeginWork(Work work, object data)
            {
                Worker worker = new Worker(this, work, data);
                worker.state = Worker.State.Queue;
                queue.AddLast(worker);
                return worker;
            }

            /// <summary>
            /// Each Cancel on a queued worker removes it from the queue, which is what ends the
            /// while loop.
            /// </summary>
            override public void CancelAll()
            {
                if (current != null)
                    Cancel(current);
                while (queue.Count > 0)
                {
                    Worker worker = queue.First.Value;
                    Cancel(worker);
                }
            }

            /// <summary>
            /// Queued workers are removed from the queue and the busy worker stops being current;
            /// workers already Ready or Canceled, or never queued, are left alone. Work.end
            /// receives requestCancel, which is set only when the cancel came through
            /// Worker.cancel.
            /// </summary>
            override public void Cancel(Worker worker)
            {
                switch (worker.state)
                {
                    case Worker.State.None:
                        return;

                    case Worker.State.Queue:
                        queue.Remove(worker);
                        break;

                    case Worker.State.Busy:
                        current = null;
                        break;

                    case Worker.State.Ready:
                    case Worker.State.Canceled:
                        return;
                }

                worker.doCancel();
                worker.state = Worker.State.Canceled;
                worker.end();
            }

            override public void AddWaitCancel(Work work)
            {
                listWaitCanceled.Add(work);
            }

            override public void AddAnswer(Action answer)
            {
                lock (answers)
                {
                    answers.Add(answer);
                }
            }

            override public void AddTimeout(double sec, Action timeout)
            {
                lock (timeouts)
                {
                    timeouts.Add(timeout);
                    timeouts_time.Add(DateTime.Now.AddSeconds(sec));
                }
            }

            /// <summary>
            /// Removes the first matching entry, checking pending answers before timeouts; returns
            /// false when the action is in neither.
            /// </summary>
            override public bool RemAction(Action action)
            {
                lock (answers)
                {
                    bool contains = answers.Remove(action);
                    if (contains)
                        return true;
                }
                lock (timeouts)
                {
                    int i = timeouts.IndexOf(action);
                    if (i >= 0)
                    {
                        timeouts.RemoveAt(i);
                        timeouts_time.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }

            override public void AddExceptionListener(Action<Exception> listener)
            {
                exception_listeners += listener;
            }

            /// <summary>
            /// An exception thrown by endWaitCancel is logged and returns false, which removes the
            /// work from the wait list.
            /// </summary>
            private bool endWaitCancel(Work work)
            {
                try
                {
                    return work.endWaitCancel();
                }
                catch (Exception ex)
                {
                    Log.Write("Work.endWaitCancel exception: {0}", ex.ToString());
                }
                return false;
            }

            /// <summary>
            /// Runs one scheduling pass, in order: advance the current worker, start queued
            /// workers, poll canceled works, run queued answers, then run due timeouts.
            /// </summary>
            public void update()
            {
                if (current != null)
                {
                    // current is cleared before end() runs, so OnEnded handlers see no busy worker
                    // and the next queued worker can start in this same pass.
                    if (!current.update())
                    {
                        current.state = Worker.State.Ready;
                        Worker endedWork = current;
                        current = null;
                        endedWork.end();
                    }
                }

                // Keeps taking workers until one starts; a worker whose start fails is marked
                // Ready and ended at once.
                while (current == null && queue.Count > 0)
                {
                    Worker worker = queue.First.Value;
                    queue.RemoveFirst();
                    if (worker.start())
                    {
                        worker.state = Worker.State.Busy;
                        current = worker;
                    }
                    else
                    {
                        worker.state = Worker.State.Ready;
                        worker.end();
                    }
                }

                // cnt and i are decreased after each removal so the element that shifts into slot
                // i is not skipped.
                int cnt = listWaitCanceled.Count;
                for (int i = 0; i < cnt; i++)
                {
                    Work work = listWaitCanceled[i];
                    if (!endWaitCancel(work))
                    {
                        listWaitCanceled.RemoveAt(i);
                        --i;
                        --cnt;
                    }
                }

                // Answers are moved to exec under the lock and run outside it, so an answer can
                // queue further answers without deadlocking; those run on the next update.
                lock (answers)
                {
                    exec.AddRange(answers);
                    answers.Clear();
                }
                if (exec.Count > 0)
                {
                    Exception exception = null;
                    for (int i = 0; i < exec.Count; i++)
                    {
                        try
                        {
                            exec[i]();
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                            Log.Write("{0}", ex.ToString());
                        }
                    }
                    exec.Clear();
                    // Only the last exception from the batch reaches the listeners, and anything a
                    // listener throws is ignored.
                    if (exception != null && exception_listeners != null)
                        try
                        { exception_listeners(exception); }
                        catch {}
                }

                lock (timeouts)
                {
                    // Due entries are moved to exec and removed from both parallel lists; --i
                    // keeps the scan on the element that moved into the freed slot.
                    for (int i = 0; i < timeouts.Count; i++)
                        if (timeouts_time[i] <= DateTime.Now)
                        {
                            exec.Add(timeouts[i]);
                            timeouts.RemoveAt(i);
                            timeouts_time.RemoveAt(i);
                            --i;
                        }
                }
                if (exec.Count > 0)
                {
                    Exception exception = null;
                    for (int i = 0; i < exec.Count; i++)
                    {
                        try
                        {
                            exec[i]();
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                            Log.Write("{0}", ex.ToString());
                        }
                    }
                    exec.Clear();
                    if (exception != null && exception_listeners != null)
                        try
                        { exception_listeners(exception); }
                        catch {}
                }
            }
        }

        class ChangesContext
        {
            public KeyValuePair<string, vib.difference.Changes> item;
        }

        class FileTypeContext
        {
            public vib.Project.FileType fileType;
        }

        /// <summary>
        /// Builds the annotation string in ss; i counts names across all AppendList calls, so a
        /// comma is put before every name except the first one ever appended.
        /// </summary>
        class AnnotationBuilder
        {
            public FileTypeContext fileTypeContext;
            public ChangesContext changesContext;
            public string ss;
            public int i;

            /// <summary>
            /// Empty lists add nothing, not even the sAnnot label. For example, {a, b} then {c}
            /// gives sAnnot1 + "a,b" + sAnnot2 + ",c", each name shortened with MakeShortName
            /// against changesContext.item.Key.
            /// </summary>
            public void AppendList(List<string> list, string sAnnot)
            {
                if (list.Count != 0)
                {
                    ss += sAnnot;
                    foreach (string name in list)
                    {
                        if (i > 0)
                            ss += ',';
                        ss += vib.Project.MakeShortName(extractName(name, fileTypeContext.fileType), changesContext.item.Key);
                        i++;
                    }
                }
            }
        }

        class SendStatsTask
        {
            public string value;

            /// <summary>
            /// The shared lock makes sure only one caller starts the stats session; a failed start
            /// is logged and the event is still sent.
            /// </summary>
            public ResultInfo Send()
            {
                lock (amazon.lib.v2.RevisionControl.sessionStartLock)
                {
                    // Make sure one is started
                    if (string.IsNullOrEmpty(amazon.lib.v2.RevisionControl.SessionId))
                    {
                        var sessionRes = amazon.lib.v2.RevisionControl.StatsSessionStart2();
                        if (!sessionRes.IsOk) Log.Write("StatsSessionStart2 returned '{0}'", sessionRes);
                    }
                }

                JsonData stats;
                try
                {
                    // A value that is not valid JSON returns InvalidArgument without calling
                    // TrackEvent; the session has already been started at this point.
                    stats = LitJson.JsonMapper.ToObject(this.value);
                }
                catch (LitJson.JsonException ex)
                {
                    Log.Write("SendStats : can't parse value : '{0}' [{1}]", this.value, ex.Message);
                    return new ResultInfo(Result.InvalidArgument);
                }

                return Web.Stats.TrackEvent(stats);
            }
        }

        class UpdateProjectArgs
        {
            public BelbevikProject project;
            public UpdateMode updateMode;
            public int revision;
            public BelbevikProgressArgs progress;
        }

        class UpdateProjectTask
        {
            public UpdateProjectArgs args;
            public string author;
            public int localRevision;
            public DateTime date;
            public ResultInfo res;
            public bool updatedVimed;
            public string startTimeStamp;

            /// <summary>
            /// The loop runs again only after a SceneConflictException; every other path returns
            /// from inside the try.
            /// </summary>
            public ResultInfo Run()
            {

                // The remote head date is read once before any retry and is later compared with
                // the local date to decide how a conflict is resolved.
                DateTime initRemoteDate = S3Sample.RemoteHeader.revision.date;

                // Recorded once per Run, before the retry loop, so conflict retries add no further
                // events.
                amazon.lib.RevisionControl.AddStatsEvent(S3Sample.RemoteHeader.bucketName, "model");

                while (true)
                {
                    try
                    {
                        if (this.args.updateMode == UpdateMode.Revert)
                        {
                            this.args.project.CleanCategories();
                            return this.args.project.Revert(this.args.progress);
                        }

                        BelbevikProjectInfo remoteHeader = S3Sample.RemoteHeader;
                        if (this.args.updateMode == UpdateMode.Checkout)
                        {
                            // Checkout starts from revision 0, so every revision up to the target
                            // is fetched.
                            this.localRevision = 0;
                        }
                        else
                        {
                            if (this.args.project.Params.Empty)
                            {
                                ErrorMessage = "no local copy (possible no checkout called)";
                                return this.res = new ResultInfo(Result.Error, "no local copy (possible no checkout called)");
                            }

                            // A revision that does not parse becomes -1, which is below any remote
                            // revision number of 0 or more, so an update is always attempted.
                            if (!Int32.TryParse(this.args.project.Params.revision, out this.localRevision))
                                this.localRevision = -1;

                            // Applies only when asking for the latest revision (-1) while the
                            // local copy is not older than the remote head.
                            if (this.args.revision == -1 && this.localRevision >= remoteHeader.revision.number)
                            {
                                Log.Write("localRevision: {0}, remoteHeader.revision: {1}", this.localRevision, remoteHeader.revision.number);
                                // A local revision ahead of the remote head is logged, then
                                // lowered to the remote number and written back to Params.
                                if (this.localRevision > remoteHeader.revision.number)
                                {
                                    ErrorMessage = String.Format("UpdateProject2 : local revision({0}) > remote revision({1}). Need to cleanup local copy", this.localRevision, remoteHeader.revision.number);
                                    Log.Write("{0}", ErrorMessage);
                                    this.localRevision = remoteHeader.revision.number;
                                    this.args.project.Params.revision = this.localRevision.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                }

                                // Under the Unity runtime, or when scene.vimed already exists,
                                // there is nothing to do and the result is Unknown; otherwise
                                // updatedVimed is set and the update still runs.
                                if (Amazon.Util.UnityHelper.UnityRuntime || this.args.project.IsEntryExist("scene.vimed"))
                                {
                                    ErrorMessage = "no update";
                                    return this.res = new ResultInfo(Result.Unknown, "no update");

                                }

                                this.updatedVimed = true;
                            }
                        }

                        // -1 means the latest revision, so it is replaced with the remote head's
                        // number.
                        if (this.args.revision == -1)
                            this.args.revision = remoteHeader.revision.number;

                        this.args.project.CleanCategories();
                        List<ProjectRevision> revisions = new List<ProjectRevision>();
                        // The fourth argument is two thirds of the remote revision size; for
                        // example, 900 gives 600.
                        computeRevisionsSize(S3Sample.RemoteHeader.bucketName, this.localRevision, this.args.revision, 2 * S3Sample.RemoteHeader.revision.size / 3, revisions, S3Sample.RemoteHeader);

                        Result res = Result.Unknown;
                        int saveLocalRevision = this.localRevision;

                        // Runs only when the local copy has uncommitted changes and a handler is
                        // registered. The handler is shown each incoming revision's author and
                        // date; 0 accepts the remote state without downloading, 2 cancels, and any
                        // other value goes on with the update.
                        if (this.args.project.Params.needCommit && RevisionControl.projectWasChangedRequest != null)
                        {
                            string notes = String.Empty;
                            foreach (ProjectRevision rev in revisions)
                                notes += String.Format("  '{0}'  {1}\n", rev.author.fullName, rev.date);
                            int dlg_res = RevisionControl.projectWasChangedRequest(notes);
                            if (dlg_res == 0)
                            {
                                // On choice 0 the target revision and the remote viewer and vimed
                                // revisions are taken as current, and Success is returned without
                                // fetching scenes.
                                this.localRevision = this.args.revision;
                                this.args.project.Params.viewerRevision = remoteHeader.revision.desc.viewerRevision;
                                this.args.project.Params.vimedRevision = remoteHeader.revision.desc.vimedRevision;
                                this.updatedVimed = true;
                                return new ResultInfo(Result.Success);
                            }

                            if (dlg_res == 2)
                                return new ResultInfo(Result.Canceled);
                        }

                        // The scenes update gets 0.9 of the progress range; an Unknown result
                        // leaves res unchanged, and Success also records a sync stats event.
                        Result resScenes = RevisionControl.UpdateScenes(this.args.updateMode, this.args.project, this.args.revision, this.localRevision, ref this.author, ref this.date, this.args.progress.Child(0.9f, "updateScenes", 1f));
                        this.localRevision = saveLocalRevision;
                        if (resScenes != Result.Unknown)
                        {
                            if (resScenes == Result.Success)
                                amazon.lib.v2.RevisionControl.StatsSyncProject(SyncOperation.Update, this.args.project.Params.bucketName, this.startTimeStamp);
                            res = resScenes;
                        }

                        // Viewpoints are always updated, but their success only sets res when the
                        // scenes step returned Unknown, so a scene failure is not hidden.
                        if (RevisionControl.UpdateViewpoints(this.args.project, loadAllItems, null) == Result.Success && res == Result.Unknown)
                            res = Result.Success;

                        return new ResultInfo(res, ErrorMessage);

                    }
                    catch (SceneConflictException)
                    {
                        // If the remote head was already newer than the local copy when Run
                        // started, the retry reverts; otherwise the local copy is marked as being
                        // at the remote head's revision and the update is retried.
                        if (initRemoteDate > this.args.project.Params.localDate)
                            this.args.updateMode = UpdateMode.Revert;
                        else
                        {
                            this.localRevision = S3Sample.RemoteHeader.revision.number;
                            this.args.project.Params.revision = this.localRevision.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        continue;
                    }
                }
            }
        }

        partial class ProgressAnswer
        {
            /// <summary>
            /// Callback that receives the final ResultInfo; progress is the progress interface kept
            /// alongside it.
            /// </summary>
            public System.Action<ResultInfo> answer;
            public vib.ProgressAsyncInterface progress;
        }
    }
}
