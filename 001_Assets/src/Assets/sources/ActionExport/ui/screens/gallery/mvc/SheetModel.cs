/*
 * Lets a gallery entry for a sheet document be exported, previewed and fetched, and does nothing
 * for any of these while no project is loaded. Export opens a native save dialog, and its callback
 * drives the sheet exporter through the progress screen. When the run ends, the features
 * controller state is reverted. Previews and sheet content are requested through helpers using the
 * document body.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using iGUI;
using ui.common;

namespace ui.screens.gallery.mvc
{
    public sealed class SheetModel : ImageBasedOnDocumentModel
    {
        public SheetModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(data, _controller, _viewPrefab)
        {
        }

        public override IGalleryData Descriptor {
            get { return base.Descriptor; }
            set {
                // Assigning the current descriptor again returns early, so change listeners are
                // notified, with ChangesEnum.None, only for a different descriptor.
                if (Descriptor == value)
                {
                    return;
                }

                base.Descriptor = value;
                FierOnDataChanged(ChangesEnum.None);
            }
        }

        public override void Action()
        {
        }

        public override void Export()
        {
            if (aux.Singleton<ProjectOpener>.Instance.LoadedProject == null || Descriptor == null)
            {
                return;
            }
            // Runs after the save dialog closes; if the user declined, nothing is shown or
            // exported.
            Action<bool, string> onSelectFile = (bool approved, string fullPath) =>
            {
                if (!approved)
                {
                    return;
                }

                ProgressScreen.OperationName = string.Format(aux.UserText.Exporting, Title);
                ProgressScreen.Information = string.Empty;

                var progress = ExportSingleSheet(fullPath);
                Action afterEnd = () =>
                {
                    aux.Singleton<application.logic.FeaturesController>.Instance.RevertState();
                };
                ProgressScreen.Run(progress, AbortSheetExport, afterEnd);
            };

            var filter = string.Empty;
            filter = "PNG|*.png|JPG|*.jpg||";
            // Colons become dots in the suggested file name, so a title "Sheet:2" is offered as
            // "Sheet.2".
            var defaultName = Title.Replace(':', '.');

            NativeDialogs.OpenSaveFileDialog(onSelectFile, defaultName, filter, "png");
        }

        private IEnumerable<float> ExportSingleSheet(string path)
        {
            // The format follows the chosen path's ending, case-insensitively: "out.PNG" exports
            // as PNG, while any other ending, such as "out.jpg", passes false.
            var isPng = path.ToLower().EndsWith("png");
            var progress = aux.Singleton<SheetExporter>.Instance.ExportSheetAsEnumerator(path, isPng);
            // Each progress value from the exporter is passed on unchanged, so the progress screen
            // advances with the exporter.
            while (progress.MoveNext())
            {
                yield return progress.Current;
            }
        }
        public override IEnumerable<float> Export(string path)
        {
            yield break;
        }

        private bool AbortSheetExport(MessageBoxWindow.UserDecisionEnum userDecision)
        {
            // Only a Cancel decision stops the running exporter, and the method returns false for
            // every decision.
            if (userDecision == MessageBoxWindow.UserDecisionEnum.Cancel)
                aux.Singleton<SheetExporter>.Instance.Cancel();
            return false;
        }

        protected override void RequestPreview(Action<UnityEngine.Texture> answer)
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

            bool small = true;
            aux.ProjectHelper.CreateImage(Document.Body, small, answer);
        }

        public void RequestSheet(Action<ResultInfo, string> answer)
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

            // Asks revision control for the sheet content of the document body, and the answer
            // callback receives the result.
            RevisionControl.Prj4_RequestContent(Document.Body, vib.Project.ContentSubtype.Sheet, answer);
        }
    }
}
