/*
 * Shows one export's progress: Init fills the label and restarts the clock, show_progress attaches
 * to a progress source whose update events become bar value, percent and elapsed-time text, and
 * set_progress maps the source's 0–1 value into a slice of the bar. While open, the window is
 * registered on App.THIS and listens for connection and user changes; OnClosed undoes all of it.
 */
using LocResources;
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using amazon;
using amazon.lib;
using vib;
using vim;
using DorviLin;
using BribeRo;

namespace BribeRo {
    public partial class NightWindow : Window {

        DateTime time_start;

        ProgressAsyncBase progressa;
        float progress_offset;
        float progress_scale;

        public NightWindow() {
            InitializeComponent();
            App.SetWindowIco(this);
            Web.OnConnectionChanged += OnConnectionChanged;
            UserInfo.OnChange += updateSignControl;
        }

        private void Window_ContentRendered(object sender, EventArgs e) {
            Topmost = false;
        }

        private void Window_Initialized(object sender, EventArgs e) {
            // Set here and cleared in Window_ContentRendered, so the window opens in front without
            // staying above other windows.
            Topmost = true;
        }

        void OnConnectionChanged(bool isConnected) {
            MainThreadActions.Add(() => {
                updateSignControl();
            });
        }

        public void updateSignControl() {
            sing0.updateProperties();
        }

        public void Init(AppShareGUIMaster.ImportTask task) {
            App.THIS.nightWindow = this;
            string fileName = Path.GetFileName(task.taskDefine.cad_file_path);
            string projectName = task.taskDefine.project_title;
            export_label.Text = string.Format(LocResources.Resources.ExportingFile, fileName, projectName);
            // OnUpdate measures elapsed time from here, so calling Init again restarts the clock.
            time_start = DateTime.Now;
            export_time.Text = "";
            progress_progress.Value = 0;
            updateSignControl();
        }

        protected override void OnClosed(EventArgs e) {
            if (App.THIS != null) {
                App.THIS.nightWindow = null;
            }
            // Without removing these static event subscriptions, the events would keep referencing
            // and updating a closed window.
            Web.OnConnectionChanged -= OnConnectionChanged;
            UserInfo.OnChange -= updateSignControl;
            if(progressa != null) {
                progressa.update -= OnUpdate;
                progressa=null;
            }
            base.OnClosed(e);
        }

        void OnUpdate(ProgressAsyncInterface _progressa) {
            Application.Current.Dispatcher.BeginInvoke((Action)(() => {
                // Drops updates queued before the source was detached by skip, close or a new
                // source; the value is read from the field, not from the argument.
                if (progressa == null) return;
                string status;
                var value = progressa.Get(out status);
                SLog.Write("progress: {0}", value);
                if (value < 0) value = 0;
                if (value > 1f) value = 1f;
                // Example: offset 0.5 and scale 0.5 turn a source value of 0.4 into 0.7, shown as
                // 70%; before set_progress the scale is 0 and the bar stays at the offset.
                value = progress_offset + value * progress_scale;
                progress_progress.Value = value;
                int percent = (int)(value * 100);
                progress_percent.Text = string.Format(LocResources.Resources.Export_Progress, percent);
                DateTime time_now = DateTime.Now;
                TimeSpan ts = time_now - time_start;
                if (ts.TotalMinutes > 0) {
                    // Under an hour only minutes are shown, so 1:05:30 gives hours 1 and minutes
                    // 5, while 0:04:59 gives 4 minutes.
                    if (ts.Hours > 0) {
                        export_time.Text = string.Format(LocResources.Resources.ElapsedTimeHoursMinutes, ts.Hours, ts.Minutes);
                    } else {
                        export_time.Text = string.Format(LocResources.Resources.ElapsedTimeMinutesOnly, ts.Minutes);
                    }
                }
            }));
        }

        public void show_progress(ProgressAsyncBase progressa) {
            // Detaches any previous source so only one source drives the bar; null only detaches.
            if (this.progressa != null) {
                this.progressa.update -= OnUpdate;
                this.progressa = null;
            }
            if (progressa != null) {
                this.progressa = progressa;
                progressa.update += OnUpdate;
            }
        }

        public void set_progress(float offset, float scale) {
            progress_offset = offset;
            progress_scale = scale;
        }

        private void button_skip_Click(object sender, EventArgs e) {
            if(progressa != null) 
            {
                progressa.CancelRequest();
                progressa.update -= OnUpdate;
                progressa = null;
            }
        }
    }
}
