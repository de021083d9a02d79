/*
 * Lets the user pick a project from a filtered, sorted list and reports the choice once through a
 * callback. Init fills the category filter, binds the projects collection to the list with
 * lstProjects_Filter as the view filter, subscribes to RevisionControl's added, changed and
 * deleted events, and requests the project list. Those events keep projects in step by matching
 * references with projectsIndexOf. Each UIProjectItem asks the window for its preview, which is
 * loaded in the background, cached per reference and made visible by removing and re-inserting the
 * item. Choosing, going back or closing calls the stored answer once and unsubscribes the list
 * events.
 */
using amazon;
using amazon.lib;
using static amazon.lib.RevisionControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using vib;
using LocResources;

namespace BribeRo
{
    /// <summary>
    /// Wraps a ProjectItem with the values the list binds to: a type label, a sort date, a linked
    /// flag and a preview.
    /// </summary>
    public class UIProjectItem : amazon.lib.RevisionControl.ProjectItem
    {
        public UIProjectItem THIS => this;
        public string SType {
            // Checks run in order: a valid cloud project is archived, then suspended, then
            // shared-location, then plain cloud; an invalid cloud project is offline, and anything
            // not cloud is local.
            get {
                if(IsCloud) {
                    if (IsValidCloud) {
                        if (CloudArchived) {
                            return Resources.ProjectFilter_Archived;
                        } else if (CloudSuspended) {
                            return Resources.ProjectFilter_Suspended;
                        }
                        else if (Reference.IsLocalStorage) {
                            return Resources.ProjectFilter_SharedLocation;
                        }
                        return Resources.ProjectFilter_Cloud;
                    } else {
                        return Resources.ProjectFilter_Offline;
                    }
                } else {
                    return Resources.ProjectFilter_Local;
                }
            }
        }
        public DateTime Modified {
            get {
                // A known last access time (anything but DateTime.MinValue) wins; otherwise the
                // cache time is used when the cache is valid, else the cloud time.
                DateTime timeLastAccess = vim.Marker.api.ProjectLastAccess(Reference);
                if (timeLastAccess != DateTime.MinValue) return timeLastAccess;
                if (IsValidCache) return CacheModified;
                return CloudModified;
            }
        }
        // a project a CAD file is linked to (the working folder's links) comes first in the list
        bool? isLinked;
        public bool IsLinked {
            get {
                // The database is opened only on the first read, and the result is kept for the
                // life of this wrapper, which is why changed items get new wrappers.
                if (isLinked == null)
                    using (var db = new WorkingFolderDB()) isLinked = db.HasCadLink(Reference.FolderName);
                return isLinked.Value;
            }
        }
        // the project's preview, asked of the window (which puts the item again once a preview comes)
        public BitmapImage Preview => App.THIS != null && App.THIS.projectsWindow != null ? App.THIS.projectsWindow.projectPreviewRequest(this) : null;
        public UIProjectItem(ProjectItem other) : base(other) { }
    }

    public class Projects : ObservableCollection<UIProjectItem>
    {
    }

    public partial class ProjectsWindow : Window
    {
        public Action OnWindowClosed;
        public Projects projects = new Projects();
        /// <summary>
        /// Previews keyed by project reference; the first finished load for a reference is kept and
        /// later requests reuse it.
        /// </summary>
        Dictionary<ProjectReference, BitmapImage> projectsPreviewCache = new Dictionary<ProjectReference, BitmapImage>();
        bool forceClose = false;
        /// <summary>
        /// Default icon returned while a preview is loading or when none can be had; created on the
        /// first request.
        /// </summary>
        BitmapImage bitmapProjectPreviewErr;

        /// <summary>
        /// Callback given to Init; cleared before it is invoked so it runs at most once.
        /// </summary>
        Action<ProjectItem, bool> select_answer;

        public ProjectsWindow() {
            InitializeComponent();

            //Setup the icon for the window
            App.SetWindowIco(this);
            Closing += OnWindowClosing;
        }

        public void close() {
            forceClose = true;
            Close();
        }

        void OnWindowClosing(object sender, CancelEventArgs e) {
            // Closing is refused unless close() was called or something handles OnWindowClosed;
            // after Init, select_WindowClosed is that handler until an answer is given.
            if (!forceClose && OnWindowClosed == null) {
                e.Cancel = true;
            }
        }

