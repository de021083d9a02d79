/*
 * Gallery element model for one video track document. It keeps the track's duration in
 * milliseconds in step with its descriptor and drives export of the track to a movie file. Setting
 * Descriptor reads the duration from the track body. A changed Duration raises a VisualState
 * change, which OnDataWasChangedHandler and Repaint pass to the view's Refresh. Export() opens a
 * save dialog and, on approval, runs the enumerator from Export(path) on the progress screen. That
 * enumerator subscribes to the shared VideoTrackExporter events, queues the track, and yields
 * ExportingProgress until the exporter's callbacks raise it to 1, then unsubscribes.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using ui.common;

namespace ui.screens.gallery.mvc
{
    public sealed class VideoTrackElementModel : ImageBasedOnDocumentModel
    {
        private int _duration;

        public VideoTrackElementModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(data, _controller, _viewPrefab)
        {   
        }

        public override IGalleryData Descriptor {
            get { return base.Descriptor; }
            set {
                // An equal descriptor returns early, so the duration is not reread and no change
                // event fires.
                if (Descriptor == value)
                {
                    return;
                }

                base.Descriptor = value;
                // Going through Duration means listeners hear of it only when the length actually
                // differs.
                Duration = (Document as vib.Project.Track).body.DurationMS;
            }
        }

        public int Duration {
            get { return _duration; }
            set { 
                if (_duration == value)
                {
                    return;
                }
                _duration = value;
                FierOnDataChanged(ChangesEnum.VisualState);
            }
        }

        public override void Action()
        {
            // Opening the full view works by telling the shared full-view screen which model id to
            // show.
            aux.Singleton<ui.screens.gallery.mvc.VideoTrackFullViewScreen>.Instance.VisualizedModelId = this.Id;
        }

        public override void Export()
        {
            if (aux.Singleton<ProjectOpener>.Instance.LoadedProject == null || Descriptor == null)
            {
                return;
            }

            // Runs after the native save dialog closes; a cancelled dialog reports approved as
            // false and nothing is exported.
            Action<bool, string> onSelectFile = (bool approved, string fullPath) =>
            {
                if (!approved)
                {
                    return;
                }

                var progress = Export(fullPath);
                
                // Export(fullPath) is an iterator, so none of its body runs until
                // ProgressScreen.Run steps it; the operation name set inside it therefore replaces
                // these cleared values.
                ProgressScreen.OperationName = string.Empty;
                ProgressScreen.Information = string.Empty;
                Action afterEnd = () =>
                {
                    aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
                };
                // Called on the progress screen's user decision; it stops the shared exporter and
                // returns false.
                Func<MessageBoxWindow.UserDecisionEnum, bool> beforeEnd = result =>
                {
                    aux.Singleton<VideoTrackExporter>.Instance.StopExport();
                    return false;
                };
                ProgressScreen.Run(progress, beforeEnd, afterEnd);
            };

            var filter = string.Empty;
            filter = "MOV|*.mov|AVI|*.avi||";
            // Colons become dots in the suggested name, e.g. a title 12:30 gives 12.30.
            var defaultName = Title.Replace(':', '.');

            NativeDialogs.OpenSaveVideoDialog(onSelectFile, defaultName, filter, "mov");
        }

        public override IEnumerable<float> Export(string fullPath)
        {
            // Reset first because the waiting loop below ends only when this shared field reaches
            // 1.
            ExportingProgress=0f;

            vib.Project project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
            if (project == null)
            {
                yield break;
            }
            string movieName = Title;
            if (string.IsNullOrEmpty(movieName))
            {
                UnityEngine.Debug.LogWarning("Tried to export videotrack with empty Title!");
                yield return 1.0f;
            }
            // A path without an avi or mov ending gets .avi appended, e.g. out/clip becomes
            // out/clip.avi.
            if (!fullPath.EndsWith("avi") && !fullPath.EndsWith("mov"))
            {
                fullPath = string.Format("{0}.avi", fullPath);
            }
            ProgressScreen.OperationName = string.Format(aux.UserText.Exporting, Title);
            TrackingModel model=null;
            try
            {
                // Building the tracking model may throw; the exception is logged and model stays
                // null.
                model = new TrackingModelImplementation(Document as vib.Project.Track);
                model.SetFrames(Document as vib.Project.Track);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
            if (model == null)
            {
                yield return 1.0f;
            }
            // Handlers go on before AddMovie2Export, so any event the exporter raises for this job
            // is seen.
            aux.Singleton<VideoTrackExporter>.Instance.OnStartExportMovie += ExportStarted;
            aux.Singleton<VideoTrackExporter>.Instance.OnEndExportMovie += ExportFinished;
            aux.Singleton<VideoTrackExporter>.Instance.OnExportProgressChange += ExportProgressChanged;
            aux.Singleton<VideoTrackExporter>.Instance.AddMovie2Export(fullPath, model);

            // Each step hands the current fraction to the progress screen; the loop ends only once
            // ExportProgressChanged or ExportFinished sets the value to 1 or more.
            while (ExportingProgress < 1.0f)
            {
                yield return ExportingProgress;
            }
            // Unsubscribing keeps this model from reacting to later jobs of the same singleton
            // exporter.
            aux.Singleton<VideoTrackExporter>.Instance.OnStartExportMovie-=ExportStarted;
            aux.Singleton<VideoTrackExporter>.Instance.OnEndExportMovie-= ExportFinished;
            aux.Singleton<VideoTrackExporter>.Instance.OnExportProgressChange-=ExportProgressChanged;
            yield return 1.0f;
        }

        private void ExportProgressChanged(TrackingModel model, float progress)
        {
            // Progress is reported for every queued model, so only events whose model name equals
            // this element's Title are taken.
            if (model == null || model.Name != this.Title)
            {
                return;
            }
            ExportingProgress = progress;
        }

        private void ExportStarted()
        {
            ExportingProgress = 0f;
        }

        /// <summary>
        /// Any finish, with or without errors, sets progress to 1, which ends the waiting loop in
        /// Export(path).
        /// </summary>
        private void ExportFinished(bool hasErrors, int exportCount, int errorCount)
        {
            ExportingProgress = 1f;
        }

        protected override void RequestPreview(Action<UnityEngine.Texture> answer)
        {
            // Previews always ask for the small image.
            RequestImage(true, answer);
        }
        public void RequestImage(bool small, Action<UnityEngine.Texture> answer)
        {
            if (answer == null)
            {
                return;
            }
            var project = aux.Singleton<ProjectOpener>.Instance.LoadedProject;
            if (project == null)
            {
                return;
            }

            aux.ProjectHelper.CreateImage(Document.Body, small, answer);
        }

        public override void Repaint(float x, float y)
        {
            base.Repaint(x, y);
            var videoTrackElementView = View as VideoTrackElementView;
            if (videoTrackElementView == null)
            {
                return;
            }
            // Refresh runs on every repaint, not only when Duration changes.
            videoTrackElementView.Refresh(Duration);
        }

        public override void OnDataWasChangedHandler(ChangesEnum changes)
        {
            base.OnDataWasChangedHandler(changes);

            var videoTrackElementView = View as VideoTrackElementView;
            if (videoTrackElementView == null)
            {
                return;
            }
            // Only visual-state changes, such as a new Duration, update the duration label.
            if (changes.Has(ChangesEnum.VisualState))
            {
                videoTrackElementView.Refresh(Duration);
            }
        }
    }
}
