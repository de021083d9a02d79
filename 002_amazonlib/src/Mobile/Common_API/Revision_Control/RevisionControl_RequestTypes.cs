/*
 * Holds the work items and project records that RevisionControl uses to list projects and
 * miscellaneous files. Work is a step-driven job: start is called once, update is called
 * repeatedly until it returns false, end receives a canceled flag, and endWaitCancel is polled
 * afterwards while background work is still pending. ProjectItem merges two views of one project,
 * the local cache copy and the cloud record; the changeFrom methods copy one side's fields and
 * report whether anything changed. Work_GetMiscFilesList advances a small state machine: it
 * publishes already-loaded files, starts an asynchronous cloud fetch, polls it, and publishes
 * newly found and deleted items. Work_GetProjectsList tags the known projects and scans the cloud
 * projects folder, then moves on to its later states.
 */
using System;
using System.Collections.Generic;
using System.IO;

using vib;

using vim;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public abstract class Work
        {
            /// <summary>
            /// Returns whether the work should go on to be updated; the base returns false.
            /// </summary>
            public virtual bool start() { return false; }
            /// <summary>
            /// Returns true while more steps remain and reports progress through the out parameter;
            /// the base reports 1 and stops at once.
            /// </summary>
            public virtual bool update( out float progress ) { progress = 1f; return false; }
            public virtual void cancel() { }
            public virtual void end( bool canceled ) { }
            /// <summary>
            /// Returns true while the work still needs polling after a cancel; the base has nothing
            /// to wait for.
            /// </summary>
            public virtual bool endWaitCancel() { return false; }
        }

        public class ProjectItem
        {
            public ProjectReference Reference { get; protected internal set; }
            /// <summary>
            /// Reference must be set before any of the derived properties below are read.
            /// </summary>
            public bool IsCloud               { get { return Reference.IsCloudProject(); } }
            public string BucketName          { get { return Reference.BucketName; } }
            public string Uri
            {
                get
                {
                    if(!Web.LastConnected || !IsCloud)
                        return string.Format("file://{0}",Reference.FilePath);
                    return Reference.BucketName;
                }
            }
            /// <summary>
            /// Cloud projects are identified by bucket name and local ones by file path, whatever
            /// the connection state.
            /// </summary>
            public string Id
            {
                get
                {
                    if(IsCloud) return Reference.BucketName;
                    return Reference.FilePath;
                }
            }

            public bool HasCache                      { get { return string.IsNullOrEmpty(Reference.FilePath)==false; } }

            /// <summary>
            /// A cloud record counts as valid only while a cloud revision is known and the last
            /// connection succeeded.
            /// </summary>
            public bool IsValidCloud                  { get { return !string.IsNullOrEmpty(CloudRevizion) && Web.LastConnected; } }
            public bool IsValidCache                  { get { return !string.IsNullOrEmpty(CacheRevizion); } }

            public string Title                       { get; protected internal set; }
            public string Author                      { get; protected internal set; }

            public string CloudRevizion               { get; protected internal set; }
            public DateTime CloudCreated              { get; protected internal set; }
            public DateTime CloudModified             { get; protected internal set; }
            public long CloudSize                     { get; protected internal set; }
            public string SmallPreviewLink              { get; protected internal set; }
            public ProjectAccess CloudAccess          { get; protected internal set; }
            public bool CloudSuspended                { get; protected internal set; }
            public bool CloudArchived                 { get; protected internal set; }
            public bool CloudUpdated                  { get; protected internal set; }
            /// <summary>
            /// Three-valued: when offline it is false; when online but the cloud data has not yet
            /// been refreshed (CloudUpdated false) it is null, meaning unknown; after a refresh it
            /// is true for a cloud project whose cloud revision is missing.
            /// </summary>
            public bool? CloudRemoved                 { get
                {
                    if(Web.LastConnected)
                        return CloudUpdated ? (bool?) (IsCloud && !IsValidCloud) : null;
                    return false;
                }
            }

            public string CacheRevizion               { get; protected internal set; }
            public DateTime CacheCreated              { get;  protected internal set; }
            public DateTime CacheModified             { get;  protected internal set; }
            public long CacheSize                     { get;  protected internal set; }
            public string CacheRevitFilePath          { get;  protected internal set; }

            public vib.ProjectParams Parameters           { get; private set; }

            /// <summary>
            /// A local project counts as detached when its parameters still remember the bucket it
            /// came from.
            /// </summary>
            public bool HadBeenDetached
            {
                get
                {
                    return IsCloud == false &&
                    Parameters!=null && string.IsNullOrEmpty(Parameters.bucketNameBeforeDetaching) == false;
                }
            }

            public string IdBeforeDetaching
            {
                get
                {
                    if(IsCloud ||  Parameters == null) return string.Empty;
                    return Parameters.bucketNameBeforeDetaching;
                }
            }

            public string RevisionBeforeDetaching
            {
                get
                {
                    if(IsCloud ||  Parameters == null) return string.Empty;
                    return Parameters.revisionBeforeDetaching;
                }
            }


            /// <summary>
            /// Holds the work object that last touched this item; Work_GetProjectsList.updateInit
            /// sets it to itself for every known project.
            /// </summary>
            protected internal object stamp;

            /// <summary>
            /// Copies the cache-side fields from other and returns true if any of them differed.
            /// Title and Author are copied only when this item already has a cloud revision.
            /// Parameters are compared by reference, and when they are replaced, Title is reset
            /// from the new Parameters.title, which overrides any title copied earlier in this
            /// method.
            /// </summary>
            protected internal bool changeFromCache( ProjectItem other )
            {
                bool change = false;

                if(object.Equals(Reference, other.Reference) == false)
                {
                    Reference = other.Reference;
                    change = true;
                }

                if(CloudRevizion != null)
                {
                    if(object.Equals(Title, other.Title) == false)
                    {
                        Title = other.Title;
                        change = true;
                    }

                    if(object.Equals(Author, other.Author) == false)
                    {
                        Author = other.Author;
                        change = true;
                    }
                }
                if(object.Equals(CacheRevizion, other.CacheRevizion) == false)
                {
                    CacheRevizion = other.CacheRevizion;
                    change = true;
                }
                if(CacheCreated != other.CacheCreated)
                {
                    CacheCreated = other.CacheCreated;
                    change = true;
                }
                if(CacheModified != other.CacheModified)
                {
                    CacheModified = other.CacheModified;
                    change = true;
                }
                if(CacheSize != other.CacheSize)
                {
                    CacheSize = other.CacheSize;
                    change = true;
                }
                if(CacheRevitFilePath != other.CacheRevitFilePath)
                {
                    CacheRevitFilePath = other.CacheRevitFilePath;
                    change = true;
                }

                if(Parameters != other.Parameters)
                {
                    Parameters = other.Parameters;
                    Title = Parameters.title;
                    change = true;
                }

                return change;
            }

            /// <summary>
            /// Copies the cloud-side fields, plus Title and Author, from other and returns true if
            /// any differed; CloudUpdated and the cache fields are left unchanged.
            /// </summary>
            protected internal bool changeFromCloud( ProjectItem other )
            {
                bool change = false;

                if(object.Equals(Title, other.Title) == false)
                {
                    Title = other.Title;
                    change = true;
                }

                if(object.Equals(Author, other.Author) == false)
                {
                    Author = other.Author;
                    change = true;
                }


                if(object.Equals(CloudRevizion, other.CloudRevizion) == false)
                {
                    CloudRevizion = other.CloudRevizion;
                    change = true;
                }

                if(CloudCreated != other.CloudCreated)
                {
                    CloudCreated = other.CloudCreated;
                    change = true;
                }
                if(CloudModified != other.CloudModified)
                {
                    CloudModified = other.CloudModified;
                    change = true;
                }
                if(CloudSize != other.CloudSize)
                {
                    CloudSize = other.CloudSize;
                    change = true;
                }
                if(object.Equals(SmallPreviewLink, other.SmallPreviewLink) == false)
                {
                    SmallPreviewLink = other.SmallPreviewLink;
                    change = true;
                }


                if(CloudAccess != other.CloudAccess)
                {
                    CloudAccess = other.CloudAccess;
                    change = true;
                }
                if(CloudArchived != other.CloudArchived)
                {
                    CloudArchived = other.CloudArchived;
                    change = true;
                }
                if(CloudSuspended != other.CloudSuspended)
                {
                    CloudSuspended = other.CloudSuspended;
                    change = true;
                }

                return change;
            }

            /// <summary>
            /// Copies the state of other field by field; stamp is not copied.
            /// </summary>
            public ProjectItem( ProjectItem other )
            {
                Reference = other.Reference;

                Title = other.Title;
                Author = other.Author;

                CloudRevizion = other.CloudRevizion;
                CloudCreated = other.CloudCreated;
                CloudModified = other.CloudModified;
                CloudAccess = other.CloudAccess;
                CloudArchived = other.CloudArchived;
                CloudSuspended = other.CloudSuspended;
                CloudUpdated = other.CloudUpdated;
                SmallPreviewLink = other.SmallPreviewLink;

                CacheRevizion = other.CacheRevizion;
                CacheCreated = other.CacheCreated;
                CacheModified = other.CacheModified;
                CacheSize = other.CacheSize;
                CacheRevitFilePath = other.CacheRevitFilePath;

                Parameters = other.Parameters;

            }

            /// <summary>
            /// Builds a cache-only item from a project file: the dates and size come from the file
            /// on disk, and the revision, author and Revit path come from the project's parameters.
            /// </summary>
            protected internal ProjectItem( FileInfo file, Project project )
            {
                Reference = project.GetProjectReference();

                Title = project.Title;
                Author = project.Params.author;

                CacheRevizion = project.Params.revision;
                CacheCreated = file.CreationTime;
                CacheModified = file.LastWriteTime;
                CacheSize = file.Length;
                CacheRevitFilePath = project.Params.revitFilePath;

                Parameters = project.Params;
            }

            /// <summary>
            /// A project stored as a folder gets a cache size of 0, and it uses its local thumbnail
            /// as the preview link only if that thumbnail exists on disk.
            /// </summary>
            protected internal ProjectItem( DirectoryInfo dir, Project project )
            {
                Reference = project.GetProjectReference();

                Title = project.Title;
                Author = project.Params.author;

                CacheRevizion = project.Params.revision;
                CacheCreated = dir.CreationTime;
                CacheModified = dir.LastWriteTime;
                CacheSize = 0;
                CacheRevitFilePath = project.Params.revitFilePath;

                Parameters = project.Params;

                Project.Trumb trumb = project.Prj4_GetTrumb();
                if(trumb!=null &&
                    trumb.IsLocalExist(Project.ContentSubtype._)
                    )
                    SmallPreviewLink = trumb.FullLocalPath(Project.ContentSubtype._);
            }

            /// <summary>
            /// Builds a cloud-only item: the reference has the bucket name and no file path, and
            /// the cache fields keep their defaults.
            /// </summary>
            protected internal ProjectItem( S3Sample.ProjectInfo projectInfo )
            {
                // The numeric revision is stored as a string, so that it can be compared with
                // CacheRevizion-style values through object.Equals.
                Reference = new ProjectReference(projectInfo.bucketName, null, projectInfo.localStorage);

                Title = projectInfo.name;
                Author = projectInfo.author;

                CloudCreated = projectInfo.created;
                CloudModified = projectInfo.date;
                CloudSize = projectInfo.size;
                CloudRevizion = projectInfo.revision.ToString();
                SmallPreviewLink = projectInfo.smallPreviewLink;

                CloudAccess = (ProjectAccess)projectInfo.access;
                CloudArchived = projectInfo.archived;
                CloudSuspended = projectInfo.suspended;
            }

            /// <summary>
            /// Drops every cloud-side field and keeps only the local file path in Reference, so
            /// that the item describes only its cache copy.
            /// </summary>
            protected internal void unsubscribe()
            {
                CloudRevizion = null;
                CloudCreated = DateTime.MinValue;
                CloudModified =DateTime.MinValue;
                CloudSize = 0;
                SmallPreviewLink = null;

                CloudAccess = ProjectAccess.NONE;
                CloudArchived = false;
                CloudSuspended = false;

                Reference = new ProjectReference(null, Reference.FilePath);
            }

            /// <summary>
            /// The opposite of unsubscribe: drops the cache fields and parameters and keeps only
            /// the bucket name in Reference.
            /// </summary>
            protected internal void clearCache()
            {
                CacheRevizion = null;
                CacheCreated = DateTime.MinValue;
                CacheModified =DateTime.MinValue;
                CacheSize = 0;

                Reference = new ProjectReference(Reference.BucketName, null);

                Parameters = null;
            }
        }

        /// <summary>
        /// Loads the list of miscellaneous files of one type for a project, first from files
        /// already loaded locally and then from the cloud.
        /// </summary>
        internal class Work_GetMiscFilesList : Work
        {
            public vib.Project project;
            public Project.FileType fileType;
            private State state;
            private Result res;
            /// <summary>
            /// Set together with iar when the cloud fetch starts; EndInvoke must be called on the
            /// same delegate before iar is cleared.
            /// </summary>
            private Delegate_SyncMiscFiles func;
            private IAsyncResult iar;

            /// <summary>
            /// The shared list for this file type, held by RevisionControl and refilled by each run
            /// of this work.
            /// </summary>
            private List<Project.MiscFileItem> List { get { return RevisionControl.GetList(fileType); } }

            public override bool start()
            {
                // Each handler is removed before it is added, so that starting the work again
                // never subscribes the same handler twice (removing a handler that is not
                // subscribed does nothing).
                if(fileType == Project.FileType.VIEWPOINT)
                {
                    vim.MiscFilesAPI.Instance.OnMiscFileAdded -= RevisionControl.AddVP;
                    vim.MiscFilesAPI.Instance.OnMiscFileAdded += RevisionControl.AddVP;
                    vim.MiscFilesAPI.Instance.OnMiscFileDeleted -= RevisionControl.DeleteVP;
                    vim.MiscFilesAPI.Instance.OnMiscFileDeleted += RevisionControl.DeleteVP;
                    vim.MiscFilesAPI.Instance.OnMiscFileChanged   -= RevisionControl.ChangeVP;
                    vim.MiscFilesAPI.Instance.OnMiscFileChanged   += RevisionControl.ChangeVP;
                    vim.MiscFilesAPI.Instance.OnChangeHomeViewpoint -= RevisionControl.ChangeHomeVP;
                    vim.MiscFilesAPI.Instance.OnChangeHomeViewpoint += RevisionControl.ChangeHomeVP;
                }
                else if(fileType == Project.FileType.SHEET)
                {
                    vim.MiscFilesAPI.Instance.OnSheetsUpdated      -= RevisionControl.SheetsUpdated;
                    vim.MiscFilesAPI.Instance.OnSheetsUpdated      += RevisionControl.SheetsUpdated;
                }

                vim.MiscFilesAPI.Instance.OnMiscFileChanged -= RevisionControl.MiscFileItemChanged;
                vim.MiscFilesAPI.Instance.OnMiscFileChanged += RevisionControl.MiscFileItemChanged;

                return true;
            }

            private void postAdded( List<Project.MiscFileItem> list )
            {
                if(RevisionControl.OnMiscFilesListAdded != null && list.Count > 0)
                {
                    // Handlers receive a copy, so later changes to the shared list do not show up
                    // in what they were given; empty lists are not announced.
                    RevisionControl.OnMiscFilesListAdded((Project.FileType)fileType, new List<Project.MiscFileItem>(list));
                }
            }

            private void postDeleted( List<Project.MiscFileItem> list )
            {
                if(RevisionControl.OnMiscFilesListDeleted != null && list.Count > 0)
                {
                    RevisionControl.OnMiscFilesListDeleted((Project.FileType)fileType, new List<Project.MiscFileItem>(list));
                }
            }

            /// <summary>
            /// Collects deletions of this file type that are reported while the cloud fetch runs,
            /// so they can be announced together when it ends.
            /// </summary>
            void OnItemDeleted(Project.MiscFileItem m)
            {
                if(m.type == fileType)
                    deleteList.Add(m);
            }

            private List<Project.MiscFileItem> deleteList = new List<Project.MiscFileItem>();

            private enum State { Init, Files, BeginCloud, Cloud, Ended }

            /// <summary>
            /// Clears all four shared lists, not just the one for this file type, and then refills
            /// only this type from the files already loaded.
            /// </summary>
            private void updateInit()
            {
                RevisionControl.screenshots.Clear();
                RevisionControl.tracks.Clear();
                RevisionControl.sheets.Clear();
                RevisionControl.views.Clear();


                List<Project.MiscFileItem> listTmp = List;
                List<Project.MiscFileItem> filesLoaded = new List<Project.MiscFileItem>(
                    vim.MiscFilesAPI.Instance.GetAllLoaded(fileType)
                    );

                foreach(var f in filesLoaded)
                  if(f.type == fileType)
                    listTmp.Add(f);

                postAdded(listTmp);

                state = State.Files;
            }

            /// <summary>
            /// For sheets, the update notification is queued through workersQueue.AddAnswer instead
            /// of being invoked here.
            /// </summary>
            private void updateFiles()
            {
                state = State.BeginCloud;
                if(fileType == Project.FileType.SHEET && RevisionControl.OnSheetsUpdated != null)
                  workersQueue.AddAnswer(delegate()
                    {
                      RevisionControl.OnSheetsUpdated();
                    }
                    );
            }

            private void updateBeginCloud()
            {
                deleteList.Clear();

                // Without a login, or for a project that is not a BelbevikProject, the work ends
                // here with only the local list published.
                if(vim.UserInfo.IsLogin == false || project is BelbevikProject == false)
                {
                    Log.Write("{0} : MiscFilesList.updateBeginCloud : terminated ({1})", fileType, !vim.UserInfo.IsLogin ? "No login" : "project is local");
                    state = State.Ended;
                    return;
                }
                vim.MiscFilesAPI.Instance.OnMiscFileDeleted += OnItemDeleted;


                
                func = RevisionControl.updateMiscFiles;
                // Runs updateMiscFiles asynchronously through the delegate's BeginInvoke; its
                // result is collected by EndInvoke in updateCloud or endWaitCancel.
                iar = func.BeginInvoke(project, fileType, out res, null, null);


                state = State.Cloud;
            }

            private void updateCloud()
            {
                // Polled on every update; it does nothing until the asynchronous fetch finishes.
                if(!iar.IsCompleted)
                    return;
                List<Project.MiscFileItem> cloud;
                Result resSync;
                cloud = func.EndInvoke(out resSync, iar);
                state = State.Ended;
                iar = null;
                if(resSync != Result.Success)
                {
                    // On failure the error is reported through the event, and the lists published
                    // in updateInit stay as they are.
                    if(RevisionControl.OnMiscFilesBelbeVikror != null)
                        RevisionControl.OnMiscFilesBelbeVikror(resSync);
                    state = State.Ended;
                    iar = null;
                    return;
                }

                List<Project.MiscFileItem> added = new List<Project.MiscFileItem>();
                List<Project.MiscFileItem> loaded = List;
                Dictionary<string, Project.MiscFileItem> uploads = new Dictionary<string, Project.MiscFileItem>();

                foreach(Project.MiscFileItem c in cloud)
                {
                    // Items already in the shared list (index 0 or more) are not added again, so
                    // only cloud items that are new to the list are published as added.
                    int i = MiscFilesListIndexOf(c.Key, fileType);
                    if(c.type == fileType)
                    {
                        if (i < 0)
                        {
                            loaded.Add(c);
                            added.Add(c);
                        }
                        if (!uploads.ContainsKey(c.Key)) uploads.Add(c.Key, c);
                    }
                }

                postAdded(added);
                postDeleted(deleteList);
                vim.MiscFilesAPI.Instance.OnMiscFileDeleted -= OnItemDeleted;
            }

            private void updateEnded()
            {
                Log.Write("{1} : Request_GetMiscFilesList.updateEnded : {0}", List.Count, fileType);
            }

            /// <summary>
            /// Each call advances by at most one state, so Init and Files each take one call. The
            /// work stays in Cloud until the fetch completes, and the final call, in Ended, logs
            /// the count and returns false.
            /// </summary>
            public override bool update( out float progress )
            {
                progress = 0;
                switch(state)
                {
                    case State.Init:
                        updateInit();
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
            /// When the work is cancelled while the fetch is still running, it is queued so that
            /// endWaitCancel can later collect the fetch's result.
            /// </summary>
            public override void end( bool canceled )
            {
                if(canceled && iar != null)
                    workersQueue.AddWaitCancel(this);
            }

            /// <summary>
            /// Returns true while the fetch is still running. Once the fetch finishes, it calls
            /// EndInvoke to complete the asynchronous call and returns false; with nothing pending
            /// it returns false at once.
            /// </summary>
            public override bool endWaitCancel()
            {
                if(iar == null)
                    return false;
                if(!iar.IsCompleted)
                    return true;
                func.EndInvoke(out res, iar);
                iar = null;
                return false;
            }
        }

        private partial class Work_GetProjectsList : Work
        {
            public ITicket ticket;
            private State state;

            /// <summary>
            /// Always agrees to run; all the work happens in update.
            /// </summary>
            public override bool start()
            {
                return true;
            }

            private void postAdded( List<ProjectItem> list )
            {
                if(RevisionControl.OnProjectsListAdded != null && list.Count > 0)
                {
                    // Handlers get a copy of the list, while postChanged passes its list
                    // unchanged.
                    list = new List<ProjectItem>(list);
                    RevisionControl.OnProjectsListAdded(list);
                }
            }


            private void postChanged( List<ProjectItem> list )
            {
                if(RevisionControl.OnProjectsListChanged != null && list.Count > 0)
                {
                    RevisionControl.OnProjectsListChanged(list);
                }
            }


            private void updateInit()
            {
                // Every project already known is tagged with this work and re-announced before the
                // folder scan begins.
                foreach(ProjectItem projectInfo in RevisionControl.projectsList)
                    projectInfo.stamp = this;
                postAdded(RevisionControl.projectsList);

                try
                {
                    DirectoryInfo dir = new DirectoryInfo(RevisionControl.cloudProjectsPath);
                    // If the folder does not exist, files and dirs keep their earlier values, and
                    // the state still moves to Dirs.
                    if(Directory.Exists(RevisionControl.cloudProjectsPath) == true)
                    {
                        files = dir.GetFiles(string.Format("*{0}", ".vimproj"));
                        dirs = dir.GetDirectories();
                    }
                    iFile = 0;
                    iDir = 0;
                    state = State.Dirs;
                }
                catch(Exception ex)
                {
                    Log.Write("Work_GetProjectsList.updateInit exception: {0}",ex.ToString());
                    // Any error during the scan skips the local folder and goes straight to the
                    // cloud stage.
                    state = State.BeginCloud;
                }
            }
            /// <summary>
            /// dirs and files hold the scan results, and iDir and iFile are cursors into them that
            /// updateInit resets to 0.
            /// </summary>
            private DirectoryInfo[] dirs;
            private int iDir;
            private FileInfo[] files;
            private int iFile;


            private int page;
            private int total;
            private Result res;
            private Delegate_ListProjects func;
            private IAsyncResult iar;

            /// <summary>
            /// Returns how far cur is past prev, for counters that can wrap around. Both values are
            /// first masked to non-negative. If cur is smaller than prev, a wrap is assumed: for
            /// example, with prev = int.MaxValue - 10 and cur = 5, the result is 5 + 10 = 15.
            /// </summary>
            private int DeltaTicks(int cur, int prev)
            {
                cur &= int.MaxValue;
                prev &= int.MaxValue;

                if(cur >= prev)
                    return cur - prev;

                return cur + (int.MaxValue - prev);
            }
        }

  }
}