        protected override void OnClosed(EventArgs e) {
            if (App.THIS != null) {
                App.THIS.projectsWindow = null;
                if (OnWindowClosed != null) OnWindowClosed();
            }
            base.OnClosed(e);
        }

        private void Window_ContentRendered(object sender, EventArgs e) {

        }

        private void Window_Initialized(object sender, EventArgs e) {

        }

        public int projectsIndexOf(ProjectReference item) {
            // An exact reference match is tried first; only if none is found and the reference has
            // a bucket name is an item with the same bucket name accepted. Returns -1 when neither
            // matches.
            for (int i = 0; i < projects.Count; i++) {
                if (projects[i].Reference.Equals(item)) return i;
            }
            if (!string.IsNullOrEmpty(item.BucketName)) {
                for (int i = 0; i < projects.Count; i++) {
                    if (object.Equals(projects[i].Reference.BucketName, item.BucketName)) return i;
                }
            }
            return -1;
        }

        void OnProjectsListAdded(List<ProjectItem> list) {
            foreach (var item in list) {
                var index = projectsIndexOf(item.Reference);
                // Items already present are skipped, so repeated add events do not create
                // duplicates.
                if (index < 0) {
                    projects.Add(new UIProjectItem(item));
                }
            }
        }

        void OnProjectsListChanged(List<ProjectItem> list) {
            foreach (var item in list) {
                var index = projectsIndexOf(item.Reference);
                if (index >= 0) {
                    var p = projects[index];
                    // A fresh wrapper replaces the old one, so cached values such as IsLinked are
                    // read again and the collection reports the replacement.
                    projects[index] = new UIProjectItem(item);
                }
            }
        }

        void OnProjectsListDeleted(List<ProjectItem> list) {
            foreach (var item in list) {
                var index = projectsIndexOf(item.Reference);
                if (index >= 0) {
                    // Each item is looked up again after earlier removals, so shifted indexes do
                    // not matter.
                    projects.RemoveAt(index);
                }
            }
        }

        static byte[] GetPreviewBytesFromLocalProject(Project project) {
            if (project == null) return null;
            // Returns null when there is no project or no small preview stream; otherwise the
            // stream is read into one array of its length.
            using (var stream = project.Prj4_GetLocalPreviewSmallStream()) {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return bytes;
            }
        }

        public BitmapImage projectPreviewRequest(ProjectItem p) {
            // A cached preview is returned at once; otherwise a load is started and the default
            // icon is returned, unless a cloud load finishes before the request call returns.
            if (projectsPreviewCache.ContainsKey(p.Reference)) {
                return projectsPreviewCache[p.Reference];
            }
            if (bitmapProjectPreviewErr == null) {
                bitmapProjectPreviewErr = new BitmapImage(new Uri("pictures/project_def_icon.png", UriKind.Relative));
            }
            if (p.IsCloud && p.IsValidCloud) {
                if (!string.IsNullOrEmpty(p.SmallPreviewLink)){
                    BitmapImage bitmap = null;
                    // The callback is ignored once this window is no longer
                    // App.THIS.projectsWindow. If it runs before RequestCachedDowloadUrl returns,
                    // bitmap is still null and simply takes the image returned below; if it runs
                    // later, the item is removed and re-inserted at the same index so the list
                    // reads Preview again and gets the cached image.
                    Web.RequestCachedDowloadUrl(p.SmallPreviewLink, (res, path) => {
                        if (this != App.THIS.projectsWindow) return;
                        if (res == Result.Ok && !string.IsNullOrEmpty(path)) {
                            BitmapImage image = null;
                            if (projectsPreviewCache.ContainsKey(p.Reference)) {
                                image = projectsPreviewCache[p.Reference];
                            } else {
                                image = App.BitmapImageFromFile(path);
                                projectsPreviewCache[p.Reference] = image;
                            }
                            if (bitmap == null) bitmap = image;
                            else {
                                int i = projectsIndexOf(p.Reference);
                                if (i >= 0) {
                                    var item = projects[i];
                                    projects.RemoveAt(i);
                                    projects.Insert(i, item);
                                }
                            }
                        }
                    });
                    if (bitmap != null) return bitmap;
                    else bitmap = bitmapProjectPreviewErr;
                }
            } else {
                // Local projects are opened on a worker thread; any failure to open or read gives
                // a null result, and the default icon stays.
                BackgroundWorker worker = new BackgroundWorker();
                worker.DoWork += delegate (object sender, DoWorkEventArgs e) {
                    var projectPath = e.Argument.ToString();
                    try {
                        using (var project = Project.Open(projectPath, null, true)) {
                            e.Result = GetPreviewBytesFromLocalProject(project);
                        }
                    } catch {
                        e.Result = null;
                    }
                };
                var filePath = p.Reference.FilePath;
                // Runs back on the thread that started the worker, where the cache and collection
                // are touched; exceptions here are discarded and leave the default icon.
                worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e) {
                    if (App.THIS.projectsWindow != this) return;
                    try {
                        if (e.Result != null) {
                            var bytes = e.Result as byte[];
                            // If another load already cached this reference, that image is kept
                            // and this one is dropped.
                            if (!projectsPreviewCache.ContainsKey(p.Reference)) {
                                var image = App.BitmapImageFromByteArray(bytes);
                                projectsPreviewCache[p.Reference] = image;
                            }
                            var i = projectsIndexOf(p.Reference);
                            if (i >= 0) {
                                // Removing and re-inserting the same item raises collection
                                // changes, so the list re-reads Preview and picks up the cached
                                // image.
                                var item = projects[i];
                                projects.RemoveAt(i);
                                projects.Insert(i, item);
                            }
                        }
                    } catch {

                    }
                };
                worker.RunWorkerAsync(filePath);
            }
            return bitmapProjectPreviewErr;
        }

        private bool lstProjects_Filter(object item) {
            ProjectItem i = item as ProjectItem;
            if (i == null) return false;

            //filter: category
            var category = lstProjects_CategoryFilter.SelectedIndex;
            // The enterprise edition lacks the shared-location entry, so indexes from 3 up are
            // shifted by one to keep the meaning used in the switch; for example, the fourth entry
            // (index 3, inactive) becomes case 4.
            if (vim.HostApp.IsEnterprise && category >= 3) category++;
            switch (category) {
                case 0:
                    // Active: everything except archived or suspended projects.
                    if (i.CloudArchived || i.CloudSuspended) return false;
                    break;
                case 1:
                    if (i.CloudArchived || i.CloudSuspended) return false;
                    // Cloud projects not kept in a shared local location.
                    if (!i.IsCloud || i.Reference.IsLocalStorage) return false;
                    break;
                case 2:
                    if (i.IsCloud) return false;
                    break;
                case 3:
                    if (i.CloudArchived || i.CloudSuspended) return false;
                    if (!i.IsCloud || !i.Reference.IsLocalStorage) return false;
                    break;
                case 4:
                    // Inactive: cloud projects that are archived or suspended.
                    if (!i.IsCloud || (!i.CloudArchived && !i.CloudSuspended)) return false;
                    break;
            }


            //filter: title
            var filterString = lstProjects_TitleFilter.Text;
            // Case-insensitive substring match; an empty filter or an item without a title passes.
            if (!string.IsNullOrEmpty(filterString))
                if (!string.IsNullOrEmpty(i.Title))
                    if (i.Title.IndexOf(filterString, StringComparison.InvariantCultureIgnoreCase) < 0)
                        return false;
            return true;
        }

        private void lstProjects_CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // The view filter is re-evaluated only on Refresh, so each filter control refreshes
            // the default view.
            if (lstProjects !=null && lstProjects.ItemsSource != null) CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
        }

        private void lstProjects_TitleFilter_TextChanged(object sender, TextChangedEventArgs e) {
            if (lstProjects != null && lstProjects.ItemsSource != null) CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
        }

        private void lstProjects_TitleFilter_remove_Click(object sender, RoutedEventArgs e) {
            if(lstProjects_TitleFilter != null) lstProjects_TitleFilter.Text = null;
            if (lstProjects != null && lstProjects.ItemsSource!=null) CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
        }

        private void CollectionViewSource_ProjectsFilter(object sender, FilterEventArgs e) {
            ProjectItem p = e.Item as ProjectItem;
            if (p != null) {
                e.Accepted = false;
            }
        }

        private void lstProjects_recent_Checked(object sender, RoutedEventArgs e) {
            if (lstProjects == null || lstProjects.ItemsSource == null) return;
            ListCollectionView view = CollectionViewSource.GetDefaultView(this.lstProjects.ItemsSource) as ListCollectionView;
            // Sorting is rebuilt from scratch: linked projects first, then the most recently
            // modified.
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription("IsLinked", ListSortDirection.Descending));
            view.SortDescriptions.Add(new SortDescription("Modified", ListSortDirection.Descending));
        }

        private void lstProjects_byname_Checked(object sender, RoutedEventArgs e) {
            if (lstProjects == null || lstProjects.ItemsSource == null) return;
            ListCollectionView view = CollectionViewSource.GetDefaultView(this.lstProjects.ItemsSource) as ListCollectionView;
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription("IsLinked", ListSortDirection.Descending));
            view.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));
        }

        private void lstProjects_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            lstProjects_OpOpen(sender);
        }

        private void lstProjects_KeyUp(object sender, KeyEventArgs e) {
            switch (e.Key) {
                case Key.Return:
                    lstProjects_OpOpen(sender);
                    break;
            }
        }

        /// <summary>
        /// Used for double-click and Return; opens only when the sender is a list box with a
        /// ProjectItem selected.
        /// </summary>
        void lstProjects_OpOpen(object sender) {
            var list_box = sender as ListBox;
            if (list_box != null) {
                if (list_box.SelectedItem != null) {
                    var item = list_box.SelectedItem as ProjectItem;
                    if (item != null) {
                        select_ok(item);
                    }
                }
            }
        }

        void select_end() {
            // After an answer, later RevisionControl events no longer change this window's
            // collection.
            RevisionControl.OnProjectsListAdded -= OnProjectsListAdded;
            RevisionControl.OnProjectsListChanged -= OnProjectsListChanged;
            RevisionControl.OnProjectsListDeleted -= OnProjectsListDeleted;
        }

        public void Init(Action<ProjectItem, bool> answer) {
            select_answer = answer;

            lstProjects_CategoryFilter.Items.Clear();
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.Active);
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Cloud);
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Local);
            if (!vim.HostApp.IsEnterprise) {
                lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_SharedLocation);
            }
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Inactive);
            lstProjects_CategoryFilter.SelectedIndex = 0;

            // The same collection is published as a resource, as the source of cvsProjects and as
            // the list's items source, whose default view gets the filter.
            Resources["projects"] = projects;
            ((CollectionViewSource)Resources["cvsProjects"]).Source = projects;

            lstProjects.ItemsSource = projects;
            ListCollectionView view = CollectionViewSource.GetDefaultView(this.lstProjects.ItemsSource) as ListCollectionView;
            view.Filter = lstProjects_Filter;

            // Setting false and then true makes the Checked handler run even if the button was
            // already checked, so the recent sort is applied to the new view.
            lstProjects_recent.IsChecked = false;
            lstProjects_recent.IsChecked = true;

            RevisionControl.OnProjectsListAdded += OnProjectsListAdded;
            RevisionControl.OnProjectsListChanged += OnProjectsListChanged;
            RevisionControl.OnProjectsListDeleted += OnProjectsListDeleted;

            Worker worker = RevisionControl.Request_GetProjectsList(vim.UserInfo.CurrentTicket);
            projects_progress.Visibility = Visibility.Visible;
            // The progress indicator is visible only while the list request runs.
            worker.OnEnded += delegate (Worker w) {
                projects_progress.Visibility = Visibility.Collapsed;
            };

            sing0.updateProperties();
            // This handler makes the window closable (see OnWindowClosing) and turns a plain close
            // into a null answer.
            OnWindowClosed += select_WindowClosed;
        }

        void select_ok(ProjectItem projectItem) {
            // The callback is cleared before it is called, so a second click or a later close
            // cannot answer again.
            if (select_answer != null) {
                OnWindowClosed -= select_WindowClosed;
                select_end();
                var f = select_answer;
                select_answer = null;
                // A chosen item is reported with false; back passes null with true, and closing
                // passes null with false.
                f(projectItem, false);
            }
        }

        private void next_Click(object sender, RoutedEventArgs e) {
            if (lstProjects != null) {
                if (lstProjects.SelectedItem != null) {
                    var projectItem = lstProjects.SelectedItem as ProjectItem;
                    if (projectItem != null) select_ok(projectItem);
                }
            }
        }

        private void back_Click(object sender, RoutedEventArgs e) {
            if (select_answer != null) {
                OnWindowClosed -= select_WindowClosed;
                select_end();
                var f = select_answer;
                select_answer = null;
                f(null, true);
            }
        }

        void select_WindowClosed() {
            if (select_answer != null) {
                OnWindowClosed -= select_WindowClosed;
                select_end();
                var f = select_answer;
                select_answer = null;
                f(null, false);
            }
        }
    }
}
